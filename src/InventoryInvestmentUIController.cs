using MoreMountains.Tools;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manages the UI for a store.
/// </summary>

public class InventoryInvestmentUIController : MonoBehaviour,  MMEventListener<UIEvent>
{
    [Header("Dependencies")]
    [SerializeField] protected InvestmentUIView bankStoreUIController;
        
    //Inventory Investment
    protected InvestData _inventoryItem;
    protected InvestmentDisplayTemplate _currentSelection;
    //Curren money in users wallet
    protected int _currentMoney;
    //money spended in contribute
    protected int _moneyExpensed;

    /// <summary>
    /// Makes the inventory appear on screen when the player enters a shop
    /// </summary>
    /// <param name="items">Investment data list.</param>
    public virtual void ShowInvestmentInventory(List<InvestData> items)
    {
        bankStoreUIController.OpenStore(items);
        // Listening starts only when the store opens; OnDisable stops it again.
        EventRegister.MMEventStartListening<UIEvent>(this);
    }

    /// <summary>
    /// Useed to store the current user money
    /// </summary>
    /// <param name="currentMoney">Current money.</param>
    public virtual void SetCurrentMoney(int currentMoney)
    {
         _currentMoney = currentMoney;
    }

    /// <summary>
    /// Sets _currentSelection(Investment) per the current item back to normal mode
    /// </summary>
    /// <param name="eventType">Event type.</param>
    protected virtual void SelectedInvestment(UIEvent eventType)
    {
        // Resets the previous selection's mortgage state and shown money before switching to the
        // new one.
        if(_currentSelection != null)
        {
            _currentSelection.DesactivateMortgage();
            _currentSelection.SetCurrentMoney(0);
        }

        // The event sender may be a nested button, so the template is looked up on the sender and
        // its parents.
        _currentSelection = eventType.EventSender.GetComponentInParent<InvestmentDisplayTemplate>();

        if(_currentSelection == null)
        {
            _inventoryItem = null;
            return;
        }

        _currentSelection.SetCurrentMoney(_currentMoney);
        _currentSelection.ActivateMortgage();
        _inventoryItem = _currentSelection.Item;
    }

    /// <summary>
    /// Invoq Bank evet for Sell inventory investment
    /// </summary>
    protected virtual void SellInvestment()
    {
        if(_inventoryItem != null)
        {
            BankEvent.Trigger(BankTransactionsTypes.SellInvestment ,_inventoryItem);

            // If the bank did not mark the item as sold, the selection stays so the player can try
            // again.
            if(_inventoryItem.InvestState != InvestStates.Sold)
            {
                return;
            }

            _currentSelection.DesactiveInvestmentInteraction();
            _inventoryItem = null;
            _currentSelection = null;
        }
    }

    /// <summary>
    /// Activates the pannel related to the contribution frame
    /// </summary>
    /// <param name="isActive">If set to <c>true</c>Is active use contribute menu.</param>
    protected virtual void SetActiveContributeFrame(bool isActive)
    {
        bankStoreUIController.SetActiveContributeFrame(isActive);
        bankStoreUIController.SetCurrentMoney(_currentMoney);
    }

    /// <summary>
    /// Set data for _bankStoreUIController and activate message in investment contribution message
    /// </summary>
    /// <param name="isActive">If set to <c>true</c> is active message.</param>
    protected virtual void SetActiveMessageContributeFrame(bool isActive)
    {
        bankStoreUIController.SetMoneyContributed(_moneyExpensed);

        if(_inventoryItem != null)
        {            
            bankStoreUIController.SetGloblalContributed(_inventoryItem.DailyContribute);
            bankStoreUIController.SetMaxInvestmentContribute(_inventoryItem.maxDailyContribute);
            bankStoreUIController.SetInvestmentName(_inventoryItem.ItemName);
        }

        bankStoreUIController.SetActiveContributeMessage(isActive);
    }

    /// <summary>
    /// This action is performed when a character makes the action of contributing to his business
    /// </summary>
    protected virtual void ContributeToInvestment()
    {
       if(_inventoryItem != null)
       {               

            // Must run before SetSingleDayContribute because it sets _moneyExpensed to the amount
            // allowed under the daily cap.
            CheckContributeLimitReached();
            _currentSelection.DesactiveInvestmentInteraction();
            _inventoryItem.SetSingleDayContribute(_moneyExpensed);
            BankEvent.Trigger(BankTransactionsTypes.Contribute,_inventoryItem);
            // Read back after the bank event so the message shows the amount that was actually
            // applied.
            _moneyExpensed = _inventoryItem.SingleDayContribute;
            SetActiveMessageContributeFrame(true);
            bankStoreUIController.SetActiveCloseContributeFrameButton(true);
       }
    }

    /// <summary>
    /// Check max type of contributions.
    /// Limit contributions to investment. If the user does not have enough money,
    /// he is extracted from the amount that corresponds to him.
    /// </summary>
    protected virtual void CheckContributeLimitReached()
    {
        int freebal = 0;
        int m = 0;
        int result = 0;
        int newContribute = _inventoryItem.DailyContribute;
        int oldContribute = bankStoreUIController.MoneyContributed;
        int maxContribute = _inventoryItem.maxDailyContribute;
        result = newContribute + oldContribute;
        // Example: cap 100, already 80, new 30: total 110, excess 10, so 20 is allowed.
        _moneyExpensed = oldContribute;

        if(result > maxContribute)
        {
            result = maxContribute;
            m = newContribute +  oldContribute - result;
            freebal = oldContribute - m;
            _moneyExpensed = Mathf.Abs(freebal);
        }
    }

    /// <summary>
    /// Close contribution investment menu
    /// </summary>
    public virtual void CloseInventory()
    {                
        bankStoreUIController.CloseStore();
    }

    /// <summary>
    /// Determines which shop action to perform depending on the action sended
    /// </summary>
    /// <param name="eventType">Event type.</param>
    public void OnMMEvent(UIEvent eventType)
    {
        switch (eventType.EventType)
        {
            // Selecting re-targets the current item. Sell and Contribute also select first, so
            // they always act on the sender's item.
            case UIEventTypes.Select :
                SelectedInvestment(eventType);
                break;
            
            case UIEventTypes.SellInvestment :
                SelectedInvestment(eventType);
                SellInvestment();
                break;

            // Buy confirms a contribution to the item chosen by an earlier Contribute event.
            case UIEventTypes.Buy :
                ContributeToInvestment();
                break;

            case UIEventTypes.Contribute :
                SelectedInvestment(eventType);
                SetActiveContributeFrame(true);
                SetActiveMessageContributeFrame(false);
                bankStoreUIController.SetActiveCloseContributeFrameButton(false);
                _currentSelection?.DesactiveInvestmentInteraction();
                break;
            
            case UIEventTypes.CloseInvestment :
                SetActiveContributeFrame(false);
                SetActiveMessageContributeFrame(false);
                bankStoreUIController.SetActiveCloseContributeFrameButton(false);
                _currentSelection?.DesactivateMortgage();
                _inventoryItem = null;
                _currentSelection = null;
                break;
        }
    }

    protected virtual void OnDisable()
    {
        EventRegister.MMEventStopListening<UIEvent>(this);
    }

}
