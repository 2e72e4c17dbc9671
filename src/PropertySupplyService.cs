/*
 * Static helpers that move production ingredients between the player's inventory and a property's
 * pantry held in FarmDataSave, choose the active recipe, run nightly ingredient routes between
 * properties and settle customer orders for coins. Each player-facing mutation fetches state from
 * PropertiesStorage.Instance, checks that management is unlocked, changes the state and ends in
 * Save, which stores it and notifies listeners with the property id. Inventory changes, the save
 * and the inventory commit sit inside one BeginBatch/EndBatch pair, and PlayerPrefs.Save runs
 * after the batch closes. Requirements is the shared validator for ingredient lists, and callers
 * treat its null result as failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

public static class PropertySupplyService
{
    /// <summary>
    /// True when the property offers any business feature: a single production line, a recipe with
    /// at least one input, any customer order or any ingredient route. Null lists count as empty.
    /// </summary>
    public static bool HasBusinessMenu(FarmSettingsSO settings)
    {
        return settings != null && (settings.singleProductionLine ||
            settings.productionRecipes?.Exists(r => r != null && r.inputs?.Count > 0) == true ||
            settings.customerOrders?.Count > 0 || settings.ingredientRoutes?.Count > 0);
    }

    /// <summary>
    /// Requires an owned property. A null task list or null task entries pass, so an owned property
    /// with no tasks returns true, while a null completedTaskIds fails any non-null task.
    /// </summary>
    public static bool TasksComplete(FarmDataSave state, List<FarmTaskSO> tasks)
    {
        return state != null && state.isOwned &&
            (tasks == null || tasks.TrueForAll(t => t == null || state.completedTaskIds?.Contains(t.taskId) == true));
    }

    /// <summary>
    /// Prefers the saved recipe id when that recipe is still valid and unlocked, otherwise falls
    /// back to the first valid, unlocked recipe in list order. Returns null when none qualifies.
    /// </summary>
    public static PropertyProductionRecipe SelectedRecipe(FarmSettingsSO settings, FarmDataSave state)
    {
        var recipes = settings?.productionRecipes;
        var selected = recipes?.Find(r =>
            r != null && r.recipeId == state.selectedProductionRecipeId &&
            PropertyProductionService.IsRecipeValidAndUnlocked(r, state));
        return selected ?? recipes?.Find(r =>
            PropertyProductionService.IsRecipeValidAndUnlocked(r, state));
    }

    /// <summary>
    /// Only single-line properties may switch recipe, and only to one listed in their own settings
    /// that is valid and unlocked for the current state. Success persists the choice.
    /// </summary>
    public static bool SelectRecipe(FarmSettingsSO settings, PropertyProductionRecipe recipe)
    {
        var storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || !settings.singleProductionLine ||
            !settings.productionRecipes.Contains(recipe)) return false;
        var state = storage.GetState(settings);
        if (!PropertyProductionService.IsManagementUnlocked(settings, state) ||
            !PropertyProductionService.IsRecipeValidAndUnlocked(recipe, state)) return false;
        state.selectedProductionRecipeId = recipe.recipeId;
        Save(settings, state);
        return true;
    }

    /// <summary>
    /// Merges inputs into per-item-ID totals with ordinal keys, so two entries of 2 and 3 for the
    /// same ID give 5. A null list yields an empty map, but any entry without an item, with a blank
    /// ID or with a quantity below 1 makes the whole result null.
    /// </summary>
    public static Dictionary<string, int> Requirements(List<SupplyChainIngredient> inputs)
    {
        var r = new Dictionary<string, int>(StringComparer.Ordinal);
        if (inputs == null) return r;
        foreach (var input in inputs)
        {
            if (input?.item == null || string.IsNullOrWhiteSpace(input.item.ItemID) || input.quantity < 1)
                return null;
            r.TryGetValue(input.item.ItemID, out var q);
            r[input.item.ItemID] = q + input.quantity;
        }
        return r;
    }

    /// <summary>
    /// A null item counts as zero stored units.
    /// </summary>
    public static int PantryQuantity(FarmDataSave state, InventoryItem item) =>
        item == null ? 0 : SupplyChainProductionCalculator.Quantity(state.productionIngredients, item.ItemID);

    /// <summary>
    /// Malformed inputs (null requirements) fail. An empty or null input list passes, because All
    /// over an empty map is true.
    /// </summary>
    public static bool HasIngredients(FarmDataSave state, List<SupplyChainIngredient> inputs)
    {
        var required = Requirements(inputs);
        return required != null && required.All(
            pair => SupplyChainProductionCalculator.Quantity(state.productionIngredients, pair.Key) >= pair.Value);
    }

    /// <summary>
    /// The check runs first, so nothing is subtracted unless every total is covered.
    /// </summary>
    public static bool ConsumeIngredients(FarmDataSave state, List<SupplyChainIngredient> inputs)
    {
        if (!HasIngredients(state, inputs)) return false;
        state.productionIngredients ??= new List<SupplyChainStock>();
        foreach (var pair in Requirements(inputs))
            SupplyChainProductionCalculator.Add(state.productionIngredients, pair.Key, -pair.Value);
        return true;
    }

    /// <summary>
    /// Distinct input items across every valid, unlocked recipe, deduplicated by ItemID with the
    /// first occurrence kept. Deposit and the nightly transfer use this list to decide which items
    /// the pantry accepts.
    /// </summary>
    public static List<InventoryItem> AcceptedIngredients(FarmSettingsSO settings, FarmDataSave state)
    {
        return settings.productionRecipes
            .Where(r => PropertyProductionService.IsRecipeValidAndUnlocked(r, state) && r.inputs != null)
            .SelectMany(r => r.inputs).Where(i => i?.item != null)
            .Select(i => i.item).GroupBy(i => i.ItemID).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Moves exactly one unit of an accepted ingredient from the player's inventory into the
    /// pantry. The failure message is set up front so every early return carries it.
    /// </summary>
    public static bool Deposit(FarmSettingsSO settings, InventoryItem item, out string message)
    {
        message = "No hay ingredientes disponibles o espacio en la despensa.";
        var storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || item == null) return false;
        var state = storage.GetState(settings);
        if (!PropertyProductionService.IsManagementUnlocked(settings, state) ||
            !AcceptedIngredients(settings, state).Contains(item)) return false;
        var inventory = Inventory.FindInventory(item.TargetInventoryName, "Player1");
        // Capacity is clamped to at least 1, so a zero or negative ingredientCapacity still admits
        // one unit. A pantry already at capacity refuses more.
        if (inventory == null || inventory.GetQuantity(item.ItemID) < 1 ||
            PantryQuantity(state, item) >= Mathf.Max(1, settings.ingredientCapacity)) return false;
        // EndBatch runs in finally, so the batch is closed even when removal fails and the method
        // returns early.
        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            // The item is removed before the pantry is credited, so a failed removal leaves both
            // sides unchanged.
            if (!inventory.RemoveItemByID(item.ItemID, 1)) return false;
            state.productionIngredients ??= new List<SupplyChainStock>();
            SupplyChainProductionCalculator.Add(state.productionIngredients, item.ItemID, 1);
            Save(settings, state);
            LevelTransitionPersistenceRoutine.CommitGameplayInventories();
        }
        finally { MMSaveLoadManagerMethodJson.EndBatch(); }
        // PlayerPrefs is flushed only on success and only after the batch has ended.
        PlayerPrefs.Save();
        message = "Depositaste 1 " + item.ItemName + ". Se usará en una tanda completa.";
        return true;
    }

    /// <summary>
    /// Mirrors Deposit: it returns one stored unit to the player when the pantry holds at least one
    /// and the target inventory has a stackable slot for it.
    /// </summary>
    public static bool Withdraw(FarmSettingsSO settings, InventoryItem item, out string message)
    {
        message = "No hay ingredientes guardados o espacio en tu inventario.";
        var storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || item == null) return false;
        var state = storage.GetState(settings);
        if (!PropertyProductionService.IsManagementUnlocked(settings, state) ||
            PantryQuantity(state, item) < 1) return false;
        var inventory = Inventory.FindInventory(item.TargetInventoryName, "Player1");
        if (inventory == null || inventory.NumberOfStackableSlots(item.ItemID, item.MaximumStack) < 1)
            return false;
        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            // The item is added to the inventory first, and the pantry is debited only when that
            // succeeds.
            if (!inventory.AddItem(item, 1)) return false;
            SupplyChainProductionCalculator.Add(state.productionIngredients, item.ItemID, -1);
            Save(settings, state);
            LevelTransitionPersistenceRoutine.CommitGameplayInventories();
        }
        finally { MMSaveLoadManagerMethodJson.EndBatch(); }
        PlayerPrefs.Save();
        message = "Retiraste 1 " + item.ItemName + ".";
        return true;
    }

    /// <summary>
    /// Enables or disables a route listed in this property's settings. Enabling also needs a source
    /// property whose management is unlocked; disabling skips that check.
    /// </summary>
    public static bool SetRoute(FarmSettingsSO settings, PropertyIngredientRoute route, bool enabled)
    {
        var storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || route == null || !settings.ingredientRoutes.Contains(route))
            return false;
        var state = storage.GetState(settings);
        if (!PropertyProductionService.IsManagementUnlocked(settings, state)) return false;
        if (enabled && (route.sourceProperty == null ||
            !PropertyProductionService.IsManagementUnlocked(route.sourceProperty,
                storage.GetState(route.sourceProperty)))) return false;
        state.enabledIngredientRoutes ??= new List<string>();
        // Removing the id before adding it keeps each route id in the enabled list at most once,
        // whether the call enables or disables.
        state.enabledIngredientRoutes.Remove(route.routeId);
        if (enabled) state.enabledIngredientRoutes.Add(route.routeId);
        Save(settings, state);
        return true;
    }

    /// <summary>
    /// Nightly pass over every catalog property that has routes, taken in ordinal property-id order
    /// so results don't depend on catalog order. A property is skipped when it is unowned, has
    /// already transferred for this marketDay or has already produced for it.
    /// </summary>
    public static void TransferPreviousStock(PropertiesStorage storage, int marketDay)
    {
        foreach (var settings in storage.Catalog.Properties.Select(e => e?.settings).Where(s =>
            s != null && s.ingredientRoutes?.Count > 0).OrderBy(
            PropertyCatalogSO.GetPropertyId, StringComparer.Ordinal))
        {
            var state = storage.GetState(settings);
            if (!state.isOwned || state.lastSupplyTransferDay >= marketDay ||
                state.lastProductionDay >= marketDay) continue;
            // The day is stamped before the unlock check, so a locked property is still marked as
            // handled for this day and stored.
            state.lastSupplyTransferDay = marketDay;
            if (!PropertyProductionService.IsManagementUnlocked(settings, state))
            {
                storage.SetState(settings, state, false);
                PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(settings));
                continue;
            }
            // Routes run in ordinal id order. A route is skipped when it has no source, points to
            // its own property or is not enabled, or when its source has already produced today or
            // is locked.
            foreach (var route in (settings.ingredientRoutes ?? new List<PropertyIngredientRoute>())
                .OrderBy(r => r?.routeId, StringComparer.Ordinal))
            {
                if (route?.sourceProperty == null || route.sourceProperty == settings ||
                    state.enabledIngredientRoutes?.Contains(route.routeId) != true) continue;
                var sourceState = storage.GetState(route.sourceProperty);
                if (sourceState.lastProductionDay >= marketDay ||
                    !PropertyProductionService.IsManagementUnlocked(route.sourceProperty, sourceState)) continue;
                var recipe = route.sourceProperty.productionRecipes?.Find(
                    r => r != null && r.recipeId == route.sourceRecipeId);
                // The source recipe's output moves only when this property accepts it as an
                // ingredient.
                if (recipe?.outputItem == null ||
                    !AcceptedIngredients(settings, state).Contains(recipe.outputItem)) continue;
                var local = sourceState.productionRecipes?.Find(
                    r => r != null && r.recipeId == route.sourceRecipeId);
                // Moves the smallest of the source's local stock, the per-night quantity (at least
                // 1) and the pantry's remaining room. Example: stock 5, quantityPerNight 3,
                // capacity 10 with 8 stored gives min(5, 3, 2) = 2.
                int move = Mathf.Min(local?.localStock ?? 0, Mathf.Max(1, route.quantityPerNight),
                    Mathf.Max(0, settings.ingredientCapacity - PantryQuantity(state, recipe.outputItem)));
                // A missing local recipe record yields zero stock and stops here, so local is
                // never dereferenced when null.
                if (move < 1) continue;
                local.localStock -= move;
                state.productionIngredients ??= new List<SupplyChainStock>();
                SupplyChainProductionCalculator.Add(state.productionIngredients, recipe.outputItem.ItemID, move);
                // The source is stored with the false flag and notified after each route; the
                // destination is stored once after all its routes.
                storage.SetState(route.sourceProperty, sourceState, false);
                PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(route.sourceProperty));
            }
            storage.SetState(settings, state, false);
            PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(settings));
        }
    }

    /// <summary>
    /// Returns the saved progress for the order, or a fresh record with zero deliveries that is not
    /// yet in the list.
    /// </summary>
    public static PropertyCustomerOrderSave OrderState(FarmDataSave state, string id)
    {
        var item = state.customerOrders?.Find(o => o != null && o.orderId == id);
        return item ?? new PropertyCustomerOrderSave { orderId = id };
    }

    /// <summary>
    /// Limit and cooldown are both clamped to at least 1, and the first delivery needs no wait.
    /// Example: deliveryLimit 3, cooldownNights 2 and two deliveries, the last on day 4, allow the
    /// next on day 6 or later.
    /// </summary>
    public static bool CanDeliverOrder(FarmDataSave state, PropertyCustomerOrder order, int day)
    {
        if (order == null || !TasksComplete(state, order.prerequisiteTasks)) return false;
        var s = OrderState(state, order.orderId);
        return s.deliveries < Mathf.Max(1, order.deliveryLimit)
            && (s.deliveries == 0 || day >= s.lastDeliveryDay + Mathf.Max(1, order.cooldownNights));
    }

    /// <summary>
    /// Trades the order's input items for common money. All checks, including room for the coins
    /// and every item quantity, run before anything is removed.
    /// </summary>
    public static bool FulfillOrder(FarmSettingsSO settings, PropertyCustomerOrder order, out string message)
    {
        message = "Faltan suministros, mejoras o una noche de espera; el encargo también puede estar terminado.";
        var storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || order == null || !settings.customerOrders.Contains(order)) return false;
        var state = storage.GetState(settings);
        int day = RegionalMarketDemandStateStore.CurrentDay;
        if (!PropertyProductionService.IsManagementUnlocked(settings, state) ||
            !CanDeliverOrder(state, order, day) ||
            MoneyHandler.instance == null || !MoneyHandler.instance.TryGetCoinsQuantity(out int coins) ||
            !MMSingleton<LevelManager>.HasInstance || LevelManager.Instance.Players == null ||
            LevelManager.Instance.Players.Count == 0 || LevelManager.Instance.Players[0] == null) return false;

        var coin = MoneyHandler.instance.CoinReference;
        var coinTarget = coin != null ? Inventory.FindInventory(coin.TargetInventoryName, "Player1") : null;
        // The coin inventory must have enough stackable room for the full payment before any item
        // is taken.
        if (coinTarget == null || coinTarget.NumberOfStackableSlots(coin.ItemID, coin.MaximumStack) < order.commonPayment)
            return false;
        var required = Requirements(order.inputs);
        if (required == null || required.Count == 0 || order.commonPayment < 1) return false;
        // Records one (inventory, item, quantity) entry per required ID so removals can be undone
        // if a later one fails.
        var removals = new List<(Inventory inventory, InventoryItem item, int quantity)>();
        foreach (var pair in required)
        {
            // Takes the first input entry with the ID to get its InventoryItem; Requirements has
            // already ensured every entry has an item.
            var item = order.inputs.Find(i => i.item.ItemID == pair.Key).item;
            var inventory = Inventory.FindInventory(item.TargetInventoryName, "Player1");
            if (inventory == null || inventory.GetQuantity(pair.Key) < pair.Value) return false;
            removals.Add((inventory, item, pair.Value));
        }
        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            int removed = 0;
            foreach (var entry in removals)
            {
                if (!entry.inventory.RemoveItemByID(entry.item.ItemID, entry.quantity))
                {
                    // Re-adds the quantities of the entries already removed before reporting
                    // failure.
                    for (int i = 0; i < removed; i++) removals[i].inventory.AddItem(removals[i].item, removals[i].quantity);
                    return false;
                }
                removed++;
            }
            // saved may be the fresh record from OrderState, so it is appended only when the list
            // doesn't already hold it.
            var saved = OrderState(state, order.orderId);
            saved.deliveries++; saved.lastDeliveryDay = day;
            state.customerOrders ??= new List<PropertyCustomerOrderSave>();
            if (!state.customerOrders.Contains(saved)) state.customerOrders.Add(saved);
            MoneyHandler.instance.AddCommonMoney(order.commonPayment, ItemSourceType.Pickup);
            Save(settings, state);
            LevelTransitionPersistenceRoutine.CommitGameplayInventories();
        }
        finally { MMSaveLoadManagerMethodJson.EndBatch(); }
        PlayerPrefs.Save();
        message = $"Entrega completa. Recibiste ${order.commonPayment}.";
        return true;
    }

    /// <summary>
    /// Stores the state with the true flag and notifies listeners of the property's id. Each
    /// player-facing mutation here ends with this call.
    /// </summary>
    private static void Save(FarmSettingsSO settings, FarmDataSave state)
    {
        PropertiesStorage.Instance.SetState(settings, state, true);
        PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(settings));
    }
}
