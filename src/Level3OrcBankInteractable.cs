/*
 * Opens a shared bank panel for this object's configured bank id when a player inside its trigger
 * presses the interact input. Trigger events track the set of player colliders inside the zone.
 * While that set is non-empty, Update keeps an optional bouncing bubble and a proximity prompt
 * visible through ConversationRuntimeGuard, and opens the bank on a fresh press. The panel is
 * found lazily: first the serialized reference, then the singleton Instance, then any scene object
 * including inactive ones, and finally a spawned prefab. While the panel reports it is open, the
 * prompt and bubble stay hidden and Interact does nothing.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

/// <summary>
/// World interactable for an Orc bank branch. Opens the shared Level 3 bank
/// panel for the branch's <see cref="Level3OrcBankId"/> and blocks
/// re-entry while the bank panel is open.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class Level3OrcBankInteractable : MonoBehaviour, IInteractor
{
    [Header("Bank")]
    [SerializeField] private Level3OrcBankId bankId;
    [SerializeField] private Level3OrcBankUIController bankUI;
    [SerializeField] private Level3OrcBankUIController bankUIPrefab;
    [SerializeField] private Sprite speakerPortrait;

    [Header("Dialogue Prompt")]
    [SerializeField] private string speakerName = "Banco Orc";
    [TextArea]
    [SerializeField] private string promptMessage = "Presiona X para hablar con el banco.";

    [Header("Behavior")]
    [SerializeField] private KeyCode interactKey = KeyCode.X;

    [Header("Bubble (Optional)")]
    [SerializeField] private SpriteRenderer bubbleSprite;
    [SerializeField] private float bounceHeight = 0.15f;
    [SerializeField] private float bounceSpeed = 1f;

    public Level3OrcBankId BankId => bankId;
    public bool IsUsed => IsBankOpen();

    /// <summary>
    /// A set is used so a player with several colliders keeps the zone occupied until every one of
    /// them has exited. Duplicate enters are ignored.
    /// </summary>
    private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();
    private bool _playerInside;
    private bool _isShowingPrompt;
    /// <summary>
    /// Latches after a press triggers Interact, so holding the input cannot fire again until it is
    /// released.
    /// </summary>
    private bool _waitingForInteractRelease;
    /// <summary>
    /// Set when the prompt is tapped away or the bank is opened. It stops Update from showing the
    /// prompt again until the player leaves and re-enters.
    /// </summary>
    private bool _promptDismissedByPanelTap;
    private Vector3 _bubbleInitialPos;

    private void Awake()
    {
        Collider2D interactionZone = GetComponent<Collider2D>();
        if (interactionZone != null)
        {
            interactionZone.isTrigger = true;
        }
        if (bubbleSprite != null)
        {
            // Stores the bubble's rest position, which is used as the base for the bounce and
            // restored on hide.
            _bubbleInitialPos = bubbleSprite.transform.localPosition;
            bubbleSprite.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (!_playerInside) return;

        // The open state is polled every frame because the panel can be opened or closed outside
        // this component.
        if (IsBankOpen())
        {
            HidePrompt();
            HideBubble();
            return;
        }

        if (bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
        {
            ShowBubble();
        }

        if (!_isShowingPrompt && !_promptDismissedByPanelTap)
        {
            ShowPrompt();
        }

        // While latched, Update returns before checking for a press. The frame where the input is
        // released clears the latch, and a press can register from the next frame on.
        if (_waitingForInteractRelease)
        {
            if (!IsInteractHeld())
            {
                _waitingForInteractRelease = false;
            }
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
        // Interact is also callable from outside through IInteractor, so it rechecks presence and
        // open state, and refuses while a conversation is active.
        if (!_playerInside || IsBankOpen() || ConversationRuntimeGuard.Instance.IsConversationActive) return;
        OpenBank();
    }

    public void Restart()
    {
    }

    private void OpenBank()
    {
        Level3OrcBankUIController bank = ResolveBankUI();
        if (bank == null)
        {
            Debug.LogWarning($"{name}: No {typeof(Level3OrcBankUIController).Name} in the " +
                             "scene and no prefab assigned.");
            return;
        }

        HidePrompt();
        HideBubble();
        // Marking the prompt as dismissed keeps it hidden after the panel closes, for as long as
        // the player stays in the zone.
        _promptDismissedByPanelTap = true;
        bank.OpenBank(bankId);
    }

    private Level3OrcBankUIController ResolveBankUI()
    {
        if (bankUI != null) return bankUI;

        // The search includes inactive objects, so a disabled panel already in the scene is reused
        // rather than spawning another one.
        bankUI = Level3OrcBankUIController.Instance != null
            ? Level3OrcBankUIController.Instance
            : FindFirstObjectByType<Level3OrcBankUIController>(FindObjectsInactive.Include);

        if (bankUI == null && bankUIPrefab != null)
        {
            // Keep the bank root alive once spawned so later interactables
            // can find it through FindFirstObjectByType.
            bankUI = Instantiate(bankUIPrefab);
            // Instantiate appends "(Clone)" to the name, so the prefab's name is restored here.
            bankUI.name = bankUIPrefab.name;
        }

        return bankUI;
    }

    private bool IsBankOpen()
    {
        // This check never searches or spawns. Until ResolveBankUI has run, it only sees the
        // singleton Instance.
        Level3OrcBankUIController bank = bankUI != null
            ? bankUI
            : Level3OrcBankUIController.Instance;
        return bank != null && bank.IsOpen;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision)) return;
        _playerColliders.Add(collision);
        // Only the first player collider to enter resets the dismissal and shows the bubble and
        // prompt.
        if (_playerInside) return;

        _playerInside = true;
        _promptDismissedByPanelTap = false;
        if (!IsBankOpen())
        {
            ShowBubble();
            ShowPrompt();
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision)) return;
        _playerColliders.Remove(collision);
        if (_playerColliders.Count > 0) return;

        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        HideBubble();
        HidePrompt();
    }

    /// <summary>
    /// Clears all tracking so re-enabling starts as if no player were inside.
    /// </summary>
    private void OnDisable()
    {
        _playerColliders.Clear();
        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        HideBubble();
        HidePrompt();
    }

    private bool IsPlayerCollider(Collider2D collision)
    {
        if (collision == null) return false;
        // The tag "Player" is hard-coded here. Either the collider itself or its attached
        // rigidbody must carry it.
        if (collision.CompareTag("Player")) return true;
        return collision.attachedRigidbody != null &&
               collision.attachedRigidbody.CompareTag("Player");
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
        if (string.IsNullOrWhiteSpace(promptMessage) || ConversationRuntimeGuard.Instance == null)
        {
            return;
        }

        // This object is passed as the owner so HideManualSubtitle(this) can remove the prompt
        // later. The flag is set only when the guard accepted the request.
        if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
            this,
            nameof(Level3OrcBankInteractable),
            speakerName,
            speakerPortrait,
            promptMessage,
            false,
            OnPromptPanelTapped))
        {
            _isShowingPrompt = true;
        }
    }

    private void OnPromptPanelTapped()
    {
        // A tap is ignored if the player has already left or the bank is open.
        if (!_playerInside || IsBankOpen()) return;
        HidePrompt();
        _promptDismissedByPanelTap = true;
    }

    private void HidePrompt()
    {
        // Only hides a prompt that this component successfully showed.
        if (!_isShowingPrompt || ConversationRuntimeGuard.Instance == null)
        {
            return;
        }
        ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _isShowingPrompt = false;
    }

    private void ShowBubble()
    {
        if (bubbleSprite == null) return;
        bubbleSprite.gameObject.SetActive(true);
    }

    private void HideBubble()
    {
        if (bubbleSprite == null) return;
        bubbleSprite.gameObject.SetActive(false);
        // Snapping the bubble back to its rest position makes the next show start from there.
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
    }

    private void LateUpdate()
    {
        if (bubbleSprite == null || !bubbleSprite.gameObject.activeSelf) return;
        // With bounceHeight 0.15 and bounceSpeed 1, the offset swings between -0.15 and +0.15
        // units over a period of 2π ≈ 6.28 seconds.
        Vector3 bounceOffset = Vector3.up * (Mathf.Sin(Time.time * bounceSpeed) * bounceHeight);
        bubbleSprite.transform.localPosition = _bubbleInitialPos + bounceOffset;
    }
}
