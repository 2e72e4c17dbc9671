/*
 * Holds one investment's designer-tuned settings together with its per-run state: purchase cost,
 * the running contribution total, lifetime earnings, market regime, scam counters, story-phase
 * progress and a day-by-day performance history. Nightly payouts, projections, sell value and risk
 * are not computed here. Each call builds a spec and a state snapshot from this object and passes
 * them to InvestmentEconomyCalculator. Only ResolveNightlyReturn copies the calculator's market
 * state, seed and impairment back. Most market-facing methods call InitializeMarketRuntime first,
 * so the seed, resilience and regime get their defaults lazily, and the restore methods rebuild
 * state from saved data after validating it.
 */
using MoreMountains.InventoryEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Holds one night's outcome, copied field by field from the economy calculator's result. A
/// collapsed portfolio scam fills it with zeros and Bear instead.
/// </summary>
[Serializable]
public class InvestmentNightlyResult
{
    public int expectedGrossReturn;
    public int actualGrossReturn;
    public int contributionReturn;
    public float varianceMultiplier;
    public InvestmentMarketState marketState;
}
[Serializable]
public class InvestData
{
    /// <summary>
    /// Marks the offer as a scam. It feeds IsScamRevealed, GetOfferReturnEstimate and, together
    /// with the portfolio flag, the timed collapse.
    /// </summary>
    public bool fakeInvestment = false;
    [Tooltip("When true, fake investments keep the existing scam telemetry path but remain in the portfolio as owned assets.")]
    public bool keepFakeInvestmentInPortfolio = false;
    /// <summary>
    /// Only used when fakeInvestment and keepFakeInvestmentInPortfolio are both true. With 3,
    /// nights one to three resolve normally, the third sets the collapse flag, and every later
    /// night returns zero.
    /// </summary>
    [Tooltip("Fake portfolio investments permanently collapse to zero after this many nightly payout attempts. 0 disables timed collapse.")]
    public int scamCollapseAfterPayouts = 0;
    [TextArea(3, 8)]
    [Tooltip("Specific explanation and warning signs, revealed only after this scam collapses. The original pitch stays available.")]
    public string scamCollapseExplanation;
    /// <summary>
    /// Offer price. It is the fallback acquisition cost, the buyback base when no sale was
    /// recorded, and the divisor in SetGrossPercentage.
    /// </summary>
    public int investMoney;
    public int mortgageExpense;
    public int sellValue;
    public int dailyEarned;
    public int expectedDailyEarned;
    /// <summary>
    /// Caps the running contribution total held in _dailyContribute, not a single day's amount.
    /// </summary>
    public int maxDailyContribute;
    [Tooltip("Daily yield this investment should reach when maxDailyContribute is fully funded. 0 keeps the legacy contribution ROI calculation.")]
    public int targetTerminalDailyEarned;
    [Header("Story Yield Upgrade")]
    [Tooltip("Successful quest that unlocks the improved yield. Empty keeps normal economics. Derived from story progress, never saved as an investment upgrade.")]
    public string yieldUpgradeQuestName;
    public int upgradedBaselineDailyEarned = 0;
    public int upgradedTerminalDailyEarned = 0;
    [Tooltip("Contribution funding curve. 0 uses the standard 0.85 curve; values above 1 delay income until more capital is committed.")]
    [Range(0f, 3f)]
    public float contributionGrowthExponent = 0f;
    [Tooltip("Editor/balance metadata only. Used to group investments by game level in economy tools.")]
    public int balanceLevel;
    public bool starterInvestment;
    public int quantityItemToTake;
    public int quantityItemToGive;
    public MoneyType moneyInventory;
    public InventoryItem itemToTake;
    public InventoryItem itemToGive;
    public NPCInvestSO npc;
    public QuestState stateBeforeBuy;
    public string questName;
    [Tooltip("0 keeps this investment close to its configured variance and drift chances. Higher values widen nightly return variance and make Bear/Base/Bull changes more frequent.")]
    [Range(0f, 100f)]
    public int volatilityPercent = 0;
    [Tooltip("How much of contribution-funded yield is exposed to market state and nightly variance. 0 is stable, 100 is fully speculative.")]
    [Range(0f, 100f)]
    public int contributionMarketExposurePercent = 60;
    public InvestmentMarketState defaultMarketState = InvestmentMarketState.Base;
    public int bearMultiplierPercent = 70;
    public int baseMultiplierPercent = 100;
    public int bullMultiplierPercent = 125;
    public int varianceMinPercent = 96;
    public int varianceMaxPercent = 104;
    [Tooltip("How quickly this investment changes Bear/Base/Bull regimes. Separate from nightly payout volatility so market states can last multiple days.")]
    [Range(0f, 100f)]
    public int marketRegimeVolatilityPercent = 20;
    [Tooltip("Percent of contributed principal recovered when selling before market multipliers.")]
    [Range(0f, 150f)]
    public int contributionSellRecoveryPercent = 85;
    [Tooltip("Percent of current contribution-funded yield added as sell premium before market multipliers.")]
    [Range(0f, 300f)]
    public int sellYieldPremiumPercent = 100;
    [Tooltip("Sell value multiplier when this investment is in Bear.")]
    public int bearSellMultiplierPercent = 75;
    [Tooltip("Sell value multiplier when this investment is in Base.")]
    public int baseSellMultiplierPercent = 100;
    [Tooltip("Sell value multiplier when this investment is in Bull.")]
    public int bullSellMultiplierPercent = 125;
    [Header("Capital Impairment")]
    [Tooltip("How deep this investment's capital marks down while it sits in Bear. 0 disables impairment and keeps the legacy bearSellMultiplierPercent markdown.")]
    [Range(0f, 90f)]
    public int bearTargetImpairmentPercent = 0;
    [Tooltip("How fast capital tracks sentiment, as a percent of the remaining gap per night. Keep this below the regime's drift rate so capital stays impaired after the market state has already recovered.")]
    [Range(1f, 100f)]
    public int impairmentReversionPercent = 12;
    [Tooltip("Market resilience divisor: every this many points of resilience removes one point from the bear impairment target.")]
    [Min(1f)]
    public int impairmentResilienceDivisor = 4;
    [Tooltip("Percent added to the last sale price when buying this investment back from its NPC. Negative values make the buyback cheaper.")]
    [Range(-100f, 300f)]
    public int buybackPremiumPercent = 0;
    public int baseToBearChancePercent = 6;
    public int baseToBullChancePercent = 5;
    public int bearToBaseChancePercent = 28;
    public int bullToBaseChancePercent = 20;
    /// <summary>
    /// Clamped into 0..max(0, maxMarketResilience) the first time InitializeMarketRuntime runs, and
    /// never again after that.
    /// </summary>
    public int initialMarketResilience = 0;
    public int maxMarketResilience = 100;
    [Tooltip("Cumulative contribution needed to permanently gain market resilience. 0 disables contribution-driven resilience.")]
    public int contributionResilienceStep = 0;
    [Tooltip("Market resilience gained each time another contribution step is fully funded.")]
    public int contributionResilienceBonus = 5;
    [Tooltip("Exempts this investment from global market climate events (Rally/Correction). Use for scams and story-scripted assets.")]
    public bool ignoreMarketClimate = false;
    [Range(0f, 200f)]
    public int inflationPassThroughPercent = 100;
    [Header("Currency Devaluation")]
    public bool applyCurrencyDevaluation = false;
    [Header("Mortgage")]
    public bool disableMortgage = false;
    [Header("Performance Reveal")]
    public bool revealRealPerformanceAfterPayout = true;
    [Tooltip("Editor/balance metadata only. Notes the intended real payout profile when the investment reveals its actual performance.")]
    [TextArea(2, 4)]
    public string realPerformanceIntent;
    public InvestmentStoryPhase[] storyPhases = Array.Empty<InvestmentStoryPhase>();
    /// <summary>
    /// One entry per phase id, counting the nights completed while that phase reported itself
    /// triggered.
    /// </summary>
    readonly List<InvestmentStoryProgress> _storyProgress = new List<InvestmentStoryProgress>();
    /// <summary>
    /// Read live from the quest log on every access, so the upgrade follows story progress without
    /// being stored here.
    /// </summary>
    public bool HasStoryYieldUpgrade => !string.IsNullOrEmpty(yieldUpgradeQuestName)
        && QuestLog.GetQuestState(yieldUpgradeQuestName) == QuestState.Success;
    public IReadOnlyList<InvestmentStoryProgress> StoryProgress => _storyProgress;
    /// <summary>
    /// Scans from the end of the array, so a later eligible phase wins. A phase qualifies once it
    /// is triggered and its completed nights reach afterNights, with negatives treated as 0.
    /// Example: A(after 0) and B(after 3) are both triggered and B has 2 nights, so A is returned;
    /// after the next night B is returned.
    /// </summary>
    public InvestmentStoryPhase ActiveStoryPhase
    {
        get
        {
            if (storyPhases == null) return null;
            for (int i = storyPhases.Length - 1; i >= 0; i--)
            {
                var phase = storyPhases[i];
                if (phase == null || string.IsNullOrEmpty(phase.id) || !phase.IsTriggered()) continue;
                var progress = _storyProgress.Find(p => p.phaseId == phase.id);
                int completedNights = progress?.completedNights ?? 0;
                if (completedNights >= Mathf.Max(0, phase.afterNights)) return phase;
            }
            return null;
        }
    }
    /// <summary>
    /// Progress entries are created lazily the first night a phase is triggered, and a phase
    /// accrues nights only while IsTriggered is true. The int.MaxValue check stops the counter from
    /// wrapping.
    /// </summary>
    public void CompleteStoryNight()
    {
        if (storyPhases == null) return;
        foreach (var phase in storyPhases)
        {
            if (phase == null || string.IsNullOrEmpty(phase.id) || !phase.IsTriggered())
                continue;
            var progress = _storyProgress.Find(p => p.phaseId == phase.id);
            if (progress == null)
            {
                progress = new InvestmentStoryProgress { phaseId = phase.id };
                _storyProgress.Add(progress);
            }
            if (progress.completedNights < int.MaxValue) progress.completedNights++;
        }
    }
    /// <summary>
    /// Replaces all progress. Null entries, entries with empty ids and entries with negative counts
    /// are dropped, and only the first entry per id is kept. Entries are copied into new objects
    /// rather than stored by reference.
    /// </summary>
    public void RestoreStoryProgress(IEnumerable<InvestmentStoryProgress> saved)
    {
        _storyProgress.Clear();
        if (saved == null) return;
        foreach (var entry in saved)
        {
            if (entry == null || string.IsNullOrEmpty(entry.phaseId) || entry.completedNights < 0)
                continue;
            if (_storyProgress.Exists(p => p.phaseId == entry.phaseId)) continue;
            _storyProgress.Add(new InvestmentStoryProgress { phaseId = entry.phaseId, completedNights = entry.completedNights });
        }
    }
    readonly List<InvestmentPerformanceSample> _performanceHistory = new List<InvestmentPerformanceSample>();
    public IReadOnlyList<InvestmentPerformanceSample> PerformanceHistory => _performanceHistory;
    /// <summary>
    /// Income-only return: 250 earned on 1000 invested capital gives 25. Zero or negative capital
    /// yields 0 instead of dividing.
    /// </summary>
    public float AccumulatedIncomeReturnPercent
        => InvestedCapital <= 0 ? 0f : (float)((double)_lifetimeEarned / InvestedCapital * 100d);
    /// <summary>
    /// Adds today's resale value to earnings. With 1000 capital, 250 earned and a sell value of
    /// 900, the result is (250 + 900 - 1000) / 1000 = 15%.
    /// </summary>
    public float TotalReturnPercent => InvestedCapital <= 0 ? 0f
        : (float)(((double)_lifetimeEarned + GetSellValue() - InvestedCapital) / InvestedCapital * 100d);
    /// <summary>
    /// Numbers the day as previous + 1, or 1 when the history is empty, because RecordAcquisition
    /// writes day 0. A supplied payout is floored at 0. Without one, the payout is derived from the
    /// lifetime-earned difference against the previous sample.
    /// </summary>
    public void RecordDailyPerformance(int? actualPayout = null)
    {
        var sample = new InvestmentPerformanceSample(
            _performanceHistory.Count == 0 ? 1 : _performanceHistory[_performanceHistory.Count - 1].day + 1,
            InvestedCapital, _lifetimeEarned)
        { resaleValue = GetSellValue(), hasResaleValue = true,
          hasScamState = true, scamCollapsed = IsScamRevealed,
          dailyPayout = Mathf.Max(0, actualPayout.GetValueOrDefault()), hasDailyPayout = actualPayout.HasValue };
        if (!sample.hasDailyPayout && _performanceHistory.Count > 0)
            RestoreDailyPayout(sample, _performanceHistory[_performanceHistory.Count - 1]);
        _performanceHistory.Add(sample);
    }
    /// <summary>
    /// Keeps only samples whose days strictly increase and whose money fields are non-negative,
    /// then rebuilds missing payouts the same way RecordDailyPerformance does.
    /// </summary>
    public void RestorePerformanceHistory(List<InvestmentPerformanceSample> history)
    {
        _performanceHistory.Clear();
        if (history == null) return;
        int lastDay = -1;
        foreach (var saved in history)
        {
            if (saved == null || saved.day <= lastDay || saved.investedCapital < 0
                || saved.lifetimeEarned < 0) continue;
            if (saved.hasResaleValue && saved.resaleValue < 0) continue;
            if (saved.hasDailyPayout && saved.dailyPayout < 0) continue;
            var sample = new InvestmentPerformanceSample(saved.day, saved.investedCapital, saved.lifetimeEarned)
            {
                resaleValue = saved.resaleValue,
                hasResaleValue = saved.hasResaleValue,
                dailyPayout = saved.dailyPayout,
                hasDailyPayout = saved.hasDailyPayout,
                hasScamState = saved.hasScamState,
                scamCollapsed = saved.scamCollapsed
            };
            if (!sample.hasDailyPayout && _performanceHistory.Count > 0)
                RestoreDailyPayout(sample, _performanceHistory[_performanceHistory.Count - 1]);
            _performanceHistory.Add(sample);
            lastDay = saved.day;
        }
    }
    /// <summary>
    /// Derives a payout only across consecutive days with non-decreasing earnings. It skips a
    /// sample at int.MaxValue, because AddLifetimeEarned saturates there and the difference may not
    /// be the real payout.
    /// </summary>
    private static void RestoreDailyPayout(
        InvestmentPerformanceSample sample, InvestmentPerformanceSample previous)
    {
        if (sample.day != previous.day + 1 || sample.lifetimeEarned < previous.lifetimeEarned
            || sample.lifetimeEarned == int.MaxValue) return;
        sample.dailyPayout = sample.lifetimeEarned - previous.lifetimeEarned;
        sample.hasDailyPayout = true;
    }
    /// <summary>
    /// Presentation data pushed in by the SetItem* setters. None of it is serialized with the
    /// public fields.
    /// </summary>
    private Sprite _itemSprite;
    private string _itemName;
    private string _itemShortDescription;
    private string _itemLongDescription;
    public Sprite ItemSprite => _itemSprite;
    public InvestStates InvestState => _investState;
    public string ItemName => _itemName;
    public string ItemShortDescription => _itemShortDescription;
    public string ItemLongDescription => _itemLongDescription;
    private float _grossPercentage;
    public float GrossPercentage => _grossPercentage;
    private InvestStates _investState;
    private int _investmentOrder=0;
    public int DailyContribute => _dailyContribute;
    public int InvestmentOrder => _investmentOrder;
    public int InitialDaysInDebt => _initialDaysInDebt;
    public int DaysInDebt => _daysInDebt;
    public int SingleDayContribute => _singleDayContribute;
    public bool IsStarterInvestment => starterInvestment;
    private int _initialDaysInDebt;
    private int _daysInDebt;
    /// <summary>
    /// Running total of all contributions, clamped to 0..maxDailyContribute. It counts toward
    /// InvestedCapital and GetMortgagedExpense.
    /// </summary>
    private int _dailyContribute;
    private int _singleDayContribute;
    private InvestmentMarketState _marketState;
    private int _marketResilience;
    /// <summary>
    /// 0 means not yet seeded. InitializeMarketRuntime relies on this and never leaves a generated
    /// seed at 0.
    /// </summary>
    private int _randomSeed;
    private int _scamPayoutCount;
    private int _lifetimeEarned;
    /// <summary>
    /// Base price for GetBuybackPrice. 0 falls back to investMoney.
    /// </summary>
    private int _lastSellPrice;
    private bool _hasBeenAcquired;
    private bool _scamCollapsed;
    private float _capitalImpairmentPercent;
    /// <summary>
    /// These flags let InitializeMarketRuntime apply the defaults once without overwriting values
    /// already given through the setters or a restore.
    /// </summary>
    private bool _marketStateInitialized;
    private bool _marketResilienceInitialized;
    public InvestmentMarketState MarketState => _marketState;
    public int MarketResilience => _marketResilience;
    public int RandomSeed => _randomSeed;
    public int ScamPayoutCount => _scamPayoutCount;
    public int LifetimeEarned => _lifetimeEarned;
    public int LastSellPrice => _lastSellPrice;
    public bool HasBeenAcquired => _hasBeenAcquired;
    /// <summary>
    /// True only before any purchase and while the state is None, so a starter bought, sold and
    /// then offered again costs the buyback price.
    /// </summary>
    public bool IsFreeStarterAcquisition => starterInvestment && !_hasBeenAcquired
        && _investState == InvestStates.None;
    /// <summary>
    /// _acquisitionCost stays at -1 until a purchase or restore records it. Until then the cost is
    /// 0 for starters and investMoney (floored at 0) for everything else.
    /// </summary>
    public int AcquisitionCost
    {
        get
        {
            if (_acquisitionCost < 0)
                return starterInvestment ? 0 : Mathf.Max(0, investMoney);
            return _acquisitionCost;
        }
    }
    private int _acquisitionCost = -1;
    /// <summary>
    /// Added as long so a large cost plus contributions cannot overflow int before the division in
    /// the return percentages.
    /// </summary>
    public long InvestedCapital => (long)AcquisitionCost + DailyContribute;
    public bool ScamCollapsed => _scamCollapsed;
    /// <summary>
    /// For a timed portfolio scam this turns true as soon as the payout count reaches the
    /// threshold, even if the collapse flag has not been set yet, for example right after the count
    /// is restored.
    /// </summary>
    public bool IsScamRevealed => fakeInvestment && (_scamCollapsed
        || (IsPortfolioScamWithTimedCollapse() && _scamPayoutCount >= scamCollapseAfterPayouts));
    /// <summary>
    /// Priority order: the active story phase's text, then the collapse explanation followed by the
    /// original long description (only once revealed and only if an explanation exists), and
    /// otherwise the long description alone.
    /// </summary>
    public string PortfolioDescription
    {
        get
        {
            var phase = ActiveStoryPhase;
            if (!string.IsNullOrWhiteSpace(phase?.description)) return phase.description;
            if (!IsScamRevealed || string.IsNullOrWhiteSpace(scamCollapseExplanation))
                return _itemLongDescription;
            return scamCollapseExplanation + "\n\nOFERTA ORIGINAL\n" + _itemLongDescription;
        }
    }
    /// <summary>
    /// Capital not yet returned through payouts or the current resale value, floored at 0.
    /// </summary>
    public long UnrecoveredCapital => Math.Max(0L, InvestedCapital - _lifetimeEarned - GetSellValue());
    /// <summary>
    /// Returns the first day on which two consecutive samples that both carry scam state go from
    /// not collapsed to collapsed. A gap in day numbers skips the pair, and -1 means no such
    /// transition was recorded.
    /// </summary>
    public int RecordedScamCollapseDay
    {
        get
        {
            for (int i = 1; i < _performanceHistory.Count; i++)
            {
                var previous = _performanceHistory[i - 1];
                var current = _performanceHistory[i];
                if (previous.hasScamState && current.hasScamState
                    && !previous.scamCollapsed && current.scamCollapsed
                    && current.day == previous.day + 1)
                    return current.day;
            }
            return -1;
        }
    }
    public float CapitalImpairmentPercent => _capitalImpairmentPercent;
    public bool UsesCapitalImpairment => bearTargetImpairmentPercent > 0;
    public int VolatilityPercent => Mathf.Clamp(volatilityPercent, 0, 100);
    public int MarketRegimeVolatilityPercent => Mathf.Clamp(marketRegimeVolatilityPercent, 0, 100);
    public int ContributionMarketExposurePercent => Mathf.Clamp(contributionMarketExposurePercent, 0, 100);
    public int BaselineDailyEarned => ResolveBaselineDailyEarned();
    public int TargetTerminalDailyEarned => ResolveTargetTerminalDailyEarned();

