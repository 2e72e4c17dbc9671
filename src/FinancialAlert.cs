/*
 * Holds one financial alert line and broadcasts alerts through MMEventManager, either as one entry
 * or as a daily money-flow overview. Property entries that share a PropertyId can be folded into
 * one, which sums their amounts and ORs their flags. Both trigger methods reuse a single static
 * event and overwrite all of its fields before each dispatch.
 */
using System;
using MoreMountains.Tools;
using UnityEngine;
using TMPro;

[Serializable]
public class FinancialAlertEntry
{
    public FinancialAlertEntryType EntryType;
    public string PropertyId;
    public string Name;
    public Sprite Icon;
    public int GrossCommon;
    public int DebtCommon;
    public int NetCommon;
    public int ResultOrc;
    public int EstimatedCommon;
    public InvestmentMarketState MarketState;
    public int CompletedTasks;
    public int TotalTasks;
    public bool HasOrcResult;
    public bool IsOrcContext;
    public bool HasTaskFinancingSummary;
    public int TaskFinancingRemainingCommon;

    /// <summary>
    /// Merges only when both entries are Property entries with a non-blank PropertyId that matches
    /// ignoring case; otherwise it returns false and leaves this entry unchanged. EstimatedCommon
    /// and MarketState are never combined.
    /// </summary>
    public bool TryMergePropertyEntry(FinancialAlertEntry other)
    {
        if (other == null
            || EntryType != FinancialAlertEntryType.Property
            || other.EntryType != FinancialAlertEntryType.Property
            || string.IsNullOrWhiteSpace(PropertyId)
            || !string.Equals(PropertyId, other.PropertyId, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        GrossCommon += other.GrossCommon;
        DebtCommon += other.DebtCommon;
        NetCommon += other.NetCommon;
        ResultOrc += other.ResultOrc;
        HasOrcResult |= other.HasOrcResult;
        IsOrcContext |= other.IsOrcContext;
        TaskFinancingRemainingCommon += other.TaskFinancingRemainingCommon;
        HasTaskFinancingSummary |= other.HasTaskFinancingSummary;

        // Name, icon and task counts come from the other entry unless it is a financing summary,
        // so merging a summary in keeps the regular entry's display fields.
        if (!other.HasTaskFinancingSummary)
        {
            Name = other.Name;
            Icon = other.Icon;
            CompletedTasks = other.CompletedTasks;
            TotalTasks = other.TotalTasks;
        }

        return true;
    }
}

public struct FinancialAlertPayoutEvent
{
    public int CurrentDay;
    public FinancialAlertEntry Entry;
    public DailyMoneyFlowSnapshot FlowSnapshot;
    public bool HasFlowSnapshot;
    /// <summary>
    /// A single shared instance is reused by both triggers, and HasFlowSnapshot tells listeners
    /// whether it carries an entry or an overview.
    /// </summary>
    private static FinancialAlertPayoutEvent e;

    public static void Trigger(int currentDay, FinancialAlertEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        e.CurrentDay = currentDay;
        e.Entry = entry;
        e.FlowSnapshot = default;
        e.HasFlowSnapshot = false;
        MMEventManager.TriggerEvent(e);
    }

    public static void TriggerOverview(int currentDay, DailyMoneyFlowSnapshot flowSnapshot)
    {
        // An overview with no money flow is not sent at all.
        if (!flowSnapshot.HasAnyFlow)
        {
            return;
        }

        e.CurrentDay = currentDay;
        e.Entry = null;
        e.FlowSnapshot = flowSnapshot;
        e.HasFlowSnapshot = true;
        MMEventManager.TriggerEvent(e);
    }
}
