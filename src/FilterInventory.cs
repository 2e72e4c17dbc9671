using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// Category filter of the backpack panel: lists the items of the displayed inventory that belong
/// to one category.
/// </summary>
public class FilterInventory : MonoBehaviour
{
    [SerializeField] private InventoryDisplay inventoryDisplay;

    private readonly List<InventoryItem> _filteredItems = new List<InventoryItem>();

    /// <summary>
    /// The returned list is reused by the next call.
    /// </summary>
    public List<InventoryItem> GetItemsByCategory(BaseItem.CategoryItem category)
    {
        _filteredItems.Clear();
        if (inventoryDisplay == null)
        {
            inventoryDisplay = GetComponentInChildren<InventoryDisplay>(true);
        }

        Inventory inventory = inventoryDisplay != null ? inventoryDisplay.TargetInventory : null;
        if (inventory == null || inventory.Content == null)
        {
            return _filteredItems;
        }

        foreach (InventoryItem item in inventory.Content)
        {
            if (!InventoryItem.IsNull(item) && item.categoryName == category)
            {
                _filteredItems.Add(item);
            }
        }

        return _filteredItems;
    }
}
