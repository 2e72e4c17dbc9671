/*
 * Runs an outfit shop panel. It lists only the outfit items from a StorageSettingsSO, prices them
 * through Level3InflationController with a legacy formula as fallback, and sells them for the
 * store's single currency. The panel opens from the Lua function ShowOutfitStore, from a player
 * entering the trigger zone, or from Show, and it closes through the exit button; opening and
 * closing toggle input detection and raise the StoreOpens and StoreCloses game events. A purchase
 * takes the money, hands the item to the ItemPicker, unlocks the outfit in the outfit state and
 * rebuilds the list so the row shows as owned. The day used for pricing follows the last dawn
 * event.
 */
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using PixelCrushers.DialogueSystem;
using GallaTix.GarsaTo.Gameplay;

namespace GallaTix.GarsaTo.Handlers
{
    public class OutfitStoreManager : MonoBehaviour, MMEventListener<TimeOfDayEvent>
    {
        [Header("Trigger Zone")]
        [SerializeField] private bool useOnTriggerEnter = true;
        [SerializeField] private string playerTag = "Player";
        
        [Header("Items")]
        [SerializeField] StorageSettingsSO storageSettings;

        [Header("UI")]
        [SerializeField] RectTransform itemsContainer;
        [SerializeField] GameObject storeGameObject;
        [SerializeField] GameObject itemsPanel;
        [SerializeField] Button exitButton;
        [SerializeField] Text titleStore;

        [Header("Handlers")]
        [SerializeField] StoreItemTemplate itemPrototype;
        [SerializeField] MoneyHandler moneyHandler;
        [SerializeField] InputManager inputManager;
        [SerializeField] ItemPicker itemPicker;
        [SerializeField] UI_Quests questAlert;
        [SerializeField] Inventory playerInventory;
        [SerializeField] CharacterOutfitStateSO outfitState;

        [Header("Purchase Feedback")]
        [SerializeField] AudioSource purchaseAudioSource;
        [SerializeField] AudioClip purchaseSfx;
        [SerializeField] MMFeedbacks purchaseFeedback;

        private StorageSettingsSO _currentStorageData;
        private StoreItemData[] _storeItems;
        private MoneyType _storeCurrency;
        /// <summary>
        /// Day number from the last Dawn TimeOfDayEvent. It stays 0 until the first dawn and feeds
        /// both pricing paths.
        /// </summary>
        private int _currentDay;

        void Awake()
        {
            // Starts hidden, so the panel appears only when Show runs.
            storeGameObject.SetActive(false);
            _currentDay = 0;
        }

        void OnEnable()
        {
            this.MMEventStartListening();
            // Lets Dialogue System Lua scripts open the store; it is removed again in OnDisable,
            // so the function is registered only while this component is enabled.
            Lua.RegisterFunction("ShowOutfitStore", this, SymbolExtensions.GetMethodInfo(() => ShowStore()));
        }

        void OnDisable()
        {
            this.MMEventStopListening();
            Lua.UnregisterFunction("ShowOutfitStore");
        }

        void Start()
        {
            exitButton.onClick.AddListener(Hide);
            // _storeItems is built here, so Show must not run before Start unless SetStorageData
            // was called earlier; note that the Lua function is already registered in OnEnable.
            SetStorageData(storageSettings);
        }

        public void ShowStore()
        {
            Show();
        }

        public void Show()
        {
            inputManager.InputDetectionActive = false;
            storeGameObject.SetActive(true);
            itemsPanel.SetActive(true);
            titleStore.text = "TIENDA DE ATUENDOS";
            PopulateItemsList();
            MinigameTutorialEvent.Trigger(MinigameTutorialType.ShowInstructions);
            // StoreOpens is not one of the event names EnemiesManager pauses for.
            MMGameEvent.Trigger("StoreOpens");
        }

        public void SetStorageData(StorageSettingsSO storageData)
        {
            _currentStorageData = storageData;
            // storageData must not be null, because its fields are read immediately.
            _storeCurrency = _currentStorageData.storeMoney;

            System.Collections.Generic.List<StoreItemData> outfitsOnly = new System.Collections.Generic.List<StoreItemData>();
            for (int i = 0; i < _currentStorageData.items.Count; i++)
            {
                StoreItemData storeItemData = _currentStorageData.items[i];
                // Items that are not OutfitInventoryItem are dropped, so the same settings asset
                // can hold other goods without them showing up here.
                if (storeItemData.item is OutfitInventoryItem)
                {
                    outfitsOnly.Add(storeItemData);
                }
            }

            _storeItems = outfitsOnly.ToArray();
        }

