using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "InvestmentsSettings", menuName = "ScriptableObjects/Investment/InvestmentSettings")]
public class InvestmentsSettingsSO : ScriptableObject
{
    /// <summary>
    /// Number of installments used when repaying a loan.
    /// </summary>
    public int loanInstallments;
    public List<InvestmentItem> investmentsItems;
}
