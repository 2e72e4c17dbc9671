/*
 * Saves and loads an inventory under a name from SaveFileAndFolderGetter, built from the
 * GameObject name, and rebuilds slot contents from the item names stored in the serialized data.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

public class InventoryExtended : Inventory
{
	protected SaveFileAndFolderGetter _saveFileAndFolderGetter;

	/// <summary>
	/// base.Awake runs first, and the getter has to exist before any save or load call uses it.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		_saveFileAndFolderGetter = new SaveFileAndFolderGetter(base.gameObject.name);
	}

	public override void SaveInventory()
	{
		// Save and load must resolve the same name and folder, or a load will not find what was
		// saved.
		// _saveFolderName already ends in the user's folder: the getter set it when built in Awake.
		string saveName = _saveFileAndFolderGetter.DetermineSaveName(_saveFileExtension);
		SerializedInventory serializedInventory = new SerializedInventory();
		FillSerializedInventory(serializedInventory);
		MMSaveLoadManager.Save(serializedInventory, saveName, _saveFolderName);
	}

	/// <summary>
	/// InventoryLoaded is triggered even when nothing was found, since ExtractSerializedInventory
	/// returns quietly on null.
	/// </summary>
	public override void LoadSavedInventory()
	{
		string loadSaveName = _saveFileAndFolderGetter.DetermineSaveName(_saveFileExtension);
		ExtractSerializedInventory(MMSaveLoadManager.Load(typeof(SerializedInventory), loadSaveName, _saveFolderName) as SerializedInventory);
		MMInventoryEvent.Trigger(MMInventoryEventType.InventoryLoaded, null, name, null, 0, 0, PlayerID);
	}

	/// <summary>
	/// Null data leaves the current content untouched. An empty name gives an empty slot, and a
	/// name with no matching resource is logged and left null. Each loaded item is copied so slots
	/// do not share quantity with the resource asset, and quantities come from the parallel array
	/// at the same index.
	/// </summary>
	protected override void ExtractSerializedInventory(SerializedInventory serializedInventory)
	{
		if (serializedInventory == null)
		{
			return;
		}
		InventoryType = serializedInventory.InventoryType;
		DrawContentInInspector = serializedInventory.DrawContentInInspector;
		Content = new InventoryItem[serializedInventory.ContentType.Length];
		for (int i = 0; i < serializedInventory.ContentType.Length; i++)
		{
			string text = serializedInventory.ContentType[i];
			if (string.IsNullOrEmpty(text))
			{
				Content[i] = null;
				continue;
			}
			_loadedInventoryItem = LoadInventoryItemResource(text);
			if (_loadedInventoryItem == null)
			{
				Debug.LogError($"{"InventoryEngine : Couldn't find any inventory item to load at " + _resourceItemPath} named {text}. Make sure all your items definitions names are loadable from Resources.");
				continue;
			}
			Content[i] = _loadedInventoryItem.Copy();
			Content[i].Quantity = serializedInventory.ContentQuantity[i];
		}
	}
}
