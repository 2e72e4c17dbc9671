/*
 * A market asset holding an ID, a display name, a trade goods catalog, per-category demand
 * multipliers and the trigger names that show its premiums. RegionalMarketPriceService reads the
 * ID, the catalog and the matching demand rule. OnValidate keeps each rule's multipliers ordered,
 * with urgent at least remaining and remaining at least 1.01.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [Serializable]
    public class RegionalDemandRule
    {
        public RegionalTradeCategory category;
        /// <summary>
        /// The Min attributes only limit values entered in the Inspector; OnValidate also enforces
        /// the order between the two fields.
        /// </summary>
        [Min(1.01f)] public float urgentDemandMultiplier = 2f;
        [Min(1.01f)] public float remainingDemandMultiplier = 1.5f;
    }

    [CreateAssetMenu(menuName = "Cash RPG/Trading/Regional Market Profile", fileName = "RegionalMarketProfile")]
    public class RegionalMarketProfileSO : ScriptableObject
    {
        [SerializeField] private string marketId;
        [SerializeField] private string displayName = "Mercado regional";
        [SerializeField] private TradeGoodsCatalogSO tradeGoodsCatalog;
        [SerializeField] private List<RegionalDemandRule> demandRules = new List<RegionalDemandRule>();
        [Tooltip("Exact trigger names, or ancestor/trigger hierarchy paths, that should automatically display this market's premiums.")]
        [SerializeField] private List<string> proximityObjectNames = new List<string>();

        /// <summary>
        /// A blank ID falls back to the asset's own name, and a set ID is trimmed, so " coast " and
        /// "coast" match.
        /// </summary>
        public string MarketId => string.IsNullOrWhiteSpace(marketId) ? name : marketId.Trim();
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? "Mercado regional" : displayName.Trim();
        public TradeGoodsCatalogSO TradeGoodsCatalog => tradeGoodsCatalog;
        public IReadOnlyList<RegionalDemandRule> DemandRules => demandRules;
        public IReadOnlyList<string> ProximityObjectNames => proximityObjectNames;

        /// <summary>
        /// A linear scan that returns the first non-null rule for the category; any later rule for
        /// the same category is never used.
        /// </summary>
        public bool TryGetDemandRule(RegionalTradeCategory category, out RegionalDemandRule rule)
        {
            rule = null;

            if (demandRules == null)
            {
                return false;
            }

            for (int i = 0; i < demandRules.Count; i++)
            {
                RegionalDemandRule candidate = demandRules[i];

                if (candidate != null && candidate.category == category)
                {
                    rule = candidate;
                    return true;
                }
            }

            return false;
        }

        private void OnValidate()
        {
            if (demandRules == null)
            {
                return;
            }

            for (int i = 0; i < demandRules.Count; i++)
            {
                RegionalDemandRule rule = demandRules[i];

                if (rule != null)
                {
                    // Remaining is clamped first, so urgent is compared against the corrected
                    // value. Example: remaining 0.5 and urgent 1.2 become 1.01 and 1.2, while
                    // remaining 3 and urgent 2 become 3 and 3.
                    rule.remainingDemandMultiplier = Mathf.Max(1.01f, rule.remainingDemandMultiplier);
                    rule.urgentDemandMultiplier = Mathf.Max(rule.remainingDemandMultiplier, rule.urgentDemandMultiplier);
                }
            }
        }
    }
}
