/*
 * Admin-panel actions for properties: counting an item in the player's inventory, toggling a
 * property's production goal, finding which catalog tasks consume given items, and moving items
 * between the player's inventory and a property's pantry or recipe output stock. Track and
 * Transfer both refuse until management is unlocked. On success they write state back through the
 * storage singleton and then send the production-changed notification for the source property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>Small actions used by the one property admin panel.</summary>
public static class PropertyManagementActions
{
    /// <summary>
    /// One material demand: a task on a property that needs an item, with all its matching material
    /// rows summed into one quantity.
    /// </summary>
    public sealed class ExpansionUse
    {
        public FarmSettingsSO Property;
        public FarmTaskSO Task;
        public InventoryItem Item;
        public int Quantity;
    }

    /// <summary>
    /// Looks in the item's target inventory for "Player1"; a null item or a missing inventory
    /// counts as zero.
    /// </summary>
    public static int InventoryCount(InventoryItem item)
        => item == null ? 0
            : Inventory.FindInventory(item.TargetInventoryName, "Player1")?
                  .GetQuantity(item.ItemID) ?? 0;

    public static bool Track(FarmSettingsSO source, ExpansionUse use, out string message)
    {
        message = "No se pudo actualizar el objetivo.";
        var storage = PropertiesStorage.Instance;
        if (storage == null || source == null || use?.Property == null || use.Task == null)
            return false;
        var state = storage.GetState(source);
        if (!PropertyProductionService.IsManagementUnlocked(source, state)) return false;

        var id = PropertyCatalogSO.GetPropertyId(use.Property);
        // Tracking the goal that is already saved clears it, so a second identical call toggles
        // the goal off.
        var retrack = state.productionGoalPropertyId == id
                      && state.productionGoalTaskId == use.Task.taskId;
        state.productionGoalPropertyId = retrack ? null : id;
        state.productionGoalTaskId = retrack ? null : use.Task.taskId;
        storage.SetState(source, state, true);
        PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(source));
        message = retrack ? "Objetivo eliminado." : "Objetivo guardado. No reserva ni consume productos.";
        return true;
    }

    public static List<ExpansionUse> ExpansionUses(PropertyCatalogSO catalog, IEnumerable<InventoryItem> items)
    {
        var ids = new HashSet<string>(
            items.Where(i => i != null).Select(i => i.ItemID), StringComparer.Ordinal);
        var result = new List<ExpansionUse>();
        if (catalog == null) return result;

        foreach (var source in catalog.Properties)
        {
            if (source?.settings?.allTasks == null) continue;
            // Distinct keeps a task listed twice on one property from being reported twice.
            foreach (var task in source.settings.allTasks.Where(t => t != null).Distinct())
            {
                if (task.materials == null) continue;
                foreach (var group in task.materials
                    .Where(m => m?.item != null && m.quantity > 0 && ids.Contains(m.item.ItemID))
                    .GroupBy(m => m.item.ItemID))
                    result.Add(new ExpansionUse
                    {
                        Property = source.settings,
                        Task = task,
                        Item = group.First().item,
                        Quantity = (int)Math.Min(
                            int.MaxValue, group.Sum(m => (long)m.quantity))
                    });
            }
        }
        return result;
    }

    /// <summary>Transfers only between a source and production pantry; capacities stay
    /// intact and every mutation uses a collector.</summary>
    public static bool Transfer(FarmSettingsSO settings, InventoryItem item, int requested,
        bool deposit, string outputRecipeId, out string message)
    {
        message = "No se pudo transferir el producto.";
        var storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || item == null || requested <= 0) return false;
        var state = storage.GetState(settings);
        if (!PropertyProductionService.IsManagementUnlocked(settings, state))
        { message = "Falta desbloquear la administración."; return false; }

        var target = Inventory.FindInventory(item.TargetInventoryName, "Player1");
        if (target == null) { message = "El inventario no está disponible."; return false; }
        // A non-empty recipe id means the item leaves that recipe's output stock rather than the
        // ingredient pantry.
        var representsOutput = !string.IsNullOrEmpty(outputRecipeId);
        var outputRecipe = representsOutput
            ? settings.productionRecipes?.Find(r => r != null && r.recipeId == outputRecipeId && r.outputItem?.ItemID == item.ItemID)
            : null;
        var outputState = representsOutput
            ? state.productionRecipes?.Find(r => r != null && r.recipeId == outputRecipeId)
            : null;
        // Output stock can only be collected. The authored recipe, whose output must be this item,
        // and its saved state must both exist.
        if (representsOutput && (deposit || outputRecipe == null || outputState == null)) return false;
        if (!representsOutput && deposit
            && !PropertySupplyService.AcceptedIngredients(settings, state)
                .Any(i => i.ItemID == item.ItemID))
            return false;

        var storedForItem = PropertySupplyService.PantryQuantity(state, item);
        // Deposits draw from the player's inventory; withdrawals draw from the recipe's local
        // stock or the pantry count for the item.
        var source = deposit ? target.GetQuantity(item.ItemID)
                   : representsOutput ? outputState.localStock : storedForItem;
        // Deposit room is free pantry space, so capacity 20 with 15 stored leaves 5; withdrawal
        // room is the stackable slots the inventory reports.
        var capacity = deposit
            ? Math.Max(0, settings.ingredientCapacity - storedForItem)
            : target.NumberOfStackableSlots(item.ItemID, item.MaximumStack);
        // Requested 10, source 8 and capacity 5 moves 5. At zero, the message names whether the
        // source or the destination blocked.
        var quantity = Math.Min(requested, Math.Min(source, capacity));
        if (quantity <= 0)
        {
            message = source <= 0 ? "No hay unidades disponibles en el origen."
                : deposit ? "La despensa está llena." : "No hay espacio en tu inventario.";
            return false;
        }

        // Every save in the batch is grouped, and finally closes the batch even when the inventory
        // call fails and the method returns early.
        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            // The inventory is changed first; if it refuses, neither the pantry nor the output
            // stock is touched.
            if (deposit
                    ? !target.RemoveItemByID(item.ItemID, quantity)
                    : !target.AddItem(item, quantity))
                return false;
            if (representsOutput) outputState.localStock -= quantity;
            else
            {
                state.productionIngredients ??= new List<SupplyChainStock>();
                SupplyChainProductionCalculator.Add(
                    state.productionIngredients, item.ItemID, deposit ? quantity : -quantity);
            }
            storage.SetState(settings, state, true);
            GallaTix.GarsaTo.Gameplay.LevelTransitions.LevelTransitionPersistenceRoutine
                .CommitGameplayInventories();
        }
        finally { MMSaveLoadManagerMethodJson.EndBatch(); }
        // Prefs are flushed only after the batch closes, then listeners hear about this property.
        PlayerPrefs.Save();
        PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(settings));
        message = $"{(deposit ? "Depositaste" : "Recogiste")} {quantity} {item.ItemName}.";
        return true;
    }
}
