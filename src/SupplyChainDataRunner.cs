/*
 * Serializable recipe data: ingredient item and quantity pairs plus a recipe's output, output
 * amount, stock cap and retail price.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

[Serializable]
public class SupplyChainIngredient
{
	public InventoryItem item;
	[Min(1)] public int quantity = 1;
}

[Serializable]
public class SupplyChainRecipe
{
	public string recipeId;
	public InventoryItem output;
	public List<SupplyChainIngredient> inputs = new List<SupplyChainIngredient>();
	[Min(1)] public int outputQuantity = 1;
	[Min(1)] public int stockCapacity = 12;
	/// <summary>
	/// Buy charges this price for each unit.
	/// </summary>
	[Min(1)] public int retailPrice = 7;
}
