/*
 * Tracks premium sales as lots keyed by market, item and demand band, and each lot uses up part of
 * that key's capacity until its recovery day. Available quantity is the capacity minus the
 * quantity of every matching lot whose recovery day is still ahead, with ids matched
 * case-insensitively. RecordSale refuses a sale larger than what is available; otherwise it stores
 * a lot that recovers two to four days later and saves. AdvanceDay moves the day forward and drops
 * recovered lots. Load reads the save entry and falls back to the loaded save data when that entry
 * is blank.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Serializable sale lot used by the regional demand recovery system.
    /// </summary>
    [Serializable]
    public class RegionalDemandSaleLot
    {
        /// <summary>
        /// Stored trimmed and compared ignoring case.
        /// </summary>
        public string marketId;
        public string itemId;
        /// <summary>
        /// Lots in different bands never count against each other.
        /// </summary>
        public RegionalDemandBand band;
        public int quantity;
        /// <summary>
        /// The lot counts against capacity only while this is greater than the current market day.
        /// </summary>
        public int recoveryDay;
    }

    /// <summary>
    /// Persistent market demand state containing sold premium quantities by market/item.
    /// </summary>
    [Serializable]
    public class RegionalMarketDemandState
    {
        public int marketDay;
        public List<RegionalDemandSaleLot> activeSaleLots = new List<RegionalDemandSaleLot>();
    }

    /// <summary>
    /// Persists premium demand independently from radar progress.
    /// Uses MMSaveLoadManagerMethodJson.GetGameSaveEntry/SetGameSaveEntry.
    /// </summary>
    public static class RegionalMarketDemandStateStore
    {
        private const string GameSaveKey = "RegionalMarketDemandState";

        /// <summary>
        /// Reloads the state on every access.
        /// </summary>
        public static int CurrentDay => Mathf.Max(0, Load().marketDay);

        /// <summary>
        /// Example: capacity 10 with recovering lots of 3 and 4 leaves 3; capacity 5 with a lot of
        /// 6 gives 0, never a negative number.
        /// </summary>
        public static int GetAvailableQuantity(string marketId, string itemId, RegionalDemandBand band, int capacity)
        {
            if (!HasValidKey(marketId, itemId) || band == RegionalDemandBand.None || capacity <= 0)
            {
                return 0;
            }

            var state = Load();
            var recovering = 0;
            foreach (var lot in state.activeSaleLots)
            {
                if (lot != null && lot.recoveryDay > state.marketDay && lot.band == band
                    && string.Equals(lot.marketId, marketId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(lot.itemId, itemId, StringComparison.OrdinalIgnoreCase))
                {
                    recovering += Mathf.Max(0, lot.quantity);
                }
            }

            return Mathf.Max(0, capacity - recovering);
        }

        public static bool RecordSale(string marketId, string itemId, RegionalDemandBand band,
            int quantity, int capacity, int recoveryDays)
        {
            if (!HasValidKey(marketId, itemId) || band == RegionalDemandBand.None || quantity <= 0 || capacity <= 0)
            {
                return false;
            }

            var state = Load();
            // Checks against the same loaded state that the new lot is added to.
            var available = GetAvailableQuantityFromState(state, marketId, itemId, band, capacity);
            if (quantity > available)
            {
                return false;
            }

            state.activeSaleLots.Add(new RegionalDemandSaleLot
            {
                marketId = marketId.Trim(),
                itemId = itemId.Trim(),
                band = band,
                quantity = quantity,
                recoveryDay = state.marketDay + Mathf.Clamp(recoveryDays, 2, 4)
            });
            Save(state);
            return true;
        }

        public static void AdvanceDay()
        {
            var state = Load();
            state.marketDay = Mathf.Max(0, state.marketDay) + 1;
            // Runs after the increment, so lots whose recovery day equals the new day are removed.
            PruneRecoveredLots(state);
            Save(state);
        }

        private static int GetAvailableQuantityFromState(RegionalMarketDemandState state,
            string marketId, string itemId, RegionalDemandBand band, int capacity)
        {
            var recovering = 0;
            for (var i = 0; i < state.activeSaleLots.Count; i++)
            {
                var lot = state.activeSaleLots[i];
                if (lot != null && lot.recoveryDay > state.marketDay && lot.band == band
                    && string.Equals(lot.marketId, marketId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(lot.itemId, itemId, StringComparison.OrdinalIgnoreCase))
                {
                    recovering += Mathf.Max(0, lot.quantity);
                }
            }

            return Mathf.Max(0, capacity - recovering);
        }

        private static void PruneRecoveredLots(RegionalMarketDemandState state)
        {
            if (state?.activeSaleLots == null)
            {
                return;
            }

            // Also removes null lots and lots with no positive quantity.
            state.activeSaleLots.RemoveAll(lot =>
                lot == null || lot.quantity <= 0 || lot.recoveryDay <= state.marketDay);
        }

        private static RegionalMarketDemandState Load()
        {
            var json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                // Used only when the save entry is blank.
                json = ReadFromLoadedDataMirror();
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new RegionalMarketDemandState();
            }

            try
            {
                var state = JsonUtility.FromJson<RegionalMarketDemandState>(json) ?? new RegionalMarketDemandState();
                state.activeSaleLots ??= new List<RegionalDemandSaleLot>();
                return state;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[RegionalMarketDemandStateStore] Failed to parse demand state: {exception.GetType().Name} - {exception.Message}");
                return new RegionalMarketDemandState();
            }
        }

        private static void Save(RegionalMarketDemandState state)
        {
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(state));
            GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs();
        }

        /// <summary>
        /// Looks up the key in the loaded save data's parallel keys and jsonValues lists and
        /// returns the value at the same position.
        /// </summary>
        private static string ReadFromLoadedDataMirror()
        {
            var saveData = GameDataSaveLoaderController.currentLoadedData?.game_save;
            if (saveData?.keys == null || saveData.jsonValues == null)
            {
                return null;
            }

            var index = saveData.keys.IndexOf(GameSaveKey);
            // Returns null when the key is absent or the value list is too short for that
            // position.
            return index >= 0 && index < saveData.jsonValues.Count ? saveData.jsonValues[index] : null;
        }

        private static bool HasValidKey(string marketId, string itemId)
        {
            return !string.IsNullOrWhiteSpace(marketId) && !string.IsNullOrWhiteSpace(itemId);
        }
    }
}
