/*
 * A pickup standing for a recipe's local stock. Configure binds it to a property, a recipe and an
 * item worth at least one unit. A successful pick takes the picked quantity off that recipe's
 * stock ledger and logs a warning if the ledger held less than was collected.
 */
using UnityEngine;

/// <summary>Pickups for the visible local stock; each pickup represents its recipe quantity.</summary>
public sealed class PropertyProductionItemPicker : ItemPickerExtended
{
    private FarmSettingsSO _settings;
    private string _recipeId;

    public void Configure(FarmSettingsSO settings, string recipeId,
        MoreMountains.InventoryEngine.InventoryItem item, int representedQuantity)
    {
        _settings = settings;
        _recipeId = recipeId;
        Item = item;
        Quantity = Mathf.Max(1, representedQuantity);
        RemainingQuantity = Quantity;
        LootSource = MoreMountains.InventoryEngine.ItemSourceType.Farm;
        DisableObjectWhenDepleted = true;
    }

    protected override void PickSuccess()
    {
        base.PickSuccess();
        if (PropertyProductionService.RemoveLocalStock(_settings, _recipeId, _pickedQuantity) < _pickedQuantity)
            Debug.LogWarning($"[PropertyProductionItemPicker] Stock ledger was lower than the collected quantity on {_recipeId}.", this);
    }
}
