/*
 * On each night TimeOfDayEvent, this walks the stored owned property records and settles one day's
 * yield for each property that has no active FarmUpgradeManager with the same id in the scene. A
 * positive yield first pays off unpaid maintenance debt and credits the rest through MoneyHandler.
 * A negative yield debits what the wallet can cover and carries the remainder as debt. Each
 * settled property then raises a financial alert, advances its in-progress tasks by one day,
 * recomputes its yield and is saved at once. The lastYieldDay field stops a property from being
 * settled twice on the same day.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Processes owned properties that have no live manager in the scene
/// when a night TimeOfDayEvent is received.
/// </summary>
public class StoredPropertyPayoutProcessor : MonoBehaviour, MMEventListener<TimeOfDayEvent>
{
    /// <summary>
    /// This is taken from the same GameObject in Awake. If it is absent, OnMMEvent falls back to
    /// GetOrCreate on the first event.
    /// </summary>
    private PropertiesStorage _propertiesStorage;

    private void Awake()
    {
        _propertiesStorage = GetComponent<PropertiesStorage>();
    }

    private void OnEnable()
    {
        // The listener is tied to the enabled state, so nights that pass while this component is
        // disabled are not processed here.
        this.MMEventStartListening<TimeOfDayEvent>();
    }

    private void OnDisable()
    {
        this.MMEventStopListening<TimeOfDayEvent>();
    }

    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        if (_propertiesStorage == null)
        {
            _propertiesStorage = PropertiesStorage.GetOrCreate();
        }
        if (_propertiesStorage == null)
        {
            return;
        }

        // Other times of day are ignored, although the storage lookup above runs for every event.
        if (eventType.EventType == TimeOfDay.Night)
        {
            ProcessNight(eventType.CurrentDay);
        }
    }

    private void ProcessNight(int currentDay)
    {
        // Without a MoneyHandler no record is touched, so each lastYieldDay keeps its earlier
        // value.
        if (MoneyHandler.instance == null)
        {
            return;
        }

        List<PropertyDataSave> ownedProperties = _propertiesStorage.GetOwnedProperties();
        for (int i = 0; i < ownedProperties.Count; i++)
        {
            PropertyDataSave propertyRecord = ownedProperties[i];
            if (propertyRecord == null || propertyRecord.state == null || string.IsNullOrWhiteSpace(propertyRecord.propertyId))
            {
                continue;
            }

            FarmSettingsSO settings = _propertiesStorage.GetSettings(propertyRecord.propertyId);
            // Properties with an active, enabled manager whose id matches (ignoring case) are
            // skipped. HasLiveManager scans the scene once for each property.
            if (settings == null || HasLiveManager(propertyRecord.propertyId))
            {
                continue;
            }

            ProcessStoredProperty(currentDay, propertyRecord.propertyId, settings, propertyRecord.state);
        }
    }

    private void ProcessStoredProperty(int currentDay, string propertyId, FarmSettingsSO settings, FarmDataSave state)
    {
        // A repeated night event on the same day does nothing. Any other day number, even an
        // earlier one, is processed.
        if (!state.isOwned || state.lastYieldDay == currentDay)
        {
            return;
        }

        // The yield is computed before TickInProgressTasks runs, so a task that finishes tonight
        // only counts from the next processed night.
        int targetYield = CalculateDailyYield(settings, state);
        state.currentDailyYield = targetYield;
        state.lastYieldDay = currentDay;

        int paidDebt = 0;
        int payoutBeforePaymentAndExchange = targetYield;
        // For a negative yield, the Max(0) passes 0 here, and the negative branch replaces this
        // settlement.
        PropertyCurrencySettlement grossSettlement = PropertyCurrencySettlementCalculator.SettleIncome(
            settings, Mathf.Max(0, targetYield), state, currentDay);
        int paymentCapacityNative = grossSettlement.nativeAmount;
        PropertyCurrencySettlement finalSettlement = grossSettlement;

        if (targetYield > 0)
        {
            int netNativeForPlayer = paymentCapacityNative;
            if (state.unpaidMaintenanceDebt > 0)
            {
                // Debt is repaid in native units before the player gets anything. For example,
                // with 30 native and a debt of 50, 30 goes to the debt, 20 remains owed and
                // nothing is credited.
                paidDebt = Mathf.Min(state.unpaidMaintenanceDebt, netNativeForPlayer);
                state.unpaidMaintenanceDebt -= paidDebt;
                netNativeForPlayer -= paidDebt;
            }

            finalSettlement = PropertyCurrencySettlementCalculator.SettleResolvedNativeAmount(
                grossSettlement.nativeCurrency, netNativeForPlayer, state, currentDay, settings);
            // The net common equivalent is what the alert reports as NetCommon.
            payoutBeforePaymentAndExchange = finalSettlement.commonEquivalent;
            if (finalSettlement.creditedAmount > 0)
            {
                CreditSettlement(finalSettlement);
            }
        }
        else if (targetYield < 0)
        {
            // The debit requested is today's cost in native units plus any debt already carried.
            int requestedDebitNative = PropertyCurrencySettlementCalculator.ResolveNativeAmount(
                settings, Mathf.Abs(targetYield), currentDay) + state.unpaidMaintenanceDebt;
            PropertyCurrencySettlement preferred = PropertyCurrencySettlementCalculator.SettleResolvedNativeAmount(
                settings != null ? (MoneyType)(int)settings.payoutCurrency : MoneyType.Common,
                requestedDebitNative, state, currentDay, settings);

            int availableCreditedBalance = preferred.creditedCurrency == MoneyType.Orc
                ? MoneyHandler.instance.OrcCoinsQuantity
                : MoneyHandler.instance.CoinsQuantity;
            // Only what the balance in the credited currency can cover is taken. For example, a
            // request of 100 against a balance of 60 pays 60.
            int paidNative = Mathf.Min(preferred.creditedAmount, availableCreditedBalance);
            paidDebt = paidNative;
            // A payment in Orc is reported as negative common. For example, 60 Orc at a rate of 3
            // is reported as -20.
            payoutBeforePaymentAndExchange = preferred.creditedCurrency == MoneyType.Orc
                ? -Mathf.FloorToInt(paidNative / Mathf.Max(1f, preferred.exchangeRate))
                : -paidNative;

            if (paidNative > 0)
            {
                DebitSettlement(preferred.creditedCurrency, paidNative);
                // A payment made in Common is converted back before it is subtracted from the
                // requested native amount. The remaining debt is kept at 0 or above.
                int paidNativeOrc = preferred.creditedCurrency == MoneyType.Orc
                    ? paidNative : PropertyCurrencySettlementCalculator.ConvertCommonCreditToNativeOrc(paidNative, preferred.exchangeRate);
                state.unpaidMaintenanceDebt = Mathf.Max(0, requestedDebitNative - paidNativeOrc);
            }
            else
            {
                // When nothing could be paid, the whole request, including the old debt, is
                // carried forward.
                state.unpaidMaintenanceDebt = requestedDebitNative;
            }

            grossSettlement = preferred;
            finalSettlement = preferred;
        }

        // The alert uses the yield from before tonight's task completions. The yield is recomputed
        // after the tick, so the saved value includes tasks that finished tonight.
        TriggerFinancialAlert(currentDay, settings, grossSettlement, paidDebt, payoutBeforePaymentAndExchange, finalSettlement, state);
        TickInProgressTasks(settings, state);
        state.currentDailyYield = CalculateDailyYield(settings, state);
        _propertiesStorage.SetState(settings, state, saveImmediately: true);
    }

    private static void CreditSettlement(PropertyCurrencySettlement settlement)
    {
        if (settlement.creditedAmount <= 0)
        {
            return;
        }

        if (settlement.creditedCurrency == MoneyType.Orc)
        {
            MoneyHandler.instance.AddOrcMoney(settlement.creditedAmount, MoreMountains.InventoryEngine.ItemSourceType.PropertyIncome);
            return;
        }

        MoneyHandler.AddCommonMoneyToPlayer(settlement.creditedAmount, MoreMountains.InventoryEngine.ItemSourceType.PropertyIncome);
    }

    private static void DebitSettlement(MoneyType currency, int amount)
    {
        // When the handler is missing, this returns without changing any balance.
        if (amount <= 0 || MoneyHandler.instance == null)
        {
            return;
        }

        if (currency == MoneyType.Orc)
        {
            MoneyHandler.instance.LessOrcMoney(amount, MoreMountains.InventoryEngine.ItemSourceType.PropertyIncome);
            return;
        }

        MoneyHandler.LessMoneyToPlayer(amount, MoreMountains.InventoryEngine.ItemSourceType.PropertyIncome);
    }

    private static int CalculateDailyYield(FarmSettingsSO settings, FarmDataSave state)
    {
        if (settings == null)
        {
            return 0;
        }

        // The yield is the base plus the dailyEarnedIncrease of each completed Productive task.
        // For example, a base of 10 with completions of +5 and -3 gives 12. Ids not found in
        // settings add nothing.
        int total = settings.baseDailyEarned;
        if (settings.allTasks == null || state.completedTaskIds == null)
        {
            return total;
        }

        // Count duplicate completions because they are separate economic events.
        for (int i = 0; i < state.completedTaskIds.Count; i++)
        {
            FarmTaskSO task = FindTaskById(settings, state.completedTaskIds[i]);
            if (task != null && task.taskType == FarmTaskType.Productive)
            {
                total += task.dailyEarnedIncrease;
            }
        }

        return total;
    }

    private static void TickInProgressTasks(FarmSettingsSO settings, FarmDataSave state)
    {
        if (state.inProgressTasks == null || state.inProgressTasks.Count == 0)
        {
            return;
        }
        if (state.completedTaskIds == null)
        {
            state.completedTaskIds = new List<string>();
        }

        // The list is walked backwards so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (int i = state.inProgressTasks.Count - 1; i >= 0; i--)
        {
            FarmTaskInProgress entry = state.inProgressTasks[i];
            if (entry == null || string.IsNullOrWhiteSpace(entry.taskId))
            {
                state.inProgressTasks.RemoveAt(i);
                continue;
            }

            // Each processed night takes one day off. An entry at 1 completes tonight, and one
            // that is already at 0 or below completes too.
            entry.daysRemaining--;
            if (entry.daysRemaining > 0)
            {
                continue;
            }

            // The id is added only if the task exists in the settings and is not already listed.
            // The entry is removed either way.
            if (FindTaskById(settings, entry.taskId) != null && !state.completedTaskIds.Contains(entry.taskId))
            {
                state.completedTaskIds.Add(entry.taskId);
            }
            state.inProgressTasks.RemoveAt(i);
        }
    }

    private static FarmTaskSO FindTaskById(FarmSettingsSO settings, string taskId)
    {
        if (settings == null || settings.allTasks == null || string.IsNullOrWhiteSpace(taskId))
        {
            return null;
        }

        for (int i = 0; i < settings.allTasks.Count; i++)
        {
            FarmTaskSO task = settings.allTasks[i];
            // Matching is ordinal and case-sensitive, and the first match is returned.
            if (task != null && string.Equals(task.taskId, taskId, System.StringComparison.Ordinal))
            {
                return task;
            }
        }
        return null;
    }

    private static bool HasLiveManager(string propertyId)
    {
        // This finds active objects only, and isActiveAndEnabled also requires the component to be
        // enabled. Unlike task ids, property ids are matched ignoring case.
        FarmUpgradeManager[] managers = FindObjectsOfType<FarmUpgradeManager>();
        for (int i = 0; i < managers.Length; i++)
        {
            FarmUpgradeManager manager = managers[i];
            if (manager != null && manager.isActiveAndEnabled && string.Equals(manager.PropertyId, propertyId, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Triggers a financial event for lifetime property earnings.
    /// </summary>
    private static void TriggerFinancialAlert(int currentDay, FarmSettingsSO settings, PropertyCurrencySettlement grossSettlement, int debtPaid, int netYield, PropertyCurrencySettlement netSettlement, FarmDataSave state)
    {
        // No alert is sent when the settings are null, or when the credited amount, the debt paid
        // and the net yield are all zero.
        if (settings == null || (grossSettlement.creditedAmount == 0 && debtPaid == 0 && netYield == 0))
        {
            return;
        }

        int debtPaidCommonEquivalent = debtPaid;
        if (grossSettlement.nativeCurrency == MoneyType.Orc)
        {
            // The debt paid is converted from Orc to common with the same floor division used for
            // payouts.
            debtPaidCommonEquivalent = Mathf.FloorToInt(debtPaid / Mathf.Max(1f, grossSettlement.exchangeRate));
        }

        // ResultOrc holds the credited amount when the credit is in Orc, and the native amount
        // otherwise.
        FinancialAlertPayoutEvent.Trigger(currentDay, new FinancialAlertEntry {
            EntryType = FinancialAlertEntryType.Property,
            PropertyId = PropertyCatalogSO.GetPropertyId(settings),
            Name = settings.farmName,
            Icon = settings.propertyIcon,
            GrossCommon = grossSettlement.commonEquivalent,
            DebtCommon = Mathf.Max(0, debtPaidCommonEquivalent),
            NetCommon = netYield,
            ResultOrc = netSettlement.creditedCurrency == MoneyType.Orc ? netSettlement.creditedAmount : netSettlement.nativeAmount,
            HasOrcResult = netSettlement.HasOrcResult,
            IsOrcContext = netSettlement.creditedCurrency == MoneyType.Orc,
            CompletedTasks = state.completedTaskIds != null ? state.completedTaskIds.Count : 0,
            TotalTasks = settings.allTasks != null ? settings.allTasks.Count : 0
        });
    }
}
