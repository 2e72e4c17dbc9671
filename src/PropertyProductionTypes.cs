/*
 * Defines serializable data for property production: authored definitions for recipes, customer
 * orders, ingredient routes, contract offers and collectable anchors, and the save records that
 * runtime state lives in. Definitions and saves are tied together by string ids such as
 * `recipeId`, `orderId` and `contractId` rather than by object references.
 * `PropertyProductionChanged` is a static event that announces a changed property by its id.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

[Serializable]
public class PropertyProductionRecipe
{
    [Tooltip("Stable key inside this property save.")] public string recipeId;
    public InventoryItem outputItem;
    /// <summary>
    /// `Min` and `Range` only constrain values edited in the Inspector; values assigned from code
    /// are not clamped.
    /// </summary>
    [Min(1)] public int quantityPerCycle = 1;
    [Min(1)] public int cycleNights = 1;
    [Min(1)] public int maxLocalStock = 12;
    [Range(1,8)] public int maxVisibleCollectables = 4;
    [Tooltip("All listed tasks must be complete before this recipe produces.")]
    public List<FarmTaskSO> prerequisiteTasks = new List<FarmTaskSO>();
    [Tooltip("Recurring ingredients withdrawn from the property's pantry, only for a complete batch.")]
    public List<SupplyChainIngredient> inputs = new List<SupplyChainIngredient>();
}
[Serializable]
public class PropertyCustomerOrder
{
    public string orderId;
    public string title;
    public List<SupplyChainIngredient> inputs = new List<SupplyChainIngredient>();
    public List<FarmTaskSO> prerequisiteTasks = new List<FarmTaskSO>();
    [Min(1)] public int commonPayment = 1;
    [Min(1)] public int deliveryLimit = 3;
    [Min(1)] public int cooldownNights = 1;
}
[Serializable]
public class PropertyCustomerOrderSave
{
    public string orderId;
    public int deliveries;
    /// <summary>
    /// Starts at -1 until a delivery is recorded; `deliveries` counts up toward the order's
    /// `deliveryLimit`.
    /// </summary>
    public int lastDeliveryDay = -1;
}

[Serializable]
public class PropertyIngredientRoute
{
    public string routeId;
    /// <summary>
    /// Links to another property's settings, and `sourceRecipeId` picks which of that property's
    /// recipes supplies this route.
    /// </summary>
    public FarmSettingsSO sourceProperty;
    public string sourceRecipeId;
    [Min(1)] public int quantityPerNight = 2;
}
[Serializable]
public class PropertySupplyContractOffer
{
    public string contractId;
    public string recipeId;
    [Min(1)] public int quantityPerDelivery = 1;
    [Min(1)] public int deliveryCount = 3;
    [Min(1)] public int fixedUnitPrice = 1;
    public List<FarmTaskSO> prerequisiteTasks = new List<FarmTaskSO>();
}
/// <summary>
/// Per-recipe progress stored in the property save and matched to its recipe by `recipeId`.
/// </summary>
[Serializable] public class PropertyProductionRecipeSave { public string recipeId; public int localStock; public int cycleProgress; }
/// <summary>
/// Stores quantity, price and remaining deliveries as its own values alongside `contractId`, not
/// only a reference to the offer.
/// </summary>
[Serializable]
public class PropertySupplyContractSave
{
    public string contractId;
    public string recipeId;
    public int quantityPerDelivery;
    public int deliveriesRemaining;
    public int fixedUnitPrice;
}
/// <summary>Static broadcast channel for production changes.</summary>
public static class PropertyProductionChanged
{
    /// <summary>
    /// Subscribers receive the property id; `Notify` does nothing while there are no subscribers,
    /// because of `?.`.
    /// </summary>
    public static event Action<string> Changed;
    public static void Notify(string propertyId) => Changed?.Invoke(propertyId);
}
/// <summary>
/// Groups scene transforms under a recipe id, so a recipe's spots can be found by the same key used
/// in saves.
/// </summary>
[Serializable]
public class PropertyProductionRecipeAnchors
{
    public string recipeId;
    public Transform[] anchors;
}
