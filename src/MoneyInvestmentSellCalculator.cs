/*
 * Delegates an investment's sell value to InvestData.GetSellValue.
 */
using System;

[Serializable]
public class MoneyInvestmentSellCalculator
{
    public int CalculateInvestmentSellValue(InvestData item)
    {
        return item.GetSellValue();
    }
}
