/*
 * Lets the player donate currency to a shrine through an NPC: entering the 2D trigger shows a
 * bouncing bubble and a subtitle prompt, and releasing the interact key or tapping the prompt
 * opens the shared decision panel. The panel calls back into OnConfirmDonation, which checks the
 * shrine, funds and activation before deducting money, and then uses CompleteDonationSuccessFlow
 * or reads the failure text through GetLastFailureAlertMessage. Update rechecks the shrine each
 * frame so _consumed follows activations made elsewhere, and hides bubble and prompt while the
 * panel singleton is open. While its prompt is shown, the NPC is registered as a pause source on
 * the heat controller.
 */
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    [RequireComponent(typeof(Collider2D))]
    public class AshRouteShrineNpcInteractable : MonoBehaviour
    {
        /// <summary>
        /// Looked up with GameObject.Find only when neither the serialized reference nor the panel
        /// singleton is available.
        /// </summary>
        private const string DecisionPanelObjectName = "DecisionPanel-NPC";

        [Header("Shrine Donation")]
        [SerializeField] private AshRouteShrineTarget shrineTarget;
        [SerializeField, Min(0)] private int donationPrice = 100;
        [SerializeField] private MoneyType currency;
        [SerializeField] private Sprite currencyIconOverride;
        /// <summary>
        /// Both formats receive the amount as {0}; for example 100 with "${0}" gives "$100" and
        /// with "{0} Orc" gives "100 Orc".
        /// </summary>
        [SerializeField] private string commonCurrencyFormat = "${0}";
        [SerializeField] private string orcCurrencyFormat = "{0} Orc";
        [SerializeField] private string shrineDisplayName = "el santuario";

        [Header("Dialogue Prompt")]
        [SerializeField] private string speakerName;
        [SerializeField] private Sprite speakerPortrait;
        [TextArea]
        [SerializeField] private string promptMessage = "Presiona X para apoyar el santuario";
        [TextArea]
        [SerializeField] private string completedPromptMessage = "Este santuario ya está encendido.";

        [TextArea]
        [SerializeField] private string decisionTitle = "¿Donar para mantener el santuario?";
        [TextArea]
        [SerializeField] private string successMessage = "El santuario acepta tu ofrenda";
        [TextArea]
        [SerializeField] private string notEnoughMoneyMessage = "No tienes dinero suficiente para donar a {0}. Necesitas {1}.";
        [TextArea]
        [SerializeField] private string alreadyActivatedMessage = "{0} ya está activado.";
        [SerializeField] private float successAlertDuration = 3f;
        [Header("Decision Panel")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;

        [Header("Bubble")]
        [SerializeField] private SpriteRenderer bubbleSprite;
        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Behavior")]
        [SerializeField] private bool oneShot = true;
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        private bool _playerInside;
        private bool _isShowingPrompt;
        /// <summary>
        /// Set once a release has been handled; Update then ignores input until the key is no
        /// longer held, so a single press cannot trigger twice.
        /// </summary>
        private bool _waitingForInteractRelease;
        private bool _consumed;
        /// <summary>
        /// Written by OnConfirmDonation when a donation fails and read back by the panel through
        /// GetLastFailureAlertMessage.
        /// </summary>
        private string _lastFailureAlertMessage;
        private Vector3 _bubbleInitialPos;

        private void Awake()
        {
            if (bubbleSprite != null)
            {
                // Remembered so both ShowBubble and HideBubble can reset the tweened bubble to its
                // resting spot.
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            RefreshConsumedState();

            if (IsDecisionOpen())
            {
                HidePrompt();
                HideBubble();
                return;
            }

            // The inactive bubble doubles as the signal that bubble and prompt need restoring,
            // e.g. after the panel closes with the player still inside; without a bubbleSprite
            // this restore never happens.
            if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
            {
                ShowBubble();
                ShowPrompt();
            }

            if (_waitingForInteractRelease)
            {
                // Returns while waiting, so the release check below cannot act in the same frame
                // the key is let go.
                if (!IsInteractHeld()) _waitingForInteractRelease = false;
                return;
            }

            if (_playerInside && WasInteractReleased())
            {
                _waitingForInteractRelease = true;
                HidePrompt();
                HideBubble();

                // Consumed NPCs show a message event and never open the panel.
                if (_consumed)
                {
                    ShowOfferMessage(FormatMessage(alreadyActivatedMessage, GetShrineName()));
                    return;
                }

                OpenDecisionPanel();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;

            _playerInside = true;
            RefreshConsumedState();
            // With the panel open, showing is deferred; Update restores bubble and prompt once it
            // closes, through the inactive-bubble check.
            if (IsDecisionOpen()) return;

            ShowBubble();
            ShowPrompt();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;

            _playerInside = false;
            // Clearing the release wait lets the next entry respond to input at once.
            _waitingForInteractRelease = false;
            HideBubble();
            HidePrompt();
        }

        private void OnDisable()
        {
            _playerInside = false;
            // Also runs HidePrompt, which releases the heat controller pause source registered by
            // ShowPrompt.
            _waitingForInteractRelease = false;
            HideBubble();
            HidePrompt();
        }

        private void OpenDecisionPanel()
        {
            NPCOfferDecisionPanel panel = ResolveDecisionPanel();
            if (panel == null)
            {
                Debug.LogWarning($"{name}: No NPCOfferDecisionPanel referenced and no DecisionPanel-NPC found in the scene.", this);
                return;
            }

            // A blank decisionTitle falls back to a question built from the shrine name; the
            // callbacks and the failure-message getter passed here are how the panel reaches this
            // NPC's donation logic.
            panel.ShowSimple(
                string.IsNullOrWhiteSpace(decisionTitle) ? $"¿Donar a {GetShrineName()}?" : decisionTitle,
                FormatCurrency(donationPrice),
                null,
                string.Empty,
                OnConfirmDonation,
                OnDeclineDonation,
                successMessage,
                GetShrineName(),
                successAlertDuration,
                CompleteDonationSuccessFlow,
                GetLastFailureAlertMessage,
                GetCostIconOverride());
        }

        private bool OnConfirmDonation()
        {
            // Cleared first so a reason from an earlier attempt is not shown again.
            _lastFailureAlertMessage = null;

            if (shrineTarget == null)
            {
                Debug.LogWarning($"[AshRouteShrine] Donation failed: missing shrine target. npc={name}", this);
                return false;
            }

            if (shrineTarget.IsActivated)
            {
                // Shrine activated elsewhere: nothing is charged and the panel receives the
                // already-activated text.
                _consumed = oneShot;
                SetFailureAlertMessage(FormatMessage(alreadyActivatedMessage, GetShrineName()));
                return false;
            }

            if (!HasEnoughMoney(donationPrice))
            {
                SetFailureAlertMessage(FormatMessage(notEnoughMoneyMessage, GetShrineName(), FormatCurrency(donationPrice)));
                return false;
            }

            // Activation comes before payment, so a refused activation costs nothing; money is
            // deducted only after ActivateShrine returns true.
            if (!shrineTarget.ActivateShrine())
            {
                _consumed = oneShot;
                return false;
            }

            // Relies on the HasEnoughMoney check above; TakeMoney does not check the balance
            // again.
            TakeMoney(donationPrice);
            return true;
        }

        private void OnDeclineDonation()
        {
            if (_playerInside) ShowBubble();
        }

        private void CompleteDonationSuccessFlow()
        {
            // With oneShot off, _consumed stays false and the NPC keeps offering the panel.
            if (!oneShot) return;

            _consumed = true;
            if (_playerInside)
            {
                ShowBubble();
                ShowPrompt();
            }
        }

        private NPCOfferDecisionPanel ResolveDecisionPanel()
        {
            if (decisionPanel != null) return decisionPanel;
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

        private void RefreshConsumedState()
        {
            if (shrineTarget != null && shrineTarget.IsActivated)
            {
                // Assigns oneShot rather than true, so with oneShot off an activated shrine leaves
                // the NPC unconsumed.
                _consumed = oneShot;
            }
        }

        private bool HasEnoughMoney(int amount)
        {
            // Without a money handler the player always counts as unable to pay.
            if (MoneyHandler.instance == null) return false;

            if (currency == MoneyType.Orc)
            {
                return MoneyHandler.instance.OrcCoinsQuantity >= amount;
            }

            return MoneyHandler.instance.CoinsQuantity >= amount;
        }

        private void TakeMoney(int amount)
        {
            if (currency == MoneyType.Orc)
            {
                // The Orc deduction is skipped when no handler instance exists; the common
                // currency goes through the static helper.
                MoneyHandler.instance?.LessOrcMoney(amount, ItemSourceType.ShopNPC);
                return;
            }

            MoneyHandler.LessMoneyToPlayer(amount, ItemSourceType.ShopNPC);
        }

        private string FormatCurrency(int amount)
        {
            string format = currency == MoneyType.Orc ? orcCurrencyFormat : commonCurrencyFormat;
            // A blank format falls back to the bare number, e.g. "100".
            if (string.IsNullOrWhiteSpace(format)) format = "{0}";
            return FormatMessage(format, amount);
        }

        private Sprite GetCostIconOverride()
        {
            return currencyIconOverride;
        }

        private string GetShrineName()
        {
            if (!string.IsNullOrWhiteSpace(shrineDisplayName)) return shrineDisplayName;
            return name;
        }

        private bool IsDecisionOpen()
        {
            // Checks only the panel singleton, not a panel found through the serialized reference
            // or by name.
            return NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen;
        }

        private void ShowBubble()
        {
            if (bubbleSprite == null) return;

            bubbleSprite.gameObject.SetActive(true);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            // Cancelling first keeps repeated calls from stacking bounce tweens on the same
            // object.
            LeanTween.cancel(bubbleSprite.gameObject);
            // bounceSpeed is clamped to at least 0.1, capping halfPeriod at 10 seconds; each
            // ping-pong leg lasts 0.3 of it, so bounceSpeed 1 gives 0.3 s up and 0.3 s down.
            float halfPeriod = 1f / Mathf.Max(bounceSpeed, 0.1f);
            LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, halfPeriod * 0.3f)
                .setEaseOutQuad()
                .setLoopPingPong();
        }

        private void HideBubble()
        {
            if (bubbleSprite == null) return;

            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            bubbleSprite.gameObject.SetActive(false);
        }

        private void ShowPrompt()
        {
            string message = _consumed ? completedPromptMessage : promptMessage;
            if (string.IsNullOrWhiteSpace(message)) return;

            // The flag and pause registration happen only when the guard accepts the subtitle, so
            // HidePrompt never hides a subtitle or releases a pause source this NPC did not take.
            if (ConversationRuntimeGuard.Instance.TryShowManualSubtitle(this, nameof(AshRouteShrineNpcInteractable), speakerName, speakerPortrait, message, false, OnPromptPanelTapped))
            {
                _isShowingPrompt = true;
                AshRouteHeatController.Instance?.RegisterPauseSource(this);
            }
        }

        private void OnPromptPanelTapped()
        {
            // Taps after the player has left are ignored.
            if (!_playerInside) return;

            if (_consumed)
            {
                HidePrompt();
                return;
            }

            HidePrompt();
            HideBubble();
            OpenDecisionPanel();
        }

        private void HidePrompt()
        {
            if (!_isShowingPrompt) return;

            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            AshRouteHeatController.Instance?.UnregisterPauseSource(this);
            _isShowingPrompt = false;
        }

        private void ShowOfferMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            InvestmentMessageEvent.Trigger(message, speakerPortrait);
        }

        private void SetFailureAlertMessage(string message)
        {
            _lastFailureAlertMessage = message;
        }

        private string GetLastFailureAlertMessage()
        {
            return _lastFailureAlertMessage;
        }

        private string FormatMessage(string template, params object[] args)
        {
            // A blank template yields an empty string, which ShowOfferMessage then skips.
            if (string.IsNullOrWhiteSpace(template)) return string.Empty;

            try
            {
                return string.Format(template, args);
            }
            catch (System.FormatException)
            {
                // A malformed template or too few arguments returns the raw template, e.g. a stray
                // "{0" stays as written.
                return template;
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

        private static bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null) return false;
            if (collision.CompareTag("Player")) return true;
            // Also accepts child colliders whose attached rigidbody carries the Player tag.
            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }
    }
}
