/*
 * Settings asset naming the collectable inventory and mapping each collectable item to its statue
 * Transform. Initialize discards any previous map and rebuilds it from the given list.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;

[CreateAssetMenu(fileName = "CollectableSettings", menuName = "ScriptableObjects/Collectables/Settings")]
public class CollectableSettingsSO : ScriptableObject
{
    public string collectableItemReference;

    /// <summary>
    /// Rebuilt on every Initialize call from the given list, so a reloaded scene maps its own
    /// statues.
    /// </summary>
    private Dictionary<InventoryItem, Transform> _collectableMaps;

    public void Initialize(List<CollectableItemData> itemData)
    {
        _collectableMaps = null;
        if(_collectableMaps == null)
        {
            _collectableMaps = new Dictionary<InventoryItem, Transform>();

            foreach(CollectableItemData item in itemData)
            {
                // Dictionary.Add throws on a repeated item, so each item may appear only once in
                // the list.
                _collectableMaps.Add(item.collectableItem, item.collectableObject);
            }
        }
    }

    public Transform GetCollectableStatue(InventoryItem item)
    {
        Transform statue = null;
        // Needs Initialize to have run first; unmapped items return null.
        if(_collectableMaps.TryGetValue(item, out Transform collected))
        {
            statue = collected;
        }
        return statue;
    }
}
