using System;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Converts wallet values without allowing float rounding or casts to overflow. A zero
    /// result is a valid skipped payment, while impossible or truncated amounts return false
    /// so callers can stop without observable side effects.
    /// </summary>
    public static class MoneyAmountUtility
    {
        public static int Clamp(double amount)
        {
            // NaN and any non-positive value map to 0, and anything at or above int.MaxValue
            // saturates; fractions are truncated, so 2.9 becomes 2.
            if (double.IsNaN(amount) || amount <= 0)
            {
                return 0;
            }

            return amount >= int.MaxValue ? int.MaxValue : (int)amount;
        }

        public static bool IsValidRate(float rate)
        {
            // Infinity is rejected explicitly because rate > 0 alone lets positive infinity
            // through.
            return rate > 0f && !float.IsNaN(rate) && !float.IsInfinity(rate);
        }

        public static bool TryConvert(int commonAmount, float rate, bool roundUp, out int orcAmount)
        {
            orcAmount = 0;
            if (commonAmount <= 0 || !IsValidRate(rate))
            {
                return false;
            }

            // The rate goes through decimal so a float such as 0.015f counts as 0.015: 1000 at rate
            // 0.015 gives 15 when rounding down and 15 when rounding up.
            double converted = commonAmount * (double)(decimal)rate;
            double rounded = roundUp ? Math.Ceiling(converted) : Math.Floor(converted);
            // A result that rounds down to 0 is reported as a failed conversion, not as a zero
            // payment.
            if (rounded < 1.0 || rounded > int.MaxValue)
            {
                return false;
            }

            orcAmount = (int)rounded;
            return true;
        }

        /// <summary>
        /// Finds the largest deposit whose rounded payment still fits both limits. For the
        /// monotonic floor/ceiling conversions a binary search gives the same "amount that fits"
        /// result as testing every amount one by one.
        /// </summary>
        public static int GetMaximumCommonAmount(
            int commonLimit,
            int orcLimit,
            float rate,
            bool roundUp)
        {
            if (commonLimit <= 0 || orcLimit <= 0 || !IsValidRate(rate))
            {
                return 0;
            }

            int low = 0;
            int high = commonLimit;
            while (low < high)
            {
                // Rounds the midpoint up so low always advances when it matches; rounding down
                // would loop forever when high = low + 1. The long keeps high - low + 1 from
                // overflowing.
                int candidate = low + (int)(((long)high - low + 1) / 2);
                double converted = candidate * (double)(decimal)rate;
                double rounded = roundUp
                    ? Math.Ceiling(converted)
                    : Math.Floor(converted);
                if (rounded <= orcLimit)
                {
                    low = candidate;
                }
                else
                {
                    high = candidate - 1;
                }
            }

            // low can end at 0, or at an amount that converts to 0 Orc, which TryConvert rejects;
            // both cases return 0.
            return TryConvert(low, rate, roundUp, out _) ? low : 0;
        }

        public static int Interpolate(int start, int end, float progress)
        {
            // Progress is clamped to 0..1. Example: start 10, end 20, progress 0.25 gives 12.5,
            // and Math.Round's round-half-to-even turns it into 12.
            double boundedProgress = Math.Max(0.0, Math.Min(1.0, progress));
            return Clamp(Math.Round(start + (end - (double)start) * boundedProgress));
        }
    }
}
