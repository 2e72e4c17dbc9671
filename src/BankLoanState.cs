/*
 * Serializable save records for bank loans, with one BankLoanSave per loan gathered in a list for
 * storage.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class BankLoanSave
{
    public string loanId;
    public BankCollateralType collateralType;
    public string collateralId;
    public int principal;
    public int remainingBalance;
    public int dailyPayment;
    public int installments;
    public int interestPercent;
    public int missedPaymentStrikes;
    public BankLoanStatus status;
    public int createdDay;
    /// <summary>
    /// These day fields default to -1 instead of the zero the other ints get.
    /// </summary>
    public int lastProcessedDay = -1;
    public int marginCallWarningDay = -1;
}

[Serializable]
public class BankLoanStorageSave
{
    public List<BankLoanSave> loans = new();
}
