/// <summary>
/// Three collateral kinds, Investment, Property and TaskFinancing, numbered 0 to 2.
/// </summary>
public enum BankCollateralType
{
    Investment = 0,
    Property = 1,
    TaskFinancing = 2,
}
