/*
 * Immutable result of a premium price check for one good: the demand band, the price multiplier,
 * the quantity still available, the full capacity and the recovery days.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Result returned by <see cref="RegionalMarketPriceService"/> when a
    /// catalog item can be sold at enhanced trade-culture prices.
    /// </summary>
    public readonly struct RegionalPremiumOffer
    {
        public RegionalPremiumOffer(RegionalDemandBand band, float multiplier, int availableQuantity,
            int capacity, int recoveryDays)
        {
            Band = band;
            Multiplier = multiplier;
            AvailableQuantity = availableQuantity;
            Capacity = capacity;
            RecoveryDays = recoveryDays;
        }

        public RegionalDemandBand Band { get; }
        public float Multiplier { get; }
        public int AvailableQuantity { get; }
        public int Capacity { get; }
        public int RecoveryDays { get; }
        /// <summary>
        /// All three conditions must hold: a multiplier of 1.3 with 0 available is not premium, and
        /// neither is any offer at exactly 1.
        /// </summary>
        public bool IsPremium => Band != RegionalDemandBand.None && Multiplier > 1f && AvailableQuantity > 0;
    }
}
