/*
 * Wallet inventory that routes every addition to slot 0 and clamps the total to the item's
 * MaximumStack.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

public class WalletInventory : Inventory
{
	public override bool AddItem(InventoryItem itemToAdd, int quantity)
	{
		return AddItemAt(itemToAdd, quantity, 0);
	}

	/// <summary>
	/// Rejects any layout other than one slot and any different item already there. Example: 90
	/// held, stack max 100, adding 20 gives 110, clamped to 100, so only 10 go to the base add; the
	/// long sum keeps the addition from overflowing.
	/// </summary>
	public override bool AddItemAt(InventoryItem itemToAdd, int quantity, int destinationIndex)
	{
		if (itemToAdd == null || Content == null || destinationIndex != 0 || Content.Length != 1)
		{
			return false;
		}

		InventoryItem current = Content[0];
		if (!InventoryItem.IsNull(current) && current.ItemID != itemToAdd.ItemID)
		{
			return false;
		}

		int currentQuantity = InventoryItem.IsNull(current) ? 0 : Mathf.Max(0, current.Quantity);
		long desired = (long)currentQuantity + quantity;
		int controlledQuantity = (int)System.Math.Max(0L, System.Math.Min(itemToAdd.MaximumStack, desired));
		return base.AddItemAt(itemToAdd, controlledQuantity - currentQuantity, 0);
	}
}
