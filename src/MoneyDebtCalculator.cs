/*
 * Totals the installments due across mortgaged investments and advances each one's days in debt,
 * releasing those whose debt ends.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class MoneyDebtCalculator
{
    protected int _totalDebt;
    protected int _creditInstallment;
    protected int _interestRate;
    protected int _percentageMultiplier;

    public MoneyDebtCalculator(int creditInstallment)
    {
        _totalDebt = 0;
        _creditInstallment = creditInstallment;
        // Fallback rate, used only for mortgaged investments without stored terms.
        _interestRate = 1;
        _percentageMultiplier = 100;
    }

    public virtual void SetInterestRate(int interestRate)
    {
        _interestRate = interestRate;
    }

    public virtual int DebtCalculation(List<InvestData> investmentDebts)
    {
        _totalDebt = 0;
        foreach (var item in investmentDebts)
        {
            if (item.InvestState == InvestStates.Mortgaged)
            {
                var terms = LegacyMortgageTerms.Find(item);
                // Stored terms win; otherwise the installment is computed from mortgageExpense,
                // the current rate and the installment count given to the constructor.
                int installment = terms != null ? terms.installment : LegacyMortgageTerms.CalculateInstallment(item.mortgageExpense, _interestRate, _creditInstallment);
                // Summed in long and capped at int.MaxValue.
                _totalDebt = (int)System.Math.Min(int.MaxValue, (long)_totalDebt + installment);
                // Every call advances each mortgaged investment's debt counter, so calling
                // DebtCalculation twice advances it twice.
                SubstractDaysInDebt(item);
            }
        }
        return _totalDebt;
    }

    protected virtual void SubstractDaysInDebt(InvestData investment)
    {
        if (investment.SubstractDaysInDebt())
        {
            // When SubstractDaysInDebt returns true, the investment stops being Mortgaged and
            // becomes Bought.
            investment.SetInvesState(InvestStates.Bought);
        }
    }
}
