/*
 * Holds player control through the generator cinematic and hands it back only when the fight can
 * resume. A dialogue trigger starts the cutscene conversation, from a fixed entry when the quest
 * state shows the cinematic was recorded before. The director's played event updates quest and
 * progress state and freezes characters. Its stopped event, or reaching the end of the timeline,
 * requests HUD release. LateUpdate then refreezes characters each frame, waits for dialogue to end
 * and re-enables the encounter hierarchy. It unfreezes only after two consecutive passing frames,
 * then closes the cinematic HUD and ends the session once the director's graph is gone.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Playables;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    /// <summary>
    /// Holds player control after the generator cinematic until every required
    /// encounter enemy is active again after cinematic cleanup. This avoids
    /// both premature player control on generator entry and blank cleared
    /// generator reentries.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Level3GeneratorEncounterHandoff : MonoBehaviour
    {
        [SerializeField] private PlayableDirector director;
        [SerializeField] private LevelManager levelManager;
        [SerializeField] private Transform enemiesRoot;
        [SerializeField] private Health[] encounterEnemies;
        [SerializeField] private GameObject cinematicCamera;
        [SerializeField] private Level3GeneratorProgress progress;
        [SerializeField] private DialogueSystemTrigger entranceConversation;
        /// <summary>
        /// _started marks an active handoff session. The other flags step through the release
        /// request, HUD request, gameplay unfreeze and HUD close, and BeginCinematic resets all of
        /// them together.
        /// </summary>
        private bool _started, _releaseRequested, _hudRequested, _released, _hudReleased;
        /// <summary>
        /// Counts consecutive LateUpdate frames in which the encounter check passed; any failure
        /// resets it to 0.
        /// </summary>
        private int _readyFrames;
        /// <summary>
        /// Holds the last logged failure text, so each distinct reason is logged once instead of
        /// every frame.
        /// </summary>
        private string _reportedFailure;
        /// <summary>
        /// Indexed like encounterEnemies. It survives a disable and re-enable as long as the length
        /// still matches, so deaths recorded earlier still count.
        /// </summary>
        private bool[] _defeated;
        /// <summary>
        /// Stored so OnDisable can unsubscribe the exact delegate instances that were added.
        /// </summary>
        private Health.OnDeathDelegate[] _deathHandlers;
        public bool EncounterReady => _released;
        public string BlockingReason { get; private set; }

        private void OnEnable()
        {
            if (encounterEnemies != null)
            {
                if (_defeated == null || _defeated.Length != encounterEnemies.Length)
                    _defeated = new bool[encounterEnemies.Length];
                _deathHandlers = new Health.OnDeathDelegate[encounterEnemies.Length];
                for (int i = 0; i < encounterEnemies.Length; i++)
                {
                    // A per-iteration copy gives each lambda its own slot; capturing i directly
                    // would share one variable across all handlers.
                    int index = i;
                    _deathHandlers[i] = () => _defeated[index] = true;
                    if (encounterEnemies[i] != null)
                        encounterEnemies[i].OnDeath += _deathHandlers[i];
                }
            }
            if (director == null)
                return;
            director.played += OnPlayed;
            director.stopped += OnStopped;
        }
        private void OnDisable()
        {
            if (_deathHandlers != null)
                for (int i = 0; i < _deathHandlers.Length; i++)
                {
                    if (encounterEnemies[i] != null)
                        encounterEnemies[i].OnDeath -= _deathHandlers[i];
                }
            if (director == null)
                return;
            director.played -= OnPlayed;
            director.stopped -= OnStopped;
        }
        public void TryStartEntranceConversation()
        {
            // Returns early when a conversation or the cinematic is already under way, when saved
            // progress shows the cinematic started or the encounter cleared, or when any binding
            // is missing or inactive.
            if (!isActiveAndEnabled || _started || DialogueManager.isConversationActive ||
                director == null || !director.isActiveAndEnabled || director.playableAsset == null ||
                progress == null || progress.CinematicStarted || progress.EncounterCleared ||
                entranceConversation == null || !entranceConversation.isActiveAndEnabled)
                return;
            // True when both the quest and its entry 2 are in Failure, the state that OnPlayed
            // writes.
            bool startFromEntry =
                QuestLog.GetQuestState("InfiltrateORCGenerator") == QuestState.Failure &&
                QuestLog.GetQuestEntryState("InfiltrateORCGenerator", 2) == QuestState.Failure;
            if (!startFromEntry)
            {
                entranceConversation.OnUse();
                return;
            }
            // The trigger's start settings are saved here and restored in finally, so the fixed
            // entry applies to this one OnUse call only, even if it throws.
            int entryId = entranceConversation.startConversationEntryID;
            string entryTitle = entranceConversation.startConversationEntryTitle;
            bool skipIfEmpty = entranceConversation.skipIfNoValidEntries;
            try
            {
                entranceConversation.startConversationEntryID = 18;
                entranceConversation.startConversationEntryTitle = string.Empty;
                // Disabled so the conversation is not skipped when no entry passes its conditions.
                entranceConversation.skipIfNoValidEntries = false;
                entranceConversation.OnUse();
            }
            finally
            {
                entranceConversation.startConversationEntryID = entryId;
                entranceConversation.startConversationEntryTitle = entryTitle;
                entranceConversation.skipIfNoValidEntries = skipIfEmpty;
            }
        }
        private void OnPlayed(PlayableDirector _)
        {
            // Each write is conditional, so repeated plays leave the quest log unchanged before
            // the session starts.
            if (QuestLog.GetQuestEntryState("InfiltrateORCGenerator", 2) != QuestState.Failure)
                QuestLog.SetQuestEntryState("InfiltrateORCGenerator", 2, QuestState.Failure);
            if (QuestLog.GetQuestState("InfiltrateORCGenerator") != QuestState.Failure)
                QuestLog.SetQuestState("InfiltrateORCGenerator", QuestState.Failure);
            if (QuestLog.GetQuestEntryState("FrontOrCGenerator", 1) == QuestState.Active)
                QuestLog.SetQuestEntryState("FrontOrCGenerator", 1, QuestState.Success);
            progress?.MarkCinematicStarted();
            BeginCinematic();
        }
        /// <summary>
        /// Also callable directly. A second call during a session is ignored, so the handoff flags
        /// are not reset partway through.
        /// </summary>
        public void BeginCinematic()
        {
            if (_started)
                return;
            _started = true;
            _releaseRequested = _hudRequested = _released = _hudReleased = false;
            _readyFrames = 0;
            _reportedFailure = null;
            levelManager?.FreezeCharacters();
            MMGameEvent.Trigger("ShowCinematic");
        }
        /// <summary>
        /// Ignored outside a session. Gameplay release alone unfreezes characters but leaves the
        /// cinematic HUD up.
        /// </summary>
        public void RequestGameplayRelease()
        {
            if (_started)
                _releaseRequested = true;
        }
        public void RequestHudRelease()
        {
            if (!_started)
                return;
            _hudRequested = true;
            _releaseRequested = true;
        }
        private void OnStopped(PlayableDirector _)
        {
            if (!_started)
                return;
            // Resetting the release and the frame count forces the encounter to be validated again
            // after the stop, even if gameplay was released earlier in the timeline.
            _released = false;
            _readyFrames = 0;
            RequestHudRelease();
            if (cinematicCamera != null)
                cinematicCamera.SetActive(false);
        }
        private void LateUpdate()
        {
            if (!_started)
                return;
            // Treats the timeline as finished within 1 ms of its end, for example at time 11.9995
            // of a 12.0 duration, which covers wrap modes where stopped does not fire. Zero and
            // infinite durations are not checked.
            if (director != null && director.duration > 0 && !double.IsInfinity(director.duration) &&
                director.time >= director.duration - 0.001)
                RequestHudRelease();
            if (!_releaseRequested)
                return;
            if (!_released)
            {
                // The cinematic is not a level transition: its exit layout may
                // enable normal actors. Keep the player sealed throughout the
                // validation window, then release only if every encounter enemy
                // remains active.
                levelManager?.FreezeCharacters();
                // Running dialogue counts as not ready and restarts the two-frame count.
                if (DialogueManager.isConversationActive)
                {
                    BlockingReason = "Waiting for cinematic dialogue to finish.";
                    _readyFrames = 0;
                    return;
                }
                if (!RestoreAndCheckEncounter(out string failure))
                {
                    BlockingReason = failure;
                    _readyFrames = 0;
                    if (_reportedFailure != failure)
                    {
                        _reportedFailure = failure;
                        Debug.LogWarning("Generator cinematic handoff: " + failure, this);
                    }
                    return;
                }
                // Needs two consecutive passes: starting from 0, the first pass makes the count 1
                // and returns, and the second makes it 2 and releases.
                if (++_readyFrames < 2)
                    return;
                BlockingReason = null;
                _released = true;
                levelManager?.UnFreezeCharacters();
            }
            // The HUD closes only once gameplay is released, at the earliest in the same frame.
            if (_hudRequested && !_hudReleased)
            {
                _hudReleased = true;
                MMGameEvent.Trigger("CloseCinematic");
            }
            // Finish the handoff once the director's graph is no longer valid.
            if (_hudReleased && director != null)
            {
                // Clearing _started lets LateUpdate go idle and allows BeginCinematic to open a
                // new session.
                if (!director.playableGraph.IsValid())
                    _started = false;
            }
        }

        /// <summary>
        /// Returns true at once when saved progress says the encounter is cleared, and reapplies
        /// the cleared layout instead of reviving enemies. Otherwise every enemy not known dead
        /// must be bound and sit under enemiesRoot. Once its ancestors up to the root are
        /// re-enabled, it must also be active with positive health. The first failing enemy
        /// supplies the reason.
        /// </summary>
        private bool RestoreAndCheckEncounter(out string reason)
        {
            reason = null;
            if (progress != null && progress.EncounterCleared)
            {
                progress.ApplyProgress();
                return true;
            }
            if (enemiesRoot == null || encounterEnemies == null || encounterEnemies.Length == 0)
            {
                reason = "Missing encounter bindings; player control remains held.";
                return false;
            }
            // The root is activated first so the enemies below it can become active in the
            // hierarchy.
            enemiesRoot.gameObject.SetActive(true);
            for (int i = 0; i < encounterEnemies.Length; i++)
            {
                // Enemies already reported dead through their death event are skipped.
                if (_defeated != null && _defeated[i])
                    continue;
                var enemy = encounterEnemies[i];
                if (enemy == null)
                {
                    reason = "A required encounter enemy is missing; player control remains held.";
                    return false;
                }
                // A Character already in the Dead condition counts as defeated even if its death
                // event was not caught.
                var character = enemy.GetComponentInParent<Character>(true);
                if (character != null && character.ConditionState != null &&
                    character.ConditionState.CurrentState == CharacterStates.CharacterConditions.Dead)
                    continue;
                // Checked before the parent walk, which stops only on reaching enemiesRoot.
                if (!enemy.transform.IsChildOf(enemiesRoot))
                {
                    reason = enemy.name + " is outside the configured encounter root.";
                    return false;
                }
                // Re-arm the parent chain that the exit cleanup disabled, without
                // giving the actor control yet. This prevents a cleared generator
                // from reopening blank while still waiting for live enemies.
                for (Transform current = enemy.transform; current != enemiesRoot; current = current.parent)
                    if (!current.gameObject.activeSelf)
                        current.gameObject.SetActive(true);
                // An inactive component or non-positive health fails this frame, and the check is
                // retried on the next LateUpdate.
                if (!enemy.isActiveAndEnabled || enemy.CurrentHealth <= 0)
                {
                    reason = "Waiting for " + enemy.name + " to be active with initialized health.";
                    return false;
                }
            }
            return true;
        }
    }
}
