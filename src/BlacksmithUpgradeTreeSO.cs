using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// Data for one weapon family shown in the blacksmith upgrade store. Each family
/// has an ordered chain of tiers (tier 0 = the base item, tier 1..N = the item
/// each tier receipt crafts).
/// Created via RightClick > Create > ScriptableObjects > Crafting > Weapon Upgrade Tree.
/// </summary>
[CreateAssetMenu(fileName = "WeaponUpgradeTree", menuName = "ScriptableObjects/Crafting/Weapon Upgrade Tree")]
public class BlacksmithUpgradeTreeSO : ScriptableObject
{
    public BlacksmithWeaponFamily weaponFamily;

    public string weaponDisplayName;

    [Tooltip("True for the starting weapon (peinilla) that every player owns. When false the weapon stays hidden behind the LockedWeapon placeholder until the player owns baseItem or any tier item.")]
    public bool alwaysUnlocked;

    [Tooltip("Tier 0 item that unlocks this weapon. For special weapons this is the item an NPC hands over (see NPCSpecialWeaponUnlockInteractable). Ignored when alwaysUnlocked is true.")]
    public InventoryItem baseItem;

    [Tooltip("Stats shown for the base (tier 0) weapon in the upgrade decision panel. Use the same statName spelling as the tier receipts so the columns align.")]
    public List<WeaponStatEntry> baseStats;

    [Tooltip("Receipts in tier order (first entry = first upgrade above the base weapon).")]
    public List<BlacksmithReceipts> tierReceipts;

    /// <summary>Number of upgrade tiers (excluding the base item).</summary>
    public int TierCount => tierReceipts == null ? 0 : tierReceipts.Count;

    /// <summary>
    /// Gets the receipt that crafts the tier at <paramref name="index"/>, or null
    /// when out of range.
    /// </summary>
    public BlacksmithReceipts GetTierReceipt(int index)
    {
        // A null list, a negative index or one past the end all return null instead of throwing,
        // so callers treat null as "no such tier".
        if (tierReceipts == null || index < 0 || index >= tierReceipts.Count)
        {
            return null;
        }

        return tierReceipts[index];
    }

    /// <summary>Gets the item produced by the tier at <paramref name="index"/>.</summary>
    public InventoryItem GetTierItem(int index)
    {
        BlacksmithReceipts receipt = GetTierReceipt(index);
        // Returns null when the receipt or its crafted entry is unset, so a half-configured tier
        // never throws here.
        return (receipt != null && receipt.itemCrafted != null) ? receipt.itemCrafted.inventoryItem : null;
    }

    /// <summary>
    /// Gets the upgrade decision panel stat list for the tier at
    /// <paramref name="index"/>. A negative index returns the base weapon stats.
    /// Index 0..TierCount-1 returns the stats of that tier's receipt.
    /// </summary>
    public List<WeaponStatEntry> GetTierStats(int index)
    {
        // Any negative index means the base weapon. For example, -1 returns baseStats and 0
        // returns the first receipt's stats.
        if (index < 0)
        {
            return baseStats;
        }

        BlacksmithReceipts receipt = GetTierReceipt(index);
        // An index past the last tier returns null, not baseStats.
        return receipt != null ? receipt.stats : null;
    }
}
