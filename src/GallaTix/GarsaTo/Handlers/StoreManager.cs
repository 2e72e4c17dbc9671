/*
 * Runs an in-game store that lets the player buy items from a configured list or sell items from
 * their inventory, with every price paid or earned in the store's one currency. The store opens
 * from a button, from a Lua function registered while the component is enabled, or from the public
 * Show methods. Show fills in any unassigned UI references by name from a loaded StoreCanvas,
 * turns off player input and shows the buy-or-sell choice panel. Choosing a mode rebuilds the item
 * rows, each priced from the day last reported by a dawn TimeOfDayEvent. A purchase checks stock,
 * then money, then puts the item into the inventory, and only after that takes the money and
 * records the purchase.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using TMPro;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.UI;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Listens for TimeOfDayEvent only to track the current day, which prices depend on.
    /// </summary>
    public class StoreManager : MonoBehaviour,
        MMEventListener<TimeOfDayEvent>
    {
        [Header("Store Identity")]
        [SerializeField]
        private string luaFunctionName = "ShowStore";
        /// <summary>
        /// Besides labelling the rows, this default text is what ResolveMissingReferences looks for
        /// to find functionText, so the label must still show this exact string to be found.
        /// </summary>
        [SerializeField]
        private string buyActionText = "Comprar";
        [SerializeField]
        private string sellActionText = "Vender";
        /// <summary>
        /// Also the exact string used to find titleStore when it is unassigned.
        /// </summary>
        [SerializeField]
        private string buyTitleText = "SELECCIONA EL ITEM QUE DESEES COMPRAR";
        [SerializeField]
        private string sellTitleText = "SELECCIONA EL ITEM QUE DESEES VENDER";
        /// <summary>
        /// Shown as "prefix: ItemName" through the quest alert for two seconds.
        /// </summary>
        [SerializeField]
        private string purchaseMessagePrefix = "Item Comprado";
        [SerializeField]
        private string saleMessagePrefix = "Item vendido";
        [SerializeField]
        private string inventoryFullText = "No tienes espacio suficiente en el inventario";

        [Header("Items")]
        [SerializeField]
        private StorageSettingsSO storageSettings;
        [Header("UI Provisional")]
        [SerializeField]
        private RectTransform itemsContainer = null;
        [SerializeField]
        private GameObject storeGameObject = null;
        [SerializeField]
        private GameObject selectionPanel = null;
        [SerializeField]
        private GameObject buyItemsPanel = null;
        [SerializeField]
        private Button openStore = null;
        [SerializeField]
        private Button sellButton = null;
        [SerializeField]
        private Button buyButton = null;
        [SerializeField]
        private Button exitButton = null;
        [SerializeField]
        private Button exitButton2 = null;
        [SerializeField]
        private Button buyButton2 = null;
        [SerializeField]
        private Button sellButton2 = null;
        [SerializeField]
        private BaseElementInteractable forgeButton = null;

        [Header("Handlers")]
        [SerializeField]
        private StoreItemTemplate itemPrototype = null;
        [SerializeField]
        private MoneyHandler moneyHandler = null;
        [SerializeField]
        private InputManager inputManager = null;
        [SerializeField]
        private ItemPicker itemPicker = null;
        [SerializeField]
        private UI_Quests questAlert = null;
        [SerializeField]
        private Inventory playerInventory = null;
        [SerializeField]
        private List<string> restrictedInventoryItems;
        [SerializeField]
        private Text titleStore = null;
        [SerializeField]
        private Text functionText = null;
        [SerializeField]
        private bool hideForgeButton = false;
        [SerializeField]
        private CharacterOutfitStateSO outfitState = null;

        [Header("Slogans")]
        [SerializeField]
        private TMP_Text sloganText = null;
        [SerializeField]
        private StoreSlogansSO sloganData = null;
        /// <summary>
        /// -1 means no slogan has been shown yet, so the first rotation may pick any index.
        /// </summary>
        private int _lastSloganIndex = -1;

        [Header("Purchase Feedback")]
        [SerializeField]
        private AudioSource purchaseAudioSource = null;
        [SerializeField]
        private AudioClip purchaseSfx = null;
        [SerializeField]
        private MoreMountains.Feedbacks.MMFeedbacks purchaseFeedback = null;

        private StorageSettingsSO _currentStorageData;
        /// <summary>
        /// A new array filled from the storage settings' list by SetStorageData; items added to
        /// that list later are not seen until SetStorageData runs again.
        /// </summary>
        private StoreItemData[] _storeItems;
        /// <summary>
        /// Taken from the storage settings' storeMoney. Only Common and Orc are handled: with any
        /// other value SelectingStoreMoney returns false, so nothing can be bought.
        /// </summary>
        private MoneyType _storeCurrency;
        /// <summary>
        /// Set by SetStoreMode and read by PopupateItemsList to choose between the buy and sell
        /// lists.
        /// </summary>
        private StoreType storeType;
        /// <summary>
        /// Stays 0 until the first dawn event arrives, and feeds both the inflation price and the
        /// legacy price.
        /// </summary>
        private int _currentDay;
        /// <summary>
        /// Set at the end of Start; after that, ListenIfStarted wires buttons that are only found
        /// later.
        /// </summary>
        private bool _started;

        private void Awake()
        {
            // Resolves early and closes both inner panels; the canvas itself is left as it is
            // until Show or Hide.
            ResolveMissingReferences();
            SetActive(selectionPanel, false);
            SetActive(buyItemsPanel, false);
            _currentDay = 0;
        }

        private void OnEnable()
        {
            // Listening and Lua registration are undone as a pair in OnDisable.
            this.MMEventStartListening();
            RegisterLuaFunction();
        }

        private void Start()
        {
            // _started is still false here, so buttons found by this call get no listener from
            // ListenIfStarted; the explicit AddListener calls below wire each of them once.
            ResolveMissingReferences();

            if (openStore != null)
            {
                openStore.onClick.AddListener(Show);
            }

            if (exitButton != null)
            {
                exitButton.onClick.AddListener(Hide);
            }

            if (exitButton2 != null)
            {
                exitButton2.onClick.AddListener(Hide);
            }

            if (buyButton != null)
            {
                // The choice panel and the items panel each have their own buy and sell buttons,
                // and both lead to the same modes.
                buyButton.onClick.AddListener(() => SetStoreMode(StoreType.Buy));
            }

            if (sellButton != null)
            {
                sellButton.onClick.AddListener(() => SetStoreMode(StoreType.Sell));
            }

            if (buyButton2 != null)
            {
                buyButton2.onClick.AddListener(() => SetStoreMode(StoreType.Buy));
            }

            if (sellButton2 != null)
            {
                sellButton2.onClick.AddListener(() => SetStoreMode(StoreType.Sell));
            }

            if (forgeButton != null)
            {
                forgeButton.SetActive(true);
            }
            
            // Replaces whatever storage data is current with the serialized default.
            SetStorageData(storageSettings);
            // Set only after the listeners above are added, so a button wired here is never wired
            // a second time through ListenIfStarted.
            _started = true;
        }
        
        /// <summary>
        /// Switches from the choice panel to the items panel, rebuilds the rows for the new mode,
        /// then sets the action and title labels for that mode.
        /// </summary>
        private void SetStoreMode(StoreType type)
        {
            storeType = type;

            SetActive(selectionPanel, false);
            SetActive(buyItemsPanel, true);

            PopupateItemsList();

            if (type == StoreType.Buy)
            {
                SetText(functionText, buyActionText);
                SetText(titleStore, buyTitleText);
            }
            else if (type == StoreType.Sell)
            {
                SetText(functionText, sellActionText);
                SetText(titleStore, sellTitleText);
            }
        }

        private void PopupateItemsList()
        {
            // If any dependency is missing, the method returns without clearing, and the old rows
            // stay as they were.
            if (_currentStorageData == null || _storeItems == null || itemsContainer == null || itemPrototype == null)
            {
                return;
            }

            foreach (Transform child in itemsContainer.transform)
            {
                // Destroy only takes effect at the end of the frame, so each row is deactivated
                // first to drop it from view and layout at once.
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }

            if (storeType == StoreType.Buy)
            {
                foreach (var item in _storeItems)
                {
                    // Null entries and sold-out items get no row.
                    if (ShouldHideStoreItem(item))
                    {
                        continue;
                    }

                    StoreItemTemplate o = Instantiate(itemPrototype,
                        itemsContainer);

                    // PrizeInStore is overwritten with the computed price only while the row reads
                    // it, then restored, so later price calculations still start from the base
                    // price. For example, base 10 shown as 12: the field goes back to 10, so the
                    // next rebuild computes from 10 and not from 12.
                    int originalPrice = item.item.PrizeInStore;
                    item.item.PrizeInStore = GetStorePrice(item);
                    o.Show(item, buyActionText);
                    item.item.PrizeInStore = originalPrice;

                    // Each new row subscribes here; the old rows and their subscriptions go away
                    // with the Destroy above.
                    o.OnItemClicked += this.BuyItemClicked;
                }
            }
            else if (storeType == StoreType.Sell)
            {
                if (playerInventory == null)
                {
                    return;
                }

                // Every qualifying inventory slot gets its own row, so two stacks of the same item
                // appear as two rows.
                foreach (var item in playerInventory.Content)
                {
                    if (item == null || item.Quantity <= 0 || string.IsNullOrEmpty(item.ItemName) || restrictedInventoryItems.Contains(item.ItemID))
                    {
                        continue;
                    }

                    // Outfit items are never offered for sale.
                    if (item is OutfitInventoryItem)
                    {
                        continue;
                    }

                    // A wrapper with only item set, so the other fields keep their defaults, which
                    // matters to GetRemainingStock and GetPurchaseQuantity.
                    StoreItemData data = new StoreItemData();
                    data.item = item;

                    int originalPrice = data.item.PrizeInStore;
                    data.item.PrizeInStore = GetStorePrice(data);

                    StoreItemTemplate o =
                        Instantiate(itemPrototype, itemsContainer);

                    o.Show(data, sellActionText);
                    data.item.PrizeInStore = originalPrice;

                    o.OnItemClicked += this.SellItemClicked;
                }
            }
        }

        /// <summary>
        /// Sells one unit per click. The quantity is checked again because the row may be stale; if
        /// the check or the removal fails, the list is only rebuilt and no money is paid.
        /// </summary>
        private void SellItemClicked(StoreItemData itemData,
            StoreItemTemplate template)
        {
            if (itemData == null || itemData.item == null || playerInventory == null)
            {
                return;
            }

            if (playerInventory.GetQuantity(itemData.item.ItemID) <= 0 ||
                !playerInventory.RemoveItemByID(itemData.item.ItemID, 1))
            {
                PopupateItemsList();
                return;
            }

            // Pays only after a removal that succeeded; the ContentChanged event then reports the
            // change as -1 with the store as the source.
            AddMoneyToWallet(itemData);
            MMInventoryEvent.Trigger(MMInventoryEventType.ContentChanged,
                null, playerInventory.name, itemData.item, -1, 0,
                playerInventory.PlayerID, ItemSourceType.Store);
            ShowQuestMessage($"{saleMessagePrefix}: {itemData.item.ItemName}", 2f);

            PopupateItemsList();
        }

        /// <summary>
        /// Pays the store price shown on the sell row in the store's currency. A currency with no
        /// case here adds nothing.
        /// </summary>
        private void AddMoneyToWallet(StoreItemData itemData)
        {
            switch (_storeCurrency)
            {
                case MoneyType.Common:
                    moneyHandler.AddMoney(GetStorePrice(itemData),
                        ItemSourceType.Store);
                    break;
                case MoneyType.Orc:
                    moneyHandler.AddOrcMoney(GetStorePrice(itemData),
                        ItemSourceType.Store);
                    break;
            }
        }

        /// <summary>
        /// Steps run in this order: stock check, money check, adding the item, then charging. Money
        /// is only taken after the item has been added, so a full inventory costs the player
        /// nothing.
        /// </summary>
        private void BuyItemClicked(StoreItemData itemData,
            StoreItemTemplate template)
        {
            if (GetRemainingStock(itemData) <= 0)
            {
                PopupateItemsList();
                return;
            }

            if (!SelectingStoreMoney(itemData))
            {
                StartCoroutine(ShowNotEnoughMoneyPanel(itemData, template));
                return;
            }
            

            // The picker is given the item before PickStoreItem runs; expansion items do not use
            // it.
            itemPicker.Item = itemData.item;
            if (!PickStoreItem(itemData))
            {
                ShowQuestMessage(inventoryFullText, 2f);
                return;
            }

            TakeMoneyFromWallet(itemData);
            // One unit counts against stock per click, however many units the purchase grants.
            RecordPersistentPurchase(itemData, 1);
            if (itemData.item is InventoryExpansionItem)
            {
                // Expansion purchases commit the gameplay inventories at once.
                LevelTransitionPersistenceRoutine.CommitGameplayInventories();
            }

            PlayPurchaseFeedback();
            if (itemData.item is OutfitInventoryItem outfitItem && outfitState != null &&
                !string.IsNullOrEmpty(outfitItem.OutfitId))
            {
                // The outfit saver is set up for the logged-in user before the unlock.
                outfitState.InitializeSaver(ManagerLogin.UserEmail);
                outfitState.Unlock(outfitItem.OutfitId);
            }
            ShowQuestMessage($"{purchaseMessagePrefix}: {itemData.item.ItemName}", 2f);
            PopupateItemsList();
        }

        /// <summary>
        /// Shows the shortfall on the clicked row for five seconds, e.g. price 50 with 35 coins
        /// shows "+15". With a currency that has no case, no panel is shown, but the wait and the
        /// hide still run.
        /// </summary>
        private IEnumerator ShowNotEnoughMoneyPanel(StoreItemData itemData,
            StoreItemTemplate template)
        {
            int prizeToPay = GetStorePrice(itemData);

            switch (_storeCurrency)
            {
                case MoneyType.Common:
                    template.notEnoughMoneyPanel.SetActive(true);
                    template.notEnoughTypeMoneyCommon.SetActive(true);
                    template.notEnoughTypeMoneyORC.SetActive(false);
                    template.leftMoneyText.text = "+"+ (prizeToPay - moneyHandler.CoinsQuantity).ToString();
                    break;

                case MoneyType.Orc:
                    template.notEnoughMoneyPanel.SetActive(true);
                    template.notEnoughTypeMoneyCommon.SetActive(false);
                    template.notEnoughTypeMoneyORC.SetActive(true);
                    template.leftMoneyText.text = "+"+ (prizeToPay - moneyHandler.OrcCoinsQuantity).ToString();
                    break;
            }

            yield return new WaitForSeconds(5f);

            template.notEnoughMoneyPanel.SetActive(false);
            template.notEnoughTypeMoneyCommon.SetActive(false);
            template.notEnoughTypeMoneyORC.SetActive(false);
        }

        /// <summary>
        /// Returns true only for Common or Orc when the matching balance covers the store price.
        /// </summary>
        private bool SelectingStoreMoney(StoreItemData itemData)
        {
            bool hasMoney = false;
            int priceToPay = GetStorePrice(itemData);

            switch (_storeCurrency)
            {
                case MoneyType.Common:
                    hasMoney = HasEnoughMoney(priceToPay, moneyHandler.CoinsQuantity);
                    break;
                case MoneyType.Orc:
                    hasMoney = HasEnoughMoney(priceToPay, moneyHandler.OrcCoinsQuantity);
                    break;
            }

            return hasMoney;
        }

        private void PlayPurchaseFeedback()
        {
            // Sound and feedbacks are each optional and are played independently.
            if (purchaseAudioSource != null && purchaseSfx != null)
            {
                purchaseAudioSource.PlayOneShot(purchaseSfx);
            }

            if (purchaseFeedback != null)
            {
                purchaseFeedback.PlayFeedbacks();
            }
        }

        private bool PickStoreItem(StoreItemData itemData)
        {
            // Expansion items bypass the picker entirely and succeed or fail through their own
            // Apply.
            if (itemData?.item is InventoryExpansionItem expansionItem)
            {
                return expansionItem.Apply(GetPlayerID());
            }

            if (itemPicker == null || itemData?.item == null)
            {
                return false;
            }

            Inventory targetInventory = itemData.item.TargetInventory(GetPlayerID());
            if (targetInventory == null)
            {
                return false;
            }

            int requestedQuantity = GetPurchaseQuantity(itemData);
            int gridCapacity = GetInventoryUnitCapacity(itemData, targetInventory);
            // Capacity is checked before picking, so a purchase that does not fit adds nothing at
            // all. For example, room for 4 units when 5 are granted is refused here.
            if (gridCapacity < requestedQuantity)
            {
                return false;
            }

            int previousQuantity = targetInventory.GetQuantity(itemData.item.ItemID);
            int previousPickerQuantity = itemPicker.Quantity;
            int previousRemainingQuantity = itemPicker.RemainingQuantity;
            try
            {
                // The shared picker is set to the granted quantity only for this pick; the finally
                // block puts back its previous Quantity and RemainingQuantity even if Pick throws.
                itemPicker.Quantity = requestedQuantity;
                itemPicker.Initialization();
                itemPicker.Pick();
            }
            finally
            {
                itemPicker.Quantity = previousPickerQuantity;
                itemPicker.RemainingQuantity = previousRemainingQuantity;
            }

            // Success is measured by how much the inventory grew. For example, 3 before and 8
            // after with 5 requested is true; if only 2 were added, the result is false.
            return targetInventory.GetQuantity(itemData.item.ItemID) - previousQuantity >= requestedQuantity;
        }

        /// <summary>
        /// A null entry counts as one unit; otherwise the entry's effective quantity per unit is
        /// used.
        /// </summary>
        private int GetPurchaseQuantity(StoreItemData itemData)
        {
            if (itemData == null)
            {
                return 1;
            }

            return itemData.EffectiveQuantityGrantedPerUnit;
        }

        private bool ShouldHideStoreItem(StoreItemData itemData)
        {
            return itemData == null
                   || itemData.item == null
                   || GetRemainingStock(itemData) <= 0;
        }

        /// <summary>
        /// Items without persistent stock report int.MaxValue, so the "&lt;= 0" checks never hide
        /// or block them.
        /// </summary>
        private int GetRemainingStock(StoreItemData itemData)
        {
            if (itemData == null || itemData.item == null || !itemData.UsesPersistentStock)
            {
                return int.MaxValue;
            }

            // Expansion items share one purchase record key across all stores; other items are
            // keyed by the current store's PersistentStoreId.
            string storeId = itemData.item is InventoryExpansionItem
                ? "InventoryExpansions"
                : _currentStorageData != null ? _currentStorageData.PersistentStoreId : string.Empty;
            int purchasedQuantity = StorePurchaseStateStore.GetPurchasedQuantity(storeId, itemData.item.ItemID);

            // A one-time item that is already owned, with no purchase yet recorded, counts as
            // fully bought. The getter records this itself, so it writes state as well as reading
            // it. For example, total stock 1, owned, nothing recorded: purchased becomes 1 and
            // remaining becomes 0.
            if (purchasedQuantity <= 0 &&
                itemData.stockMode == StoreStockMode.OneTimePurchase &&
                itemData.existingOwnershipCountsAsPurchase &&
                PlayerOwnsItem(itemData))
            {
                purchasedQuantity = itemData.EffectiveTotalStock;
                RecordPersistentPurchase(itemData, purchasedQuantity);
            }

            // Clamped so more recorded purchases than stock never yields a negative count, e.g.
            // total 3 with 5 recorded gives 0.
            return Mathf.Max(0, itemData.EffectiveTotalStock - purchasedQuantity);
        }

        /// <summary>
        /// Ownership means at least one unit in the inventory the item would be added to.
        /// </summary>
        private bool PlayerOwnsItem(StoreItemData itemData)
        {
            Inventory targetInventory = itemData?.item != null ? itemData.item.TargetInventory(GetPlayerID()) : null;
            return targetInventory != null && targetInventory.GetQuantity(itemData.item.ItemID) > 0;
        }

        private void RecordPersistentPurchase(StoreItemData itemData, int purchasedQuantity)
        {
            // Nothing is recorded without persistent stock or without storage data, and that
            // includes expansion items.
            if (itemData == null || itemData.item == null || !itemData.UsesPersistentStock || _currentStorageData == null)
            {
                return;
            }

            string storeId = itemData.item is InventoryExpansionItem
                ? "InventoryExpansions"
                : _currentStorageData.PersistentStoreId;
            StorePurchaseStateStore.RecordPurchase(storeId, itemData.item.ItemID, purchasedQuantity);
        }

        /// <summary>
        /// Returns how many units of the item can still be added to the target inventory. Without a
        /// forced slot, the count comes from the inventory's stackable-slot count.
        /// </summary>
        private int GetInventoryUnitCapacity(StoreItemData itemData, Inventory targetInventory)
        {
            if (itemData?.item == null || targetInventory?.Content == null)
            {
                return 0;
            }

            if (!itemData.item.ForceSlotIndex)
            {
                return targetInventory.NumberOfStackableSlots(itemData.item.ItemID, itemData.item.MaximumStack);
            }

            // With a forced slot: an index outside the inventory gives 0 and an empty slot gives a
            // full stack. The same stackable item gives the room left, e.g. max 10 holding 7 gives
            // 3. Any other occupant gives 0.
            int targetIndex = itemData.item.TargetIndex;
            if (targetIndex < 0 || targetIndex >= targetInventory.Content.Length)
            {
                return 0;
            }

            InventoryItem targetSlotItem = targetInventory.Content[targetIndex];
            if (InventoryItem.IsNull(targetSlotItem))
            {
                return itemData.item.MaximumStack;
            }

            return targetSlotItem.ItemID == itemData.item.ItemID && targetSlotItem.MaximumStack > 1
                ? Mathf.Max(0, targetSlotItem.MaximumStack - targetSlotItem.Quantity)
                : 0;
        }

        private string GetPlayerID()
        {
            // Uses the first player's ID, or "Player1" when no player is available.
            return LevelManager.Instance != null && LevelManager.Instance.Players != null &&
                   LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null
                ? LevelManager.Instance.Players[0].PlayerID
                : "Player1";
        }

        /// <summary>
        /// Returns 0 for a missing item. Otherwise it uses the inflation controller's price when
        /// TryGetPrice succeeds, and the legacy formula when it does not. Callers must compute this
        /// before PopupateItemsList temporarily overwrites PrizeInStore.
        /// </summary>
        private int GetStorePrice(StoreItemData itemData)
        {
            if (itemData?.item == null)
            {
                return 0;
            }

            if (Level3InflationController.TryGetPrice(
                    itemData.item.PrizeInStore,
                    _storeCurrency,
                    true,
                    _currentStorageData != null ? _currentStorageData.inflationProfile : null,
                    _currentDay,
                    out int current))
            {
                return current;
            }

            return GetLegacyStorePrice(itemData.item.PrizeInStore);
        }

        private bool HasEnoughMoney(int itemPrize, int inventoryMoney)
        {
            // A price equal to the balance is affordable.
            return itemPrize <= inventoryMoney;
        }

        /// <summary>
        /// The price is recomputed with the same GetStorePrice used by the money check; other
        /// currencies charge nothing, but SelectingStoreMoney already refuses them.
        /// </summary>
        private void TakeMoneyFromWallet(StoreItemData itemData)
        {
            int itemPrize = GetStorePrice(itemData);

            switch (_storeCurrency)
            {
                case MoneyType.Common:
                    moneyHandler.LessMoney(itemPrize, ItemSourceType.Store);
                    break;
                case MoneyType.Orc:
                    moneyHandler.LessOrcMoney(itemPrize, ItemSourceType.Store);
                    break;
            }
        }
        
        private int GetLegacyStorePrice(int basePrice)
        {
            // Always computes as Common currency, with the day from the controller's fallback and
            // moneyScalizerMultiplier (0 without storage data), two factors of 1, and floor and
            // ceil rounding modes.
            int legacyPrice = Level3InflationPriceCalculator.GetLegacyPrice(
                basePrice,
                Level3InflationController.GetCurrentDayOrFallback(_currentDay),
                MoneyType.Common,
                true,
                _currentStorageData != null ? _currentStorageData.moneyScalizerMultiplier : 0f,
                1,
                1,
                InflationRoundingMode.Floor,
                InflationRoundingMode.Ceil);

            // The zero check stops a division by zero; without storage data or with a zero
            // multiplier, the calculator's price is returned as it is.
            if (_currentStorageData == null || _currentStorageData.orcItemPrizeMultiplier == 0)
            {
                return legacyPrice;
            }

            // Divides before multiplying, e.g. legacy price 40, orcItemPrizeMultiplier 4 and
            // itemScalizationMultiplier 3 give 40 / 4 * 3 = 30.
            return legacyPrice / _currentStorageData.orcItemPrizeMultiplier * _currentStorageData.itemScalizationMultiplier;
        }

        /// <summary>
        /// The references are resolved again on every open, because the StoreCanvas may only be
        /// loaded after Start has run; buttons first found then get their listeners as they are
        /// found. Player input is turned off while the store is open, and Hide turns it back on.
        /// </summary>
        public void Show()
        {
            ResolveMissingReferences();
            EnsureStorageDataInitialized();
            RotateSlogan();

            // The store refuses to open unless the canvas and both panels were resolved, and it
            // leaves player input untouched when it refuses.
            if (storeGameObject == null || selectionPanel == null || buyItemsPanel == null)
            {
                Debug.LogWarning($"StoreManager on {name} cannot open because StoreCanvas UI references are missing.", this);
                return;
            }

            if (inputManager != null)
            {
                inputManager.InputDetectionActive = false;
            }

            // Every open starts on the choice panel, whatever mode was last used.
            SetActive(storeGameObject, true);
            SetActive(selectionPanel, true);
            SetActive(buyItemsPanel, false);

            if (forgeButton != null)
            {
                // Toggled both through the interactable's own SetActive and through its
                // GameObject.
                forgeButton.SetActive(!hideForgeButton);
                forgeButton.gameObject.SetActive(!hideForgeButton);
            }

            MinigameTutorialEvent.Trigger(MinigameTutorialType.ShowInstructions);

            // "StoreOpens" pairs with "StoreCloses" in Hide for any listeners that track the
            // store's state.
            MMGameEvent.Trigger("StoreOpens");
        }

        /// <summary>
        /// Picks a random slogan that differs from the last one when there is more than one; with a
        /// single slogan it is always index 0. For example, with 3 slogans and the last at 1, it
        /// rerolls until it gets 0 or 2.
        /// </summary>
        private void RotateSlogan()
        {
            if (sloganText == null || sloganData == null || sloganData.slogans == null || sloganData.slogans.Count == 0)
            {
                return;
            }

            int count = sloganData.slogans.Count;
            int newIndex;

            if (count == 1)
            {
                newIndex = 0;
            }
            else
            {
                do
                {
                    // The upper bound is exclusive for the integer overload, so every index from 0
                    // to count - 1 can come up.
                    newIndex = UnityEngine.Random.Range(0, count);
                }
                while (newIndex == _lastSloganIndex);
            }

            sloganText.text = sloganData.slogans[newIndex];
            _lastSloganIndex = newIndex;
        }

        /// <summary>
        /// Parameterless entry point, which is the method registered with Lua.
        /// </summary>
        public void ShowStore()
        {
            Show();
        }

        /// <summary>
        /// Switches the store's items and currency, then opens it.
        /// </summary>
        public void ShowWithStorageData(StorageSettingsSO storageData)
        {
            SetStorageData(storageData);
            Show();
        }

        public void SetStorageData(StorageSettingsSO storageData)
        {
            // Null input keeps the previous storage data and only logs a warning.
            if (storageData == null)
            {
                Debug.LogWarning("[StoreManager] Storage data is not assigned.", this);
                return;
            }

            _currentStorageData = storageData;
            _storeCurrency = _currentStorageData.storeMoney;

            if (_currentStorageData.items == null)
            {
                // A missing item list yields an empty array, so the buy list shows no rows.
                _storeItems = new StoreItemData[0];
                return;
            }

            _storeItems = new StoreItemData[_currentStorageData.items.Count];

            for (int i = 0; i < _currentStorageData.items.Count; i++)
            {
                _storeItems[i] = _currentStorageData.items[i];
            }
        }

        /// <summary>
        /// Covers a Show that happens before any storage data has been set.
        /// </summary>
        private void EnsureStorageDataInitialized()
        {
            if (_currentStorageData != null)
            {
                return;
            }

            SetStorageData(storageSettings);
        }

        /// <summary>
        /// Fills each reference only while it is empty, so assigned values are never replaced. If
        /// no StoreCanvas can be found, nothing else is resolved.
        /// </summary>
        private void ResolveMissingReferences()
        {
            Transform storeRoot = null;
            if (storeGameObject != null)
            {
                storeRoot = storeGameObject.transform;
            }
            else
            {
                storeRoot = FindLoadedTransform("StoreCanvas");
                if (storeRoot != null)
                {
                    storeGameObject = storeRoot.gameObject;
                }
            }

            if (storeRoot == null)
            {
                return;
            }

            selectionPanel = selectionPanel != null
                ? selectionPanel
                : FindChild(storeRoot, "Store Choose Panel")?.gameObject;
            buyItemsPanel = buyItemsPanel != null
                ? buyItemsPanel
                : FindChild(storeRoot, "Store Panel")?.gameObject;

            // Buttons are searched under their own panel, or under the whole canvas when that
            // panel was not found.
            Transform selectionRoot = selectionPanel != null ? selectionPanel.transform : storeRoot;
            Transform buyRoot = buyItemsPanel != null ? buyItemsPanel.transform : storeRoot;

            // Start wires the buttons it can see. A button first found after Start is wired as it
            // is found, and a field is only looked up while empty, so no button is wired twice.
            openStore = openStore != null ? openStore : ListenIfStarted(FindButton(storeRoot, "ButtonStore"), Show);
            sellButton = sellButton != null ? sellButton : ListenIfStarted(FindButton(selectionRoot, "Sell Button"), () => SetStoreMode(StoreType.Sell));
            buyButton = buyButton != null ? buyButton : ListenIfStarted(FindButton(selectionRoot, "Buy Button"), () => SetStoreMode(StoreType.Buy));
            exitButton = exitButton != null ? exitButton : ListenIfStarted(FindButton(selectionRoot, "Exit Button"), Hide);
            exitButton2 = exitButton2 != null ? exitButton2 : ListenIfStarted(FindButton(buyRoot, "Exit Button"), Hide);
            buyButton2 = buyButton2 != null ? buyButton2 : ListenIfStarted(FindButton(buyRoot, "Buy Button"), () => SetStoreMode(StoreType.Buy));
            sellButton2 = sellButton2 != null ? sellButton2 : ListenIfStarted(FindButton(buyRoot, "Sell Button"), () => SetStoreMode(StoreType.Sell));
            forgeButton = forgeButton != null ? forgeButton : FindComponent<BaseElementInteractable>(storeRoot, "ForgeButton");

            itemPrototype = itemPrototype != null ? itemPrototype : FindComponent<StoreItemTemplate>(buyRoot, "Store Item Template");
            inputManager = inputManager != null ? inputManager : FindLoadedComponent<InputManager>();
            questAlert = questAlert != null ? questAlert : FindLoadedComponent<UI_Quests>();

            itemsContainer = itemsContainer != null ? itemsContainer : FindItemsContainer(buyRoot);
            // These labels are matched by their current text, so they are only found while they
            // still show the default buy strings.
            titleStore = titleStore != null ? titleStore : FindStoreText(buyRoot, buyTitleText);
            functionText = functionText != null ? functionText : FindStoreText(buyRoot, buyActionText);
            sloganText = sloganText != null ? sloganText : FindComponent<TMP_Text>(storeRoot, "sloganText");
        }

        /// <summary>
        /// The container is taken to be the parent of the row template.
        /// </summary>
        private static RectTransform FindItemsContainer(Transform root)
        {
            StoreItemTemplate template = FindComponent<StoreItemTemplate>(root, "Store Item Template");
            return template != null ? template.transform.parent as RectTransform : null;
        }

        /// <summary>
        /// Searches inactive children too and returns the first Text, in hierarchy order, whose
        /// text matches exactly.
        /// </summary>
        private static Text FindStoreText(Transform root, string currentValue)
        {
            foreach (Text text in root.GetComponentsInChildren<Text>(true))
            {
                if (text != null && text.text == currentValue)
                {
                    return text;
                }
            }

            return null;
        }

        private static Button FindButton(Transform root, string childName)
        {
            return FindComponent<Button>(root, childName);
        }

        /// <summary>
        /// Returns the button whether or not a listener was added, so the caller's assignment still
        /// stores it.
        /// </summary>
        private Button ListenIfStarted(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button != null && _started)
            {
                button.onClick.AddListener(action);
            }

            return button;
        }

        private static T FindComponent<T>(Transform root, string childName) where T : Component
        {
            Transform child = FindChild(root, childName);
            return child != null ? child.GetComponent<T>() : null;
        }

        /// <summary>
        /// The search includes inactive objects and the root itself, and the first name match in
        /// hierarchy order wins.
        /// </summary>
        private static Transform FindChild(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == childName)
                {
                    return child;
                }
            }

            return null;
        }

        private static Transform FindLoadedTransform(string objectName)
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets that are not in any
            // scene, so only objects in a loaded scene are accepted.
            foreach (Transform transform in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (transform != null && transform.name == objectName &&
                    transform.gameObject.scene.IsValid() && transform.gameObject.scene.isLoaded)
                {
                    return transform;
                }
            }

            return null;
        }

        private static T FindLoadedComponent<T>() where T : Component
        {
            // Same loaded-scene filter as FindLoadedTransform, returning the first match.
            foreach (T component in Resources.FindObjectsOfTypeAll<T>())
            {
                if (component != null && component.gameObject.scene.IsValid() && component.gameObject.scene.isLoaded)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Movement input is cleared before detection is turned back on, so input resumes from a
        /// reset state; the panels keep their states until the next Show resets them.
        /// </summary>
        private void Hide()
        {
            if (inputManager != null)
            {
                inputManager.ResetMovementInputState();
                inputManager.InputDetectionActive = true;
            }

            SetActive(storeGameObject, false);
            MinigameTutorialEvent.Trigger(MinigameTutorialType.HideInstructions);

            MMGameEvent.Trigger("StoreCloses");
        }

        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            // Only dawn changes the day; rows that are already shown keep their prices until the
            // list is rebuilt.
            switch (eventType.EventType)
            {
                case TimeOfDay.Dawn:
                    _currentDay = eventType.CurrentDay;
                    break;
            }
        }

        private void OnDisable()
        {
            this.MMEventStopListening();
            UnregisterLuaFunction();
        }

        private void RegisterLuaFunction()
        {
            if (string.IsNullOrWhiteSpace(luaFunctionName))
            {
                return;
            }

            // Registers this instance's ShowStore method under the configured name.
            Lua.RegisterFunction(luaFunctionName, this, SymbolExtensions.GetMethodInfo(() => ShowStore()));
        }

        private void UnregisterLuaFunction()
        {
            if (string.IsNullOrWhiteSpace(luaFunctionName))
            {
                return;
            }

            // Uses the same guard as registration, so a blank name is never unregistered.
            Lua.UnregisterFunction(luaFunctionName);
        }

        /// <summary>
        /// Null-safe helper; a missing target is skipped.
        /// </summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void SetText(Text text, string value)
        {
            if (text != null)
            {
                text.text = value;
            }
        }

        private void ShowQuestMessage(string message, float duration)
        {
            // Without a resolved quest alert, the message is dropped.
            if (questAlert != null)
            {
                questAlert.ShowQuestMessage(message, duration);
            }
        }
    }
}
