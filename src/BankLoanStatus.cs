/// <summary>
/// Five loan states: Active, MarginCalled, Unsecured, Paid and Liquidated, numbered 0 to 4.
/// </summary>
public enum BankLoanStatus
{
    Active = 0,
    MarginCalled = 1,
    Unsecured = 2,
    Paid = 3,
    Liquidated = 4,
}
