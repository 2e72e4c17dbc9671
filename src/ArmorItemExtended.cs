using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// Armor piece; ArmorIndex is the armor value that the armor details panel shows in its quantity
/// field.
/// </summary>
[CreateAssetMenu(fileName = "ArmorItemExtended", menuName = "MoreMountains/InventoryEngine/ArmorItemExtended", order = 2)]
public class ArmorItemExtended : InventoryItem
{
    [Header("Armor")]
    [Min(0)]
    public int ArmorIndex;
}
