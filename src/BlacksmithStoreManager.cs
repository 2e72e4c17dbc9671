/*
 * Runs the blacksmith forge for the first player: it checks which recipes that player can craft,
 * then trades ingredients and coins for the forged item. Setup is lazy. Initialize runs on the
 * first InventoryLoaded inventory event, or when an OpenForge UI event arrives, and keeps retrying
 * until it succeeds. The UI controller reports the selected recipe item and forge requests through
 * its delegates. ForgeItem then checks the player's inventories and coins, removes the ingredients
 * and the coin cost, adds or equips the result, may raise health, and commits the inventories. The
 * modal gameplay hold is acquired on open and released on close or disable.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;
using MoreMountains.Tools;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
public class BlacksmithStoreManager : MonoBehaviour, MMEventListener<MMInventoryEvent>,
    MMEventListener<UIEvent>

{
     [Header("Dependencies")]
    [SerializeField] BlacksmithStoreUIController uiController;

    [Header("Settings")] [SerializeField] BlacksmithSettingsSO settings;
    /// <summary>
    /// Recipes whose crafted item has a weaponLevel above this value are never offered by
    /// VerifyReceipts.
    /// </summary>
    [SerializeField] int blackSmithLevel;

    private Inventory _mainInventory;
    private Inventory _coinInventory;
    private Inventory _weaponInventory;
    private Inventory _armorInventory;
    /// <summary>
    /// The key inventory is not required to open the store and may stay null; every use of it goes
    /// through null-tolerant checks.
    /// </summary>
    private Inventory _keyInventory;
    private Character _character;
    private BlacksmithReceiptHandler _receiptHandler;
    /// <summary>
    /// Rebuilt on every open from the weapon and armor items the player holds.
    /// </summary>
    private List<InventoryItem> _inventoryItems;
    /// <summary>
    /// Set when the UI reports a selection, read by ForgeItem, and cleared once a forge completes.
    /// </summary>
    private ReceiptItem _itemToForge;
    /// <summary>
    /// Stays false after a failed Initialize, so the next InventoryLoaded or OpenForge event tries
    /// again.
    /// </summary>
    private bool _hasInitialized;
    /// <summary>
    /// Guards the delegate += and -= calls, so repeated OnEnable or resolve calls never attach a
    /// handler twice.
    /// </summary>
    private bool _uiControllerEventsSubscribed;

    public int BlackSmithLevel => blackSmithLevel;

    void OnEnable()
    {
        this.MMEventStartListening<MMInventoryEvent>();
        this.MMEventStartListening<UIEvent>();
        // Only has an effect when the serialized reference is already set; otherwise
        // TryResolveUIController subscribes once it finds a controller.
        SubscribeToUIControllerEvents();
    }

    /// <summary>
    /// Returns false without changing any state when the player, the settings or the UI controller
    /// is missing, so a caller can simply retry later.
    /// </summary>
    private bool Initialize()
    {
        if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
        {
            Debug.LogWarning("BlacksmithStoreManager on " + name + " couldn't find a player to initialize against.", this);
            return false;
        }

        if (settings == null || settings.receipts == null)
        {
            Debug.LogWarning("BlacksmithStoreManager on " + name + " is missing blacksmith settings.", this);
            return false;
        }

        if (!TryResolveUIController())
        {
            Debug.LogWarning("BlacksmithStoreManager on " + name + " is missing a BlacksmithStoreUIController reference.", this);
            return false;
        }

        _character = LevelManager.Instance.Players[0];
        if (_character == null)
        {
            Debug.LogWarning("BlacksmithStoreManager on " + name + " couldn't initialize because the first LevelManager player is null.", this);
            return false;
        }
        
        GetInventories();
        _inventoryItems = new List<InventoryItem>();
        _receiptHandler = new BlacksmithReceiptHandler();
        
        
        // Creates the item buttons from the settings; because success sets _hasInitialized, this
        // runs once per component rather than on every open.
        foreach (var receipt in settings.receipts)
        {
            if (receipt == null)
            {
                continue;
            }

            uiController.CreateBlacksmithItems(receipt);
        }
        
        return true;
    }

    private bool TryResolveUIController()
    {
        if (uiController != null)
        {
            SubscribeToUIControllerEvents();
            return true;
        }

        // The true argument also searches inactive objects, so a store canvas that starts disabled
        // is still found.
        uiController = FindObjectOfType<BlacksmithStoreUIController>(true);
        SubscribeToUIControllerEvents();
        return uiController != null;
    }

    private void SubscribeToUIControllerEvents()
    {
        if (uiController == null || _uiControllerEventsSubscribed)
        {
            return;
        }

        uiController.StoreClosed += CloseBlacksmithStore;
        uiController.StartForgeItem += ForgeItem;
        uiController.ItemToForgeSelected += OnItemSelected;
        _uiControllerEventsSubscribed = true;
    }

    private void UnsubscribeFromUIControllerEvents()
    {
        if (uiController == null || !_uiControllerEventsSubscribed)
        {
            return;
        }

        uiController.StoreClosed -= CloseBlacksmithStore;
        uiController.StartForgeItem -= ForgeItem;
        uiController.ItemToForgeSelected -= OnItemSelected;
        _uiControllerEventsSubscribed = false;
    }

    /// <summary>
    /// Looks up only the inventories that are still null, using the configured names and this
    /// player's ID. Repeated calls therefore keep references already found and retry only the
    /// missing ones.
    /// </summary>
    private void GetInventories()
    {
        string playerId = _character.PlayerID;

        if (_mainInventory == null)
        {
            _mainInventory = Inventory.FindInventory(settings.mainInventoryName, playerId);
        }

        if (_coinInventory == null)
        {
            _coinInventory = Inventory.FindInventory(settings.coinsInventoryName, playerId);
        }
        
       if(_weaponInventory == null)
        {
            _weaponInventory = Inventory.FindInventory(settings.weaponsInventoryName, playerId);
        }

       if (_armorInventory == null)
        {
            _armorInventory = Inventory.FindInventory(settings.armorsInventoryName, playerId);
        }

       if (_keyInventory == null)
       {
           _keyInventory = Inventory.FindInventory(settings.keyInventoryName, playerId);
       }
    }

    /// <summary>
    /// Opening needs the main, weapon and armor inventories. The coin inventory is only checked
    /// later: without it VerifyReceipts shows no recipe.
    /// </summary>
    private void OpenBlacksmithStore()
    {
      
        if (!_hasInitialized)
        {
            _hasInitialized = Initialize();
        }

        if (!_hasInitialized || _character == null || _inventoryItems == null)
        {
            return;
        }

        if (!TryResolveUIController())
        {
            Debug.LogWarning("BlacksmithStoreManager on " + name + " can't open because no BlacksmithStoreUIController is available.", this);
            return;
        }

        GetInventories();

        if (_mainInventory == null || _weaponInventory == null || _armorInventory == null)
        {
            Debug.LogWarning(
                "BlacksmithStoreManager on " + name + " is missing one or more inventories for player " + _character.PlayerID + ".",
                this);
            return;
        }

        // Acquired only after every guard passes, so a failed open never leaves a hold behind;
        // CloseBlacksmithStore and OnDisable release it.
        ModalGameplayUI.Acquire(this, true);
        
        _inventoryItems.Clear();
      
        AddItemFromMainInventory();
        AddItemFromWeaponInventory();
        AddItemFromArmorInventory();
        // Runs before VerifyReceipts so the view is resolved and the canvas is active when the
        // recipe, price and money message are filled in.
        uiController.BlacksmithStoreOpened();
        VerifyReceipts();
    }

    /// <summary>
    /// Collects the weapon-class and armor-class items from every non-empty main slot, skipping any
    /// that are already in the list.
    /// </summary>
    private void AddItemFromMainInventory()
    {
        for (int i = 0; i < _mainInventory.Content.Length; i++)
        {
            if (_mainInventory.Content[i] == null)
            {
                continue;
            }

            if (_mainInventory.Content[i].ItemClass == ItemClasses.Weapon
                && !_inventoryItems.Contains(_mainInventory.Content[i]))
            {
                _inventoryItems.Add(_mainInventory.Content[i]);
            }

            if (_mainInventory.Content[i].ItemClass == ItemClasses.Armor
                && !_inventoryItems.Contains(_mainInventory.Content[i]))
            {
                _inventoryItems.Add(_mainInventory.Content[i]);
            }
        }
    }

    /// <summary>
    /// Reads only the first slot, and adds it even if it is already in the list.
    /// </summary>
    private void AddItemFromWeaponInventory()
    {
        if (_weaponInventory != null
            && _weaponInventory.Content.Length > 0
            && _weaponInventory.Content[0] != null)
        {
            _inventoryItems.Add(_weaponInventory.Content[0]);
        }
    }

    private void AddItemFromArmorInventory()
    {
        if (_armorInventory != null
            && _armorInventory.Content.Length > 0
            && _armorInventory.Content[0] != null)
        {
            _inventoryItems.Add(_armorInventory.Content[0]);
        }
    }

    private void AddItemFromKeyInventory()
    {
       
    }

    /// <summary>
    /// Shows at most one recipe: the first in settings order that passes both tests. The first test
    /// is that ItemToCraft reports true for at least one inventory. The second is that the recipe's
    /// level is within reach. For example, a crafted item with weaponLevel 3 is skipped when
    /// blackSmithLevel is 2, and the loop moves on.
    /// </summary>
    private void VerifyReceipts()
    {
        if (settings == null
            || settings.receipts == null
            || _receiptHandler == null
            || uiController == null
            || _coinInventory == null)
        {
            return;
        }

        foreach (var receipt in settings.receipts)
        {
            if (receipt == null || receipt.itemCrafted == null)
            {
                continue;
            }

            bool hasArmorItems = _receiptHandler.ItemToCraft(_armorInventory, receipt);
            bool hasMainItems = _receiptHandler.ItemToCraft(_mainInventory, receipt);
            bool hasWeaponItems = _receiptHandler.ItemToCraft(_weaponInventory, receipt);
            bool hasKeyItems = _receiptHandler.ItemToCraft(_keyInventory, receipt);
            bool hasRequiredLevel = receipt.itemCrafted.weaponLevel <= blackSmithLevel;

            if (!(hasArmorItems || hasMainItems || hasWeaponItems || hasKeyItems) || !hasRequiredLevel)
            {
                continue;
            }

            int receiptCost = receipt.coinsNeeded;

            uiController.ShowCraftableItems(receipt);
            // Passes true when the player cannot pay, which makes the view show its
            // not-enough-money message.
            uiController.ShowMoneyMessage(CompareMoney(receiptCost, _coinInventory.GetQuantity(settings.coins.ItemID)));
            uiController.ShowItemForgeValue(receiptCost);
            return;
        }
    }

    /// <summary>
    /// Returns true when the item cannot be afforded. For example, a cost of 50 with 30 coins gives
    /// true, and any coin count of 0 or less gives true even for a cost of 0.
    /// </summary>
    private bool CompareMoney(int itemCraftValue, int inventoryMoney)
    {
        bool hasNoMoney = inventoryMoney <= 0;

        bool cannotCreateItem = itemCraftValue > inventoryMoney
                                || hasNoMoney;

        return cannotCreateItem;
    }

    private void OnItemSelected(ReceiptItem item)
    {
        _itemToForge = null;
        _itemToForge = item;
    }

    /// <summary>
    /// Runs the checks in order: a selected item, a matching receipt, the player not already owning
    /// the result, and enough coins. Only then are ingredients removed, coins deducted and the
    /// result added. Any failed check returns without changing an inventory.
    /// </summary>
    private void ForgeItem()
    {
        if (_itemToForge != null)
        {
            InventoryItem forgedItem = _itemToForge.inventoryItem;

            if (forgedItem == null || settings == null || _coinInventory == null)
            {
                return;
            }

            // The receipt is looked up again from the crafted item, so the cost and ingredients
            // come from the settings, not from the selection.
            BlacksmithReceipts correctReceipt = settings.GetReceipt(forgedItem);

            if (correctReceipt == null)
            {
                return;
            }

            // Refuses to forge an item whose ID is already in any of the four inventories, so each
            // result can be forged only once while it is held.
            if (InventoryContainsItem(_mainInventory, forgedItem)
                || InventoryContainsItem(_weaponInventory, forgedItem)
                || InventoryContainsItem(_armorInventory, forgedItem)
                || InventoryContainsItem(_keyInventory, forgedItem))
            {
                return;
            }

            if (_coinInventory.GetQuantity(settings.coins.ItemID) < correctReceipt.coinsNeeded)
            {
                return;
            }

            RemoveItemsFromInventory(correctReceipt);
            RemoveMoneyFromInventory(correctReceipt);
            AddItemForgedToInventory(_itemToForge);
        }
    }

    /// <summary>
    /// Each ingredient is removed from the first inventory holding its ID, checked in main, weapon,
    /// armor, then key order. An ingredient found in none of them is skipped.
    /// </summary>
    private void RemoveItemsFromInventory(BlacksmithReceipts receipt)
    {
        foreach (var item in receipt.receiptItems)
        {
            int itemQuantity = item.itemQuantity;

            if (InventoryContainsItem(_mainInventory, item.inventoryItem))
            {
                _mainInventory.RemoveItemByID(item.inventoryItem.ItemID, itemQuantity);
            }
            else if (InventoryContainsItem(_weaponInventory, item.inventoryItem))
            {
                _weaponInventory.RemoveItemByID(item.inventoryItem.ItemID, itemQuantity);
            }
            else if (InventoryContainsItem(_armorInventory, item.inventoryItem))
            {
                _armorInventory.RemoveItemByID(item.inventoryItem.ItemID, itemQuantity);
            }
            else if (InventoryContainsItem(_keyInventory, item.inventoryItem))
            {
                _keyInventory.RemoveItemByID(item.inventoryItem.ItemID, itemQuantity);
            }
        }
    }

    private void RemoveMoneyFromInventory(BlacksmithReceipts receipt)
    {
        string playerId = _character.PlayerID;
        // Coins are deducted by raising a Pick inventory event with a negative quantity on the
        // coin inventory's name and the coin item, rather than by calling the inventory directly.
        MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _coinInventory.name, settings.coins, -receipt.coinsNeeded, 0, playerId, ItemSourceType.Other);
    }

    /// <summary>
    /// Armor goes into the armor inventory and is equipped in slot 0. Weapons go through
    /// AddWeaponForgedToInventory. Other classes go to the inventory named by the item, falling
    /// back to main. AddToHealth and ForgedCompleted run after every branch, even when no target
    /// inventory was found.
    /// </summary>
    private void AddItemForgedToInventory(ReceiptItem item)
    {
       
        switch (item.inventoryItem.ItemClass)
        {
            case ItemClasses.Armor:

                _armorInventory.AddItem(item.inventoryItem, 1);
                _armorInventory.EquipItem(item.inventoryItem, 0, null);
                break;
            case ItemClasses.Weapon:
                AddWeaponForgedToInventory(item);
               
                break;
            
            default:
                Inventory targetInventory =
                    !string.IsNullOrWhiteSpace(item.inventoryItem.TargetInventoryName) && _character != null
                        ? Inventory.FindInventory(item.inventoryItem.TargetInventoryName, _character.PlayerID)
                        : _mainInventory;
                
                if (targetInventory == null)
                {
                    targetInventory = _mainInventory;
                }

                if (targetInventory == null)
                {
                    break;
                }
                
                targetInventory.AddItem(item.inventoryItem, item.itemQuantity);
                break;
        }
        
        AddToHealth(item);
        ForgedCompleted();
      
    }

    /// <summary>
    /// Prefers the main inventory and equips the item from the first slot holding its ID. If the
    /// add fails or no slot is found, it empties the weapon inventory, puts the item there, and
    /// equips it by player ID.
    /// </summary>
    private void AddWeaponForgedToInventory(ReceiptItem item)
    {
        if (item == null || item.inventoryItem == null || _character == null)
        {
            return;
        }

        if (_mainInventory != null && _mainInventory.AddItem(item.inventoryItem, item.itemQuantity))
        {
            int mainInventoryIndex = FindInventoryItemIndex(_mainInventory, item.inventoryItem);
            if (mainInventoryIndex >= 0)
            {
                _mainInventory.EquipItem(_mainInventory.Content[mainInventoryIndex], mainInventoryIndex);
                return;
            }
        }

        if (_weaponInventory != null)
        {
            _weaponInventory.EmptyInventory();
            _weaponInventory.AddItem(item.inventoryItem, item.itemQuantity);
        }

        item.inventoryItem.Equip(_character.PlayerID);
    }

    /// <summary>
    /// Returns the index of the first slot whose ItemID matches, or -1 when there is none or the
    /// input is null.
    /// </summary>
    private int FindInventoryItemIndex(Inventory inventory, InventoryItem item)
    {
        if (inventory == null || item == null || inventory.Content == null)
        {
            return -1;
        }

        for (int i = 0; i < inventory.Content.Length; i++)
        {
            InventoryItem inventoryItem = inventory.Content[i];
            if (inventoryItem != null && inventoryItem.ItemID == item.ItemID)
            {
                return i;
            }
        }

        return -1;
    }

    private bool InventoryContainsItem(Inventory inventory, InventoryItem item)
    {
        if (inventory == null || item == null)
        {
            return false;
        }

        // Matches by ItemID, so any copy with the same ID counts, not only this instance.
        return inventory.InventoryContains(item.ItemID).Count > 0;
    }

    private void CloseBlacksmithStore()
    {
       ModalGameplayUI.Release(this);
    }

    private void AddToHealth(ReceiptItem item)
    {
        if (_character == null || settings == null || item == null)
        {
            return;
        }

        // A value of 0 or less from the settings means the item grants no health change.
        int newHealth = settings.GetHealthData(item);
        if (newHealth <= 0)
        {
            return;
        }

        // Maximum and initial health are set before healing, so ReceiveHealth is not capped by the
        // old maximum.
        _character.CharacterHealth.MaximumHealth = newHealth;
        _character.CharacterHealth.InitialHealth = newHealth;
        _character.CharacterHealth.ReceiveHealth(newHealth, gameObject);
    }

    private void ForgedCompleted()
    {
        // Clearing the selection means a further Improve event forges nothing until another item
        // is selected.
        _itemToForge = null;
        // The changed inventories are committed right after the forge so the transition
        // persistence holds the result.
        LevelTransitionPersistenceRoutine.CommitGameplayInventories();
    }

    public void OnMMEvent(MMInventoryEvent eventType)
    {
        // Initialises lazily once an inventory reports it has loaded, since the inventory lookups
        // depend on loaded inventories.
        if (!_hasInitialized && eventType.InventoryEventType == MMInventoryEventType.InventoryLoaded)
        {
            _hasInitialized = Initialize();
        }
    }

    public void OnMMEvent(UIEvent eventType)
    {
        // Other events are ignored until initialisation succeeds. OpenForge retries it, as does
        // the inventory path on InventoryLoaded.
        if (!_hasInitialized && eventType.EventType != UIEventTypes.OpenForge)
        {
            return;
        }

        if (eventType.EventType == UIEventTypes.OpenForge)
        {
            OpenBlacksmithStore();
        }
        // CloseForge only releases the modal hold here; the UI controller handles the same event
        // itself to hide its canvas.
        if (eventType.EventType == UIEventTypes.CloseForge)
        {
            CloseBlacksmithStore();
        }
        
    }

    /// <summary>
    /// Stops both event subscriptions and detaches the UI delegates, so a later OnEnable subscribes
    /// again cleanly.
    /// </summary>
    private void OnDisable()
    {
        ModalGameplayUI.Release(this);
        this.MMEventStopListening<MMInventoryEvent>();
        this.MMEventStopListening<UIEvent>();
        UnsubscribeFromUIControllerEvents();
    }
}
