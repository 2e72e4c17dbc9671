/*
 * Computes one night's net performance. It copies the non-null investments into its own list, has
 * MoneyDebtCalculator work out the daily debt, has MoneyPerformanceCalculator total the gross
 * returns, and keeps every figure for later reads. The rate from SetDebtParameters reaches the
 * debt calculator only when CalculateNetPerformance runs, so it should be set first.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class MoneyPerformanceHandler
{
    protected MoneyDebtCalculator _moneyDebtCalculator;
    protected MoneyPerformanceCalculator _moneyPerformanceCalculator;
    protected List<InvestData> _investmentOnInventory;
    protected int _loanRate;
    protected int _netPerformance;
    protected int _grossReturn;
    protected int _expectedGrossReturn;
    protected int _contributionReturn;
    protected int _dailyDebt;

    public List<InvestData> InvestmentOnInventory => _investmentOnInventory;

    public int GrossReturn => _grossReturn;
    public int ExpectedGrossReturn => _expectedGrossReturn;
    public int ContributionReturn => _contributionReturn;
    public int DailyDebt => _dailyDebt;
    public int NetPerformance => _netPerformance;
    public IReadOnlyList<InvestmentPerformanceResult> Results => _moneyPerformanceCalculator?.Results;

    public MoneyPerformanceHandler(int loanInstallment)
    {
        _moneyDebtCalculator = new MoneyDebtCalculator(loanInstallment);
        _moneyPerformanceCalculator = new MoneyPerformanceCalculator();
    }

    public virtual void SetDebtParameters(int loanRate)
    {
        _loanRate = loanRate;
    }

    public virtual int CalculateNetPerformance(List<InvestData> investmentOnInventory, MarketClimate climate = MarketClimate.Neutral)
    {
        SetInvestmentData(investmentOnInventory);
        _moneyDebtCalculator.SetInterestRate(_loanRate);
        _dailyDebt = _moneyDebtCalculator.DebtCalculation(_investmentOnInventory);
        var breakdown = _moneyPerformanceCalculator.GrossPerformance(_investmentOnInventory, climate);
        _expectedGrossReturn = breakdown.expectedGrossReturn;
        _grossReturn = breakdown.actualGrossReturn;
        _contributionReturn = breakdown.contributionReturn;
        // Net performance is actual gross return minus debt, so 300 - 120 gives 180, and the
        // result turns negative when debt exceeds returns.
        _netPerformance = _grossReturn - _dailyDebt;

        return _netPerformance;
    }

    /// <summary>
    /// One list is reused: it is cleared and refilled without nulls, so the calculators never see
    /// null entries.
    /// </summary>
    public virtual void SetInvestmentData(List<InvestData> investmentOnInventory)
    {
        if (_investmentOnInventory == null)
        {
            _investmentOnInventory = new List<InvestData>();
        }
        _investmentOnInventory.Clear();

        foreach (InvestData item in investmentOnInventory)
        {
            if (item == null) continue;
            _investmentOnInventory.Add(item);
        }
    }
}