        private void PopulateItemsList()
        {
            foreach (Transform child in itemsContainer)
            {
                // Destroy takes effect at the end of the frame, so the old rows still exist
                // briefly while the new ones are created.
                Destroy(child.gameObject);
            }

            // Saved unlocks are reloaded before listing, so owned outfits are marked from current
            // data.
            EnsureOutfitStateInitialized();

            foreach (StoreItemData itemData in _storeItems)
            {
                OutfitInventoryItem outfit = itemData.item as OutfitInventoryItem;
                bool alreadyUnlocked = outfit != null
                    && !string.IsNullOrEmpty(outfit.OutfitId)
                    && outfitState != null
                    && outfitState.IsUnlocked(outfit.OutfitId);

                StoreItemTemplate template = Instantiate(itemPrototype, itemsContainer);
                // PrizeInStore is swapped for the computed price only while the template is shown
                // and is restored below; leaving it in place would make the next listing inflate
                // an already inflated price. Example: a base price of 100 is shown as 120, then
                // set back to 100.
                int basePrice = itemData.item.PrizeInStore;
                itemData.item.PrizeInStore = GetStorePrice(itemData);

                // Owned outfits get no click handler, so they cannot be bought again.
                if (alreadyUnlocked)
                {
                    template.ShowAsOwned(itemData);
                }
                else
                {
                    template.Show(itemData, "Comprar");
                    template.OnItemClicked += BuyItemClicked;
                }

                itemData.item.PrizeInStore = basePrice;
            }
        }

        private void BuyItemClicked(StoreItemData itemData, StoreItemTemplate template)
        {
            if (!HasEnoughMoney(itemData))
            {
                // Nothing is charged; the row shows the shortfall for a while instead.
                StartCoroutine(ShowNotEnoughMoneyPanel(itemData, template));
                return;
            }

            // Money is taken before the item is picked, and it is taken even if the outfit unlock
            // below does not run.
            TakeMoneyFromWallet(itemData);

            itemPicker.Item = itemData.item;
            itemPicker.Initialization();
            itemPicker.Pick();

            PlayPurchaseFeedback();

            OutfitInventoryItem outfit = itemData.item as OutfitInventoryItem;
            // The (object) cast makes this a plain reference check. The unlock needs both an
            // outfit state asset and a non-empty id.
            if ((object)outfit != null && outfitState != null && !string.IsNullOrEmpty(outfit.OutfitId))
            {
                EnsureOutfitStateInitialized();
                outfitState.Unlock(outfit.OutfitId);
            }

            questAlert.ShowQuestMessage("Item Comprado: " + itemData.item.ItemName, 2f);

            // Rebuilding the list switches the bought row to owned.
            PopulateItemsList();
        }

        IEnumerator ShowNotEnoughMoneyPanel(StoreItemData itemData, StoreItemTemplate template)
        {
            int price = GetStorePrice(itemData);
            // With any currency other than Common or Orc, no panel is shown, but the wait and the
            // hide below still run.
            switch (_storeCurrency)
            {
                case MoneyType.Common:
                    template.notEnoughMoneyPanel.SetActive(true);
                    template.notEnoughTypeMoneyCommon.SetActive(true);
                    template.notEnoughTypeMoneyORC.SetActive(false);
                    // The shortfall is price minus balance; for example, a price of 150 with 120
                    // coins shows "+30".
                    template.leftMoneyText.text = "+" + (price - moneyHandler.CoinsQuantity).ToString();
                    break;
                case MoneyType.Orc:
                    template.notEnoughMoneyPanel.SetActive(true);
                    template.notEnoughTypeMoneyCommon.SetActive(false);
                    template.notEnoughTypeMoneyORC.SetActive(true);
                    template.leftMoneyText.text = "+" + (price - moneyHandler.OrcCoinsQuantity).ToString();
                    break;
            }

            // The panels hide after 5 seconds. Repeated clicks start separate coroutines, and each
            // one hides on its own timer.
            yield return new WaitForSeconds(5);

            template.notEnoughMoneyPanel.SetActive(false);
            template.notEnoughTypeMoneyCommon.SetActive(false);
            template.notEnoughTypeMoneyORC.SetActive(false);
        }

