/*
 * One collateral item: its ORC value, its loan cap, and whether it is mortgaged here or elsewhere.
 */
using GallaTix.GarsaTo.Entities;

public struct Level3OrcCollateralOption
{
    public BankCollateralType CollateralType;
    public string CollateralId;
    public int CollateralValueOrc;
    public int MaxLoanAmountOrc;
    public bool MortgagedHere;
    public bool MortgagedElsewhere;
}
