/*
 * Save payload holding per-quest entries plus the Level 1 and repair workshop state. A new
 * instance starts at schema version 2 with every part non-null.
 */
using System;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Versioned save payload for side quests.
    /// </summary>
    [Serializable]
    public class SideQuestsSaveData
    {
        public int schemaVersion = 2;
        public List<SideQuestSaveEntry> quests;
        public Level1SideQuestState level1 = new Level1SideQuestState();
        public RepairWorkshopSave repairWorkshop = new RepairWorkshopSave();

        public SideQuestsSaveData()
        {
            quests = new List<SideQuestSaveEntry>();
        }
    }

    [Serializable]
    public class SideQuestSaveEntry
    {
        public string questId;
        /// <summary>
        /// Holds a SideQuestState cast to int, as written by SideQuestManager.Apply.
        /// </summary>
        public int state;
        public int stage;
    }
}
