/// <summary>
/// Six bank transaction kinds, SellInvestment through FarmUpgrade, numbered 0 to 5.
/// </summary>
public enum BankTransactionsTypes
{
    SellInvestment = 0,
    Invest = 1,
    InterestRate = 2,
    Mortgage = 3,
    Contribute = 4,
    FarmUpgrade = 5,
}
