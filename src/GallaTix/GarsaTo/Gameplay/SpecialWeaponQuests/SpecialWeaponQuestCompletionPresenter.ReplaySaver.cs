/*
 * Writes quest progress to several stores in a fixed order. Inside one batch of the JSON save
 * manager it stores the quest collection, raises a "Save" game event and saves persistent
 * inventories. After the batch ends it writes local game data and flushes PlayerPrefs, then may
 * request an auto-save.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// Commits quest milestones to the canonical quest store, the registered persistent
    /// inventories and the local game data, then optionally requests a cloud save.
    /// </summary>
    public static class SpecialWeaponQuestMilestoneSaver
    {
        public static void Commit(SpecialWeaponQuestCollectionSave collection, bool requestCloudSave = true)
        {
            // The finally block matches BeginBatch with EndBatch even if a write inside throws.
            MoreMountains.Tools.MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                SpecialWeaponQuestStateStore.SaveToCanonicalStore(collection);
                MoreMountains.Tools.MMGameEvent.Trigger("Save");
                SaveRegisteredGameplayInventories();
            }
            finally
            {
                MoreMountains.Tools.MMSaveLoadManagerMethodJson.EndBatch();
            }

            // Runs only after the batch has ended; PlayerPrefs.Save then flushes the stored prefs
            // to disk.
            GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs(null, true);
            PlayerPrefs.Save();
            if (requestCloudSave)
            {
                // Nothing is requested when no handler is assigned.
                BedController.SetAutoSave?.Invoke();
            }
        }

        static void SaveRegisteredGameplayInventories()
        {
            if (MoreMountains.InventoryEngine.Inventory.RegisteredInventories == null)
            {
                return;
            }

            for (int i = 0; i < MoreMountains.InventoryEngine.Inventory.RegisteredInventories.Count; i++)
            {
                MoreMountains.InventoryEngine.Inventory inventory = MoreMountains.InventoryEngine.Inventory.RegisteredInventories[i];
                // Null entries and non-persistent inventories are skipped.
                if (inventory != null && inventory.Persistent)
                {
                    inventory.SaveInventory();
                }
            }
        }
    }
}
