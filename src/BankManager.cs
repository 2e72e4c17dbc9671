/*
 * Runs the bank's mortgage screen for a set of investments. Inventory events are heard for as long
 * as the component is enabled. UI events are heard only from OpenBankStore until CloseBankStore or
 * OnDisable. The first InventoryLoaded event runs Initialize once. If the player is not ready yet,
 * Initialize clears the flag so a later load tries again. A Select event records the investment
 * display the click came from and its item. A Mortgage event selects in the same way, raises a
 * bank mortgage event for that item and then clears the selection.
 */
using System;
using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.InventoryEngine;
using Random = UnityEngine.Random;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;

public class BankManager : MonoBehaviour, MMEventListener<MMInventoryEvent>, MMEventListener<UIEvent>
{
    #region Inspector Variables
    [Header("Dependencies")]
    [SerializeField] private InvestmentItem investmentReference;
    [SerializeField] private BankStoreUIController bankStoreUIController;
    #endregion

    #region Private Variables
    //Mortgage
    InvestData _inventoryItem;
    /// <summary>
    /// Set together with _inventoryItem in SelectCurrentInvestment, and cleared together with it
    /// after a mortgage or when the store closes.
    /// </summary>
    InvestmentDisplayTemplate _currentSelection;
    /// <summary>
    /// Keeps Initialize from running on every InventoryLoaded event. Initialize sets it back to
    /// false when no player ID is available, so the next load retries.
    /// </summary>
    bool _loaded = false;
    #endregion

    #region Unity Methods

    private void OnEnable()
    {
        // Inventory events are heard for the whole enabled lifetime; UI events are added only
        // while the store is open.
        this.MMEventStartListening<MMInventoryEvent>();
    }


    #endregion

    #region Mortgage

    public void OpenBankStore(List<InvestData> items)
    {

        bankStoreUIController.OpenStore(items);



        MMGameEvent.Trigger("StoreOpens");
        // Subscribing here means clicks reach this manager only while the bank UI is shown.
        EventRegister.MMEventStartListening<UIEvent>(this);
    }

    void CloseBankStore()
    {

        bankStoreUIController.CloseStore();

        // Clearing the selection on close stops a reopened store from mortgaging an item chosen in
        // an earlier session.
        _inventoryItem = null;
        _currentSelection = null;


        MMGameEvent.Trigger("StoreCloses");
        // OnDisable also unsubscribes, which covers the object being disabled while the store is
        // still open.
        EventRegister.MMEventStopListening<UIEvent>(this);
    }

    private void Initialize()
    {
        if (!TryGetPlayerID(out _))
        {
            Debug.LogWarning("[BankManager] Inventory loaded before the runtime player was ready. Deferring bank initialization.", this);
            _loaded = false;
            return;
        }

        var investmentInventoryName = investmentReference.TargetEquipmentInventoryName;
    }

    private bool TryGetPlayerID(out string playerID)
    {
        playerID = null;

        // The conditions short-circuit left to right, so Players[0] is read only after the list is
        // known to exist and be non-empty.
        if (!MMSingleton<LevelManager>.HasInstance ||
            LevelManager.Instance.Players == null ||
            LevelManager.Instance.Players.Count == 0 ||
            LevelManager.Instance.Players[0] == null)
        {
            return false;
        }

        playerID = LevelManager.Instance.Players[0].PlayerID;
        // A player that exists but has a null or empty ID still counts as not ready.
        return !string.IsNullOrEmpty(playerID);
    }

    void MortgageInvestment()
    {
        // _inventoryItem is null when nothing is selected, after a completed mortgage, or when the
        // selected display's Item is null. In those cases nothing is triggered.
        if (_inventoryItem != null)
        {
            BankEvent.Trigger(BankTransactionsTypes.Mortgage, _inventoryItem);
            // _currentSelection is always set when _inventoryItem is, because
            // SelectCurrentInvestment assigns both at once.
            _currentSelection.DesactiveInvestmentInteraction();
            _inventoryItem = null;
            _currentSelection = null;
        }


    }

    void SelectCurrentInvestment(UIEvent eventType)
    {
        if (_currentSelection != null)
        {
            // The previous display loses its mortgage highlight first, so only one display shows
            // it at a time.
            _currentSelection.DesactivateMortgage();
        }

        // The sender must sit under an InvestmentDisplayTemplate, because the next line uses the
        // result directly.
        _currentSelection = eventType.EventSender.GetComponentInParent<InvestmentDisplayTemplate>();
        _currentSelection.ActivateMortgage();
        _inventoryItem = _currentSelection.Item;

    }
    #endregion
    #region OnEvents
    public void OnMMEvent(MMInventoryEvent eventType)
    {
       
        if (eventType.InventoryEventType == MMInventoryEventType.InventoryLoaded && !_loaded)
        {
            _loaded = true;
            Initialize();
        }
    
    }

    public void OnMMEvent(UIEvent eventType)
    {
        switch (eventType.EventType)
        {
            case UIEventTypes.Select:
                SelectCurrentInvestment(eventType);
                break;



            case UIEventTypes.Mortgage:
                // The Mortgage button selects from its own sender first, so a mortgage works even
                // without an earlier Select event.
                SelectCurrentInvestment(eventType);
                MortgageInvestment();
                break;



            case UIEventTypes.CloseBank:
                CloseBankStore();
                break;


        }


    }
    private void OnDisable()
    {
        this.MMEventStopListening<MMInventoryEvent>();
        EventRegister.MMEventStopListening<UIEvent>(this);
    }
    #endregion
}
