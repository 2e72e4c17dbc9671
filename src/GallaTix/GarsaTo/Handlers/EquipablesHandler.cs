using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Gives the player the default equipables at start: each one is added to its inventory unless
    /// the player already holds it there or in its equipment inventory, and equipped when it can be.
    /// </summary>
    public class EquipablesHandler : MonoBehaviour
    {
        [SerializeField] private List<InventoryItem> defaultItems = new List<InventoryItem>();
        [SerializeField] private string playerID = "Player1";

        private void Start()
        {
            foreach (InventoryItem item in defaultItems)
            {
                GiveDefaultItem(item);
            }
        }

        public bool HasDefaultItem(string itemId, out InventoryItem defaultItem)
        {
            defaultItem = string.IsNullOrEmpty(itemId) ? null : defaultItems.Find(item => item != null && item.ItemID == itemId);
            return defaultItem != null;
        }

        private void GiveDefaultItem(InventoryItem item)
        {
            if (InventoryItem.IsNull(item))
            {
                return;
            }

            Inventory inventory = item.TargetInventory(playerID);
            Inventory equipment = item.TargetEquipmentInventory(playerID);
            if (inventory == null
                || inventory.GetQuantity(item.ItemID) > 0
                || (equipment != null && equipment.GetQuantity(item.ItemID) > 0)
                || !inventory.AddItem(item, 1))
            {
                return;
            }

            List<int> indexes = inventory.InventoryContains(item.ItemID);
            if (item.IsEquippable && equipment != null && indexes.Count > 0)
            {
                inventory.EquipItem(inventory.Content[indexes[0]], indexes[0]);
            }
        }
    }
}
