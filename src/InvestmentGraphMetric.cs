/// <summary>
/// Four graph metrics, TotalReturn through SaleGain, numbered 0 to 3.
/// </summary>
public enum InvestmentGraphMetric
{
    TotalReturn = 0,
    AccumulatedIncome = 1,
    DailyPayout = 2,
    SaleGain = 3,
}
