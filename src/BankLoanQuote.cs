/// <summary>
/// Loan quote for one collateral item: value, loan ceiling, installment bounds and active-loan
/// flag.
/// </summary>
public struct BankLoanQuote
{
    public BankCollateralType CollateralType;
    public string CollateralId;
    public int CollateralValue;
    public int MaxLoanAmount;
    public int MinInstallments;
    public int DefaultInstallments;
    public int MaxInstallments;
    public bool HasActiveLoan;
}
