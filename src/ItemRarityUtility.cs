using MoreMountains.InventoryEngine;

/// <summary>
/// One place for an item's rarity and its names: the rarity comes from InventoryDetails, so the
/// details panels, the backpack sort and the pickup sounds always agree.
/// </summary>
public static class ItemRarityUtility
{
    public static ItemRarity Resolve(InventoryItem item)
    {
        return InventoryDetails.ResolveRarity(item);
    }

    /// <summary>
    /// Name shown to the player; empty for None, which hides the rarity badge.
    /// </summary>
    public static string GetSpanishDisplayName(ItemRarity rarity)
    {
        switch (rarity)
        {
            case ItemRarity.Common: return "Común";
            case ItemRarity.Rare: return "Raro";
            case ItemRarity.Epic: return "Épico";
            case ItemRarity.Legendary: return "Legendario";
            case ItemRarity.Mythical: return "Mítico";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Culture-free name for events and telemetry, e.g. "Epic".
    /// </summary>
    public static string GetCanonicalName(ItemRarity rarity)
    {
        return rarity.ToString();
    }
}
