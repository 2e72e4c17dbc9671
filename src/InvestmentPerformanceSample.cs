/*
 * One day's snapshot of an investment for graphing. It holds capital, lifetime income, an optional
 * resale value and payout, and the gains and return percentages derived from them. HasValue
 * reports whether a metric can be plotted for this sample, and Value returns that metric's number.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class InvestmentPerformanceSample
{
    public int day;

    public long investedCapital;
    public int lifetimeEarned;
    public int resaleValue;
    public bool hasResaleValue;
    public int dailyPayout;
    public bool hasDailyPayout;
    public bool hasScamState;
    public bool scamCollapsed;

    public long SaleGain
    {
        // Summed as long, so large values cannot overflow int. Invested 1000, earned 300 and
        // resale 800 give 100.
        get { return (long)lifetimeEarned + resaleValue - investedCapital; }
    }

    public float IncomeReturnPercent
    {
        get
        {
            if (investedCapital <= 0)
                return 0f;
            // Cumulative income earned against the capital invested in the asset.
            return (float)((double)lifetimeEarned /
                           (double)investedCapital * 100.0);
        }
    }

    /// <summary>
    /// For the same numbers, income return is 30% and total return is 10%. No capital gives 0.
    /// </summary>
    public float TotalReturnPercent
    {
        get
        {
            if (investedCapital <= 0)
                return 0f;
            return (float)(((double)lifetimeEarned + (double)resaleValue - investedCapital) /
                           (double)investedCapital * 100.0);
        }
    }

    public InvestmentPerformanceSample(int day, long investedCapital, int lifetimeEarned)
    {
        this.day = day;
        this.investedCapital = investedCapital;
        this.lifetimeEarned = lifetimeEarned;
    }

    public bool HasValue(InvestmentGraphMetric metric)
    {
        switch (metric)
        {
            case InvestmentGraphMetric.SaleGain:
                return hasResaleValue;
            case InvestmentGraphMetric.DailyPayout:
                // Day 0 never has a daily payout point.
                return day > 0 && hasDailyPayout;
        }
        // Percent metrics need capital, and the AccumulatedIncome metric also needs a recorded resale value.
        return investedCapital > 0 && (metric != InvestmentGraphMetric.AccumulatedIncome || hasResaleValue);
    }

    public float Value(InvestmentGraphMetric metric)
    {
        switch (metric)
        {
            case InvestmentGraphMetric.DailyPayout:
                return dailyPayout;
            case InvestmentGraphMetric.TotalReturn:
                return TotalReturnPercent;
            case InvestmentGraphMetric.SaleGain:
                return SaleGain;
            // Any other metric, AccumulatedIncome included, plots the income return percent.
            default:
                return IncomeReturnPercent;
        }
    }
}
