/*
 * Lets a player standing in this trigger open a quantity picker to borrow from
 * LoanSharkLoanManager. Update hides the bubble and the proximity prompt while the prompt is
 * suppressed, the panel is open or no new loan is allowed. Otherwise it shows them and opens the
 * panel when the interact input is released; tapping the prompt opens it too. Confirming passes
 * the amount to the manager and keeps the returned alert data. Declining hides the prompt until
 * the player leaves and enters again. Entering, leaving and disabling all reset the flags, so no
 * state carries over between visits.
 */
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.Tools;
using System.Globalization;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class LoanSharkInteractable : MonoBehaviour
{
    /// <summary>
    /// The decision panel is looked up by this object name when neither the field nor the panel's
    /// Instance provides one.
    /// </summary>
    private const string DecisionPanelObjectName = "DecisionPanel-NPC";

    [Header("Loan")]
    [SerializeField] private LoanSharkLoanManager loanManager;
    /// <summary>
    /// When initialLoanAmount is 0 or less, the manager's default amount is used instead. With no
    /// manager, it also serves as the maximum.
    /// </summary>
    [SerializeField] private int initialLoanAmount = 100;
    [SerializeField] private int minimumLoanAmount = 1;
    [SerializeField] private int loanStep = 50;

    [Header("Dialogue Prompt")]
    [SerializeField] private string speakerName = "El Fixer";
    [SerializeField] private Sprite speakerPortrait;
    [SerializeField, TextArea] private string promptMessage = "Presiona X si necesitas plata rapida.";
    [SerializeField, TextArea] private string decisionTitle = "Cuanta plata quieres pedirle a El Fixer?";
    [SerializeField] private float decisionSuccessAlertDuration = 10f;
    /// <summary>
    /// Each format fills {0} with an amount. Blank owed or interest formats fall back to built-in
    /// ones, while loanCostFormat goes to the panel as it is.
    /// </summary>
    [SerializeField] private string loanCostFormat = "+${0}";
    [SerializeField] private string totalOwedFormat = "Debes ${0}";
    [SerializeField] private string interestRateFormat = "Interes: {0}%";

    [Header("Decision Panel")]
    [SerializeField] private NPCOfferDecisionPanel decisionPanel;

    [Header("Bubble (Optional)")]
    [SerializeField] private SpriteRenderer bubbleSprite;

    [Header("Behavior")]
    [SerializeField] private KeyCode interactKey = KeyCode.X;
    [SerializeField] private float bounceHeight = 0.15f;
    [SerializeField] private float bounceSpeed = 1f;

    private bool _playerInside;
    /// <summary>
    /// Set only when ConversationRuntimeGuard accepted the prompt, so HidePrompt releases only a
    /// subtitle this component showed.
    /// </summary>
    private bool _isShowingPrompt;
    /// <summary>
    /// Set when the panel opens, and cleared only once the input is no longer held, so the same
    /// press cannot open the panel again.
    /// </summary>
    private bool _waitingForInteractRelease;
    private bool _promptDismissedByPanelTap;
    /// <summary>
    /// Set by a decline and cleared on trigger enter, exit or disable.
    /// </summary>
    private bool _suppressPromptUntilTriggerReenter;
    private Vector3 _bubbleInitialPos;
    /// <summary>
    /// The latest alert from ConfirmLoan, refusals included. It is handed to the panel the next
    /// time it opens and is null before any confirm.
    /// </summary>
    private LoanSharkAlertData _pendingAlertData;

    void Awake()
    {
        if (loanManager == null)
        {
            loanManager = GetComponent<LoanSharkLoanManager>();
        }

        Collider2D col = GetComponent<Collider2D>();
        if (col != null)
        {
            // The collider is forced to be a trigger so that OnTriggerEnter2D and OnTriggerExit2D
            // fire instead of a physical collision.
            col.isTrigger = true;
        }

        if (bubbleSprite != null)
        {
            // The resting position is stored so that each show and hide can put the bubble back
            // before or after it bounces.
            _bubbleInitialPos = bubbleSprite.transform.localPosition;
            bubbleSprite.gameObject.SetActive(false);
        }
    }

    void Update()
    {
        // Suppression is checked first, so a declined offer stays hidden even while a loan could
        // still be requested.
        if (_playerInside && _suppressPromptUntilTriggerReenter)
        {
            HidePrompt();
            HideBubble();
            return;
        }

        if (IsDecisionOpen())
        {
            HidePrompt();
            HideBubble();
            return;
        }

        if (!CanRequestLoan())
        {
            HidePrompt();
            HideBubble();
            return;
        }

        // The bubble is shown again on any frame where something else has hidden it.
        if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
        {
            ShowBubble();
        }

        if (_playerInside && !_isShowingPrompt && !_promptDismissedByPanelTap)
        {
            ShowPrompt();
        }

        // The method returns here until the key is let go. After the release that opened the
        // panel, nothing else runs until the input is no longer held.
        if (_waitingForInteractRelease)
        {
            if (!IsInteractHeld())
            {
                _waitingForInteractRelease = false;
            }

            return;
        }

        // The panel opens on release rather than on press, which pairs with the wait on the held
        // state above.
        if (_playerInside && WasInteractReleased())
        {
            _waitingForInteractRelease = true;
            HidePrompt();
            HideBubble();
            OpenDecisionPanel();
        }
    }

    void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = true;
        _promptDismissedByPanelTap = false;
        _suppressPromptUntilTriggerReenter = false;
        // Uses the same checks as Update, so the bubble and prompt appear in the frame the player
        // enters.
        if (!IsDecisionOpen() && CanRequestLoan())
        {
            ShowBubble();
            ShowPrompt();
        }
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        _suppressPromptUntilTriggerReenter = false;
        HideBubble();
        HidePrompt();
    }

    void OnDisable()
    {
        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        _suppressPromptUntilTriggerReenter = false;
        HideBubble();
        HidePrompt();
    }

    private bool IsPlayerCollider(Collider2D collision)
    {
        if (collision == null)
        {
            return false;
        }

        if (collision.CompareTag("Player"))
        {
            return true;
        }

        // A collider counts when it is tagged itself or when its attached rigidbody is tagged, so
        // untagged child colliders of the player count too.
        return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
    }

    private void OpenDecisionPanel()
    {
        NPCOfferDecisionPanel panel = ResolveDecisionPanel();
        if (panel == null)
        {
            Debug.LogWarning(name + ": No NPCOfferDecisionPanel referenced and no " + DecisionPanelObjectName + " found in the scene.");
            return;
        }

        // The minimum and step are raised to at least 1, the maximum comes from the manager, and
        // the initial amount is clamped between the minimum and the maximum.
        panel.ShowQuantity(
            BuildDecisionTitle(),
            loanCostFormat,
            Mathf.Max(1, minimumLoanAmount),
            GetMaximumLoanAmount(),
            Mathf.Max(1, loanStep),
            GetInitialLoanAmount(),
            ConfirmLoan,
            OnDecline,
            _pendingAlertData,
            decisionSuccessAlertDuration,
            OnLoanDecisionComplete,
            BuildTotalOwedText,
            BuildInterestRateText,
            closesOnSuccessfulConfirm: true);
    }

    private NPCOfferDecisionPanel ResolveDecisionPanel()
    {
        if (decisionPanel != null)
        {
            return decisionPanel;
        }

        // Whichever panel is found is stored in decisionPanel. IsDecisionOpen reads only that
        // field, so it returns false until a panel has been resolved.
        if (NPCOfferDecisionPanel.Instance != null)
        {
            decisionPanel = NPCOfferDecisionPanel.Instance;
            return decisionPanel;
        }

        GameObject panelObject = GameObject.Find(DecisionPanelObjectName);
        if (panelObject != null && panelObject.TryGetComponent(out NPCOfferDecisionPanel panel))
        {
            decisionPanel = panel;
            return decisionPanel;
        }

        return null;
    }

    private bool ConfirmLoan(int amount)
    {
        if (loanManager == null)
        {
            loanManager = GetComponent<LoanSharkLoanManager>();
        }

        if (loanManager == null)
        {
            Debug.LogWarning(name + ": No LoanSharkLoanManager assigned.");
            return false;
        }

        // Passing false keeps the manager from showing its own alert. The data reaches the panel
        // through SetLoanSharkSuccessAlertData on approval, and through ShowQuantity the next time
        // the panel opens.
        bool approved = loanManager.TryRequestLoan(amount, false, out LoanSharkAlertData alertData);
        _pendingAlertData = alertData;

        if (approved && decisionPanel != null)
        {
            decisionPanel.SetLoanSharkSuccessAlertData(alertData);
        }

        return approved;
    }

    private void OnDecline()
    {
        // The prompt is suppressed only if the player is still inside. Otherwise the next trigger
        // enter would clear the flag anyway.
        _suppressPromptUntilTriggerReenter = _playerInside;
        HideBubble();
        HidePrompt();
        RestoreHUDAfterDecline();
    }

    private void OnLoanDecisionComplete()
    {
        // After an approved loan, CanRequestLoan is false while that loan is active, so the prompt
        // stays hidden.
        if (_playerInside && CanRequestLoan())
        {
            ShowBubble();
            ShowPrompt();
        }
    }

    private string BuildDecisionTitle()
    {
        if (!string.IsNullOrWhiteSpace(decisionTitle))
        {
            return decisionTitle;
        }

        return "Pedir prestado a " + speakerName + "?";
    }

    private bool CanRequestLoan()
    {
        if (loanManager == null)
        {
            loanManager = GetComponent<LoanSharkLoanManager>();
        }

        return loanManager != null && loanManager.CanRequestNewLoan;
    }

    private int GetMaximumLoanAmount()
    {
        if (loanManager == null)
        {
            loanManager = GetComponent<LoanSharkLoanManager>();
        }

        if (loanManager == null)
        {
            // With no manager, the maximum falls back to initialLoanAmount, with a floor of 1.
            return Mathf.Max(1, initialLoanAmount);
        }

        return loanManager.MaximumLoanAmount;
    }

    private int GetInitialLoanAmount()
    {
        if (loanManager == null)
        {
            loanManager = GetComponent<LoanSharkLoanManager>();
        }

        // For example, with min 1 and max 1000: initial 100 gives 100; initial 0 with a manager
        // default of 100 gives 100; initial 5000 is clamped to 1000.
        int configuredInitialAmount = initialLoanAmount > 0 ? initialLoanAmount : (loanManager != null ? loanManager.DefaultLoanAmount : initialLoanAmount);
        return Mathf.Clamp(configuredInitialAmount, Mathf.Max(1, minimumLoanAmount), GetMaximumLoanAmount());
    }

    private string BuildTotalOwedText(int principal)
    {
        int totalDebt = loanManager != null ? loanManager.GetTotalDebtForPrincipal(principal) : principal;
        string format = string.IsNullOrWhiteSpace(totalOwedFormat) ? "${0}" : totalOwedFormat;
        // N0 in the invariant culture groups thousands with commas. A principal of 1000 at 40%
        // gives 1400, shown as "1,400" in the format.
        return string.Format(format, totalDebt.ToString("N0", CultureInfo.InvariantCulture));
    }

    private string BuildInterestRateText(int principal)
    {
        // The rate does not depend on the amount, so principal is not used here.
        int interestPercent = loanManager != null ? loanManager.InterestPercent : 0;
        string format = string.IsNullOrWhiteSpace(interestRateFormat) ? "Interes: {0}%" : interestRateFormat;
        return string.Format(format, interestPercent);
    }

    private bool IsDecisionOpen()
    {
        return decisionPanel != null && decisionPanel.IsOpen;
    }

    private void RestoreHUDAfterDecline()
    {
        // The HUD is restored only when the GUI manager exists and no conversation is active.
        if (MMSingleton<GUIManagerExtended>.HasInstance && !ConversationRuntimeGuard.Instance.IsConversationActive)
        {
            MMSingleton<GUIManagerExtended>.Instance.RestoreHUDVisibility();
        }
    }

    private bool WasInteractReleased()
    {
        return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
    }

    private bool IsInteractHeld()
    {
        return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
    }

    private void ShowPrompt()
    {
        if (_suppressPromptUntilTriggerReenter)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(promptMessage))
        {
            return;
        }

        if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(this, "LoanSharkInteractable", speakerName, speakerPortrait, promptMessage, false, OnPromptPanelTapped))
        {
            _isShowingPrompt = true;
        }
    }

    private void OnPromptPanelTapped()
    {
        // The tap can come later than the prompt, so the state is checked again before the panel
        // opens.
        if (!_playerInside || _suppressPromptUntilTriggerReenter || IsDecisionOpen() || !CanRequestLoan())
        {
            return;
        }

        HidePrompt();
        HideBubble();
        OpenDecisionPanel();
    }

    private void HidePrompt()
    {
        if (!_isShowingPrompt)
        {
            return;
        }

        ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _isShowingPrompt = false;
    }

    private void ShowBubble()
    {
        if (bubbleSprite == null)
        {
            return;
        }

        bubbleSprite.gameObject.SetActive(true);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
        // Earlier tweens on the bubble are cancelled, so repeated calls do not stack bounces.
        LeanTween.cancel(bubbleSprite.gameObject);

        // For example, bounceSpeed 1 gives a duration of 1 and legs of 0.3 seconds; bounceSpeed 0
        // is floored to 0.1, giving a duration of 10 and legs of 3 seconds.
        float duration = 1f / Mathf.Max(bounceSpeed, 0.1f);
        LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, duration * 0.3f)
            .setEaseOutQuad()
            .setLoopPingPong();
    }

    private void HideBubble()
    {
        if (bubbleSprite == null)
        {
            return;
        }

        // The tween is cancelled before the position is reset, so it cannot move the bubble after
        // it is hidden.
        LeanTween.cancel(bubbleSprite.gameObject);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
        bubbleSprite.gameObject.SetActive(false);
    }
}
