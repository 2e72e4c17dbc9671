/*
 * Runs a rest point used while the player stands in its trigger: entering shows a bouncing bubble
 * and a subtitle prompt, and releasing interact calls TryRest. TryRest charges any paid cost,
 * freezes the character and plays the rest feedback. When the feedback completes, or at once
 * without one, ExecuteRestActions revives, unfreezes, saves and shows a result message, which
 * Update swaps back to the prompt after a timeout. Saving goes through BedController's
 * immediate-save hook when present; otherwise it runs a local save whose in-progress flags are
 * cleared by the cloud callback, by a missing cloud handler, or by OnDisable.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    public class RestBench : MonoBehaviour
    {
        [Header("Rest")]
        [SerializeField] private RestBenchPaymentMode paymentMode;
        [SerializeField] private bool freezePlayerDuringRest = true;
        [SerializeField] private bool hidePromptWhileResting = true;
        [SerializeField] private MMF_Player restFeedback;
        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;
        [SerializeField] private ItemSourceType paymentSource = ItemSourceType.Stash;

        [Header("Bubble")]
        [SerializeField] private SpriteRenderer bubbleSprite;

        [Header("Dialogue Prompt")]
        [SerializeField] private string speakerName = "Banco";
        [SerializeField, TextArea] private string freePromptMessage = "Presiona X para descansar.";
        [SerializeField, TextArea] private string paidPromptMessage = "Presiona X para descansar por {0}.";
        [SerializeField, TextArea] private string notEnoughMoneyMessage = "No tienes dinero suficiente para descansar. Necesitas {0}.";
        [SerializeField, TextArea] private string restedMessage = "Has descansado. Tu partida fue guardada.";
        [SerializeField] private float resultMessageDuration = 2f;

        [Header("Payment")]
        [SerializeField, Min(0)] private int restCost = 0;
        [SerializeField] private MoneyType currency;
        [SerializeField] private Sprite speakerPortrait;

        [Header("Save Fallback")]
        [Tooltip("Used only if no BedController is listening to SetImmediateSave.")]
        [SerializeField] private SaveSystemMethods saveSystemMethods;
        [SerializeField] private SaveSlotSelectorSO slotSelectorSO;
        [Header("Input")]
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        private Character _character;
        /// <summary>
        /// Every player collider now inside the trigger; a player with several colliders stays
        /// inside until the last one exits.
        /// </summary>
        private readonly HashSet<Collider2D> _playerColliders = new();
        private bool _playerInside;
        private bool _isShowingPrompt;
        /// <summary>
        /// Set when a release starts a rest attempt; Update then does nothing else until interact
        /// is no longer held.
        /// </summary>
        private bool _waitingForInteractRelease;
        private bool _isResting;
        /// <summary>
        /// True only while a save started by this bench holds the shared IsSaving flag; whichever
        /// path clears this also clears IsSaving.
        /// </summary>
        private bool _localSaveInFlight;
        /// <summary>
        /// Unscaled time at which the current result message ends, with 0 meaning none is timing
        /// out; unscaled time keeps the timer running while timeScale is 0.
        /// </summary>
        private float _resultMessageUntil;
        /// <summary>
        /// Resting local position captured in Awake; bubble tweens start from it and hiding returns
        /// the bubble to it.
        /// </summary>
        private Vector3 _bubbleInitialPos;

        private void Awake()
        {
            if (bubbleSprite != null)
            {
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // Cloud-save completion is the signal that ends a local save this bench started.
            GameDataSaveLoaderController.OnGameSavedInCloud += OnGameSavedInCloud;
        }

        private void OnDisable()
        {
            // A rest already paid for is finished here so the player is not left frozen.
            if (_isResting)
            {
                ExecuteRestActions();
            }
            GameDataSaveLoaderController.OnGameSavedInCloud -= OnGameSavedInCloud;
            // The cloud callback can no longer arrive after unsubscribing, so a pending local save
            // releases the shared flag here.
            if (_localSaveInFlight)
            {
                _localSaveInFlight = false;
                GameDataSaveLoaderController.IsSaving = false;
            }
            HidePrompt();
            // Resets every flag, including _isResting, so a re-enabled bench starts idle.
            ClearRuntimeState();

            if (restFeedback != null)
            {
                restFeedback.Events.OnComplete.RemoveListener(ExecuteRestActions);
            }
        }

        private void Update()
        {
            // While resting, input and prompts are left to the rest sequence.
            if (_isResting)
            {
                return;
            }

            // Once a result message expires, the prompt returns if the player is still inside;
            // otherwise the subtitle closes.
            if (_isShowingPrompt && _resultMessageUntil > 0f && Time.unscaledTime >= _resultMessageUntil)
            {
                _resultMessageUntil = 0f;
                if (_playerInside)
                {
                    ShowBubble();
                    ShowPrompt();
                }
                else
                {
                    HidePrompt();
                }
            }

            if (_waitingForInteractRelease)
            {
                // Returns early for this frame and every frame until interact is not held, so one
                // press cannot start a second attempt.
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }
                return;
            }

            // Restores the bubble and prompt whenever the player is inside but the bubble is off;
            // with no bubble sprite, this check never runs.
            if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
            {
                ShowBubble();
                ShowPrompt();
            }

            if (_playerInside && WasInteractReleased())
            {
                _waitingForInteractRelease = true;
                TryRest();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            // Any new player collider cancels a pending result-message timeout and shows the
            // prompt afresh.
            _playerColliders.Add(collision);
            _playerInside = true;
            _resultMessageUntil = 0f;
            ShowBubble();
            ShowPrompt();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerColliders.Remove(collision);
            // The player counts as gone only when no player collider is left in the trigger.
            if (_playerColliders.Count > 0)
            {
                return;
            }

            _playerInside = false;
            _waitingForInteractRelease = false;
            _resultMessageUntil = 0f;
            HideBubble();
            HidePrompt();
        }

        /// <summary>Pay if paid mode, freeze, feedbacks, revive, unfreeze, save.</summary>
        public void TryRest()
        {
            // Ignored while a rest is already in progress.
            if (_isResting)
            {
                return;
            }

            // A failed payment, including a missing MoneyHandler, shows the not-enough-money
            // message and never freezes the player.
            if (!TryPayRestCost())
            {
                ShowResultMessage(FormatCostMessage(notEnoughMoneyMessage));
                return;
            }

            // Set before the feedback starts, so Update ignores input until ExecuteRestActions
            // clears it.
            _isResting = true;
            if (hidePromptWhileResting)
            {
                HidePrompt();
            }
            HideBubble();

            ResolveCharacter();

            if (freezePlayerDuringRest && _character != null)
            {
                _character.Freeze();
            }

            if (restFeedback != null)
            {
                // Removing before adding keeps a single listener; otherwise the UnityEvent would
                // call ExecuteRestActions once per earlier rest.
                restFeedback.Events.OnComplete.RemoveListener(ExecuteRestActions);
                restFeedback.Events.OnComplete.AddListener(ExecuteRestActions);
                restFeedback.PlayFeedbacks();
            }
            else
            {
                ExecuteRestActions();
            }
        }

        private bool TryPayRestCost()
        {
            // Free mode, or a cost of 0, succeeds without touching money.
            if (paymentMode != RestBenchPaymentMode.Paid || restCost <= 0)
            {
                return true;
            }

            if (MoneyHandler.instance == null)
            {
                Debug.LogWarning("[RestBench] Paid rest skipped because MoneyHandler is missing.", this);
                return false;
            }

            // Example: a cost of 5 with 3 coins of the chosen currency returns false and deducts
            // nothing; with 8 coins, the matching deduction is called with 5 and paymentSource.
            int currentMoney = currency == MoneyType.Orc
                ? MoneyHandler.instance.OrcCoinsQuantity
                : MoneyHandler.instance.CoinsQuantity;
            if (currentMoney < restCost)
            {
                return false;
            }

            if (currency == MoneyType.Orc)
            {
                MoneyHandler.instance.LessOrcMoney(restCost, paymentSource);
            }
            else
            {
                MoneyHandler.LessMoneyToPlayer(restCost, paymentSource);
            }
            return true;
        }

        private void ExecuteRestActions()
        {
            // Unhooks itself, since this also runs from OnDisable or with no feedback, and one
            // completion per TryRest is wanted.
            if (restFeedback != null)
            {
                restFeedback.Events.OnComplete.RemoveListener(ExecuteRestActions);
            }

            ResolveCharacter();

            if (_character != null && _character.CharacterHealth != null)
            {
                _character.CharacterHealth.Revive();
            }

            // Unfreezes under the same setting that froze the character in TryRest.
            if (_character != null && freezePlayerDuringRest)
            {
                _character.UnFreeze();
            }

            SaveGame();
            // Cleared after saving so Update resumes; the result message shows only if the player
            // is still inside.
            _isResting = false;
            if (_playerInside)
            {
                ShowBubble();
                ShowResultMessage(restedMessage);
            }
        }

        private void SaveGame()
        {
            // When BedController's hook has listeners, the whole save is handed to it and nothing
            // below runs.
            if (BedController.SetImmediateSave != null)
            {
                BedController.SetImmediateSave.Invoke();
                return;
            }

            // Skips when any save, this bench's or another's, is still marked in progress.
            if (_localSaveInFlight || GameDataSaveLoaderController.IsSaving)
            {
                return;
            }

            // The slot save runs only when both the slot selector and the save methods are
            // assigned.
            if (slotSelectorSO != null && saveSystemMethods != null)
            {
                saveSystemMethods.SaveSlot(slotSelectorSO.slotSelected);
                slotSelectorSO.gameSaved = true;
            }

            GameDataSaveLoaderController.IsSaving = true;
            _localSaveInFlight = true;
            // The Save event is triggered between BeginBatch and EndBatch; the finally block ends
            // the batch even if a listener throws.
            MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                MMGameEvent.Trigger("Save");
            }
            finally
            {
                MMSaveLoadManagerMethodJson.EndBatch();
            }
            StorageIconsController.SetStorageIcons?.Invoke(StorageIcons.LocalIcon);
            // With a cloud handler, the flags stay set until OnGameSavedInCloud; without one, the
            // local save counts as finished at once.
            if (GameDataSaveLoaderController.SaveGameInCloud != null)
            {
                GameDataSaveLoaderController.SaveGameInCloud.Invoke();
            }
            else
            {
                _localSaveInFlight = false;
                GameDataSaveLoaderController.IsSaving = false;
            }
        }

        private void OnGameSavedInCloud(bool success)
        {
            // Ignores cloud results for saves this bench did not start; success and failure both
            // release the flags.
            if (!_localSaveInFlight)
            {
                return;
            }

            _localSaveInFlight = false;
            GameDataSaveLoaderController.IsSaving = false;
        }

        private void ResolveCharacter()
        {
            if (_character != null)
            {
                return;
            }

            // Caches the first player the level manager lists; if none exists yet, _character
            // stays null and the next call tries again.
            if (LevelManager.Instance != null && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0)
            {
                _character = LevelManager.Instance.Players[0];
            }
        }

        private void ShowPrompt()
        {
            // Prompt requests keep an active joystick drag; result messages do not.
            ShowSubtitle(BuildPromptMessage(), preserveActiveJoystickDrag: true);
        }

        private void ShowResultMessage(string text)
        {
            ShowSubtitle(text);
            // A duration of 0 or less sets no timeout, so the message stays until a tap or another
            // hide removes it.
            _resultMessageUntil = resultMessageDuration > 0f
                ? Time.unscaledTime + resultMessageDuration
                : 0f;
        }

        private void ShowSubtitle(string text, bool preserveActiveJoystickDrag = false)
        {
            // Runs the text through the Dialogue System's FormattedText parser and passes on only
            // its text.
            var parsedText = FormattedText.Parse(text, (EmphasisSetting[])null).text;
            if (ConversationRuntimeGuard.Instance.TryShowManualSubtitle(
                this,
                "RestBench",
                speakerName,
                speakerPortrait,
                parsedText,
                false,
                OnPromptPanelTapped,
                preserveActiveJoystickDrag))
            {
                // Marks the subtitle as this bench's only when the guard accepted it, so
                // HidePrompt hides only what this bench showed.
                _isShowingPrompt = true;
            }
        }

        private void OnPromptPanelTapped()
        {
            // Tapping dismisses only the idle prompt; taps during a rest or during a timed result
            // message are ignored.
            if (!_playerInside || _isResting || _resultMessageUntil > 0f)
            {
                return;
            }

            HidePrompt();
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

            // Cancelling first stops any running tween, so repeated calls do not stack bounces.
            LeanTween.cancel(bubbleSprite.gameObject);
            // Bounce speed is clamped to at least 0.1, so one cycle lasts at most 10 s, and each
            // leg of the ping-pong takes 30% of it, for example 0.3 s at speed 1.
            float bubbleBounceDuration = 1f / Mathf.Max(bounceSpeed, 0.1f);
            LeanTween.moveLocalY(
                bubbleSprite.gameObject,
                _bubbleInitialPos.y + bounceHeight,
                bubbleBounceDuration * 0.3f).setEaseOutQuad().setLoopPingPong();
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

        private string BuildPromptMessage()
        {
            if (paymentMode != RestBenchPaymentMode.Paid || restCost <= 0)
            {
                return freePromptMessage;
            }

            return FormatCostMessage(paidPromptMessage);
        }

        private string FormatCostMessage(string template)
        {
            // A restCost of 25 formats as "25 Orc" or "$25", filling {0} in the template.
            string costString = currency == MoneyType.Orc
                ? $"{restCost} Orc"
                : $"${restCost}";
            return string.Format(template, costString);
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

            // Also accepts colliders whose attached Rigidbody2D sits on a Player-tagged object,
            // such as child colliders of the player.
            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }

        private bool WasInteractReleased()
        {
            return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
        }

        private void ClearRuntimeState()
        {
            _playerInside = false;
            _isShowingPrompt = false;
            _waitingForInteractRelease = false;
            _isResting = false;
            _resultMessageUntil = 0f;
            // _localSaveInFlight is not reset here; OnDisable handles it before calling this.
            _playerColliders.Clear();
            HideBubble();
        }
    }
}
