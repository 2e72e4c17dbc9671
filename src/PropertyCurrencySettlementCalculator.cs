using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

/// <summary>
/// Property payout settlement.
///
/// Common income is credited 1:1 as Common. Orc income is sized against the
/// current Orc-per-Common rate: with devaluation on (and outside an Orc earning
/// context) it is credited as Common at that rate; otherwise the whole amount
/// is credited as Orc. The rate used is remembered on the save.
/// </summary>
public static class PropertyCurrencySettlementCalculator
{
    /// <summary>Claim-time quote for the game's one property economy: Common or Orc.</summary>
    public static PropertyCurrencySettlement SettleIncome(
        FarmSettingsSO settings, int baseNativeAmount, FarmDataSave state, int currentDayFallback)
    {
        var nativeCurrency = settings != null ? settings.payoutCurrency : MoneyType.Common;
        var nativeAmount = ResolveNativeAmount(settings, baseNativeAmount, currentDayFallback);
        return SettleResolvedNativeAmount(nativeCurrency, nativeAmount, state, currentDayFallback, settings);
    }

    /// <summary>
    /// Settles native money whose amount has already been resolved.
    /// </summary>
    public static PropertyCurrencySettlement SettleResolvedNativeAmount(
        MoneyType nativeCurrency, int nativeAmount, FarmDataSave state,
        int currentDayFallback, FarmSettingsSO settings = null)
    {
        // Null settings and every non-Orc currency land here. Amounts clamp to zero and no rate is
        // remembered on the save.
        if (nativeCurrency != MoneyType.Orc)
        {
            return new PropertyCurrencySettlement
            {
                nativeAmount = Mathf.Max(0, nativeAmount),
                nativeCurrency = MoneyType.Common,
                creditedAmount = Mathf.Max(0, nativeAmount),
                creditedCurrency = MoneyType.Common,
                exchangeRate = 1f,
                commonEquivalent = Mathf.Max(0, nativeAmount),
                inflationMultiplier = 1f
            };
        }

        var exchangeRate = ResolveExchangeRate(state, currentDayFallback);
        // The rate is floored at 1 so division never enlarges the amount. Example: 1000 Orc at
        // rate 75 gives 13 Common (13.33 floored).
        var localCommon = Mathf.FloorToInt(
            Mathf.Max(0, nativeAmount) / Mathf.Max(1f, exchangeRate));
        // With null settings devaluation counts as on, so Orc income is credited as Common unless
        // an active level is earning Orc.
        var creditedCurrency = (settings == null || settings.applyCurrencyDevaluation) && !ShouldCreditOrc()
            ? MoneyType.Common : MoneyType.Orc;
        var creditedAmount = creditedCurrency == MoneyType.Orc
            ? Mathf.Max(0, nativeAmount) : localCommon;
        // This call overwrites the save's locked rate on every Orc settlement. Later claims
        // outside a level then reuse this rate.
        RememberExchangeRate(state, exchangeRate, currentDayFallback);
        return new PropertyCurrencySettlement
        {
            nativeAmount = Mathf.Max(0, nativeAmount),
            nativeCurrency = MoneyType.Orc,
            creditedAmount = creditedAmount,
            creditedCurrency = creditedCurrency,
            exchangeRate = exchangeRate,
            commonEquivalent = localCommon,
            inflationMultiplier = GetInflationMultiplier(settings, currentDayFallback)
        };
    }

    /// <summary>
    /// Applies independent payout-time pass-through to the authored native output.
    /// The authored value remains the base; inflation is computed from it once.
    /// </summary>
    public static int ResolveNativeAmount(FarmSettingsSO settings, int baseNativeAmount,
        int currentDayFallback)
    {
        var baseAmount = Mathf.Max(0, baseNativeAmount);
        if (settings == null || settings.payoutCurrency != MoneyType.Orc
            || !settings.applyLevel3Inflation)
            return baseAmount;

        var multiplier = GetInflationMultiplier(settings, currentDayFallback);
        // Pass-through percent is clamped to 0..200. Example: multiplier 1.5 at 50% gives 1.25, so
        // a base of 100 pays 125.
        var percent = Mathf.Clamp(settings.inflationPassThroughPercent, 0, 200);
        var passedMultiplier = 1f + (multiplier - 1f) * percent / 100f;
        // A multiplier below 1 can push the result under zero, so it clamps to 0.
        return Mathf.Max(0, Mathf.RoundToInt(baseAmount * passedMultiplier));
    }

    /// <summary>
    /// Converts a Common amount into native Orc at the given rate.
    /// </summary>
    public static int ConvertCommonCreditToNativeOrc(int commonAmount, float exchangeRate)
        => Mathf.FloorToInt(Mathf.Max(0, commonAmount) * Mathf.Max(1f, exchangeRate));

    /// <summary>Orc bought per Common.</summary>
    public static float ResolveExchangeRate(FarmDataSave state, int currentDayFallback)
    {
        // While inside a level, the active level config's curve wins even over
        // the save's locked rate. Outside a level the save's last remembered
        // rate is used first.
        if (EarningCurrencyState.HasActiveLevelContext
            && Level3InflationController.TryGetExchangeRate(
                MoneyType.Orc, true, null, currentDayFallback, out var liveRate))
            return Mathf.Max(1f, liveRate);

        // Every branch returns at least 1, so callers may divide by the result.
        if (state != null && state.lockedOrcPerCommonRate > 0f)
            return Mathf.Max(1f, state.lockedOrcPerCommonRate);
        if (Level3EconomyStateController.Instance != null
            && Level3EconomyStateController.Instance.CurrentOrcPerCommonRate > 0f)
            return Mathf.Max(1f, Level3EconomyStateController.Instance.CurrentOrcPerCommonRate);
        // If no source yields a rate, 1 Orc per Common is used.
        return !Level3InflationController.TryGetExchangeRate(
                MoneyType.Orc, true, null, currentDayFallback, out var rate)
            ? 1f
            : Mathf.Max(1f, rate);
    }

    public static void RememberExchangeRate(FarmDataSave state, float exchangeRate,
        int currentDayFallback)
    {
        // A non-positive rate leaves the stored lock and day unchanged.
        if (state == null || exchangeRate <= 0f) return;
        state.lockedOrcPerCommonRate = Mathf.Max(1f, exchangeRate);
        // The stored day comes from the live economy controller when present, otherwise from the
        // caller's fallback.
        state.lockedLevel3EconomyDay = Level3EconomyStateController.Instance != null
            ? Level3EconomyStateController.Instance.CurrentDay
            : currentDayFallback;
    }

    private static float GetInflationMultiplier(FarmSettingsSO settings, int currentDayFallback)
    {
        // Inflation off means a neutral multiplier. A negative quoted multiplier clamps to zero.
        if (settings == null || !settings.applyLevel3Inflation) return 1f;
        return !Level3InflationController.TryGetMultiplier(
                true, null, currentDayFallback, out var multiplier)
            ? 1f
            : Mathf.Max(0f, multiplier);
    }

    /// <summary>
    /// Orc is credited only while a level is active and earning Orc.
    /// </summary>
    private static bool ShouldCreditOrc()
        => EarningCurrencyState.HasActiveLevelContext
           && EarningCurrencyState.Current == MoneyType.Orc;
}
