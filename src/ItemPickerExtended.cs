using MoreMountains.InventoryEngine;

/// <summary>
/// Item picker that tags its pick with where the loot came from, so wallets, alerts and telemetry
/// that read MMInventoryEvent.Source can tell pickups apart.
/// </summary>
public class ItemPickerExtended : ItemPicker
{
    public ItemSourceType LootSource = ItemSourceType.WorldPickup;

    public override void Pick(string targetInventoryName, string playerID = "Player1")
    {
        FindTargetInventory(targetInventoryName, playerID);
        if (_targetInventory == null || Item == null || !Pickable())
        {
            return;
        }

        DetermineMaxQuantity();
        // Nothing fits: no event, no success, the pickup stays.
        if (_pickedQuantity <= 0)
        {
            return;
        }

        MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, Item.TargetInventoryName, Item, _pickedQuantity, 0, playerID, LootSource);
        if (Item.Pick(playerID))
        {
            RemainingQuantity -= _pickedQuantity;
            PickSuccess();
            DisableObjectIfNeeded();
        }
    }
}
