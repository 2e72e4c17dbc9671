/*
 * Persists and applies Level 3 generator progress: a small versioned record of whether the blocker
 * is unlocked, the encounter cleared and the cinematic started, stored as JSON under one save key.
 * State is loaded in Awake, on the loader's load event and on a "Load" game event. Each LateUpdate
 * applies it by hiding the blocker and, once the encounter is cleared, the enemy roots and
 * cinematic objects. The boss's death, or puzzle and quest state polled every half second,
 * advances the state. Milestones write the record immediately and, two frames later, trigger a
 * batched full game save. A static reference to the enabled instance answers cleared-state
 * queries.
 */
using System.Collections;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    [System.Serializable]
    public sealed class Level3GeneratorSave
    {
        /// <summary>
        /// Only version 1 is accepted; any other value makes loading fail and marks the state
        /// invalid.
        /// </summary>
        public int version = 1;
        public bool blockerUnlocked;
        public bool encounterCleared;
        public bool cinematicStarted;
    }

    [DisallowMultipleComponent]
    public sealed class Level3GeneratorProgress : MonoBehaviour,
        MMEventListener<MMGameEvent>
    {
        private const string SaveKey = "Level3GeneratorProgress_v1";
        [SerializeField] private GameObject blocker;
        [SerializeField] private Health bossHealth;
        [SerializeField] private GameObject bossRoot;
        [SerializeField] private GameObject[] clearedEnemyRoots;
        [SerializeField] private GameObject[] clearedCinematicObjects;
        [SerializeField] private PiecesPuzzleEntity puzzle;
        private Level3GeneratorSave _state = new Level3GeneratorSave();
        /// <summary>
        /// While _valid is false after a failed load, state changes, applies and writes are all
        /// skipped. _commitPending keeps at most one full-save coroutine queued.
        /// </summary>
        private bool _valid = true, _commitPending;
        /// <summary>
        /// Uses unscaled time, so polling continues while timeScale is zero.
        /// </summary>
        private float _nextLegacyCheck;
        /// <summary>
        /// When true, ApplyProgress leaves the boss root and cinematic objects in place for the
        /// rest of this visit.
        /// </summary>
        private bool _bossDeathInThisVisit;
        /// <summary>
        /// The most recently enabled instance. It is cleared only if the instance being disabled is
        /// still the stored one.
        /// </summary>
        private static Level3GeneratorProgress _active;
        public bool EncounterCleared => _state.encounterCleared;
        public bool BlockerUnlocked => _state.blockerUnlocked;
        public bool CinematicStarted => _state.cinematicStarted;

        /// <summary>
        /// Uses the live instance when one is enabled; otherwise it reads the save entry directly.
        /// Empty data, a version other than 1 and malformed JSON (ArgumentException) all read as
        /// not cleared.
        /// </summary>
        public static bool IsEncounterClearedForCurrentSave()
        {
            if (_active != null)
                return _active._valid && _active._state.encounterCleared;
            try
            {
                string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(SaveKey);
                if (string.IsNullOrEmpty(json))
                    return false;
                Level3GeneratorSave state = JsonUtility.FromJson<Level3GeneratorSave>(json);
                return state != null && state.version == 1 && state.encounterCleared;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
        }

        public void MarkCinematicStarted()
        {
            if (!_valid)
                return;
            _state.cinematicStarted = true;
        }

        private void Awake() => LoadState();

        private void OnEnable()
        {
            _active = this;
            this.MMEventStartListening<MMGameEvent>();
            GameDataSaveLoaderController.OnLoadGame += LoadState;
            if (bossHealth != null)
                bossHealth.OnDeath += OnBossDefeated;
        }
        private void OnDisable()
        {
            StopAllCoroutines();
            _commitPending = false;
            if (_active == this)
                _active = null;
            this.MMEventStopListening<MMGameEvent>();
            GameDataSaveLoaderController.OnLoadGame -= LoadState;
            if (bossHealth != null)
                bossHealth.OnDeath -= OnBossDefeated;
        }

        private void LoadState()
        {
            // Stopping coroutines drops any queued full save before the loaded record replaces the
            // current state. Any exception marks the state invalid.
            StopAllCoroutines();
            _commitPending = false;
            try
            {
                RestoreSnapshot(MMSaveLoadManagerMethodJson.GetGameSaveEntry(SaveKey));
            }
            catch (System.Exception exception)
            {
                _valid = false;
                Debug.LogError("Generator progression could not be loaded: " + exception.Message, this);
            }
        }

        private void RestoreSnapshot(string json)
        {
            // A missing entry yields a fresh version-1 record, so a new save starts with
            // everything locked.
            Level3GeneratorSave loadedState = string.IsNullOrEmpty(json)
                ? new Level3GeneratorSave()
                : JsonUtility.FromJson<Level3GeneratorSave>(json);
            if (loadedState == null || loadedState.version != 1)
                throw new System.InvalidOperationException("Unsupported generator save version.");
            _state = loadedState;
            _bossDeathInThisVisit = false;
            // Cleared implies unlocked, so a record with only encounterCleared set still opens the
            // blocker.
            if (_state.encounterCleared) _state.blockerUnlocked = true;
            _valid = true;
            // Zero makes the next LateUpdate poll immediately.
            _nextLegacyCheck = 0f;
            ApplyProgress();
        }

        public void UnlockBlocker()
        {
            if (!_valid)
                return;
            // Commits only on a real change, so repeated calls from the poll do not cause repeated
            // saves.
            bool changed = !_state.blockerUnlocked;
            _state.blockerUnlocked = true;
            ApplyProgress();
            if (changed)
                CommitMilestone();
        }

        private void OnBossDefeated()
        {
            if (!_valid || _state.encounterCleared)
                return;
            _state.encounterCleared = true;
            _state.blockerUnlocked = true;
            _bossDeathInThisVisit = true;
            if (puzzle != null)
                puzzle.SetBossDefeated(true);
            CommitMilestone();
        }
        private void LateUpdate()
        {
            if (!_valid)
                return;
            if (Time.unscaledTime >= _nextLegacyCheck && !_state.encounterCleared)
            {
                _nextLegacyCheck = Time.unscaledTime + 0.5f;
                // A puzzle that reports the boss defeated or the puzzle completed counts as a
                // clear. The visit flag is reset afterwards because no death happened in this
                // visit, so the full cleared layout is applied.
                if (puzzle != null && (puzzle.IsBossDefeated || puzzle.IsPuzzleCompleted))
                {
                    OnBossDefeated();
                    _bossDeathInThisVisit = false;
                }
                else if (!_state.blockerUnlocked && DialogueManager.hasInstance &&
                    (QuestLog.GetQuestEntryState("InfiltrateORCGenerator", 2) == QuestState.Success ||
                     QuestLog.GetQuestEntryState("InfiltrateORCGenerator", 2) == QuestState.Failure ||
                     QuestLog.GetQuestState("InfiltrateORCGenerator") == QuestState.Failure))
                    UnlockBlocker();
            }
            // Runs every frame, so cleared objects that something else re-enables are hidden
            // again.
            ApplyProgress();
        }

        public void ApplyProgress()
        {
            if (!_valid)
                return;
            if (_state.blockerUnlocked && blocker != null && blocker.activeSelf)
                blocker.SetActive(false);
            if (!_state.encounterCleared)
                return;
            if (clearedEnemyRoots != null)
                foreach (GameObject root in clearedEnemyRoots)
                    if (root != null && root.activeSelf && (root != bossRoot || !_bossDeathInThisVisit))
                        root.SetActive(false);
            if (puzzle != null && !puzzle.IsBossDefeated)
                puzzle.SetBossDefeated(true);
            if (!_bossDeathInThisVisit && clearedCinematicObjects != null)
                foreach (GameObject target in clearedCinematicObjects)
                    if (target != null && target.activeSelf)
                        target.SetActive(false);
        }

        /// <summary>
        /// Answers by hierarchy: true for a transform under any cleared root of the enabled
        /// instance, and only once its encounter is cleared.
        /// </summary>
        public static bool IsClearedEnemy(Transform candidate)
        {
            if (_active == null || !_active.EncounterCleared ||
                candidate == null || _active.clearedEnemyRoots == null)
                return false;
            foreach (GameObject root in _active.clearedEnemyRoots)
                if (root != null && candidate.IsChildOf(root.transform))
                    return true;
            return false;
        }

        private void WriteState()
        {
            if (_valid)
                MMSaveLoadManagerMethodJson.SetGameSaveEntry(SaveKey, JsonUtility.ToJson(_state));
        }

        private void CommitMilestone()
        {
            // The entry is written and PlayerPrefs saved right away. While a full save is queued,
            // later milestones only rewrite the entry, because the queued save writes the current
            // state when it runs.
            WriteState();
            PlayerPrefs.Save();
            if (_commitPending)
                return;
            _commitPending = true;
            StartCoroutine(CommitFullSnapshot());
        }

        /// <summary>
        /// After two frames, one batch rewrites the record, raises "Save" for every listener and
        /// commits inventories. EndBatch runs even if one of these throws; only then are the loaded
        /// data stored and PlayerPrefs flushed.
        /// </summary>
        private IEnumerator CommitFullSnapshot()
        {
            yield return null;
            yield return null;
            MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                WriteState();
                // This instance also receives "Save" and writes its entry again through OnMMEvent.
                MMGameEvent.Trigger("Save");
                LevelTransitionPersistenceRoutine.CommitGameplayInventories();
            }
            finally
            {
                MMSaveLoadManagerMethodJson.EndBatch();
            }
            GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs(null, true);
            PlayerPrefs.Save();
            _commitPending = false;
            BedController.SetAutoSave?.Invoke();
        }
        /// <summary>
        /// Game-wide save and load events keep this record in step with the rest of the save data.
        /// </summary>
        public void OnMMEvent(MMGameEvent gameEvent)
        {
            if (gameEvent.EventName == "Save")
                WriteState();
            else if (gameEvent.EventName == "Load")
                LoadState();
        }
    }
}