    public void SetItemSprite(Sprite itemSprite)
    {
        _itemSprite = itemSprite;
    }

    public void SetItemName(string itemName)
    {
        _itemName = itemName;
    }

    public void SetItemShortDescription(string itemShortDescription)
    {
        _itemShortDescription = itemShortDescription;
    }

    public void SetItemLongDescription(string itemLongDescription)
    {
        _itemLongDescription = itemLongDescription;
    }
    /// <summary>
    /// Any state other than None marks the investment as acquired for good. Setting None later does
    /// not clear that.
    /// </summary>
    public void SetInvesState(InvestStates investState)
    {
        _investState = investState;
        if (investState != InvestStates.None) _hasBeenAcquired = true;
    }
    /// <summary>
    /// Initializes the market first so the day-0 sample's resale value uses a real regime. It then
    /// clears the old history and writes day 0. Lifetime earnings are not reset here.
    /// </summary>
    public void RecordAcquisition(int paidAmount)
    {
        InitializeMarketRuntime();
        _acquisitionCost = Mathf.Max(0, paidAmount);
        _hasBeenAcquired = true;
        _performanceHistory.Clear();
        _performanceHistory.Add(new InvestmentPerformanceSample(
            0, InvestedCapital, _lifetimeEarned)
        { resaleValue = GetSellValue(), hasResaleValue = true,
          hasScamState = true, scamCollapsed = IsScamRevealed });
    }
    /// <summary>
    /// Leaves market state and history alone. A non-None state restored beforehand also counts as
    /// acquired.
    /// </summary>
    public void RestoreAcquisitionHistory(int paidAmount, bool hasBeenAcquired)
    {
        _acquisitionCost = Mathf.Max(0, paidAmount);
        _hasBeenAcquired = hasBeenAcquired || _investState != InvestStates.None;
    }
    public void SetInvestmentOrder(int investmentOrder)
        {
            _investmentOrder=investmentOrder;
        }
        /// <summary>
        /// Decrements with no floor, so callers keep the order above zero.
        /// </summary>
        public void SubstractOrder()
        {
            _investmentOrder--;
        }
    public void SetInitialDaysInDebt(int initialDays)
    {
        _initialDaysInDebt=initialDays;
    }
    public void SetDaysInDebt(int daysIndebt)
    {
        _daysInDebt=daysIndebt;
    }
    /// <summary>
    /// Baseline daily yield as a fraction of the price: 50 on 1000 gives 0.05. A price of 0 or less
    /// gives 1.
    /// </summary>
    public void SetGrossPercentage()
    {
        int testProfit=ResolveBaselineDailyEarned();
        _grossPercentage=investMoney>0?(float)testProfit/(float)investMoney:1f;
    }
    /// <summary>
    /// Adds the delta to the running total and clamps it, so a negative value withdraws. With max
    /// 500 and a total of 450, adding 100 leaves 500. Resilience is awarded only on the increase.
    /// </summary>
    public void SetDailyContribute(int contribute)
    {
        int maxContribute = Mathf.Max(0, maxDailyContribute);
        int previousContribute = _dailyContribute;
        _dailyContribute = Mathf.Clamp(_dailyContribute + contribute, 0, maxContribute);
        ApplyContributionResilience(previousContribute, _dailyContribute);
    }
    /// <summary>
    /// Sets the total directly without ApplyContributionResilience, so loading a save does not
    /// award resilience steps a second time.
    /// </summary>
    public void RestoreContributions(int amount)
    {
        _dailyContribute = Mathf.Clamp(amount, 0, Mathf.Max(0, maxDailyContribute));
    }
    /// <summary>
    /// Counts whole step boundaries crossed by the new total. Decreases and changes that stay
    /// inside one step earn nothing.
    /// </summary>
    private void ApplyContributionResilience(int previousContribute, int currentContribute)
    {
        if (contributionResilienceStep <= 0 || contributionResilienceBonus <= 0
            || currentContribute <= previousContribute) return;
        int before = previousContribute / contributionResilienceStep;
        int after = currentContribute / contributionResilienceStep;
        int earnedSteps = after - before;
        if (earnedSteps <= 0) return;
        InitializeMarketRuntime();
        AdjustMarketResilience(earnedSteps * contributionResilienceBonus);
    }
    public void SetSingleDayContribute(int singleContribute)
    {
        _singleDayContribute = singleContribute;
    }
    /// <summary>
    /// Clears contributions, debt days, earnings and history. Acquisition cost, market state,
    /// resilience, seed, scam counters and story progress are kept.
    /// </summary>
    public void RestartInvestment()
    {
        _investmentOrder = 0;
        _daysInDebt = 0;
        _dailyContribute = 0;
        _singleDayContribute = 0;
        _initialDaysInDebt = 0;
        _lifetimeEarned = 0;
        _performanceHistory.Clear();
    }
    public void SetLifetimeEarned(int amount)
    {
        _lifetimeEarned = Mathf.Max(0, amount);
    }
    public void AddLifetimeEarned(int amount)
    {
        // Non-positive amounts are ignored. The long sum saturates at int.MaxValue instead of
        // wrapping.
        if (amount > 0) _lifetimeEarned = (int)Math.Min(int.MaxValue, (long)_lifetimeEarned + amount);
    }
    public void SetLastSellPrice(int amount)
    {
        _lastSellPrice = Mathf.Max(0, amount);
    }
    public void SetCapitalImpairmentPercent(float impairment)
    {
        _capitalImpairmentPercent = Mathf.Clamp(impairment, 0f, 90f);
    }
    /// <summary>
    /// Clamps to 0..initial days. It returns true once no debt days remain, including when it was
    /// already at zero.
    /// </summary>
    public bool SubstractDaysInDebt()
    {
        _daysInDebt--;
        _daysInDebt=Mathf.Clamp(_daysInDebt,0,_initialDaysInDebt);
        return _daysInDebt<=0;
    }
    /// <summary>
    /// Returns true while the running total is still below maxDailyContribute, that is, while more
    /// can be contributed.
    /// </summary>
    public bool MaxContributeReached()
    {
         return _dailyContribute<maxDailyContribute;
    }
    public void SetExpectedDailyEarned(int projectedDailyEarned)
    {
        expectedDailyEarned = Mathf.Max(0, projectedDailyEarned);
        dailyEarned = expectedDailyEarned;
        SetGrossPercentage();
    }
    /// <summary>
    /// The delta is applied to the resolved baseline, not to the current expectedDailyEarned, so
    /// repeated calls do not stack.
    /// </summary>
    public void AdjustExpectedDailyEarned(int delta)
    {
        SetExpectedDailyEarned(ResolveBaselineDailyEarned() + delta);
    }
    public void SetMarketState(InvestmentMarketState marketState)
    {
        _marketState = marketState;
        _marketStateInitialized = true;
    }
    public void SetMarketResilience(int resilience)
    {
        _marketResilience = Mathf.Clamp(resilience, 0, Mathf.Max(0, maxMarketResilience));
        _marketResilienceInitialized = true;
    }
    public void AdjustMarketResilience(int delta)
    {
        SetMarketResilience(_marketResilience + delta);
    }
    /// <summary>
    /// Moves the regime by its numeric position and clamps to 0..2, so stepping past either end
    /// stays at that end.
    /// </summary>
    public void StepMarketState(int direction)
    {
        if (direction == 0) return;
        int nextValue = Mathf.Clamp((int)_marketState + direction, 0, 2);
        SetMarketState((InvestmentMarketState)nextValue);
    }
    public void SetRandomSeed(int seed)
    {
        _randomSeed = seed;
    }
    public void SetScamPayoutCount(int payoutCount)
    {
        _scamPayoutCount = Mathf.Max(0, payoutCount);
    }
    /// <summary>
    /// Collapsing forces Bear. Clearing the flag does not restore the earlier regime.
    /// </summary>
    public void SetScamCollapsed(bool collapsed)
    {
        _scamCollapsed = collapsed;
        if (_scamCollapsed) SetMarketState(InvestmentMarketState.Bear);
    }
    /// <summary>
    /// The seed comes from the NPC name, else the item name, else the literal fallback, and its
    /// hash's absolute value is taken. A zero result becomes 1 so 0 keeps meaning unseeded.
    /// </summary>
    public void InitializeMarketRuntime()
    {
        if (_randomSeed == 0)
        {
            string seedName = npc != null ? npc.npcName : _itemName;
            _randomSeed = Mathf.Abs((seedName ?? "investment").GetHashCode());
            if (_randomSeed == 0) _randomSeed = 1;
        }
        if (!_marketResilienceInitialized)
        {
            _marketResilience = Mathf.Clamp(initialMarketResilience, 0, Mathf.Max(0, maxMarketResilience));
            _marketResilienceInitialized = true;
        }
        if (!_marketStateInitialized)
        {
            _marketState = defaultMarketState;
            _marketStateInitialized = true;
        }
    }
    /// <summary>
    /// A collapsed portfolio scam short-circuits to zero without calling the calculator. Otherwise
    /// the calculator runs with true, where projections pass false, and any climate becomes Neutral
    /// when ignoreMarketClimate is set. The scam counter advances only after the payout, so the
    /// night that reaches the threshold still pays.
    /// </summary>
    public InvestmentNightlyResult ResolveNightlyReturn(MarketClimate climate = MarketClimate.Neutral)
    {
        InitializeMarketRuntime();
        if (IsCollapsedPortfolioScam()) return CreateCollapsedScamResult();
        var economyResult = InvestmentEconomyCalculator.ResolveNightlyReturn(
            InvestmentEconomyCalculator.CreateSpec(this),
            InvestmentEconomyCalculator.CreateState(this),
            true,
            ignoreMarketClimate ? MarketClimate.Neutral : climate);
        _marketState = economyResult.marketState;
        _randomSeed = economyResult.randomSeed;
        _capitalImpairmentPercent = economyResult.capitalImpairmentPercent;
        AdvancePortfolioScamCollapseCounter();
        return new InvestmentNightlyResult
        {
            expectedGrossReturn = economyResult.expectedGrossReturn,
            actualGrossReturn = economyResult.actualGrossReturn,
            contributionReturn = economyResult.contributionReturn,
            varianceMultiplier = economyResult.varianceMultiplier,
            marketState = economyResult.marketState
        };
    }
    /// <summary>
    /// Same calculation with false and no write-back of the result's regime, seed or impairment.
    /// The collapse check can still set the collapse flag.
    /// </summary>
    public int GetProjectedReturnEstimate()
    {
        InitializeMarketRuntime();
        if (IsCollapsedPortfolioScam()) return 0;
        var economyResult = InvestmentEconomyCalculator.ResolveNightlyReturn(
            InvestmentEconomyCalculator.CreateSpec(this),
            InvestmentEconomyCalculator.CreateState(this),
            false);
        return economyResult.expectedGrossReturn;
    }
    public int GetCurrentMarketMultiplierPercent()
    {
        InitializeMarketRuntime();
        switch (_marketState)
        {
            case InvestmentMarketState.Bear: return bearMultiplierPercent;
            case InvestmentMarketState.Bull: return bullMultiplierPercent;
            default: return baseMultiplierPercent;
        }
    }
    /// <summary>
    /// Player-facing labels for the three regimes. Any value that is neither Bear nor Bull shows
    /// the stable label.
    /// </summary>
    public string GetCurrentStateLabel()
    {
        InitializeMarketRuntime();
        switch (_marketState)
        {
            case InvestmentMarketState.Bear: return "BAJISTA";
            case InvestmentMarketState.Bull: return "ALCISTA";
            default: return "ESTABLE";
        }
    }
    public int GetContributionExpectedReturn()
    {
        return InvestmentEconomyCalculator.ResolveContributionReturn(InvestmentEconomyCalculator.CreateSpec(this), DailyContribute);
    }
    public int GetDailyEarnedContributed()
    {
        return GetProjectedReturnEstimate();
    }
    /// <summary>
    /// Adds the whole contribution total, not one day's amount, to the configured mortgage expense.
    /// </summary>
    public int GetMortgagedExpense()
    {
        return mortgageExpense + DailyContribute;
    }
    public int GetSellValue()
    {
        return InvestmentEconomyCalculator.ResolveSellValue(
            InvestmentEconomyCalculator.CreateSpec(this),
            InvestmentEconomyCalculator.CreateState(this));
    }
    /// <summary>
    /// The premium is applied to the last sale price: 800 with 25% gives 1000. A premium of -100
    /// makes it 0, and the result is never negative.
    /// </summary>
    public int GetBuybackPrice()
    {
        int basePrice = _lastSellPrice > 0 ? _lastSellPrice : investMoney;
        float premiumMultiplier = 1f + (buybackPremiumPercent / 100f);
        return Mathf.Max(0, Mathf.RoundToInt(basePrice * premiumMultiplier));
    }
    /// <summary>
    /// Free starter first, then buyback pricing after a sale, otherwise the list price floored at
    /// 0.
    /// </summary>
    public int GetPurchasePrice()
    {
        if (IsFreeStarterAcquisition) return 0;
        return _investState == InvestStates.Sold
            ? GetBuybackPrice()
            : Mathf.Max(0, investMoney);
    }
    /// <summary>
    /// Projected nightly return over invested capital: 30 on 1200 gives 2.5.
    /// </summary>
    public float GetCurrentIncomeYieldPercent()
    {
        if (InvestedCapital <= 0) return 0f;
        return (float)(100d * GetProjectedReturnEstimate() / InvestedCapital);
    }
    /// <summary>
    /// A fake offer shows its configured baseline rather than a market projection.
    /// </summary>
    public int GetOfferReturnEstimate()
    {
        if (!fakeInvestment) return GetProjectedReturnEstimate();
        return BaselineDailyEarned;
    }
    /// <summary>
    /// The higher of the income and resale risks is the headline figure.
    /// </summary>
    public int GetRiskPercent()
    {
        return Mathf.Max(GetIncomeRiskPercent(), GetResaleRiskPercent());
    }

