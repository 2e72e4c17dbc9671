/*
 * Runs the player's investment economy: buying assets from NPCs through dialogue Lua calls, bank
 * actions (mortgage, sell, contribute) arriving as BankEvents, and the nightly payout when a Night
 * TimeOfDayEvent fires. A purchase sets shared scratch state (_currentNPC, _currentInvestData,
 * _investMoney) that later helpers read, so the entry method must set it before OnInvestmentMade,
 * CanInvest or TakeMoneyFromInventory run. Nightly payouts go through MoneyInvestmentManager,
 * credit or debit the wallet, and update the running totals shown by UpdateUI. OnSave and OnLoad
 * persist those totals as JSON. Every wallet change is queued as an analytics record and posted a
 * frame later with a reconstructed running balance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GallaTix.GarsaTo.Gameplay.Level3;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Receives three event types through the OnMMEvent overloads; listening starts in OnEnable and
/// stops in OnDisable, so events sent while the component is disabled are not seen.
/// </summary>
public class InvestController : MMPersistentBase, MMEventListener<BankEvent>, MMEventListener<TimeOfDayEvent>, MMEventListener<DropValuEvent>
{
    /// <summary>
    /// One queued analytics record. It holds only what the flush needs to rebuild a per-currency
    /// running balance and post the transaction.
    /// </summary>
    private struct PendingBankTransaction
    {
        public TransactionBankTypes Type;
        public MoneyType CurrencyType;
        public ActionType Action;
        public int Value;
    }

    /// <summary>
    /// Records added in the same frame are batched here until
    /// FlushBankTransactionsAfterInventoryUpdate posts them in insertion order and clears the list.
    /// </summary>
    private readonly List<PendingBankTransaction> _pendingBankTransactions = new List<PendingBankTransaction>();
    /// <summary>
    /// True while a flush coroutine is pending, so a burst of ReportTransaction calls starts only
    /// one coroutine.
    /// </summary>
    private bool _bankFlushScheduled;

    [Header("Dependencies")]
    [SerializeField] private MoneyHandler moneyHandler;
    [SerializeField] private InvestUIController investUIController;
    [SerializeField] private Transform npcTransformParent;
    [SerializeField] private BankManager bankManager;
    [SerializeField] private BankLoanManager bankLoanManager;
    [SerializeField] private Text investMoneyText;
    [SerializeField] private Text dailyEarningsText;
    [SerializeField] private Text totalEarningsText;
    [SerializeField] private int initialInvestment;

    [Header("Settings")]
    [SerializeField] private InvestSettingsSO settings;

    [Header("Testing")]
    [SerializeField] private NPCInvestSO npcInvestSO;

    /// <summary>
    /// Fetched from the same GameObject in Awake. Nightly payouts, selling, opening the bank and
    /// purchases all depend on it being present.
    /// </summary>
    private MoneyInvestmentManager _investmentManager;
    private InventoryInvestmentUIController _inventoryInvestmentUIController;
    private Inventory _itemToTakeInventory;
    private Inventory _itemToGiveInventory;
    private Inventory _investmentInventory;
    /// <summary>
    /// The shop item for the current NPC, looked up from settings. Awake seeds it with a blank
    /// instance so it is not null before the first lookup.
    /// </summary>
    private InvestmentItem _currentInvestData;
    /// <summary>
    /// Overwritten by every Lua entry point (purchase, earnings adjustment, market state,
    /// resilience), so the last NPC named by dialogue is the one later purchase steps act on.
    /// </summary>
    private NPCInvestSO _currentNPC;
    private InvestmentCharacter[] _investmentDialogueActors;
    /// <summary>
    /// Maps an actor name to its InvestmentCharacter, so minimap icons can be switched on when that
    /// NPC's investment is bought.
    /// </summary>
    private Dictionary<string, InvestmentCharacter> _investmentCharacterMap;
    /// <summary>
    /// Seeded from settings.maxLoanRate, passed into every nightly calculation, saved and loaded,
    /// and exposed as LegacyProgressForMigration.
    /// </summary>
    private int _loanRate;
    private bool _legacyProgressRestored;
    /// <summary>
    /// The save id that was active when OnLoad ran. LegacyProgressRestored compares it with the
    /// current save id, so switching saves makes the flag read false without being cleared.
    /// </summary>
    private string _legacyProgressSaveId;

    /// <summary>
    /// Scratch amount for the operation in progress: the purchase price during a buy, or the
    /// clamped amount during a contribution. CanInvest and both TakeMoneyFromInventory overloads
    /// read it.
    /// </summary>
    private int _investMoney;
    /// <summary>
    /// _dailyPerformance and _dailyDebt are replaced each night, while _totalEarnings and
    /// _totalDebt keep accumulating across nights and through save and load.
    /// </summary>
    private int _currentDailyEarnings;
    private int _totalInvestmentMoney;
    private int _dailyPerformance;
    private int _totalEarnings;
    private int _dailyDebt;
    private int _totalDebt;
    private int _totalNetPerformance;
    private int _interestRate;
    private bool _fakeInvest;
    /// <summary>
    /// Both flags are persisted, so the starter intro and the one-time tutorial line in the nightly
    /// recap appear at most once per save.
    /// </summary>
    private bool _starterAssetIntroShown;
    private bool _starterReturnTutorialShown;

    [Header("Audio")]
    [SerializeField] private AudioSource _audioSource;
    [SerializeField] private AudioClip _audioMoney;

    /// <summary>
    /// Set only by the string overload of UserInvestMoneyCharacter; OnInvestmentMade measures
    /// decision time from it.
    /// </summary>
    private DateTime _decisionStartTime;
    public int LegacyProgressForMigration => _loanRate;
    /// <summary>
    /// True only after OnLoad has run for the save that is active now.
    /// </summary>
    public bool LegacyProgressRestored => _legacyProgressRestored
        && _legacyProgressSaveId == GameDataSaveLoaderController.SaveId;

    /// <summary>
    /// Builds the NPC lookup and hides every collected character's minimap icon until its
    /// investment is bought. ResolveDependencies runs first so npcTransformParent can be inferred
    /// before the characters are gathered.
    /// </summary>
    private void Awake()
    {
        _currentInvestData = ScriptableObject.CreateInstance<InvestmentItem>();
        _investmentCharacterMap = new Dictionary<string, InvestmentCharacter>();
        ResolveDependencies();
        // Children of npcTransformParent are searched, inactive ones included. Without a parent,
        // every InvestmentCharacter in the scene is used.
        _investmentDialogueActors = npcTransformParent != null
            ? npcTransformParent.GetComponentsInChildren<InvestmentCharacter>(true)
            : FindObjectsOfType<InvestmentCharacter>(true);
        _investmentManager = GetComponent<MoneyInvestmentManager>();
        ResolveInventoryInvestmentUIController();
        // Without settings the loan rate starts at 0 until OnLoad supplies a saved one.
        _loanRate = settings != null ? settings.maxLoanRate : 0;
        _fakeInvest = false;

        foreach(var character in _investmentDialogueActors)
        {
            // Characters with no actor data cannot be keyed and are skipped entirely, which leaves
            // their icons untouched.
            if (character == null || character.InvestmentActor == null)
            {
                continue;
            }

            // When several characters share an actor name, the first one gathered wins and later
            // ones are not mapped.
            if (!_investmentCharacterMap.ContainsKey(character.InvestmentActor.actor))
            {
                _investmentCharacterMap.Add(character.InvestmentActor.actor, character);
            }

            character.SetActiveMinimapIcon(false);
        }

    }

    /// <summary>
    /// The manager is initialized with settings only when both exist; otherwise this step is
    /// skipped without a warning.
    /// </summary>
    private void Start()
    {
        if (_investmentManager != null && settings != null)
        {
            _investmentManager.Initialize(settings);
        }
    }

    /// <summary>
    /// Nightly settlement. The market climate advances once, from the active list, before any
    /// return is computed. Investments are then split by currency handling: if any devaluation-type
    /// investment is active, the split path runs; otherwise the whole list is settled in common
    /// money. For example, with three active investments of which one is devaluation-type, two go
    /// to the manager's common calculation and one is settled on its own.
    /// </summary>
    private void UserInvestMoneyAtNight(int currentDay)
    {
        // Re-resolves references each night so objects that appear after Awake are picked up; a
        // missing money handler stops the whole payout.
        ResolveDependencies();
        if (_investmentManager == null || moneyHandler == null)
        {
            Debug.LogWarning("[InvestController] Nightly investment skipped because investment or money dependencies are missing.", this);
            return;
        }

        List<InvestData> activeInvestmentsTonight = _investmentManager.DisplayCurrentInvestments();
        MarketClimate nightClimate = _investmentManager.AdvanceMarketClimate(activeInvestmentsTonight);
        if (nightClimate != MarketClimate.Neutral)
        {
            Debug.Log($"[InvestController] Market climate active tonight: {nightClimate}", this);
        }

        var commonNightlyInvestments = new List<InvestData>();
        var orcDevaluationPayouts = new List<InvestData>();
        foreach (var activeInvestment in activeInvestmentsTonight)
        {
            if (InvestmentCurrencySettlementCalculator.IsCurrencyDevaluationInvestment(activeInvestment))
            {
                orcDevaluationPayouts.Add(activeInvestment);
            }
            else
            {
                commonNightlyInvestments.Add(activeInvestment);
            }
        }

        if (orcDevaluationPayouts.Count > 0)
        {
            UserInvestMoneyAtNightSplitByCurrency(currentDay, commonNightlyInvestments, orcDevaluationPayouts, nightClimate);
            return;
        }

        // Fills the manager's ExpectedGrossReturn, ActualGrossReturn, DailyDebt, DailyEarned,
        // LoanRate and LastPerformanceResults. Those are read right after this call and by the
        // alert and lifetime helpers below, so this call must come first.
        _investmentManager.DailyEarnedCalculationForItems(commonNightlyInvestments, _loanRate, nightClimate);
        int expectedGrossReturn = _investmentManager.ExpectedGrossReturn;
        int actualGrossReturn = _investmentManager.ActualGrossReturn;
        int dailyDebt = _investmentManager.DailyDebt;
        int netReturn = _investmentManager.DailyEarned;
        int performedLoanRate = _investmentManager.LoanRate;

        // The net amount (gross minus debt, as the manager computes it) is what actually moves the
        // wallet; a negative net removes money.
        ApplyNightlyNetToInventory(netReturn);
        Level3CurrencyConversionPromptController.Instance?.SetCurrentDay(currentDay);
        Level3CurrencyConversionPromptController.Instance?.PromptAfterInvestmentIncome(netReturn);
        // The daily figure is replaced and reported, while the total only grows; lifetime and
        // per-day numbers are then written onto each investment from the same results.
        AddToDailyEarnings(actualGrossReturn);
        AddToTotalEarnings(actualGrossReturn);
        AccumulateLifetimeEarnings();
        AddToDialyDebt(dailyDebt);
        AddToTotalDebt(dailyDebt);
        AddToInterestRate(performedLoanRate);
        // Debt is reported as a separate cash-out record only when there is any, because
        // ReportTransaction drops zero values anyway.
        if (dailyDebt > 0)
        {
            ReportTransaction(TransactionBankTypes.Debt, MoneyType.Common, ActionType.CashOut, dailyDebt);
        }

        if (_audioSource != null && _audioMoney != null)
        {
            _audioSource.PlayOneShot(_audioMoney);
        }

        // Alerts are built from LastPerformanceResults of tonight's calculation, so they must run
        // before CompleteStoryNight and before any other calculation replaces those results.
        TriggerNightlyFinancialAlertEntries(currentDay, dailyDebt);
        _investmentManager.CompleteStoryNight();
        ShowNightlyInvestmentRecap(expectedGrossReturn, actualGrossReturn, dailyDebt, netReturn);

        UpdateUI();
    }

    /// <summary>
    /// Same common-money settlement as the single-currency path, followed by individual settlement
    /// of devaluation-type investments. Because the common path calls AddToDailyEarnings first and
    /// that replaces _dailyPerformance, the Orc credits added afterwards in
    /// CreditSettlementToWallet stack on top of tonight's common figure.
    /// </summary>
    private void UserInvestMoneyAtNightSplitByCurrency(
        int currentDay,
        List<InvestData> commonInvestments,
        List<InvestData> orcDevaluationInvestments,
        MarketClimate nightClimate)
    {
        _investmentManager.DailyEarnedCalculationForItems(commonInvestments, _loanRate, nightClimate);
        int expectedGrossReturn = _investmentManager.ExpectedGrossReturn;
        int actualGrossReturn = _investmentManager.ActualGrossReturn;
        int dailyDebt = _investmentManager.DailyDebt;
        int netReturn = _investmentManager.DailyEarned;
        int performedLoanRate = _investmentManager.LoanRate;

        ApplyNightlyNetToInventory(netReturn);
        Level3CurrencyConversionPromptController.Instance?.SetCurrentDay(currentDay);
        Level3CurrencyConversionPromptController.Instance?.PromptAfterInvestmentIncome(netReturn);
        AddToDailyEarnings(actualGrossReturn);
        AddToTotalEarnings(actualGrossReturn);
        AccumulateLifetimeEarnings();
        AddToDialyDebt(dailyDebt);
        AddToTotalDebt(dailyDebt);
        AddToInterestRate(performedLoanRate);
        if (dailyDebt > 0)
        {
            ReportTransaction(TransactionBankTypes.Debt, MoneyType.Common, ActionType.CashOut, dailyDebt);
        }

        // Without the economy controller, devaluation-type investments receive no payout tonight;
        // the common part has already been paid.
        var economy = Level3EconomyStateController.Instance;
        if (economy != null)
        {
            // The economy day is advanced or confirmed for this night. The payout day recorded
            // after processing keeps a second night event on the same economy day from paying the
            // Orc investments again.
            int economyDay = economy.EnsureAdvancedForNightEvent(currentDay);
            if (economy.LastInvestmentPayoutDay != economyDay)
            {
                ProcessOrcDevaluationInvestmentPayouts(currentDay, economyDay, orcDevaluationInvestments, nightClimate);
                economy.MarkInvestmentPayoutProcessed(economyDay);
            }
        }

        if (_audioSource != null && _audioMoney != null)
        {
            _audioSource.PlayOneShot(_audioMoney);
        }

        TriggerNightlyFinancialAlertEntries(currentDay, dailyDebt);
        _investmentManager.CompleteStoryNight();
        ShowNightlyInvestmentRecap(expectedGrossReturn, actualGrossReturn, dailyDebt, netReturn);

        UpdateUI();
    }

    /// <summary>
    /// Settles each devaluation-type investment one by one: it resolves tonight's return under the
    /// climate, converts the expected return into a common baseline, settles the actual return at
    /// the economy day, credits the wallet, records lifetime and daily performance, and then raises
    /// the alert, the tutorial and, if the investment is flagged, the recap.
    /// </summary>
    private void ProcessOrcDevaluationInvestmentPayouts(
        int currentDay,
        int economyDay,
        List<InvestData> orcDevaluationInvestments,
        MarketClimate nightClimate)
    {
        if (orcDevaluationInvestments == null)
        {
            return;
        }

        for (int i = 0; i < orcDevaluationInvestments.Count; i++)
        {
            var investment = orcDevaluationInvestments[i];
            // Null entries are skipped so one bad slot does not stop the other payouts.
            if (investment == null)
            {
                continue;
            }

            var result = investment.ResolveNightlyReturn(nightClimate);
            // The baseline is taken with day 0 and no extra context, while the real payout is
            // settled at economyDay. The alert shows these two side by side as estimated and gross
            // value in common money.
            int expectedCommonBaseline = InvestmentCurrencySettlementCalculator.GetCommonEquivalentAtProfileDay(
                result.expectedGrossReturn,
                0,
                null);
            var settlement = InvestmentCurrencySettlementCalculator.SettleOrcPayout(
                investment,
                result.actualGrossReturn,
                economyDay,
                expectedCommonBaseline,
                null);

            // Performance credits also add the common-equivalent value into the daily and total
            // earnings in CreditSettlementToWallet.
            CreditSettlementToWallet(settlement, TransactionBankTypes.Performance);
            investment.AddLifetimeEarned(result.actualGrossReturn);
            investment.RecordDailyPerformance(result.actualGrossReturn);
            TriggerOrcFinancialAlertEntry(currentDay, investment, result, settlement, expectedCommonBaseline);
            TryTriggerFirstBadOrcPayoutTutorial(investment, settlement);

            if (investment.revealRealPerformanceAfterPayout)
            {
                ShowOrcInvestmentRecap(investment, settlement);
            }
        }
    }

    /// <summary>
    /// Emits one payout alert per result with a positive actual return. Tonight's whole debt is
    /// attached to the first emitted entry only, so adding up all entries counts it once. For
    /// example, with returns 10, 0 and 5 and a debt of 4, two alerts are sent: (gross 10, debt 4)
    /// and (gross 5, debt 0). NetCommon repeats the gross amount and does not subtract the debt.
    /// </summary>
    private void TriggerNightlyFinancialAlertEntries(int currentDay, int dailyDebt)
    {
        if (_investmentManager == null || _investmentManager.LastPerformanceResults == null)
        {
            return;
        }

        bool debtAttached = false;
        foreach (var result in _investmentManager.LastPerformanceResults)
        {
            // Zero or negative returns produce no alert, and the debt stays unattached until the
            // first positive entry.
            if (result == null || result.investment == null || result.actualGrossReturn <= 0)
            {
                continue;
            }

            // The display name falls back from the item name to the NPC name and then to a fixed
            // label.
            FinancialAlertPayoutEvent.Trigger(currentDay, new FinancialAlertEntry
            {
                EntryType = FinancialAlertEntryType.NPCInvestment,
                Name = !string.IsNullOrWhiteSpace(result.investment.ItemName)
                    ? result.investment.ItemName
                    : result.investment.npc != null ? result.investment.npc.npcName : "Inversion",
                Icon = result.investment.ItemSprite,
                GrossCommon = result.actualGrossReturn,
                DebtCommon = debtAttached ? 0 : dailyDebt,
                NetCommon = result.actualGrossReturn,
                EstimatedCommon = result.expectedGrossReturn,
                MarketState = result.marketState,
                IsOrcContext = result.investment.moneyInventory == MoneyType.Orc
            });
            debtAttached = true;
        }
    }

    /// <summary>
    /// Alert for one settled Orc payout. Gross and net carry the common-equivalent value, debt is
    /// always 0, and the estimate is the common baseline. Nothing is sent when the settlement
    /// credited nothing.
    /// </summary>
    private void TriggerOrcFinancialAlertEntry(
        int currentDay,
        InvestData investment,
        InvestmentNightlyResult result,
        InvestmentCurrencySettlement settlement,
        int expectedCommonBaseline)
    {
        if (investment == null || settlement.creditedAmount <= 0)
        {
            return;
        }

        // The market state comes from tonight's result when it exists, otherwise from the
        // investment's current state.
        FinancialAlertPayoutEvent.Trigger(currentDay, new FinancialAlertEntry
        {
            EntryType = FinancialAlertEntryType.NPCInvestment,
            Name = !string.IsNullOrWhiteSpace(investment.ItemName)
                ? investment.ItemName
                : investment.npc != null ? investment.npc.npcName : "Inversion Orc",
            Icon = investment.ItemSprite,
            GrossCommon = settlement.commonEquivalent,
            DebtCommon = 0,
            NetCommon = settlement.commonEquivalent,
            EstimatedCommon = expectedCommonBaseline,
            MarketState = result != null ? result.marketState : investment.MarketState,
            IsOrcContext = true
        });
    }


    /// <summary>
    /// Lua entry point for buying by NPC name. It starts the decision timer, then resolves the NPC
    /// through settings, which must be assigned. A name with no match reaches the other overload as
    /// null and is only logged there.
    /// </summary>
    public void UserInvestMoneyCharacter(string npcName)
    {
        _decisionStartTime = DateTime.Now;
        _currentNPC = settings.GetInvestData(npcName);
        Debug.Log($"[InvestController] UserInvestMoneyCharacter name={npcName} npc={(_currentNPC != null ? _currentNPC.npcName : "null")} manager={name} instance={GetInstanceID()}", this);
        UserInvestMoneyCharacter(_currentNPC);
    }

    /// <summary>
    /// Lua passes numbers as double; the cast truncates toward zero, so 2.9 becomes 2 and -1.5
    /// becomes -1. The change is applied to the settings item's investData and, when the manager
    /// tracks this NPC, to the manager's record too. It also leaves _currentNPC and
    /// _currentInvestData pointing at this NPC.
    /// </summary>
    public void UpdateInvestDailyEarnings(string npcName, double increase){
        _currentNPC = settings.GetInvestData(npcName);
        _currentInvestData = settings.GetInvestData(_currentNPC);
        if (_currentInvestData == null || _currentInvestData.investData == null)
        {
            return;
        }

        _currentInvestData.investData.AdjustExpectedDailyEarned((int)increase);
        ResolveCurrentRuntimeInvestmentData()?.AdjustExpectedDailyEarned((int)increase);
    }

    /// <summary>
    /// State names are parsed case-insensitively, so "bull" and "Bull" resolve to the same enum
    /// value; an unknown name changes nothing and gives no warning.
    /// </summary>
    public void SetInvestmentMarketState(string npcName, string stateName)
    {
        _currentNPC = settings.GetInvestData(npcName);
        _currentInvestData = settings.GetInvestData(_currentNPC);
        if (_currentInvestData == null || _currentInvestData.investData == null)
        {
            return;
        }

        if (Enum.TryParse(stateName, true, out InvestmentMarketState parsedState))
        {
            _currentInvestData.investData.SetMarketState(parsedState);
            ResolveCurrentRuntimeInvestmentData()?.SetMarketState(parsedState);
        }
    }

    /// <summary>
    /// Truncates the Lua delta like UpdateInvestDailyEarnings and applies it to both the settings
    /// record and any tracked runtime record.
    /// </summary>
    public void AdjustInvestmentResilience(string npcName, double delta)
    {
        _currentNPC = settings.GetInvestData(npcName);
        _currentInvestData = settings.GetInvestData(_currentNPC);
        if (_currentInvestData == null || _currentInvestData.investData == null)
        {
            return;
        }

        _currentInvestData.investData.AdjustMarketResilience((int)delta);
        ResolveCurrentRuntimeInvestmentData()?.AdjustMarketResilience((int)delta);
    }

    /// <summary>
    /// Math.Sign reduces the direction to -1, 0 or 1, so 3.7 steps once upward and 0 does not step;
    /// a NaN argument makes Math.Sign throw ArithmeticException.
    /// </summary>
    public void StepInvestmentMarketState(string npcName, double direction)
    {
        _currentNPC = settings.GetInvestData(npcName);
        _currentInvestData = settings.GetInvestData(_currentNPC);
        if (_currentInvestData == null || _currentInvestData.investData == null)
        {
            return;
        }

        _currentInvestData.investData.StepMarketState(Math.Sign(direction));
        ResolveCurrentRuntimeInvestmentData()?.StepMarketState(Math.Sign(direction));
    }

    public void GetProgressRate(float variable)
    {
        DialogueLua.SetVariable("InterestRate", 15);
    }

    /// <summary>
    /// The progress value is scaled by 100 and rounded to the nearest integer before it is stored,
    /// so 0.456 becomes 46.
    /// </summary>
    public void GetCurrentProgress(float variable)
    {
        DialogueLua.SetVariable("CurrentWealth", Mathf.RoundToInt(StoryProgressService.Refresh() * 100f));
    }

    /// <summary>
    /// Prepares a purchase. It stores the NPC and item, reads price, fake flag and projected return
    /// from the manager's tracked record (falling back to the settings template), looks up the
    /// inventories for items to give or take, and then runs OnInvestmentMade. LevelManager.Instance
    /// must have at least one player, because player 0's id is used.
    /// </summary>
    public void UserInvestMoneyCharacter(NPCInvestSO npc)
    {
        if (npc == null)
        {
            Debug.LogWarning($"[InvestController] UserInvestMoneyCharacter received null NPC. manager={name} instance={GetInstanceID()}", this);
            return;
        }

        _currentNPC = npc;
        string playerID = LevelManager.Instance.Players[0].PlayerID;
        _currentInvestData = settings.GetInvestData(npc);
        if (_currentInvestData == null || _currentInvestData.investData == null)
        {
            Debug.LogWarning($"[InvestController] No investment item found for npc={npc.npcName}. manager={name} instance={GetInstanceID()}", this);
            return;
        }

        // The tracked record is preferred so that Lua adjustments and the recorded state of a
        // previous purchase are reflected in the price.
        InvestData currentRuntimeInvestment = ResolveCurrentRuntimeInvestmentData() ?? _currentInvestData.investData;
        _investMoney = currentRuntimeInvestment.GetPurchasePrice();
        _fakeInvest = currentRuntimeInvestment.fakeInvestment;
        _currentDailyEarnings = currentRuntimeInvestment.GetProjectedReturnEstimate();
        Debug.Log($"[InvestController] Prepared investment npc={npc.npcName} item={_currentInvestData.ItemID} cost={_investMoney} fake={_fakeInvest} commonMoney={(moneyHandler != null ? moneyHandler.CoinsQuantity : -1)} orcMoney={(moneyHandler != null ? moneyHandler.OrcCoinsQuantity : -1)}", this);

        // The inventory is looked up only when the item defines one; GiveItem and
        // TakeItemFromInventory use these cached inventories.
        if (_currentInvestData.investData.itemToTake != null)
        {
            _itemToTakeInventory = Inventory.FindInventory(_currentInvestData.investData.itemToTake.TargetInventoryName, playerID);
        }

        if (_currentInvestData.investData.itemToGive != null)
        {
            _itemToGiveInventory = Inventory.FindInventory(_currentInvestData.investData.itemToGive.TargetInventoryName, playerID);
        }

        OnInvestmentMade();
    }

    public void BankLoan(float moneyLoan, float interestRate)
    {
        OpenBank();
    }

    /// <summary>
    /// Opens the bank store with the manager's current investment list; it refuses and logs a
    /// warning when either reference cannot be found.
    /// </summary>
    public void OpenBank()
    {
        ResolveDependencies();
        if (bankManager == null || _investmentManager == null)
        {
            Debug.LogWarning("[InvestController] Cannot open bank because bank or investment dependencies are missing.", this);
            return;
        }

        bankManager.OpenBankStore(_investmentManager.DisplayCurrentInvestments());
    }

    /// <summary>
    /// Showing passes the current investments and the common coin count to the panel; hiding only
    /// closes it. The panel reference is re-resolved on each call.
    /// </summary>
    public void ShowInvestmentOnInventory(bool show)
    {
        ResolveInventoryInvestmentUIController();

        if (_inventoryInvestmentUIController == null)
        {
            Debug.LogWarning("InvestController could not find an InventoryInvestmentUIController for the inventory investment section.", this);
            return;
        }

        if (show)
        {
            // This line uses _investmentManager without a check, so the manager must exist
            // whenever the section is shown.
            _inventoryInvestmentUIController.ShowInvestmentInventory(_investmentManager.DisplayCurrentInvestments());
            
            if (moneyHandler != null)
            {
                _inventoryInvestmentUIController.SetCurrentMoney(moneyHandler.CoinsQuantity);
            
            }
            
        }
        else
        {
            _inventoryInvestmentUIController.CloseInventory();

        }

    }

    /// <summary>
    /// Picks the panel in this order: keep a cached InvestmentUIController; otherwise take any
    /// InvestmentUIController found in the scene, even replacing a cached base-type panel;
    /// otherwise keep the cached base-type panel; otherwise use one on this GameObject; otherwise
    /// use any in the scene.
    /// </summary>
    private void ResolveInventoryInvestmentUIController()
    {
        if (_inventoryInvestmentUIController is InvestmentUIController)
        {
            return;
        }

        var investmentUIController = FindObjectOfType<InvestmentUIController>();
        if (investmentUIController != null)
        {
            _inventoryInvestmentUIController = investmentUIController;
            return;
        }

        if (_inventoryInvestmentUIController != null)
        {
            return;
        }

        _inventoryInvestmentUIController = GetComponent<InventoryInvestmentUIController>();
        if (_inventoryInvestmentUIController != null)
        {
            return;
        }

        _inventoryInvestmentUIController = FindObjectOfType<InventoryInvestmentUIController>();
    }

    /// <summary>
    /// Fills only references that are still null, searching inactive objects too, so Inspector
    /// assignments always take precedence. It is called at the start of many operations, so objects
    /// created later are found.
    /// </summary>
    private void ResolveDependencies()
    {
        if (moneyHandler == null)
        {
            moneyHandler = FindObjectOfType<MoneyHandler>(true);
        }

        if (investUIController == null)
        {
            investUIController = FindObjectOfType<InvestUIController>(true);
        }

        if (bankManager == null)
        {
            bankManager = FindObjectOfType<BankManager>(true);
        }

        if (bankLoanManager == null)
        {
            bankLoanManager = FindObjectOfType<BankLoanManager>(true);
        }

        // The NPC parent is taken to be the parent transform of the first InvestmentCharacter the
        // search returns.
        if (npcTransformParent == null)
        {
            var investmentCharacter = FindObjectOfType<InvestmentCharacter>(true);
            if (investmentCharacter != null)
            {
                npcTransformParent = investmentCharacter.transform.parent;
            }
        }
    }

    /// <summary>
    /// Mortgages an investment unless it is the starter asset or has mortgages disabled. When a
    /// BankLoanManager exists, the loan request against the investment as collateral replaces the
    /// old path entirely, whether or not it succeeds. Only the principal of a granted loan is
    /// reported.
    /// </summary>
    private void MortgageInvestment(InvestData invest)
    {
        if (invest == null)
        {
            return;
        }

        if (invest.starterInvestment)
        {
            return;
        }

        if (invest.disableMortgage)
        {
            return;
        }

        ResolveDependencies();

        if (bankLoanManager != null)
        {
            // The request needs the NPC name as the collateral key, so an investment with no NPC
            // cannot be mortgaged through the loan manager.
            if (invest.npc != null
                && bankLoanManager.TryRequestLoan(BankCollateralType.Investment, invest.npc.npcName, int.MaxValue, 0, out BankLoanSave loan))
            {
                if (bankManager != null)
                {
                    bankManager.OpenBankStore(_investmentManager.DisplayCurrentInvestments());
                }

                ReportTransaction(TransactionBankTypes.Mortgage, MoneyType.Common, ActionType.CashIn, loan.principal);
            }

            return;
        }

        // Path without a loan manager: the state becomes Mortgaged, the bank view refreshes, and
        // the mortgage value is credited to common money and reported.
        _investmentManager.SetInvestmentState(invest.npc, InvestStates.Mortgaged);
        if (bankManager != null)
        {
            bankManager.OpenBankStore(_investmentManager.DisplayCurrentInvestments());
        }

        AddMoneyToInventory(invest.GetMortgagedExpense());
        ReportTransaction(TransactionBankTypes.Mortgage, MoneyType.Common, ActionType.CashIn, invest.GetMortgagedExpense());
    }

    /// <summary>
    /// Sells only investments in the Bought state and refuses while an active loan uses the
    /// investment as collateral. The sell value is computed and stored before RestartInvestment and
    /// the change to Sold. Devaluation-type investments are credited through the currency
    /// settlement; all others are credited in common money.
    /// </summary>
    private void SellInvestment(InvestData invest)
    {
        if (invest == null || invest.InvestState != InvestStates.Bought)
        {
            return;
        }

        ResolveDependencies();
        if (bankLoanManager != null
            && invest.npc != null
            && bankLoanManager.FindActiveLoan(BankCollateralType.Investment, invest.npc.npcName) != null)
        {
            return;
        }

        int investmentSellValue = _investmentManager.InvestmentSoldCalculator(invest);
        invest.SetLastSellPrice(investmentSellValue);
        invest.RestartInvestment();
        _investmentManager.SetInvestmentState(invest.npc, InvestStates.Sold);

        _inventoryInvestmentUIController.ShowInvestmentInventory(_investmentManager.DisplayCurrentInvestments());
        if (InvestmentCurrencySettlementCalculator.IsCurrencyDevaluationInvestment(invest))
        {
            // The economy day comes from the economy controller when it exists, otherwise from the
            // inflation controller with 0 as the fallback value.
            int economyDay = Level3EconomyStateController.Instance != null
                ? Level3EconomyStateController.Instance.CurrentDay
                : Level3InflationController.GetCurrentDayOrFallback(0);
            var settlement = InvestmentCurrencySettlementCalculator.SettleOrcSellValue(
                invest,
                investmentSellValue,
                economyDay);
            CreditSettlementToWallet(settlement, TransactionBankTypes.Sell);
        }
        else
        {
            AddMoneyToInventory(investmentSellValue);
            ReportTransaction(TransactionBankTypes.Sell, MoneyType.Common, ActionType.CashIn, investmentSellValue);
        }

        // The quest is moved back to the state recorded before purchase, and a Save game event
        // follows the sale.
        QuestEvent.Trigger(invest.stateBeforeBuy, invest.questName);
        MMGameEvent.Trigger("Save");

    }

    /// <summary>
    /// Turns a pending contribution request into a payment. The request in SingleDayContribute is
    /// always cleared first, so a request on an investment that is not Bought is dropped. The
    /// amount is limited by the wallet and the remaining daily cap. For example, a request of 50
    /// with 30 coins, a cap of 100 and 80 already given leaves 20 remaining, so min(30, 20) = 20 is
    /// paid.
    /// </summary>
    private void ContributeToInvestment(InvestData invest)
    {
        if (invest == null || moneyHandler == null)
        {
            return;
        }

        int priceToContribute = invest.SingleDayContribute;
        invest.SetSingleDayContribute(0);

        if (invest.InvestState != InvestStates.Bought)
        {
            return;
        }

        int currentMoney = invest.moneyInventory == MoneyType.Orc ? moneyHandler.OrcCoinsQuantity : moneyHandler.CoinsQuantity;
        int remainingContribution = Mathf.Max(0, invest.maxDailyContribute - invest.DailyContribute);
        // A zero or negative request clamps to 0, and so does a full daily cap; the early return
        // below then skips all money movement.
        _investMoney = Mathf.Clamp(priceToContribute, 0, Mathf.Min(currentMoney, remainingContribution));

        if (_investMoney <= 0)
        {
            return;
        }

        // This overload charges _investMoney in the investment's own currency, so _investMoney
        // must hold the clamped amount before this call.
        TakeMoneyFromInventory(invest);

        invest.SetDailyContribute(_investMoney);

        // SingleDayContribute is set back to the amount actually paid, and the transaction below
        // reports that value.
        invest.SetSingleDayContribute(_investMoney);

        _inventoryInvestmentUIController.ShowInvestmentInventory(_investmentManager.DisplayCurrentInvestments());
        _inventoryInvestmentUIController.SetCurrentMoney(moneyHandler.CoinsQuantity);
        
        ReportTransaction(TransactionBankTypes.Contribute, invest.moneyInventory, ActionType.CashOut, invest.SingleDayContribute);

        OnSave();

    }

    /// <summary>
    /// Looks the icon up by actor name. For a name missing from the map, the first gathered
    /// character's icon is toggled instead, which requires at least one character to have been
    /// gathered in Awake.
    /// </summary>
    private void SetActiveInvestmentCharacterIcon(string actor, bool isActive)
    {
        if (_investmentCharacterMap.ContainsKey(actor))
        {
            _investmentCharacterMap[actor].SetActiveMinimapIcon(isActive);
        }

        else
        {
            _investmentDialogueActors[0].SetActiveMinimapIcon(isActive);
        }
    }

    /// <summary>
    /// Completes a purchase. It does nothing when the manager has no record for the NPC or the
    /// asset is already Bought or Mortgaged, so repeating the dialogue cannot buy twice. Free
    /// starter assets skip both the money check and the charge. Real assets become Bought and are
    /// reported as a win. Fake assets are still paid for and reported as a scam: they are either
    /// kept as Bought or the item to take is removed. Decision time and save happen only on
    /// success.
    /// </summary>
    private void OnInvestmentMade()
    {
        InvestData currentEditableInvestment = ResolveCurrentRuntimeInvestmentData();
        if (currentEditableInvestment == null
            || currentEditableInvestment.InvestState == InvestStates.Bought
            || currentEditableInvestment.InvestState == InvestStates.Mortgaged)
        {
            return;
        }

        // The price is read again from the tracked record at this point, replacing the value
        // prepared by the caller.
        _investMoney = currentEditableInvestment.GetPurchasePrice();
        bool freeStarterAcquisition = currentEditableInvestment.IsFreeStarterAcquisition;
        bool canInvest = freeStarterAcquisition || CanInvest();
        Debug.Log($"[InvestController] OnInvestmentMade npc={(_currentNPC != null ? _currentNPC.npcName : "null")} canInvest={canInvest} freeStarter={freeStarterAcquisition} cost={_investMoney} currentCommonMoney={(moneyHandler != null ? moneyHandler.CoinsQuantity : -1)} moneyType={(_currentInvestData != null ? _currentInvestData.investData.moneyInventory.ToString() : "null")} manager={name} instance={GetInstanceID()}", this);
        if(canInvest){
            if (!freeStarterAcquisition)
            {
                TakeMoneyFromInventory();
            }
            GiveItem();
            SetActiveInvestmentCharacterIcon(_currentInvestData.investData.npc.npcName, true);
            // Evaluated once before the branch, but only the fake branch uses it.
            bool keepFakeInvestmentInPortfolio = ShouldKeepFakeInvestmentInPortfolio();
            if (!_fakeInvest)
            {
                // The acquisition price and the portfolio total are recorded before the state
                // change, so the manager sees the new total when the investment becomes Bought.
                currentEditableInvestment.RecordAcquisition(_investMoney);
                AddToTotalInvestment(_investMoney);
                _investmentManager.SetInvestmentState(_currentNPC, InvestStates.Bought);
                Debug.Log($"[InvestController] Bought investment npc={(_currentNPC != null ? _currentNPC.npcName : "null")} currentCount={_investmentManager.DisplayCurrentInvestments().Count} manager={name} instance={GetInstanceID()}", this);
                RefreshInvestmentInventoryIfVisible();
                if (!freeStarterAcquisition)
                {
                    ReportTransaction(TransactionBankTypes.Investment, _currentInvestData.investData.moneyInventory, ActionType.CashOut, _investMoney);
                }
                ReportAction("Investment", "Win");
            }
            else
            {
                if (keepFakeInvestmentInPortfolio)
                {
                    currentEditableInvestment.RecordAcquisition(_investMoney);
                    AddToTotalInvestment(_investMoney);
                    _investmentManager.SetInvestmentState(_currentNPC, InvestStates.Bought);
                    Debug.Log($"[InvestController] Bought fake portfolio investment npc={(_currentNPC != null ? _currentNPC.npcName : "null")} currentCount={_investmentManager.DisplayCurrentInvestments().Count} manager={name} instance={GetInstanceID()}", this);
                    RefreshInvestmentInventoryIfVisible();
                }
                else
                {
                    TakeItemFromInventory();
                }
                ReportTransaction(TransactionBankTypes.Scam, _currentInvestData.investData.moneyInventory, ActionType.CashOut, _investMoney);
                ReportAction("Investment", "Lose");
            }

            // Elapsed time since the string entry point recorded _decisionStartTime; a purchase
            // started through the NPCInvestSO overload measures from the previously stored time.
            TimeSpan decisionTime = DateTime.Now - _decisionStartTime;
            ReportInvestmentDecisionTime(decisionTime);
            OnSave();

        }
        else
        {
            // Shown only when money is short, since already-owned assets returned earlier.
            ShowInvestmentBlockedMessage();
        }

        // Runs after both outcomes, so the starter intro flag and the UI refresh also happen on a
        // blocked purchase.
        TryTriggerStarterInvestmentIntro();
        UpdateUI();
    }

    /// <summary>
    /// Keeping a fake asset requires every link to be present and both flags on; otherwise a fake
    /// purchase removes the item to take instead.
    /// </summary>
    private bool ShouldKeepFakeInvestmentInPortfolio()
    {
        return _currentInvestData != null
            && _currentInvestData.investData != null
            && _currentInvestData.investData.fakeInvestment
            && _currentInvestData.investData.keepFakeInvestmentInPortfolio;
    }

    /// <summary>
    /// Returns the manager's own record for the current NPC, or null when there is no manager, no
    /// NPC, or no tracked entry.
    /// </summary>
    private InvestData ResolveCurrentRuntimeInvestmentData()
    {
        if (_investmentManager != null
            && _currentNPC != null
            && _investmentManager.TryGetInvestmentData(_currentNPC, out InvestData investment))
        {
            return investment;
        }

        return null;
    }

    /// <summary>
    /// The amount shown comes from the wallet of the item's currency, and the required amount is
    /// the price held in _investMoney at that moment.
    /// </summary>
    private void ShowInvestmentBlockedMessage()
    {
        if (_currentInvestData == null || _currentInvestData.investData == null)
        {
            return;
        }

        string projectName = _currentNPC != null && !string.IsNullOrEmpty(_currentNPC.npcName)
            ? _currentNPC.npcName
            : _currentInvestData.ItemName;
        int availableMoney = 0;

        if (moneyHandler != null)
        {
            availableMoney = _currentInvestData.investData.moneyInventory == MoneyType.Orc
                ? moneyHandler.OrcCoinsQuantity
                : moneyHandler.CoinsQuantity;
        }

        InvestmentMessageEvent.Trigger(
            $"No tienes dinero suficiente para invertir en {projectName}. Tienes ${availableMoney} y necesitas ${_investMoney}.",
            _currentInvestData.Icon);
    }

    /// <summary>
    /// Only the concrete InvestmentUIController can refresh in place; the base panel type is left
    /// alone. moneyHandler must be present for the coin update.
    /// </summary>
    private void RefreshInvestmentInventoryIfVisible()
    {
        ResolveInventoryInvestmentUIController();

        var investmentUIController = _inventoryInvestmentUIController as InvestmentUIController;
        if (investmentUIController != null)
        {
            investmentUIController.RefreshInventoryIfVisible(_investmentManager.DisplayCurrentInvestments());
            investmentUIController.SetCurrentMoney(moneyHandler.CoinsQuantity);
        }
    }

    private void AddMoneyToInventory(int moneyToAdd)
    {
        moneyHandler.AddMoney(moneyToAdd, ItemSourceType.Reward);
    }

    /// <summary>
    /// A zero net leaves the wallet untouched. A negative net is removed by magnitude, so -12
    /// removes 12 coins.
    /// </summary>
    private void ApplyNightlyNetToInventory(int netAmount)
    {
        if (netAmount > 0)
        {
            moneyHandler.AddMoney(netAmount, ItemSourceType.Reward);
        }
        else if (netAmount < 0)
        {
            moneyHandler.LessMoney(Mathf.Abs(netAmount), ItemSourceType.Reward);
        }
    }

    /// <summary>
    /// Credits a settlement in the currency it came out in and reports the credited nominal amount.
    /// Only Performance settlements also add the common-equivalent value to the daily and total
    /// earnings; sales do not change those totals.
    /// </summary>
    private void CreditSettlementToWallet(InvestmentCurrencySettlement settlement, TransactionBankTypes transactionType)
    {
        if (settlement.creditedAmount <= 0)
        {
            return;
        }

        if (settlement.creditedCurrency == MoneyType.Orc)
        {
            moneyHandler.AddOrcMoney(settlement.creditedAmount, ItemSourceType.Reward);
        }
        else
        {
            moneyHandler.AddMoney(settlement.creditedAmount, ItemSourceType.Reward);
        }

        if (transactionType == TransactionBankTypes.Performance)
        {
            _dailyPerformance += settlement.commonEquivalent;
            _totalEarnings += settlement.commonEquivalent;
        }

        ReportTransaction(transactionType, settlement.creditedCurrency, ActionType.CashIn, settlement.creditedAmount);
    }
    /// <summary>
    /// Charges _investMoney in the current item's currency. Currencies other than Common and Orc
    /// are not charged, and nothing happens without a current item.
    /// </summary>
    private void TakeMoneyFromInventory()
    {
        if(_currentInvestData != null)
        {
            switch (_currentInvestData.investData.moneyInventory)
            {
                case MoneyType.Common:
                    moneyHandler.LessMoney(_investMoney, ItemSourceType.Reward);
                    break;
                case MoneyType.Orc:
                    moneyHandler.LessOrcMoney(_investMoney, ItemSourceType.Reward);
                    break;

            }
        }
        
    }

    /// <summary>
    /// Same charge, but the currency comes from the given investment; the amount still comes from
    /// _investMoney.
    /// </summary>
    private void TakeMoneyFromInventory(InvestData investment)
    {
        if (investment == null)
        {
            return;
        }

        switch (investment.moneyInventory)
        {
            case MoneyType.Common:
                moneyHandler.LessMoney(_investMoney, ItemSourceType.Reward);
                break;
            case MoneyType.Orc:
                moneyHandler.LessOrcMoney(_investMoney, ItemSourceType.Reward);
                break;
        }
    }

    /// <summary>
    /// Keeps the local running total and the manager's copy in step after each recorded
    /// acquisition.
    /// </summary>
    private void AddToTotalInvestment(int totalInvestment)
    {
        _totalInvestmentMoney += totalInvestment;

        _investmentManager.SetTotalInvestment(_totalInvestmentMoney);
    }

    private void SetLoanRate(float percentage)
    {
    }

    private void AddToInvestmentInventory()
    {
        if(_investmentInventory == null)
        {
            string playerID = LevelManager.Instance.Players[0].PlayerID;
            _investmentInventory = Inventory.FindInventory(settings.investmentInventoryName, playerID);
        }

        if(_investmentInventory.InventoryContains(_currentInvestData.ItemID).Count <= 0)
        {
            _investmentInventory.AddItem(_currentInvestData, 1);
        }

    }

    /// <summary>
    /// Finds the investment inventory on first use. When the item is held, it removes the item,
    /// hides its NPC's minimap icon and reports the item's invest amount as cash in; an item that
    /// is not held changes nothing.
    /// </summary>
    public void RemoveInvestmentFromInventory(InvestmentItem investmentItem)
    {
        if (_investmentInventory == null)
        {
            string playerID = LevelManager.Instance.Players[0].PlayerID;
            _investmentInventory = Inventory.FindInventory(settings.investmentInventoryName, playerID);
        }

        if (_investmentInventory.InventoryContains(investmentItem.ItemID).Count >= 1)
        {
            _investmentInventory.RemoveItemByID(investmentItem.ItemID, investmentItem.Quantity);
            SetActiveInvestmentCharacterIcon(investmentItem.investData.npc.npcName, false);
            ReportTransaction(TransactionBankTypes.Investment, investmentItem.investData.moneyInventory, ActionType.CashIn, investmentItem.investData.investMoney);
        }

    }

    /// <summary>
    /// Replaces, rather than adds to, the daily performance, and reports the same gross amount as a
    /// performance cash-in.
    /// </summary>
    private void AddToDailyEarnings(int dailyEarnings)
    {
        _dailyPerformance = dailyEarnings;
        ReportTransaction(TransactionBankTypes.Performance, MoneyType.Common, ActionType.CashIn, dailyEarnings);
    }

    private void AddToTotalEarnings(int amount)
    {
        _totalEarnings += amount;
    }

    /// <summary>
    /// Writes each result's actual gross return into its investment's lifetime total and daily
    /// history; null results or investments are skipped.
    /// </summary>
    private void AccumulateLifetimeEarnings()
    {
        if (_investmentManager == null || _investmentManager.LastPerformanceResults == null)
        {
            return;
        }

        foreach (var result in _investmentManager.LastPerformanceResults)
        {
            if (result == null || result.investment == null)
            {
                continue;
            }

            result.investment.AddLifetimeEarned(result.actualGrossReturn);
            result.investment.RecordDailyPerformance(result.actualGrossReturn);
        }
    }

    /// <summary>
    /// Daily debt and interest rate hold only tonight's value, while total debt keeps growing.
    /// </summary>
    private void AddToDialyDebt(int amount)
    {
        _dailyDebt = amount;
    }

    private void AddToTotalDebt(int amount)
    {
        _totalDebt += amount;
    }
    private void AddToInterestRate(int interestRate)
    {
        _interestRate = interestRate;
    }

    /// <summary>
    /// An inventory Pick event with a negative quantity takes the items away. _itemToTakeInventory
    /// must have been found during purchase preparation.
    /// </summary>
    private void TakeItemFromInventory()
    {
        if(_currentInvestData.investData.itemToTake != null)
        {
            string playerID = LevelManager.Instance.Players[0].PlayerID;
            MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _itemToTakeInventory.name, _currentInvestData.investData.itemToTake, -_currentInvestData.investData.quantityItemToTake, 0, playerID);
        }
        
    }

    /// <summary>
    /// The same Pick event with a positive quantity adds the reward items to the inventory found
    /// during preparation.
    /// </summary>
    private void GiveItem()
    {
        if(_currentInvestData.investData.itemToGive != null)
        {
            string playerID = LevelManager.Instance.Players[0].PlayerID;
            MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _itemToGiveInventory.name, _currentInvestData.investData.itemToGive, _currentInvestData.investData.quantityItemToGive, 0, playerID);
        }
        
    }

    /// <summary>
    /// Compares the wallet of the item's currency with _investMoney; equal amounts pass, so a price
    /// of 100 with 100 coins is allowed and 99 coins is not. Any currency other than Orc is checked
    /// against common coins, and with no current item the answer is false.
    /// </summary>
    private bool CanInvest()
    {
        bool canInvest = false;
        if(_currentInvestData != null)
        {
            switch (_currentInvestData.investData.moneyInventory)
            {
                case MoneyType.Common:
                    canInvest = moneyHandler.CoinsQuantity >= _investMoney;
                    break;
                case MoneyType.Orc:
                    canInvest = moneyHandler.OrcCoinsQuantity >= _investMoney;
                    break;
                default:
                    canInvest = moneyHandler.CoinsQuantity >= _investMoney;
                    break;
            }
        }
        
        
        return canInvest;
    }

    private void UpdateUI()
    {
        ResolveDependencies();
        // Net performance is recomputed from the totals each time, for example 500 earned minus
        // 120 debt gives 380.
        _totalNetPerformance = _totalEarnings - _totalDebt;

        string newDailyPerformance = $"$ {_dailyPerformance}";
        string newTotalEarnings = $"$ {_totalEarnings}";
        string newDailydebt = $"$ {_dailyDebt}";
        string newTotalDebt = $"$ {_totalDebt}";
        string newTotalNetPerformance = $"$ {_totalNetPerformance}";
        string newLoanRate = $"Ver contrato";

        if (investUIController != null)
        {
            investUIController.ShowDialyPerformance(newDailyPerformance);
            investUIController.ShowTotalEarnings(newTotalEarnings);
            investUIController.ShowDailyDebt(newDailydebt);
            investUIController.ShowTotalDebt(newTotalDebt);
            investUIController.ShowTotalNetPerformance(newTotalNetPerformance);
            investUIController.ShowLoanRate(newLoanRate);
        }
        else
        {
            Debug.LogWarning("[InvestController] Investment UI update skipped because no InvestUIController was found.", this);
        }

        if (moneyHandler != null)
        {
            // The money HUD is rebuilt after the investment panel, so wallet changes from the
            // night or a purchase appear too.
            moneyHandler.InitializeHUD();
        }
    }

    /// <summary>
    /// Serializes the running totals, the loan rate and both tutorial flags with JsonUtility; the
    /// persistence base stores the returned string.
    /// </summary>
    public override string OnSave()
    {
        InvestmentData data = new InvestmentData();
        data.investMoney = _investMoney;
        data.currentDailyEarnings = _currentDailyEarnings;
        data.totalInvestmentMoney = _totalInvestmentMoney;
        data.dailyPerformance = _dailyPerformance;
        data.totalEarnings = _totalEarnings;
        data.dailyDebt = _dailyDebt;
        data.totalDebt = _totalDebt;
        data.interestRate = _interestRate;
        data.loanRate = _loanRate;
        data.starterAssetIntroShown = _starterAssetIntroShown;
        data.starterReturnTutorialShown = _starterReturnTutorialShown;
        string json = JsonUtility.ToJson(data);

        return json;
    }

    /// <summary>
    /// Restores the saved totals and flags, refreshes the UI, and marks legacy progress as restored
    /// for the current save id. A null string keeps the current values. The manager's stored total
    /// overrides the saved total investment, so _investmentManager must exist when loading.
    /// </summary>
    public override void OnLoad(string data)
    {
        if (data == null)
        {
            return;
        }

        InvestmentData loadedData = JsonUtility.FromJson<InvestmentData>(data);
        _investMoney = loadedData.investMoney;
        _currentDailyEarnings = loadedData.currentDailyEarnings;
        _totalInvestmentMoney = loadedData.totalInvestmentMoney;
        _totalInvestmentMoney = _investmentManager.DataStored.TotalInvestment;
        _dailyPerformance = loadedData.dailyPerformance;
        _totalEarnings = loadedData.totalEarnings;
        _dailyDebt = loadedData.dailyDebt;
        _totalDebt = loadedData.totalDebt;
        _interestRate = loadedData.interestRate;
        _loanRate = loadedData.loanRate;
        _legacyProgressRestored = true;
        _legacyProgressSaveId = GameDataSaveLoaderController.SaveId;
        _starterAssetIntroShown = loadedData.starterAssetIntroShown;
        _starterReturnTutorialShown = loadedData.starterReturnTutorialShown;

        UpdateUI();
    }


    private void OnEnable()
    {
        this.MMEventStartListening<BankEvent>();
        this.MMEventStartListening<TimeOfDayEvent>();
        this.MMEventStartListening<DropValuEvent>();
        // The lambdas are never run; they only name which overload to register, so the placeholder
        // arguments have no effect. The string overload is the one exposed to dialogue.
        Lua.RegisterFunction("UserInvestMoneyCharacter", this, SymbolExtensions.GetMethodInfo(() => UserInvestMoneyCharacter(string.Empty)));
        Lua.RegisterFunction("BankLoan", this, SymbolExtensions.GetMethodInfo(() => BankLoan(float.MinValue, float.MinValue)));
        Lua.RegisterFunction("UpdateInvestDailyEarnings", this, SymbolExtensions.GetMethodInfo(() => UpdateInvestDailyEarnings(string.Empty, double.MinValue)));
        Lua.RegisterFunction("SetInvestmentMarketState", this, SymbolExtensions.GetMethodInfo(() => SetInvestmentMarketState(string.Empty, string.Empty)));
        Lua.RegisterFunction("AdjustInvestmentResilience", this, SymbolExtensions.GetMethodInfo(() => AdjustInvestmentResilience(string.Empty, double.MinValue)));
        Lua.RegisterFunction("StepInvestmentMarketState", this, SymbolExtensions.GetMethodInfo(() => StepInvestmentMarketState(string.Empty, double.MinValue)));
        Lua.RegisterFunction("GetProgressRate", this, SymbolExtensions.GetMethodInfo(() => GetProgressRate(float.MinValue)));
        Lua.RegisterFunction("GetCurrentProgress", this, SymbolExtensions.GetMethodInfo(() => GetCurrentProgress(float.MinValue)));
    }

    /// <summary>
    /// Mirrors OnEnable so a disabled controller neither receives events nor answers Lua calls from
    /// dialogue.
    /// </summary>
    private void OnDisable()
    {
        this.MMEventStopListening<BankEvent>();
        this.MMEventStopListening<TimeOfDayEvent>();
        this.MMEventStopListening<DropValuEvent>();
        Lua.UnregisterFunction("UserInvestMoneyCharacter");
        Lua.UnregisterFunction("BankLoan");
        Lua.UnregisterFunction("UpdateInvestDailyEarnings");
        Lua.UnregisterFunction("SetInvestmentMarketState");
        Lua.UnregisterFunction("AdjustInvestmentResilience");
        Lua.UnregisterFunction("StepInvestmentMarketState");
        Lua.UnregisterFunction("GetProgressRate");
        Lua.UnregisterFunction("GetCurrentProgress");
    }

    /// <summary>
    /// Routes bank actions to mortgage, sell or contribute, each acting on the investment carried
    /// by the event.
    /// </summary>
    public void OnMMEvent(BankEvent eventType)
    {
        switch (eventType.EventType)
        {
            case BankTransactionsTypes.Mortgage:
                MortgageInvestment(eventType.EventItem);
                break;
            case BankTransactionsTypes.SellInvestment:
                SellInvestment(eventType.EventItem);
                break;
            case BankTransactionsTypes.Contribute:
                ContributeToInvestment(eventType.EventItem);
                break;
                case BankTransactionsTypes.Invest:
                break;
            case BankTransactionsTypes.InterestRate:
                break;
            
        }
    }

    /// <summary>
    /// Only the Night phase triggers a payout; the event's day number is passed on for the economy
    /// and alert bookkeeping.
    /// </summary>
    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        if(eventType.EventType == TimeOfDay.Night)
        {
            UserInvestMoneyAtNight(eventType.CurrentDay);
        }
    }

    public void OnMMEvent(DropValuEvent eventType)
    {
        switch (eventType.EventType)
        {
            case DropValueTypes.DropEnded:
                break;
            case DropValueTypes.DroppingUpdated:
                break;
            default:
                break;

        }
    }

    // ---------- ANALYTIC METHODS ---------

    private void ReportTransaction(TransactionBankTypes type, MoneyType currencyType, ActionType action, int value)
    {
        // Zero amounts are never queued. Every other record joins the batch, and the first one in
        // a frame schedules the flush.
        if (value == 0)
        {
            return;
        }

        _pendingBankTransactions.Add(new PendingBankTransaction
        {
            Type = type,
            CurrencyType = currencyType,
            Action = action,
            Value = value
        });

        if (_bankFlushScheduled)
        {
            return;
        }

        _bankFlushScheduled = true;
        StartCoroutine(FlushBankTransactionsAfterInventoryUpdate());
    }

    private System.Collections.IEnumerator FlushBankTransactionsAfterInventoryUpdate()
    {
        // Waiting one frame lets the wallet changes made during this frame settle before balances
        // are read; records added during the wait join the same batch.
        yield return null;

        int commonDelta = 0;
        int orcDelta = 0;
        for (int i = 0; i < _pendingBankTransactions.Count; i++)
        {
            var transaction = _pendingBankTransactions[i];
            int delta = GetSignedDelta(transaction.Action, transaction.Value);
            if (transaction.CurrencyType == MoneyType.Orc)
            {
                orcDelta += delta;
            }
            else
            {
                commonDelta += delta;
            }
        }

        // The balance before the batch is rebuilt by undoing the batch's net change and then
        // replaying each record in order. For example, with 150 common coins now and a batch of
        // +100 then -30, the net is 70, the start is 80, and the posted balances are 180 and 150.
        int commonBalance = GetBalanceForCurrency(MoneyType.Common) - commonDelta;
        int orcBalance = GetBalanceForCurrency(MoneyType.Orc) - orcDelta;
        for (int i = 0; i < _pendingBankTransactions.Count; i++)
        {
            var transaction = _pendingBankTransactions[i];
            int delta = GetSignedDelta(transaction.Action, transaction.Value);
            int balance;
            if (transaction.CurrencyType == MoneyType.Orc)
            {
                orcBalance += delta;
                balance = orcBalance;
            }
            else
            {
                commonBalance += delta;
                balance = commonBalance;
            }

            PostBankTransaction(transaction, balance);
        }

        // Clearing the list and the flag together lets the next ReportTransaction start a new
        // batch.
        _pendingBankTransactions.Clear();
        _bankFlushScheduled = false;
    }

    /// <summary>
    /// Posts one record to the "banks" endpoint with its running balance, scene, save id and app
    /// version; no response callback is given.
    /// </summary>
    private void PostBankTransaction(PendingBankTransaction transaction, int balance)
    {
        string json = JsonUtility.ToJson(new BankData
        {
            transaction_types = transaction.Type.ToString(),
            currency_type = transaction.CurrencyType.ToString(),
            action = transaction.Action.ToString(),
            value = transaction.Value,
            scene = SceneManager.GetActiveScene().name,
            save_id = GameDataSaveLoaderController.SaveId,
            sourceId = Application.version,
            balance = balance
        });

        ApiManager.Instance.PostRequest("banks", json, null);
    }

    /// <summary>
    /// The sign comes only from the action, never from the value: (CashOut, 25) gives -25 and
    /// (CashIn, -25) gives 25.
    /// </summary>
    private static int GetSignedDelta(ActionType action, int value)
    {
        int amount = Mathf.Abs(value);
        return action == ActionType.CashOut ? -amount : amount;
    }

    /// <summary>
    /// Reads the shared MoneyHandler instance, not the serialized reference, and treats a missing
    /// handler as a zero balance.
    /// </summary>
    private int GetBalanceForCurrency(MoneyType currencyType)
    {
        if (MoneyHandler.instance == null)
        {
            return 0;
        }

        return currencyType == MoneyType.Orc
            ? MoneyHandler.instance.OrcCoinsQuantity
            : MoneyHandler.instance.CoinsQuantity;
    }

    private void ReportAction(string type, string action)
    {
        string json = JsonUtility.ToJson(new ActionData
        {
            type = type,
            action = action,
            scene = SceneManager.GetActiveScene().name,
            save_id = GameDataSaveLoaderController.SaveId,
            sourceId = Application.version
        });
        ApiManager.Instance.PostRequest("actions", json, null);
    }

    /// <summary>
    /// Reports start and end as round-trip ISO strings and the duration in minutes, so 90 seconds
    /// is sent as 1.5.
    /// </summary>
    private void ReportInvestmentDecisionTime(TimeSpan decisionTime)
    {
        string json = JsonUtility.ToJson(new TimeData
        {
            type = "Invesments",
            init = _decisionStartTime.ToString("o"),
            end = DateTime.Now.ToString("o"),
            minutes = (float)decisionTime.TotalMinutes,
            scene = SceneManager.GetActiveScene().name,
            save_id = GameDataSaveLoaderController.SaveId,
            sourceId = Application.version
        });
        ApiManager.Instance.PostRequest("time", json, null);
    }

    /// <summary>
    /// Only sets the persisted flag once a starter investment exists; nothing is shown here.
    /// </summary>
    private void TryTriggerStarterInvestmentIntro()
    {
        InvestData starterInvestment = _investmentManager.GetStarterInvestment(true);
        if (starterInvestment == null || !starterInvestment.IsStarterInvestment || _starterAssetIntroShown)
        {
            return;
        }

        _starterAssetIntroShown = true;
    }

    /// <summary>
    /// Skipped when all four figures are zero. The icon comes from the starter asset, or else from
    /// the settings reference item. The debt line appears only for positive debt, and the
    /// explanatory tutorial line is added once, with its flag saved on the next OnSave.
    /// </summary>
    private void ShowNightlyInvestmentRecap(int expectedGrossReturn, int actualGrossReturn, int dailyDebt, int netReturn)
    {
        if (expectedGrossReturn == 0 && actualGrossReturn == 0 && dailyDebt == 0 && netReturn == 0)
        {
            return;
        }

        InvestData starterInvestment = _investmentManager.GetStarterInvestment(true);
        Sprite icon = starterInvestment != null
            ? starterInvestment.ItemSprite
            : settings.referenceItem != null ? settings.referenceItem.Icon : null;

        var builder = new StringBuilder();
        builder.AppendLine("Resumen de inversion");
        builder.AppendLine($"Esperado: $ {expectedGrossReturn}");
        builder.AppendLine($"Bruto real: $ {actualGrossReturn}");
        if (dailyDebt > 0)
        {
            builder.AppendLine($"Deuda: $ {dailyDebt}");
        }
        builder.AppendLine($"Neto esta noche: $ {netReturn}");
        if (starterInvestment != null)
        {
            builder.AppendLine("Estado: " + starterInvestment.GetCurrentStateLabel());
        }

        if (!_starterReturnTutorialShown)
        {
            builder.AppendLine("Los activos pagan al empezar la noche, pero su rendimiento puede subir o bajar segun las condiciones.");
            _starterReturnTutorialShown = true;
        }

        InvestmentMessageEvent.Trigger(builder.ToString().TrimEnd(), icon);
    }

    /// <summary>
    /// Needs a positive nominal amount. The exchange rate is formatted with up to two decimals, so
    /// 2.5 prints as 2.5 and 3.0 prints as 3. A loss line appears only when devaluation drag is
    /// positive.
    /// </summary>
    private void ShowOrcInvestmentRecap(InvestData investment, InvestmentCurrencySettlement settlement)
    {
        if (investment == null || settlement.nominalAmount <= 0)
        {
            return;
        }

        var builder = new StringBuilder();
        builder.AppendLine("Resumen de inversion Orc");
        builder.AppendLine($"Ganancia nominal: {settlement.nominalAmount} Orc");
        builder.AppendLine($"Tipo de cambio: {settlement.exchangeRate:0.##} Orc = 1 oro comun");
        builder.AppendLine($"Valor real en oro comun: $ {settlement.commonEquivalent}");
        if (settlement.devaluationDrag > 0)
        {
            builder.AppendLine($"Perdida por devaluacion: $ {settlement.devaluationDrag}");
            builder.AppendLine("Subio en Orc, bajo en oro comun.");
        }
        else
        {
            builder.AppendLine("El rendimiento mantuvo valor real esta noche.");
        }

        InvestmentMessageEvent.Trigger(builder.ToString().TrimEnd(), investment.ItemSprite);
    }

    /// <summary>
    /// Fires once per economy state, and only for a payout that rose nominally while losing value
    /// to devaluation; the economy controller keeps the shown flag.
    /// </summary>
    private void TryTriggerFirstBadOrcPayoutTutorial(InvestData investment, InvestmentCurrencySettlement settlement)
    {
        if (investment == null
            || settlement.nominalAmount <= 0
            || settlement.devaluationDrag <= 0)
        {
            return;
        }

        var economy = Level3EconomyStateController.Instance;
        if (economy == null || economy.FirstBadOrcPayoutTutorialShown)
        {
            return;
        }

        economy.MarkFirstBadOrcPayoutTutorialShown();
        InvestmentMessageEvent.Trigger(
            "El numero subio, pero el denominador cambio.\n" +
            "Mide tus inversiones en una moneda estable para ver su rendimiento real.",
            investment.ItemSprite);
    }
}
