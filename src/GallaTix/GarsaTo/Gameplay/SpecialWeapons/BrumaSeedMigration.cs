using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    /// <summary>
    /// Bruma seeds (items whose ID names Bruma) are kept in the key inventory like every special
    /// weapon item; any found in the main inventory, as saves from before that rule hold them, are
    /// moved there. Running it again finds nothing to move.
    /// </summary>
    public static class BrumaSeedMigration
    {
        private const string BrumaIdMarker = "Bruma";

        public static bool TryMigrate(Character character, Inventory mainInventory, Inventory keyInventory)
        {
            if (character == null || mainInventory == null || keyInventory == null || mainInventory.Content == null)
                return false;

            List<InventoryItem> seeds = new List<InventoryItem>();
            foreach (InventoryItem item in mainInventory.Content)
            {
                if (item != null && !string.IsNullOrEmpty(item.ItemID)
                    && item.ItemID.IndexOf(BrumaIdMarker, StringComparison.OrdinalIgnoreCase) >= 0
                    && !seeds.Exists(seed => seed.ItemID == item.ItemID))
                    seeds.Add(item);
            }

            bool moved = false;
            foreach (InventoryItem seed in seeds)
            {
                // One copy in the key inventory is ownership; the main inventory copies are dropped
                // only once it is there.
                if (keyInventory.GetQuantity(seed.ItemID) <= 0 && !keyInventory.AddItem(seed, 1))
                    continue;

                moved |= mainInventory.RemoveItemByID(seed.ItemID, mainInventory.GetQuantity(seed.ItemID));
            }

            if (moved)
            {
                LevelTransitionPersistenceRoutine.CommitGameplayInventories();
                Debug.Log($"[BrumaSeedMigration] Moved the Bruma seeds of '{character.name}' to the key inventory.");
            }

            return moved;
        }
    }
}
