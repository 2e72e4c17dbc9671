/*
 * Turns an authored Common cost into a property price. Common settings, or null settings, keep the
 * cost clamped at zero or more. Orc settings first ask the inflation controller for an Orc price.
 * Format prints Orc amounts with an " Orc" suffix and Common amounts with an optional "$".
 */
using System.Globalization;
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

/// <summary>Converts authored common-money costs via the forced final currency.</summary>
public static class PropertyCostCalculator
{
    public const int InitialOrcPerCommonRate = 50;

    public static PropertyMoneyAmount ResolveCost(FarmSettingsSO settings, int commonBaseCost, int currentDayFallback)
    {
        var common = Mathf.Max(0, commonBaseCost);
        if (settings?.payoutCurrency != MoneyType.Orc) return new PropertyMoneyAmount(common, MoneyType.Common);
        var inflate = settings != null && settings.applyLevel3Inflation;
        if (Level3InflationController.TryGetPrice(common, MoneyType.Orc, inflate, null, currentDayFallback, out var orc))
            return new PropertyMoneyAmount(orc, MoneyType.Orc);
        // If no Orc price is available, a fixed rate is used instead: a cost of 10 with a live
        // multiplier of 1.2 gives RoundToInt(10 * 50 * 1.2) = 600 Orc, and with inflation off it
        // gives 500.
        var multiplier = 1f;
        if (inflate && Level3InflationController.TryGetMultiplier(true, null, currentDayFallback, out var live)) multiplier = Mathf.Max(0f, live);
        return new PropertyMoneyAmount(
            Mathf.RoundToInt(common * InitialOrcPerCommonRate * multiplier), MoneyType.Orc);
    }

    public static string Format(PropertyMoneyAmount value, bool includeCommonSymbol = true)
    {
        var text = value.amount.ToString("N0", CultureInfo.InvariantCulture);
        if (value.currency == MoneyType.Orc) return text + " Orc";
        return includeCommonSymbol ? "$" + text : text;
    }
}
