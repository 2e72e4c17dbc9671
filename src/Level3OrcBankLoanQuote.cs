using GallaTix.GarsaTo.Entities;

//This entity represents a loan quote where the player has set up by a collateral that she can mortgage to the ORC banking system
public struct Level3OrcBankLoanQuote
{
    /// <summary>
    /// Default is AgriCredit, the zero member, so an unset quote still names a bank.
    /// </summary>
    public Level3OrcBankId BankId;
    //This is the type or collateral the player has to give as a guarantee
    public BankCollateralType CollateralType;
    //This is the identification of the collateral
    public string CollateralId;
    //This is how much the collateral is worth in ORC
    public int CollateralValueOrc;
    //This is the maximun amount of ORC that the player is able to request as a loan
    public int MaxLoanAmountOrc;
    //This is the actual amount fo ORC that the player er will request
    public int Principal;
    //This is the total interest
    public int InterestPercent;
    //This is the number of installments the player will pay the loan
    public int Installments;
    //This is the how mucj the player will have to pay in total
    public int TotalDebtOrc;
    //This is how much every installment costs
    public int InstallmentAmountOrc;
    //This is the loan/value percentage calculation
    public int LoanToValuePercent;
    /// <summary>
    /// Defaults to false with every amount zero, so an unset quote reads as invalid.
    /// </summary>
    public bool IsValid;
}
