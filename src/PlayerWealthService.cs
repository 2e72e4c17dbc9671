/*
 * Measures the player's wealth in the common currency. Capture gathers cash from MoneyHandler,
 * investments from every InvestmentsStorage in loaded scenes, owned properties and active debts,
 * and passes them to Calculate. Calculate converts orc amounts with ToCommon, skips duplicate
 * investments, properties and debt entries, and fills a PlayerWealthSnapshot whose NetWorth is
 * assets minus debt. GetPropertyValue prices each property as its acquisition cost plus its
 * completed farm tasks.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;

/// <summary>One immutable view of the player's economic strength.</summary>
public struct PlayerWealthSnapshot
{
    public long Cash;
    public long Investments;
    public long Properties;
    public long Debt;
    public long NetWorth => Cash + Investments + Properties - Debt;
}

public static class PlayerWealthService
{
    /// <summary>
    /// Uses the rate remembered by Level3OrcBankLoanManager when it is finite and above 1.
    /// Otherwise it uses the profile's exchange rate for index 0, raised to at least 1, or 50 when
    /// the profile can't be loaded.
    /// </summary>
    public static double OrcPerCommonRate
    {
        get
        {
            double remembered = Level3OrcBankLoanManager.LastKnownOrcPerCommonRate;
            if (remembered > 1 && !double.IsInfinity(remembered) && !double.IsNaN(remembered))
                return remembered;
            var profile = UnityEngine.Resources.Load<InflationProfileSO>("Level3InflationProfile");
            return profile != null
                ? Math.Max(1d, (double)profile.GetExchangeRate(0, MoneyType.Orc, false))
                : 50d;
        }
    }

    /// <summary>Converts orcs to the common currency without allowing NaN/infinite rates.</summary>
    public static long ToCommon(long amount, MoneyType currency, double rate, bool liability = false)
    {
        // Negative amounts become 0, and non-orc currencies pass through unchanged. Assets round
        // down and liabilities round up, so 125 orcs at rate 50 count as 2 in cash but 3 in debt.
        amount = Math.Max(0, amount);
        if (currency != MoneyType.Orc) return amount;
        if (double.IsNaN(rate) || double.IsInfinity(rate) || rate < 1) rate = 50;
        double converted = amount / rate;
        return liability ? (long)Math.Ceiling(converted) : (long)Math.Floor(converted);
    }

    public static PlayerWealthSnapshot Capture()
    {
        var investments = new List<InvestData>();
        foreach (InvestmentsStorage storage in UnityEngine.Object.FindObjectsByType<InvestmentsStorage>(
            UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None))
        {
            // Inactive storages are included, but objects not in a valid scene are skipped.
            if (storage != null && storage.gameObject.scene.IsValid())
                investments.AddRange(storage.DisplayCurrentInvestments());
        }

        PropertiesStorage properties = PropertiesStorage.GetOrCreate();
        return Calculate(
            MoneyHandler.instance != null ? MoneyHandler.instance.CoinsQuantity : 0,
            MoneyHandler.instance != null ? MoneyHandler.instance.OrcCoinsQuantity : 0,
            OrcPerCommonRate, investments,
            properties != null ? properties.GetOwnedProperties() : null,
            properties != null ? properties.GetSettings : (Func<string, FarmSettingsSO>)null,
            new DebtOverviewService().GetActiveDebts());
    }

    public static PlayerWealthSnapshot Calculate(long commonCash, long orcCash, double rate,
        IEnumerable<InvestData> investments, IEnumerable<PropertyDataSave> properties,
        Func<string, FarmSettingsSO> getSettings, IEnumerable<DebtSnapshot> debts)
    {
        var snapshot = new PlayerWealthSnapshot();
        snapshot.Cash = Math.Max(0, commonCash) + ToCommon(orcCash, MoneyType.Orc, rate);

        var seenCreditors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenInstances = new HashSet<InvestData>();
        if (investments != null)
        {
            foreach (InvestData item in investments)
            {
                if (item == null || (item.InvestState != InvestStates.Bought &&
                    item.InvestState != InvestStates.Mortgaged)) continue;
                // The creditor key is the NPC name, or else the quest name, compared
                // case-insensitively. When both are empty, the instance itself serves as the key.
                string creditor = item.npc != null ? item.npc.npcName : item.questName;
                // A stake is one asset even when compatibility duplicates
                // exist. Never fall back to ItemName, so distinct stakes in
                // the same company are not accidentally merged.
                if (!string.IsNullOrEmpty(creditor) ? !seenCreditors.Add(creditor) : !seenInstances.Add(item))
                    continue;
                snapshot.Investments += ToCommon(item.GetSellValue(), item.moneyInventory, rate);
            }
        }

        var seenProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (properties != null && getSettings != null)
        {
            foreach (PropertyDataSave save in properties)
            {
                // Only owned saves with a non-empty id count, and each id counts once, compared
                // case-insensitively.
                if (save == null || save.state == null || !save.state.isOwned ||
                    string.IsNullOrEmpty(save.propertyId) || !seenProperties.Add(save.propertyId)) continue;
                snapshot.Properties += GetPropertyValue(getSettings(save.propertyId), save.state);
            }
        }

        // Debt may legitimately come from different currencies. Same-currency
        // duplicates are collapsed by stable provider id; currencies sum.
        var seenBalances = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (debts != null)
        {
            foreach (DebtSnapshot debt in debts)
            {
                // Debts without an Id are always added. Entries that share a currency and Id keep
                // only their largest balance, so 600 and 400 count as 600, while the same Id in
                // two currencies counts twice.
                long balance = ToCommon(debt.RemainingBalance, debt.Currency, rate, true);
                if (string.IsNullOrEmpty(debt.Id)) snapshot.Debt += balance;
                else
                {
                    string key = ((int)debt.Currency) + ":" + debt.Id;
                    long old;
                    if (!seenBalances.TryGetValue(key, out old) || balance > old) seenBalances[key] = balance;
                }
            }
        }
        foreach (long balance in seenBalances.Values) snapshot.Debt += balance;
        return snapshot;
    }

    /// <summary>
    /// Starts from the acquisition cost and adds each completed task once, because Remove fails for
    /// a repeated task id; these ids compare case-sensitively. A task's cost is its coins plus each
    /// item's store price times its quantity, scaled by the task's premium multiplier. The
    /// multiplier falls back to 1.25 when it is negative or not finite, so 100 coins plus 4 items
    /// at 10 gives 140, which is valued at 175.
    /// </summary>
    public static long GetPropertyValue(FarmSettingsSO settings, FarmDataSave state)
    {
        if (settings == null || state == null || !state.isOwned) return 0;
        long value = Math.Max(0, settings.acquisitionCost);
        var completed = new HashSet<string>(state.completedTaskIds ?? new List<string>(), StringComparer.Ordinal);
        if (settings.allTasks != null)
        {
            foreach (FarmTaskSO task in settings.allTasks)
            {
                if (task == null || string.IsNullOrEmpty(task.taskId) || !completed.Remove(task.taskId)) continue;
                long cost = Math.Max(0, task.coinsCost);
                if (task.materials != null)
                    foreach (FarmTaskMaterial material in task.materials)
                        if (material != null && material.item != null && material.quantity > 0)
                            cost += (long)Math.Max(0, material.item.PrizeInStore) * material.quantity;
                double premiumMultiplier = task.valuationPremiumMultiplier >= 0
                    ? task.valuationPremiumMultiplier : 1.25;
                if (double.IsNaN(premiumMultiplier) || double.IsInfinity(premiumMultiplier)) premiumMultiplier = 1.25;
                value += cost > 0 ? (long)Math.Round(cost * premiumMultiplier)
                    // A task with no cost that still requires materials adds
                    // its item-only premium (25 when none is configured).
                    : task.HasMaterialRequirement()
                        ? Math.Max(0, task.itemOnlyValuationPremium >= 0 ? task.itemOnlyValuationPremium : 25) : 0;
            }
        }
        return value;
    }
}
