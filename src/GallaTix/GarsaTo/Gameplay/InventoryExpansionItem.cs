/*
 * Grows a player's target inventory by a fixed number of slots, then raises a Redraw inventory
 * event so displays refresh.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [CreateAssetMenu(menuName = "GarsaTo/Inventory/Expansion")]
    public sealed class InventoryExpansionItem : BaseItem
    {
        public const string PurchaseScope = "InventoryExpansions";
        [Min(1)] public int AdditionalSlots = 8;
        public bool Apply(string playerID)
        {
            var inventory = TargetInventory(playerID);
            // Returns false without touching anything when the inventory or its content is missing
            // or the slot count is not positive.
            if (inventory == null || inventory.Content == null || AdditionalSlots <= 0) return false;
            // The new size is the current length plus AdditionalSlots; with the default 8, a
            // 24-slot inventory becomes 32.
            inventory.ResizeArray(inventory.Content.Length + AdditionalSlots);
            MMInventoryEvent.Trigger(MMInventoryEventType.Redraw, null, inventory.name, null, 0, 0, playerID);
            return true;
        }
    }
}
