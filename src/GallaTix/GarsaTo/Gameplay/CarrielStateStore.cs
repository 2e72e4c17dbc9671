/*
 * Keeps the Carriel's account-wide state, an unlocked flag and a selected item id, as one JSON
 * entry in the game save. Each read deserializes that entry again, first from MMSaveLoadManager's
 * in-memory entries and then from the loaded-data mirror, so no copy is cached in memory. Writes
 * store the JSON, push the loaded data to local prefs and raise Changed, which listeners such as
 * the controller use to refresh.
 */
using MoreMountains.Tools;
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [Serializable]
    internal sealed class CarrielSaveData
    {
        /// <summary>
        /// A missing or unreadable entry yields both fields at their defaults: locked and a null
        /// selection.
        /// </summary>
        public bool unlocked;
        public string selectedItemId;
    }

    /// <summary>
    /// Global account-style state: one Koala's Carriel works on every map. No per-scene or
    /// per-slot checkpoint is involved, so an already acquired Carriel stays unlocked.
    /// </summary>
    public static class CarrielStateStore
    {
        private const string GameSaveKey = "CarrielState";

        public static event Action Changed;

        public static bool IsUnlocked => Load().unlocked;
        public static string SelectedItemId => Load().selectedItemId;

        public static void Unlock()
        {
            CarrielSaveData data = Load();
            // Returning early when nothing changes avoids a save and a Changed event. This matters
            // because Changed handlers refresh and may call Unlock again.
            if (data.unlocked)
            {
                return;
            }

            data.unlocked = true;
            Save(data);
        }

        public static void SetSelectedItem(string itemId)
        {
            CarrielSaveData data = Load();
            // Whitespace-only ids become empty and others are trimmed; for example, " Apple " is
            // stored as "Apple". A null stored value compares as empty, so clearing an unset
            // selection is a no-op.
            string normalized = string.IsNullOrWhiteSpace(itemId) ? string.Empty : itemId.Trim();
            if (string.Equals(data.selectedItemId ?? string.Empty, normalized, StringComparison.Ordinal))
            {
                return;
            }

            data.selectedItemId = normalized;
            Save(data);
        }

        /// <summary>
        /// Starts the Carriel state fresh for a new game.
        /// </summary>
        public static void ResetForNewGame()
        {
            // Removed from both the save manager and the mirror, since Load falls back to the
            // mirror and would otherwise bring back the old state.
            MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(GameSaveKey);
            RemoveFromLoadedDataMirror();
            Changed?.Invoke();
        }

        private static CarrielSaveData Load()
        {
            string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                json = ReadFromLoadedDataMirror();
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new CarrielSaveData();
            }

            try
            {
                // JsonUtility may return null or throw on malformed text; both cases fall back to
                // a fresh locked state.
                return JsonUtility.FromJson<CarrielSaveData>(json) ?? new CarrielSaveData();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Carriel] Unable to load saved state: " + exception.Message);
                return new CarrielSaveData();
            }
        }

        private static void Save(CarrielSaveData data)
        {
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(data));
            // Persisted immediately, so an unlock or selection survives without waiting for a
            // checkpoint.
            GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs(null, true);
            Changed?.Invoke();
        }

        // Falls back to the loaded data mirror when MMSaveLoadManager has no in-memory entry.
        private static string ReadFromLoadedDataMirror()
        {
            GameDataSaver game = GameDataSaveLoaderController.currentLoadedData?.game_save;
            if (game?.keys == null || game.jsonValues == null)
            {
                return null;
            }

            int index = game.keys.IndexOf(GameSaveKey);
            // keys and jsonValues are parallel lists, and an index outside jsonValues is treated
            // as missing.
            return index >= 0 && index < game.jsonValues.Count ? game.jsonValues[index] : null;
        }

        private static void RemoveFromLoadedDataMirror()
        {
            GameDataSaver game = GameDataSaveLoaderController.currentLoadedData?.game_save;
            if (game?.keys == null || game.jsonValues == null)
            {
                return;
            }

            int index = game.keys.IndexOf(GameSaveKey);
            if (index < 0)
            {
                return;
            }

            // Removes the key and its value at the same index so the two lists stay aligned.
            game.keys.RemoveAt(index);
            if (index < game.jsonValues.Count)
            {
                game.jsonValues.RemoveAt(index);
            }
        }
    }
}
