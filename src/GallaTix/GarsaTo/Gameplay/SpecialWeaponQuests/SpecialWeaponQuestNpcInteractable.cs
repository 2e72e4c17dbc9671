/*
 * Runs a walk-up NPC that offers one special-weapon quest. While a player collider is inside the
 * trigger, it shows a bouncing bubble and a proximity subtitle. Each interact press or subtitle
 * tap moves through up to four prompt lines, then opens either a quest invitation (quest not
 * started) or the quest UI. The lines switch to the acquired set once the saved quest phase is
 * Acquired. After any panel or UI opens, the prompt stays hidden until the player leaves and
 * re-enters. Reward confirmation from the decision panel is handed to the reward service.
 */
using GallaTix.GarsaTo.Controls;
using MoreMountains.InventoryEngine;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// Configured walk-up NPC for one SpecialWeaponQuestSettings asset.
    /// The proximity prompt is shared with normal chat and never controls time.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class SpecialWeaponQuestNpcInteractable : MonoBehaviour, ISpecialWeaponQuestRewardHost
    {
        /// <summary>
        /// Caps how many entries of each additional-messages array are read, so a sequence has at
        /// most four lines: the first message plus three extras.
        /// </summary>
        private const int MaxAdditionalMessages = 3;

        /// <summary>
        /// When null, ShowPrompt shows nothing, the offer and invitation return early, and
        /// OpenQuestUI only logs a warning.
        /// </summary>
        [SerializeField] private SpecialWeaponQuestSettingsSO quest;

        [Header("Activation")]
        [Tooltip("Optional exact scene-object name. Useful when only one named prefab instance should offer this quest.")]
        [SerializeField] private string requiredObjectName;

        [Tooltip("Other interaction behaviours disabled while this quest interaction is active.")]
        [SerializeField] private Behaviour[] interactionsToDisable = Array.Empty<Behaviour>();

        [Header("Prompt")]
        [SerializeField] private string speakerName;
        [SerializeField] private Sprite speakerPortrait;
        [SerializeField, TextArea] private string promptMessage = "Presiona X para revisar la misión del arma especial";
        [Tooltip("Líneas extra (máx 3) antes de abrir la misión. El jugador avanza con el botón de interactuar.")]
        [SerializeField, TextArea] private string[] additionalPromptMessages = Array.Empty<string>();
        [Tooltip("Si está activo, la conversación completa se repite en cada interacción. Si no, tras verla una vez solo se muestra la última línea y el jugador va directo a la misión.")]
        [SerializeField] private bool replayConversationEachTime;

        [Header("Bubble")]
        [SerializeField] private SpriteRenderer bubbleSprite;
        [SerializeField, TextArea] private string acquiredPromptMessage = "Ya recibiste esta arma especial.";
        [Tooltip("Líneas extra (máx 3) cuando el arma ya fue adquirida.")]
        [SerializeField, TextArea] private string[] additionalAcquiredPromptMessages = Array.Empty<string>();
        /// <summary>
        /// Added to the bubble's resting local Y to give the top of the ping-pong.
        /// </summary>
        [SerializeField] private float bounceHeight = 0.15f;
        /// <summary>
        /// ShowBubble uses 0.3 / max(0.1, bounceSpeed) seconds per leg. For example, 1 gives 0.3 s,
        /// 2 gives 0.15 s, and 0.05 is clamped to 0.1, giving 3 s.
        /// </summary>
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Offer")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;
        [SerializeField] private float successAlertDuration = 3f;
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        /// <summary>
        /// A player with several colliders counts as inside until the last one exits. Only the
        /// first enter and the last exit reset the sequence.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Collider2D> _playerColliders = new();
        private bool _playerInside;
        private bool _showingPrompt;
        /// <summary>
        /// Set when a press is handled. Update then ignores input until the button is released, so
        /// one long press advances only one line.
        /// </summary>
        private bool _waitingForInteractRelease;
        /// <summary>
        /// Cleared on first enter, last exit and disable. Because of this, a declined or finished
        /// panel keeps the NPC quiet only for the current visit.
        /// </summary>
        private bool _suppressPromptUntilTriggerReenter;
        private Vector3 _bubbleInitialPosition;
        /// <summary>
        /// Written by TryAcquire through the out parameter in ConfirmReward and read back by the
        /// panel through the lambda passed in OpenSpecialWeaponRewardOffer. It is cleared before
        /// each offer.
        /// </summary>
        private string _lastFailureMessage;
        private int _promptIndex;
        private bool _seenPromptSequence;
        private bool _seenAcquiredPromptSequence;
        /// <summary>
        /// Together with _acquiredPhaseFrame, caches the saved phase for one frame, so the many
        /// prompt helpers read progress at most once per frame. -1 forces the first read.
        /// </summary>
        private bool _acquiredPhase;
        private int _acquiredPhaseFrame = -1;

        private void Awake()
        {
            if (bubbleSprite != null)
                _bubbleInitialPosition = bubbleSprite.transform.localPosition;

            if (!string.IsNullOrWhiteSpace(requiredObjectName) &&
                !string.Equals(gameObject.name, requiredObjectName.Trim(), StringComparison.Ordinal))
            {
                if (bubbleSprite != null)
                    bubbleSprite.gameObject.SetActive(false);
                enabled = false;
                return;
            }

            if (interactionsToDisable != null)
            {
                for (int i = 0; i < interactionsToDisable.Length; i++)
                {
                    Behaviour behaviour = interactionsToDisable[i];
                    if (behaviour != null && behaviour != this)
                        behaviour.enabled = false;
                }
            }

            if (bubbleSprite == null)
                return;

            // The bubble starts hidden and appears when a player enters.
            bubbleSprite.gameObject.SetActive(false);
        }

        /// <summary>
        /// The order matters: suppression and open-panel checks come first, so nothing shows while
        /// another UI owns input. Then the bubble is restored, the release wait is handled, and
        /// only then is a new press read.
        /// </summary>
        private void Update()
        {
            // After a Decline link, stay silent until the player leaves and re-enters the trigger.
            if (_playerInside && _suppressPromptUntilTriggerReenter)
            {
                HidePrompt();
                HideBubble();
                return;
            }

            // Quest UI or NPC offer panel owns input until closed
            if (SpecialWeaponQuestUIController.IsAnyOpen ||
                (NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen))
            {
                HidePrompt();
                HideBubble();
                return;
            }

            // Restores bubble and prompt after a panel or the quest UI closes while the player
            // never left. This keys off the bubble being inactive, so without a bubble sprite the
            // prompt is not re-shown here.
            if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
            {
                ShowBubble();
                ShowPrompt();
            }

            // Returns even on the release frame, so the next press is read on a later frame.
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                    _waitingForInteractRelease = false;
                return;
            }

            if (_playerInside && WasInteractPressed())
            {
                _waitingForInteractRelease = true;
                AdvancePromptOrOpenQuestUI();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!enabled || !IsPlayerCollider(collision))
                return;

            // Only the first player collider clears suppression, restarts the sequence and shows
            // the prompt. Later overlapping colliders are just recorded.
            bool hadColliders = _playerColliders.Count > 0;
            _playerColliders.Add(collision);
            _playerInside = true;
            if (hadColliders)
                return;

            _suppressPromptUntilTriggerReenter = false;
            ResetPromptSequence();
            ShowBubble();
            ShowPrompt();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            // Unlike enter, this does not check enabled, so colliders still leave the set.
            // Removing one that was never added does nothing.
            if (!IsPlayerCollider(collision))
                return;

            _playerColliders.Remove(collision);
            if (_playerColliders.Count > 0)
                return;

            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            ResetPromptSequence();
            HideBubble();
            HidePrompt();
        }

        private void OnDisable()
        {
            // Clears all presence state, so after re-enabling the player counts as inside only
            // after a fresh trigger enter.
            _playerColliders.Clear();
            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            ResetPromptSequence();
            HideBubble();
            HidePrompt();
        }

        // ================================================================
        // Flow
        // ================================================================

        private void AdvancePromptOrOpenQuestUI()
        {
            // Avanza por las líneas del diálogo (guion extendido) con el botón de interactuar.
            if (TryAdvancePrompt())
            {
                ShowPrompt();
                return;
            }

            // Marking before opening means that, with replay off, later visits start on the last
            // line and a single press opens directly.
            MarkActiveSequenceSeen();
            if (quest != null && SpecialWeaponQuestRuntime.GetProgress(quest).phase == SpecialWeaponQuestPhase.NotStarted)
            {
                ShowInvitation();
                return;
            }

            OpenQuestUI();
        }

        /// <summary>
        /// Called through ISpecialWeaponQuestRewardHost. The offer counts as paid only when the
        /// mode is PaidNpcOffer and rewardPrice &gt; 0; otherwise it shows the free title and
        /// "Gratis". Confirm, decline, completion and the failure-message getter are wired to the
        /// methods below.
        /// </summary>
        public void OpenSpecialWeaponRewardOffer()
        {
            NPCOfferDecisionPanel panel = ResolveDecisionPanel();
            if (panel == null || quest == null)
                return;

            SuppressPromptUntilTriggerReenter();

            _lastFailureMessage = null;
            bool paid = quest.rewardMode == SpecialWeaponQuestRewardMode.PaidNpcOffer && quest.rewardPrice > 0;
            panel.ShowSimple(
                paid ? quest.paidOfferTitle : quest.freeOfferTitle,
                paid ? FormatPrice() : "Gratis",
                quest.ResolvedWeaponGraphic,
                quest.ResolvedWeaponName,
                ConfirmReward,
                DeclineReward,
                quest.acquisitionSuccessMessage,
                quest.ResolvedWeaponName,
                successAlertDuration,
                CompleteRewardFlow,
                () => _lastFailureMessage,
                quest.currencyIconOverride);
        }

        private void ShowInvitation()
        {
            NPCOfferDecisionPanel panel = ResolveDecisionPanel();
            if (panel == null || quest == null)
                return;

            SuppressPromptUntilTriggerReenter();
            // The accept callback reports success when StartQuest returns true or the quest has
            // already left NotStarted, and OpenQuestUI is passed to run next.
            panel.ShowQuestInvitation(
                quest.invitationText,
                () => SpecialWeaponQuestRuntime.StartQuest(quest) || SpecialWeaponQuestRuntime.GetProgress(quest).phase != SpecialWeaponQuestPhase.NotStarted,
                SuppressPromptUntilTriggerReenter,
                OpenQuestUI);
        }

        private void OpenQuestUI()
        {
            if (quest == null)
            {
                Debug.LogWarning(name + ": special-weapon quest settings are missing.", this);
                return;
            }

            SuppressPromptUntilTriggerReenter();
            // Objectives are re-evaluated and the owned reward reconciled before opening, so the
            // UI opens on current progress.
            SpecialWeaponQuestRuntime.EvaluateAutomaticObjectives(quest);
            SpecialWeaponQuestRewardService.ReconcileOwnedReward(quest);
            SpecialWeaponQuestUIController controller = SpecialWeaponQuestUIController.FindOrInstall();
            if (controller == null)
            {
                Debug.LogWarning(name + ": no SpecialWeaponQuest_UI exists in the loaded UI.", this);
                return;
            }

            controller.Open(quest, this, speakerName, speakerPortrait);
        }

        // ================================================================
        // Reward
        // ================================================================

        private bool ConfirmReward()
        {
            // The failure text captured here is what the panel's getter returns when acquisition
            // fails. The celebration uses the panel cached by ResolveDecisionPanel.
            bool acquired = SpecialWeaponQuestRewardService.TryAcquire(quest, out _lastFailureMessage);
            if (acquired)
                SpecialWeaponQuestUIController.Instance?.PlayRewardAcquiredCelebration(decisionPanel);

            return acquired;
        }

        private void DeclineReward()
        {
            SuppressPromptUntilTriggerReenter();
        }

        private void CompleteRewardFlow()
        {
            SuppressPromptUntilTriggerReenter();
        }

        private void SuppressPromptUntilTriggerReenter()
        {
            // Only flags suppression when the player is inside. Otherwise there is no visit to
            // silence, and the next entry shows the prompt normally.
            _suppressPromptUntilTriggerReenter = _playerInside;
            ResetPromptSequence();
            HideBubble();
            HidePrompt();
        }

        /// <summary>
        /// Lookup order is the assigned field, then NPCOfferDecisionPanel.Instance, then a scene
        /// search that includes inactive objects. The result is cached in the field.
        /// </summary>
        private NPCOfferDecisionPanel ResolveDecisionPanel()
        {
            if (decisionPanel != null)
                return decisionPanel;

            decisionPanel = NPCOfferDecisionPanel.Instance;
            if (decisionPanel == null)
                decisionPanel = FindFirstObjectByType<NPCOfferDecisionPanel>(FindObjectsInactive.Include);

            return decisionPanel;
        }

        private string FormatPrice()
        {
            // For example, an amount of 250 shows as "250 Orc" for the Orc currency and "$250"
            // otherwise.
            int amount = quest.ResolveRewardPrice();
            return quest.rewardCurrency == MoneyType.Orc
                    ? $"{amount} Orc"
                    : $"${amount}";
        }

        // ================================================================
        // Prompt / Bubble
        // ================================================================

        private void ShowPrompt()
        {
            // _showingPrompt is set only when the guard accepts the subtitle, so HidePrompt only
            // hides a subtitle this NPC showed. HasMorePromptLines tells the subtitle whether more
            // lines follow.
            if (!_playerInside || _suppressPromptUntilTriggerReenter || ConversationRuntimeGuard.Instance == null || quest == null)
                return;

            string message = GetPromptAt(GetEffectivePromptIndex());
            if (string.IsNullOrWhiteSpace(message))
                return;

            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                    this,
                    nameof(SpecialWeaponQuestNpcInteractable),
                    speakerName,
                    speakerPortrait,
                    message,
                    HasMorePromptLines(),
                    OnPromptTapped))
            {
                _showingPrompt = true;
            }
        }

        private void OnPromptTapped()
        {
            // A tap while the player is absent or suppressed only clears the subtitle.
            if (!_playerInside || _suppressPromptUntilTriggerReenter)
            {
                HidePrompt();
                return;
            }

            AdvancePromptOrOpenQuestUI();
        }

        private bool IsAcquiredPhase()
        {
            if (quest == null)
                return false;

            if (_acquiredPhaseFrame == Time.frameCount)
                return _acquiredPhase;

            SpecialWeaponQuestProgressSave progress = SpecialWeaponQuestRuntime.GetProgress(quest);
            _acquiredPhase = progress.phase == SpecialWeaponQuestPhase.Acquired;
            _acquiredPhaseFrame = Time.frameCount;
            return _acquiredPhase;
        }

        private string GetFirstPromptMessage()
        {
            return IsAcquiredPhase() ? acquiredPromptMessage : promptMessage;
        }

        private string[] GetAdditionalPromptMessages()
        {
            return IsAcquiredPhase() ? additionalAcquiredPromptMessages : additionalPromptMessages;
        }

        private int GetPromptCount()
        {
            // Counts the non-blank first message plus the non-blank extras within the cap. For
            // example, "Hola" with extras ["A", " ", "B", "C"] reads only the first three extras,
            // giving 1 + 2 = 3.
            int count = string.IsNullOrWhiteSpace(GetFirstPromptMessage()) ? 0 : 1;
            string[] additional = GetAdditionalPromptMessages();
            if (additional == null)
                return count;

            int n = Mathf.Min(MaxAdditionalMessages, additional.Length);
            for (int i = 0; i < n; i++)
            {
                if (!string.IsNullOrWhiteSpace(additional[i]))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Index n &gt; 0 selects the n-th non-blank extra line. A null array or an index past the
        /// last one falls back to the first message.
        /// </summary>
        private string GetPromptAt(int index)
        {
            if (index <= 0)
                return GetFirstPromptMessage();

            string[] additional = GetAdditionalPromptMessages();
            if (additional == null)
                return GetFirstPromptMessage();

            int found = 0;
            int n = Mathf.Min(MaxAdditionalMessages, additional.Length);
            for (int i = 0; i < n; i++)
            {
                if (string.IsNullOrWhiteSpace(additional[i]))
                    continue;

                found++;
                if (found == index)
                    return additional[i];
            }

            return GetFirstPromptMessage();
        }

        private int GetEffectivePromptIndex()
        {
            // With follow-ups off, always returns the last line; otherwise clamps the stored
            // index. For example, with 3 lines, seen, and replay off, it returns 2.
            int last = Mathf.Max(0, GetPromptCount() - 1);
            if (!ShouldPlayFollowUpLines())
                return last;

            return Mathf.Clamp(_promptIndex, 0, last);
        }

        /// <summary>
        /// False whenever there are zero or one lines.
        /// </summary>
        private bool HasMorePromptLines() => GetEffectivePromptIndex() < GetPromptCount() - 1;

        private bool TryAdvancePrompt()
        {
            if (!HasMorePromptLines())
                return false;

            // Advances from the effective index rather than the raw one, so a clamped index cannot
            // skip a line.
            _promptIndex = GetEffectivePromptIndex() + 1;
            return true;
        }

        private void ResetPromptSequence()
        {
            _promptIndex = 0;
        }

        private bool ShouldPlayFollowUpLines()
        {
            // Follow-up lines play when replay is on or the active sequence has not yet been seen.
            return replayConversationEachTime || !HasSeenActiveSequence();
        }

        private bool HasSeenActiveSequence()
        {
            return IsAcquiredPhase() ? _seenAcquiredPromptSequence : _seenPromptSequence;
        }

        private void MarkActiveSequenceSeen()
        {
            if (IsAcquiredPhase())
                _seenAcquiredPromptSequence = true;
            else
                _seenPromptSequence = true;
        }

        private void HidePrompt()
        {
            if (!_showingPrompt || ConversationRuntimeGuard.Instance == null)
                return;

            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            _showingPrompt = false;
        }

        private void ShowBubble()
        {
            if (bubbleSprite == null)
                return;

            bubbleSprite.gameObject.SetActive(true);
            // Snapping back and cancelling before starting a new ping-pong keeps repeated calls
            // from stacking tweens or drifting the bubble.
            bubbleSprite.transform.localPosition = _bubbleInitialPosition;
            LeanTween.cancel(bubbleSprite.gameObject);
            float speed = 1f / Mathf.Max(0.1f, bounceSpeed);
            LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPosition.y + bounceHeight, speed * 0.3f)
                .setEaseOutQuad()
                .setLoopPingPong();
        }

        private void HideBubble()
        {
            if (bubbleSprite == null)
                return;

            LeanTween.cancel(bubbleSprite.gameObject);
            // Resets the position so the next ShowBubble starts from rest.
            bubbleSprite.transform.localPosition = _bubbleInitialPosition;
            bubbleSprite.gameObject.SetActive(false);
        }

        private static bool IsPlayerCollider(Collider2D collision)
        {
            // Also accepts a collider whose attached Rigidbody2D carries the Player tag, so
            // untagged child colliders of a tagged body count.
            return collision != null &&
                   (collision.CompareTag("Player") ||
                    (collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player")));
        }

        private bool WasInteractPressed()
        {
            return FuryInput.WasPressed(FuryInputAction.Interact, interactKey);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
        }
    }
}
