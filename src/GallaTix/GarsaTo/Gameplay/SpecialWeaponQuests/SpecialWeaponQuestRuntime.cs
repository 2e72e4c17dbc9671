/*
 * Drives each special weapon quest through the NotStarted, Active, RewardAvailable and Acquired
 * phases, backed by a saved progress record per quest ID. Each call that changes state loads the
 * whole save collection, finds or creates the quest's record, and edits it. It then bumps the
 * record's revision through Touch, commits the collection and raises ProgressChanged. Objectives
 * complete through explicit calls, through counting reported sources, or automatically from
 * inventory counts and dialogue quest state. After each change the reward phase is recomputed, so
 * a quest can move back and forth between Active and RewardAvailable as held items change. Quest,
 * objective and source IDs are compared without case.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    public static class SpecialWeaponQuestRuntime
    {
        /// <summary>
        /// Raised from Commit after the save is written, carrying the ID of the quest whose record
        /// changed.
        /// </summary>
        public static event Action<string> ProgressChanged;

        /// <summary>
        /// Null settings produce a fresh default record that is not tied to the save.
        /// </summary>
        public static SpecialWeaponQuestProgressSave GetProgress(SpecialWeaponQuestSettingsSO settings)
        {
            if (settings == null) return new SpecialWeaponQuestProgressSave();
            return SpecialWeaponQuestStateStore.GetProgress(settings.questId);
        }

        public static bool StartQuest(SpecialWeaponQuestSettingsSO settings)
        {
            if (!IsValid(settings)) return false;

            SpecialWeaponQuestCollectionSave collection = SpecialWeaponQuestStateStore.Load();
            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestStateStore.FindOrCreate(collection, settings.questId);
            // Only a quest that has not started can start. A second call returns false and changes
            // nothing.
            if (progress.phase != SpecialWeaponQuestPhase.NotStarted) return false;

            progress.phase = SpecialWeaponQuestPhase.Active;
            Touch(progress);
            // Objectives already met at start complete at once, so the quest can reach
            // RewardAvailable in the same commit that starts it.
            EvaluateAutomaticObjectives(settings, collection, progress);
            UpdateRewardAvailability(settings, progress);
            Commit(settings, collection);
            return true;
        }

        public static bool CompleteObjective(
            SpecialWeaponQuestSettingsSO settings,
            SpecialWeaponQuestObjectiveSO objective)
        {
            if (!IsValid(settings) || !IsObjectiveInQuest(settings, objective)) return false;

            SpecialWeaponQuestCollectionSave collection = SpecialWeaponQuestStateStore.Load();
            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestStateStore.FindOrCreate(collection, settings.questId);
            if (progress.phase == SpecialWeaponQuestPhase.NotStarted) return false;
            // Prerequisites must already be recorded. An objective that is already complete is not
            // added again, and the call returns false.
            if (!ArePrerequisitesComplete(progress, objective) ||
                ContainsId(progress.completedObjectiveIds, objective.objectiveId))
            {
                return false;
            }

            progress.completedObjectiveIds.Add(objective.objectiveId.Trim());
            Touch(progress);
            UpdateRewardAvailability(settings, progress);
            Commit(settings, collection);
            return true;
        }

        /// <summary>
        /// Looks up the objective by ID, ignoring case. An unknown ID returns false.
        /// </summary>
        public static bool CompleteObjectiveById(
            SpecialWeaponQuestSettingsSO settings,
            string objectiveId)
        {
            SpecialWeaponQuestObjectiveSO objective = FindObjective(settings, objectiveId);
            return objective != null && CompleteObjective(settings, objective);
        }

        /// <summary>
        /// Counts distinct sources, such as shrines, toward an objective. Sources are recorded even
        /// while prerequisites are missing. Completion happens on a report once the counted
        /// expected sources reach RequiredSourceCount and the prerequisites hold.
        /// </summary>
        public static bool ReportObjectiveSource(
            SpecialWeaponQuestSettingsSO settings,
            SpecialWeaponQuestObjectiveSO objective,
            string sourceId)
        {
            if (!IsValid(settings) || !IsObjectiveInQuest(settings, objective) ||
                string.IsNullOrWhiteSpace(sourceId))
            {
                return false;
            }

            SpecialWeaponQuestCollectionSave collection = SpecialWeaponQuestStateStore.Load();
            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestStateStore.FindOrCreate(collection, settings.questId);
            if (progress.phase == SpecialWeaponQuestPhase.NotStarted) return false;

            SpecialWeaponQuestObjectiveSourceSave sourceProgress =
                SpecialWeaponQuestStateStore.FindOrCreateSourceProgress(progress, objective.objectiveId);
            // An unexpected source returns before anything is committed.
            if (!IsExpectedSource(objective, sourceId)) return false;

            bool changed = false;
            // A repeated source, even with different case, is ignored. With a required count of 3
            // and sources A and B saved, reporting C reaches 3 and completes the objective, while
            // reporting A again returns false.
            if (!ContainsId(sourceProgress.completedSourceIds, sourceId))
            {
                sourceProgress.completedSourceIds.Add(sourceId.Trim());
                Touch(progress);
                changed = true;
            }

            if (CountExpectedSources(objective, sourceProgress.completedSourceIds) >=
                objective.RequiredSourceCount &&
                !ContainsId(progress.completedObjectiveIds, objective.objectiveId) &&
                ArePrerequisitesComplete(progress, objective))
            {
                progress.completedObjectiveIds.Add(objective.objectiveId.Trim());
                Touch(progress);
                changed = true;
            }

            // Nothing is saved or raised when the report changed nothing.
            if (!changed) return false;
            UpdateRewardAvailability(settings, progress);
            Commit(settings, collection);
            return true;
        }

        /// <summary>
        /// Commits only when an objective or the phase actually changed, so the monitor's per-tick
        /// calls do not write the save while state is steady.
        /// </summary>
        public static bool EvaluateAutomaticObjectives(SpecialWeaponQuestSettingsSO settings)
        {
            if (!IsValid(settings)) return false;

            SpecialWeaponQuestCollectionSave collection = SpecialWeaponQuestStateStore.Load();
            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestStateStore.FindOrCreate(collection, settings.questId);
            if (progress.phase == SpecialWeaponQuestPhase.NotStarted) return false;

            bool changed = EvaluateAutomaticObjectives(settings, collection, progress);
            changed |= UpdateRewardAvailability(settings, progress);
            if (changed) Commit(settings, collection);
            return changed;
        }

        /// <summary>
        /// The record only. For inventory objectives, current item counts are checked by
        /// IsObjectiveSatisfied.
        /// </summary>
        public static bool IsObjectiveComplete(SpecialWeaponQuestProgressSave progress, SpecialWeaponQuestObjectiveSO objective)
        {
            return progress != null && objective != null &&
                   ContainsId(progress.completedObjectiveIds, objective.objectiveId);
        }

        /// <summary>
        /// Uses the first source record whose objective ID matches, and counts only expected
        /// sources in it.
        /// </summary>
        public static int GetSourceProgressCount(
            SpecialWeaponQuestProgressSave progress,
            SpecialWeaponQuestObjectiveSO objective)
        {
            if (progress?.sourceProgress == null || objective == null) return 0;
            for (int i = 0; i < progress.sourceProgress.Count; i++)
            {
                SpecialWeaponQuestObjectiveSourceSave source = progress.sourceProgress[i];
                if (source != null && string.Equals(source.objectiveId, objective.objectiveId, StringComparison.OrdinalIgnoreCase))
                    return CountExpectedSources(objective, source.completedSourceIds);
            }

            return 0;
        }

        /// <summary>
        /// A shrine group needs RequiredSourceCount, an inventory item needs requiredQuantity with
        /// a minimum of 1, and every other type needs 1.
        /// </summary>
        public static int GetRequiredCount(SpecialWeaponQuestObjectiveSO objective)
        {
            if (objective == null) return 0;
            if (objective.objectiveType == SpecialWeaponQuestObjectiveType.AshShrineGroup)
                return objective.RequiredSourceCount;
            if (objective.objectiveType == SpecialWeaponQuestObjectiveType.InventoryItem)
                return Mathf.Max(1, objective.requiredQuantity);
            return 1;
        }

        /// <summary>
        /// Reads the live quantity from the player inventory named by the item and passes it on.
        /// With no item or no inventory, the quantity is 0.
        /// </summary>
        public static int GetCollectedCount(
            SpecialWeaponQuestProgressSave progress,
            SpecialWeaponQuestObjectiveSO objective)
        {
            Inventory inventory = objective?.requiredItem != null
                ? FindPlayerInventory(objective.requiredItem.TargetInventoryName)
                : null;
            int available = inventory != null
                ? inventory.GetQuantity(objective.requiredItem.ItemID)
                : 0;
            return ResolveCollectedCount(progress, objective, available);
        }

        /// <summary>
        /// The amount shown as collected, never above the required count.
        /// </summary>
        internal static int ResolveCollectedCount(
            SpecialWeaponQuestProgressSave progress,
            SpecialWeaponQuestObjectiveSO objective,
            int available)
        {
            int required = GetRequiredCount(objective);
            if (objective == null || progress == null) return 0;
            // Acquired quests show every objective as full.
            if (progress.phase == SpecialWeaponQuestPhase.Acquired) return required;
            if (objective.objectiveType == SpecialWeaponQuestObjectiveType.InventoryItem)
            {
                // Turned-in items are no longer held, so a completed TurnIn objective reports
                // full. Otherwise the live count is clamped, so with 5 required, holding 7 shows 5
                // and holding 2 shows 2.
                if (objective.itemRequirementMode == SpecialWeaponQuestItemRequirementMode.TurnIn &&
                    IsObjectiveComplete(progress, objective))
                {
                    return required;
                }

                return Mathf.Clamp(available, 0, required);
            }

            // Other types show full once complete. Shrine groups show their clamped source count
            // before that, and the rest show 0.
            if (IsObjectiveComplete(progress, objective)) return required;
            return objective.objectiveType == SpecialWeaponQuestObjectiveType.AshShrineGroup
                ? Mathf.Clamp(GetSourceProgressCount(progress, objective), 0, required)
                : 0;
        }

        /// <summary>
        /// Needs both the completion record and a current count at the required amount. A completed
        /// non-TurnIn item objective becomes unsatisfied again when the items leave the inventory.
        /// </summary>
        public static bool IsObjectiveSatisfied(
            SpecialWeaponQuestProgressSave progress,
            SpecialWeaponQuestObjectiveSO objective)
        {
            return objective != null &&
                   (progress.phase == SpecialWeaponQuestPhase.Acquired ||
                    (IsObjectiveComplete(progress, objective) && GetCollectedCount(progress, objective) >= GetRequiredCount(objective)));
        }

        /// <summary>
        /// Loads every quest asset on each call and keeps those that have left NotStarted. They are
        /// sorted by ascending level, and nothing is committed here.
        /// </summary>
        public static List<SpecialWeaponQuestSettingsSO> GetJournalQuests()
        {
            SpecialWeaponQuestCollectionSave collection = SpecialWeaponQuestStateStore.Load();
            var result = new List<SpecialWeaponQuestSettingsSO>();
            SpecialWeaponQuestSettingsSO[] allQuests =
                Resources.LoadAll<SpecialWeaponQuestSettingsSO>("SpecialWeaponQuests");
            foreach (SpecialWeaponQuestSettingsSO settings in allQuests)
            {
                SpecialWeaponQuestProgressSave progress =
                    SpecialWeaponQuestStateStore.FindOrCreate(collection, settings.questId);
                if (progress.phase != SpecialWeaponQuestPhase.NotStarted) result.Add(settings);
            }

            result.Sort((a, b) => a.level.CompareTo(b.level));
            return result;
        }

        /// <summary>
        /// Null entries in the prerequisite list are ignored. An objective with no list is always
        /// ready.
        /// </summary>
        public static bool ArePrerequisitesComplete(
            SpecialWeaponQuestProgressSave progress,
            SpecialWeaponQuestObjectiveSO objective)
        {
            if (objective == null || objective.prerequisites == null) return true;
            for (int i = 0; i < objective.prerequisites.Count; i++)
            {
                SpecialWeaponQuestObjectiveSO prerequisite = objective.prerequisites[i];
                if (prerequisite != null && !ContainsId(progress.completedObjectiveIds, prerequisite.objectiveId))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sets Acquired regardless of the current phase and commits immediately. The item ID
        /// records which family item was held.
        /// </summary>
        internal static void MarkAcquired(
            SpecialWeaponQuestSettingsSO settings,
            SpecialWeaponQuestCollectionSave collection,
            SpecialWeaponQuestProgressSave progress,
            string itemId)
        {
            progress.phase = SpecialWeaponQuestPhase.Acquired;
            progress.acquiredItemId = itemId;
            Touch(progress);
            Commit(settings, collection);
        }

        /// <summary>
        /// Always resolves the inventory for the first registered player. It returns null when the
        /// name is blank or no level manager or player is present.
        /// </summary>
        internal static Inventory FindPlayerInventory(string inventoryName)
        {
            if (string.IsNullOrWhiteSpace(inventoryName) ||
                LevelManager.Instance == null ||
                LevelManager.Instance.Players == null ||
                LevelManager.Instance.Players.Count == 0 ||
                LevelManager.Instance.Players[0] == null)
            {
                return null;
            }

            return Inventory.FindInventory(inventoryName, LevelManager.Instance.Players[0].PlayerID);
        }

        /// <summary>
        /// Records completion for inventory-item and dialogue objectives only. Shrine groups and
        /// other types are left to explicit calls. Because the record is updated in place, an
        /// objective completed early in the list can satisfy a prerequisite of a later one in the
        /// same pass.
        /// </summary>
        private static bool EvaluateAutomaticObjectives(
            SpecialWeaponQuestSettingsSO settings,
            SpecialWeaponQuestCollectionSave collection,
            SpecialWeaponQuestProgressSave progress)
        {
            bool changed = false;
            if (settings.objectives == null) return false;

            for (int i = 0; i < settings.objectives.Count; i++)
            {
                SpecialWeaponQuestObjectiveSO objective = settings.objectives[i];
                if (objective == null ||
                    ContainsId(progress.completedObjectiveIds, objective.objectiveId) ||
                    !ArePrerequisitesComplete(progress, objective))
                {
                    continue;
                }

                bool complete = objective.objectiveType switch
                {
                    SpecialWeaponQuestObjectiveType.InventoryItem => HasRequiredItem(objective),
                    SpecialWeaponQuestObjectiveType.DialogueQuestSuccess =>
                        !string.IsNullOrWhiteSpace(objective.dialogueQuestName) &&
                        QuestLog.GetQuestState(objective.dialogueQuestName) == QuestState.Success,
                    _ => false
                };
                if (!complete) continue;

                // Completion here is one-way. Losing the items later does not remove the ID, and
                // UpdateRewardAvailability handles the drop instead.
                progress.completedObjectiveIds.Add(objective.objectiveId.Trim());
                Touch(progress);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Returns true only when the phase changed. Acquired and NotStarted quests are never
        /// changed here.
        /// </summary>
        private static bool UpdateRewardAvailability(SpecialWeaponQuestSettingsSO settings, SpecialWeaponQuestProgressSave progress)
        {
            if (progress.phase == SpecialWeaponQuestPhase.Acquired ||
                progress.phase == SpecialWeaponQuestPhase.NotStarted)
            {
                return false;
            }

            // While RewardAvailable, a missing inventory for any item objective keeps the current
            // phase. This avoids dropping to Active when the items cannot be counted at all, for
            // example with no player present.
            if (progress.phase == SpecialWeaponQuestPhase.RewardAvailable && settings.objectives != null)
            {
                foreach (SpecialWeaponQuestObjectiveSO objective in settings.objectives)
                {
                    if (objective != null &&
                        objective.objectiveType == SpecialWeaponQuestObjectiveType.InventoryItem &&
                        objective.requiredItem != null &&
                        FindPlayerInventory(objective.requiredItem.TargetInventoryName) == null)
                    {
                        return false;
                    }
                }
            }

            // Null objectives are skipped, so a quest whose list is empty or holds only nulls
            // counts as fully satisfied.
            bool allSatisfied = true;
            if (settings.objectives != null)
            {
                for (int i = 0; i < settings.objectives.Count; i++)
                {
                    SpecialWeaponQuestObjectiveSO objective = settings.objectives[i];
                    if (objective != null && !IsObjectiveSatisfied(progress, objective))
                    {
                        allSatisfied = false;
                        break;
                    }
                }
            }

            // One unsatisfied objective sends the quest back to Active. All objectives satisfied
            // makes it RewardAvailable.
            SpecialWeaponQuestPhase nextPhase = allSatisfied
                ? SpecialWeaponQuestPhase.RewardAvailable
                : SpecialWeaponQuestPhase.Active;
            if (progress.phase == nextPhase) return false;
            progress.phase = nextPhase;
            Touch(progress);
            return true;
        }

        /// <summary>
        /// Met when the target inventory holds at least the required quantity, with a minimum of 1.
        /// </summary>
        private static bool HasRequiredItem(SpecialWeaponQuestObjectiveSO objective)
        {
            if (objective?.requiredItem == null) return false;
            Inventory inventory = FindPlayerInventory(objective.requiredItem.TargetInventoryName);
            return inventory != null &&
                   inventory.GetQuantity(objective.requiredItem.ItemID) >= Mathf.Max(1, objective.requiredQuantity);
        }

        /// <summary>
        /// A null or empty expected list accepts any source ID.
        /// </summary>
        private static bool IsExpectedSource(SpecialWeaponQuestObjectiveSO objective, string sourceId)
        {
            return objective.expectedSourceIds == null ||
                   objective.expectedSourceIds.Count == 0 ||
                   ContainsId(objective.expectedSourceIds, sourceId);
        }

        /// <summary>
        /// Without an expected list every recorded source counts. Otherwise only recorded IDs in
        /// the list count, so stale IDs no longer listed drop out of the total.
        /// </summary>
        private static int CountExpectedSources(
            SpecialWeaponQuestObjectiveSO objective,
            List<string> sourceIds)
        {
            if (sourceIds == null) return 0;
            if (objective.expectedSourceIds == null || objective.expectedSourceIds.Count == 0)
                return sourceIds.Count;

            int count = 0;
            for (int i = 0; i < sourceIds.Count; i++)
            {
                if (ContainsId(objective.expectedSourceIds, sourceIds[i])) count++;
            }

            return count;
        }

        /// <summary>
        /// False for a null list or a blank target. Otherwise the comparison is ordinal and ignores
        /// case.
        /// </summary>
        private static bool ContainsId(List<string> values, string target)
        {
            if (values == null || string.IsNullOrWhiteSpace(target)) return false;
            for (int i = 0; i < values.Count; i++)
            {
                if (string.Equals(values[i], target, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first objective in list order whose ID matches without case, or null.
        /// </summary>
        private static SpecialWeaponQuestObjectiveSO FindObjective(
            SpecialWeaponQuestSettingsSO settings,
            string objectiveId)
        {
            if (settings?.objectives == null) return null;
            for (int i = 0; i < settings.objectives.Count; i++)
            {
                SpecialWeaponQuestObjectiveSO objective = settings.objectives[i];
                if (objective != null &&
                    string.Equals(objective.objectiveId, objectiveId, StringComparison.OrdinalIgnoreCase))
                {
                    return objective;
                }
            }

            return null;
        }

        private static bool IsObjectiveInQuest(
            SpecialWeaponQuestSettingsSO settings,
            SpecialWeaponQuestObjectiveSO objective)
        {
            // The reference check rejects a different asset that only shares an ID with one of
            // this quest's objectives.
            return objective != null && FindObjective(settings, objective.objectiveId) == objective;
        }

        private static bool IsValid(SpecialWeaponQuestSettingsSO settings)
        {
            return settings != null && !string.IsNullOrWhiteSpace(settings.questId);
        }

        /// <summary>
        /// A negative revision restarts from 0 before the increment, so -3 becomes 1 and 4 becomes
        /// 5.
        /// </summary>
        private static void Touch(SpecialWeaponQuestProgressSave progress)
        {
            progress.milestoneRevision = Mathf.Max(0, progress.milestoneRevision) + 1;
        }

        /// <summary>
        /// Saves the whole collection before notifying, so listeners that reload see the new state.
        /// </summary>
        private static void Commit(
            SpecialWeaponQuestSettingsSO settings,
            SpecialWeaponQuestCollectionSave collection)
        {
            SpecialWeaponQuestMilestoneSaver.Commit(collection, true);
            ProgressChanged?.Invoke(settings.questId);
        }
    }
}
