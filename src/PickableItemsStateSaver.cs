/*
 * Saves this object's own active flag and the picked and active state of every PickableItem
 * beneath it, including inactive ones, as a JSON list of records named after each item. Loading
 * matches the current children to the saved records by name, applies each match, and sets the
 * parent's active flag last.
 */
using System;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

[Serializable]
public class PickableItemStateData
{
    public string itemName;
    public bool isPicked;
    public bool isActive;
}

[Serializable]
public class PickableItemsStateSaveData
{
    public bool parentIsActive;
    public List<PickableItemStateData> items = new List<PickableItemStateData>();
}

public class PickableItemsStateSaver : MMPersistentBase
{
    public override string OnSave()
    {
        PickableItemsStateSaveData saveData = new PickableItemsStateSaveData
        {
            parentIsActive = gameObject.activeSelf
        };

        // Passing true includes inactive children, so hidden items are saved too;
        // GetComponentsInChildren also returns a PickableItem on this object itself.
        PickableItem[] pickableItems = GetComponentsInChildren<PickableItem>(true);

        for (int i = 0; i < pickableItems.Length; i++)
        {
            PickableItem pickableItem = pickableItems[i];
            if (pickableItem == null)
                continue;

            saveData.items.Add(new PickableItemStateData
            {
                itemName = pickableItem.name,
                isPicked = pickableItem.IsPicked,
                isActive = pickableItem.gameObject.activeSelf
            });
        }

        return JsonUtility.ToJson(saveData);
    }

    public override void OnLoad(string data)
    {
        if (string.IsNullOrEmpty(data))
            return;

        PickableItemsStateSaveData saveData = JsonUtility.FromJson<PickableItemsStateSaveData>(data);

        // Missing or unparseable data leaves the scene unchanged.
        if (saveData == null || saveData.items == null)
            return;

        Dictionary<string, PickableItemStateData> dataByName = new Dictionary<string, PickableItemStateData>();

        for (int i = 0; i < saveData.items.Count; i++)
        {
            PickableItemStateData itemData = saveData.items[i];

            // Nameless records are skipped, and the first record wins for a repeated name, so
            // children that share a name all take that record.
            if (itemData == null || string.IsNullOrEmpty(itemData.itemName))
                continue;

            if (!dataByName.ContainsKey(itemData.itemName))
            {
                dataByName.Add(itemData.itemName, itemData);
            }
        }

        PickableItem[] pickableItems = GetComponentsInChildren<PickableItem>(true);

        for (int i = 0; i < pickableItems.Length; i++)
        {
            PickableItem pickableItem = pickableItems[i];

            if (pickableItem == null)
                continue;

            if (!dataByName.TryGetValue(pickableItem.name, out PickableItemStateData itemData))
                continue;

            // A picked item is handled by SetPicked and its saved active flag is ignored; only
            // unpicked items get their active flag restored.
            if (itemData.isPicked)
            {
                pickableItem.SetPicked();
            }
            else
            {
                pickableItem.gameObject.SetActive(itemData.isActive);
            }
        }

        // Applied after the children loop; deactivating the parent hides all children whatever
        // their own flags are.
        gameObject.SetActive(saveData.parentIsActive);
    }
}
