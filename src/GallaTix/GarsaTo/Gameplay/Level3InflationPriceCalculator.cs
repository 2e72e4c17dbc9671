/*
 * Static pricing math: a base price grows linearly with the day, is rounded, and for Orc is
 * divided by a conversion factor, rounded again and scaled. Each result is converted to int
 * through MoneyAmountUtility.Clamp.
 */
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public static class Level3InflationPriceCalculator
    {
        /// <summary>
        /// Worked example: base 100, day 3 and daily multiplier 0.1 give a factor of 1.3, so the
        /// Floor result is 130. For Orc, with an item prize multiplier of 20, 130 / 20 = 6.5, which
        /// Ceil makes 7; a scalization multiplier of 10 then gives 70. Negative days and
        /// multipliers count as 0, and integer multipliers below 1 count as 1.
        /// </summary>
        public static int GetLegacyPrice(int basePrice, int currentDay, MoneyType currency, bool applyInflation, float dailyMultiplier, int orcItemPrizeMultiplier, int itemScalizationMultiplier, InflationRoundingMode priceRoundingMode = InflationRoundingMode.Floor, InflationRoundingMode orcConversionRoundingMode = InflationRoundingMode.Ceil)
        {
            int safeBasePrice = Mathf.Max(0, basePrice);
            // The factor and product are built in decimal, which keeps binary fraction error out
            // of the value before Floor or Ceil; a result just below a whole number would
            // otherwise lose one.
            decimal dayMultiplier = applyInflation ? 1m + (Mathf.Max(0, currentDay) * (decimal)Mathf.Max(0f, dailyMultiplier)) : 1m;
            int inflatedPrice = ApplyRounding((double)(safeBasePrice * dayMultiplier), priceRoundingMode);

            if (currency != MoneyType.Orc)
            {
                return inflatedPrice;
            }

            return GallaTix.GarsaTo.Handlers.MoneyAmountUtility.Clamp((double)ApplyRounding((double)inflatedPrice / Math.Max(1, orcItemPrizeMultiplier), orcConversionRoundingMode) * Math.Max(1, itemScalizationMultiplier));
        }

        public static int ApplyRounding(float value, InflationRoundingMode roundingMode)
        {
            return ApplyRounding((double)value, roundingMode);
        }

        /// <summary>
        /// Any mode other than Round or Ceil floors. Math.Round uses midpoint-to-even, so 2.5 gives
        /// 2 and 3.5 gives 4.
        /// </summary>
        public static int ApplyRounding(double value, InflationRoundingMode roundingMode)
        {
            double rounded;
            switch (roundingMode)
            {
                case InflationRoundingMode.Round:
                    rounded = Math.Round(value);
                    break;
                case InflationRoundingMode.Ceil:
                    rounded = Math.Ceiling(value);
                    break;
                default:
                    rounded = Math.Floor(value);
                    break;
            }

            return GallaTix.GarsaTo.Handlers.MoneyAmountUtility.Clamp(rounded);
        }
    }
}
