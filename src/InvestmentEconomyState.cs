/*
 * Serializable per-investment economy state: daily contribution, market state, resilience, random
 * seed and impairment percent.
 */
using System;

[Serializable]
public struct InvestmentEconomyState
{
    public int dailyContribute;
    public InvestmentMarketState marketState;
    public int marketResilience;
    public int randomSeed;
    public float capitalImpairmentPercent;
}
