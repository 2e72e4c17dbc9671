/*
 * Runs an NPC trigger zone where the player, after stepping in and releasing the interact input,
 * pages through up to three prompt lines and then gets a shared decision panel offering a chess
 * match with an entry cost and a win reward. Update polls input only while a player collider is
 * inside and nothing blocks interaction. A wait-for-release flag keeps one press from counting
 * twice. Accepting the offer starts a coroutine that captures a return context, saves, and waits a
 * bounded time for saving to finish. It then preserves and freezes the player, hands a session to
 * ChessChallengeRuntime, fades and loads the chess scene. ChessPlayerFreezeGuard separately
 * freezes the first level player and unfreezes only a character it froze itself.
 */
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    [RequireComponent(typeof(Collider2D))]
    public sealed class ChessNpcInteractable : MonoBehaviour
    {
        /// <summary>
        /// Name searched for with GameObject.Find, only when neither the serialized panel nor
        /// NPCOfferDecisionPanel.Instance is available.
        /// </summary>
        private const string DecisionPanelObjectName = "DecisionPanel-NPC";
        /// <summary>
        /// Only the first two slots of followUpPromptMessages are ever read, so at most three
        /// prompt lines exist: the initial line plus two follow-ups.
        /// </summary>
        private const int MaxFollowUpPromptMessages = 2;
        /// <summary>
        /// Fallback used when building the session if playerDisplayName is blank.
        /// </summary>
        private const string DefaultPlayerDisplayName = "Cash";
        /// <summary>
        /// Upper bound in real seconds on waiting for GameDataSaveLoaderController.IsSaving to
        /// clear; once it passes, the scene load continues even if saving is still running.
        /// </summary>
        private const float MaxPreChessSaveWaitSeconds = 3f;

        [Header("Challenge")]
        [SerializeField] private ChessChallengeProfile challengeProfile;
        [SerializeField] private Sprite playerPortrait;
        [SerializeField] private ChessPieceSetOverride pieceSetOverride;
        /// <summary>
        /// A blank name makes CanStartChallenge fail, so no match can start.
        /// </summary>
        [SerializeField] private string chessSceneName = "ChessMinigame";
        [SerializeField] private string playerDisplayName = DefaultPlayerDisplayName;

        [Header("Player Portrait Gender")]
        [SerializeField] private CharacterGenderSelectedSO genderSettings;
        [SerializeField] private Sprite malePlayerPortrait;
        [SerializeField] private Sprite femalePlayerPortrait;

        [Header("Decision Panel")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;
        /// <summary>
        /// When blank, the panel title falls back to the profile's PromptMessage.
        /// </summary>
        [SerializeField][TextArea] private string decisionTitle = "Jugar ajedrez?";
        [SerializeField] private float decisionSuccessDelay;

        [Header("Scene Transition")]
        [SerializeField][Min(0f)] private float sceneLoadDelay = 0.45f;
        [SerializeField][Min(0f)] private float fadeToChessDuration = 0.2f;
        [SerializeField] private int fadeFaderId;
        [SerializeField] private bool fadeIgnoresTimescale = true;
        /// <summary>
        /// GetFadeTween recreates this default if serialization leaves it null.
        /// </summary>
        [SerializeField] private MMTweenType fadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInOutCubic);

        [Header("Save Fallback")]
        [Tooltip("Used only if no BedController is listening to SetImmediateSave.")]
        [SerializeField] private SaveSystemMethods saveSystemMethods;
        [SerializeField] private SaveSlotSelectorSO slotSelectorSO;

        [Header("Dialogue Prompt")]
        [SerializeField] private string speakerName;
        [SerializeField] private Sprite speakerPortrait;
        [SerializeField][TextArea] private string promptMessage = "Presiona X para jugar ajedrez";
        [Tooltip("Optional follow-up prompts shown after the main prompt before the decision opens. Max 2, for 3 prompts total.")]
        [SerializeField][TextArea] private string[] followUpPromptMessages = Array.Empty<string>();
        /// <summary>
        /// Used only when the profile has no non-blank CompletedMessage.
        /// </summary>
        [SerializeField][TextArea] private string completedPromptMessage = "Ya jugaste esta partida.";
        /// <summary>
        /// Amplitude of the bubble's sine bob, in local units; bounceSpeed scales the angle per
        /// second of game time.
        /// </summary>
        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Input")]
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        [Header("Result Messages")]
        [SerializeField][TextArea] private string opponentWinMessageOverride;
        [SerializeField][TextArea] private string opponentLoseMessageOverride;

        [Header("Bubble")]
        [SerializeField] private SpriteRenderer bubbleSprite;

        /// <summary>
        /// Holds every player collider currently overlapping. Entry and exit logic only runs when
        /// this set goes from empty to non-empty and back, so a player with several colliders
        /// counts once.
        /// </summary>
        private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();
        private bool _playerInside;
        /// <summary>
        /// While set, Update ignores input until interact is no longer held. This stops a press
        /// that was already down, or the press that closed a panel, from registering as a fresh
        /// release.
        /// </summary>
        private bool _waitingForInteractRelease;
        /// <summary>
        /// Set by declining while inside; it blocks prompts until every player collider has left,
        /// because exit clears it.
        /// </summary>
        private bool _suppressPromptUntilTriggerReenter;
        /// <summary>
        /// True only after the subtitle guard accepted a prompt. HidePrompt checks it so it never
        /// hides a subtitle this component did not show.
        /// </summary>
        private bool _isShowingPrompt;
        /// <summary>
        /// Set when the load coroutine starts and not cleared in this class. It blocks prompt
        /// interaction and any second load for the rest of this component's life.
        /// </summary>
        private bool _isLoadingChessScene;
        /// <summary>
        /// Re-entrancy guard so a nested call into TriggerLocalFallbackSave while one is running
        /// returns at once.
        /// </summary>
        private bool _localSaveInFlight;
        /// <summary>
        /// 0 means the initial prompt; n means the nth non-blank follow-up.
        /// </summary>
        private int _promptIndex;
        /// <summary>
        /// Frame of the last accepted tap. Update's release check and the subtitle's tap callback
        /// can both call OnPromptPanelTapped in one frame, and this makes the second call a no-op.
        /// </summary>
        private int _lastPromptInteractionFrame = -1;
        /// <summary>
        /// Resting local position captured in Awake, the centre the bubble bobs around.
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

        /// <summary>
        /// The bubble animates before any checks. While interaction is blocked with the player
        /// inside, the prompt and bubble are hidden and the release wait is armed, so input held
        /// from a dialogue or panel is not consumed here.
        /// </summary>
        private void Update()
        {
            UpdateBubble();

            if (!_playerInside || IsPromptInteractionBlocked())
            {
                if (_playerInside)
                {
                    _waitingForInteractRelease = true;
                    HidePrompt();
                    HideBubble();
                }

                return;
            }

            // The frame on which the release wait clears is consumed without acting, so the next
            // release must come from a new press.
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }

                return;
            }

            // Acts on the release edge rather than the press.
            if (WasInteractReleased())
            {
                OnPromptPanelTapped();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            // A collider already in the set is a duplicate enter and is ignored.
            if (!_playerColliders.Add(collision))
            {
                return;
            }

            // Extra colliders of a player already inside do not restart the prompt sequence.
            if (_playerInside)
            {
                return;
            }

            _playerInside = true;
            _suppressPromptUntilTriggerReenter = false;
            _waitingForInteractRelease = true;
            _promptIndex = 0;

            // When blocked, for example during a conversation, nothing is shown on entry.
            if (IsPromptInteractionBlocked())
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

            if (!_playerColliders.Remove(collision))
            {
                return;
            }

            // Other player colliders still overlap, so the player has not really left.
            if (_playerColliders.Count > 0)
            {
                return;
            }

            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            ResetPromptSequence();
            HideBubble();
            HidePrompt();
        }

        /// <summary>
        /// Drops all tracking so a re-enabled component starts with no tracked colliders and no
        /// pending prompt state.
        /// </summary>
        private void OnDisable()
        {
            _playerColliders.Clear();
            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            _lastPromptInteractionFrame = -1;
            ResetPromptSequence();
            HideBubble();
            HidePrompt();
        }

        /// <summary>
        /// Reached after the last prompt line. Conditions are rechecked because the tap callback
        /// can arrive from the subtitle panel as well as from Update.
        /// </summary>
        private void OpenDecisionPanel()
        {
            if (!_playerInside || IsPromptInteractionBlocked())
            {
                return;
            }

            if (challengeProfile == null)
            {
                Debug.LogWarning($"{name}: No ChessChallengeProfile assigned.", this);
                return;
            }

            // A completed one-time challenge shows the completed message instead of the offer, as
            // a single line with no continuation.
            if (challengeProfile.ReplayMode == ChessChallengeReplayMode.OneTime && challengeProfile.IsCompleted)
            {
                ResetPromptSequence();
                ShowPrompt(GetCompletedPromptMessage());
                return;
            }

            // The resolved panel is cached in the serialized field, so IsDecisionOpen then checks
            // the same panel.
            decisionPanel = ResolveDecisionPanel();
            if (decisionPanel == null)
            {
                Debug.LogWarning($"{name}: No NPCOfferDecisionPanel referenced and no {DecisionPanelObjectName} found in the scene.", this);
                return;
            }

            HidePrompt();
            HideBubble();
            // CanStartChallenge is the panel's gate, OnDecline its decline action, LoadChessScene
            // its success action and GetStartFailureMessage the refusal text.
            decisionPanel.ShowChess(
                string.IsNullOrWhiteSpace(decisionTitle) ? challengeProfile.PromptMessage : decisionTitle,
                challengeProfile.MatchCostValue,
                challengeProfile.WinRewardValue,
                challengeProfile.OpponentPortrait,
                challengeProfile.OpponentDisplayName,
                CanStartChallenge,
                OnDecline,
                decisionSuccessDelay,
                LoadChessScene,
                GetStartFailureMessage);
        }

        /// <summary>
        /// Needs a profile, a non-blank scene name and enough money for the entry cost; the same
        /// check gates LoadChessScene.
        /// </summary>
        private bool CanStartChallenge()
        {
            if (challengeProfile == null || string.IsNullOrWhiteSpace(chessSceneName))
            {
                return false;
            }

            return HasEnoughMoneyForEntryCost();
        }

        private void LoadChessScene()
        {
            // Rechecked at call time; a second call while the coroutine runs is ignored.
            if (_isLoadingChessScene || !CanStartChallenge())
            {
                return;
            }

            StartCoroutine(LoadChessSceneRoutine());
        }

        private IEnumerator LoadChessSceneRoutine()
        {
            // Set before anything else so IsPromptInteractionBlocked blocks interaction and a
            // repeat LoadChessScene returns during the waits below.
            _isLoadingChessScene = true;

            string sourceSceneName = gameObject.scene.name;
            ChessReturnContext returnContext = ChessReturnRuntime.Capture(sourceSceneName);

            TriggerPreChessSave();

            // Uses real time, so a zero timescale does not stretch the wait. Starting at 10 s, the
            // loop yields each frame until saving ends or 13 s is reached.
            float saveWaitDeadline = Time.realtimeSinceStartup + MaxPreChessSaveWaitSeconds;
            while (GameDataSaveLoaderController.IsSaving && Time.realtimeSinceStartup < saveWaitDeadline)
            {
                yield return null;
            }

            // Runs after the save wait, then the session is built from the profile. Non-blank
            // local message overrides win over the profile's messages.
            PreservePlayerForReturn();

            ChessChallengeRuntime.Begin(new ChessChallengeSession
            {
                Challenge = challengeProfile,
                SourceSceneName = sourceSceneName,
                PlayerPortrait = ResolvePlayerPortrait(),
                PlayerDisplayName = string.IsNullOrWhiteSpace(playerDisplayName) ? DefaultPlayerDisplayName : playerDisplayName,
                OpponentWinMessage = string.IsNullOrWhiteSpace(opponentWinMessageOverride)
                    ? challengeProfile.OpponentWinMessage
                    : opponentWinMessageOverride,
                OpponentLoseMessage = string.IsNullOrWhiteSpace(opponentLoseMessageOverride)
                    ? challengeProfile.OpponentLoseMessage
                    : opponentLoseMessageOverride,
                ReturnContext = returnContext,
                EntryCostAmount = challengeProfile.EntryCostAmount,
                EntryCostCurrency = challengeProfile.EntryCostCurrency,
                WinRewardAmount = challengeProfile.WinRewardAmount,
                WinRewardCurrency = challengeProfile.WinRewardCurrency,
                PieceSet = ResolvePieceSet()
            });

            // The fade only fires when its duration is positive; the delay below still applies
            // either way.
            if (fadeToChessDuration > 0f)
            {
                MMFadeInEvent.Trigger(fadeToChessDuration, GetFadeTween(), fadeFaderId, fadeIgnoresTimescale);
            }

            float wait = Mathf.Max(sceneLoadDelay, fadeToChessDuration);
            if (wait > 0f)
            {
                // Realtime wait, so a paused timescale cannot stall the load.
                yield return new WaitForSecondsRealtime(wait);
            }

            ChessSceneLoader.Load(chessSceneName);
        }

        /// <summary>
        /// A zero or negative cost always passes without consulting MoneyHandler. Otherwise a
        /// missing MoneyHandler fails. Orc cost compares OrcCoinsQuantity and any other currency
        /// compares CoinsQuantity: cost 50 Orc with 49 orc coins gives false.
        /// </summary>
        private bool HasEnoughMoneyForEntryCost()
        {
            int entryCost = challengeProfile != null ? challengeProfile.EntryCostAmount : 0;
            if (entryCost <= 0)
            {
                return true;
            }

            MoneyHandler moneyHandler = MoneyHandler.instance;
            if (moneyHandler == null)
            {
                return false;
            }

            return challengeProfile.EntryCostCurrency == MoneyType.Orc
                ? moneyHandler.OrcCoinsQuantity >= entryCost
                : moneyHandler.CoinsQuantity >= entryCost;
        }

        /// <summary>
        /// Same checks, in the same order, as CanStartChallenge, mapped to a message; it returns
        /// empty when a start would succeed.
        /// </summary>
        private string GetStartFailureMessage()
        {
            if (challengeProfile == null || string.IsNullOrWhiteSpace(chessSceneName))
            {
                return "No se pudo iniciar la partida.";
            }

            if (!HasEnoughMoneyForEntryCost())
            {
                return "No tienes suficiente dinero para esta partida.";
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefers the BedController delegate and falls back to the local save only when nothing is
        /// subscribed. PlayerPrefs.Save flushes preferences in both cases.
        /// </summary>
        private void TriggerPreChessSave()
        {
            if (BedController.SetImmediateSave != null)
            {
                BedController.SetImmediateSave();
            }
            else
            {
                TriggerLocalFallbackSave();
            }

            PlayerPrefs.Save();
        }

        /// <summary>
        /// Saves the selected slot when both references are set, then raises the "Save" game event
        /// inside a JSON batch. The inner finally closes the batch even if a listener throws, and
        /// the outer finally always clears the in-flight flag.
        /// </summary>
        private void TriggerLocalFallbackSave()
        {
            if (_localSaveInFlight)
            {
                return;
            }

            _localSaveInFlight = true;

            try
            {
                if (saveSystemMethods != null
                    && slotSelectorSO != null)
                {
                    saveSystemMethods.SaveSlot(slotSelectorSO.slotSelected);
                }

                MMSaveLoadManagerMethodJson.BeginBatch();
                try
                {
                    MMGameEvent.Trigger("Save");
                }
                finally
                {
                    MMSaveLoadManagerMethodJson.EndBatch();
                }
            }
            finally
            {
                _localSaveInFlight = false;
            }
        }

        /// <summary>
        /// Lazily restores the default EaseInOutCubic tween if the field is null.
        /// </summary>
        private MMTweenType GetFadeTween()
        {
            if (fadeTween != null)
            {
                return fadeTween;
            }

            fadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInOutCubic);
            return fadeTween;
        }

        /// <summary>
        /// Takes the first LevelManager player and registers it as GameManager's persistent
        /// character when a GameManager exists, then freezes it. The freeze happens even without a
        /// GameManager. With no level manager or players, nothing happens.
        /// </summary>
        private static void PreservePlayerForReturn()
        {
            if (!MMSingleton<LevelManager>.HasInstance)
            {
                return;
            }

            LevelManager levelManager = MMSingleton<LevelManager>.TryGetInstance();
            if (levelManager == null || levelManager.Players == null || levelManager.Players.Count == 0)
            {
                return;
            }

            Character player = levelManager.Players[0];
            if (player == null)
            {
                return;
            }

            if (MMPersistentSingleton<GameManager>.HasInstance)
            {
                MMPersistentSingleton<GameManager>.Instance.SetPersistentCharacter(player);
            }

            player.Freeze();
        }

        /// <summary>
        /// Delegates to the resolver with the gender settings, both gendered sprites and the
        /// generic portrait.
        /// </summary>
        private Sprite ResolvePlayerPortrait()
        {
            return CashGenderPortraitResolver.Resolve(genderSettings, malePlayerPortrait, femalePlayerPortrait, playerPortrait);
        }

        /// <summary>
        /// An explicit Classic or Orc override wins. Any other value uses the profile's set, or
        /// Classic when there is no profile.
        /// </summary>
        private ChessPieceSet ResolvePieceSet()
        {
            switch (pieceSetOverride)
            {
                case ChessPieceSetOverride.Classic:
                    return ChessPieceSet.Classic;
                case ChessPieceSetOverride.Orc:
                    return ChessPieceSet.Orc;
                default:
                    return challengeProfile != null
                        ? challengeProfile.PieceSet
                        : ChessPieceSet.Classic;
            }
        }

        /// <summary>
        /// Suppresses prompts until the player leaves and re-enters, so declining does not loop
        /// straight back into the prompt. The HUD is restored only when no Dialogue System
        /// conversation is active.
        /// </summary>
        private void OnDecline()
        {
            ResetPromptSequence();
            // If the player is already outside, suppression stays false and the next entry behaves
            // normally.
            _suppressPromptUntilTriggerReenter = _playerInside;
            _waitingForInteractRelease = true;
            HideBubble();
            HidePrompt();

            if (MMSingleton<GUIManagerExtended>.HasInstance && !DialogueManager.isConversationActive)
            {
                MMSingleton<GUIManagerExtended>.Instance.RestoreHUDVisibility();
            }
        }

        /// <summary>
        /// Resolution order: the serialized reference, then the static Instance, then a scene
        /// search by object name; otherwise null.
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

            GameObject decisionPanelObject = GameObject.Find(DecisionPanelObjectName);
            return decisionPanelObject != null && decisionPanelObject.TryGetComponent<NPCOfferDecisionPanel>(out var resolvedPanel)
                ? resolvedPanel
                : null;
        }

        /// <summary>
        /// Shows the line at _promptIndex and tells the subtitle whether more lines follow.
        /// </summary>
        private void ShowPrompt()
        {
            ShowPrompt(GetCurrentPromptMessage(), HasMorePromptLines());
        }

        /// <summary>
        /// Single-line overload, used for the completed message, so it never signals more lines.
        /// </summary>
        private void ShowPrompt(string message)
        {
            ShowPrompt(message, false);
        }

        /// <summary>
        /// Any earlier subtitle from this component is hidden first. A blank message leaves nothing
        /// shown. If the guard refuses to show it, _isShowingPrompt stays false. Tapping the
        /// subtitle calls OnPromptPanelTapped.
        /// </summary>
        private void ShowPrompt(string message, bool hasMoreLines)
        {
            if (!_playerInside || IsPromptInteractionBlocked())
            {
                return;
            }

            if (_isShowingPrompt)
            {
                HidePrompt();
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            Sprite resolvedSpeakerPortrait = ResolveSpeakerPortrait();
            // Runs the Dialogue System's formatted-text parse on the message and passes on the
            // resulting text.
            string parsedMessage = FormattedText.Parse(message).text;

            bool shown = ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                nameof(ChessNpcInteractable),
                ResolveSpeakerName(),
                resolvedSpeakerPortrait,
                parsedMessage,
                hasMoreLines,
                OnPromptPanelTapped);

            if (!shown)
            {
                return;
            }

            _isShowingPrompt = true;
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

        /// <summary>
        /// Each accepted tap either advances to the next prompt line or, after the last line, opens
        /// the decision panel. With an initial line and two follow-ups, taps move the index 0→1→2,
        /// and the third tap opens the panel.
        /// </summary>
        private void OnPromptPanelTapped()
        {
            if (!_playerInside || IsPromptInteractionBlocked() || _lastPromptInteractionFrame == Time.frameCount)
            {
                return;
            }

            _lastPromptInteractionFrame = Time.frameCount;
            _waitingForInteractRelease = true;

            // For a completed one-time challenge a tap only dismisses the prompt.
            if (challengeProfile != null
                && challengeProfile.ReplayMode == ChessChallengeReplayMode.OneTime
                && challengeProfile.IsCompleted)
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
        /// Index 0 gives the profile's non-blank PromptMessage or the local promptMessage. Index n
        /// gives the nth non-blank follow-up, falling back to promptMessage when none is found.
        /// </summary>
        private string GetCurrentPromptMessage()
        {
            if (_promptIndex <= 0)
            {
                return challengeProfile != null && !string.IsNullOrWhiteSpace(challengeProfile.PromptMessage)
                    ? challengeProfile.PromptMessage
                    : promptMessage;
            }

            string followUp = GetFollowUpPrompt(_promptIndex - 1);
            return string.IsNullOrWhiteSpace(followUp)
                ? promptMessage
                : followUp;
        }

        /// <summary>
        /// Advances only while the index is below the last line. With zero or one line it never
        /// advances, so the first tap opens the panel.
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

        private bool HasMorePromptLines()
        {
            int promptCount = GetPromptCount();
            return _promptIndex < promptCount - 1;
        }

        /// <summary>
        /// Counts the initial line if it is non-blank, plus non-blank entries among the first two
        /// follow-ups. For follow-ups {"", "B", "C"} only "" and "B" are examined, giving 2 lines
        /// with a non-blank initial prompt.
        /// </summary>
        private int GetPromptCount()
        {
            int count = string.IsNullOrWhiteSpace(GetInitialPromptMessage()) ? 0 : 1;

            if (followUpPromptMessages == null)
            {
                return count;
            }

            int maxFollowUps = Mathf.Min(MaxFollowUpPromptMessages, followUpPromptMessages.Length);
            for (int i = 0; i < maxFollowUps; i++)
            {
                if (!string.IsNullOrWhiteSpace(followUpPromptMessages[i]))
                {
                    count++;
                }
            }

            return count;
        }

        private string GetInitialPromptMessage()
        {
            return challengeProfile != null && !string.IsNullOrWhiteSpace(challengeProfile.PromptMessage)
                ? challengeProfile.PromptMessage
                : promptMessage;
        }

        /// <summary>
        /// Maps a position among non-blank entries to the array entry: for {"", "B"}, position 0
        /// returns "B". Out-of-range positions give an empty string.
        /// </summary>
        private string GetFollowUpPrompt(int nonEmptyFollowUpIndex)
        {
            if (followUpPromptMessages == null)
            {
                return string.Empty;
            }

            int currentNonEmptyIndex = 0;
            int maxFollowUps = Mathf.Min(MaxFollowUpPromptMessages, followUpPromptMessages.Length);
            for (int i = 0; i < maxFollowUps; i++)
            {
                string message = followUpPromptMessages[i];
                if (string.IsNullOrWhiteSpace(message))
                {
                    continue;
                }

                if (currentNonEmptyIndex == nonEmptyFollowUpIndex)
                {
                    return message;
                }

                currentNonEmptyIndex++;
            }

            return string.Empty;
        }

        private void ResetPromptSequence()
        {
            _promptIndex = 0;
        }

        /// <summary>
        /// A non-blank local speaker name wins, then the profile's opponent name, then empty.
        /// </summary>
        private string ResolveSpeakerName()
        {
            if (!string.IsNullOrWhiteSpace(speakerName))
            {
                return speakerName;
            }

            return challengeProfile != null ? challengeProfile.OpponentDisplayName : string.Empty;
        }

        /// <summary>
        /// A local speaker portrait wins, then the profile's opponent portrait, then null.
        /// </summary>
        private Sprite ResolveSpeakerPortrait()
        {
            if (speakerPortrait != null)
            {
                return speakerPortrait;
            }

            return challengeProfile != null ? challengeProfile.OpponentPortrait : null;
        }

        private string GetCompletedPromptMessage()
        {
            return challengeProfile != null && !string.IsNullOrWhiteSpace(challengeProfile.CompletedMessage)
                ? challengeProfile.CompletedMessage
                : completedPromptMessage;
        }

        private void ShowBubble()
        {
            if (bubbleSprite != null)
            {
                bubbleSprite.gameObject.SetActive(true);
            }
        }

        private void HideBubble()
        {
            if (bubbleSprite != null)
            {
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Bobs only while the bubble is active, using scaled game time. With bounceHeight 0.15 the
        /// offset stays within ±0.15, and at bounceSpeed 1 one cycle takes about 6.28 seconds.
        /// </summary>
        private void UpdateBubble()
        {
            if (bubbleSprite == null || !bubbleSprite.gameObject.activeSelf)
            {
                return;
            }

            float yOffset = Mathf.Sin(Time.time * bounceSpeed) * bounceHeight;
            bubbleSprite.transform.localPosition = _bubbleInitialPos + Vector3.up * yOffset;
        }

        /// <summary>
        /// Checks both the cached panel and the singleton, since they may be different objects.
        /// </summary>
        private bool IsDecisionOpen()
        {
            return (decisionPanel != null && decisionPanel.IsOpen) || (NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen);
        }

        /// <summary>
        /// Blocked after a decline until re-entry, while loading, while a decision panel is open,
        /// or while either the Dialogue System or the conversation guard reports an active
        /// conversation.
        /// </summary>
        private bool IsPromptInteractionBlocked()
        {
            return _suppressPromptUntilTriggerReenter
                || _isLoadingChessScene
                || IsDecisionOpen()
                || DialogueManager.isConversationActive
                || (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsConversationActive);
        }

        /// <summary>
        /// Accepts a collider tagged Player, or one whose attached rigidbody is tagged Player, so
        /// untagged child colliders of the player still count.
        /// </summary>
        private static bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null)
            {
                return false;
            }

            return collision.CompareTag("Player")
                || (collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player"));
        }

        private bool WasInteractReleased()
        {
            return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
        }
    }

    /// <summary>
    /// Freezes the first LevelManager player while this component is in use. On release it
    /// unfreezes only a character it froze itself; a player already frozen by something else is
    /// left alone.
    /// </summary>
    public sealed class ChessPlayerFreezeGuard : MonoBehaviour
    {
        private Character _character;
        private bool _frozeCharacter;

        public void Freeze()
        {
            if (_frozeCharacter)
            {
                return;
            }

            _character = ResolvePlayer();
            if (_character == null)
            {
                return;
            }

            // A player already in the Frozen state is not claimed, so Release will not unfreeze
            // it.
            if (_character.ConditionState.CurrentState == CharacterStates.CharacterConditions.Frozen)
            {
                return;
            }

            _character.Freeze();
            _frozeCharacter = true;
        }

        public void Release()
        {
            if (!_frozeCharacter)
            {
                return;
            }

            if (_character != null)
            {
                _character.UnFreeze();
            }

            // Cleared even when the character was destroyed, so Freeze can claim a player again.
            _frozeCharacter = false;
            _character = null;
        }

        /// <summary>
        /// Disable and destroy both release; the second call is a no-op because the flag is already
        /// cleared.
        /// </summary>
        private void OnDisable()
        {
            Release();
        }

        private void OnDestroy()
        {
            Release();
        }

        private static Character ResolvePlayer()
        {
            if (!MMSingleton<LevelManager>.HasInstance)
            {
                return null;
            }

            LevelManager levelManager = MMSingleton<LevelManager>.TryGetInstance();
            return levelManager != null && levelManager.Players != null && levelManager.Players.Count > 0
                ? levelManager.Players[0]
                : null;
        }
    }
}
