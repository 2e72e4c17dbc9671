/*
 * Decides whether an inventory can pay for a forge receipt, using a presence check for each item
 * and a quantity check for each material.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;

[System.Serializable]
public class BlacksmithReceiptHandler
{
    /// <summary>
    /// Returns true when every receipt material has enough quantity, and only while the player
    /// does not yet own the crafted item; owning it stops the check.
    /// </summary>
    public bool ItemToCraft(Inventory inventory, BlacksmithReceipts receipt)
    {
        bool isEnoughMaterials = false;
        // An empty material list never enters the loop, so the result is false.
        foreach (var itemReceipt in receipt.receiptItems)
        {
            // The crafted-item lookup gives the same answer on every pass, so owning the crafted
            // item either blocks every material or none.
            var itemForge = GetInventoryItem(inventory, receipt.itemCrafted.inventoryItem);
            var itemIsEnough = GetInventoryItem(inventory, itemReceipt.inventoryItem);

            // The crafted item is owned and a material is missing. The method returns false,
            // because the flag is set true only in the branch where the crafted item is not owned.
            if (itemIsEnough == null && itemForge != null)
            {
                break;
            }
            else if (itemIsEnough != null && itemForge == null)
            {
                // Example: 3 needed with 2 held sets false and stops. The flag stays true only if
                // every material passes.
                if (inventory.GetQuantity(itemReceipt.inventoryItem.ItemID) >= itemReceipt.itemQuantity)
                {
                    isEnoughMaterials = true;
                }
                else
                {
                    isEnoughMaterials = false;
                    break;
                }
            }
            else
            {
                isEnoughMaterials = false;
                break;
            }
        }
        
        return isEnoughMaterials;
    }
    
    /// <summary>
    /// Returns the item in the first slot that InventoryContains reports for the ID, or null when
    /// none matches; quantity is not checked here.
    /// </summary>
    private InventoryItem GetInventoryItem(Inventory inventory, InventoryItem item)
    {
        InventoryItem itemReceipt = null;
        List<int> items = inventory.InventoryContains(item.ItemID);
        if (items.Count > 0)
        {
            itemReceipt = inventory.Content[items[0]];
        }
        return itemReceipt;
    }
}