        private bool HasEnoughMoney(StoreItemData itemData)
        {
            int prizeInStore = GetStorePrice(itemData);
            // Any currency other than Common or Orc counts as unaffordable, which also keeps
            // TakeMoneyFromWallet from being reached for it.
            return _storeCurrency switch
            {
                MoneyType.Common => prizeInStore <= moneyHandler.CoinsQuantity,
                MoneyType.Orc => prizeInStore <= moneyHandler.OrcCoinsQuantity,
                _ => false,
            };
        }

        private void TakeMoneyFromWallet(StoreItemData itemData)
        {
            // The price is recomputed rather than read from the row, so it matches what
            // HasEnoughMoney checked as long as the day has not changed in between.
            int prizeInStore = GetStorePrice(itemData);
            switch (_storeCurrency)
            {
                case MoneyType.Common:
                    moneyHandler.LessMoney(prizeInStore, ItemSourceType.Store);
                    break;
                case MoneyType.Orc:
                    moneyHandler.LessOrcMoney(prizeInStore, ItemSourceType.Store);
                    break;
            }
        }

        private void PlayPurchaseFeedback()
        {
            if (purchaseAudioSource != null && purchaseSfx != null)
            {
                purchaseAudioSource.PlayOneShot(purchaseSfx);
            }

            if (purchaseFeedback != null)
            {
                purchaseFeedback.PlayFeedbacks();
            }
        }

        private int GetStorePrice(StoreItemData itemData)
        {
            // A missing entry or a missing item is priced at 0.
            if (itemData?.item == null)
            {
                return 0;
            }

            // Inflation is tried first with the item's base price, the store currency, the
            // storage's inflation profile and the current day; if that yields no price, the legacy
            // formula is used.
            if (Level3InflationController.TryGetPrice(
                itemData.item.PrizeInStore,
                _storeCurrency,
                true,
                _currentStorageData != null ? _currentStorageData.inflationProfile : null,
                _currentDay,
                out int price))
            {
                return price;
            }

            return GetLegacyStorePrice(itemData.item.PrizeInStore);
        }

        private int GetLegacyStorePrice(int basePrice)
        {
            // The legacy formula is computed in Common currency whatever the store currency is.
            int storePrice = Level3InflationPriceCalculator.GetLegacyPrice(
                basePrice,
                Level3InflationController.GetCurrentDayOrFallback(_currentDay),
                MoneyType.Common,
                true,
                _currentStorageData != null ? _currentStorageData.moneyScalizerMultiplier : 0f,
                1,
                1,
                InflationRoundingMode.Floor,
                InflationRoundingMode.Ceil);

            // A zero multiplier would divide by zero, so in that case the legacy price is returned
            // unscaled.
            if (_currentStorageData == null || _currentStorageData.orcItemPrizeMultiplier == 0)
            {
                return storePrice;
            }

            // This is integer arithmetic with the division done first: for example, 250 / 100 * 3
            // gives 2 * 3 = 6, so the remainder is lost before scaling.
            return storePrice / _currentStorageData.orcItemPrizeMultiplier * _currentStorageData.itemScalizationMultiplier;
        }

        private void Hide()
        {
            // Movement input is reset before detection is turned back on.
            inputManager.ResetMovementInputState();
            inputManager.InputDetectionActive = true;
            storeGameObject.SetActive(false);
            MinigameTutorialEvent.Trigger(MinigameTutorialType.HideInstructions);
            MMGameEvent.Trigger("StoreCloses");
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!useOnTriggerEnter)
            {
                return;
            }

            // Every entry of a player-tagged collider reopens the store and rebuilds the list.
            if (other.CompareTag(playerTag))
            {
                Show();
            }
        }

        private void EnsureOutfitStateInitialized()
        {
            if (outfitState == null)
            {
                return;
            }

            // The saver is keyed by the current login email and then loaded, before every listing
            // and every purchase unlock.
            outfitState.InitializeSaver(ManagerLogin.UserEmail);
            outfitState.LoadData();
        }

        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            // Only dawn events change the day, so prices shift at most once per in-game day.
            if (eventType.EventType == TimeOfDay.Dawn)
            {
                _currentDay = eventType.CurrentDay;
            }
        }
    }
}
