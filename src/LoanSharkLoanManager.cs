using System;

/// <summary>
/// Saved state of a single loan; all amounts are whole currency units.
/// </summary>
[Serializable]
public class LoanSharkLoanSave
{
    public int principal;
    public int remainingBalance;
    public int installmentAmount;
    public int installmentsRemaining;
    public int missedPayments;
    public int daysActive;
    public int surpriseChargesApplied;
}

[Serializable]
public class LoanSharkLoanData
{
    /// <summary>
    /// Only one active loan is stored.
    /// </summary>
    public LoanSharkLoanSave activeLoan;
}
