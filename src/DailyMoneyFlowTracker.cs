/*
 * Totals coin income and spending for the current in-game day, keeping common and orc currency
 * apart, and sends one overview per day through FinancialAlertPayoutEvent. Inventory events feed
 * the running snapshot. A day closes either one frame after a Night event or when a Dawn or Day
 * event arrives with a new day number, and each close sends the snapshot and starts a fresh one.
 * The last enabled tracker is kept in a static field, so CurrentSnapshot can be read without a
 * reference.
 */
using System.Collections;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Inflow and outflow are stored as positive sums. The Net values subtract them and can be
/// negative, for example 30 in and 50 out gives NetCommon -20.
/// </summary>
public struct DailyMoneyFlowSnapshot
{
    public int CurrentDay;
    public int CommonInflow;
    public int CommonOutflow;
    public int OrcInflow;
    public int OrcOutflow;

    public int NetCommon => CommonInflow - CommonOutflow;
    public int NetOrc => OrcInflow - OrcOutflow;
    public bool HasCommonFlow => CommonInflow > 0 || CommonOutflow > 0;
    public bool HasOrcFlow => OrcInflow > 0 || OrcOutflow > 0;
    public bool HasAnyFlow => HasCommonFlow || HasOrcFlow;
}

public class DailyMoneyFlowTracker : MonoBehaviour,
    MMEventListener<MMInventoryEvent>,
    MMEventListener<TimeOfDayEvent>
{
    private const string CoinItemId = "Coin";
    private const string CoinPlayerItemId = "CoinPlayer";
    private const string OrcCoinItemId = "Orc_Coin";

    private static DailyMoneyFlowTracker _instance;

    private DailyMoneyFlowSnapshot _snapshot;
    /// <summary>
    /// Day number of the last overview sent, used to send at most one per day; -1 means none has
    /// been sent yet.
    /// </summary>
    private int _lastOverviewTriggeredDay = -1;
    private bool _hasTimeContext;
    private Coroutine _pendingNightOverviewRoutine;

    public static DailyMoneyFlowSnapshot CurrentSnapshot => _instance != null ? _instance._snapshot : default;

    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Debug.LogWarning("[DailyMoneyFlowTracker] Multiple trackers are active. Keeping the latest instance.", this);
        }

        _instance = this;
    }

    private void OnEnable()
    {
        _instance = this;
        EventRegister.MMEventStartListening<MMInventoryEvent>(this);
        EventRegister.MMEventStartListening<TimeOfDayEvent>(this);
    }

    private void OnDisable()
    {
        EventRegister.MMEventStopListening<MMInventoryEvent>(this);
        EventRegister.MMEventStopListening<TimeOfDayEvent>(this);
        if (_pendingNightOverviewRoutine != null)
        {
            StopCoroutine(_pendingNightOverviewRoutine);
            _pendingNightOverviewRoutine = null;
        }

        if (_instance == this)
        {
            _instance = null;
        }
    }

    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        // The first time event only records the day, so the check below cannot mistake the
        // snapshot's initial day 0 for a day change.
        if (!_hasTimeContext)
        {
            _snapshot.CurrentDay = eventType.CurrentDay;
            _hasTimeContext = true;
        }

        // A changed day number closes the day only on Dawn or Day events. For example, with
        // CurrentDay 3, a Dawn event for day 4 sends the day 3 overview, unless Night already sent
        // it, and then resets the totals to day 4.
        if (_snapshot.CurrentDay != eventType.CurrentDay && IsNewSpendingDayBoundary(eventType.EventType))
        {
            TriggerOverviewIfNeeded(_snapshot.CurrentDay);
            ResetForDay(eventType.CurrentDay);
            return;
        }

        if (eventType.EventType == TimeOfDay.Night)
        {
            // A second Night event replaces the pending routine, so only one delayed overview
            // runs.
            if (_pendingNightOverviewRoutine != null)
            {
                StopCoroutine(_pendingNightOverviewRoutine);
            }

            _pendingNightOverviewRoutine = StartCoroutine(TriggerNightOverviewAfterTimeOfDayDispatch(eventType.CurrentDay));
        }
    }

    public void OnMMEvent(MMInventoryEvent eventType)
    {
        if (!ShouldTrack(eventType))
        {
            return;
        }

        int signedDelta = GetSignedDelta(eventType);
        if (signedDelta == 0)
        {
            return;
        }

        bool isOrcCurrency = IsOrcCurrency(eventType.EventItem);
        int amount = Mathf.Abs(signedDelta);

        if (signedDelta > 0)
        {
            if (isOrcCurrency)
            {
                _snapshot.OrcInflow += amount;
            }
            else
            {
                _snapshot.CommonInflow += amount;
            }

            return;
        }

        if (isOrcCurrency)
        {
            _snapshot.OrcOutflow += amount;
        }
        else
        {
            _snapshot.CommonOutflow += amount;
        }
    }

    private void ResetForDay(int currentDay)
    {
        _snapshot = new DailyMoneyFlowSnapshot { CurrentDay = currentDay };
        _hasTimeContext = true;
    }

    private IEnumerator TriggerNightOverviewAfterTimeOfDayDispatch(int currentDay)
    {
        // Waiting one frame lets inventory events raised later in the same frame be counted before
        // the overview is sent and the totals are reset. The day number stays unchanged, so the
        // next Dawn or Day event with a new day still closes it.
        yield return null;

        TriggerOverviewIfNeeded(currentDay);
        ResetForDay(currentDay);
        _pendingNightOverviewRoutine = null;
    }

    private void TriggerOverviewIfNeeded(int currentDay)
    {
        // No overview is sent for a day with no money movement, and none is sent twice for the
        // same day.
        if (!_snapshot.HasAnyFlow || _lastOverviewTriggeredDay == currentDay)
        {
            return;
        }

        DailyMoneyFlowSnapshot snapshotToSend = _snapshot;
        snapshotToSend.CurrentDay = currentDay;

        _lastOverviewTriggeredDay = currentDay;
        FinancialAlertPayoutEvent.TriggerOverview(currentDay, snapshotToSend);
    }

    private static bool IsNewSpendingDayBoundary(TimeOfDay timeOfDay)
    {
        return timeOfDay == TimeOfDay.Dawn || timeOfDay == TimeOfDay.Day;
    }

    private bool ShouldTrack(MMInventoryEvent eventType)
    {
        // Events with no item, with zero quantity, or from Debug or Restoration sources never
        // reach the totals.
        if (eventType.EventItem == null || eventType.Quantity == 0)
        {
            return false;
        }

        if (eventType.Source == ItemSourceType.Debug || eventType.Source == ItemSourceType.Restoration)
        {
            return false;
        }

        bool isCurrency = IsCurrency(eventType.EventItem);

        if (!isCurrency)
        {
            return false;
        }

        switch (eventType.InventoryEventType)
        {
            case MMInventoryEventType.Pick:
            case MMInventoryEventType.UseRequest:
            case MMInventoryEventType.ItemUsed:
            case MMInventoryEventType.Drop:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Drops and both kinds of use event always count as spending, whatever the sign of Quantity.
    /// Picks keep their sign, so a pick of -5 adds 5 to outflow.
    /// </summary>
    private static int GetSignedDelta(MMInventoryEvent eventType)
    {
        int amount = Mathf.Abs(eventType.Quantity);

        if (eventType.InventoryEventType == MMInventoryEventType.Drop ||
            eventType.InventoryEventType == MMInventoryEventType.UseRequest ||
            eventType.InventoryEventType == MMInventoryEventType.ItemUsed)
        {
            return -amount;
        }

        return eventType.Quantity < 0 ? -amount : amount;
    }

    private static bool IsCurrency(InventoryItem item)
    {
        if (item == null)
        {
            return false;
        }

        // IDs from MoneyHandler's coin references are checked first. The fixed IDs below still
        // match even when the handler exists.
        MoneyHandler moneyHandler = MoneyHandler.instance;
        if (moneyHandler != null)
        {
            if (moneyHandler.CoinReference != null && item.ItemID == moneyHandler.CoinReference.ItemID)
            {
                return true;
            }

            if (moneyHandler.OrcCoinReference != null && item.ItemID == moneyHandler.OrcCoinReference.ItemID)
            {
                return true;
            }
        }

        return item.ItemID == CoinItemId || item.ItemID == CoinPlayerItemId || item.ItemID == OrcCoinItemId;
    }

    private static bool IsOrcCurrency(InventoryItem item)
    {
        if (item == null)
        {
            return false;
        }

        // When MoneyHandler has an orc coin reference, only that ID counts as orc; the fixed orc
        // ID is used only when that reference is absent. Any other currency goes into the common
        // totals.
        MoneyHandler moneyHandler = MoneyHandler.instance;
        if (moneyHandler != null && moneyHandler.OrcCoinReference != null)
        {
            return item.ItemID == moneyHandler.OrcCoinReference.ItemID;
        }

        return item.ItemID == OrcCoinItemId;
    }
}
