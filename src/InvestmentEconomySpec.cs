/*
 * Serializable tuning for one investment's economy: price and sale value, daily earnings and
 * contribution caps, and return and sell multipliers for each market state. It also holds variance
 * and volatility bounds, market transition chances, resilience limits and capital impairment
 * settings.
 */
using System;

[Serializable]
public struct InvestmentEconomySpec
{
    public int investMoney;
    public int sellValue;
    public int dailyEarned;
    public int expectedDailyEarned;
    public int maxDailyContribute;
    public int targetTerminalDailyEarned;
    public float contributionGrowthExponent;
    public int contributionMarketExposurePercent;
    public InvestmentMarketState defaultMarketState;
    public int bearMultiplierPercent;
    public int baseMultiplierPercent;
    public int bullMultiplierPercent;
    public int varianceMinPercent;
    public int varianceMaxPercent;
    public int volatilityPercent;
    public int marketRegimeVolatilityPercent;
    public int contributionSellRecoveryPercent;
    public int sellYieldPremiumPercent;
    public int bearSellMultiplierPercent;
    public int baseSellMultiplierPercent;
    public int bullSellMultiplierPercent;
    /// <summary>
    /// Chances only cover moves between Base and Bear or Bull; no field gives a direct Bear-to-Bull
    /// chance.
    /// </summary>
    public int baseToBearChancePercent;
    public int baseToBullChancePercent;
    public int bearToBaseChancePercent;
    public int bullToBaseChancePercent;
    public int initialMarketResilience;
    public int maxMarketResilience;
    public int bearTargetImpairmentPercent;
    public int impairmentReversionPercent;
    public int impairmentResilienceDivisor;
}
