/*
 * Shows or hides statue objects to reflect which collectable items the player holds. While enabled
 * it listens for inventory events. The first InventoryLoaded event for the inventory named in the
 * settings builds the item-to-statue map, initializes the view, and sets each statue's visibility
 * from whether that item's quantity is above zero. After that, each Pick event records the picked
 * item and activates its statue when the item targets the same inventory.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

[System.Serializable]
public class CollectableItemData
{
    public InventoryItem collectableItem;
    public Transform collectableObject;
}

public class CollectableItemsManager : MonoBehaviour, MMEventListener<MMInventoryEvent>
{ 
    [Header("Dependencies")]
    [SerializeField] protected CollectableItemsView itemsView;

    [Header("Settings")]
    [SerializeField] protected CollectableSettingsSO settings;
    [SerializeField] protected List<CollectableItemData> itemsData;

    protected Inventory _collectableInventory;
    protected InventoryItem _currentStatueItem;
    protected string _inventoryName;
    protected bool _hasInitialized;

    protected void OnEnable()
    {
        this.MMEventStartListening<MMInventoryEvent>();
    }

    protected virtual void InitializeInventory()
    {
        // Requires LevelManager to hold at least one player when the inventory loads.
        string playerID = LevelManager.Instance.Players[0].PlayerID;
        // The inventory is looked up once and reused on later calls.
        if (_collectableInventory == null)
        {
            _collectableInventory = Inventory.FindInventory(settings.collectableItemReference, playerID);
            _inventoryName = settings.collectableItemReference;
        }

        settings.Initialize(itemsData);
        itemsView.Initialize(settings);

        for (int i = 0; i < itemsData.Count; i++)
        {
            InventoryItem item = itemsData[i].collectableItem;

            if (item != null)
            {
                // A statue is visible when the inventory holds at least one of its item; entries
                // without an item are skipped.
                LoadingInventory(item, (_collectableInventory.GetQuantity(item.ItemID) > 0));
            }
        }
        
    }

    protected virtual void LoadingInventory(InventoryItem item, bool isActive)
    {
        if (item == null) return;
        itemsView.UpdateView(item, isActive);
    }

    protected virtual void UpdateInventoryView(string inventoryName)
    {
        // Picks aimed at other inventories are ignored, as is anything before initialization,
        // because the inventory is still null then.
        if (_collectableInventory == null || !string.Equals(inventoryName, _inventoryName)) return;
        if (_currentStatueItem == null) return;
        
        itemsView.UpdateView(_currentStatueItem, true);
    }

    public void OnMMEvent(MMInventoryEvent eventType)
    {
        // Only the first InventoryLoaded of the collectable inventory initializes. Later loads are ignored.
        if (eventType.InventoryEventType == MMInventoryEventType.InventoryLoaded && !_hasInitialized
            && string.Equals(eventType.TargetInventoryName, settings.collectableItemReference))
        {
            _hasInitialized = true;
            InitializeInventory();
        }

        if(eventType.InventoryEventType == MMInventoryEventType.Pick)
        {
            // Pick events for any inventory are recorded here; filtering happens in
            // UpdateInventoryView, and statues are only ever turned on by this path.
            _currentStatueItem = eventType.EventItem;
            UpdateInventoryView(eventType.EventItem.TargetInventoryName);
        }
    }

    protected void OnDisable()
    {
        this.MMEventStopListening<MMInventoryEvent>();
    }
}