    public int GetIncomeRiskPercent()
    {
        InitializeMarketRuntime();
        int riskPercent = InvestmentEconomyCalculator.ResolveIncomeRiskPercent(
            InvestmentEconomyCalculator.CreateSpec(this),
            InvestmentEconomyCalculator.CreateState(this));
        // Devaluing Orc money floors the risk at 100 minus the pass-through, kept within 35..100.
        // A pass-through of 100 gives 35, and 40 gives 60.
        if (moneyInventory == MoneyType.Orc && applyCurrencyDevaluation)
            riskPercent = Mathf.Max(riskPercent, Mathf.Clamp(100 - inflationPassThroughPercent, 35, 100));
        return riskPercent;
    }

    public int GetResaleRiskPercent()
    {
        InitializeMarketRuntime();
        int riskPercent = InvestmentEconomyCalculator.ResolveResaleRiskPercent(
            InvestmentEconomyCalculator.CreateSpec(this),
            InvestmentEconomyCalculator.CreateState(this),
            HasBeenAcquired ? InvestedCapital : -1L);
        if (moneyInventory == MoneyType.Orc && applyCurrencyDevaluation)
            riskPercent = Mathf.Max(riskPercent, 65);
        return riskPercent;
    }
    /// <summary>
    /// Simulates a contribution on a snapshot. The amount is clamped to the remaining room, so with
    /// max 500, a total of 400 and an amount of 300 only 100 is added, and negative amounts add
    /// nothing.
    /// </summary>
    public int GetProjectedReturnAfterContribution(int amount)
    {
        InitializeMarketRuntime();
        if (IsCollapsedPortfolioScam()) return 0;
        var state = InvestmentEconomyCalculator.CreateState(this);
        int contributionRoom = Mathf.Max(0, maxDailyContribute - state.dailyContribute);
        state.dailyContribute += Mathf.Clamp(amount, 0, contributionRoom);
        return InvestmentEconomyCalculator.ResolveNightlyReturn(
            InvestmentEconomyCalculator.CreateSpec(this), state, false).expectedGrossReturn;
    }

