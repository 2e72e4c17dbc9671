/*
 * Connects the store view with BlacksmithStoreManager. While the store is open, it handles the UI
 * events raised by the forge item entries. Selections and forge requests are forwarded through
 * three delegates that the manager subscribes to. It listens for UI events only between
 * BlacksmithStoreOpened and closing. The last money check is kept so a selection can hide the
 * forge panel when coins are short.
 */
using MoreMountains.Tools;
using UnityEngine;
using System;

public class BlacksmithStoreUIController : MonoBehaviour, MMEventListener<UIEvent>
{
    public Action StoreClosed;
    public Action StartForgeItem;
    public Action<ReceiptItem> ItemToForgeSelected;

    private BlacksmithStoreUIView _storeView;
    /// <summary>
    /// True when the last verification found that the player cannot pay.
    /// </summary>
    private bool _showMoneyMessage;
    /// <summary>
    /// Makes OnDisable run the closing steps only when the store is actually open.
    /// </summary>
    private bool _isOpen;
    [Header("Debug")]
    [SerializeField] [MMReadOnly] private BlacksmithItemToForgeInteractable _currentItemSelected;
    
    private void Awake()
    {
        _storeView = GetComponent<BlacksmithStoreUIView>();
    }

    /// <summary>
    /// Looks up the view again in case this is called before Awake, for example while the
    /// GameObject is still inactive.
    /// </summary>
    public void BlacksmithStoreOpened()
    {
        if (_storeView == null)
        {
            _storeView = GetComponent<BlacksmithStoreUIView>();
        }

        if (_storeView == null)
        {
            Debug.LogWarning("BlacksmithStoreUIController on " + name + " can't open because it is missing a BlacksmithStoreUIView component.", this);
            return;
        }

        _isOpen = true;
        this.MMEventStartListening();
        _storeView.SetActiveStoreCanvas(true);

        _currentItemSelected = null;

    }

    /// <summary>
    /// Adds one view entry per valid ingredient, each paired with the recipe's crafted item.
    /// </summary>
    public void CreateBlacksmithItems(BlacksmithReceipts craftableItems)
    {
        if (_storeView == null)
        {
            _storeView = GetComponent<BlacksmithStoreUIView>();
        }

        if (_storeView == null)
        {
            Debug.LogWarning("BlacksmithStoreUIController on " + name + " is missing a BlacksmithStoreUIView component.", this);
            return;
        }

        if (craftableItems == null || craftableItems.receiptItems == null)
        {
            Debug.LogWarning("BlacksmithStoreUIController on " + name + " received an invalid blacksmith receipt.", this);
            return;
        }

        foreach (var receiptItem in craftableItems.receiptItems)
        {
            if (receiptItem == null || receiptItem.inventoryItem == null)
            {
                continue;
            }

            _storeView.CreateBlacksmithItems(receiptItem, craftableItems.itemCrafted);
        }
    }

    /// <summary>
    /// Hides every entry first, then shows only this recipe's ingredients.
    /// </summary>
    public void ShowCraftableItems(BlacksmithReceipts craftableItems)
    {
        if (_storeView == null || craftableItems == null || craftableItems.receiptItems == null)
        {
            return;
        }

        _storeView.DesactiveWholeItems();
        foreach (var item in craftableItems.receiptItems)
        {
            if (item == null || item.inventoryItem == null)
            {
                continue;
            }

            _storeView.ShowItemAvailables(item, craftableItems.itemCrafted);
        }
    }

    public void ShowItemForgeValue(int value)
    {
        string itemValue = value.ToString();
        _storeView.SetItemForgeValue(itemValue, true);
    }

    /// <summary>
    /// A false value is only stored; it hides nothing that is already shown.
    /// </summary>
    public void ShowMoneyMessage(bool show)
    {
        _showMoneyMessage = show;

        if (show)
        {
            _storeView.ShowNotEnoughMoney();
        }
    }

    private void OnDisable()
    {
        if (_isOpen)
        {
            BlacksmithStoreClosed();
        }
    }

    /// <summary>
    /// Stops listening, clears and hides the view, then raises StoreClosed, which the manager uses
    /// to release its modal hold.
    /// </summary>
    private void BlacksmithStoreClosed()
    {
        _isOpen = false;
        this.MMEventStopListening();
        ClearItemToForge();
        _storeView.SetActiveStoreCanvas(false);
        StoreClosedMethod();
    }

    /// <summary>
    /// The forge panel appears only when the player can pay. The selected ReceiptItem is then
    /// passed to the manager, which keeps it for ForgeItem.
    /// </summary>
    private void ItemSelectedToForge(BlacksmithItemToForgeInteractable item)
    {
        _currentItemSelected = item;
        _storeView.SetItemToForge(_currentItemSelected.ItemToCraft);
        _storeView.SetActiveItemToForge(!_showMoneyMessage);
        ItemToForgeSelectedMethod(_currentItemSelected.ItemToCraft);
    }

    private void ClearItemToForge()
    {
         _storeView.ClearItemToForge();
    }

    private void ForgeItem()
    {
        StartForgeItemMethod();
    }


    private void HoverIn()
    {
    }

    private void HoverOut()
    {
        
    }

    public void OnMMEvent(UIEvent eventType)
    {
        var item = eventType.EventSender as BlacksmithItemToForgeInteractable;
        switch (eventType.EventType)
        {
            case UIEventTypes.HoverIn:
                HoverIn();
                break;
            case UIEventTypes.HoverExit:
                HoverOut();
                break;
            case UIEventTypes.Select:
                ItemSelectedToForge(item);
                break;
            // Removes the current selection from the view before asking the manager to forge, even
            // though the manager may still refuse.
            case UIEventTypes.Improve:
                _storeView.RemoveFromItemToForge(_currentItemSelected);
                ForgeItem();
                break;
            case UIEventTypes.Clear:
                ClearItemToForge();
                break;
            case UIEventTypes.CloseForge:
                BlacksmithStoreClosed();
                break;
        }
    }

    private void StoreClosedMethod()
    {
        StoreClosed?.Invoke();
    }

    private void StartForgeItemMethod()
    {
        StartForgeItem?.Invoke();
    }

    private void ItemToForgeSelectedMethod(ReceiptItem item)
    {
        ItemToForgeSelected?.Invoke(item);
    }

    
}
