using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Reports every wallet change (coin Pick events, positive or negative) to the "transactions"
/// endpoint with the balance that follows it. Lives on the ApiManager; exactly one should be
/// enabled (WalletTelemetryHealthCheck enforces that).
/// </summary>
public class InventoryEventListener : MonoBehaviour, MMEventListener<MMInventoryEvent>
{
    private const string CommonMoneyInventoryName = "KoalaMoneyInventory";
    private const string OrcMoneyInventoryName = "KoalaOrcMoneyInventory";

    /// <summary>
    /// Last balance reported per save and currency; an unchanged balance is not reported again.
    /// </summary>
    private static readonly Dictionary<string, int> ReportedWalletBalances = new Dictionary<string, int>();

    /// <summary>
    /// Changes are buffered because the balance is only read once per frame, in LateUpdate.
    /// </summary>
    private readonly List<WalletChange> _pendingChanges = new List<WalletChange>();

    private struct WalletChange
    {
        public MoneyType Currency;
        public int Delta;
        public ItemSourceType Source;
    }

    public static void ClearReportedWalletBalanceCacheForQA()
    {
        ReportedWalletBalances.Clear();
    }

    private void OnEnable()
    {
        this.MMEventStartListening<MMInventoryEvent>();
    }

    private void OnDisable()
    {
        this.MMEventStopListening<MMInventoryEvent>();
        // Changes pending when the listener is disabled are dropped and never reported.
        _pendingChanges.Clear();
    }

    public void OnMMEvent(MMInventoryEvent inventoryEvent)
    {
        // Zero-quantity picks are ignored. Negative quantities are spending.
        if (inventoryEvent.InventoryEventType != MMInventoryEventType.Pick || inventoryEvent.Quantity == 0)
        {
            return;
        }

        bool common = inventoryEvent.TargetInventoryName == CommonMoneyInventoryName;
        if (!common && inventoryEvent.TargetInventoryName != OrcMoneyInventoryName)
        {
            return;
        }

        _pendingChanges.Add(new WalletChange
        {
            Currency = common ? MoneyType.Common : MoneyType.Orc,
            Delta = inventoryEvent.Quantity,
            Source = inventoryEvent.Source
        });
    }

    /// <summary>
    /// Runs after the frame's listeners have applied the changes: the balances are walked back to
    /// before the first change, then each report carries the running balance right after it.
    /// </summary>
    private void LateUpdate()
    {
        if (_pendingChanges.Count == 0)
        {
            return;
        }

        // Without the API or the wallet, the buffered changes are discarded, not retried.
        if (ApiManager.Instance == null || MoneyHandler.instance == null)
        {
            _pendingChanges.Clear();
            return;
        }

        int common = MoneyHandler.instance.CoinsQuantity;
        int orc = MoneyHandler.instance.OrcCoinsQuantity;
        // Example: the wallet shows 100 after +20 then -5 in one frame. Walking back gives 85, and
        // the reports carry 105, then 100.
        foreach (WalletChange change in _pendingChanges)
        {
            if (change.Currency == MoneyType.Orc) orc -= change.Delta; else common -= change.Delta;
        }

        foreach (WalletChange change in _pendingChanges)
        {
            // The assignment inside the conditional advances the running total for that currency.
            int balance = change.Currency == MoneyType.Orc ? orc += change.Delta : common += change.Delta;
            Report(change, balance);
        }

        _pendingChanges.Clear();
    }

    private static void Report(WalletChange change, int balance)
    {
        string scope = GameDataSaveLoaderController.SaveId + ":" + change.Currency;
        // A change whose resulting balance equals the last one reported for this save and currency
        // is not sent.
        if (ReportedWalletBalances.TryGetValue(scope, out int lastBalance) && lastBalance == balance)
        {
            return;
        }

        // The cache is updated before posting, so a failed request is never resent.
        ReportedWalletBalances[scope] = balance;
        GetCategories(change.Source, out TransactionTypes type, out TransactionEntity entity);
        TransactionData transaction = new TransactionData
        {
            type = type.ToString(),
            entity = entity.ToString(),
            action = (change.Delta > 0 ? ActionType.CashIn : ActionType.CashOut).ToString(),
            value = Mathf.Abs(change.Delta),
            currency_type = change.Currency.ToString(),
            userId = ApiManager.UserId,
            scene = SceneManager.GetActiveScene().name,
            save_id = GameDataSaveLoaderController.SaveId,
            balance = balance
        };

        ApiManager.TraceWalletTelemetry($"InventoryEventListener report source={change.Source} delta={change.Delta} balance={balance}");
        // The null callback means the response is not looked at.
        ApiManager.Instance.PostRequest("transactions", JsonUtility.ToJson(transaction), null);
    }

    private static void GetCategories(ItemSourceType source, out TransactionTypes type, out TransactionEntity entity)
    {
        switch (source)
        {
            case ItemSourceType.Shop:
            case ItemSourceType.SHOP:
            case ItemSourceType.ShopNPC:
            case ItemSourceType.Store:
            case ItemSourceType.SalePurchase:
            case ItemSourceType.ShopPreBonus:
            case ItemSourceType.ShopPostBonus:
                type = TransactionTypes.Merchants; entity = TransactionEntity.Trader; return;
            case ItemSourceType.Repair:
            case ItemSourceType.Restoration:
                type = TransactionTypes.Merchants; entity = TransactionEntity.Blacksmiths; return;
            case ItemSourceType.Currency:
            case ItemSourceType.OrcPayment:
                type = TransactionTypes.Conversion; entity = TransactionEntity.Orc; return;
            case ItemSourceType.Bank:
            case ItemSourceType.Account:
            case ItemSourceType.Investment:
                type = TransactionTypes.Motion; entity = TransactionEntity.Bank; return;
            case ItemSourceType.Expenses:
                type = TransactionTypes.Motion; entity = TransactionEntity.Transport; return;
            case ItemSourceType.Quest:
            case ItemSourceType.Reward:
            case ItemSourceType.FinancialLesson:
            case ItemSourceType.LotteryReward:
            case ItemSourceType.NPC:
                type = TransactionTypes.Quest; entity = TransactionEntity.NPC; return;
            case ItemSourceType.Chest:
                type = TransactionTypes.Pickup; entity = TransactionEntity.Chest; return;
            case ItemSourceType.Enemy:
            case ItemSourceType.Looted:
                type = TransactionTypes.Pickup; entity = TransactionEntity.Enemy; return;
            default:
                // Every source not listed above, including newly added ItemSourceType values,
                // reports as Pickup/Other.
                type = TransactionTypes.Pickup; entity = TransactionEntity.Other; return;
        }
    }
}
