/*
 * Defines story phases that can rescale an investment's economy, and a Unity component that holds
 * the runtime investment catalog keyed by NPC name, tracks purchase order, and persists
 * per-investment state plus one shared market climate through MMSaveLoadManager. Awake builds the
 * map from the settings asset. Loading is lazy: most public members call EnsureLoaded, which on
 * first use after Awake reads the save file, but only when persistent, and overlays the saved
 * state onto the catalog entries. Saving writes every investment that is bought, mortgaged or
 * sold, was ever acquired, or has story progress, along with a clamped snapshot of its economic
 * parameters. "Save" and "Load" MMGameEvents drive these steps while the component is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using GallaTix.GarsaTo.Gameplay.Level3;

/// <summary>
/// Selects the condition that InvestmentStoryPhase.IsTriggered checks. Quest has no case of its own
/// and is handled by the switch's default branch, which tests for whole-quest success.
/// </summary>
public enum InvestmentStoryTrigger
{
    GeneratorCleared,
    DialogueVariable,
    Quest,
    QuestEntrySuccess
}

/// <summary>
/// A story milestone for an investment: IsTriggered reports whether the game has reached it, and
/// Apply rewrites an economy spec by scaling income and resale and optionally overriding market
/// percentages.
/// </summary>
[Serializable]
public class InvestmentStoryPhase
{
    public string id;
    public InvestmentStoryTrigger trigger;
    /// <summary>
    /// Holds a quest name or a Dialogue System variable name, depending on trigger. When it is
    /// empty, every trigger except GeneratorCleared returns false, unless legacySuccessQuest has
    /// already succeeded.
    /// </summary>
    public string questOrVariable;
    [Tooltip("Optional completed quest that also proves the milestone in legacy saves.")]
    public string legacySuccessQuest;
    /// <summary>
    /// The entry index read only by the QuestEntrySuccess trigger.
    /// </summary>
    public int questEntry = 1;
    [Min(0)] public int afterNights;
    /// <summary>
    /// These percentages are applied by Scale in Apply, so a value of 100 leaves amounts unchanged,
    /// and 0 zeroes them.
    /// </summary>
    [Min(0)] public int incomePercent = 100;
    [Min(0)] public int resalePercent = 100;
    /// <summary>
    /// Here and on the next line, a negative value keeps the spec's current setting. Any value of 0
    /// or more is clamped into 0..100 before Apply writes it.
    /// </summary>
    [Tooltip("-1 preserves the catalog setting.")] public int volatilityPercent = -1;
    public int marketRegimeVolatilityPercent = -1; public int contributionMarketExposurePercent = -1; public int baseToBearChancePercent = -1; public int bearToBaseChancePercent = -1;
    [TextArea] public string description;
    [TextArea] public string offerPrompt;
    [TextArea] public string ownedPrompt;
    [TextArea] public string[] followUpPrompts = Array.Empty<string>();

    /// <summary>
    /// The legacy quest is checked before the trigger, so an old save whose quest already succeeded
    /// counts as triggered whatever the trigger type is.
    /// </summary>
    public bool IsTriggered()
    {
        if (!string.IsNullOrEmpty(legacySuccessQuest)
            && QuestLog.GetQuestState(legacySuccessQuest) == QuestState.Success)
            return true;
        switch (trigger)
        {
            // This case ignores questOrVariable and reads the generator encounter state for the
            // current save.
            case InvestmentStoryTrigger.GeneratorCleared: return Level3GeneratorProgress.IsEncounterClearedForCurrentSave();
            // The Lua variable is read as a boolean, so an unset or false variable does not
            // trigger the phase.
            case InvestmentStoryTrigger.DialogueVariable: return !string.IsNullOrEmpty(questOrVariable) && DialogueLua.GetVariable(questOrVariable).asBool;
            case InvestmentStoryTrigger.QuestEntrySuccess: return !string.IsNullOrEmpty(questOrVariable) && QuestLog.GetQuestEntryState(questOrVariable, questEntry) == QuestState.Success;
            default: return !string.IsNullOrEmpty(questOrVariable) && QuestLog.GetQuestState(questOrVariable) == QuestState.Success;
        }
    }

    /// <summary>
    /// spec is passed by ref, so the caller's value is updated in place. The baseline and terminal
    /// incomes are resolved through the calculator before any field is overwritten, and the scaling
    /// starts from those resolved values rather than from the raw fields.
    /// </summary>
    public void Apply(ref InvestmentEconomySpec spec)
    {
        int baseline = InvestmentEconomyCalculator.ResolveBaselineDailyEarned(spec);
        int terminal = InvestmentEconomyCalculator.ResolveTargetTerminalDailyEarned(spec);
        // Raising the user-facing expectation keeps the two values coherent.
        spec.dailyEarned = spec.expectedDailyEarned = Scale(baseline, incomePercent);
        // Worked example: a resolved terminal of 250 with incomePercent 120 gives (250*120+50)/100
        // = 30050/100 = 300.
        spec.targetTerminalDailyEarned = Scale(terminal, incomePercent);
        if (volatilityPercent >= 0) spec.volatilityPercent = Mathf.Clamp(volatilityPercent, 0, 100);
        if (marketRegimeVolatilityPercent >= 0) spec.marketRegimeVolatilityPercent = Mathf.Clamp(marketRegimeVolatilityPercent, 0, 100);
        if (contributionMarketExposurePercent >= 0) spec.contributionMarketExposurePercent = Mathf.Clamp(contributionMarketExposurePercent, 0, 100);
        if (baseToBearChancePercent >= 0) spec.baseToBearChancePercent = Mathf.Clamp(baseToBearChancePercent, 0, 100);
        if (bearToBaseChancePercent >= 0) spec.bearToBaseChancePercent = Mathf.Clamp(bearToBaseChancePercent, 0, 100);
        // The same resalePercent scales all three regime sell multipliers. For example, a
        // multiplier of 90 at 50% becomes (4500+50)/100 = 45.
        spec.bearSellMultiplierPercent = Scale(spec.bearSellMultiplierPercent, resalePercent);
        spec.baseSellMultiplierPercent = Scale(spec.baseSellMultiplierPercent, resalePercent);
        spec.bullSellMultiplierPercent = Scale(spec.bullSellMultiplierPercent, resalePercent);
    }

    /// <summary>
    /// Computes a rounded percentage of a non-negative amount. Negative inputs become 0. The
    /// product is formed in long so it cannot overflow, and the result is capped at int.MaxValue.
    /// Adding 50 before the integer division rounds halves up: 7 at 50% gives (350+50)/100 = 4.
    /// </summary>
    private static int Scale(int amount, int percent)
    {
        long scaled = ((long)Math.Max(0, amount) * Math.Max(0, percent) + 50L) / 100L;
        return (int)Math.Min(int.MaxValue, Math.Max(0L, scaled));
    }
}

/// <summary>
/// Records a phase id with a night count for one investment. Lists of these are copied into each
/// save entry and handed back through RestoreStoryProgress on load.
/// </summary>
[Serializable]
public class InvestmentStoryProgress
{
    public string phaseId;
    public int completedNights;
}

/// <summary>
/// Runtime owner of every investment, keyed by NPC name. It receives MMGameEvent notifications only
/// while enabled.
/// </summary>
public class InvestmentsStorage : MonoBehaviour, MoreMountains.Tools.MMEventListener<MMGameEvent>
{
    [Header("Settings")]
    [SerializeField] protected InvestSettingsSO settings;
    /// <summary>
    /// When false, LoadInvestments only marks the storage as loaded, EnsureLoaded does nothing, and
    /// Save and Load events are ignored. A direct call to SaveInvestments still writes a file.
    /// </summary>
    [SerializeField] protected bool persistent;

    /// <summary>
    /// Filled once in Initialize, with one entry per catalog item, keyed by npc.npcName. Saved data
    /// is later overlaid onto these same objects.
    /// </summary>
    protected readonly Dictionary<string, InvestData> _investmentsMap = new Dictionary<string, InvestData>();
    /// <summary>
    /// The serializable mirror of the map. It is cleared and refilled on every save and replaced on
    /// every load.
    /// </summary>
    protected InvestStorageSerializable _investStorage;
    protected SaveFileAndFolderGetter _saveFileAndFolderGetter;
    /// <summary>
    /// Tracks the latest purchase order handed out. It rises by one per Bought state, falls by one
    /// per RemoveInvestment, and on load is raised to the highest restored order.
    /// </summary>
    protected int _currentOrder;
    protected int _totalInvestment;
    /// <summary>
    /// Shared market climate. A randomSeed of 0 means it has not been seeded yet.
    /// </summary>
    protected MarketClimateState _marketClimateState;
    /// <summary>
    /// Set only at the end of Awake, so EnsureLoaded cannot overlay save data before the catalog
    /// map exists.
    /// </summary>
    protected bool _initialized;
    /// <summary>
    /// Makes loading one-shot. Once true, EnsureLoaded and the Load event no longer reread the
    /// file.
    /// </summary>
    protected bool _loaded;

    public static string _resourceItemPath = "Items/";
    public static string _saveFolderName = "InventoryEngine/";
    /// <summary>
    /// The folder and extension are combined by SaveFileAndFolderGetter into the save path used by
    /// both SaveInvestments and LoadInvestments.
    /// </summary>
    public static string _saveFileExtension = ".inventory";

    /// <summary>
    /// GetInvestmentMap does not call EnsureLoaded, so reading this before any other member can
    /// return catalog values that do not yet hold the saved state.
    /// </summary>
    public Dictionary<string, InvestData> InvestDataMap => GetInvestmentMap();
    public InvestStorageSerializable InvestStorage => GetInvestStorage();

    /// <summary>
    /// Loads and seeds before returning, so callers never see a seed of 0. A seed created here is
    /// stored on disk only at the next save.
    /// </summary>
    public MarketClimateState ClimateState
    {
        get
        {
            EnsureLoaded();
            EnsureClimateSeed();
            return _marketClimateState;
        }
    }

    /// <summary>
    /// Assigns the climate without loading. If the storage has not loaded yet, the first lazy load
    /// replaces this value with the saved climate, so call this only after loading.
    /// </summary>
    public void SetClimateState(MarketClimateState state)
    {
        _marketClimateState = state;
    }

    private void EnsureClimateSeed()
    {
        if (_marketClimateState.randomSeed == 0)
        {
            // Takes the first four bytes of a new GUID as an int and masks off the sign bit to
            // make it non-negative. Max(1) turns a masked result of 0 into 1, because 0 means
            // unseeded.
            _marketClimateState.randomSeed = Mathf.Max(1, BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & int.MaxValue);
        }
    }

    /// <summary>
    /// The order matters here: the map is cleared, the storage and the getter are created from the
    /// GameObject name, the catalog is built, and only then is _initialized set, which enables lazy
    /// loading.
    /// </summary>
    protected virtual void Awake()
    {
        _investmentsMap.Clear();
        _investStorage = new InvestStorageSerializable();
        _saveFileAndFolderGetter = new SaveFileAndFolderGetter(gameObject.name);
        Initialize();
        _initialized = true;
    }

    /// <summary>
    /// Copies each catalog entry field by field into a new InvestData. Runtime changes then go to
    /// that copy, and the fields on the settings entry are left unchanged.
    /// </summary>
    protected virtual void Initialize()
    {
        foreach (InvestmentItem itemData in settings.investData)
        {
            InvestData investDataSO = new InvestData();
            investDataSO.dailyEarned = itemData.investData.dailyEarned;
            // When expectedDailyEarned is not positive, it falls back to dailyEarned. For example,
            // expected 0 with daily 12 gives 12.
            investDataSO.expectedDailyEarned = itemData.investData.expectedDailyEarned > 0
                ? itemData.investData.expectedDailyEarned
                : itemData.investData.dailyEarned;
            investDataSO.fakeInvestment = itemData.investData.fakeInvestment;
            investDataSO.keepFakeInvestmentInPortfolio = itemData.investData.keepFakeInvestmentInPortfolio;
            investDataSO.scamCollapseAfterPayouts = itemData.investData.scamCollapseAfterPayouts;
            investDataSO.scamCollapseExplanation = itemData.investData.scamCollapseExplanation;
            investDataSO.investMoney = itemData.investData.investMoney;
            investDataSO.itemToGive = itemData.investData.itemToGive;
            investDataSO.itemToTake = itemData.investData.itemToTake;
            investDataSO.moneyInventory = itemData.investData.moneyInventory;
            investDataSO.mortgageExpense = itemData.investData.mortgageExpense;
            investDataSO.maxDailyContribute = itemData.investData.maxDailyContribute;
            investDataSO.targetTerminalDailyEarned = itemData.investData.targetTerminalDailyEarned;
            investDataSO.storyPhases = itemData.investData.storyPhases;
            investDataSO.yieldUpgradeQuestName = itemData.investData.yieldUpgradeQuestName;
            investDataSO.upgradedBaselineDailyEarned = itemData.investData.upgradedBaselineDailyEarned;
            investDataSO.upgradedTerminalDailyEarned = itemData.investData.upgradedTerminalDailyEarned;
            investDataSO.contributionGrowthExponent = itemData.investData.contributionGrowthExponent;
            investDataSO.contributionMarketExposurePercent = itemData.investData.contributionMarketExposurePercent;
            investDataSO.balanceLevel = itemData.investData.balanceLevel;
            investDataSO.npc = itemData.investData.npc;
            investDataSO.quantityItemToGive = itemData.investData.quantityItemToGive;
            investDataSO.quantityItemToTake = itemData.investData.quantityItemToTake;
            investDataSO.questName = itemData.investData.questName;
            investDataSO.sellValue = itemData.investData.sellValue;
            investDataSO.stateBeforeBuy = itemData.investData.stateBeforeBuy;
            investDataSO.starterInvestment = itemData.investData.starterInvestment;
            investDataSO.defaultMarketState = itemData.investData.defaultMarketState;
            investDataSO.bearMultiplierPercent = itemData.investData.bearMultiplierPercent;
            investDataSO.baseMultiplierPercent = itemData.investData.baseMultiplierPercent;
            investDataSO.bullMultiplierPercent = itemData.investData.bullMultiplierPercent;
            investDataSO.varianceMinPercent = itemData.investData.varianceMinPercent;
            investDataSO.varianceMaxPercent = itemData.investData.varianceMaxPercent;
            investDataSO.volatilityPercent = itemData.investData.volatilityPercent;
            investDataSO.marketRegimeVolatilityPercent = itemData.investData.marketRegimeVolatilityPercent;
            investDataSO.contributionSellRecoveryPercent = itemData.investData.contributionSellRecoveryPercent;
            investDataSO.sellYieldPremiumPercent = itemData.investData.sellYieldPremiumPercent;
            investDataSO.bearSellMultiplierPercent = itemData.investData.bearSellMultiplierPercent;
            investDataSO.baseSellMultiplierPercent = itemData.investData.baseSellMultiplierPercent;
            investDataSO.bullSellMultiplierPercent = itemData.investData.bullSellMultiplierPercent;
            investDataSO.bearTargetImpairmentPercent = itemData.investData.bearTargetImpairmentPercent;
            investDataSO.impairmentReversionPercent = itemData.investData.impairmentReversionPercent;
            investDataSO.impairmentResilienceDivisor = itemData.investData.impairmentResilienceDivisor;
            investDataSO.buybackPremiumPercent = itemData.investData.buybackPremiumPercent;
            investDataSO.baseToBearChancePercent = itemData.investData.baseToBearChancePercent;
            investDataSO.baseToBullChancePercent = itemData.investData.baseToBullChancePercent;
            investDataSO.bearToBaseChancePercent = itemData.investData.bearToBaseChancePercent;
            investDataSO.bullToBaseChancePercent = itemData.investData.bullToBaseChancePercent;
            investDataSO.initialMarketResilience = itemData.investData.initialMarketResilience;
            investDataSO.maxMarketResilience = itemData.investData.maxMarketResilience;
            investDataSO.contributionResilienceStep = itemData.investData.contributionResilienceStep;
            investDataSO.contributionResilienceBonus = itemData.investData.contributionResilienceBonus;
            investDataSO.ignoreMarketClimate = itemData.investData.ignoreMarketClimate;
            investDataSO.applyCurrencyDevaluation = itemData.investData.applyCurrencyDevaluation;
            investDataSO.inflationPassThroughPercent = itemData.investData.inflationPassThroughPercent;
            investDataSO.revealRealPerformanceAfterPayout = itemData.investData.revealRealPerformanceAfterPayout;
            investDataSO.disableMortgage = itemData.investData.disableMortgage;
            investDataSO.realPerformanceIntent = itemData.investData.realPerformanceIntent;
            investDataSO.SetItemSprite(itemData.Icon);
            investDataSO.SetItemName(itemData.ItemName);
            investDataSO.SetItemShortDescription(itemData.ShortDescription);
            investDataSO.SetItemLongDescription(itemData.Description);
            // The derived runtime state is set up after the copy: gross percentage, default market
            // state and initial resilience, and InitializeMarketRuntime runs last so it sees those
            // values.
            investDataSO.SetGrossPercentage();
            investDataSO.SetMarketState(investDataSO.defaultMarketState);
            investDataSO.SetMarketResilience(investDataSO.initialMarketResilience);
            investDataSO.InitializeMarketRuntime();
            // Dictionary.Add throws if two catalog entries share an NPC name, and it fails if an
            // entry has no npc.
            _investmentsMap.Add(itemData.investData.npc.npcName, investDataSO);
        }

    }

    /// <summary>
    /// Bought assigns the next purchase order, and Mortgaged resets both the initial and the
    /// current days in debt to initialDayInDebt. Other states change only the state itself.
    /// </summary>
    public virtual void SetInvestmentState(NPCInvestSO npc, InvestStates state, int initialDayInDebt)
    {
        EnsureLoaded();
        if (npc == null)
        {
            Debug.LogWarning($"[InvestmentsStorage] SetInvestmentState received null npc. storage={name} instance={GetInstanceID()}", this);
            return;
        }

        if (_investmentsMap.TryGetValue(npc.npcName, out InvestData investment))
        {
            investment.SetInvesState(state);
            if (state == InvestStates.Bought)
            {
                investment.SetInvestmentOrder(SetInvestmentOrder());
            }
            SetInvestmentDaysInDebt(investment, state, initialDayInDebt);
            Debug.Log($"[InvestmentsStorage] SetInvestmentState npc={npc.npcName} state={state} order={investment.InvestmentOrder} currentInvestments={DisplayCurrentInvestments().Count} storage={name} instance={GetInstanceID()}", this);
        }
        else
        {
            Debug.LogWarning($"[InvestmentsStorage] NPC not found for investment state change npc={npc.npcName} requestedState={state} mapCount={_investmentsMap.Count} storage={name} instance={GetInstanceID()}", this);
        }

        // Runs whether or not the NPC was found, but not after the early return for a null npc.
        DebtOverviewService.NotifyDebtChanged();
    }


    /// <summary>
    /// Kept only in memory until SaveInvestments writes it into the storage.
    /// </summary>
    public virtual void SetTotalInvestment(int totalInvest)
    {
        EnsureLoaded();
        _totalInvestment = totalInvest;
    }

    /// <summary>
    /// After each entry's SubstractOrder, an entry whose order is exactly 0 is reset to None and
    /// its quest is sent back to stateBeforeBuy. An order below 0 is pinned to 0. The shared
    /// counter then drops by one for the whole call.
    /// </summary>
    public virtual void RemoveInvestment()
    {
        EnsureLoaded();
        foreach ( var item in _investmentsMap)
        {
            item.Value.SubstractOrder();
            if (item.Value.InvestmentOrder == 0)
            {
               item.Value.SetInvesState(InvestStates.None);
               QuestEvent.Trigger(item.Value.stateBeforeBuy ,item.Value.questName);
            }
            else if(item.Value.InvestmentOrder < 0)
            {
                item.Value.SetInvestmentOrder(0);
            }
        } 

        SubstractInvestmentOrder();
    }

    /// <summary>
    /// Returns a new list of the entries whose map state is Bought or Mortgaged, in dictionary
    /// enumeration order.
    /// </summary>
    public virtual List<InvestData> DisplayCurrentInvestments()
    {
        EnsureLoaded();
        List<InvestData> investments = new List<InvestData>();
        foreach ( var item in _investmentsMap)
        {
            if (InvestmentMade(item.Value) )
            {
                investments.Add(item.Value);
            }
        }

        return investments;
    }

    /// <summary>
    /// Returns the first starter in dictionary enumeration order. With activeOnly, that starter
    /// must also be Bought or Mortgaged. Returns null if no entry matches.
    /// </summary>
    public virtual InvestData GetStarterInvestment(bool activeOnly = false)
    {
        EnsureLoaded();
        foreach (InvestData investment in _investmentsMap.Values)
        {
            if (!investment.IsStarterInvestment) continue;
            if (!activeOnly || InvestmentMade(investment)) return investment;
        }

        return null;
    }

    /// <summary>
    /// Returns the live map without loading, which is unlike most other members.
    /// </summary>
    public virtual Dictionary<string, InvestData> GetInvestmentMap()
    {
        return _investmentsMap;
    }

    /// <summary>
    /// A null npc or a blank name returns false with investment set to null, instead of throwing.
    /// </summary>
    public virtual bool TryGetInvestmentData(NPCInvestSO npc, out InvestData investment)
    {
        EnsureLoaded();
        investment = null;
        return npc != null
            && !string.IsNullOrWhiteSpace(npc.npcName)
            && _investmentsMap.TryGetValue(npc.npcName, out investment);
    }

    /// <summary>
    /// Allocates the next order number. For example, a counter of 2 becomes 3, and 3 is returned.
    /// </summary>
    protected virtual int SetInvestmentOrder()
    {
        _currentOrder = _currentOrder + 1;
        return _currentOrder;
    }

    protected virtual void SubstractInvestmentOrder()
    {
        _currentOrder = _currentOrder - 1;
    }

    protected virtual void SetInvestmentDaysInDebt(InvestData investment, InvestStates state,int initialDebt)
    {
        if (state == InvestStates.Mortgaged)
        {
            investment.SetInitialDaysInDebt(initialDebt);
            investment.SetDaysInDebt(initialDebt);
        }

    }

    /// <summary>
    /// Looks the entry up again by its NPC name, so it is the state of the entry in the map that
    /// decides the result. An investment with a null npc throws here.
    /// </summary>
    protected virtual bool InvestmentMade(InvestData investment)
    {
        bool invested = false;
        if (_investmentsMap.TryGetValue(investment.npc.npcName, out InvestData investMade))
        {
            if(investMade.InvestState == InvestStates.Bought ||
               investMade.InvestState == InvestStates.Mortgaged)
            {
                invested = true;    
            }
        }
        return invested;
    }

    /// <summary>
    /// The storage is rebuilt from scratch on each call, and the climate is seeded first so a seed
    /// of 0 is never written.
    /// </summary>
    public void SaveInvestments()
    {
        EnsureLoaded();
        EnsureClimateSeed();
        _investStorage.RestartData();
        _investStorage.SetTotalInvestment(_totalInvestment);
        _investStorage.SetMarketClimate(_marketClimateState);

        List<InvestData> getDisplayInvestment = DisplaySavableInvestments();
        if (getDisplayInvestment.Count != 0 )
        {
            foreach (InvestData item in getDisplayInvestment)
            {
                InvestDataSave itemSaved = new InvestDataSave();
                // Version 4 marks acquisitionCost as trustworthy. ExtractSerializedData derives
                // the cost instead for entries saved with a lower version.
                itemSaved.economySchemaVersion = 4;
                // The lists are copied so that later runtime changes cannot alter the saved
                // snapshot.
                itemSaved.storyProgress = new List<InvestmentStoryProgress>(item.StoryProgress);
                itemSaved.dailyContribute = item.DailyContribute;
                itemSaved.daysInDebt = item.DaysInDebt;
                itemSaved.initialDaysInDebt = item.InitialDaysInDebt;
                itemSaved.investmentOrder = item.InvestmentOrder;
                itemSaved.investState = item.InvestState;
                itemSaved.marketState = item.MarketState;
                itemSaved.marketResilience = item.MarketResilience;
                itemSaved.npc = item.npc.npcName;
                itemSaved.randomSeed = item.RandomSeed;
                itemSaved.scamPayoutCount = item.ScamPayoutCount;
                itemSaved.lifetimeEarned = item.LifetimeEarned;
                itemSaved.performanceHistory = new List<InvestmentPerformanceSample>(item.PerformanceHistory);
                itemSaved.lastSellPrice = item.LastSellPrice;
                itemSaved.acquisitionCost = item.AcquisitionCost;
                itemSaved.hasBeenAcquired = item.HasBeenAcquired;
                itemSaved.scamCollapsed = item.ScamCollapsed;
                itemSaved.capitalImpairmentPercent = item.CapitalImpairmentPercent;
                itemSaved.singleDayContribute = item.SingleDayContribute;
                // Writes clamped economy parameters next to the state. Of these parameters, the
                // load path here reads back only buybackPremiumPercent.
                WriteEconomicSnapshot(item, itemSaved);
                _investStorage.AddSingleData(itemSaved);
            }
        }

        InvestStorageSave saveData = _investStorage.ToSaveData();
        string saveFileName = _saveFileAndFolderGetter.DetermineSaveName(_saveFileExtension);
        string saveFolderName = _saveFileAndFolderGetter.DetermineUserNameFolder(_saveFolderName);
        MMSaveLoadManager.Save(saveData, saveFileName, saveFolderName);

    }

    /// <summary>
    /// When there is no save or it has no investData, an empty storage is used. Every entry then
    /// keeps its catalog values, and the climate is reset to the storage's value.
    /// </summary>
    public void LoadInvestments()
    {
        if (!persistent)
        {
            _loaded = true;
            return;
        }

        string saveFileName = _saveFileAndFolderGetter.DetermineSaveName(_saveFileExtension);
        string saveFolderName = _saveFileAndFolderGetter.DetermineUserNameFolder(_saveFolderName);
        InvestStorageSave save = (InvestStorageSave)MMSaveLoadManager.Load(typeof(InvestStorageSave), saveFileName, saveFolderName);

        if (save != null && save.investData != null)
        {
            _investStorage = InvestStorageSerializable.FromSaveData(save);
        }
        else
        {
            _investStorage = new InvestStorageSerializable();
        }

        // _loaded is set before the seed check on the next line. This is needed because
        // SaveInvestments calls EnsureLoaded, which would otherwise try to load again.
        ExtractSerializedData(_investStorage);
        _loaded = true;
        // An unseeded climate, from a new or older save, triggers an immediate save that seeds it
        // and writes it to disk.
        if (_marketClimateState.randomSeed == 0) SaveInvestments();
    }

    /// <summary>
    /// Does nothing before Awake has finished, after a completed load, or when the storage is not
    /// persistent. The getter is recreated if it is missing, because LoadInvestments needs it.
    /// </summary>
    protected virtual void EnsureLoaded()
    {
        if (!_initialized || _loaded || !persistent) return;
        if (_saveFileAndFolderGetter == null)
        {
            _saveFileAndFolderGetter = new SaveFileAndFolderGetter(gameObject.name);
        }
        LoadInvestments();
    }

    /// <summary>
    /// Null input is ignored. The entries are read from _investStorage, which in the only call made
    /// here is the same object as serializedData.
    /// </summary>
    protected virtual void ExtractSerializedData(InvestStorageSerializable serializedData)
    {
        if (serializedData == null)
        {
            return;
        }

        // The whole climate is replaced, seed included.
        _marketClimateState = serializedData.MarketClimate;
        List<InvestDataSave> investsSavedList = new List<InvestDataSave>();
        investsSavedList = _investStorage.InvestData;

        //Used to extract saved data.
        if (investsSavedList.Count > 0)
        {
            foreach (InvestDataSave item in investsSavedList)
            {
                // Saved entries whose NPC is not in the current catalog are skipped.
                if (_investmentsMap.ContainsKey(item.npc))
                {
                    InvestData itemInvest = _investmentsMap[item.npc];
                    itemInvest.RestoreStoryProgress(item.storyProgress);
                    itemInvest.SetInvesState(item.investState);
                    itemInvest.SetInvestmentOrder(item.investmentOrder);
                    itemInvest.SetInitialDaysInDebt(item.initialDaysInDebt);
                    itemInvest.SetDaysInDebt(item.daysInDebt);
                    itemInvest.RestoreContributions(item.dailyContribute);
                    itemInvest.SetSingleDayContribute(item.singleDayContribute);
                    itemInvest.SetMarketState(item.marketState);
                    itemInvest.SetMarketResilience(item.marketResilience);
                    // The only snapshot parameter restored here, clamped to the same -100..300
                    // range used when saving.
                    itemInvest.buybackPremiumPercent = Mathf.Clamp(item.buybackPremiumPercent, -100, 300);
                    itemInvest.SetRandomSeed(item.randomSeed);
                    itemInvest.SetScamPayoutCount(item.scamPayoutCount);
                    itemInvest.SetLifetimeEarned(item.lifetimeEarned);
                    itemInvest.RestorePerformanceHistory(item.performanceHistory);
                    itemInvest.SetLastSellPrice(item.lastSellPrice);
                    // Saves older than version 4 derive the cost: 0 for a starter, otherwise
                    // investMoney clamped at 0. For example, a non-starter with investMoney 300
                    // gives 300.
                    int restoredCost = item.economySchemaVersion >= 4
                        ? item.acquisitionCost
                        : itemInvest.starterInvestment ? 0 : Mathf.Max(0, itemInvest.investMoney);
                    // The entry counts as acquired if it was saved as acquired or if its state is
                    // anything other than None.
                    itemInvest.RestoreAcquisitionHistory(restoredCost, item.hasBeenAcquired || item.investState != InvestStates.None);
                    itemInvest.SetScamCollapsed(item.scamCollapsed);
                    itemInvest.SetCapitalImpairmentPercent(item.capitalImpairmentPercent);
                    // Rebuilt after the state, market state, resilience and seed are restored, so
                    // the runtime starts from the saved values.
                    itemInvest.InitializeMarketRuntime();
                    // A Sold entry keeps its history but is restarted after the restore.
                    if (itemInvest.InvestState == InvestStates.Sold) itemInvest.RestartInvestment();
                    // Only Bought or Mortgaged entries raise the counter. Restored orders 1 and 3
                    // make the next purchase get 4.
                    if (InvestmentMade(itemInvest)) _currentOrder = Mathf.Max(_currentOrder, itemInvest.InvestmentOrder);
                }
            }
        }

    }

    /// <summary>
    /// Copies the economy parameters into the save entry, clamping several of them into fixed
    /// ranges, for example 0..150 for sell recovery and 1..100 for impairment reversion.
    /// </summary>
    private static void WriteEconomicSnapshot(InvestData item, InvestDataSave itemSaved)
    {
        itemSaved.investMoney = item.investMoney;
        itemSaved.mortgageExpense = item.mortgageExpense;
        itemSaved.sellValue = item.sellValue;
        itemSaved.dailyEarned = item.dailyEarned;
        itemSaved.expectedDailyEarned = item.expectedDailyEarned;
        itemSaved.maxDailyContribute = item.maxDailyContribute;
        itemSaved.targetTerminalDailyEarned = item.targetTerminalDailyEarned;
        itemSaved.contributionGrowthExponent = item.contributionGrowthExponent;
        itemSaved.contributionMarketExposurePercent = item.ContributionMarketExposurePercent;
        itemSaved.scamCollapseAfterPayouts = Mathf.Max(0, item.scamCollapseAfterPayouts);
        itemSaved.balanceLevel = item.balanceLevel;
        itemSaved.defaultMarketState = (int)item.defaultMarketState;
        itemSaved.bearMultiplierPercent = item.bearMultiplierPercent;
        itemSaved.baseMultiplierPercent = item.baseMultiplierPercent;
        itemSaved.bullMultiplierPercent = item.bullMultiplierPercent;
        itemSaved.varianceMinPercent = item.varianceMinPercent;
        itemSaved.varianceMaxPercent = item.varianceMaxPercent;
        itemSaved.volatilityPercent = item.VolatilityPercent;
        itemSaved.marketRegimeVolatilityPercent = item.MarketRegimeVolatilityPercent;
        itemSaved.contributionSellRecoveryPercent = Mathf.Clamp(item.contributionSellRecoveryPercent, 0, 150);
        itemSaved.sellYieldPremiumPercent = Mathf.Clamp(item.sellYieldPremiumPercent, 0, 300);
        itemSaved.bearSellMultiplierPercent = Mathf.Max(0, item.bearSellMultiplierPercent);
        itemSaved.bearTargetImpairmentPercent = Mathf.Clamp(item.bearTargetImpairmentPercent, 0, 90);
        itemSaved.impairmentReversionPercent = Mathf.Clamp(item.impairmentReversionPercent, 1, 100);
        itemSaved.impairmentResilienceDivisor = Mathf.Max(1, item.impairmentResilienceDivisor);
        itemSaved.baseSellMultiplierPercent = Mathf.Max(0, item.baseSellMultiplierPercent);
        itemSaved.bullSellMultiplierPercent = Mathf.Max(0, item.bullSellMultiplierPercent);
        itemSaved.buybackPremiumPercent = Mathf.Clamp(item.buybackPremiumPercent, -100, 300);
        itemSaved.baseToBearChancePercent = item.baseToBearChancePercent;
        itemSaved.baseToBullChancePercent = item.baseToBullChancePercent;
        itemSaved.bearToBaseChancePercent = item.bearToBaseChancePercent;
        itemSaved.bullToBaseChancePercent = item.bullToBaseChancePercent;
        itemSaved.initialMarketResilience = item.initialMarketResilience;
        itemSaved.maxMarketResilience = item.maxMarketResilience;
        itemSaved.contributionResilienceStep = item.contributionResilienceStep;
        itemSaved.contributionResilienceBonus = item.contributionResilienceBonus;
        itemSaved.ignoreMarketClimate = item.ignoreMarketClimate;
        itemSaved.applyCurrencyDevaluation = item.applyCurrencyDevaluation;
        itemSaved.inflationPassThroughPercent = Mathf.Clamp(item.inflationPassThroughPercent, 0, 200);
        itemSaved.revealRealPerformanceAfterPayout = item.revealRealPerformanceAfterPayout;
        itemSaved.disableMortgage = item.disableMortgage;
        itemSaved.realPerformanceIntent = item.realPerformanceIntent;
    }


    protected virtual InvestStorageSerializable GetInvestStorage()
    {
        if (_investStorage == null)
        {
            _investStorage = new InvestStorageSerializable();
        }
        return this._investStorage;
    }

    /// <summary>
    /// Selects the entries worth writing: active ones, ones acquired earlier, sold ones, and ones
    /// with story progress.
    /// </summary>
    protected virtual List<InvestData> DisplaySavableInvestments()
    {
        EnsureLoaded();
        List<InvestData> investments = new List<InvestData>();
        foreach ( var item in _investmentsMap)
        {
            // Historical acquisition, sale state, and story progress must
            // survive even if a later toggle returns the current state to None.
            if (InvestmentMade(item.Value) || item.Value.HasBeenAcquired ||
                item.Value.InvestState == InvestStates.Sold || item.Value.StoryProgress.Count > 0)
                investments.Add(item.Value);
        }

        return investments;

    }

    /// <summary>
    /// Advances story nights on every investment in the map, whatever its state.
    /// </summary>
    public void CompleteStoryNight()
    {
        EnsureLoaded();
        foreach (var item in _investmentsMap.Values) item.CompleteStoryNight();
    }

    /// <summary>
    /// Both events require persistent. Load reads the file only if nothing has loaded yet, but it
    /// notifies the debt overview every time.
    /// </summary>
    public void OnMMEvent(MMGameEvent eventType)
    {
        if (eventType.EventName == "Save" && persistent)
        {
            SaveInvestments();
        }

        if (eventType.EventName == "Load" && persistent)
        {
            if (!_loaded) LoadInvestments();
            DebtOverviewService.NotifyDebtChanged();
        }
    }

    /// <summary>
    /// Listening is tied to the enabled state, so a disabled component misses Save and Load events.
    /// </summary>
    protected virtual void OnEnable()
    {
        this.MMEventStartListening<MMGameEvent>();
    }

    protected virtual void OnDisable()
    {
        this.MMEventStopListening<MMGameEvent>();
    }
}
