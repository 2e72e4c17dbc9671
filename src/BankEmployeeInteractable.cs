/*
 * Shows a bouncing bubble and a subtitle prompt while a player collider is inside this trigger,
 * and opens the bank loan UI on the interact input. Enter and exit callbacks keep a set of player
 * colliders, so the player counts as inside until the last one leaves. Each frame, Update hides
 * everything while the bank is open. Otherwise it restores the bubble and prompt and polls input,
 * and the button must be released before another press counts. Tapping the prompt panel suppresses
 * the prompt until the player leaves.
 */
using System.Collections.Generic;
using UnityEngine;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;

[RequireComponent(typeof(Collider2D))]
public class BankEmployeeInteractable : MonoBehaviour, IInteractor
{
    [Header("Bank UI")]
    [SerializeField] private BankLoanUIController bankLoanUI;
    [SerializeField] private Sprite speakerPortrait;

    [Header("Dialogue Prompt")]
    [SerializeField] private string speakerName = "Banco";
    [SerializeField, TextArea] private string promptMessage = "Presiona X para hablar con el banco.";

    [Header("Bubble (Optional)")]
    [SerializeField] private SpriteRenderer bubbleSprite;
    [SerializeField] private float bounceHeight = 0.15f;
    [SerializeField] private float bounceSpeed = 1.0f;

    [Header("Input")]
    [SerializeField] private KeyCode interactKey = KeyCode.X;

    /// <summary>
    /// Holds one entry per player collider inside, so a player with several colliders stays inside
    /// until all of them have exited.
    /// </summary>
    private readonly HashSet<Collider2D> _playerColliders = new();
    private bool _playerInside;
    private bool _isShowingPrompt;
    /// <summary>
    /// Set on an interact press and cleared once the input is no longer held, so holding the button
    /// opens the bank only once.
    /// </summary>
    private bool _waitingForInteractRelease;
    /// <summary>
    /// Set when the prompt panel is tapped, and keeps Update from re-showing the prompt until the
    /// player exits and enters again.
    /// </summary>
    private bool _promptDismissedByPanelTap;
    private Vector3 _bubbleInitialPos;

    public bool IsUsed => IsBankOpen();

    private void Awake()
    {
        // Forces trigger mode so the enter and exit callbacks below fire instead of physical
        // collisions.
        var col2d = GetComponent<Collider2D>();
        if (col2d != null)
            col2d.isTrigger = true;

        if (bubbleSprite != null)
        {
            // Saved so the bounce always starts from and returns to the same local position.
            _bubbleInitialPos = bubbleSprite.transform.localPosition;
            bubbleSprite.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (!_playerInside)
            return;

        if (IsBankOpen())
        {
            HidePrompt();
            HideBubble();
            return;
        }

        if (bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
            ShowBubble();

        if (!_isShowingPrompt && !_promptDismissedByPanelTap)
            ShowPrompt();

        if (_waitingForInteractRelease)
        {
            if (!IsInteractHeld())
                _waitingForInteractRelease = false;

            return;
        }

        if (WasInteractPressed())
        {
            _waitingForInteractRelease = true;
            Interact();
        }
    }

    public void Interact()
    {
        if (!_playerInside)
            return;

        var bank = ResolveBankUI();
        if (bank == null)
        {
            Debug.LogWarning($"{name}: No BankLoanUIController assigned or found in the scene.");
            return;
        }

        HidePrompt();
        HideBubble();
        bank.OpenBank();
    }

    public void Restart()
    {
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
            return;

        _playerColliders.Add(collision);
        _playerInside = true;
        // A fresh entry clears any earlier panel-tap dismissal so the prompt appears again.
        _promptDismissedByPanelTap = false;

        if (!IsBankOpen())
        {
            ShowBubble();
            ShowPrompt();
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
            return;

        _playerColliders.Remove(collision);
        if (_playerColliders.Count > 0)
            return;

        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        HideBubble();
        HidePrompt();
    }

    private void OnDisable()
    {
        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        _playerColliders.Clear();
        HideBubble();
        HidePrompt();
    }

    private BankLoanUIController ResolveBankUI()
    {
        if (bankLoanUI != null)
            return bankLoanUI;

        // Falls back to a scene search that includes inactive objects and caches the result. If
        // nothing is found, the search repeats on every call, including each Update while the
        // player is inside.
        bankLoanUI = FindObjectOfType<BankLoanUIController>(true);
        return bankLoanUI;
    }

    private bool IsBankOpen()
    {
        var bank = ResolveBankUI();
        return bank != null && bank.IsOpen;
    }

    private static bool IsPlayerCollider(Collider2D collision)
    {
        if (collision == null)
            return false;

        if (collision.CompareTag("Player"))
            return true;

        // Also accepts child colliders whose attached Rigidbody2D carries the Player tag.
        return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
    }

    private bool WasInteractPressed()
    {
        return FuryInput.WasPressed(FuryInputAction.Interact, interactKey);
    }

    private bool IsInteractHeld()
    {
        return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
    }

    private void ShowPrompt()
    {
        // _isShowingPrompt is set only when the guard accepts the subtitle, so HidePrompt only
        // hides a prompt this object showed.
        if (string.IsNullOrWhiteSpace(promptMessage) || ConversationRuntimeGuard.Instance == null)
            return;

        if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(this, nameof(BankEmployeeInteractable), speakerName, speakerPortrait, promptMessage, false, OnPromptPanelTapped))
            _isShowingPrompt = true;
    }

    private void OnPromptPanelTapped()
    {
        if (!_playerInside || IsBankOpen())
            return;

        HidePrompt();
        _promptDismissedByPanelTap = true;
    }

    private void HidePrompt()
    {
        if (!_isShowingPrompt || ConversationRuntimeGuard.Instance == null)
            return;

        ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _isShowingPrompt = false;
    }

    private void ShowBubble()
    {
        if (bubbleSprite == null)
            return;

        bubbleSprite.gameObject.SetActive(true);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;

        // Cancels any running tween first so repeated calls do not stack bounces.
        LeanTween.cancel(bubbleSprite.gameObject);

        // bounceSpeed is clamped to at least 0.1. A bounceSpeed of 1 gives a period of 1 and a 0.3
        // second rise, while 0.05 is treated as 0.1, giving 10 and 3 seconds.
        float period = 1f / Mathf.Max(bounceSpeed, 0.1f);
        LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, period * 0.3f)
            .setEaseOutQuad()
            .setLoopPingPong();
    }

    private void HideBubble()
    {
        if (bubbleSprite == null)
            return;

        LeanTween.cancel(bubbleSprite.gameObject);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
        bubbleSprite.gameObject.SetActive(false);
    }
}
