/*
 * Totals the nightly gross return of held investments. GrossPerformance asks each bought or
 * mortgaged InvestData to resolve its return under the given market climate, sums the expected,
 * actual and contribution amounts, and keeps one result row per investment. Every call reuses and
 * returns the same breakdown object, so its totals and the Results view show only the latest call.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class InvestmentPerformanceBreakdown
{
    public int expectedGrossReturn;
    public int actualGrossReturn;
    public int contributionReturn;
    public List<InvestmentPerformanceResult> results = new List<InvestmentPerformanceResult>();
}

[Serializable]
public class InvestmentPerformanceResult
{
    public InvestData investment;
    public int expectedGrossReturn;
    public int actualGrossReturn;
    public int contributionReturn;
    public float varianceMultiplier;
    public InvestmentMarketState marketState;
}

[Serializable]
public class MoneyPerformanceCalculator
{
    protected InvestmentPerformanceBreakdown _breakdown;

    public MoneyPerformanceCalculator()
    {
        _breakdown = new InvestmentPerformanceBreakdown();
    }

    public IReadOnlyList<InvestmentPerformanceResult> Results => _breakdown.results;

    public virtual InvestmentPerformanceBreakdown GrossPerformance(List<InvestData> investmentPerformance, MarketClimate climate = MarketClimate.Neutral)
    {
        // Totals and rows are reset first because the breakdown object outlives each call.
        _breakdown.expectedGrossReturn = 0;
        _breakdown.actualGrossReturn = 0;
        _breakdown.contributionReturn = 0;
        _breakdown.results.Clear();

        foreach (InvestData data in investmentPerformance)
        {
            // Investments in any other state add nothing and get no row. The list must hold no
            // null entries, and MoneyPerformanceHandler removes them before calling.
            if (data.InvestState != InvestStates.Bought && data.InvestState != InvestStates.Mortgaged) continue;
            InvestmentNightlyResult result = data.ResolveNightlyReturn(climate);
            _breakdown.expectedGrossReturn += result.expectedGrossReturn;
            _breakdown.actualGrossReturn += result.actualGrossReturn;
            _breakdown.contributionReturn += result.contributionReturn;
            _breakdown.results.Add(new InvestmentPerformanceResult
            {
                investment = data,
                expectedGrossReturn = result.expectedGrossReturn,
                actualGrossReturn = result.actualGrossReturn,
                contributionReturn = result.contributionReturn,
                varianceMultiplier = result.varianceMultiplier,
                marketState = result.marketState
            });
        }

        return _breakdown;
    }
}
