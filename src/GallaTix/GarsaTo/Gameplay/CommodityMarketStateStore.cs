/*
 * Keeps one price index per trade category in a save entry and moves every index once per in-game
 * day. Each public call reloads the state through Load, which gives a new playthrough a random
 * seed and saves it at once. AdvanceDay first stores each index as the previous one. It then pulls
 * the index toward 1 by the category's reversion rate, adds a shock drawn from a generator seeded
 * by the playthrough seed, the day and the category, clamps the result to the category's bounds
 * and saves. GetSpotUnitPrice scales an item's store price by the index of the item's catalog
 * category.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [Serializable]
    public class CommodityCategoryPriceState
    {
        /// <summary>
        /// Lookup key; GetOrCreate returns the first non-null entry with this category.
        /// </summary>
        public RegionalTradeCategory category;
        /// <summary>
        /// Price multiplier where 1 is neutral; GetOrCreate resets a stored value of zero or less
        /// to 1.
        /// </summary>
        public float index = 1f;
        /// <summary>
        /// Index before the last AdvanceDay; a value of zero or less is read as the current index.
        /// </summary>
        public float previousIndex = 1f;
    }

    [Serializable]
    public class CommodityMarketState
    {
        /// <summary>
        /// Number of days advanced so far; negative stored values count as 0.
        /// </summary>
        public int marketDay;
        /// <summary>
        /// Zero means no seed yet, and Load then replaces it with a positive random value.
        /// </summary>
        public int playthroughSeed;
        public List<CommodityCategoryPriceState> categories = new List<CommodityCategoryPriceState>();
    }

    public static class CommodityMarketStateStore
    {
        private const string GameSaveKey = "CommodityMarketStateV1";

        /// <summary>
        /// Reads the save entry on every access, so the value is never cached.
        /// </summary>
        public static int CurrentDay => Mathf.Max(0, Load().marketDay);

        public static float GetIndex(RegionalTradeCategory category)
        {
            return GetOrCreate(Load(), category).index;
        }

        public static float GetPreviousIndex(RegionalTradeCategory category)
        {
            return GetOrCreate(Load(), category).previousIndex;
        }

        /// <summary>
        /// Items missing from the catalog keep their plain store price. Catalog items get at least
        /// 1: a base price of 10 with index 1.23 gives round(12.3) = 12, and a base of 0 gives 1.
        /// </summary>
        public static int GetSpotUnitPrice(InventoryItem item, TradeGoodsCatalogSO catalog)
        {
            var basePrice = item ? Mathf.Max(0, item.PrizeInStore) : 0;
            if (item == null || catalog == null || !catalog.TryGetDefinition(item.ItemID, out var definition))
            {
                return basePrice;
            }

            return Mathf.Max(1, Mathf.RoundToInt(basePrice * GetIndex(definition.category)));
        }

        public static void AdvanceDay()
        {
            var state = Load();
            state.marketDay = Mathf.Max(0, state.marketDay) + 1;
            foreach (RegionalTradeCategory category in Enum.GetValues(typeof(RegionalTradeCategory)))
            {
                var entry = GetOrCreate(state, category);
                entry.previousIndex = entry.index;
                GetTuning(category,
                    out var volatility,
                    out var minimum,
                    out var maximum,
                    out var reversion);
                // Same seed, day and category always give the same roll, so reloading a save
                // reproduces the same price path.
                var deterministicRoll =
                    (float)new System.Random(state.playthroughSeed
                    ^ (state.marketDay * 73856093)
                    ^ (((int)category + 1) * 19349663)).NextDouble();
                // Maps the roll from [0,1) to [-volatility, volatility), so 0.75 with volatility
                // 0.08 gives +0.04.
                var shock = ((deterministicRoll * 2f) - 1f) * volatility;
                // Example for FreshFoodAndSeeds: index 1.3 plus (1 - 1.3) × 0.16 = -0.048, plus a
                // shock of 0.04, gives 1.292, which lies inside 0.70–1.45.
                entry.index = Mathf.Clamp(
                    entry.index + ((1f - entry.index) * reversion) + shock,
                    minimum,
                    maximum);
            }

            Save(state);
        }

        /// <summary>
        /// Any category not listed falls to the default case, which has the widest range and the
        /// strongest shock.
        /// </summary>
        private static void GetTuning(RegionalTradeCategory category,
            out float volatility, out float minimum, out float maximum, out float reversion)
        {
            switch (category)
            {
                case RegionalTradeCategory.FreshFoodAndSeeds:
                    volatility = 0.08f; minimum = 0.70f; maximum = 1.45f; reversion = 0.16f; break;
                case RegionalTradeCategory.DryMaterials:
                    volatility = 0.06f; minimum = 0.75f; maximum = 1.35f; reversion = 0.18f; break;
                case RegionalTradeCategory.MarineResources:
                case RegionalTradeCategory.WaterAndCooling:
                    volatility = 0.10f; minimum = 0.65f; maximum = 1.55f; reversion = 0.14f; break;
                default:
                    volatility = 0.15f; minimum = 0.55f; maximum = 1.80f; reversion = 0.11f; break;
            }
        }

        /// <summary>
        /// Changes the given state in place. GetIndex and GetPreviousIndex never save, so an entry
        /// they create lasts only for that call.
        /// </summary>
        private static CommodityCategoryPriceState GetOrCreate(CommodityMarketState state,
            RegionalTradeCategory category)
        {
            state.categories ??= new List<CommodityCategoryPriceState>();
            var entry = state.categories.Find(candidate => candidate != null && candidate.category == category);
            if (entry != null)
            {
                entry.index = entry.index <= 0f ? 1f : entry.index;
                entry.previousIndex = entry.previousIndex <= 0f ? entry.index : entry.previousIndex;
                return entry;
            }

            entry = new CommodityCategoryPriceState { category = category };
            state.categories.Add(entry);
            return entry;
        }

        private static CommodityMarketState Load()
        {
            var json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
            CommodityMarketState state;
            // A blank entry, an unparsable entry or a null result each fall back to a fresh state;
            // a parse exception is logged, not rethrown.
            try { state = string.IsNullOrWhiteSpace(json) ? new CommodityMarketState() :
                JsonUtility.FromJson<CommodityMarketState>(json) ?? new CommodityMarketState(); }
            catch (Exception exception)
            {
                Debug.LogWarning($"[CommodityMarketStateStore] Invalid state: {exception.Message}");
                state = new CommodityMarketState();
            }

            state.categories ??= new List<CommodityCategoryPriceState>();
            if (state.playthroughSeed == 0)
            {
                // Takes the first four bytes of a new Guid as an int, clears the sign bit and
                // raises 0 to 1, so the seed is always positive. It is saved at once so later
                // loads reuse it.
                state.playthroughSeed = Mathf.Max(1,
                    BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & int.MaxValue);
                Save(state);
            }

            return state;
        }

        private static void Save(CommodityMarketState state)
        {
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(state));
            // After updating its own entry, pushes the whole loaded save data to local prefs.
            GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs();
        }
    }
}
