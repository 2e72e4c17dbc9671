/*
 * Holds the blacksmith configuration (inventory names, receipts, per-item health data, the coin
 * item and upgrade trees) and answers lookups over it. Each lookup builds its dictionary on its
 * first call from the current list and keeps it afterwards, so later edits to receipts or
 * receiptHealthData do not reach an already built map. A null or empty list returns the default
 * before any map is built.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

[CreateAssetMenu(fileName = "Blacksmith", menuName = "ScriptableObjects/Crafting/Blacksmith")]
public class BlacksmithSettingsSO : ScriptableObject
{
    public string coinsInventoryName;
    public string weaponsInventoryName;
    public string armorsInventoryName;
    public string mainInventoryName;
    public string keyInventoryName;
    public List<BlacksmithReceipts> receipts;
    public List<HealthForgedData> receiptHealthData;
    public InventoryItem coins;
    
    // Mga upgrade trees na ipinapakita sa Blacksmith V2 store (isang tree kada
    // weapon family).
    [Tooltip("Upgrade trees shown by the Blacksmith V2 store (one per weapon family).")]
    public List<BlacksmithUpgradeTreeSO> upgradeTrees;

    /// <summary>
    /// Maps a crafted item's ItemID to its receipt. When IDs repeat, the later receipt in the list
    /// wins.
    /// </summary>
    private Dictionary<string, BlacksmithReceipts> _receiptItemsMaps;
    /// <summary>
    /// Keyed by the ReceiptItem instance held in each health entry's itemCrafted, so only that same
    /// object finds a value.
    /// </summary>
    private Dictionary<ReceiptItem, int> _receiptHealthMap;
    private Dictionary<string, int> _weaponLevelMap;

    // Level ng weapon na tinukoy ng ItemID (mula sa receipts list mismo).
    // Unknown ItemID -> 0.
    public int GetWeaponLevel(InventoryItem item)
    {
        if (item == null || receipts == null || receipts.Count == 0)
        {
            return 0;
        }

        string itemId = item.ItemID;
        if (string.IsNullOrEmpty(itemId))
        {
            return 0;
        }

        // Built once from receipts, skipping entries without a crafted item or ID. For example,
        // two receipts crafting the same ID at levels 2 and 3 leave 3.
        if (_weaponLevelMap == null)
        {
            _weaponLevelMap = new Dictionary<string, int>();
            foreach (var receipt in receipts)
            {
                if (receipt == null || receipt.itemCrafted == null || receipt.itemCrafted.inventoryItem == null)
                {
                    continue;
                }
                string id = receipt.itemCrafted.inventoryItem.ItemID;
                if (!string.IsNullOrEmpty(id))
                {
                    _weaponLevelMap[id] = receipt.itemCrafted.weaponLevel;
                }
            }
        }

        return _weaponLevelMap.TryGetValue(itemId, out int level) ? level : 0;
    }

    public BlacksmithReceipts GetReceipt(InventoryItem itemToCraft)
    {
        if (receipts == null || receipts.Count == 0)
        {
            return null;
        }

        string id = itemToCraft != null ? itemToCraft.ItemID : null;

        // Built on the first call only; the map is never rebuilt.
        if (_receiptItemsMaps == null)
        {
            _receiptItemsMaps = new Dictionary<string, BlacksmithReceipts>();
            foreach (var receipt in receipts)
            {
                if (receipt == null || receipt.itemCrafted == null || receipt.itemCrafted.inventoryItem == null)
                {
                    continue;
                }
                string receiptId = receipt.itemCrafted.inventoryItem.ItemID;
                if (!string.IsNullOrEmpty(receiptId))
                {
                    _receiptItemsMaps[receiptId] = receipt;
                }
            }
        }

        if (!string.IsNullOrEmpty(id) && _receiptItemsMaps.TryGetValue(id, out var found))
        {
            return found;
        }

        // A null, empty or unknown ID returns the first receipt rather than null, so a caller
        // cannot tell a miss from a match on that entry.
        return receipts[0]; // fallback
    }
    
    public int GetHealthData(ReceiptItem receipt)
    {
        if (receiptHealthData == null || receiptHealthData.Count == 0)
        {
            return 0;
        }
        
        if (_receiptHealthMap == null)
        {
            _receiptHealthMap = new Dictionary<ReceiptItem, int>();
            foreach (var data in receiptHealthData)
            {
                if (data is null || data.itemForged == null)
                {
                    continue;
                }
                // A repeated key overwrites the earlier entry, so the last health level listed for
                // a receipt item wins.
                _receiptHealthMap[data.itemForged.itemCrafted] = data.healthLevel;
            }
        }
        
        // A null receipt, or one without an entry, yields 0.
        return receipt != null && _receiptHealthMap.TryGetValue(receipt, out var health) ? health : 0;
    }
}
