using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

[CreateAssetMenu(fileName = "InvestmentsSettings", menuName = "ScriptableObjects/Investment/InvestmentSettings")]
public class InvestSettingsSO : ScriptableObject
{
    /// <summary>
    /// Number of installments used when repaying a loan.
    /// </summary>
    public int loanInstallments;
    public List<InvestmentItem> investData;
    /// <summary>
    /// Range of the legacy loan rate; the controller starts at the maximum.
    /// </summary>
    public int minLoanRate = 1;
    public int maxLoanRate = 50;
    public string investmentInventoryName;
    /// <summary>
    /// Item whose icon stands for investments in alerts.
    /// </summary>
    public InventoryItem referenceItem;

    public NPCInvestSO GetInvestData(string npcName)
    {
        if (investData == null || string.IsNullOrEmpty(npcName)) return null;
        foreach (InvestmentItem item in investData)
        {
            if (item != null && item.investData != null && item.investData.npc != null && item.investData.npc.npcName == npcName)
                return item.investData.npc;
        }
        return null;
    }

    public InvestmentItem GetInvestData(NPCInvestSO npc)
    {
        if (investData == null || npc == null) return null;
        foreach (InvestmentItem item in investData)
        {
            if (item != null && item.investData != null && item.investData.npc == npc)
                return item;
        }
        return null;
    }
}
