using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// Base of the game's own inventory items. Its category (categoryName, of the CategoryItem type
/// declared on InventoryItem) sorts it into the backpack tabs.
/// </summary>
[CreateAssetMenu(fileName = "BaseItem", menuName = "MoreMountains/InventoryEngine/BaseItem", order = 1)]
public class BaseItem : InventoryItem
{
}
