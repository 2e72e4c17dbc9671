/*
 * Converts a base price and an in-game day into an inflated price, and optionally into the Orc
 * currency. The day first yields a multiplier from an editable curve, optionally extended in a
 * straight line past its last key, capped and kept non-negative. The price is scaled by that
 * multiplier and rounded. For Orc it is then divided by orcItemPrizeMultiplier, rounded again and
 * scaled by itemScalizationMultiplier. GetExchangeRate expresses the same Orc conversion as a
 * single rate, without the intermediate rounding.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [CreateAssetMenu(fileName = "Level3InflationProfile", menuName = "Cash RPG/Level 3/Inflation Profile")]
    public class InflationProfileSO : ScriptableObject
    {
        [SerializeField]
        private AnimationCurve priceMultiplierCurve = AnimationCurve.Linear(0f, 1f, 4f, 2f);

        [SerializeField]
        private bool continueGrowthAfterLastKey;

        [SerializeField]
        [Min(0f)]
        private float maxMultiplier;

        [Header("Orc Conversion")]
        [SerializeField]
        [Min(1f)]
        private int orcItemPrizeMultiplier = 2;

        [SerializeField]
        [Min(1f)]
        private int itemScalizationMultiplier = 100;

        [SerializeField]
        private InflationRoundingMode priceRoundingMode;

        [SerializeField]
        private InflationRoundingMode orcConversionRoundingMode = InflationRoundingMode.Ceil;

        /// <summary>
        /// Negative base prices are treated as 0. Example with the default curve on day 2: the
        /// multiplier is 1.5, so a base of 10 becomes 15 before rounding. In Orc that is 15 / 2 =
        /// 7.5, rounded by orcConversionRoundingMode, then multiplied by 100.
        /// </summary>
        public int GetPrice(int basePrice, int currentDay, MoneyType currency, bool applyInflation)
        {
            int smallBasePrice = Mathf.Max(0, basePrice);
            float multiplier = GetMultiplier(currentDay, applyInflation);
            int inflatedPrice = Level3InflationPriceCalculator.ApplyRounding(smallBasePrice * (double)multiplier, priceRoundingMode);
            return currency == MoneyType.Orc ? ConvertToOrc(inflatedPrice) : inflatedPrice;
        }

        /// <summary>
        /// Example: the default curve on day 2 gives 1.5 / 2 × 100 = 75. Every other currency
        /// returns 1.
        /// </summary>
        public float GetExchangeRate(int currentDay, MoneyType currency, bool applyInflation)
        {
            if (currency != MoneyType.Orc)
            {
                return 1f;
            }

            float multiplier = GetMultiplier(currentDay, applyInflation);
            return multiplier / Mathf.Max(1, orcItemPrizeMultiplier) * Mathf.Max(1, itemScalizationMultiplier);
        }

        public float GetMultiplier(int currentDay, bool applyInflation)
        {
            return applyInflation ? EvaluateMultiplier(currentDay) : 1f;
        }

        private float EvaluateMultiplier(int currentDay)
        {
            // Negative days are evaluated as day 0.
            float multiplier = priceMultiplierCurve != null ? priceMultiplierCurve.Evaluate(Mathf.Max(0, currentDay)) : 1f;

            // Past the last key, the curve is continued along the key's out tangent instead of by
            // the curve's own evaluation. Example: the default Linear curve's last key is (4, 2)
            // with slope 0.25, so day 6 gives 2 + 2 × 0.25 = 2.5. Infinite, NaN or negative
            // tangents give a flat line.
            if (continueGrowthAfterLastKey && priceMultiplierCurve != null && priceMultiplierCurve.length > 0)
            {
                Keyframe lastKey = priceMultiplierCurve[priceMultiplierCurve.length - 1];
                if (currentDay > lastKey.time)
                {
                    float slope = float.IsInfinity(lastKey.outTangent) || float.IsNaN(lastKey.outTangent)
                        ? 0f
                        : Mathf.Max(0f, lastKey.outTangent);
                    multiplier = lastKey.value + (currentDay - lastKey.time) * slope;
                }
            }

            if (maxMultiplier > 0f)
            {
                multiplier = Mathf.Min(multiplier, maxMultiplier);
            }

            // The cap comes before the floor, so the result is at least 0 even if the curve dips
            // below it.
            return Mathf.Max(0f, multiplier);
        }

        private int ConvertToOrc(int price)
        {
            double orcPrice = Level3InflationPriceCalculator.ApplyRounding(price / (double)Mathf.Max(1, orcItemPrizeMultiplier), orcConversionRoundingMode);
            orcPrice *= Mathf.Max(1, itemScalizationMultiplier);
            // The scaled double goes through MoneyAmountUtility.Clamp to produce the int result.
            return GallaTix.GarsaTo.Handlers.MoneyAmountUtility.Clamp(orcPrice);
        }
    }
}
