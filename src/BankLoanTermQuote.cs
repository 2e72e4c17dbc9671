/// <summary>
/// Quote for chosen terms on one collateral: principal, installments, interest percent, total debt,
/// daily payment and validity.
/// </summary>
public struct BankLoanTermQuote
{
    public BankCollateralType CollateralType;
    public string CollateralId;
    public int CollateralValue;
    public int MaxLoanAmount;
    public int Principal;
    public int Installments;
    public int InterestPercent;
    public int TotalDebt;
    public int DailyPayment;
    public bool IsValid;
}
