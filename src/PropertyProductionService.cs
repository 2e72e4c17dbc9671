/*
 * Runs the nightly production pass for owned properties and provides the mode, contract and stock
 * operations on a property's saved FarmDataSave. ProcessAllOwnedProperties wraps the night in one
 * save batch. The night reconciles the bakery pilot, transfers earlier stock between properties,
 * and processes each owned property at most once per market day before saving and advancing the
 * bakery pilot. Within a property, each eligible recipe advances a cycle counter, and a finished
 * cycle consumes inputs and pays matching contracts. The bakery pilot may then reserve part of the
 * output, and the rest is sold, shipped to the player's inventory or kept as local stock,
 * depending on the mode. State changes raise PropertyProductionChanged, and recipe, contract and
 * task ids are matched trimmed and case-insensitively.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

/// <summary>
/// Applies elapsed nightly production while preserving the existing task, inventory and wallet services.
/// </summary>
public static class PropertyProductionService
{
    /// <summary>
    /// Player id used both to find the target inventory and in the Pick event.
    /// </summary>
    private const string DefaultPlayerId = "Player1";

    public static void ProcessAllOwnedProperties(int marketDay)
    {
        // EndBatch sits in finally so the batch is closed even if processing throws;
        // PlayerPrefs.Save runs only after a normal finish.
        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            ProcessNight(marketDay);
            LevelTransitionPersistenceRoutine.CommitGameplayInventories();
        }
        finally
        {
            MMSaveLoadManagerMethodJson.EndBatch();
        }
        PlayerPrefs.Save();
    }

    private static void ProcessNight(int marketDay)
    {
        BakeryPilotService.ReconcileMilestone();

        PropertiesStorage storage = PropertiesStorage.GetOrCreate();
        PropertyCatalogSO catalog = storage != null ? storage.Catalog : null;
        if (storage == null || catalog == null || catalog.Properties == null)
        {
            // The bakery pilot still advances when there is no storage or catalog.
            BakeryPilotService.AdvanceNight(marketDay);
            return;
        }

        PropertySupplyService.TransferPreviousStock(storage, marketDay);
        for (int entryIndex = 0; entryIndex < catalog.Properties.Count; entryIndex++)
        {
            FarmSettingsSO settings = catalog.Properties[entryIndex]?.settings;
            if (settings == null || settings.productionRecipes == null || settings.productionRecipes.Count == 0)
                continue;

            FarmDataSave state = storage.GetState(settings);
            // Skips unowned properties and any day not later than the last processed one, so a
            // second call for the same marketDay does nothing. A gap of several days still runs
            // ProcessProperty once, i.e. one cycle tick.
            if (!state.isOwned || state.lastProductionDay >= marketDay) continue;

            // Process every owned recipe chain in one property state mutation.
            // Cross-property ingredients only flow through PropertySupplyService.TransferPreviousStock
            // above, avoiding interdependent pass-order bugs for same-night seeding.
            ProcessProperty(settings, state);
            state.lastProductionDay = marketDay;
            // Not saved per property; the single SaveProperties call after the loop writes them
            // all.
            storage.SetState(settings, state, saveImmediately: false);
            PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(settings));
        }

        storage.SaveProperties();

        BakeryPilotService.AdvanceNight(marketDay);
    }

    /// <summary>
    /// True only for an owned property that is either unlocked by default or has completed every
    /// listed task. An empty or null task list means locked, and null task entries are ignored.
    /// </summary>
    public static bool IsManagementUnlocked(
        FarmSettingsSO settings,
        FarmDataSave state)
    {
        if (settings == null || state == null || !state.isOwned) return false;
        if (settings.productionManagementAvailableByDefault) return true;
        if (settings.productionManagementUnlockTasks == null
            || settings.productionManagementUnlockTasks.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < settings.productionManagementUnlockTasks.Count; i++)
        {
            var task = settings.productionManagementUnlockTasks[i];
            if (task != null && !ContainsTask(state.completedTaskIds, task.taskId))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Uses Instance rather than GetOrCreate, so it returns false when no storage exists; the mode
    /// is saved at once and announced.
    /// </summary>
    public static bool SetMode(FarmSettingsSO settings, PropertyProductionMode mode)
    {
        PropertiesStorage storage = PropertiesStorage.Instance;
        if (storage == null || settings == null) return false;

        FarmDataSave state = storage.GetState(settings);
        if (!IsManagementUnlocked(settings, state)) return false;

        state.productionMode = mode;
        storage.SetState(settings, state);
        PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(settings));
        return true;
    }

    /// <summary>
    /// Rejects offers that are not among this property's offers, whose prerequisites are
    /// incomplete, or whose id matches an active contract. Stored amounts are raised to at least 1.
    /// Finished contracts are pruned nightly, after which the same offer can be accepted again.
    /// </summary>
    public static bool AcceptContract(
        FarmSettingsSO settings,
        PropertySupplyContractOffer offer)
    {
        PropertiesStorage storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || offer == null
            || string.IsNullOrWhiteSpace(offer.contractId)) return false;

        FarmDataSave state = storage.GetState(settings);
        if (!IsManagementUnlocked(settings, state)
            || !PropertySupplyService.TasksComplete(state, offer.prerequisiteTasks)
            || settings.supplyContractOffers == null
            || !settings.supplyContractOffers.Contains(offer)) return false;

        state.activeSupplyContracts ??= new List<PropertySupplyContractSave>();
        if (state.activeSupplyContracts.Exists(contract =>
                contract != null && Same(contract.contractId, offer.contractId)))
        {
            return false;
        }

        state.activeSupplyContracts.Add(new PropertySupplyContractSave
        {
            contractId = offer.contractId.Trim(),
            recipeId = offer.recipeId?.Trim(),
            quantityPerDelivery = Mathf.Max(1, offer.quantityPerDelivery),
            deliveriesRemaining = Mathf.Max(1, offer.deliveryCount),
            fixedUnitPrice = Mathf.Max(1, offer.fixedUnitPrice)
        });
        storage.SetState(settings, state);
        return true;
    }

    public static int GetLocalStock(FarmSettingsSO settings, string recipeId)
    {
        PropertiesStorage storage = PropertiesStorage.Instance;
        if (storage == null || settings == null) return 0;
        // GetRecipeState adds a zero-stock record when none exists. The state is not saved back
        // here, so unknown recipes read as 0.
        return GetRecipeState(storage.GetState(settings), recipeId).localStock;
    }

    public static int RemoveLocalStock(
        FarmSettingsSO settings,
        string recipeId,
        int quantity)
    {
        PropertiesStorage storage = PropertiesStorage.Instance;
        if (storage == null || settings == null || quantity <= 0) return 0;

        FarmDataSave state = storage.GetState(settings);
        PropertyProductionRecipeSave recipeState = GetRecipeState(state, recipeId);
        // Removes no more than is held and returns the real amount, e.g. stock 4 and a request for
        // 10 removes and returns 4.
        int removed = Mathf.Min(recipeState.localStock, quantity);
        if (removed <= 0) return 0;

        recipeState.localStock -= removed;
        storage.SetState(settings, state);
        PropertyProductionChanged.Notify(PropertyCatalogSO.GetPropertyId(settings));
        return removed;
    }

    private static void ProcessProperty(FarmSettingsSO settings, FarmDataSave state)
    {
        // Reset each processed night, so it reports that night's income only.
        state.lastProductionRevenue = 0;
        state.productionRecipes ??= new List<PropertyProductionRecipeSave>();
        state.activeSupplyContracts ??= new List<PropertySupplyContractSave>();
        if (settings.productionRecipes == null) return;

        // Checked once per property; while locked, the saved mode is ignored and output goes to
        // local stock.
        bool unlocked = IsManagementUnlocked(settings, state);
        for (int recipeIndex = 0;
             recipeIndex < settings.productionRecipes.Count;
             recipeIndex++)
        {
            var recipe = settings.productionRecipes[recipeIndex];
            if (!IsRecipeValidAndUnlocked(recipe, state)) continue;
            // With a single production line, only the recipe returned by SelectedRecipe runs.
            if (settings.singleProductionLine &&
                recipe != PropertySupplyService.SelectedRecipe(settings, state))
            {
                continue;
            }

            PropertyProductionRecipeSave recipeState = GetRecipeState(state, recipe.recipeId);
            bool requiresIngredients = recipe.inputs != null && recipe.inputs.Count > 0;
            // Recipes with inputs stall, with no cycle progress, when ingredients are missing or a
            // full cycle would overflow local stock, e.g. stock 9 plus 2 per cycle exceeds a
            // maximum of 10. Recipes without inputs keep producing, and AddLocalStock discards the
            // overflow.
            if (requiresIngredients &&
                (!PropertySupplyService.HasIngredients(state, recipe.inputs) ||
                 recipeState.localStock + Mathf.Max(1, recipe.quantityPerCycle) >
                     Mathf.Max(1, recipe.maxLocalStock)))
            {
                continue;
            }

            // With cycleNights 3, nights one and two only count up; night three resets to 0 and
            // produces. Ingredients are checked every night but consumed only on the producing
            // night.
            recipeState.cycleProgress++;
            if (recipeState.cycleProgress < Mathf.Max(1, recipe.cycleNights)) continue;

            recipeState.cycleProgress = 0;
            if (requiresIngredients)
                PropertySupplyService.ConsumeIngredients(state, recipe.inputs);
            int quantity = Mathf.Max(1, recipe.quantityPerCycle);

            // Contracts are paid first at their fixed prices, then the bakery pilot takes its
            // share, and only the remainder goes to the mode.
            quantity = FulfillContracts(settings, state, recipe, quantity);
            quantity = BakeryPilotService.ReserveNewFlour(settings, recipe.outputItem, quantity);

            if (quantity <= 0) continue;

            PropertyProductionMode requestedMode = unlocked
                ? state.productionMode
                : PropertyProductionMode.LocalStock;

            switch (requestedMode)
            {
                case PropertyProductionMode.AutomaticSale:
                    // When the sale yields nothing or cannot be credited, the units are kept as
                    // local stock instead.
                    if (TrySell(settings, recipe.outputItem, quantity, out int revenue))
                    {
                        state.lastProductionRevenue += revenue;
                    }
                    else
                    {
                        AddLocalStock(recipe, recipeState, quantity);
                    }
                    break;

                case PropertyProductionMode.ShipToInventory:
                    int delivered = DeliverToInventory(recipe.outputItem, quantity);
                    // Units the inventory had no room for are kept as local stock.
                    AddLocalStock(recipe, recipeState, quantity - delivered);
                    break;

                default:
                    AddLocalStock(recipe, recipeState, quantity);
                    break;
            }
        }

        // Contracts with no deliveries left are dropped after all recipes have run.
        state.activeSupplyContracts.RemoveAll(contract =>
            contract == null || contract.deliveriesRemaining <= 0);
    }

    private static int FulfillContracts(
        FarmSettingsSO settings,
        FarmDataSave state,
        PropertyProductionRecipe recipe,
        int available)
    {
        // Contracts are served in list order, each matching one taking at most one delivery per
        // cycle until units run out. Example: 5 units, contract A wants 3 at price 2, earning 6
        // and leaving 2; contract B wants 4, so it takes 2, and its delivery count still drops by
        // one.
        for (int i = 0; i < state.activeSupplyContracts.Count && available > 0; i++)
        {
            var contract = state.activeSupplyContracts[i];
            if (contract == null || contract.deliveriesRemaining <= 0 ||
                !Same(contract.recipeId, recipe.recipeId))
            {
                continue;
            }

            int fulfilled = Mathf.Min(available, Mathf.Max(1, contract.quantityPerDelivery));
            int revenue = fulfilled * Mathf.Max(1, contract.fixedUnitPrice);
            // If crediting fails, the units stay available and the contract is left unchanged.
            if (CreditRevenue(settings.payoutCurrency, revenue))
            {
                available -= fulfilled;
                contract.deliveriesRemaining--;
                state.lastProductionRevenue += revenue;
            }
        }
        return available;
    }

    private static bool TrySell(
        FarmSettingsSO settings,
        InventoryItem item,
        int quantity,
        out int revenue)
    {
        TradeGoodsCatalogSO catalog = settings.productionMarketProfile != null
            ? settings.productionMarketProfile.TradeGoodsCatalog
            : null;
        // Uses the current spot price. Revenue is clamped at 0, so a zero or negative price
        // returns false and the caller keeps the units as stock.
        int unitPrice = CommodityMarketStateStore.GetSpotUnitPrice(item, catalog);
        revenue = Mathf.Max(0, unitPrice * quantity);
        return revenue > 0 && CreditRevenue(settings.payoutCurrency, revenue);
    }

    private static bool CreditRevenue(MoneyType currency, int amount)
    {
        if (amount <= 0 || MoneyHandler.instance == null) return false;
        // Orc currency goes to orc money; every other currency goes to common money.
        if (currency == MoneyType.Orc)
            MoneyHandler.instance.AddOrcMoney(amount, ItemSourceType.Other);
        else
            MoneyHandler.instance.AddCommonMoney(amount, ItemSourceType.Other);
        return true;
    }

    private static int DeliverToInventory(InventoryItem item, int quantity)
    {
        if (item == null || quantity <= 0) return 0;

        Inventory inventory = Inventory.FindInventory(item.TargetInventoryName, DefaultPlayerId);
        if (inventory == null) return 0;

        // Capped by what NumberOfStackableSlots reports for this item and its maximum stack size.
        int added = Mathf.Min(
            quantity,
            inventory.NumberOfStackableSlots(item.ItemID, item.MaximumStack));
        if (added > 0)
        {
            // Items are added through a Pick inventory event carrying only the capped amount.
            MMInventoryEvent.Trigger(
                MMInventoryEventType.Pick,
                null,
                inventory.name,
                item,
                added,
                0,
                DefaultPlayerId,
                ItemSourceType.Other);
        }
        return added;
    }

    private static void AddLocalStock(
        PropertyProductionRecipe recipe,
        PropertyProductionRecipeSave state,
        int quantity)
    {
        // Negative amounts add nothing, and the total is clamped to maxLocalStock (at least 1), so
        // with a maximum of 10 and stock 8, adding 5 gives 10.
        state.localStock = Mathf.Clamp(
            state.localStock + Mathf.Max(0, quantity),
            0,
            Mathf.Max(1, recipe.maxLocalStock));
    }

    public static bool IsRecipeValidAndUnlocked(
        PropertyProductionRecipe recipe,
        FarmDataSave state)
    {
        if (recipe == null || recipe.outputItem == null ||
            string.IsNullOrWhiteSpace(recipe.recipeId)) return false;
        // A null prerequisite list means unlocked; null entries in the list are ignored.
        if (recipe.prerequisiteTasks == null) return true;

        for (int i = 0; i < recipe.prerequisiteTasks.Count; i++)
        {
            var task = recipe.prerequisiteTasks[i];
            if (task != null && !ContainsTask(state.completedTaskIds, task.taskId))
                return false;
        }
        return true;
    }

    private static PropertyProductionRecipeSave GetRecipeState(
        FarmDataSave state,
        string recipeId)
    {
        // Records are created on demand and stored with a trimmed id.
        state.productionRecipes ??= new List<PropertyProductionRecipeSave>();
        var existing = state.productionRecipes.Find(
            recipe => recipe != null && Same(recipe.recipeId, recipeId));
        if (existing != null) return existing;

        var created = new PropertyProductionRecipeSave { recipeId = recipeId?.Trim() };
        state.productionRecipes.Add(created);
        return created;
    }

    private static bool ContainsTask(List<string> completedTasks, string taskId)
    {
        return completedTasks != null && completedTasks.Exists(
            completed => Same(completed, taskId));
    }

    private static bool Same(string left, string right)
    {
        // Trims both sides and ignores case, so " Flour " equals "flour"; two nulls also compare
        // equal.
        return string.Equals(left?.Trim(), right?.Trim(),
            System.StringComparison.OrdinalIgnoreCase);
    }
}
