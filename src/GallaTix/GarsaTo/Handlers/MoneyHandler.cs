/*
 * Keeps the player's two coin balances, common and orc, in single-slot inventories and mirrors
 * them onto HUD text labels. Every balance change is raised as an MMInventoryEvent Pick on the
 * player's wallet inventory, with a negated quantity for removals. The class also listens for
 * inventory events to refresh the labels and play money feedback. Balances are read live from the
 * inventories, which are looked up lazily from each item's target inventory name and the first
 * player's ID, then cached. Additions are capped by free stack space and removals by the current
 * balance. The conversion methods check both wallets up front and return without changes when the
 * balance or the target space is short.
 */
using MoreMountains.Tools;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using TMPro;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Events;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace GallaTix.GarsaTo.Handlers
{
	public class MoneyHandler : MonoBehaviour,
	MMEventListener<MMInventoryEvent>
	{
		/// <summary>
		/// Set by the first instance to reach Awake. Later instances leave it alone, so the static
		/// helpers below act on that first one only.
		/// </summary>
		public static MoneyHandler instance = null;

		/// <summary>
		/// These serialized references may be left empty. ResolveHUDController and the label
		/// resolvers fill them from the scene when no usable entry is present.
		/// </summary>
		[SerializeField] private HUDController hudController = null;
        [SerializeField] private Text[] coinsCounterLabel = null;
        [SerializeField] private Text[] orcCoinsCounterLabel = null;
        /// <summary>
        /// The item's TargetInventoryName and the first player's ID locate the common wallet, and
        /// its ItemID is what the balance is counted by.
        /// </summary>
        [SerializeField] private InventoryItem coinReference = null;
        [SerializeField] private InventoryItem orcCoinReference = null;
        /// <summary>
        /// Cached once found and not looked up again while non-null. Stays null until a player with
        /// an ID exists.
        /// </summary>
        private Inventory _coinInventory = null;
        private Inventory _orcCoinInventory = null;
        private int _coinsQuantity = 0;
        private int _orcCoinsQuantity = 0;
        /// <summary>
        /// Invariant N0 formatting groups thousands with commas and drops decimals, so 1234567
        /// shows as 1,234,567.
        /// </summary>
        private const string CounterNumberFormat = "N0";

        /// <summary>
        /// Reads the inventory on every access and yields 0 when the wallet cannot be found, which
        /// looks the same as an empty wallet. TryGetCoinsQuantity tells those two cases apart.
        /// </summary>
        public int CoinsQuantity { get => GetMoney(); }
        public int OrcCoinsQuantity => GetOrcMoney(); 
        public InventoryItem CoinReference => coinReference;
        public InventoryItem OrcCoinReference => orcCoinReference;

        /// <summary>
        /// Labels and the HUD are resolved here so they are ready before the first inventory event.
        /// The lookups run again later if they come back empty.
        /// </summary>
        void Awake()
		{
			if (instance == null)
			{
				instance = this;
			}

			ResolveHUDController();
			ResolveCoinCounterLabels();
			ResolveOrcCounterLabels();
		}

        /// <summary>
        /// Paired with OnDisable, so a disabled handler receives no inventory events.
        /// </summary>
        void OnEnable()
		{
			this.MMEventStartListening<MMInventoryEvent>();
		}

		/// <summary>
		/// The static entry points silently do nothing when no handler has registered.
		/// AddMoneyToPlayer follows the orc redirect rule, while AddCommonMoneyToPlayer credits
		/// common coins.
		/// </summary>
		public static void AddMoneyToPlayer(int amount, ItemSourceType source = ItemSourceType.Item)
        {
			if (!instance)
			{
				return;
			}

			instance.AddMoney(amount, source);
		}

        public static void AddCommonMoneyToPlayer(int amount, ItemSourceType source = ItemSourceType.Item)
        {
			if (!instance)
			{
				return;
			}

			instance.AddCommonMoney(amount, source);
		}

        public static void LessMoneyToPlayer(int amount, ItemSourceType source = ItemSourceType.Item)
        {
            if (!instance)
            {
                return;
            }

            instance.LessMoney(amount, source);
        }

        /// <summary>
        /// Moves the balance to the target by adding or removing only the difference. For example,
        /// a balance of 300 and a target of 250 give delta -50, so LessMoney(50) runs. A target
        /// equal to the balance reaches LessMoney(0), which returns at once. Additions skip the orc
        /// redirect and are capped by stack space, so the balance can end below the target.
        /// </summary>
        public void SetMoney(int money, ItemSourceType source = ItemSourceType.Item)
        {
            GetMoneyInventory();
            int delta = money - CoinsQuantity;
            if (delta > 0) AddCommonMoney(delta, source);
            else LessMoney(-delta, source);
            _coinsQuantity = money;
        }

        public void SetOrcMoney(int orcMoney, ItemSourceType source = ItemSourceType.Item)
        {
            GetOrcMoneyInventory();
            // Only the difference from the current orc balance is added or removed; additions are
            // capped by free stack space.
            int orcDelta = orcMoney - OrcCoinsQuantity;
            if (orcDelta > 0)
            {
                AddOrcMoney(orcDelta, source);
            }
            else if (orcDelta < 0)
            {
                LessOrcMoney(-orcDelta, source);
            }
            _orcCoinsQuantity = orcMoney;
        }

        /// <summary>
        /// Routes earnings through EarningCurrencyState. When it says the source should be
        /// redirected, the same amount goes to the orc wallet instead of the common one.
        /// </summary>
        public void AddMoney(int amount, ItemSourceType source = ItemSourceType.Item)
        {
            if (EarningCurrencyState.ShouldRedirectEarningsToOrc(source))
            {
                AddOrcMoney(amount, source);
            }
            else
            {
                AddCommonMoney(amount, source);
            }
        }

        public void AddCommonMoney(int amount, ItemSourceType source = ItemSourceType.Item)
        {
            // Zero and negative amounts are ignored, so removals have to go through LessMoney.
            if (amount <= 0)
            {
                return;
            }

            GetMoneyInventory();
            string playerID;

            // Without the inventory or a player ID the Pick event cannot be addressed, so the call
            // is dropped with a warning rather than queued.
            if (_coinInventory == null || !TryGetPlayerID(out playerID))
            {
                Debug.LogWarning("[MoneyHandler] AddMoney skipped because the player or coin inventory is not ready.", this);
                return;
            }

            // The part beyond free stack space is discarded. For example, an amount of 100 with
            // room for 49 credits 49 and the other 51 are lost; a full wallet credits nothing.
            int acceptedAmount = Math.Min(amount, GetWalletSpace(_coinInventory, coinReference));
            if (acceptedAmount <= 0)
            {
                return;
            }

            // The traces before and after bracket the trigger, each reading the balance from the
            // inventory. Both log the requested amount, not the accepted one.
            ApiManager.TraceWalletTelemetry(
                $"MoneyHandler.AddMoney amount={amount} source={source} handler={name} instance={GetInstanceID()} " +
                $"inventory={(_coinInventory != null ? _coinInventory.name : "null")} player={playerID} balanceBefore={CoinsQuantity}");

            // Crediting is done by raising a Pick event for the coin item on the player's wallet,
            // which this handler also receives in OnMMEvent.
            MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _coinInventory.name, coinReference, acceptedAmount, 0, playerID, source);

            ApiManager.TraceWalletTelemetry(
                $"MoneyHandler.AddMoneyAfterTrigger amount={amount} source={source} handler={name} instance={GetInstanceID()} " +
                $"inventory={(_coinInventory != null ? _coinInventory.name : "null")} player={playerID} balanceAfter={CoinsQuantity}");
        }

        /// <summary>
        /// Same flow as AddCommonMoney but for the orc wallet and without telemetry. The amount is
        /// clamped to free space and the excess is dropped.
        /// </summary>
        public void AddOrcMoney(int amount, ItemSourceType source = ItemSourceType.Item)
        {
            if (amount <= 0) return;

            GetOrcMoneyInventory();

            string playerID;
            if (_orcCoinInventory == null || !TryGetPlayerID(out playerID))
            {
                Debug.LogWarning("[MoneyHandler] AddOrcMoney skipped because the player or orc coin inventory is not ready.", this);
                return;
            }

            amount = Math.Min(amount, GetWalletSpace(_orcCoinInventory, orcCoinReference));
            if (amount <= 0)
            {
                return;
            }

            MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _orcCoinInventory.name, orcCoinReference, amount, 0, playerID, source);
        }

        public void LessMoney(int amount, ItemSourceType source = ItemSourceType.Item)
        {
            if (amount <= 0) return;

            // The removal is clamped to the balance: a balance of 30 with a request of 50 removes
            // 30. An empty or unreadable wallet removes nothing because CoinsQuantity is then 0.
            amount = Math.Min(amount, CoinsQuantity);
            if (amount <= 0) return;

            _coinsQuantity -= amount;

            GetMoneyInventory();
            string playerID;

            if (_coinInventory == null || !TryGetPlayerID(out playerID))
            {
                Debug.LogWarning("[MoneyHandler] LessMoney skipped because the player or coin inventory is not ready.", this);
                return;
            }

            ApiManager.TraceWalletTelemetry(
                $"MoneyHandler.LessMoney amount={amount} source={source} handler={name} instance={GetInstanceID()} " +
                $"inventory={(_coinInventory != null ? _coinInventory.name : "null")} player={playerID} balanceBefore={CoinsQuantity}");

            // Removal reuses the Pick event with a negated quantity, so listeners, OnMMEvent
            // included, see a negative amount for spending.
            MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _coinInventory.name, coinReference, -amount, 0, playerID, source);

            ApiManager.TraceWalletTelemetry(
                $"MoneyHandler.LessMoneyAfterTrigger amount={amount} source={source} handler={name} instance={GetInstanceID()} " +
                $"inventory={(_coinInventory != null ? _coinInventory.name : "null")} player={playerID} balanceAfter={CoinsQuantity}");
        }

        /// <summary>
        /// Orc counterpart of LessMoney: clamped to the orc balance and sent as a negative Pick,
        /// without telemetry.
        /// </summary>
        public void LessOrcMoney(int amount, ItemSourceType source = ItemSourceType.Item)
        {
            if (amount <= 0) return;

            amount = Math.Min(amount, OrcCoinsQuantity);
            if (amount <= 0) return;

            _orcCoinsQuantity -= amount;

            GetOrcMoneyInventory();

            string playerID;
            if (_orcCoinInventory == null || !TryGetPlayerID(out playerID))
            {
                Debug.LogWarning("[MoneyHandler] LessOrcMoney skipped because the player or orc coin inventory is not ready.", this);
                return;
            }

            MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _orcCoinInventory.name, orcCoinReference, -amount, 0, playerID, source);
        }

        /// <summary>
        /// Converts as much of the common wallet as divides evenly into orc coins at commonPerOrc
        /// common per orc. A rate below 1 is treated as 1.
        /// </summary>
        public void ConvertWalletCommonToOrc(int commonPerOrc)
        {
            if (commonPerOrc < 1)
            {
                commonPerOrc = 1;
            }

            int _coinAmount = CoinsQuantity;
            if (_coinAmount <= 0)
            {
                return;
            }

            // Integer division leaves the remainder in the common wallet. For example, 250 coins
            // at 100 per orc give 2 orc coins for 200 common, and 50 stay behind.
            int orcAmount = _coinAmount / commonPerOrc;
            int commonAmount = orcAmount * commonPerOrc;
            // If the orc wallet lacks room for the whole result, nothing is converted rather than
            // making a partial exchange.
            if (commonAmount <= 0 || !AreWalletsReady() || orcAmount > GetWalletSpace(_orcCoinInventory, orcCoinReference))
            {
                return;
            }

            LessMoney(commonAmount, ItemSourceType.Currency);
            AddOrcMoney(orcAmount, ItemSourceType.Currency);
        }

        /// <summary>
        /// Converts the largest common amount that GetMaximumCommonToOrc allows at the given rate.
        /// Returns the orc coins credited, or 0.
        /// </summary>
        public int ConvertWalletCommonToOrc(float orcPerCommon, ItemSourceType source = ItemSourceType.Currency)
        {
            return ConvertCommonToOrc(GetMaximumCommonToOrc(orcPerCommon), orcPerCommon, source);
        }

        /// <summary>
        /// The orc amount comes from MoneyAmountUtility.TryConvert. A failed conversion or unready
        /// wallets return 0 before any balance is touched.
        /// </summary>
        public int ConvertCommonToOrc(int commonAmount, float orcPerCommon, ItemSourceType source = ItemSourceType.Currency)
        {
            int orcAmount;

            if (!AreWalletsReady() ||
                !MoneyAmountUtility.TryConvert(commonAmount, orcPerCommon, false, out orcAmount))
            {
                return 0;
            }

            int commonWalletAmount = CoinsQuantity;
            // Both sides are checked before anything moves. A short common balance or too little
            // orc stack space leaves both wallets unchanged and returns 0.
            if (commonAmount > commonWalletAmount ||
                orcAmount > GetWalletSpace(_orcCoinInventory, orcCoinReference))
            {
                return 0;
            }

            int exchangedAmount = commonAmount;
            // The debit comes first, and both calls have already passed the readiness and space
            // checks. The return value is the orc amount credited.
            LessMoney(exchangedAmount, source);
            AddOrcMoney(orcAmount, source);
            return orcAmount;
        }

        /// <summary>
        /// commonAmount is the number of common coins to receive, and TryConvert yields the orc
        /// coins to pay for them. Both the orc balance and the common space are checked before
        /// anything moves.
        /// </summary>
        public int ConvertOrcToCommon(int commonAmount, float orcPerCommon, ItemSourceType source = ItemSourceType.Currency)
        {
            int orcAmount;

            if (!AreWalletsReady() ||
                !MoneyAmountUtility.TryConvert(commonAmount, orcPerCommon, true, out orcAmount))
            {
                return 0;
            }

            if (orcAmount > OrcCoinsQuantity ||
                commonAmount > GetWalletSpace(_coinInventory, coinReference))
            {
                return 0;
            }

            int exchangedAmount = orcAmount;
            LessOrcMoney(exchangedAmount, source);
            AddCommonMoney(commonAmount, source);
            // Returns the orc coins spent, not the common coins received.
            return orcAmount;
        }

        /// <summary>
        /// Asks MoneyAmountUtility for the largest common amount, given the common balance and the
        /// orc wallet's free space. Returns 0 when the wallets are not ready.
        /// </summary>
        public int GetMaximumCommonToOrc(float orcPerCommon)
        {
            if (!AreWalletsReady())
            {
                return 0;
            }

            return MoneyAmountUtility.GetMaximumCommonAmount(
                CoinsQuantity,
                GetWalletSpace(_orcCoinInventory, orcCoinReference),
                orcPerCommon,
                false);
        }

        /// <summary>
        /// Mirror of GetMaximumCommonToOrc, with the common wallet's free space and the orc balance
        /// bounding the result.
        /// </summary>
        public int GetMaximumOrcToCommon(float orcPerCommon)
        {
            if (!AreWalletsReady())
            {
                return 0;
            }

            return MoneyAmountUtility.GetMaximumCommonAmount(
                GetWalletSpace(_coinInventory, coinReference),
                OrcCoinsQuantity,
                orcPerCommon,
                true);
        }

        /// <summary>
        /// Ready means both item references are set, both wallets are found and both are active and
        /// enabled, and a player ID exists. The lookups run first, so a late-loading player still
        /// passes.
        /// </summary>
        private bool AreWalletsReady()
        {
            GetMoneyInventory();
            GetOrcMoneyInventory();

            string playerID;

            return coinReference != null &&
                orcCoinReference != null &&
                _coinInventory != null &&
                _coinInventory.isActiveAndEnabled &&
                _orcCoinInventory != null &&
                _orcCoinInventory.isActiveAndEnabled &&
                TryGetPlayerID(out playerID);
        }

        /// <summary>
        /// Wallets are expected to be single-slot inventories. Any other layout, or a slot that
        /// holds a different item, reports no room.
        /// </summary>
        private static int GetWalletSpace(Inventory inventory, InventoryItem item)
        {
            if (inventory == null ||
                item == null ||
                inventory.Content == null ||
                inventory.Content.Length != 1)
            {
                return 0;
            }

            var stack = inventory.Content[0];
            if (!InventoryItem.IsNull(stack) && stack.ItemID != item.ItemID)
            {
                return 0;
            }

            // Free space is MaximumStack minus the current stack and is never negative. For
            // example, a MaximumStack of 9999 with 9950 held leaves 49, and an empty slot leaves
            // the full MaximumStack.
            var quantity = InventoryItem.IsNull(stack) ? 0 : Math.Max(0, stack.Quantity);
            return Math.Max(0, item.MaximumStack - quantity);
        }

        /// <summary>
        /// Uses the extended persistence manager's save requests when it is the active one, and
        /// only falls back to direct SaveInventory calls otherwise. The early return keeps a wallet
        /// from being saved both ways.
        /// </summary>
        public void RequestWalletPersistence()
        {
            GetMoneyInventory();
            GetOrcMoneyInventory();

            var persistence = MMPersistenceManager.Instance as MMPersistanceManagerExtended;
            if (persistence != null)
            {
                if (_coinInventory != null)
                {
                    persistence.RequestInventorySave(_coinInventory);
                }

                if (_orcCoinInventory != null)
                {
                    persistence.RequestInventorySave(_orcCoinInventory);
                }

                return;
            }

            if (_coinInventory != null)
            {
                _coinInventory.SaveInventory();
            }

            if (_orcCoinInventory != null)
            {
                _orcCoinInventory.SaveInventory();
            }
        }

        /// <summary>
        /// Returns false when the wallet or item reference is missing, so callers can tell an
        /// unready wallet from a zero balance.
        /// </summary>
        public bool TryGetCoinsQuantity(out int quantity)
        {
            quantity = 0;
            GetMoneyInventory();

            if (_coinInventory == null || coinReference == null)
            {
                return false;
            }

            quantity = _coinInventory.GetQuantity(coinReference.ItemID);
            return true;
        }

        public bool TryGetOrcCoinsQuantity(out int quantity)
        {
            quantity = 0;
            GetOrcMoneyInventory();

            if (_orcCoinInventory == null || orcCoinReference == null)
            {
                return false;
            }

            quantity = _orcCoinInventory.GetQuantity(orcCoinReference.ItemID);
            return true;
        }

        /// <summary>
        /// Refreshes both counters directly, without waiting for an inventory event.
        /// </summary>
        public void InitializeHUD()
        {
            ResolveHUDController();
            UpdateCoinLabel();
            UpdateOrcLabel();
        }

        /// <summary>
        /// Pushes the formatted common balance to every counter label and to the HUD. The false
        /// argument to UpdateCoin marks the common counter, while UpdateOrcLabel passes true.
        /// </summary>
        private void UpdateCoinLabel()
        {
            GetMoneyInventory();

            if (_coinInventory == null || coinReference == null)
            {
                Debug.LogWarning("[MoneyHandler] Coin label update skipped because the coin inventory is not ready.", this);
                return;
            }

            string coinQuantity = FormatCounterValue(_coinInventory.GetQuantity(coinReference.ItemID));
            ResolveCoinCounterLabels();

            if (coinsCounterLabel != null)
            {
                foreach (Text label in coinsCounterLabel)
                {
                    if (label != null)
                    {
                        label.text = coinQuantity;
                    }
                }
            }

            ResolveHUDController();

            if (hudController != null)
            {
                hudController.UpdateCoin(coinQuantity, false);
            }
        }

        /// <summary>
        /// Orc counterpart of UpdateCoinLabel, which passes true to the HUD.
        /// </summary>
        private void UpdateOrcLabel()
        {
            GetOrcMoneyInventory();

            if (_orcCoinInventory == null || orcCoinReference == null)
            {
                Debug.LogWarning("[MoneyHandler] Orc coin label update skipped because the orc coin inventory is not ready.", this);
                return;
            }

            string orcQuantity = FormatCounterValue(_orcCoinInventory.GetQuantity(orcCoinReference.ItemID));
            ResolveOrcCounterLabels();

            if (orcCoinsCounterLabel != null)
            {
                foreach (Text label in orcCoinsCounterLabel)
                {
                    if (label != null)
                    {
                        label.text = orcQuantity;
                    }
                }
            }

            ResolveHUDController();

            if (hudController != null)
            {
                hudController.UpdateCoin(orcQuantity, true);
            }
        }

        private static string FormatCounterValue(int value)
        {
            return value.ToString(CounterNumberFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks the wallet up only while the cache is empty. Without a player ID it returns
        /// without caching, so the next call retries.
        /// </summary>
        private void GetMoneyInventory()
        {
            if (_coinInventory == null && coinReference != null)
            {
                string playerID;
                if (!TryGetPlayerID(out playerID))
                {
                    return;
                }

                string inventoryName = coinReference.TargetInventoryName;
                // FindInventory matches by both name and player ID, which ties the wallet to the
                // first player.
                _coinInventory = Inventory.FindInventory(inventoryName, playerID);
            }
        }

        private void GetOrcMoneyInventory()
        {
            if (_orcCoinInventory == null && orcCoinReference != null)
            {
                string playerID;
                if (!TryGetPlayerID(out playerID))
                {
                    return;
                }

                string inventoryName = orcCoinReference.TargetInventoryName;
                _orcCoinInventory = Inventory.FindInventory(inventoryName, playerID);
            }
        }

        /// <summary>
        /// Backs CoinsQuantity with the live quantity of the coin item in the wallet, or 0 when the
        /// wallet cannot be found.
        /// </summary>
        private int GetMoney()
        {
            GetMoneyInventory();

            if (_coinInventory == null || coinReference == null)
            {
                return 0;
            }

            return _coinInventory.GetQuantity(coinReference.ItemID);
        }

        private int GetOrcMoney()
        {
            GetOrcMoneyInventory();

            if (_orcCoinInventory == null || orcCoinReference == null)
            {
                return 0;
            }

            return _orcCoinInventory.GetQuantity(orcCoinReference.ItemID);
        }

        /// <summary>
        /// Only the first entry in LevelManager's player list counts. A missing level manager, an
        /// empty list, a null player or an empty ID all report not ready.
        /// </summary>
        private bool TryGetPlayerID(out string playerID)
        {
            playerID = null;

            if (!LevelManager.HasInstance ||
                LevelManager.Instance.Players == null ||
                LevelManager.Instance.Players.Count == 0 ||
                LevelManager.Instance.Players[0] == null)
            {
                return false;
            }

            playerID = LevelManager.Instance.Players[0].PlayerID;
            return !string.IsNullOrEmpty(playerID);
        }

        /// <summary>
        /// Pick events refresh a counter and play feedback with the event quantity, which is
        /// negative for removals. ContentChanged and InventoryLoaded only refresh labels, matched
        /// by inventory name alone.
        /// </summary>
        public void OnMMEvent(MMInventoryEvent eventType)
        {
            ResolveHUDController();
            switch (eventType.InventoryEventType)
            {
                case MMInventoryEventType.Pick:
                    if (IsCoinEvent(eventType, coinReference))
                    {
                        UpdateCoinLabel();
                        if (hudController != null)
                        {
                            hudController.PlayMoneyFeedback(eventType.Quantity, false);
                        }
                    }

                    // This is not an else branch: when both references target the same inventory
                    // and the event has no item, both counters refresh.
                    if (IsCoinEvent(eventType, orcCoinReference))
                    {
                        UpdateOrcLabel();
                        if (hudController != null)
                        {
                            hudController.PlayMoneyFeedback(eventType.Quantity, true);
                        }
                    }
                    break;
                case MMInventoryEventType.ContentChanged:
                case MMInventoryEventType.InventoryLoaded:
                    if (coinReference != null && eventType.TargetInventoryName == coinReference.TargetInventoryName)
                    {
                        UpdateCoinLabel();
                    }

                    if (orcCoinReference != null && eventType.TargetInventoryName == orcCoinReference.TargetInventoryName)
                    {
                        UpdateOrcLabel();
                    }
                    break;
            }
        }

        /// <summary>
        /// The scene search by object name runs only when no serialized label is non-null.
        /// </summary>
        private void ResolveCoinCounterLabels()
        {
            if (HasAnyValidText(coinsCounterLabel))
            {
                return;
            }

            coinsCounterLabel = FindLegacyTextLabels("CoinsCounterLabel");
        }

        private void ResolveOrcCounterLabels()
        {
            if (HasAnyValidText(orcCoinsCounterLabel))
            {
                return;
            }

            // Either of two object names marks an orc counter label.
            orcCoinsCounterLabel = FindLegacyTextLabels("MoneyOrcCounter", "OrcMoneyCounter");
        }

        private Text[] FindLegacyTextLabels(params string[] names)
        {
            // The true argument includes inactive objects, so labels on hidden panels are found
            // too.
            var allTexts = FindObjectsOfType<Text>(true);
            var matches = new List<Text>();

            foreach (var labelText in allTexts)
            {
                if (labelText == null)
                {
                    continue;
                }

                foreach (var name in names)
                {
                    if (labelText.name == name)
                    {
                        matches.Add(labelText);
                        // Stops at the first matching name so that each label is added once.
                        break;
                    }
                }
            }

            return matches.ToArray();
        }

        private bool HasAnyValidText(Text[] texts)
        {
            if (texts == null)
            {
                return false;
            }

            foreach (var text in texts)
            {
                if (text != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A matching inventory name with no event item counts as a match, so item-less events for
        /// the wallet still refresh the counter.
        /// </summary>
        private bool IsCoinEvent(MMInventoryEvent eventType, InventoryItem reference)
        {
            if (reference == null || eventType.TargetInventoryName != reference.TargetInventoryName)
            {
                return false;
            }

            return eventType.EventItem == null || eventType.EventItem.ItemID == reference.ItemID;
        }

        /// <summary>
        /// Searches once, including inactive objects, and keeps the result. If none exists it stays
        /// null and is retried on later calls.
        /// </summary>
        private void ResolveHUDController()
        {
            if (hudController == null)
            {
                hudController = FindObjectOfType<HUDController>(true);
            }
        }

        void OnDisable()
		{
			this.MMEventStopListening<MMInventoryEvent>();
		}
	}
}
