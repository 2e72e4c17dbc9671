using GallaTix.GarsaTo.Handlers;
using System;
using System.Collections.Generic;

#region Investment Data Save Class

/// <summary>
/// Data class to save and load investments status and data
/// </summary>
[Serializable]
public class InvestDataSave
{
    /// <summary>
    /// Plain serialized fields: renaming one stops saved values from loading into it.
    /// </summary>
    public int economySchemaVersion;
    public List<InvestmentStoryProgress> storyProgress;
    //default state invest
    public InvestStates investState;
	//Name of NPC that manages the investment
	public string npc;

    public int investmentOrder;

    //Days in debt
    public int initialDaysInDebt;
	/// <summary>
	/// Counter paired with initialDaysInDebt, which holds its starting value.
	/// </summary>
	public int daysInDebt;
    /// <summary>
    /// Accumulate the amount to which the player contributes over time
    /// </summary>
    public int dailyContribute;
    /// <summary>
    /// Amount to which the player contributes at a single moment
    /// </summary>
    public int singleDayContribute;
    public InvestmentMarketState marketState;
    public int marketResilience;
    public int randomSeed;
    public int scamPayoutCount;
    public int lifetimeEarned;
    public List<InvestmentPerformanceSample> performanceHistory;
    public int lastSellPrice;
    public int acquisitionCost;
    public bool hasBeenAcquired;
    public bool scamCollapsed;
    /// <summary>
    /// A float, unlike the integer percent fields around it.
    /// </summary>
    public float capitalImpairmentPercent;
    //Money to invest in investment
    public int investMoney;
	//Money required for investment every day
	public int mortgageExpense;
	//Investment sell value
	public int sellValue;
	//Money Earned once investment is done
	public int dailyEarned;
	public int expectedDailyEarned;
    //Max amount to contribute every day
    public int maxDailyContribute;

    public int targetTerminalDailyEarned;
    public float contributionGrowthExponent;
    /// <summary>
    /// Fields ending in Percent are whole percentages, for example 100 meaning one times.
    /// </summary>
    public int contributionMarketExposurePercent;
    public int scamCollapseAfterPayouts;
    public int balanceLevel;
    public int defaultMarketState;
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
    public int bearTargetImpairmentPercent;
    public int impairmentReversionPercent;
    public int impairmentResilienceDivisor;
    public int baseSellMultiplierPercent;
    public int bullSellMultiplierPercent;
    public int buybackPremiumPercent;
    public int baseToBearChancePercent;
    public int baseToBullChancePercent;
    public int bearToBaseChancePercent;
    public int bullToBaseChancePercent;
    public int initialMarketResilience;
    public int maxMarketResilience;
    public int contributionResilienceStep;
    public int contributionResilienceBonus;
    public bool ignoreMarketClimate;
    public bool applyCurrencyDevaluation;
    /// <summary>
    /// Read by InvestmentCurrencySettlementCalculator and clamped there to 0..200.
    /// </summary>
    public int inflationPassThroughPercent;
    public bool revealRealPerformanceAfterPayout;
    public bool disableMortgage;
    public string realPerformanceIntent;
}

#endregion
