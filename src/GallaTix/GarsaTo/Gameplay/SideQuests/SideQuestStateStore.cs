/*
 * Reads and writes all side quest progress as one JSON entry under SaveKey in the game save. Load
 * never returns null. An empty entry yields fresh data, and null lists or records inside parsed
 * data are replaced with new ones, so callers can use save.level1 directly.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public static class SideQuestStateStore
    {
        public const string SaveKey = "sideQuestProgress";

        public static SideQuestsSaveData Load()
        {
            string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(SaveKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new SideQuestsSaveData();
            }

            SideQuestsSaveData data;
            try
            {
                data = JsonUtility.FromJson<SideQuestsSaveData>(json) ?? new SideQuestsSaveData();
            }
            catch (Exception exception)
            {
                Debug.LogError($"[SideQuests] Cannot read quest progress: {exception.Message}");
                // Rethrows after logging, so an unreadable save is not silently replaced by empty
                // progress that a later Save would write over it.
                throw;
            }
            data.quests ??= new List<SideQuestSaveEntry>();
            data.level1 ??= new Level1SideQuestState();
            data.repairWorkshop ??= new RepairWorkshopSave();
            return data;
        }

        public static void Save(SideQuestsSaveData data)
        {
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(SaveKey, JsonUtility.ToJson(data));
        }

        public static void ResetForNewGame()
        {
            // After removal, the next Load finds an empty entry and returns fresh progress.
            MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(SaveKey);
        }
    }
}
