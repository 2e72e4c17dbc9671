/*
 * Lists the trade goods with their origin market, category and abundance, together with the demand
 * capacity and recovery time for each abundance level. TryGetDefinition finds a good by inventory
 * item ID, and GetSettings returns the configured entry for an abundance level or builds a default
 * one. RegionalMarketPriceService uses both to size the urgent and remaining demand bands.
 * OnValidate keeps capacities at 1 or more and recovery between 2 and 4 days.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [Serializable]
    public class TradeGoodDefinition
    {
        public InventoryItem item;
        [Tooltip("Regional market where this good is normally produced. Goods never receive an import premium in their origin market.")]
        public string originMarketId;
        public RegionalTradeCategory category;
        public TradeGoodAbundance abundance;
    }

    [Serializable]
    public class TradeAbundanceSettings
    {
        public TradeGoodAbundance abundance;
        /// <summary>
        /// Urgent and remaining capacities are the separate quantity pools read for each band.
        /// </summary>
        [Min(1)] public int urgentDemandCapacity = 4;
        [Min(1)] public int remainingDemandCapacity = 6;
        [Range(2, 4)] public int recoveryDays = 2;
    }

    [CreateAssetMenu(menuName = "Cash RPG/Trading/Trade Goods Catalog", fileName = "TradeGoodsCatalog")]
    public class TradeGoodsCatalogSO : ScriptableObject
    {
        [SerializeField] private List<TradeGoodDefinition> goods = new List<TradeGoodDefinition>();
        [SerializeField] private List<TradeAbundanceSettings> abundanceSettings = new List<TradeAbundanceSettings>();

        public IReadOnlyList<TradeGoodDefinition> Goods => goods;
        public IReadOnlyList<TradeAbundanceSettings> AbundanceSettings => abundanceSettings;

        /// <summary>
        /// Blank IDs return false right away, and entries with no item are skipped. The ID match
        /// ignores case, and the first matching entry wins.
        /// </summary>
        public bool TryGetDefinition(string itemId, out TradeGoodDefinition definition)
        {
            definition = null;

            if (string.IsNullOrWhiteSpace(itemId) || goods == null)
            {
                return false;
            }

            for (int i = 0; i < goods.Count; i++)
            {
                TradeGoodDefinition candidate = goods[i];

                if (candidate?.item != null && string.Equals(candidate.item.ItemID, itemId, StringComparison.OrdinalIgnoreCase))
                {
                    definition = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first configured entry for the abundance level is returned, the same shared instance
        /// each time.
        /// </summary>
        public TradeAbundanceSettings GetSettings(TradeGoodAbundance abundance)
        {
            if (abundanceSettings != null)
            {
                for (int i = 0; i < abundanceSettings.Count; i++)
                {
                    TradeAbundanceSettings candidate = abundanceSettings[i];

                    if (candidate != null && candidate.abundance == abundance)
                    {
                        return candidate;
                    }
                }
            }

            // With no configured entry, a new object is built on every call, so changes made to it
            // are not kept.
            return CreateFallbackSettings(abundance);
        }

        /// <summary>
        /// Uncommon gives 3 urgent, 4 remaining and 3 days, and Rare gives 1, 2 and 4. Every other
        /// level gets 4, 6 and 2, which match the field defaults.
        /// </summary>
        private static TradeAbundanceSettings CreateFallbackSettings(TradeGoodAbundance abundance)
        {
            return abundance switch
            {
                TradeGoodAbundance.Uncommon => new TradeAbundanceSettings { abundance = abundance, urgentDemandCapacity = 3, remainingDemandCapacity = 4, recoveryDays = 3 },
                TradeGoodAbundance.Rare => new TradeAbundanceSettings { abundance = abundance, urgentDemandCapacity = 1, remainingDemandCapacity = 2, recoveryDays = 4 },
                _ => new TradeAbundanceSettings { abundance = abundance, urgentDemandCapacity = 4, remainingDemandCapacity = 6, recoveryDays = 2 }
            };
        }

        private void OnValidate()
        {
            if (abundanceSettings == null)
            {
                return;
            }

            for (int i = 0; i < abundanceSettings.Count; i++)
            {
                TradeAbundanceSettings settings = abundanceSettings[i];

                if (settings != null)
                {
                    settings.urgentDemandCapacity = Mathf.Max(1, settings.urgentDemandCapacity);
                    settings.remainingDemandCapacity = Mathf.Max(1, settings.remainingDemandCapacity);
                    // The clamp repeats the Range(2, 4) attribute, so values set from script or in
                    // an old asset are also pulled into range.
                    settings.recoveryDays = Mathf.Clamp(settings.recoveryDays, 2, 4);
                }
            }
        }
    }
}
