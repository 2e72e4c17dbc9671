/*
 * Decides whether a market pays an import premium for an item and records sales made at that
 * premium. TryGetPremiumOffer checks the inputs, looks the item up in the market's catalog and
 * demand rules, then asks RegionalMarketDemandStateStore how much demand is left. It tries the
 * urgent band first and the remaining band second. The returned offer holds the band, multiplier,
 * quantity, capacity and recovery days. ApplyPremiumToBasePrice turns the multiplier into a price,
 * and RecordPremiumSale hands the same band, capacity and recovery days back to the store, so an
 * offer must be fetched before a sale can be recorded.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public static class RegionalMarketPriceService
    {
        public static bool TryGetPremiumOffer(RegionalMarketProfileSO marketProfile, InventoryItem item, out RegionalPremiumOffer offer)
        {
            offer = default;

            if (marketProfile == null || item == null)
            {
                return false;
            }

            // Items priced at zero or below never earn a premium, because multiplying them would
            // still give zero.
            if (item.PrizeInStore <= 0 || marketProfile.TradeGoodsCatalog == null)
            {
                return false;
            }

            // A good sold in its own origin market gets no premium; the ID comparison ignores
            // case, so "North" and "north" count as the same market.
            if (!marketProfile.TradeGoodsCatalog.TryGetDefinition(item.ItemID, out TradeGoodDefinition definition)
                || definition == null
                || string.Equals(definition.originMarketId, marketProfile.MarketId, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!marketProfile.TryGetDemandRule(definition.category, out RegionalDemandRule rule))
            {
                return false;
            }

            TradeAbundanceSettings settings = marketProfile.TradeGoodsCatalog.GetSettings(definition.abundance);
            int urgentQuantity = RegionalMarketDemandStateStore.GetAvailableQuantity(
                marketProfile.MarketId,
                item.ItemID,
                RegionalDemandBand.Urgent,
                settings.urgentDemandCapacity);

            // Urgent demand takes priority: the remaining band is only queried once the urgent
            // band is used up.
            if (urgentQuantity > 0)
            {
                offer = new RegionalPremiumOffer(
                    RegionalDemandBand.Urgent,
                    Mathf.Max(1.01f, rule.urgentDemandMultiplier),
                    urgentQuantity,
                    settings.urgentDemandCapacity,
                    settings.recoveryDays);

                return true;
            }

            int remainingQuantity = RegionalMarketDemandStateStore.GetAvailableQuantity(
                marketProfile.MarketId,
                item.ItemID,
                RegionalDemandBand.Remaining,
                settings.remainingDemandCapacity);

            if (remainingQuantity <= 0)
            {
                return false;
            }

            offer = new RegionalPremiumOffer(
                RegionalDemandBand.Remaining,
                Mathf.Max(1.01f, rule.remainingDemandMultiplier),
                remainingQuantity,
                settings.remainingDemandCapacity,
                settings.recoveryDays);

            return true;
        }

        /// <summary>
        /// A negative base is treated as 0, and multipliers of 1 or less return the base unchanged.
        /// Example: base 10 at 1.5 gives RoundToInt(15) = 15, while base 1 at 1.01 rounds to 1, and
        /// the outer Max keeps that result from falling below the base.
        /// </summary>
        public static int ApplyPremiumToBasePrice(int basePrice, float multiplier)
        {
            int safeBasePrice = Mathf.Max(0, basePrice);

            if (safeBasePrice <= 0 || multiplier <= 1f)
            {
                return safeBasePrice;
            }

            return Mathf.Max(safeBasePrice, Mathf.RoundToInt(safeBasePrice * multiplier));
        }

        public static bool RecordPremiumSale(RegionalMarketProfileSO marketProfile, InventoryItem item, RegionalPremiumOffer offer, int quantity)
        {
            // The checks short-circuit in order, so the store is only called when the profile and
            // item exist and the offer reports itself as premium.
            return marketProfile != null
                && item != null
                && offer.IsPremium
                && RegionalMarketDemandStateStore.RecordSale(
                    marketProfile.MarketId,
                    item.ItemID,
                    offer.Band,
                    quantity,
                    offer.Capacity,
                    offer.RecoveryDays);
        }
    }
}
