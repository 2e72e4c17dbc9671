/*
 * Turns Orc investment amounts into settlement records that hold the nominal Orc amount, the
 * currency actually credited, and the common-money equivalent. The inflation multiplier and the
 * exchange rate come from Level3InflationController, and each falls back to 1 when it is
 * unavailable. The exchange rate is kept at 1 or above, so the common equivalent is never larger
 * than the Orc amount. Payouts scale the base amount by the inflation pass-through, while sell
 * values stay nominal. EarningCurrencyState decides at settlement time whether Orc or Common is
 * credited.
 */
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;

/// <summary>
/// Canonical ORC/common conversion for investment routes. In devaluation mode
/// the displayed ORC amount is enriched with inflation pass-through, while the
/// credited common-money amount keeps its realistic exchange-rate deduction.
/// </summary>
public static class InvestmentCurrencySettlementCalculator
{
    /// <summary>
    /// Returns true only for a non-null, Orc-denominated investment with the devaluation flag set.
    /// The settle methods do not check this themselves.
    /// </summary>
    public static bool IsCurrencyDevaluationInvestment(InvestData investment)
    {
        return investment != null
            && investment.moneyInventory == MoneyType.Orc
            && investment.applyCurrencyDevaluation;
    }

    public static InvestmentCurrencySettlement SettleOrcPayout(InvestData investment, int baseOrcAmount, int currentDayFallback, int baselineCommonAmount = -1, InflationProfileSO profileOverride = null)
    {
        float inflationMultiplier = GetInflationMultiplier(currentDayFallback, profileOverride);
        float exchangeRate = GetExchangeRate(currentDayFallback, profileOverride);
        // With a null investment the pass-through defaults to 100, and any value is clamped to the
        // range 0..200.
        int passThrough = UnityEngine.Mathf.Clamp(investment != null ? investment.inflationPassThroughPercent : 100, 0, 200);
        // Only the given share of the inflation is passed on. For example, with inflation 1.5 and
        // a pass-through of 50, the multiplier is 1 + 0.5 × 0.5 = 1.25. A pass-through of 200
        // gives 2.0, and 0 gives 1.
        float displayMultiplier = 1f + (inflationMultiplier - 1f) * passThrough / 100f;
        // A negative base is treated as 0. For example, a base of 80 at 1.25 rounds to 100 Orc.
        int nominalOrc = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Max(0, baseOrcAmount) * displayMultiplier));
        // Continuing the example, 100 Orc at a rate of 3 floors to 33 common.
        int commonEquivalent = UnityEngine.Mathf.FloorToInt(nominalOrc / UnityEngine.Mathf.Max(1f, exchangeRate));
        MoneyType creditedCurrency = ShouldCreditOrc() ? MoneyType.Orc : MoneyType.Common;
        int creditedAmount = creditedCurrency == MoneyType.Orc ? nominalOrc : commonEquivalent;
        // The default of -1 means no baseline was given, so the drag is 0. With a baseline of 50
        // and 33 common, the drag is 17, and it never goes below 0.
        int normalCommonEquivalent = baselineCommonAmount >= 0 ? baselineCommonAmount : commonEquivalent;

        return new InvestmentCurrencySettlement {
            nominalAmount = nominalOrc,
            nominalCurrency = MoneyType.Orc,
            creditedAmount = creditedAmount,
            creditedCurrency = creditedCurrency,
            exchangeRate = exchangeRate,
            commonEquivalent = commonEquivalent,
            devaluationDrag = UnityEngine.Mathf.Max(0, normalCommonEquivalent - commonEquivalent),
            inflationMultiplier = inflationMultiplier
        };
    }

    /// <summary>
    /// Unlike a payout, the amount is not scaled by inflation. The multiplier is only recorded, and
    /// the drag is always 0.
    /// </summary>
    public static InvestmentCurrencySettlement SettleOrcSellValue(InvestData investment, int nominalOrcSellValue, int currentDayFallback, InflationProfileSO profileOverride = null)
    {
        float inflationMultiplier = GetInflationMultiplier(currentDayFallback, profileOverride);
        float exchangeRate = GetExchangeRate(currentDayFallback, profileOverride);
        int nominalOrc = UnityEngine.Mathf.Max(0, nominalOrcSellValue);
        int commonEquivalent = UnityEngine.Mathf.FloorToInt(nominalOrc / UnityEngine.Mathf.Max(1f, exchangeRate));
        MoneyType creditedCurrency = ShouldCreditOrc() ? MoneyType.Orc : MoneyType.Common;
        int creditedAmount = creditedCurrency == MoneyType.Orc ? nominalOrc : commonEquivalent;

        return new InvestmentCurrencySettlement {
            nominalAmount = nominalOrc,
            nominalCurrency = MoneyType.Orc,
            creditedAmount = creditedAmount,
            creditedCurrency = creditedCurrency,
            exchangeRate = exchangeRate,
            commonEquivalent = commonEquivalent,
            devaluationDrag = 0,
            inflationMultiplier = inflationMultiplier
        };
    }

    public static int GetCommonEquivalent(int nominalOrcAmount, int currentDayFallback, InflationProfileSO profileOverride = null)
    {
        float exchangeRate = GetExchangeRate(currentDayFallback, profileOverride);
        // A negative amount becomes 0 before the floor division.
        return UnityEngine.Mathf.FloorToInt(UnityEngine.Mathf.Max(0, nominalOrcAmount) / UnityEngine.Mathf.Max(1f, exchangeRate));
    }

    /// <summary>
    /// Converts ORC using an explicit issuance-profile day instead of
    /// falling back to the global business date.
    /// </summary>
    public static int GetCommonEquivalentAtProfileDay(int nominalOrcAmount, int profileDay, InflationProfileSO profileOverride = null)
    {
        // A profile is chosen in this order: the override, then the controller's profile. With
        // neither, the rate is 1 and the amount passes through unchanged.
        InflationProfileSO profile = profileOverride != null
            ? profileOverride
            : (Level3InflationController.Instance != null
                ? Level3InflationController.Instance.InflationProfile
                : null);
        float exchangeRate = profile != null ? profile.GetExchangeRate(profileDay, MoneyType.Orc, true) : 1f;
        return UnityEngine.Mathf.FloorToInt(UnityEngine.Mathf.Max(0, nominalOrcAmount) / UnityEngine.Mathf.Max(1f, exchangeRate));
    }

    private static float GetInflationMultiplier(int currentDayFallback, InflationProfileSO profileOverride)
    {
        float multiplier;
        // If no multiplier is available, 1 is returned, which means no inflation.
        return Level3InflationController.TryGetMultiplier(true, profileOverride, currentDayFallback, out multiplier)
            ? multiplier
            : 1f;
    }

    private static float GetExchangeRate(int currentDayFallback, InflationProfileSO profileOverride)
    {
        float exchangeRate;
        return Level3InflationController.TryGetExchangeRate(MoneyType.Orc, true, profileOverride, currentDayFallback, out exchangeRate)
            ? UnityEngine.Mathf.Max(1f, exchangeRate)
            : 1f;
    }

    private static bool ShouldCreditOrc()
    {
        // Orc is credited only when a level context is active and its earning currency is Orc.
        // Otherwise Common is credited, even for Orc investments.
        return EarningCurrencyState.HasActiveLevelContext
            && EarningCurrencyState.Current == MoneyType.Orc;
    }
}
