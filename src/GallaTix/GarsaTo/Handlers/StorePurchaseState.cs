/*
 * Keeps a running count of items bought per store, held as one JSON blob under a single save key.
 * Reads use the live save entry and fall back to the matching value in the currently loaded save
 * data; missing or unparsable JSON counts as no purchases. RecordPurchase loads the whole state,
 * updates or appends a record, writes the JSON back and then saves the loaded data to local prefs.
 * Store and item ids are matched ignoring case.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Entities;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    [Serializable]
    public class StorePurchaseRecord
    {
        public string storeId;
        public string itemId;
        public int purchasedQuantity;
    }

    [Serializable]
    public class StorePurchaseState
    {
        public List<StorePurchaseRecord> records = new List<StorePurchaseRecord>();
    }

    public static class StorePurchaseStateStore
    {
        /// <summary>
        /// The same key names both the save entry and the entry looked up in the loaded data
        /// mirror.
        /// </summary>
        private const string GameSaveKey = "StorePurchaseState";

        /// <summary>
        /// Returns 0 for blank ids or an unknown pair, and reports a stored negative count as 0.
        /// </summary>
        public static int GetPurchasedQuantity(string storeId, string itemId)
        {
            if (!HasValidKey(storeId, itemId))
                return 0;

            // The state is loaded and parsed again on every call; nothing is cached.
            StorePurchaseRecord record = FindRecord(Load(), storeId, itemId);
            return record == null ? 0 : Mathf.Max(0, record.purchasedQuantity);
        }

        public static void RecordPurchase(string storeId, string itemId, int quantity)
        {
            // Zero or negative quantities are ignored, so a count only grows.
            if (!HasValidKey(storeId, itemId) || quantity <= 0)
                return;

            StorePurchaseState state = Load();
            StorePurchaseRecord record = FindRecord(state, storeId, itemId);
            if (record == null)
            {
                record = new StorePurchaseRecord
                {
                    storeId = storeId.Trim(),
                    itemId = itemId.Trim()
                };
                state.records.Add(record);
            }

            // A stored -2 counts as 0, so buying 3 gives 3; a stored 5 plus 2 gives 7.
            record.purchasedQuantity = Mathf.Max(0, record.purchasedQuantity) + quantity;
            // The entry is written before saving so the saved data includes this purchase.
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(state));
            GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs(null, true);
        }

        private static StorePurchaseState Load()
        {
            string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
            // An empty or whitespace-only entry counts as absent and triggers the fallback.
            if (string.IsNullOrWhiteSpace(json))
                json = ReadFromLoadedDataMirror();

            if (string.IsNullOrWhiteSpace(json))
                return new StorePurchaseState();

            try
            {
                // The null checks mean callers always get an object with a non-null records list.
                StorePurchaseState state = JsonUtility.FromJson<StorePurchaseState>(json) ?? new StorePurchaseState();
                if (state.records == null)
                    state.records = new List<StorePurchaseRecord>();
                return state;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[StorePurchaseStateStore] Failed to parse store purchase state: " + e.GetType().Name + " - " + e.Message);
                // Malformed JSON is logged and treated as empty, so the next RecordPurchase
                // overwrites it with a fresh state holding only the new record.
                return new StorePurchaseState();
            }
        }

        /// <summary>
        /// Linear scan where the first matching record wins; null entries are skipped.
        /// </summary>
        private static StorePurchaseRecord FindRecord(StorePurchaseState state, string storeId, string itemId)
        {
            if (state?.records == null)
                return null;

            for (int i = 0; i < state.records.Count; i++)
            {
                StorePurchaseRecord record = state.records[i];
                if (record != null
                    && string.Equals(record.storeId, storeId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(record.itemId, itemId, StringComparison.OrdinalIgnoreCase))
                {
                    return record;
                }
            }
            return null;
        }

        private static string ReadFromLoadedDataMirror()
        {
            GameDataSaver gameSave = GameDataSaveLoaderController.currentLoadedData?.game_save;
            if (gameSave?.keys == null || gameSave.jsonValues == null)
                return null;

            // keys and jsonValues are parallel lists; the index is also checked against jsonValues
            // in case their lengths differ.
            int index = gameSave.keys.IndexOf(GameSaveKey);
            return index >= 0 && index < gameSave.jsonValues.Count ? gameSave.jsonValues[index] : null;
        }

        private static bool HasValidKey(string storeId, string itemId)
        {
            // Null, empty or whitespace-only ids all count as missing.
            return !string.IsNullOrWhiteSpace(storeId) && !string.IsNullOrWhiteSpace(itemId);
        }
    }
}
