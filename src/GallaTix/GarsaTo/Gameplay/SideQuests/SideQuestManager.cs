/*
 * Keeps each side quest's progress as a state plus a stage number. It reads them from the Level 1
 * journal when that service lists the quest, and from SideQuestStateStore otherwise. Every write
 * goes through Apply, which loads the stored data, updates or adds one entry, saves it, and raises
 * OnQuestStateChanged only on a real change. The public transitions check the current state first
 * and drop moves such as advancing an inactive quest. One instance is created before the first
 * scene loads and survives scene changes.
 */
using System;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Single owner of side-quest progression state. Bootstrapped at
    /// SubsystemRegistration on a DontDestroyOnLoad host, so it exists in any
    /// scene with no wiring. Fires OnQuestStateChanged after every mutation;
    /// bindings and NPCs subscribe instead of polling.
    ///
    /// State is read from the Level 1 journal entries first and from
    /// SideQuestStateStore otherwise.
    /// </summary>
    public class SideQuestManager : MonoBehaviour
    {
        static SideQuestManager _instance;
        public static SideQuestManager Instance => _instance;

        public event Action<StateChange> OnQuestStateChanged;
        public event Action OnReloaded;

        /// <summary>
        /// The stage field carries the stage written by the change, not the previous one.
        /// </summary>
        public struct StateChange
        {
            public string questId;
            public SideQuestState oldState;
            public SideQuestState newState;
            public int stage;
        }

        /// <summary>
        /// Runs before the first scene loads. AddComponent runs Awake immediately, which already
        /// registers the new component as the instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Bootstrap()
        {
            if (_instance != null) return;
            var go = new GameObject("[SideQuestManager]");
            _instance = go.AddComponent<SideQuestManager>();
            DontDestroyOnLoad(go);
        }

        void Awake()
        {
            // The first instance wins: a manager placed in a scene after the bootstrap one exists
            // destroys its whole GameObject.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
        }

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Tells bindings to rebuild. Fire this after the new state is already
        /// installed.
        /// </summary>
        public void NotifyReloaded()
        {
            OnReloaded?.Invoke();
        }

        public SideQuestState GetState(string questId)
        {
            // Journal entries take precedence, so a quest reported by the Level 1 service never
            // reads the store. A quest found in neither source reads as NotStarted.
            foreach (var e in Level1SideQuestService.GetJournalEntries())
                if (e.QuestId == questId) return e.State;
            var s = SideQuestStateStore.Load();
            var e2 = s.quests.Find(q => q != null && q.questId == questId);
            return e2 != null ? (SideQuestState)e2.state : SideQuestState.NotStarted;
        }

        public int GetStage(string questId)
        {
            foreach (var e in Level1SideQuestService.GetJournalEntries())
                if (e.QuestId == questId) return e.CompletedSteps;
            var s = SideQuestStateStore.Load();
            var e2 = s.quests.Find(q => q != null && q.questId == questId);
            return e2 != null ? e2.stage : 0;
        }

        public bool IsActive(string questId) => GetState(questId) == SideQuestState.Active;
        public bool IsCompleted(string questId) => GetState(questId) == SideQuestState.Completed;

        public void StartQuest(string questId)
        {
            var s = GetState(questId);
            // NotStarted or Failed (re)starts the quest at stage 0. Calling this on an Active
            // quest does not reset its stage.
            if (s != SideQuestState.Active && s != SideQuestState.Completed)
                Apply(questId, SideQuestState.Active, 0);
        }

        public void AdvanceStage(string questId)
        {
            // Example: an Active quest at stage 2 moves to stage 3. The stage is not compared with
            // the quest asset's stage count.
            if (IsActive(questId)) Apply(questId, SideQuestState.Active, GetStage(questId) + 1);
        }

        public void SetStage(string questId, int stage)
        {
            // Negative input is clamped, so SetStage(id, -3) stores stage 0.
            if (IsActive(questId)) Apply(questId, SideQuestState.Active, Mathf.Max(0, stage));
        }

        public void CompleteQuest(string questId)
        {
            if (IsCompleted(questId)) return;
            // Completion is allowed from NotStarted, Active or Failed and keeps the current stage
            // number.
            Apply(questId, SideQuestState.Completed, GetStage(questId));
        }

        public void FailQuest(string questId)
        {
            if (!IsCompleted(questId) && GetState(questId) != SideQuestState.Failed)
                Apply(questId, SideQuestState.Failed, GetStage(questId));
        }

        public SideQuestsSaveData GetSaveData() => SideQuestStateStore.Load();

        public void ApplySaveData(SideQuestsSaveData data)
        {
            // A null payload is replaced by a fresh empty one before saving. Afterwards the Level
            // 1 service is notified; this method does not raise OnReloaded itself.
            SideQuestStateStore.Save(data ?? new SideQuestsSaveData());
            Level1SideQuestService.NotifyReloaded();
        }

        private void Apply(string id, SideQuestState state, int stage)
        {
            // Blank ids and the three listed ids return before any load or save, so no event fires
            // for them.
            if (string.IsNullOrWhiteSpace(id)) return;
            // These quests are driven by the Level 1 service, not by this manager.
            if (id == "sq_l1_oma_meal" || id == "sq_l1_tool_case" || id == "sq_l1_rain_pantry") return;

            var data = SideQuestStateStore.Load();
            var e = data.quests.Find(q => q != null && q.questId == id);
            if (e == null)
            {
                e = new SideQuestSaveEntry { questId = id };
                data.quests.Add(e);
            }
            var old = (SideQuestState)e.state;
            // An identical write returns before saving, so repeating the same state and stage
            // raises no event.
            if (old == state && e.stage == stage) return;
            e.state = (int)state; e.stage = stage;
            SideQuestStateStore.Save(data);
            // PlayerPrefs.Save writes stored preferences to disk immediately instead of waiting
            // for the application to quit.
            PlayerPrefs.Save();
            OnQuestStateChanged?.Invoke(new StateChange
            { questId = id, oldState = old, newState = state, stage = stage });
        }
    }
}
