/*
 * Runs a money-changer NPC. While a Player-tagged collider is inside its trigger, it shows a
 * proximity subtitle, and releasing the interact input opens the shared decision panel. The panel
 * converts common gold to Orc, or Orc to common gold, at an inflation-based spot rate widened by a
 * spread. Update drives prompt visibility and input each frame, and the trigger callbacks keep the
 * set of player colliders. Panel and prompt callbacks set flags that hide the prompt and wait for
 * the input to be released, so one press cannot reopen the panel. After an exchange, or a tap on
 * the prompt, the prompt stays hidden until the player leaves and re-enters.
 */
using System.Collections.Generic;
using System.Globalization;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    [RequireComponent(typeof(Collider2D))]
    public class Level3CurrencyExchangeNpcInteractable : MonoBehaviour
    {
        [Header("Exchange")]
        [SerializeField] private CurrencyConversionDirection direction = CurrencyConversionDirection.CommonToOrc;
        [SerializeField] private InflationProfileSO inflationProfile;
        /// <summary>
        /// Half of the buy/sell gap, in percent. It lowers the Orc received per common unit when
        /// buying Orc and raises the Orc paid per common unit when selling.
        /// </summary>
        [SerializeField, Range(0f, 25f)] private float halfSpreadPercent = 5f;
        /// <summary>
        /// Preferred selector step; OpenExchange caps it at the available maximum.
        /// </summary>
        [SerializeField, Min(1)] private int commonAmountStep = 10;

        [Header("UI")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;
        [SerializeField] private string speakerName = "Cambista";
        [SerializeField] private Sprite speakerPortrait;
        [SerializeField, TextArea] private string promptMessage = "Presiona X para cambiar dinero.";
        [SerializeField, Min(0f)] private float successCompleteDelay = 0.75f;

        [Header("Input")]
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();
        /// <summary>
        /// True from the first player collider entering until the last one leaves.
        /// </summary>
        private bool _playerInside;
        private bool _showingPrompt;
        /// <summary>
        /// Set after an interaction or a panel close. While set, Update ignores input until
        /// interact is no longer held.
        /// </summary>
        private bool _waitingForInteractRelease;
        /// <summary>
        /// Keeps the prompt hidden while the player stays inside; only a fresh entry or leaving the
        /// trigger clears it.
        /// </summary>
        private bool _suppressPromptUntilTriggerReenter;
        /// <summary>
        /// Rate fixed when the panel opens, so ConfirmConversion uses the same number the title
        /// showed.
        /// </summary>
        private float _activeOrcPerCommonRate = 1f;

        private void Awake()
        {
            var detectionCollider = GetComponent<Collider2D>();
            if (detectionCollider != null)
            {
                detectionCollider.isTrigger = true;
            }
        }

        private void Update()
        {
            if (!_playerInside)
            {
                return;
            }

            var panel = ResolveDecisionPanel();
            // An open panel or an active conversation hides the prompt and skips input handling
            // for this frame.
            if ((panel != null && panel.IsOpen) || ConversationRuntimeGuard.Instance.IsConversationActive)
            {
                HidePrompt();
                return;
            }

            if (!_showingPrompt)
            {
                ShowPrompt();
            }

            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }

                return;
            }

            // Triggers on release rather than press. The release flag is raised first so the same
            // input cannot act again before it is let go.
            if (WasInteractReleased())
            {
                _waitingForInteractRelease = true;
                OpenExchange();
            }
        }

        private void OpenExchange()
        {
            if (!_playerInside || ConversationRuntimeGuard.Instance.IsConversationActive)
            {
                return;
            }

            var panel = ResolveDecisionPanel();
            var moneyHandler = MoneyHandler.instance;
            if (panel == null || panel.IsOpen || moneyHandler == null)
            {
                return;
            }

            // Both flags are set before anything opens: the prompt stays down after the panel
            // closes, and the current input must be released before it counts again.
            _suppressPromptUntilTriggerReenter = true;
            _waitingForInteractRelease = true;
            HidePrompt();

            var spotRate = GetSpotOrcPerCommonRate();
            // Re-clamped to the inspector range and turned into a fraction, so 5 becomes 0.05.
            var spread = Mathf.Clamp(halfSpreadPercent, 0f, 25f) / 100f;
            // Example: a spot rate of 2 with a 5% half spread gives 1.9 Orc received per common
            // unit when buying Orc, and 2.1 Orc paid per common unit when selling. The 0.01 floor
            // keeps the rate positive.
            _activeOrcPerCommonRate = direction == CurrencyConversionDirection.CommonToOrc
                ? Mathf.Max(0.01f, spotRate * (1f - spread))
                : Mathf.Max(0.01f, spotRate * (1f + spread));

            var maximum = direction == CurrencyConversionDirection.CommonToOrc
                ? moneyHandler.GetMaximumCommonToOrc(_activeOrcPerCommonRate)
                : moneyHandler.GetMaximumOrcToCommon(_activeOrcPerCommonRate);

            // The step never exceeds the maximum and is never below 1. For example, a step of 10
            // with a maximum of 4 gives 4, and a maximum of 0 gives 1.
            var step = Mathf.Max(1, Mathf.Min(commonAmountStep, Mathf.Max(1, maximum)));
            // Invariant culture keeps a dot as the decimal separator; "0.##" prints 1.9 as "1.9"
            // and 2 as "2".
            var ratioText = _activeOrcPerCommonRate.ToString("0.##", CultureInfo.InvariantCulture);
            var title = direction == CurrencyConversionDirection.CommonToOrc
                ? $"CAMBIO: ORO COMÚN → ORC\nRecibes {ratioText} Orc por cada oro común. Comisión incluida: {halfSpreadPercent:0.#}%."
                : $"CAMBIO: ORC → ORO COMÚN\nPagas {ratioText} Orc por cada oro común. Comisión incluida: {halfSpreadPercent:0.#}%.";

            // HandlePanelClosed is passed as both the decline and the completion callback, so
            // either way the prompt is suppressed and input waits for release.
            panel.ShowCurrencyConversion(
                title,
                maximum,
                _activeOrcPerCommonRate,
                direction,
                step,
                0,
                ConfirmConversion,
                HandlePanelClosed,
                direction == CurrencyConversionDirection.CommonToOrc
                    ? "Convertiste oro común a Orc."
                    : "Convertiste Orc a oro común.",
                direction == CurrencyConversionDirection.CommonToOrc ? "Orc" : "oro común",
                successCompleteDelay,
                HandlePanelClosed,
                GetFailureMessage);
        }

        /// <summary>
        /// Converts at the stored rate in the configured direction. Wallet persistence is requested
        /// only when something was actually converted.
        /// </summary>
        private bool ConfirmConversion(int commonAmount)
        {
            var moneyHandler = MoneyHandler.instance;
            if (moneyHandler == null || commonAmount <= 0)
            {
                return false;
            }

            var converted = direction == CurrencyConversionDirection.CommonToOrc
                ? moneyHandler.ConvertCommonToOrc(commonAmount, _activeOrcPerCommonRate, ItemSourceType.Currency)
                : moneyHandler.ConvertOrcToCommon(commonAmount, _activeOrcPerCommonRate, ItemSourceType.Currency);
            if (converted <= 0)
            {
                return false;
            }

            moneyHandler.RequestWalletPersistence();
            return true;
        }

        private string GetFailureMessage()
        {
            return direction == CurrencyConversionDirection.CommonToOrc
                ? "No se pudo completar el cambio. Revisa tu oro común y el espacio disponible para Orc."
                : "No se pudo completar el cambio. Revisa tus Orc y el espacio disponible para oro común.";
        }

        private float GetSpotOrcPerCommonRate()
        {
            // Always asks for day 0 with inflation applied. A missing rate gives 1, and any rate
            // below 1 is raised to 1.
            return !Level3InflationController.TryGetExchangeRate(MoneyType.Orc, true, inflationProfile, 0, out var rate)
                ? 1f
                : Mathf.Max(1f, rate);
        }

        private NPCOfferDecisionPanel ResolveDecisionPanel()
        {
            if (decisionPanel == null)
            {
                // Cached after the first lookup; the scene search includes inactive objects, so a
                // hidden panel is still found.
                decisionPanel = NPCOfferDecisionPanel.Instance != null
                    ? NPCOfferDecisionPanel.Instance
                    : FindFirstObjectByType<NPCOfferDecisionPanel>(FindObjectsInactive.Include);
            }

            return decisionPanel;
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerColliders.Add(collision);
            // Later colliders of a player who is already inside only join the set, so the prompt
            // is not re-shown.
            if (_playerInside)
            {
                return;
            }

            _playerInside = true;
            // This entry is the "re-enter" that lifts suppression left over from an earlier
            // exchange or tap.
            _suppressPromptUntilTriggerReenter = false;
            var panel = ResolveDecisionPanel();
            // Keeps the prompt from appearing over a panel that is already open.
            if (panel != null && panel.IsOpen)
            {
                return;
            }

            ShowPrompt();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            // The player counts as gone only when the last counted collider leaves; leaving then
            // resets every flag.
            _playerColliders.Remove(collision);
            if (_playerColliders.Count > 0)
            {
                return;
            }

            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            HidePrompt();
        }

        private void OnDisable()
        {
            _playerColliders.Clear();
            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            HidePrompt();
        }

        private bool IsPlayerCollider(Collider2D collision)
        {
            // Accepts a tag on the collider or on its attached Rigidbody, so untagged child
            // colliders of a tagged body count.
            return collision != null && (collision.CompareTag("Player")
                || (collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player")));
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
            // Any failed guard leaves _showingPrompt false, so Update tries again on a later
            // frame.
            if (!_playerInside || _showingPrompt || _suppressPromptUntilTriggerReenter
                || string.IsNullOrWhiteSpace(promptMessage) || ConversationRuntimeGuard.Instance == null)
            {
                return;
            }

            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                nameof(Level3CurrencyExchangeNpcInteractable),
                speakerName,
                speakerPortrait,
                promptMessage,
                false,
                OnPromptPanelTapped))
            {
                // Marked as showing only when the guard accepted the subtitle; a refused request
                // is retried.
                _showingPrompt = true;
            }
        }

        private void OnPromptPanelTapped()
        {
            if (!_playerInside)
            {
                return;
            }

            // Tapping the subtitle dismisses it until the player leaves and comes back.
            _suppressPromptUntilTriggerReenter = true;
            HidePrompt();
        }

        private void HidePrompt()
        {
            if (!_showingPrompt || ConversationRuntimeGuard.Instance == null)
            {
                return;
            }

            // The subtitle is hidden by owner, matching the `this` passed when it was shown.
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            _showingPrompt = false;
        }

        private void HandlePanelClosed()
        {
            // Suppression is set only if the player is still inside; if they already left, the
            // next entry shows the prompt normally.
            _suppressPromptUntilTriggerReenter = _playerInside;
            _waitingForInteractRelease = true;
            HidePrompt();
        }
    }
}
