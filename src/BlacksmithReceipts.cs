/*
 * Defines a forge receipt asset: the crafted item, the materials and quantities it consumes, coin
 * cost settings and the stat lines shown for its tier, together with the serializable entry types
 * those lists hold.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

[CreateAssetMenu(fileName = "CraftReceipt", menuName = "ScriptableObjects/Crafting/Receipt")]
public class BlacksmithReceipts : ScriptableObject
{
    [Tooltip("Standard/max forge fee. Fixed price when wealth pricing is disabled.")]
    public int coinsNeeded;
    public bool useWealthPricing;
    [Min(0)]
    public int minimumCoinCost;
    [Min(0)]
    public int lowWealthThreshold;
    [Min(1)]
    public int highWealthThreshold = 1;
    public ReceiptItem itemCrafted;
    public List<ReceiptItem> receiptItems;

    // Mga stat na ipinapakita sa upgrade decision panel para sa tier na ito.
    [Tooltip("Stats shown for this tier in the upgrade decision panel. Use the same statName spelling on every tier of a family so the current/upgraded columns align line by line.")]
    public List<WeaponStatEntry> stats;

    /// <summary>
    /// False for a null or empty material list.
    /// </summary>
    public bool RequiresMaterials =>
        receiptItems != null && receiptItems.Count > 0;
}

[System.Serializable]
public class WeaponStatEntry
{
    public string statName;
    public string statValue;
}

/// <summary>
/// ReceiptItem is a reference type, so GetHealthData matches the same instance, not an equal copy.
/// </summary>
[System.Serializable]
public class ReceiptItem
{
    public int itemQuantity;
    /// <summary>
    /// Read from itemCrafted by BlacksmithSettingsSO.GetWeaponLevel.
    /// </summary>
    public int weaponLevel;
    public InventoryItem inventoryItem;
}
