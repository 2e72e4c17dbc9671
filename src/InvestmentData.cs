/// <summary>
/// Serializable data record holding whole-number investment, earnings, debt and rate values, plus
/// flags recording whether two introductory tutorials were shown.
/// </summary>
[System.Serializable]
public class InvestmentData
{
    public int investMoney;
    public int currentDailyEarnings;
    public int totalInvestmentMoney;
    public int dailyPerformance;
    public int totalEarnings;
    public int dailyDebt;
    public int totalDebt;
    public int totalNetPerformance;
    public int interestRate;
    public int loanRate;
    public bool starterAssetIntroShown;
    public bool starterReturnTutorialShown;
}
