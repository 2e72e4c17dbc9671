/*
 * Variant of a key-operated zone that looks for its key in a named inventory of the colliding
 * character's player.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class KeyOperatedZoneExtended : KeyOperatedZone
{
	[Tooltip("The name of the inventory where do you want to looking for the key")]
	public string inventoryToLook;

	/// <summary>
	/// Order: the uses check first, then the collider, then the key; a zone that needs no key
	/// activates directly.
	/// </summary>
	public override void TriggerButtonAction()
	{
		if (!CheckNumberOfUses())
		{
			PromptError();
			return;
		}

		if (_collidingObject == null)
		{
			return;
		}

		if (RequiresKey)
		{
			LookingItemOverInventory();
			return;
		}

		TriggerKeyAction();
		ActivateZone();

	}

	/// <summary>
	/// Each failure logs and shows the error prompt. The key is found through the character's
	/// PlayerID and inventoryToLook, and is used before the zone activates.
	/// </summary>
	protected virtual void LookingItemOverInventory()
	{
		if (_collidingObject == null)
		{
			Debug.LogError("Error: _collidingObject es null.");
			PromptError();
			return;
		}

		Debug.Log("Colisionando con: " + _collidingObject.name);

		Character character = _collidingObject.GetComponentInParent<Character>();
		if (character == null)
		{
			Debug.LogError("Error: No se encontró un componente Character en _collidingObject ni en sus padres.");
			PromptError();
			return;
		}

		if (string.IsNullOrEmpty(character.PlayerID))
		{
			Debug.LogError("Error: Character encontrado, pero PlayerID es null o vacío.");
			PromptError();
			return;
		}

		Debug.Log("PlayerID encontrado: " + character.PlayerID);

		Inventory targetInventory = Inventory.FindInventory(inventoryToLook, character.PlayerID);
		if (targetInventory == null)
		{
			Debug.LogError("Error: No se encontró el inventario para el jugador " + character.PlayerID);
			PromptError();
			return;
		}

		if (!InventoryContainsItem(targetInventory, KeyID))
		{
			Debug.Log("No tiene el objeto con ID: " + KeyID);
			PromptError();
			return;
		}

		Debug.Log($"Antes de usar la llave: {InventoryContainsItem(targetInventory, KeyID)}");

		targetInventory.UseItem(KeyID);

		Debug.Log($"Después de usar la llave: {InventoryContainsItem(targetInventory, KeyID)}");

		Debug.Log("Activando zona...");
		TriggerKeyAction();
		ActivateZone();
	}

	/// <summary>
	/// True when InventoryContains returns any entry for the ID.
	/// </summary>
	private bool InventoryContainsItem(Inventory inventory, string itemID)
	{
		return inventory.InventoryContains(itemID).Count > 0;
	}
}
