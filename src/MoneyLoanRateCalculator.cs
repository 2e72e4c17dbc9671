using System;

[Serializable]
public class MoneyLoanRateCalculator
{
    public MoneyLoanRateCalculator(InvestSettingsSO settings)
    {
    }

    // The loan rate is fixed and does not depend on quest progress.
    public int CalculateLoanRate(int progress)
    {
        return 15;
    }
}
