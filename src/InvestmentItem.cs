using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// An investment held in the investment inventory; investData holds its terms and state.
/// </summary>
[CreateAssetMenu(fileName = "InvestmentItem", menuName = "ScriptableObjects/Investment/InvestmentItem")]
public class InvestmentItem : InventoryItem
{
    public InvestData investData = new InvestData();
}
