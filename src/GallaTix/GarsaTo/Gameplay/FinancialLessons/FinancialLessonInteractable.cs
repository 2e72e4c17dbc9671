/*
 * Runs a multiple-choice money quiz from an NPC. While a player collider is inside its trigger it
 * shows a bouncing bubble and a proximity subtitle, and the interact input opens the shared
 * decision panel with the answers shuffled. Each answer is mapped back to the lesson's own index,
 * counts one attempt, pays the reward at most once per instance, and is saved through the
 * persistence manager. A result screen then opens in the Buen Ojo section or the tutorial panel,
 * and start/end game events fire while either interface belongs to this lesson. A static reader
 * merges saved and live progress into one map keyed by lesson id.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.FinancialLessons
{
    /// <summary>
    /// A Collider2D is required because ResolveInteractionTrigger falls back to a collider on this
    /// object when no trigger is assigned.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class FinancialLessonInteractable : MMPersistentBase
    {
        #region Field Declarations

        [Header("Lesson")]
        [SerializeField]
        private FinancialLessonDefinition lesson;

        [Header("Interaction Collider")]
        [Tooltip("Optional explicit proximity trigger. If empty, the first trigger collider on this NPC is used.")]
        [SerializeField]
        private Collider2D interactionTrigger;

        /// <summary>
        /// Passed unchanged to the decision panel's challenge call as the alert duration for the
        /// correct-answer result.
        /// </summary>
        [SerializeField]
        private float resultAlertDuration = 1.6f;

        [Tooltip("Shuffle the displayed answers each time this challenge opens.")]
        [SerializeField]
        private bool randomizeAnswerOrder = true;

        [SerializeField]
        private Sprite speakerPortrait;

        [Header("World Prompt")]
        [SerializeField]
        private string speakerName = "Don Anselmo";

        [TextArea(1, 3)]
        [SerializeField]
        private string promptMessage = "Tengo una cuenta rápida para ti. Presiona X para intentarlo.";

        [TextArea(1, 3)]
        [SerializeField]
        private string completedPromptMessage = "Ya resolviste mi cuenta. Presiona X para recordar la lección.";

        [SerializeField]
        private SpriteRenderer bubbleSprite;

        [SerializeField]
        private float bounceHeight = 0.15f;

        /// <summary>
        /// Sets the length of each half of the bubble's ping-pong as 0.3 / max(0.1, bounceSpeed).
        /// Example: 1 gives 0.3 s per leg; 0 or less is clamped to 0.1, giving 3 s per leg.
        /// </summary>
        [SerializeField]
        private float bounceSpeed = 1f;

        [Header("Input")]
        [SerializeField]
        private KeyCode interactKey = KeyCode.X;

        /// <summary>
        /// Number of answers already submitted. The attempt being offered is attemptsUsed + 1, and
        /// this value is saved and restored with the object.
        /// </summary>
        [MMReadOnly]
        [SerializeField]
        private int attemptsUsed;

        /// <summary>
        /// Set once an answer is correct or the attempts run out. After that, interacting reopens
        /// the result screen instead of the quiz.
        /// </summary>
        [MMReadOnly]
        [SerializeField]
        private bool completed;

        /// <summary>
        /// Guards the payout so the money is added only on the first correct answer, even if
        /// completion is reached again.
        /// </summary>
        [MMReadOnly]
        [SerializeField]
        private bool rewardGranted;

        /// <summary>
        /// JSON shape written by OnSave. FinancialLessonProgressReader parses the same text with
        /// its own struct, so the field names must stay identical in both.
        /// </summary>
        [Serializable]
        private struct SaveData
        {
            public int attemptsUsed;
            public bool completed;
            public bool rewardGranted;
        }

        private bool _playerInside;
        /// <summary>
        /// True only while the subtitle guard accepted the prompt, so HidePrompt does nothing for a
        /// subtitle this object never showed.
        /// </summary>
        private bool _isShowingPrompt;
        /// <summary>
        /// Debounce flag: after a press opens the lesson, no new press is read until the interact
        /// input has been released.
        /// </summary>
        private bool _waitingForInteractRelease;
        /// <summary>
        /// Keeps the prompt and bubble hidden after opening or declining, until every player
        /// collider has left the trigger.
        /// </summary>
        private bool _suppressPromptUntilTriggerReenter;
        private bool _lastAnswerCorrect;
        private int _lastReward;
        private string _lastFeedback;
        private Vector3 _bubbleInitialPosition;
        private TutorialPanelController _tutorialPanel;
        private BuenOjoSectionController _buenOjoSection;
        private NPCOfferDecisionPanel _lessonDecisionPanel;
        /// <summary>
        /// Remembers whether the "started" event was sent, so the start and end events always fire
        /// in pairs.
        /// </summary>
        private bool _enemiesPausedForLesson;
        /// <summary>
        /// Tutorial id recorded when this lesson's result screen opens. It tells that screen apart
        /// from any other tutorial the shared panel shows.
        /// </summary>
        private string _lessonResultTutorialId;

        /// <summary>
        /// The player may have several colliders. It counts as inside until the last one has
        /// exited, and adding the same collider twice has no effect.
        /// </summary>
        private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();
        /// <summary>
        /// Maps each displayed answer position to the lesson's original answer index for the quiz
        /// currently open.
        /// </summary>
        private int[] _displayedAnswerOriginalIndices = Array.Empty<int>();

        #endregion

        #region Properties

        public FinancialLessonDefinition Lesson => lesson;

        public int AttemptsUsed => attemptsUsed;

        public bool IsCompleted => completed;

        public bool IsRewardGranted => rewardGranted;

        #endregion

        #region MonoBehaviour Lifecycle

        /// <summary>
        /// The bubble's local position is stored before the bubble is hidden, so every tween starts
        /// from it and returns to it.
        /// </summary>
        private void Awake()
        {
            ValidateGuid();
            ResolveInteractionTrigger();
            if (bubbleSprite != null)
            {
                _bubbleInitialPosition = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Order of choice: the assigned trigger, then the first trigger collider on this object,
        /// then the first collider of any kind. A non-trigger fallback is switched to a trigger,
        /// which also changes how that collider behaves in physics.
        /// </summary>
        private void ResolveInteractionTrigger()
        {
            if (interactionTrigger != null)
            {
                interactionTrigger.isTrigger = true;
                return;
            }

            var colliders = GetComponents<Collider2D>();
            for (var i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].isTrigger)
                {
                    interactionTrigger = colliders[i];
                    return;
                }
            }

            if (colliders.Length > 0 && colliders[0] != null)
            {
                interactionTrigger = colliders[0];
                interactionTrigger.isTrigger = true;
            }
        }

        /// <summary>
        /// Per frame, in this order: end the pause once this lesson's interface has closed, keep
        /// the prompt hidden while suppressed, hide it while any decision panel or tutorial is
        /// open, show it again if missing, then handle the interact press.
        /// </summary>
        private void Update()
        {
            if (_enemiesPausedForLesson && !IsLessonInterfaceOpen())
            {
                SetLessonEnemyPause(false);
            }

            if (_playerInside && _suppressPromptUntilTriggerReenter)
            {
                HidePrompt();
                HideBubble();
                return;
            }

            var decisionPanelOpen =
                NPCOfferDecisionPanel.Instance != null &&
                NPCOfferDecisionPanel.Instance.IsOpen;
            var tutorialPanel = ResolveTutorialPanel();
            var tutorialShowing = tutorialPanel != null && _tutorialPanel.IsShowing;
            // This hides the prompt for any open panel or tutorial, not only this lesson's own.
            if (decisionPanelOpen || tutorialShowing)
            {
                HidePrompt();
                HideBubble();
                return;
            }

            // Retries every frame, so the prompt reappears after a panel closes or after the
            // subtitle guard refused it earlier.
            if (_playerInside && !_isShowingPrompt)
            {
                ShowBubble();
                ShowPrompt();
            }

            // Returns before reading a press, so a key still held from the previous interaction
            // can't reopen the lesson; the flag clears on the first frame the key is up.
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }

                return;
            }

            if (_playerInside && WasInteractPressed())
            {
                _waitingForInteractRelease = true;
                TryOpenLesson();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;

            // This is measured before the add, so suppression resets only when the first player
            // collider enters; a second collider of an already-inside player leaves it in place.
            var wasInside = _playerColliders.Count > 0;
            _playerColliders.Add(collision);
            _playerInside = true;
            if (!wasInside)
            {
                _suppressPromptUntilTriggerReenter = false;
            }

            if (!_suppressPromptUntilTriggerReenter)
            {
                ShowBubble();
                ShowPrompt();
            }
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;

            _playerColliders.Remove(collision);
            // Nothing changes until the last player collider has left.
            if (_playerColliders.Count > 0) return;

            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            HideBubble();
            HidePrompt();
        }

        private void OnDisable()
        {
            // Sends the end event if a lesson pause was active, so listeners are not left paused
            // when this object is disabled.
            SetLessonEnemyPause(false);
            HidePrompt();
            HideBubble();
            _playerColliders.Clear();
            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reached from the interact press in Update and from the prompt's subtitle callback. A
        /// missing lesson or panel logs a warning and opens nothing.
        /// </summary>
        private void TryOpenLesson()
        {
            HidePrompt();
            HideBubble();

            if (lesson == null)
            {
                Debug.LogWarning($"{name} has no financial lesson assigned.", this);
                return;
            }

            // A finished lesson skips the quiz and reopens its result screen with allowIndex set.
            if (completed)
            {
                SuppressPromptUntilTriggerReenter();
                ShowResultTutorial(allowIndex: true);
                return;
            }

            var panel = NPCOfferDecisionPanel.Instance;
            if (panel == null)
            {
                panel = FindFirstObjectByType<NPCOfferDecisionPanel>(FindObjectsInactive.Include);
            }

            if (panel == null)
            {
                Debug.LogWarning($"{name} could not find the shared decision panel.", this);
                return;
            }

            // The reward in the title is for the coming attempt. Example: with attemptsUsed 1 the
            // title and question show attempt 2, which is the same number HandleChoice uses after
            // incrementing.
            var attempt = attemptsUsed + 1;
            var reward = lesson.GetRewardForAttempt(attempt);
            var title = $"{lesson.Title} · ${reward}";
            var question = $"{lesson.Question}\n\nIntento {attempt} de {lesson.MaxAttempts}";
            var choices = BuildDisplayedChoices();
            SuppressPromptUntilTriggerReenter();
            _lessonDecisionPanel = panel;
            // Clears the old result id so a result screen from an earlier attempt no longer counts
            // as this lesson's interface.
            _lessonResultTutorialId = null;
            panel.ShowBuenOjoChallenge(
                title,
                question,
                choices,
                speakerPortrait,
                HandleDisplayedChoice,
                HandleDecline,
                "¡Correcto!",
                $"Recompensa: ${reward}",
                resultAlertDuration,
                () => ShowResultTutorial(allowIndex: false),
                () => _lastFeedback,
                () => ShowResultTutorial(allowIndex: false));
            // The pause starts only if the panel actually reports itself open.
            SetLessonEnemyPause(IsLessonInterfaceOpen());
        }

        /// <summary>
        /// Builds the displayed labels from a Fisher–Yates shuffle of the identity index map,
        /// seeded from a new Guid so each opening differs. Example with three labels: map [2,0,1]
        /// displays source[2], source[0], source[1], and a click on position 0 resolves to answer
        /// 2. No labels gives empty arrays.
        /// </summary>
        private string[] BuildDisplayedChoices()
        {
            var source = lesson != null ? lesson.GetChoiceLabels() : null;
            if (source == null || source.Length == 0)
            {
                _displayedAnswerOriginalIndices = Array.Empty<int>();
                return Array.Empty<string>();
            }

            _displayedAnswerOriginalIndices = new int[source.Length];
            for (var i = 0; i < _displayedAnswerOriginalIndices.Length; i++)
            {
                _displayedAnswerOriginalIndices[i] = i;
            }

            if (randomizeAnswerOrder && _displayedAnswerOriginalIndices.Length > 1)
            {
                var random = new System.Random(Guid.NewGuid().GetHashCode());
                for (var i = _displayedAnswerOriginalIndices.Length - 1; i > 0; i--)
                {
                    var other = random.Next(i + 1);
                    var temporary = _displayedAnswerOriginalIndices[i];
                    _displayedAnswerOriginalIndices[i] = _displayedAnswerOriginalIndices[other];
                    _displayedAnswerOriginalIndices[other] = temporary;
                }
            }

            var result = new string[source.Length];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = source[_displayedAnswerOriginalIndices[i]];
            }

            return result;
        }

        /// <summary>
        /// An out-of-range position logs a warning and returns false without using an attempt.
        /// </summary>
        private bool HandleDisplayedChoice(int displayedAnswerIndex)
        {
            if (displayedAnswerIndex < 0 ||
                displayedAnswerIndex >= _displayedAnswerOriginalIndices.Length)
            {
                Debug.LogWarning(
                    $"{name} received an invalid displayed answer index: {displayedAnswerIndex}.",
                    this);
                return false;
            }

            return HandleChoice(_displayedAnswerOriginalIndices[displayedAnswerIndex]);
        }

        /// <summary>
        /// The attempt is counted before judging, so the reward is the one for the attempt just
        /// used. A correct answer completes the lesson and pays only when rewardGranted was false,
        /// then asks the wallet to persist. A wrong answer on the last attempt completes with no
        /// reward. Otherwise the feedback states the remaining attempts. State is saved after every
        /// answer, and the return value is whether the answer was correct.
        /// </summary>
        private bool HandleChoice(int answerIndex)
        {
            attemptsUsed++;
            _lastAnswerCorrect = lesson.IsCorrect(answerIndex);
            _lastReward = 0;

            if (_lastAnswerCorrect)
            {
                completed = true;
                _lastReward = lesson.GetRewardForAttempt(attemptsUsed);
                _lastFeedback = "¡Buen ojo! Tu respuesta es correcta.";
                if (!rewardGranted)
                {
                    rewardGranted = true;
                    MoneyHandler.AddMoneyToPlayer(_lastReward, ItemSourceType.FinancialLesson);
                    if (MoneyHandler.instance != null)
                    {
                        MoneyHandler.instance.RequestWalletPersistence();
                    }
                }
            }
            else if (attemptsUsed >= lesson.MaxAttempts)
            {
                completed = true;
                _lastFeedback = "Se acabaron los intentos. Revisemos la cuenta completa.";
            }
            else
            {
                var remaining = lesson.MaxAttempts - attemptsUsed;
                // Singular or plural wording: 1 remaining gives "queda 1 intento", 2 gives "quedan
                // 2 intentos".
                _lastFeedback = $"{lesson.RetryHint}\nTe {(remaining == 1 ? "queda" : "quedan")} {remaining} intento{(remaining == 1 ? string.Empty : "s")}.";
            }

            PersistState();
            return _lastAnswerCorrect;
        }

        /// <summary>
        /// Clearing _lessonDecisionPanel means the quiz panel no longer counts as this lesson's
        /// interface. If there is no tutorial panel or no lesson, the pause ends and nothing is
        /// shown.
        /// </summary>
        private void ShowResultTutorial(bool allowIndex)
        {
            _lessonDecisionPanel = null;
            var tutorialPanel = ResolveTutorialPanel();
            if (tutorialPanel == null || lesson == null)
            {
                SetLessonEnemyPause(false);
                return;
            }

            var retrying = !completed && attemptsUsed < lesson.MaxAttempts;
            // The body is read as retrying ? feedback : (correct or already paid ? correct
            // explanation : exhausted explanation).
            var body = retrying ? _lastFeedback : _lastAnswerCorrect || rewardGranted ? lesson.CorrectExplanation : lesson.ExhaustedExplanation;
            var extra = retrying ? string.Empty : lesson.RuleOfThumb;
            string result;
            // The first matching case wins. Example: a wrong first answer with three attempts
            // allowed shows the next reward, the one for attempt 2. After a load, _lastReward is
            // 0, so a lesson that was paid shows "ya cobrada" instead of the amount.
            if (_lastAnswerCorrect && _lastReward > 0)
            {
                result = $"Recompensa obtenida: +${_lastReward}";
            }
            else if (rewardGranted)
            {
                result = "Recompensa ya cobrada.";
            }
            else if (retrying)
            {
                result = $"Próxima recompensa disponible: ${lesson.GetRewardForAttempt(attemptsUsed + 1)}";
            }
            else
            {
                result = "Sin recompensa: la libreta era una oportunidad única.";
            }

            // The Buen Ojo section is preferred, and the tutorial panel is used directly only when
            // none exists. Either way, the panel's current id is captured afterwards for
            // IsLessonInterfaceOpen.
            var section = ResolveBuenOjoSection();
            if (section != null)
            {
                section.ShowLessonResult(
                    lesson,
                    retrying ? "Pista de Buen Ojo" : lesson.Title,
                    body,
                    extra,
                    result,
                    attemptsUsed,
                    completed,
                    rewardGranted,
                    allowIndex);
                _lessonResultTutorialId = tutorialPanel.CurrentTutorialId;
            }
            else
            {
                tutorialPanel.ShowFinancialLessonResult(
                    lesson.LessonId,
                    retrying ? "Pista de Buen Ojo" : lesson.Title,
                    body,
                    extra,
                    result);
                _lessonResultTutorialId = tutorialPanel.CurrentTutorialId;
            }

            SetLessonEnemyPause(IsLessonInterfaceOpen());
        }

        private void HandleDecline()
        {
            SetLessonEnemyPause(false);
            SuppressPromptUntilTriggerReenter();
        }

        /// <summary>
        /// True while this lesson's decision panel is open, or while the tutorial panel shows the
        /// exact result id recorded for this lesson. An empty or cleared id never matches.
        /// </summary>
        private bool IsLessonInterfaceOpen()
        {
            return _lessonDecisionPanel != null && _lessonDecisionPanel.isActiveAndEnabled &&
                   _lessonDecisionPanel.IsOpen ||
                   _tutorialPanel != null && _tutorialPanel.isActiveAndEnabled &&
                   _tutorialPanel.IsShowing &&
                   !string.IsNullOrEmpty(_lessonResultTutorialId) &&
                   _tutorialPanel.CurrentTutorialId == _lessonResultTutorialId;
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so repeated calls from Update and the
        /// callbacks send no duplicate events.
        /// </summary>
        private void SetLessonEnemyPause(bool paused)
        {
            if (_enemiesPausedForLesson == paused)
            {
                return;
            }

            _enemiesPausedForLesson = paused;
            MMGameEvent.Trigger(paused ? "FinancialLessonStarted" : "FinancialLessonEnded");
        }

        private void SuppressPromptUntilTriggerReenter()
        {
            // Suppression only holds while the player is inside; otherwise the next entry shows
            // the prompt normally.
            _suppressPromptUntilTriggerReenter = _playerInside;
            HideBubble();
            HidePrompt();
        }

        /// <summary>
        /// Lookups include inactive objects and are cached. They run again whenever the cache is
        /// null, for example after the object was destroyed.
        /// </summary>
        private TutorialPanelController ResolveTutorialPanel()
        {
            if (_tutorialPanel == null)
                _tutorialPanel = FindFirstObjectByType<TutorialPanelController>(FindObjectsInactive.Include);
            return _tutorialPanel;
        }

        private BuenOjoSectionController ResolveBuenOjoSection()
        {
            if (_buenOjoSection == null)
                _buenOjoSection = FindFirstObjectByType<BuenOjoSectionController>(FindObjectsInactive.Include);
            return _buenOjoSection;
        }

        private void ShowPrompt()
        {
            if (!_playerInside ||
                _suppressPromptUntilTriggerReenter ||
                ConversationRuntimeGuard.Instance == null)
                return;

            // A finished lesson shows its own prompt text, and TryOpenLesson is passed as the
            // subtitle's callback.
            var message = completed ? completedPromptMessage : promptMessage;
            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                nameof(FinancialLessonInteractable),
                speakerName,
                speakerPortrait,
                message,
                false,
                TryOpenLesson))
            {
                _isShowingPrompt = true;
            }
        }

        private void HidePrompt()
        {
            if (!_isShowingPrompt ||
                ConversationRuntimeGuard.Instance == null)
                return;

            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            _isShowingPrompt = false;
        }

        private void ShowBubble()
        {
            // The early return for an already active bubble keeps Update's repeated calls from
            // restarting the tween every frame.
            if (bubbleSprite == null || bubbleSprite.gameObject.activeSelf) return;
            bubbleSprite.gameObject.SetActive(true);
            bubbleSprite.transform.localPosition = _bubbleInitialPosition;

            // Cancels any running tween first, so only one ping-pong loop drives the bubble.
            LeanTween.cancel(bubbleSprite.gameObject);
            var duration = (1f / Mathf.Max(0.1f, bounceSpeed));
            LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPosition.y + bounceHeight, duration * 0.3f)
                .setEaseOutQuad()
                .setLoopPingPong();
        }

        private void HideBubble()
        {
            if (bubbleSprite == null) return;
            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPosition;
            bubbleSprite.gameObject.SetActive(false);
        }

        /// <summary>
        /// Matches the Player tag either on the collider itself or on its attached Rigidbody2D.
        /// </summary>
        private bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null) return false;
            if (collision.CompareTag("Player")) return true;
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

        /// <summary>
        /// Saves only when the persistence manager is the extended type; with any other manager
        /// nothing is written here.
        /// </summary>
        private void PersistState()
        {
            if (MMPersistenceManager.Instance is MMPersistanceManagerExtended manager)
            {
                manager.SavePersistentObject(this);
            }
        }

        public override string OnSave()
        {
            return JsonUtility.ToJson(new SaveData
            {
                attemptsUsed = attemptsUsed,
                completed = completed,
                rewardGranted = rewardGranted
            });
        }

        public override void OnLoad(string data)
        {
            // Empty or whitespace data leaves the current values untouched. Negative attempts are
            // clamped to 0.
            if (string.IsNullOrWhiteSpace(data)) return;
            var saved = JsonUtility.FromJson<SaveData>(data);
            attemptsUsed = Mathf.Max(0, saved.attemptsUsed);
            completed = saved.completed;
            rewardGranted = saved.rewardGranted;
            // A paid lesson is treated as answered correctly, so its result screen uses the
            // correct explanation after a reload.
            _lastAnswerCorrect = rewardGranted;
            _lastReward = 0;
        }

        #endregion
    }

    /// <summary>
    /// Immutable progress snapshot. A negative attempt count is stored as 0, so HasBeenAttempted is
    /// true only after at least one answer.
    /// </summary>
    public readonly struct FinancialLessonProgress
    {
        public FinancialLessonProgress(int attemptsUsed, bool completed, bool rewardGranted)
        {
            AttemptsUsed = Mathf.Max(0, attemptsUsed);
            Completed = completed;
            RewardGranted = rewardGranted;
        }

        public int AttemptsUsed { get; }
        public bool Completed { get; }
        public bool RewardGranted { get; }
        public bool HasBeenAttempted => AttemptsUsed > 0;
    }

    public static class FinancialLessonProgressReader
    {
        /// <summary>
        /// The result does not depend on whether saved or live data is read first, because Merge
        /// keeps the maximum attempts and ORs the flags. Lesson ids are compared ordinally, so case
        /// matters.
        /// </summary>
        public static Dictionary<string, FinancialLessonProgress> ReadAll()
        {
            var progressByLessonId = new Dictionary<string, FinancialLessonProgress>(StringComparer.Ordinal);
            ReadPersistedProgress(progressByLessonId);
            ReadLoadedInteractables(progressByLessonId);
            return progressByLessonId;
        }

        /// <summary>
        /// Walks every scene's saved object data. Any entry whose key yields a lesson id and whose
        /// value is not blank is parsed as lesson progress JSON.
        /// </summary>
        private static void ReadPersistedProgress(
            Dictionary<string, FinancialLessonProgress> progressByLessonId)
        {
            var persistence = MMPersistenceManager.Instance;
            if (persistence == null || persistence.SceneDatas == null) return;

            foreach (var sceneEntry in persistence.SceneDatas)
            {
                var objectDatas = sceneEntry.Value != null ? sceneEntry.Value.ObjectDatas : null;
                if (objectDatas == null) continue;

                foreach (var objectEntry in objectDatas)
                {
                    var lessonId = ExtractLessonId(objectEntry.Key);
                    if (string.IsNullOrEmpty(lessonId) ||
                        string.IsNullOrWhiteSpace(objectEntry.Value))
                    {
                        continue;
                    }

                    var saved = JsonUtility.FromJson<SavedProgress>(objectEntry.Value);
                    Merge(progressByLessonId, lessonId, new FinancialLessonProgress(
                        saved.attemptsUsed,
                        saved.completed,
                        saved.rewardGranted));
                }
            }
        }

        private static void ReadLoadedInteractables(
            Dictionary<string, FinancialLessonProgress> progressByLessonId)
        {
            // Live instances are included, inactive ones too, so progress that has not been saved
            // yet still shows.
            var lessonInteractables = UnityEngine.Object.FindObjectsByType<FinancialLessonInteractable>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            foreach (var interactable in lessonInteractables)
            {
                if (interactable == null || interactable.Lesson == null) continue;

                Merge(progressByLessonId, interactable.Lesson.LessonId, new FinancialLessonProgress(
                    interactable.AttemptsUsed,
                    interactable.IsCompleted,
                    interactable.IsRewardGranted));
            }
        }

        /// <summary>
        /// The id is taken from the last "-LVL" onward, without the hyphen. Example:
        /// "Town-NPC-LVL2" gives "LVL2". Keys without the marker give an empty string and are
        /// skipped.
        /// </summary>
        private static string ExtractLessonId(string persistentObjectId)
        {
            if (string.IsNullOrEmpty(persistentObjectId)) return string.Empty;

            var lessonSeparator = persistentObjectId.LastIndexOf("-LVL", StringComparison.Ordinal);
            if (lessonSeparator < 0 || lessonSeparator + 1 >= persistentObjectId.Length)
            {
                return string.Empty;
            }

            return persistentObjectId.Substring(lessonSeparator + 1);
        }

        /// <summary>
        /// Empty ids are ignored. Example: current (1, false, false) merged with candidate (3,
        /// true, true) gives (3, true, true).
        /// </summary>
        private static void Merge(
            Dictionary<string, FinancialLessonProgress> progressByLessonId,
            string lessonId,
            FinancialLessonProgress candidate)
        {
            if (string.IsNullOrEmpty(lessonId)) return;

            if (!progressByLessonId.TryGetValue(lessonId, out var current))
            {
                progressByLessonId[lessonId] = candidate;
                return;
            }

            progressByLessonId[lessonId] = new FinancialLessonProgress(
                Mathf.Max(current.AttemptsUsed, candidate.AttemptsUsed),
                current.Completed || candidate.Completed,
                current.RewardGranted || candidate.RewardGranted);
        }

        /// <summary>
        /// Mirrors SaveData field for field, because JsonUtility matches by name; any missing key
        /// leaves its default.
        /// </summary>
        [Serializable]
        private struct SavedProgress
        {
            public int attemptsUsed;
            public bool completed;
            public bool rewardGranted;
        }
    }
}
