/*
 * Runs a proximity-triggered, two-option NPC offer: when the player's collider enters the trigger,
 * a bouncing bubble and a subtitle prompt appear. Each release of the interact key, or tap on the
 * subtitle, steps through the main prompt and up to three follow-up lines, then opens a shared
 * decision panel with both options. Choosing an option checks the price, grants the reward item to
 * the first player's matching inventory, deducts the price and records the choice on the target.
 * Declining hides everything until the player leaves and re-enters. Once the target holds a
 * choice, the prompt switches to the completed message and no further offer is opened.
 */
using System;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Inspector-configured data for one side of the offer: text, icon, optional reward item and
    /// quantity, price and the messages used on failure and success.
    /// </summary>
    [Serializable]
    public class NPCBinaryOfferOption
    {
        [SerializeField] private string label = "Opcion";

        [SerializeField]
        [TextArea]
        private string displayText;

        [SerializeField]
        [TextArea]
        private string description;

        [SerializeField] private Sprite icon;
        [SerializeField] private InventoryItem rewardItem;

        [SerializeField]
        [Min(1)]
        private int rewardQuantity = 1;

        [SerializeField]
        [Min(0)]
        private int price;

        [SerializeField]
        [TextArea]
        private string notEnoughMoneyMessage = "No tienes dinero suficiente para elegir {0}. Necesitas ${1}.";

        [SerializeField]
        [TextArea]
        private string successMessage = "Elegiste";

        public string Label => label;
        public string DisplayText => displayText;
        public string Description => description;
        /// <summary>
        /// Falls back to the reward item's icon when no icon is set, and to null when neither
        /// exists.
        /// </summary>
        public Sprite Icon => icon != null
            ? icon
            : rewardItem != null ? rewardItem.Icon : null;
        public InventoryItem RewardItem => rewardItem;
        /// <summary>
        /// Clamped so that a serialized zero or negative quantity still grants one item and a
        /// negative price is treated as free.
        /// </summary>
        public int RewardQuantity => Mathf.Max(1, rewardQuantity);
        public int Price => Mathf.Max(0, price);
        public string NotEnoughMoneyMessage => notEnoughMoneyMessage;
        public string SuccessMessage => successMessage;

        /// <summary>
        /// Prefers the explicit display text, then the label when there is no reward item, else the
        /// item name, prefixed with the quantity when above one, e.g. 3 of "Apple" gives "3x
        /// Apple".
        /// </summary>
        public string GetDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(displayText))
            {
                return displayText;
            }

            if (rewardItem == null)
            {
                return label;
            }

            return RewardQuantity <= 1
                ? rewardItem.ItemName
                : $"{RewardQuantity}x {rewardItem.ItemName}";
        }
    }

    /// <summary>
    /// Self-contained NPC proximity prompt for a single binary offer using the decision panel.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class NPCBinaryOfferInteractable : MonoBehaviour
    {
        private const string DecisionPanelObjectName = "DecisionPanel-NPC";
        /// <summary>
        /// Caps how many entries of the follow-up array are ever read; entries past the third are
        /// ignored even if non-blank.
        /// </summary>
        private const int MaxFollowUpPromptMessages = 3;

        [Header("Binary Target")]
        [SerializeField] private NPCBinaryOfferTarget target;

        [Header("Options")]
        [SerializeField] private NPCBinaryOfferOption optionA = new NPCBinaryOfferOption();
        [SerializeField] private NPCBinaryOfferOption optionB = new NPCBinaryOfferOption();

        [Header("Dialogue Prompt (Proximity)")]
        [SerializeField] private string speakerName;
        [SerializeField] private Sprite speakerPortrait;

        [SerializeField]
        [TextArea]
        private string promptMessage = "Presiona X para elegir";

        [Tooltip("Optional follow-up dialogue lines shown before the binary choice panel opens. Max 3, for 4 total prompt lines.")]
        [SerializeField]
        [TextArea]
        private string[] binaryFollowUpPromptMessages = Array.Empty<string>();

        [SerializeField]
        [TextArea]
        private string completedPromptMessage = "Ya tomaste esta decision.";

        [SerializeField]
        [TextArea]
        private string decisionTitle = "Elige una opcion";

        [SerializeField]
        private float decisionSuccessAlertDuration = 3f;

        [Header("Decision Panel")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;

        [Header("Bubble (Optional)")]
        [SerializeField] private SpriteRenderer bubbleSprite;
        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Behavior")]
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        /// <summary>
        /// Input and display state; all of it is reset when the trigger is entered, left, or the
        /// component is disabled.
        /// </summary>
        private bool _playerInside;
        private bool _isShowingPrompt;
        private bool _waitingForInteractRelease;
        /// <summary>
        /// Set after a decline while the player is inside; blocks the prompt and bubble until the
        /// next trigger enter clears it.
        /// </summary>
        private bool _suppressPromptUntilTriggerReenter;
        /// <summary>
        /// Zero means the main prompt; a value k above zero means the k-th non-blank follow-up
        /// line.
        /// </summary>
        private int _promptIndex;
        private Vector3 _bubbleInitialPos;

        private Collider2D _playerCollider;
        /// <summary>
        /// Cleared at the start of every choice attempt and filled only when the player can't
        /// afford the option, so the panel reads the message of the latest attempt only.
        /// </summary>
        private string _lastFailureAlertMessage;

        /// <summary>
        /// Records the bubble's resting position before hiding it, since every show and hide resets
        /// the bubble to this position.
        /// </summary>
        private void Awake()
        {
            if (bubbleSprite != null)
            {
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Each frame the checks run in priority order: suppression and an open panel hide
        /// everything and stop, a hidden bubble is re-shown, a made choice blocks input, and only
        /// then is the interact key read.
        /// </summary>
        private void Update()
        {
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

            // Restores the bubble and prompt after the panel closes while the player is still
            // inside; this relies on the bubble being hidden, so without a bubble sprite nothing
            // is re-shown here.
            if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
            {
                ShowBubble();
                ShowPrompt();
            }

            if (HasChoice())
            {
                return;
            }

            // After a handled release, input is ignored until the key no longer reads as held, so
            // one press can't advance the sequence twice.
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }
                return;
            }

            // Acts on release rather than press; each release shows the next prompt line, and a
            // release on the last line opens the panel instead.
            if (_playerInside &&
                WasInteractReleased())
            {
                _waitingForInteractRelease = true;
                if (TryAdvancePrompt())
                {
                    ShowPrompt();
                    return;
                }

                ResetPromptSequence();
                HidePrompt();
                HideBubble();
                OpenDecisionPanel();
            }
        }

        /// <summary>
        /// Only the player's collider counts; entering clears a previous decline suppression and
        /// restarts the prompt sequence from the main line.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerInside = true;
            _suppressPromptUntilTriggerReenter = false;
            _playerCollider = collision;
            ResetPromptSequence();
            if (IsDecisionOpen())
            {
                return;
            }

            ShowBubble();
            ShowPrompt();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            ResetPromptSequence();
            // Only forgets the stored collider if it is the one leaving, so another player-tagged
            // collider exiting doesn't clear it.
            if (_playerCollider == collision)
            {
                _playerCollider = null;
            }

            HideBubble();
            HidePrompt();
        }

        /// <summary>
        /// Resets the interaction flags and prompt position so a re-enabled component starts as if
        /// the player had never entered.
        /// </summary>
        private void OnDisable()
        {
            _playerInside = false;
            _isShowingPrompt = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            ResetPromptSequence();
            _playerCollider = null;
        }

        /// <summary>
        /// A collider counts as the player if it or its attached rigidbody carries the Player tag,
        /// so child colliders under a tagged rigidbody are accepted too; null returns false.
        /// </summary>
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

            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }

        /// <summary>
        /// Shows the completed message instead if a choice already exists; otherwise resolves the
        /// panel once and caches it in the field, logging and returning if none can be found.
        /// </summary>
        private void OpenDecisionPanel()
        {
            if (HasChoice())
            {
                ShowChoiceAlreadyMadeMessage();
                return;
            }

            if (decisionPanel == null)
            {
                decisionPanel = ResolveDecisionPanel();
                if (decisionPanel == null)
                {
                    Debug.LogWarning($"{name}: No NPCOfferDecisionPanel referenced and no {DecisionPanelObjectName} found in the scene.");
                    return;
                }
            }

            // Passes both options with fallback names "A" and "B", empty cost text for free
            // options, and callbacks for choice, decline, success completion and reading the last
            // failure message.
            decisionPanel.ShowBinary(
                string.IsNullOrWhiteSpace(decisionTitle) ? "Elige una opcion" : decisionTitle,
                GetOptionDisplayName(optionA, "A"), GetOptionDescription(optionA), optionA != null ? optionA.Icon : null, GetOptionCost(optionA),
                GetOptionDisplayName(optionB, "B"), GetOptionDescription(optionB), optionB != null ? optionB.Icon : null, GetOptionCost(optionB),
                () => ChooseOption(NPCBinaryOfferChoice.OptionA, optionA),
                () => ChooseOption(NPCBinaryOfferChoice.OptionB, optionB),
                OnDecline,
                GetSuccessMessage(optionA), GetSuccessItemName(optionA),
                GetSuccessMessage(optionB), GetSuccessItemName(optionB),
                decisionSuccessAlertDuration,
                CompleteChoiceSuccessFlow,
                GetLastFailureAlertMessage);
        }

        /// <summary>
        /// Looks up the panel in order: the serialized reference, the panel's static Instance, then
        /// a scene object with the fixed panel name that carries the component.
        /// </summary>
        private NPCOfferDecisionPanel ResolveDecisionPanel()
        {
            if (decisionPanel != null)
            {
                return decisionPanel;
            }

            if (NPCOfferDecisionPanel.Instance != null)
            {
                return NPCOfferDecisionPanel.Instance;
            }

            GameObject panelObject = GameObject.Find(DecisionPanelObjectName);
            return panelObject != null && panelObject.TryGetComponent<NPCOfferDecisionPanel>(out var panel) ? panel : null;
        }

        /// <summary>
        /// Returns true only when the whole choice succeeds; every false path leaves the target
        /// without a choice, and only the affordability failure sets a message for the panel.
        /// </summary>
        private bool ChooseOption(NPCBinaryOfferChoice choice, NPCBinaryOfferOption option)
        {
            _lastFailureAlertMessage = null;

            if (target == null)
            {
                Debug.LogWarning($"[NPCBinaryOffer] Choice failed: missing target. offer={name}", this);
                return false;
            }

            if (target.HasChoice)
            {
                ShowChoiceAlreadyMadeMessage();
                return false;
            }

            if (option == null)
            {
                Debug.LogWarning($"[NPCBinaryOffer] Choice failed: missing option {choice}. offer={name}", this);
                return false;
            }

            // Affordability is checked before anything changes, so a player without enough coins
            // gets neither the reward nor a deduction.
            int price = option.Price;
            if (price > 0 && !HasEnoughMoney(price))
            {
                // The template gets the option's display name as {0} and the price as {1}, e.g.
                // price 50 fills "${1}" as "$50".
                SetFailureAlertMessage(FormatMessage(option.NotEnoughMoneyMessage, option.GetDisplayName(), price));
                return false;
            }

            // The reward is granted before money is taken and before the target records the
            // choice.
            if (!GrantReward(option))
            {
                return false;
            }

            if (price > 0)
            {
                MoneyHandler.LessMoneyToPlayer(price, ItemSourceType.NewEvent);
            }

            if (!target.Choose(choice))
            {
                Debug.LogWarning($"[NPCBinaryOffer] Choice failed: target rejected {choice}. offer={name}", this);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Options without a reward item succeed at once, so a choice can be price-only; otherwise
        /// the inventory's AddItem result decides success.
        /// </summary>
        private bool GrantReward(NPCBinaryOfferOption option)
        {
            if (option.RewardItem == null)
            {
                return true;
            }

            Inventory inventory = FindItemInventory(option.RewardItem);
            if (inventory == null)
            {
                Debug.LogWarning($"[NPCBinaryOffer] Reward failed: no inventory for {option.RewardItem.ItemName}. offer={name}", this);
                return false;
            }

            return inventory.AddItem(option.RewardItem, option.RewardQuantity);
        }

        /// <summary>
        /// Uses the first player registered with the LevelManager and the inventory named by the
        /// item's TargetInventoryName; returns null if the LevelManager, a player or its PlayerID
        /// is missing.
        /// </summary>
        private Inventory FindItemInventory(InventoryItem inventoryItem)
        {
            LevelManager level = LevelManager.Instance;
            if (level == null || level.Players == null || level.Players.Count == 0)
            {
                return null;
            }

            string playerID = level.Players[0].PlayerID;
            if (string.IsNullOrEmpty(playerID))
            {
                return null;
            }

            return Inventory.FindInventory(inventoryItem.TargetInventoryName, playerID);
        }

        /// <summary>
        /// Without a MoneyHandler instance the player is treated as unable to pay any positive
        /// price.
        /// </summary>
        private bool HasEnoughMoney(int amount)
        {
            return MoneyHandler.instance != null && MoneyHandler.instance.CoinsQuantity >= amount;
        }

        /// <summary>
        /// Called by the panel after a successful choice; if the player is still inside, the prompt
        /// is shown again and now reads the completed message.
        /// </summary>
        private void CompleteChoiceSuccessFlow()
        {
            ResetPromptSequence();
            if (_playerInside)
            {
                ShowBubble();
                ShowPrompt();
            }
        }

        /// <summary>
        /// Suppression is only set while the player is inside, so a decline after leaving doesn't
        /// block the next entry.
        /// </summary>
        private void OnDecline()
        {
            ResetPromptSequence();
            _suppressPromptUntilTriggerReenter = _playerInside;
            HideBubble();
            HidePrompt();
            RestoreHUDAfterDecline();
        }

        /// <summary>
        /// Reads only the cached field, so before the panel has first been resolved this reports
        /// closed.
        /// </summary>
        private bool IsDecisionOpen()
            => decisionPanel != null && decisionPanel.IsOpen;

        /// <summary>
        /// The HUD is restored only when its manager exists and no Dialogue System conversation is
        /// running.
        /// </summary>
        private void RestoreHUDAfterDecline()
        {
            if (MMSingleton<GUIManagerExtended>.HasInstance && !DialogueManager.isConversationActive)
            {
                MMSingleton<GUIManagerExtended>.Instance.RestoreHUDVisibility();
            }
        }

        private bool HasChoice()
        {
            return target != null && target.HasChoice;
        }

        private void ShowChoiceAlreadyMadeMessage()
        {
            if (!string.IsNullOrWhiteSpace(completedPromptMessage))
            {
                ShowOfferMessage(completedPromptMessage);
            }
        }

        /// <summary>
        /// Falls back to the given letter when the option is null or its display name is blank.
        /// </summary>
        private string GetOptionDisplayName(NPCBinaryOfferOption option, string fallback)
        {
            if (option == null)
            {
                return fallback;
            }

            string displayName = option.GetDisplayName();
            return string.IsNullOrWhiteSpace(displayName) ? fallback : displayName;
        }

        /// <summary>
        /// Uses the description, falling back to the display text when the description is blank.
        /// </summary>
        private string GetOptionDescription(NPCBinaryOfferOption option)
        {
            if (option == null)
            {
                return string.Empty;
            }

            return !string.IsNullOrWhiteSpace(option.Description)
                ? option.Description
                : option.DisplayText;
        }

        /// <summary>
        /// Free options show no cost; otherwise the price is prefixed with a dollar sign, e.g. 50
        /// becomes "$50".
        /// </summary>
        private string GetOptionCost(NPCBinaryOfferOption option)
        {
            return option == null || option.Price <= 0
                ? string.Empty
                : $"${option.Price}";
        }

        private string GetSuccessMessage(NPCBinaryOfferOption option)
        {
            return option != null && !string.IsNullOrWhiteSpace(option.SuccessMessage)
                ? option.SuccessMessage
                : "Elegiste";
        }

        private string GetSuccessItemName(NPCBinaryOfferOption option)
        {
            return option != null ? option.GetDisplayName() : string.Empty;
        }

        /// <summary>
        /// Blank templates give an empty string, and a template with bad placeholders is returned
        /// unformatted instead of throwing.
        /// </summary>
        private string FormatMessage(string template, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return string.Empty;
            }

            try
            {
                return string.Format(template, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        /// <summary>
        /// Applies the Dialogue System's emphasis markup through the master database when a manager
        /// and database exist; otherwise the text is returned as is.
        /// </summary>
        private string FormatDialogueText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var manager = DialogueManager.instance;
            if (manager == null || DialogueManager.masterDatabase == null)
            {
                return text;
            }

            return FormattedText.Parse(text, DialogueManager.masterDatabase.emphasisSettings).text;
        }

        /// <summary>
        /// Sends the message with the speaker portrait through InvestmentMessageEvent; blank
        /// messages are dropped.
        /// </summary>
        private void ShowOfferMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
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

        private bool WasInteractReleased()
            => FuryInput.WasReleased(FuryInputAction.Interact, interactKey);

        private bool IsInteractHeld()
            => FuryInput.IsHeld(FuryInputAction.Interact, interactKey);

        /// <summary>
        /// Cancels running tweens and resets the position before starting a looping ping-pong rise
        /// of bounceHeight, so repeated shows don't stack animations.
        /// </summary>
        private void ShowBubble()
        {
            if (bubbleSprite == null)
            {
                return;
            }

            bubbleSprite.gameObject.SetActive(true);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;

            LeanTween.cancel(bubbleSprite.gameObject);
            // Speed is floored at 0.1 to avoid division by zero; speed 1 gives a 1-second cycle
            // and each leg lasts 0.3 seconds.
            float duration = 1f / Mathf.Max(bounceSpeed, 0.1f);
            LeanTween.moveLocalY(
                    bubbleSprite.gameObject,
                    _bubbleInitialPos.y + bounceHeight,
                    duration * 0.3f)
                .setEaseOutQuad()
                .setLoopPingPong();
        }

        private void HideBubble()
        {
            if (bubbleSprite == null)
            {
                return;
            }

            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            bubbleSprite.gameObject.SetActive(false);
        }

        /// <summary>
        /// Chooses the completed message once a choice exists, else the line at the current prompt
        /// index; empty text shows nothing.
        /// </summary>
        private void ShowPrompt()
        {
            if (_suppressPromptUntilTriggerReenter)
            {
                return;
            }

            string promptMessageToUse = HasChoice()
                ? completedPromptMessage
                : GetCurrentPromptMessage();

            if (string.IsNullOrEmpty(promptMessageToUse))
            {
                return;
            }

            // Tells the subtitle whether more lines follow, e.g. with three lines this holds at
            // indexes 0 and 1 but not at 2.
            bool hasMorePrompts = !HasChoice() && _promptIndex < GetPromptCount() - 1;
            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                    this,
                    nameof(NPCBinaryOfferInteractable),
                    speakerName,
                    speakerPortrait,
                    FormatDialogueText(promptMessageToUse),
                    hasMorePrompts,
                    OnPromptPanelTapped))
            {
                // The flag is only set when the guard actually showed the subtitle, so HidePrompt
                // calls the guard only for a subtitle this component owns.
                _isShowingPrompt = true;
            }
        }

        /// <summary>
        /// Tap path mirroring the key release in Update: ignored outside the trigger or while
        /// suppressed, hides the prompt once a choice exists, otherwise advances or opens the
        /// panel.
        /// </summary>
        private void OnPromptPanelTapped()
        {
            if (!_playerInside || _suppressPromptUntilTriggerReenter)
            {
                return;
            }

            if (HasChoice())
            {
                HidePrompt();
                return;
            }

            if (TryAdvancePrompt())
            {
                ShowPrompt();
                return;
            }

            ResetPromptSequence();
            HidePrompt();
            HideBubble();
            OpenDecisionPanel();
        }

        /// <summary>
        /// Falls back to the main prompt when the follow-up for this index is missing or blank.
        /// </summary>
        private string GetCurrentPromptMessage()
        {
            if (_promptIndex <= 0)
            {
                return promptMessage;
            }

            string followUpPrompt = GetFollowUpPrompt(_promptIndex - 1);
            return string.IsNullOrWhiteSpace(followUpPrompt) ? promptMessage : followUpPrompt;
        }

        /// <summary>
        /// Returns false on the last line, and on any release when there are zero or one lines;
        /// e.g. with three lines the index moves 0 to 1 to 2, and the third release opens the
        /// panel.
        /// </summary>
        private bool TryAdvancePrompt()
        {
            int promptCount = GetPromptCount();
            if (_promptIndex >= promptCount - 1)
            {
                return false;
            }

            _promptIndex++;
            return true;
        }

        /// <summary>
        /// Counts the main prompt if non-blank plus non-blank follow-ups among the first three
        /// entries, e.g. main "Hi" and follow-ups "", "A", "B", "C" give 3.
        /// </summary>
        private int GetPromptCount()
        {
            int count = string.IsNullOrWhiteSpace(promptMessage) ? 0 : 1;
            if (binaryFollowUpPromptMessages == null)
            {
                return count;
            }

            int maxFollowUps = Mathf.Min(MaxFollowUpPromptMessages, binaryFollowUpPromptMessages.Length);
            for (int i = 0; i < maxFollowUps; i++)
            {
                if (!string.IsNullOrWhiteSpace(binaryFollowUpPromptMessages[i]))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the n-th non-blank entry among the first three, skipping blanks, so with "",
        /// "A", "B" index 0 is "A"; out of range gives an empty string.
        /// </summary>
        private string GetFollowUpPrompt(int nonEmptyFollowUpIndex)
        {
            if (binaryFollowUpPromptMessages == null)
            {
                return string.Empty;
            }

            int validIndex = 0;
            int maxFollowUps = Mathf.Min(MaxFollowUpPromptMessages, binaryFollowUpPromptMessages.Length);
            for (int i = 0; i < maxFollowUps; i++)
            {
                string prompt = binaryFollowUpPromptMessages[i];
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    continue;
                }

                if (validIndex == nonEmptyFollowUpIndex)
                {
                    return prompt;
                }

                validIndex++;
            }

            return string.Empty;
        }

        private void ResetPromptSequence()
        {
            _promptIndex = 0;
        }

        /// <summary>
        /// No-op unless this component's own subtitle is showing.
        /// </summary>
        private void HidePrompt()
        {
            if (!_isShowingPrompt)
            {
                return;
            }

            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            _isShowingPrompt = false;
        }
    }
}
