/*
 * Keeps the set of heard guardian IDs as JSON in two stores: the game save entry and a PlayerPrefs
 * key tied to the current account. Every read rebuilds the set as the union of both, so an ID
 * present in either store counts. MarkHeard writes the merged set back to both stores.
 * ResetForNewGame clears both stores for the current account key only.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    // Save-backed record of which Musgo guardians the player has heard,
    // stored both in the game save entries and in per-account PlayerPrefs.
    public static class MusgoQuestState
    {
        private const string GameSaveKey = "musgoQuest";
        private const string PlayerPrefsPrefix = "GarsaTo.MusgoQuest.";
        /// <summary>
        /// Completion counts distinct IDs, not particular ones, so any 8 different IDs finish the
        /// quest.
        /// </summary>
        public const int TotalMusgos = 8;

        [Serializable]
        private class SaveData
        {
            public List<string> heardMusgoIds = new List<string>();
        }

        /// <summary>
        /// Each access parses both stores again; nothing is cached.
        /// </summary>
        public static int HeardCount => Load().heardMusgoIds.Count;

        public static bool IsComplete => HeardCount >= TotalMusgos;

        public static bool HasHeard(string musgoId)
        {
            return Load().heardMusgoIds.Contains(musgoId);
        }

        // Returns true only the first time a given Musgo is heard, so
        // re-reading one can't double-count.
        public static bool MarkHeard(string musgoId)
        {
            // Blank IDs are never stored, so a node with an empty ID never advances the quest.
            if (string.IsNullOrWhiteSpace(musgoId))
            {
                return false;
            }

            SaveData data = Load();
            if (data.heardMusgoIds.Contains(musgoId))
            {
                return false;
            }

            data.heardMusgoIds.Add(musgoId);
            // The merged set goes to both stores, so after a new mark the two copies match.
            string json = JsonUtility.ToJson(data);
            PlayerPrefs.SetString(GetPlayerPrefsKey(), json);
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, json);
            PlayerPrefs.Save();
            return true;
        }

        public static void ResetForNewGame()
        {
            // Removes only the key for the current account; other accounts' progress stays.
            PlayerPrefs.DeleteKey(GetPlayerPrefsKey());
            PlayerPrefs.Save();
            MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(GameSaveKey);
        }

        // Unions the game save copy with the PlayerPrefs copy.
        private static SaveData Load()
        {
            SaveData data = new SaveData();
            Merge(data, MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey));
            // Game save first, then PlayerPrefs, with order of first appearance kept.
            Merge(data, PlayerPrefs.GetString(GetPlayerPrefsKey(), string.Empty));
            return data;
        }

        private static void Merge(SaveData target, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // A store that fails to parse is logged and skipped, while the other store still
            // counts.
            try
            {
                SaveData parsed = JsonUtility.FromJson<SaveData>(json);
                if (parsed?.heardMusgoIds == null)
                {
                    return;
                }

                foreach (string id in parsed.heardMusgoIds)
                {
                    // Blank and duplicate IDs are dropped, which keeps HeardCount a count of
                    // distinct guardians.
                    if (!string.IsNullOrWhiteSpace(id) && !target.heardMusgoIds.Contains(id))
                    {
                        target.heardMusgoIds.Add(id);
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Unable to load Musgo quest progress: {exception.Message}");
            }
        }

        // Keyed per login account, falling back to the stored user email
        // and then to "LocalUser".
        private static string GetPlayerPrefsKey()
        {
            string userEmail = ManagerLogin.UserEmail;
            if (string.IsNullOrEmpty(userEmail))
            {
                userEmail = PlayerPrefs.GetString("UserEmail", "LocalUser");
            }

            // For example, an email of a@b gives "GarsaTo.MusgoQuest.a@b".
            return PlayerPrefsPrefix + userEmail;
        }
    }
}
