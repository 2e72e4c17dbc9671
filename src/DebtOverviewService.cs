/*
 * Collects debt snapshots from every IDebtProvider, drops settled ones, merges duplicates, and
 * sums balances and installments per currency. Providers are either a fixed list from the
 * constructor or, when none is given, found again in the loaded scenes on every GetActiveDebts
 * call. Every total method goes through GetActiveDebts, so totals reflect the providers' current
 * state and refill the shared result list. DebtChanged is a static notification raised through
 * NotifyDebtChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Aggrega i debiti attivi senza dipendere dal Banker nè dalla UI.
/// </summary>
public sealed class DebtOverviewService
{
    private readonly List<IDebtProvider> _providers = new List<IDebtProvider>();
    private readonly List<DebtSnapshot> _activeDebts = new List<DebtSnapshot>();
    /// <summary>
    /// Maps "currency:id" to the list position of the first snapshot with that key; IDs that differ
    /// only in case merge.
    /// </summary>
    private readonly Dictionary<string, int> _debtIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private readonly bool _discoverProviders;

    public static event Action DebtChanged;

    /// <summary>Riferimenti espliciti per test headless o scaffold controllati.</summary>
    public DebtOverviewService(IEnumerable<IDebtProvider> providers)
    {
        // A null sequence switches to discovery; a supplied list, even an empty one, is never
        // replaced, and null entries in it are skipped when read.
        _discoverProviders = providers == null;
        if (providers != null)
        {
            _providers.AddRange(providers);
        }
    }

    public DebtOverviewService()
    {
        _discoverProviders = true;
    }

    /// <summary>Riceve debiti da ogni IDebtProvider: banche, usurai, investimenti e proprietà.</summary>
    public IReadOnlyList<DebtSnapshot> GetActiveDebts()
    {
        // The returned list is the service's own buffer, cleared and refilled by the next call, so
        // a caller that keeps it sees later results.
        if (_discoverProviders)
        {
            DiscoverProviders();
        }

        _activeDebts.Clear();
        for (int i = 0; i < _providers.Count; i++)
        {
            IDebtProvider provider = _providers[i];
            if (provider != null)
            {
                provider.GetActiveDebts(_activeDebts);
            }
        }

        _debtIndexes.Clear();
        for (int i = 0; i < _activeDebts.Count; i++)
        {
            DebtSnapshot debt = _activeDebts[i];
            debt.RemainingBalance = Mathf.Max(0, debt.RemainingBalance);
            debt.NextInstallment = Mathf.Max(0, debt.NextInstallment);
            // A snapshot owing nothing now and nothing next is not active; removing at i and
            // stepping i back keeps the loop on the entry that moved into that slot.
            if (debt.RemainingBalance == 0 && debt.NextInstallment == 0)
            {
                _activeDebts.RemoveAt(i);
                i--;
                continue;
            }

            string key = string.IsNullOrWhiteSpace(debt.Id)
                ? null
                : FormattableString.Invariant($"{(int)debt.Currency}:{debt.Id}");
            // Stored indexes always point before i, so removing entry i never shifts them.
            // Example: balances 300 and 280 with installments 30 and 40 merge into 300 and 40.
            if (key != null && _debtIndexes.TryGetValue(key, out int existing))
            {
                // Lo stesso debito può arrivare da Debiti banca e da un mirror task.
                DebtSnapshot first = _activeDebts[existing];
                first.RemainingBalance = Mathf.Max(first.RemainingBalance, debt.RemainingBalance);
                first.NextInstallment = Mathf.Max(first.NextInstallment, debt.NextInstallment);
                _activeDebts[existing] = first;
                _activeDebts.RemoveAt(i);
                i--;
                continue;
            }

            // Writes the clamped copy back so the list holds the floored values.
            _activeDebts[i] = debt;
            if (key != null)
            {
                _debtIndexes[key] = i;
            }
        }
        return _activeDebts;
    }

    /// <summary>Totale normalizzato dei debiti attivi.</summary>
    public int GetTotalDebt()
    {
        GetDebtTotals(MoneyType.Common, out int totalDebt, out _);
        return totalDebt;
    }

    public int GetTotalDebt(MoneyType currency)
    {
        GetDebtTotals(currency, out int totalDebt, out _);
        return totalDebt;
    }

    public int GetDailyDebt()
    {
        GetDebtTotals(MoneyType.Common, out _, out int dailyDebt);
        return dailyDebt;
    }

    public int GetDailyDebt(MoneyType currency)
    {
        GetDebtTotals(currency, out _, out int dailyDebt);
        return dailyDebt;
    }

    public void GetDebtTotals(out int totalDebt, out int dailyDebt)
    {
        GetDebtTotals(MoneyType.Common, out totalDebt, out dailyDebt);
    }

    public void GetDebtTotals(MoneyType currency, out int totalDebt, out int dailyDebt)
    {
        IReadOnlyList<DebtSnapshot> debts = GetActiveDebts();
        // Sums in long and caps at int.MaxValue, so many large balances saturate instead of
        // wrapping to negative.
        long total = 0;
        long daily = 0;
        for (int i = 0; i < debts.Count; i++)
        {
            if (debts[i].Currency != currency)
            {
                continue;
            }

            total += debts[i].RemainingBalance;
            daily += debts[i].NextInstallment;
        }

        totalDebt = (int)Math.Min(int.MaxValue, total);
        dailyDebt = (int)Math.Min(int.MaxValue, daily);
    }

    public static void NotifyDebtChanged()
    {
        DebtChanged?.Invoke();
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // SubsystemRegistration runs before the first scene loads, so handlers from a previous
        // play session do not survive when domain reload is skipped.
        DebtChanged = null;
    }

    private void DiscoverProviders()
    {
        // I MonoBehaviour gestori sono presenti in scene diverse; includiamo
        // solo runtime reali e ignoriamo gli oggetti nascosti nella gerarchia.
        _providers.Clear();
        // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check drops
        // prefab assets, which have no valid scene.
        MonoBehaviour[] behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
        for (int i = 0; i < behaviours.Length; i++)
        {
            MonoBehaviour behaviour = behaviours[i];
            if (behaviour is IDebtProvider provider &&
                behaviour.gameObject.scene.IsValid() &&
                (behaviour.hideFlags & HideFlags.HideInHierarchy) == 0)
            {
                _providers.Add(provider);
            }
        }
    }
}
