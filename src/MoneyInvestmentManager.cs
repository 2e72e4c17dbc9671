/*
 * Coordinates a player's investments on one GameObject: it reads and writes records through the
 * sibling InvestmentsStorage, runs each night's list through MoneyPerformanceHandler, and caches
 * the net earnings, gross returns and debt that the handler produces. Awake must run before
 * Initialize, and Initialize must run before the calculation methods or NetPerformance are used.
 * Initialize builds the handler and calculators from the settings and seeds the handler with every
 * stored investment. Mortgaged investments get installment terms from LegacyMortgageTerms, either
 * stored or computed as migration terms, and these terms feed both the debt list reported as an
 * IDebtProvider and the nightly recalculation.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class MoneyInvestmentManager : MonoBehaviour, IDebtProvider
{   
    protected MoneyPerformanceHandler _moneyPerformanceHandler;
    protected MoneyLoanRateCalculator _moneyLoanRateCalculator;
    protected MoneyInvestmentSellCalculator _moneyInvestmentSellCalculator;
    protected InvestmentsStorage _investmentsStorage;
    protected int _loanInstallments;
    /// <summary>
    /// Holds the net result of the last nightly calculation, which is actual gross return minus
    /// daily debt, not a gross figure.
    /// </summary>
    protected int _dialyEarned;
    protected int _loanRate;
    protected int _expectedGrossReturn;
    protected int _actualGrossReturn;
    protected int _dailyDebt;

    public int TotalDailyEarned => GetDailyEarned();
    public int DailyEarned => _dialyEarned;
    public int LoanRate => GetLoanRate();

    public int NetPerformance => GetNetPerformance();

    public int DailyDebt => GetDailyDebt();

    /// <summary>
    /// Appends to the list without clearing it, and returns silently when the list or storage is
    /// missing. Remaining balance is the installment times the days still in debt, computed as a
    /// long and capped at int.MaxValue; an installment of 120 with 5 days gives 600, and negative
    /// days count as 0.
    /// </summary>
    public void GetActiveDebts(List<DebtSnapshot> debts)
    {
        if (debts == null || _investmentsStorage == null) return;

        List<InvestData> investments = _investmentsStorage.DisplayCurrentInvestments();
        for (int i = 0; i < investments.Count; i++)
        {
            InvestData data = investments[i];
            if (data == null || data.InvestState != InvestStates.Mortgaged) continue;

            LegacyMortgageTerms.Terms terms = GetLegacyTerms(data);
            int nextInstallment = terms.installment;
            int remaining = (int)Math.Min(int.MaxValue,
                (long)nextInstallment * Mathf.Max(0, data.DaysInDebt));
            // The debt Id comes from the NPC's name, or from the item name when there is no NPC or
            // its name is blank; PlayerWealthService keeps one balance per Id and currency.
            string creditor = data.npc != null && !string.IsNullOrWhiteSpace(data.npc.npcName)
                ? data.npc.npcName : data.ItemName;
            debts.Add(new DebtSnapshot
            {
                Id = "investment-mortgage:" + creditor,
                DisplayName = "Hipoteca: " + data.ItemName,
                SourceType = DebtSourceType.InvestmentMortgage,
                Currency = data.moneyInventory,
                RemainingBalance = remaining,
                NextInstallment = nextInstallment,
                CollectionTime = TimeOfDay.Night
            });
        }
    }

    public int ExpectedGrossReturn => _expectedGrossReturn;
    public int ActualGrossReturn => _actualGrossReturn;
    public IReadOnlyList<InvestmentPerformanceResult> LastPerformanceResults => _moneyPerformanceHandler?.Results;

    public void CompleteStoryNight()
    {
        _investmentsStorage?.CompleteStoryNight();
    }

    /// <summary>
    /// There is no null check here, so reading this property fails if Awake found no
    /// InvestmentsStorage.
    /// </summary>
    public InvestStorageSerializable DataStored
    {
        get
        {
            return _investmentsStorage.InvestStorage;
        }
    }

    protected virtual void Awake()
    {
        // Only this GameObject is searched, and Initialize and the delegating members rely on this
        // reference.
        _investmentsStorage = GetComponent<InvestmentsStorage>();
    }

    public virtual void Initialize(InvestSettingsSO settings)
    {
        // Each call rebuilds the handler, the calculators and the legacy rate bounds, which
        // discards earlier cached results.
        _moneyPerformanceHandler = new MoneyPerformanceHandler(settings.loanInstallments);
        _moneyLoanRateCalculator = new MoneyLoanRateCalculator(settings);
        _moneyInvestmentSellCalculator = new MoneyInvestmentSellCalculator();
        _loanInstallments = settings.loanInstallments;
        _legacyMinRate = settings.minLoanRate;
        _legacyMaxRate = settings.maxLoanRate;
        
        _dialyEarned = 0;
        _loanRate = 15;
        _expectedGrossReturn = 0;
        _actualGrossReturn = 0;
        _dailyDebt = 0;
        
        List<InvestData> investData = new List<InvestData>();

        //Get all invesments on Dictionary
        foreach (var data in _investmentsStorage.InvestDataMap)
        {
            investData.Add(data.Value);
        }

        // The handler starts with every stored investment, in dictionary order, and the next
        // DailyEarnedCalculationForItems call replaces this list.
        _moneyPerformanceHandler.SetInvestmentData(investData);
    }

    public virtual void SetInvestmentState(NPCInvestSO npc, InvestStates state)
    {
        // Storage is updated first so that the lookup below finds the mortgaged record before its
        // terms are issued. Other states only update storage and signal DebtOverviewService.
        _investmentsStorage.SetInvestmentState(npc, state, _loanInstallments);
        // Issue the mortgage terms once the investment becomes mortgaged.
        if (state == InvestStates.Mortgaged && TryGetInvestmentData(npc, out InvestData mortgaged))
            LegacyMortgageTerms.Issue(mortgaged, _loanInstallments);
    DebtOverviewService.NotifyDebtChanged();
    }

    public virtual void SetTotalInvestment(int totalInvest)
    {
        _investmentsStorage.SetTotalInvestment(totalInvest);
    }

    public virtual MarketClimate AdvanceMarketClimate(List<InvestData> currentInvestments)
    {
        // Reads the stored climate state, advances it one night and writes it back, so each call
        // moves the market one step and returns the new climate.
        var climateState = _investmentsStorage.ClimateState;
        climateState = MarketClimateCalculator.AdvanceNight(climateState);
        _investmentsStorage.SetClimateState(climateState);
        return climateState.Climate;
    }

    public virtual MarketClimate CurrentMarketClimate => _investmentsStorage != null
        ? _investmentsStorage.ClimateState.Climate
        : MarketClimate.Neutral;

    /// <summary>
    /// A null list is treated as empty. The debt rate is handed to the handler before it runs, and
    /// then its figures are copied here. For example, an actual gross return of 300 against a debt
    /// of 120 caches 180 as daily earnings.
    /// </summary>
    public virtual void DailyEarnedCalculationForItems(List<InvestData> items, int progress, MarketClimate climate = MarketClimate.Neutral)
    {
        if (items == null) items = new List<InvestData>();
        foreach (InvestData item in items)
        {
            if (item == null || item.InvestState != InvestStates.Mortgaged) continue;
            LegacyMortgageTerms.Terms ignored = GetLegacyTerms(item);
        }

        // One fixed rate is used for the whole game.
        _loanRate = 15;

        _moneyPerformanceHandler.SetDebtParameters(_loanRate);
        _dialyEarned = _moneyPerformanceHandler.CalculateNetPerformance(items, climate);
        _expectedGrossReturn = _moneyPerformanceHandler.ExpectedGrossReturn;
        _actualGrossReturn = _moneyPerformanceHandler.GrossReturn;
        _dailyDebt = _moneyPerformanceHandler.DailyDebt;
    DebtOverviewService.NotifyDebtChanged();
    }

    // Mortgages saved without stored terms get migration terms computed from
    // quest progress and the configured rate range.
    int _legacyMinRate = 1;
    int _legacyMaxRate = 50;
    /// <summary>
    /// Stored terms take priority. Otherwise the migration rate comes from the InvestController's
    /// legacy progress within the configured bounds, using the maximum rate when this GameObject
    /// has no controller. The term length is the investment's initial days in debt, or the
    /// configured installment count when that value is zero or less.
    /// </summary>
    private LegacyMortgageTerms.Terms GetLegacyTerms(InvestData investment)
    {
        LegacyMortgageTerms.Terms stored = LegacyMortgageTerms.Find(investment);
        if (stored != null) return stored;
        // While quest progress has not been restored yet, or without a save id,
        // the terms are computed but not stored.
        InvestController controller = GetComponent<InvestController>();
        int migrationRate = LegacyMortgageTerms.MigrationRate(
            controller != null ? controller.LegacyProgressForMigration : _legacyMaxRate,
            LegacyMortgageTerms.OriginalEligibleQuestCount(), _legacyMinRate,
            _legacyMaxRate);
        int migrationDays = investment.InitialDaysInDebt > 0 ? investment.InitialDaysInDebt : _loanInstallments;
        // These terms are built locally instead of through EnsureMigrated, and they are marked as
        // migrated.
        if ((controller != null && !controller.LegacyProgressRestored) ||
            string.IsNullOrEmpty(GameDataSaveLoaderController.SaveId))
        {
            return new LegacyMortgageTerms.Terms
            {
                interestPercent = migrationRate,
                installment = LegacyMortgageTerms.CalculateInstallment(investment.mortgageExpense, migrationRate, migrationDays),
                migrated = true
            };
        }
        return LegacyMortgageTerms.EnsureMigrated(investment, migrationRate, migrationDays);
    }

    public virtual List<InvestData> DisplayCurrentInvestments()
    {
        return _investmentsStorage.DisplayCurrentInvestments();
    }

    /// <summary>
    /// Returns false with a null result when no storage was found; otherwise the storage decides.
    /// </summary>
    public virtual bool TryGetInvestmentData(NPCInvestSO npc, out InvestData investment)
    {
        investment = null;

        if (_investmentsStorage == null) return false; //Validation

        return _investmentsStorage.TryGetInvestmentData(npc, out investment);
    }

    public virtual int InvestmentSoldCalculator(InvestData data)
    {
        return _moneyInvestmentSellCalculator.CalculateInvestmentSellValue(data);
    }

    public virtual InvestData GetStarterInvestment(bool activeOnly = false)
    {
        return _investmentsStorage.GetStarterInvestment(activeOnly);
    }

    protected virtual int GetDailyEarned()
    {
        return _dialyEarned;
    }

    protected virtual int GetLoanRate()
    {
        return _loanRate;
    }

    protected int GetNetPerformance()
    {
        return _moneyPerformanceHandler.NetPerformance;
    }

    protected int GetDailyDebt()
    {
        return _dailyDebt;
    }
}
