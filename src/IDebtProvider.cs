/*
 * Contract that fills a caller-supplied list with DebtSnapshot entries for active debts.
 */
using System.Collections.Generic;

public interface IDebtProvider
{
    void GetActiveDebts(List<DebtSnapshot> debts);
}
