/*
 * Keeps bakery pilot state as serializable lists of item id and quantity pairs, and TryProduce
 * turns one recipe's ingredients into its output within that state. Every input, ingredient amount
 * and output capacity is checked before anything changes, so a failed call leaves the state
 * untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable] public class SupplyChainStock { public string itemId; public int quantity; }
[Serializable] public class BakeryPilotState
{
    public bool discovered, constructionStarted, opened;
    public int constructionDay, totalFlourDelivered, batchesProduced;
    public int lastProductionDay = -1;
    public bool reserveMillFlour;
    public List<SupplyChainStock> ingredients = new(), products = new();
}

public static class SupplyChainProductionCalculator
{
    /// <summary>
    /// A null list or an unknown id reads as 0, and a negative stored quantity is clamped to 0.
    /// </summary>
    public static int Quantity(List<SupplyChainStock> stock, string id) { var s = stock?.Find(x => x != null && x.itemId == id); return s == null ? 0 : Mathf.Max(0, s.quantity); }
    /// <summary>
    /// Creates an entry for a new id. A negative quantity subtracts, with the total floored at 0.
    /// </summary>
    public static void Add(List<SupplyChainStock> stock, string id, int quantity) { var s = stock.Find(x => x != null && x.itemId == id); if (s == null) { s = new SupplyChainStock { itemId = id }; stock.Add(s); } s.quantity = Mathf.Max(0, s.quantity + quantity); }
    public static bool TryProduce(BakeryPilotState state, SupplyChainRecipe recipe)
    {
        if (state == null || recipe?.output == null || recipe.outputQuantity <= 0 || recipe.inputs == null || recipe.inputs.Count == 0) return false;

        var requiredByItem = new Dictionary<string, int>();
        foreach (var input in recipe.inputs)
        {
            if (input?.item == null || input.quantity <= 0) return false;
            var id = input.item.ItemID;
            if (string.IsNullOrWhiteSpace(id)) return false;
            // Duplicate inputs are summed, so an item listed as 2 and again as 1 requires 3.
            requiredByItem[id] = requiredByItem.TryGetValue(id, out var required) ? required + input.quantity : input.quantity;
        }

        foreach (var requirement in requiredByItem)
            if (Quantity(state.ingredients, requirement.Key) < requirement.Value) return false;

        // For example, 10 in stock plus an output of 3 against a capacity of 12 gives 13, so
        // production is refused.
        if (Quantity(state.products, recipe.output.ItemID) + recipe.outputQuantity > recipe.stockCapacity) return false;

        foreach (var requirement in requiredByItem)
            Add(state.ingredients, requirement.Key, -requirement.Value);
        Add(state.products, recipe.output.ItemID, recipe.outputQuantity);
        state.batchesProduced++;
        return true;
    }
}
