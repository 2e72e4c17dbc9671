/// <summary>
/// Six debt source kinds, InvestmentMortgage through OrcBankLoan, numbered 0 to 5.
/// </summary>
public enum DebtSourceType
{
    InvestmentMortgage = 0,
    FarmTaskFinancing = 1,
    PropertyMaintenance = 2,
    LoanShark = 3,
    BankLoan = 4,
    OrcBankLoan = 5,
}
