/*
 * Serializable economy result: expected and actual gross return, total, stable and exposed
 * contribution returns, variance multiplier, market state, seed and impairment percent.
 */
using System;

[Serializable]
public struct InvestmentEconomyResult
{
    public int expectedGrossReturn;
    public int actualGrossReturn;
    public int contributionReturn;
    public int stableContributionReturn;
    public int exposedContributionReturn;
    public float varianceMultiplier;
    public InvestmentMarketState marketState;
    public int randomSeed;
    public float capitalImpairmentPercent;
}