    private int ResolveBaselineDailyEarned()
    {
        return InvestmentEconomyCalculator.ResolveBaselineDailyEarned(
            InvestmentEconomyCalculator.CreateSpec(this));
    }
    private int ResolveTargetTerminalDailyEarned()
    {
        return InvestmentEconomyCalculator.ResolveTargetTerminalDailyEarned(
            InvestmentEconomyCalculator.CreateSpec(this));
    }
    private bool IsPortfolioScamWithTimedCollapse()
    {
        return fakeInvestment && keepFakeInvestmentInPortfolio && scamCollapseAfterPayouts > 0;
    }
    /// <summary>
    /// Not read-only: reaching the threshold sets the collapse flag and Bear, even when called from
    /// a projection.
    /// </summary>
    private bool IsCollapsedPortfolioScam()
    {
        if (!IsPortfolioScamWithTimedCollapse()) return false;
        if (_scamCollapsed || _scamPayoutCount >= scamCollapseAfterPayouts)
        {
            SetScamCollapsed(true);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Only timed portfolio scams count payouts here, so a fake investment outside the portfolio
    /// never collapses through this counter.
    /// </summary>
    private void AdvancePortfolioScamCollapseCounter()
    {
        if (!IsPortfolioScamWithTimedCollapse() || _scamCollapsed) return;
        _scamPayoutCount++;
        // Count resolved nightly cycles before marking _scamCollapsed so the
        // full configured payout window is visible after scam telemetry.
        // After that many payout cycles the next nightly cycle reverts to zero.
        if (_scamPayoutCount >= scamCollapseAfterPayouts)
            SetScamCollapsed(true);
    }
    /// <summary>
    /// Sets the collapse flag again so the Bear regime sticks. The variance multiplier is 0 as
    /// well, so no field of the result shows a payout.
    /// </summary>
    private InvestmentNightlyResult CreateCollapsedScamResult()
    {
        SetScamCollapsed(true);
        return new InvestmentNightlyResult
        {
            expectedGrossReturn = 0,
            actualGrossReturn = 0,
            contributionReturn = 0,
            varianceMultiplier = 0f,
            marketState = InvestmentMarketState.Bear
        };
    }
}
