using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;

/// <summary>
/// Keeps the best shoes the player owns in the game save, so the run upgrade survives a load
/// before the inventories exist. The saved shoes are only ever replaced by better ones.
/// </summary>
public static class ShoeSaveSync
{
    private const string ShoesInventoryName = "KoalaKeyInventory";
    private const string DefaultPlayerId = "Player1";

    public static void SyncBestShoesToGameSave(GameDataSaver gameSave)
    {
        ShoeInventory best = FindBestOwnedShoes();
        if (gameSave == null || best == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(gameSave.bestShoeItemId) && best.shoeLevel <= gameSave.bestShoeLevel)
        {
            return;
        }

        gameSave.bestShoeItemId = best.ItemID;
        gameSave.bestShoeLevel = best.shoeLevel;
        gameSave.bestShoeRunSpeed = best.runSpeed;
        gameSave.bestShoeRunAnimationSpeedMultiplier = best.runAnimationSpeedMultiplier;
    }

    public static void ClearSavedShoes(GameDataSaver gameSave)
    {
        if (gameSave == null)
        {
            return;
        }

        gameSave.bestShoeItemId = null;
        gameSave.bestShoeLevel = 0;
        gameSave.bestShoeRunSpeed = 0f;
        gameSave.bestShoeRunAnimationSpeedMultiplier = 0f;
    }

    /// <summary>
    /// Highest shoe level in the first player's key inventory; the earlier slot wins a tie.
    /// </summary>
    private static ShoeInventory FindBestOwnedShoes()
    {
        string playerId = LevelManager.HasInstance && LevelManager.Instance.Players != null
            && LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null
            ? LevelManager.Instance.Players[0].PlayerID
            : DefaultPlayerId;
        Inventory inventory = Inventory.FindInventory(ShoesInventoryName, playerId);
        if (inventory == null || inventory.Content == null)
        {
            return null;
        }

        ShoeInventory best = null;
        foreach (InventoryItem item in inventory.Content)
        {
            if (item is ShoeInventory shoes && (best == null || shoes.shoeLevel > best.shoeLevel))
            {
                best = shoes;
            }
        }

        return best;
    }
}
