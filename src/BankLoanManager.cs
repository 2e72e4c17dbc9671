/*
 * Keeps a persistent list of bank loans secured by investments or owned properties, plus
 * task-financing debts keyed by a property and task pair. Loan requests are priced first:
 * collateral value times a loan-to-value cap, limited by the remaining total capacity. The loan is
 * then recorded, its principal paid out, and the list saved. When a TimeOfDayEvent matching
 * collectionTime arrives, ProcessLoansForDay takes one installment per outstanding loan and tracks
 * strikes and margin calls. Once limits are hit it liquidates collateral, forecloses property or
 * reverts a financed task. Each change ends in SavePersistentStateNow, which writes the file and
 * notifies the debt overview.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Institutional live-service debt layer: investments, farm loans, interest and forced liquidation.
/// </summary>
public class BankLoanManager : MMPersistentBase, MMEventListener<TimeOfDayEvent>, MMEventListener<MMGameEvent>, IDebtProvider
{
    /// <summary>
    /// Names the loan save file through SaveFileAndFolderGetter and doubles as the persistence GUID
    /// returned by GetGuid.
    /// </summary>
    private const string GlobalSaveKey = "BankLoans";
    private const string SaveFolderName = "InventoryEngine/";
    private const string SaveFileExtension = ".bankloans";
    /// <summary>
    /// Joins a property id and a task id into one task-financing collateral id.
    /// TryParseTaskFinancingCollateralId splits at the first occurrence, so everything after it
    /// becomes the task id.
    /// </summary>
    private const string TaskIdSeparator = "::";

    [Header("Loan Terms")]
    [SerializeField] private TimeOfDay collectionTime = TimeOfDay.Night;
    /// <summary>
    /// Base interest for a loan taken at the default installment count. ResolveInterestPercent
    /// adjusts it per installment, and task financing adds its own markup on top.
    /// </summary>
    [SerializeField] private int bankInterestPercent = 15;
    /// <summary>
    /// Installment bounds are sanitized on read: min is raised to at least 1, max to at least min,
    /// and the default is clamped between them. Odd inspector values therefore still give a usable
    /// range.
    /// </summary>
    [SerializeField] private int minRepaymentInstallments = 3;
    [SerializeField] private int repaymentInstallments = 5;
    [SerializeField] private int maxRepaymentInstallments = 12;
    /// <summary>
    /// Each installment above the default adds this percentage; each one below it subtracts
    /// shortTermInterestDiscountPercent, with the total floored at 0. With base 15 and default 5, 8
    /// installments give 15 + 3*2 = 21%, and 3 installments give 15 - 2*1 = 13%.
    /// </summary>
    [SerializeField] private int extraInterestPerInstallmentPercent = 2;
    [SerializeField] private int shortTermInterestDiscountPercent = 1;
    /// <summary>
    /// Share of collateral value that can be lent, clamped to 0–100 in GetMaxLoanAmount. An
    /// investment worth 1000 allows 750; a property worth 1000 allows 350.
    /// </summary>
    [SerializeField] private int investmentMaxLoanToValuePercent = 75;
    [SerializeField] private int propertyMaxLoanToValuePercent = 35;
    /// <summary>
    /// An investment loan whose balance reaches this percentage of its collateral value becomes
    /// MarginCalled. If on a later night it is still at forcedLiquidationLoanToValuePercent or
    /// above, the investment is liquidated.
    /// </summary>
    [SerializeField] private int marginCallLoanToValuePercent = 85;
    [SerializeField] private int forcedLiquidationLoanToValuePercent = 100;
    /// <summary>
    /// Consecutive failed collections before a secured loan is liquidated or a task financing is
    /// cancelled. Any successful payment resets the count, and values below 1 act as 1.
    /// </summary>
    [SerializeField] private int maxMissedPaymentStrikes = 3;

    [Header("Task Financing Terms")]
    [Tooltip("Credit-card style markup added on top of the bank interest rate for financed farm tasks.")]
    [SerializeField] private int taskFinancingExtraInterestPercent = 20;
    /// <summary>
    /// Fixed installment count for task financing; it ignores the min/max installment range, and
    /// values below 1 act as 1.
    /// </summary>
    [SerializeField] private int taskFinancingInstallments = 4;
    /// <summary>
    /// Icon for task-financing messages and alerts. It is also the fallback for margin-call
    /// messages when marginCallIcon is unset.
    /// </summary>
    [SerializeField] private Sprite taskFinancingIcon;
    [SerializeField] private Sprite marginCallIcon;

    [Header("Margin Call")]
    [Tooltip("Tutorial shown the first time collateral value drops far enough to margin call an investment-backed loan.")]
    [SerializeField] private string marginCallTutorialId = "COMMON_MarginCall";

    [Header("Dependencies")]
    [SerializeField] private InvestmentsStorage investmentsStorage;
    [SerializeField] private PropertiesStorage propertiesStorage;

    /// <summary>
    /// Holds only outstanding loans after a load. Entries that become Paid or Liquidated stay here
    /// until the next reload, but saving filters them out.
    /// </summary>
    private readonly List<BankLoanSave> _loans = new List<BankLoanSave>();
    private SaveFileAndFolderGetter _saveFileAndFolderGetter;
    /// <summary>
    /// Makes LoadBankLoans run once. A Load game event clears it to force a re-read.
    /// </summary>
    private bool _loaded;

    public static BankLoanManager Instance { get; private set; }

    public IReadOnlyList<BankLoanSave> Loans => _loans;
    /// <summary>
    /// Sum of what is still owed, principal plus remaining interest, across outstanding loans.
    /// </summary>
    public int TotalDebt => CalculateTotalDebt();
    public int DailyDebt => CalculateDailyDebt();
    /// <summary>
    /// Recomputed on each read. It is the max loan amount of every eligible investment and owned
    /// property, minus the original principal of all outstanding loans, task financing included.
    /// Example: caps totalling 2000 with active principals 500 and 300 leave 1200.
    /// </summary>
    public int AvailableDebtCapacity => Mathf.Max(0, CalculateTotalDebtCapacity() - CalculateActivePrincipal());
    public int MinRepaymentInstallments => GetMinInstallments();
    public int DefaultRepaymentInstallments => GetDefaultInstallments();
    public int MaxRepaymentInstallments => GetMaxInstallments();
    /// <summary>
    /// Base interest plus the task markup, each floored at 0; with the defaults that is 15 + 20 =
    /// 35%.
    /// </summary>
    public int TaskFinancingInterestPercent => Mathf.Max(0, bankInterestPercent) + Mathf.Max(0, taskFinancingExtraInterestPercent);
    public int TaskFinancingInstallments => Mathf.Max(1, taskFinancingInstallments);

    /// <summary>
    /// Appends to the caller's list without clearing it, one snapshot per outstanding loan.
    /// NextInstallment is the daily payment capped by the balance, so a loan with 40 left and a
    /// daily payment of 90 shows 40.
    /// </summary>
    public void GetActiveDebts(List<DebtSnapshot> debts)
    {
        if (debts == null)
        {
            return;
        }

        // Loads the file on first use, so callers see saved loans even when nothing else has
        // loaded them yet.
        EnsureLoaded();
        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            if (loan == null || !IsOutstanding(loan))
            {
                continue;
            }

            debts.Add(new DebtSnapshot
            {
                Id = "bank-loan:" + loan.loanId,
                DisplayName = GetDebtDisplayName(loan),
                SourceType = loan.collateralType == BankCollateralType.TaskFinancing
                    ? DebtSourceType.FarmTaskFinancing
                    : DebtSourceType.BankLoan,
                Currency = MoneyType.Common,
                RemainingBalance = Mathf.Max(0, loan.remainingBalance),
                NextInstallment = Mathf.Min(Mathf.Max(1, loan.dailyPayment), Mathf.Max(0, loan.remainingBalance)),
                CollectionTime = collectionTime,
            });
        }
    }

    /// <summary>
    /// Clears the static reference when the subsystem registers. A play session started without a
    /// domain reload therefore does not keep a destroyed instance.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void InitializeStatics()
    {
        Instance = null;
    }

    private void Awake()
    {
        // A second manager pushes its inspector terms onto the surviving instance and removes only
        // this component. Its GameObject stays in place.
        if (Instance != null && Instance != this)
        {
            Instance.ApplyCurrentBankTermsFrom(this);
            Destroy(this);
            return;
        }

        Instance = this;
        // DontDestroyOnLoad requires a root object, so the object is unparented first.
        transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
        // SaveActive is turned off; loans are written by SaveBankLoans to their own file after
        // every change and on the Save game event.
        SaveActive = false;
        ResolveDependencies();
        EnsureLoaded();
    }

    /// <summary>
    /// Same as the full overload, using the default installment count.
    /// </summary>
    public bool TryRequestLoan(BankCollateralType collateralType, string collateralId, int requestedAmount, int currentDay, out BankLoanSave loan)
    {
        return TryRequestLoan(collateralType, collateralId, requestedAmount, DefaultRepaymentInstallments, currentDay, out loan);
    }

    /// <summary>
    /// Rejects blank ids, non-positive amounts and a second outstanding loan on the same collateral
    /// (ids compared case-insensitively). It caps the principal by both the collateral's
    /// loan-to-value limit and the remaining total capacity, then prices, records, pays out and
    /// saves. On any refusal it returns false and loan is null.
    /// </summary>
    public bool TryRequestLoan(BankCollateralType collateralType, string collateralId, int requestedAmount, int requestedInstallments, int currentDay, out BankLoanSave loan)
    {
        loan = null;
        ResolveDependencies();

        if (string.IsNullOrWhiteSpace(collateralId) || requestedAmount <= 0)
        {
            return false;
        }

        if (HasActiveLoan(collateralType, collateralId))
        {
            return false;
        }

        int collateralValue = GetCollateralValue(collateralType, collateralId);
        // Example: an investment worth 2000 allows 1500, but with 900 capacity left the cap is
        // 900. A request for 1200 then becomes a 900 principal.
        int maxLoanAmount = Mathf.Min(GetMaxLoanAmount(collateralType, collateralValue), AvailableDebtCapacity);
        if (maxLoanAmount <= 0)
        {
            return false;
        }

        // Requests above the cap are reduced to it rather than refused, so callers should read
        // loan.principal for the amount actually lent.
        int principal = Mathf.Clamp(requestedAmount, 1, maxLoanAmount);
        if (principal <= 0)
        {
            return false;
        }

        int installments = ClampInstallments(requestedInstallments);
        int interestPercent = ResolveInterestPercent(installments);
        // With principal 900 at the default 15%, total debt is ceil(900*115/100) = 1035. Over 5
        // installments the daily payment is ceil(1035/5) = 207.
        int totalDebt = GetTotalDebtForPrincipal(principal, interestPercent);
        // lastProcessedDay starts at -1, which never equals a collection day, so the first
        // collection night always processes the new loan even on createdDay.
        loan = new BankLoanSave
        {
            loanId = CreateLoanId(collateralType, collateralId),
            collateralType = collateralType,
            collateralId = collateralId,
            principal = principal,
            remainingBalance = totalDebt,
            dailyPayment = CalculateDailyPayment(totalDebt, installments),
            installments = installments,
            interestPercent = interestPercent,
            missedPaymentStrikes = 0,
            status = BankLoanStatus.Active,
            createdDay = currentDay,
            lastProcessedDay = -1,
        };

        _loans.Add(loan);
        // The principal is credited to the player, tagged Investment or Property by collateral
        // type.
        MoneyHandler.AddMoneyToPlayer(principal, GetMoneySource(collateralType));
        // Saves immediately so a loan already paid out is never lost if the session ends before
        // the next Save event.
        SavePersistentStateNow();
        return true;
    }

    /// <summary>
    /// Read-only pricing for the loan UI, using the same caps and formulas as TryRequestLoan
    /// without changing any state. A zero cap yields 0 principal, 0 total debt and 0 daily payment.
    /// IsValid is false when the cap is zero, the id is blank, or the collateral already has an
    /// outstanding loan.
    /// </summary>
    public BankLoanTermQuote GetLoanTermQuote(BankCollateralType collateralType, string collateralId, int requestedAmount, int requestedInstallments)
    {
        ResolveDependencies();

        int collateralValue = GetCollateralValue(collateralType, collateralId);
        int maxLoanAmount = Mathf.Min(GetMaxLoanAmount(collateralType, collateralValue), AvailableDebtCapacity);
        int principal = maxLoanAmount > 0
            ? Mathf.Clamp(requestedAmount, 1, maxLoanAmount)
            : 0;
        int installments = ClampInstallments(requestedInstallments);
        int interestPercent = ResolveInterestPercent(installments);
        int totalDebt = principal > 0 ? GetTotalDebtForPrincipal(principal, interestPercent) : 0;

        return new BankLoanTermQuote
        {
            CollateralType = collateralType,
            CollateralId = collateralId,
            CollateralValue = collateralValue,
            MaxLoanAmount = maxLoanAmount,
            Principal = principal,
            Installments = installments,
            InterestPercent = interestPercent,
            TotalDebt = totalDebt,
            DailyPayment = totalDebt > 0 ? CalculateDailyPayment(totalDebt, installments) : 0,
            IsValid = principal > 0 && !string.IsNullOrWhiteSpace(collateralId) && !HasActiveLoan(collateralType, collateralId),
        };
    }

    /// <summary>
    /// Task financing needs no collateral or capacity check: the principal is the task cost, and
    /// negative costs become 0 and are invalid. Example at 35% over 4 installments: a cost of 400
    /// gives a total of 540 and a daily payment of 135.
    /// </summary>
    public TaskFinancingQuote GetTaskFinancingQuote(int taskCost)
    {
        int principal = Mathf.Max(0, taskCost);
        int interestPercent = TaskFinancingInterestPercent;
        int installments = TaskFinancingInstallments;
        int totalDebt = principal > 0 ? GetTotalDebtForPrincipal(principal, interestPercent) : 0;

        return new TaskFinancingQuote
        {
            Principal = principal,
            InterestPercent = interestPercent,
            Installments = installments,
            TotalDebt = totalDebt,
            DailyPayment = totalDebt > 0 ? CalculateDailyPayment(totalDebt, installments) : 0,
            MissedPaymentLimit = Mathf.Max(1, maxMissedPaymentStrikes),
            IsValid = principal > 0,
        };
    }

    /// <summary>
    /// Builds the same trimmed property::task id used when financing started, so lookups match
    /// regardless of surrounding spaces.
    /// </summary>
    public bool HasActiveTaskFinancing(string propertyId, string taskId)
    {
        return HasActiveLoan(BankCollateralType.TaskFinancing, CreateTaskFinancingCollateralId(propertyId, taskId));
    }

    /// <summary>
    /// Records a task-financing loan tied to a (propertyId::taskId) collateral id.
    /// Money is not handed out to the player.
    /// </summary>
    public bool TryStartTaskFinancing(string propertyId, string taskId, int taskCost, int currentDay, out BankLoanSave loan)
    {
        // Refuses blank ids and a second outstanding financing for the same property and task.
        // Unlike bank loans it is not limited by AvailableDebtCapacity, but its principal still
        // reduces that capacity afterwards.
        loan = null;
        string collateralId = CreateTaskFinancingCollateralId(propertyId, taskId);
        if (string.IsNullOrWhiteSpace(collateralId) || HasActiveLoan(BankCollateralType.TaskFinancing, collateralId))
        {
            return false;
        }

        TaskFinancingQuote quote = GetTaskFinancingQuote(taskCost);
        if (!quote.IsValid)
        {
            return false;
        }

        loan = new BankLoanSave
        {
            loanId = CreateLoanId(BankCollateralType.TaskFinancing, collateralId),
            collateralType = BankCollateralType.TaskFinancing,
            collateralId = collateralId,
            principal = quote.Principal,
            remainingBalance = quote.TotalDebt,
            dailyPayment = quote.DailyPayment,
            installments = quote.Installments,
            interestPercent = quote.InterestPercent,
            missedPaymentStrikes = 0,
            status = BankLoanStatus.Active,
            createdDay = currentDay,
            lastProcessedDay = -1,
        };

        // Only records the debt and saves; no money is credited, in contrast to TryRequestLoan.
        _loans.Add(loan);
        SavePersistentStateNow();
        return true;
    }

    /// <summary>
    /// Returns null when either part is blank, which callers treat as invalid. Both parts are
    /// trimmed, so " farm " and "farm" give the same id.
    /// </summary>
    private static string CreateTaskFinancingCollateralId(string propertyId, string taskId)
    {
        if (string.IsNullOrWhiteSpace(propertyId) || string.IsNullOrWhiteSpace(taskId))
        {
            return null;
        }

        return propertyId.Trim() + TaskIdSeparator + taskId.Trim();
    }

    /// <summary>
    /// Manual repayment of one outstanding loan by id, cut to the balance and the player's coins.
    /// Returns true only if some money moved, and saves only in that case.
    /// </summary>
    public bool TryRepayLoan(string loanId, int amount)
    {
        // Settles zero-balance entries to Paid (leaving Liquidated as is) before searching.
        NormalizeLoanStates();
        BankLoanSave loan = FindActiveLoan(loanId);
        if (loan == null || amount <= 0 || MoneyHandler.instance == null)
        {
            return false;
        }

        int paid = ApplyLoanPayment(loan, amount);
        if (paid > 0)
        {
            SavePersistentStateNow();
        }

        return paid > 0;
    }

    /// <summary>
    /// Spends up to amount, capped by the player's current coins, across loans in risk order. A
    /// margin-called loan gets just enough to drop below the margin threshold, which makes it
    /// Active again, and the loop moves on. Other loans take as much as remains.
    /// </summary>
    public bool TryRepayLoansByRisk(int amount, out int paidAmount)
    {
        paidAmount = 0;
        NormalizeLoanStates();
        if (amount <= 0 || MoneyHandler.instance == null)
        {
            return false;
        }

        // Capping by coins up front lets the loop end as soon as the spendable money is used.
        int remainingPayment = Mathf.Min(amount, MoneyHandler.instance.CoinsQuantity);
        while (remainingPayment > 0)
        {
            BankLoanSave loan = FindHighestRiskLoan();
            if (loan == null)
            {
                break;
            }

            int targetPayment = GetRiskTargetPayment(loan, remainingPayment);
            int appliedPayment = ApplyLoanPayment(loan, targetPayment);
            // Stops when a payment moves nothing, for example when coins ran out, so the loop
            // cannot repeat forever on the same loan.
            if (appliedPayment <= 0)
            {
                break;
            }

            paidAmount += appliedPayment;
            remainingPayment -= appliedPayment;
        }

        if (paidAmount > 0)
        {
            SavePersistentStateNow();
        }

        return paidAmount > 0;
    }

    /// <summary>
    /// Resolves dependencies first so the value reflects current storage even when called from
    /// outside the nightly cycle.
    /// </summary>
    public int GetCollateralValueForLoan(BankLoanSave loan)
    {
        if (loan == null)
        {
            return 0;
        }

        ResolveDependencies();
        return GetCollateralValue(loan.collateralType, loan.collateralId);
    }

    /// <summary>
    /// Remaining balance over current collateral value, as a percentage rounded up.
    /// </summary>
    public int GetLoanToValuePercent(BankLoanSave loan)
    {
        if (loan == null)
        {
            return 0;
        }

        return GetLoanToValuePercent(loan.remainingBalance, GetCollateralValueForLoan(loan));
    }

    public int GetLoanToValuePercent(int loanAmount, int collateralValue)
    {
        return GetLoanToValuePercentValue(loanAmount, collateralValue);
    }

    public bool IsLoanOutstanding(BankLoanSave loan)
    {
        return IsOutstanding(loan);
    }

    public bool HasActiveLoan(BankCollateralType collateralType, string collateralId)
    {
        return FindActiveLoan(collateralType, collateralId) != null;
    }

    /// <summary>
    /// Linear scan with case-insensitive id matching. Only loans with a positive balance and an
    /// Active, MarginCalled or Unsecured status match.
    /// </summary>
    public BankLoanSave FindActiveLoan(BankCollateralType collateralType, string collateralId)
    {
        if (string.IsNullOrWhiteSpace(collateralId))
        {
            return null;
        }

        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            if (loan == null)
            {
                continue;
            }

            if (!IsOutstanding(loan))
            {
                continue;
            }

            if (loan.collateralType == collateralType && string.Equals(loan.collateralId, collateralId, StringComparison.OrdinalIgnoreCase))
            {
                return loan;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks up by generated loan id, case-insensitively, skipping settled loans.
    /// </summary>
    public BankLoanSave FindActiveLoan(string loanId)
    {
        if (string.IsNullOrWhiteSpace(loanId))
        {
            return null;
        }

        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            if (loan != null && IsOutstanding(loan) && string.Equals(loan.loanId, loanId, StringComparison.OrdinalIgnoreCase))
            {
                return loan;
            }
        }

        return null;
    }

    /// <summary>
    /// One quote per investment from DisplayCurrentInvestments that has an npc and is not marked
    /// disableMortgage, keyed by the npc's name. Value is 0 unless the investment is in the Bought
    /// state, so such entries appear with a zero cap.
    /// </summary>
    public List<BankLoanQuote> GetInvestmentLoanQuotes()
    {
        ResolveDependencies();
        List<BankLoanQuote> quotes = new List<BankLoanQuote>();
        if (investmentsStorage == null)
        {
            return quotes;
        }

        List<InvestData> investments = investmentsStorage.DisplayCurrentInvestments();
        for (int i = 0; i < investments.Count; i++)
        {
            InvestData investment = investments[i];
            if (investment == null || investment.npc == null || investment.disableMortgage)
            {
                continue;
            }

            int value = GetInvestmentCollateralValue(investment);
            quotes.Add(new BankLoanQuote
            {
                CollateralType = BankCollateralType.Investment,
                CollateralId = investment.npc.npcName,
                CollateralValue = value,
                MaxLoanAmount = GetMaxLoanAmount(BankCollateralType.Investment, value),
                MinInstallments = MinRepaymentInstallments,
                DefaultInstallments = DefaultRepaymentInstallments,
                MaxInstallments = MaxRepaymentInstallments,
                HasActiveLoan = HasActiveLoan(BankCollateralType.Investment, investment.npc.npcName),
            });
        }

        return quotes;
    }

    /// <summary>
    /// One quote per owned property that has a state and an id, valued by BankPropertyValuation.
    /// HasActiveLoan lets the UI show collateral that is already pledged.
    /// </summary>
    public List<BankLoanQuote> GetPropertyLoanQuotes()
    {
        ResolveDependencies();
        List<BankLoanQuote> quotes = new List<BankLoanQuote>();
        if (propertiesStorage == null)
        {
            return quotes;
        }

        List<PropertyDataSave> properties = propertiesStorage.GetOwnedProperties();
        for (int i = 0; i < properties.Count; i++)
        {
            PropertyDataSave property = properties[i];
            if (property == null || property.state == null || string.IsNullOrWhiteSpace(property.propertyId))
            {
                continue;
            }

            int value = BankPropertyValuation.GetPropertyValue(propertiesStorage, property.propertyId);
            quotes.Add(new BankLoanQuote
            {
                CollateralType = BankCollateralType.Property,
                CollateralId = property.propertyId,
                CollateralValue = value,
                MaxLoanAmount = GetMaxLoanAmount(BankCollateralType.Property, value),
                MinInstallments = MinRepaymentInstallments,
                DefaultInstallments = DefaultRepaymentInstallments,
                MaxInstallments = MaxRepaymentInstallments,
                HasActiveLoan = HasActiveLoan(BankCollateralType.Property, property.propertyId),
            });
        }

        return quotes;
    }

    /// <summary>
    /// Runs the night's collection for each outstanding loan. It refreshes margin state, tries the
    /// installment and counts a strike on failure. It then settles the loan: paid off, task
    /// financing cancelled or reported, or secured loan liquidated. Saves once at the end, then
    /// publishes task-financing alerts.
    /// </summary>
    private void ProcessLoansForDay(int currentDay)
    {
        ResolveDependencies();

        Dictionary<string, int> taskPayments = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            // lastProcessedDay stops a repeated collection event on the same day from charging a
            // loan twice.
            if (!IsOutstanding(loan) || loan.lastProcessedDay == currentDay)
            {
                continue;
            }

            loan.lastProcessedDay = currentDay;
            if (loan.status != BankLoanStatus.Unsecured)
            {
                // Margin state is refreshed before collecting, so a margin call raised tonight
                // sets its warning day to today. ShouldForceLiquidate cannot act on it until a
                // later night, which gives the player one collection to pay. Property and task
                // loans are simply reset to Active.
                RefreshMarginState(loan, currentDay);
            }
            // Computed before collecting because a successful collection lowers the balance. It is
            // the amount charged on success, or the amount the player was short of on failure.
            int appliedPayment = Mathf.Min(Mathf.Max(1, loan.dailyPayment), loan.remainingBalance);
            bool paid = TryCollectDailyPayment(loan);

            if (loan.collateralType == BankCollateralType.TaskFinancing
                && TryParseTaskFinancingCollateralId(loan.collateralId, out string paidPropertyId, out _))
            {
                // Totals are kept per property, adding 0 for a failed collection. A property
                // therefore still gets an alert entry on a night with only missed payments.
                taskPayments.TryGetValue(paidPropertyId, out int previousPayment);
                taskPayments[paidPropertyId] = previousPayment + (paid ? appliedPayment : 0);
            }

            if (!paid)
            {
                // A successful collection resets strikes to 0, so the count tracks consecutive
                // misses only.
                loan.missedPaymentStrikes++;
            }

            if (loan.remainingBalance <= 0)
            {
                loan.remainingBalance = 0;
                loan.status = BankLoanStatus.Paid;
                if (loan.collateralType == BankCollateralType.TaskFinancing)
                {
                    InvestmentMessageEvent.Trigger("Financiacion de tarea pagada.", taskFinancingIcon);
                }
            }
            else if (loan.collateralType == BankCollateralType.TaskFinancing)
            {
                // Example with a limit of 3: after the second miss the message reports 1 more miss
                // before the task reverts. The third miss cancels the financing instead of sending
                // a message.
                int missedLimit = Mathf.Max(1, maxMissedPaymentStrikes);
                if (!paid && loan.missedPaymentStrikes >= missedLimit)
                {
                    CancelTaskFinancing(loan);
                }
                else
                {
                    InvestmentMessageEvent.Trigger(
                        paid
                            ? $"Financiacion: cobro de ${appliedPayment}. Restan ${loan.remainingBalance}."
                            : $"No tienes los ${appliedPayment} de la financiacion. La tarea se revertira tras {missedLimit - loan.missedPaymentStrikes} falta(s) mas.",
                        taskFinancingIcon);
                }
            }
            else if (loan.status != BankLoanStatus.Unsecured)
            {
                // Property loans reach this branch too and are foreclosed after enough strikes.
                // The margin-based check applies only to investments.
                if (loan.missedPaymentStrikes >= Mathf.Max(1, maxMissedPaymentStrikes)
                    || ShouldForceLiquidate(loan, currentDay))
                {
                    LiquidateLoan(loan);
                }
            }
        }

        SavePersistentStateNow();
        // Sent after saving, so alert handlers see loan states that are already persisted.
        TriggerTaskFinancingFinancialAlerts(currentDay, taskPayments);
    }

    /// <summary>
    /// Fires one information alert per property that advanced task financing this night.
    /// </summary>
    private void TriggerTaskFinancingFinancialAlerts(int currentDay, Dictionary<string, int> taskPayments)
    {
        // For each property in tonight's totals, sums the remaining balances of its
        // still-outstanding task financings; loans paid off or cancelled tonight are excluded. It
        // then publishes a Property alert whose debt is tonight's collected amount. Without farm
        // settings it falls back to the raw property id and the task icon.
        foreach (KeyValuePair<string, int> payment in taskPayments)
        {
            int remainingTotal = 0;
            for (int i = 0; i < _loans.Count; i++)
            {
                BankLoanSave loan = _loans[i];
                if (loan != null
                    && loan.collateralType == BankCollateralType.TaskFinancing
                    && IsOutstanding(loan)
                    && TryParseTaskFinancingCollateralId(loan.collateralId, out string loanPropertyId, out _)
                    && string.Equals(loanPropertyId, payment.Key, StringComparison.OrdinalIgnoreCase))
                {
                    remainingTotal += Mathf.Max(0, loan.remainingBalance);
                }
            }

            FarmSettingsSO settings = propertiesStorage != null
                ? propertiesStorage.GetSettings(payment.Key)
                : null;
            FarmDataSave data = settings != null
                ? propertiesStorage.GetState(settings)
                : null;

            FinancialAlertPayoutEvent.Trigger(
                currentDay,
                new FinancialAlertEntry
                {
                    EntryType = FinancialAlertEntryType.Property,
                    PropertyId = payment.Key,
                    Name = settings != null ? settings.farmName : payment.Key,
                    Icon = settings != null ? settings.propertyIcon : taskFinancingIcon,
                    DebtCommon = payment.Value,
                    NetCommon = -payment.Value,
                    HasTaskFinancingSummary = true,
                    TaskFinancingRemainingCommon = remainingTotal,
                    CompletedTasks = data != null && data.completedTaskIds != null ? data.completedTaskIds.Count : 0,
                    TotalTasks = settings != null && settings.allTasks != null ? settings.allTasks.Count : 0,
                });
        }
    }

    /// <summary>
    /// All or nothing: the installment is capped by the balance, and if the player holds fewer
    /// coins nothing is taken. A missing MoneyHandler also returns false, which the caller counts
    /// as a missed payment.
    /// </summary>
    private bool TryCollectDailyPayment(BankLoanSave loan)
    {
        if (loan == null || MoneyHandler.instance == null)
        {
            return false;
        }

        int payment = Mathf.Min(Mathf.Max(1, loan.dailyPayment), loan.remainingBalance);
        if (MoneyHandler.instance.CoinsQuantity < payment)
        {
            return false;
        }

        MoneyHandler.LessMoneyToPlayer(payment, GetMoneySource(loan.collateralType));
        loan.remainingBalance -= payment;
        loan.missedPaymentStrikes = 0;
        return true;
    }

    /// <summary>
    /// Takes the smallest of the request, the balance and the player's coins; for example, request
    /// 500, balance 300 and coins 200 pays 200. Unlike the nightly collection, it marks the loan
    /// Paid itself and re-evaluates margin, which can clear a margin call.
    /// </summary>
    private int ApplyLoanPayment(BankLoanSave loan, int requestedAmount)
    {
        if (loan == null || requestedAmount <= 0 || MoneyHandler.instance == null)
        {
            return 0;
        }

        int payment = Mathf.Min(new[]
        {
            requestedAmount,
            loan.remainingBalance,
            MoneyHandler.instance.CoinsQuantity,
        });
        if (payment <= 0)
        {
            return 0;
        }

        MoneyHandler.LessMoneyToPlayer(payment, GetMoneySource(loan.collateralType));
        loan.remainingBalance -= payment;
        loan.missedPaymentStrikes = 0;
        if (loan.remainingBalance <= 0)
        {
            loan.remainingBalance = 0;
            loan.status = BankLoanStatus.Paid;
        }
        else if (loan.status != BankLoanStatus.Unsecured)
        {
            // Passes lastProcessedDay as the warning day, which is -1 for a loan never collected.
            // If a margin call is raised here with -1, ShouldForceLiquidate treats it as no
            // warning, and the next night records a real day and announces again.
            RefreshMarginState(loan, loan.lastProcessedDay);
        }

        return payment;
    }

    /// <summary>
    /// Returns the outstanding loan that CompareLoanRisk ranks first; on a full tie the earlier
    /// list entry is kept.
    /// </summary>
    private BankLoanSave FindHighestRiskLoan()
    {
        BankLoanSave selectedLoan = null;
        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            if (!IsOutstanding(loan))
            {
                continue;
            }

            if (selectedLoan == null || CompareLoanRisk(loan, selectedLoan) < 0)
            {
                selectedLoan = loan;
            }
        }

        return selectedLoan;
    }

    /// <summary>
    /// Negative means left is riskier. Lower status priority wins first, then higher loan-to-value,
    /// then the smaller createdDay.
    /// </summary>
    private int CompareLoanRisk(BankLoanSave left, BankLoanSave right)
    {
        int leftStatusRisk = GetStatusRiskPriority(left);
        int rightStatusRisk = GetStatusRiskPriority(right);
        if (leftStatusRisk != rightStatusRisk)
        {
            return leftStatusRisk.CompareTo(rightStatusRisk);
        }

        int leftLtvRisk = GetLoanToValuePercent(left);
        int rightLtvRisk = GetLoanToValuePercent(right);
        if (leftLtvRisk != rightLtvRisk)
        {
            // Arguments are reversed so a higher loan-to-value sorts first.
            return rightLtvRisk.CompareTo(leftLtvRisk);
        }

        return left.createdDay.CompareTo(right.createdDay);
    }

    /// <summary>
    /// Null ranks last; MarginCalled ranks before Unsecured, which ranks before any other status.
    /// </summary>
    private int GetStatusRiskPriority(BankLoanSave loan)
    {
        if (loan == null)
        {
            return int.MaxValue;
        }

        if (loan.status == BankLoanStatus.MarginCalled)
        {
            return 0;
        }

        if (loan.status == BankLoanStatus.Unsecured)
        {
            return 1;
        }

        return 2;
    }

    /// <summary>
    /// Example: collateral 1000 with a threshold of 85 gives a safe balance of floor(1000*84/100) =
    /// 840, so a balance of 900 needs 60, limited by the money available and the balance. Using
    /// threshold minus one lands the new ratio below the threshold rather than on it. The minimum
    /// of 1 guarantees progress.
    /// </summary>
    private int GetRiskTargetPayment(BankLoanSave loan, int availablePayment)
    {
        if (loan == null)
        {
            return 0;
        }

        if (loan.status != BankLoanStatus.MarginCalled)
        {
            return Mathf.Min(availablePayment, loan.remainingBalance);
        }

        int collateralValue = GetCollateralValueForLoan(loan);
        int safeLoanBalance = Mathf.FloorToInt(collateralValue * Mathf.Max(0, marginCallLoanToValuePercent - 1) / 100f);
        int paymentToExitMarginCall = Mathf.Max(1, loan.remainingBalance - safeLoanBalance);
        return Mathf.Min(new[]
        {
            availablePayment,
            loan.remainingBalance,
            paymentToExitMarginCall,
        });
    }

    /// <summary>
    /// Only investment loans can be margin called; other types are forced to Active with their
    /// warning cleared. Example: a balance of 900 against collateral of 1000 is 90%, at or above
    /// 85, so the loan is MarginCalled. The announcement fires when the loan enters the state or
    /// has no warning day, not on every night it stays there.
    /// </summary>
    private void RefreshMarginState(BankLoanSave loan, int currentDay)
    {
        if (loan == null || !IsOutstanding(loan))
        {
            return;
        }

        if (loan.collateralType != BankCollateralType.Investment)
        {
            loan.status = BankLoanStatus.Active;
            loan.marginCallWarningDay = -1;
            return;
        }

        int collateralValue = GetCollateralValue(loan.collateralType, loan.collateralId);
        bool isMarginCalled = GetLoanToValuePercentValue(loan.remainingBalance, collateralValue) >= Mathf.Max(1, marginCallLoanToValuePercent);
        bool wasMarginCalled = loan.status == BankLoanStatus.MarginCalled;
        loan.status = isMarginCalled ? BankLoanStatus.MarginCalled : BankLoanStatus.Active;
        if (!isMarginCalled)
        {
            loan.marginCallWarningDay = -1;
            return;
        }

        if (!wasMarginCalled || loan.marginCallWarningDay < 0)
        {
            loan.marginCallWarningDay = currentDay;
            AnnounceMarginCall(loan, collateralValue);
        }
    }

    /// <summary>
    /// Sends the margin message with the fallback icon when needed. The tutorial panel is shown at
    /// most once per id, tracked through TutorialPanelSeenState.
    /// </summary>
    private void AnnounceMarginCall(BankLoanSave loan, int collateralValue)
    {
        InvestmentMessageEvent.Trigger(
            $"Aviso de margen: tu garantia vale ${collateralValue} y debes ${loan.remainingBalance}. " +
            "Tienes una noche para pagar antes de que el banco liquide la inversion.",
            marginCallIcon != null ? marginCallIcon : taskFinancingIcon);

        if (string.IsNullOrWhiteSpace(marginCallTutorialId) || TutorialPanelSeenState.HasSeen(marginCallTutorialId))
        {
            return;
        }

        TutorialPanelEvent.Show(marginCallTutorialId);
        TutorialPanelSeenState.MarkSeen(marginCallTutorialId);
    }

    /// <summary>
    /// True only for an investment loan warned on an earlier day whose loan-to-value is still at or
    /// above the forced-liquidation threshold. With the default of 100, that means the balance at
    /// least equals the collateral value. Zero collateral counts as int.MaxValue.
    /// </summary>
    private bool ShouldForceLiquidate(BankLoanSave loan, int currentDay)
    {
        if (loan == null || loan.collateralType != BankCollateralType.Investment)
        {
            return false;
        }

        if (loan.marginCallWarningDay < 0 || currentDay <= loan.marginCallWarningDay)
        {
            return false;
        }

        int collateralValue = GetCollateralValue(loan.collateralType, loan.collateralId);
        return GetLoanToValuePercentValue(loan.remainingBalance, collateralValue) >= Mathf.Max(1, forcedLiquidationLoanToValuePercent);
    }

    /// <summary>
    /// Seizes the collateral at its current value and writes that value off the balance. A balance
    /// of 1200 against collateral of 1000 leaves 200 and status Liquidated; a balance below the
    /// value ends Paid. Either way the loan stops being outstanding, so a leftover balance is not
    /// collected again.
    /// </summary>
    private void LiquidateLoan(BankLoanSave loan)
    {
        if (loan == null || !IsOutstanding(loan))
        {
            return;
        }

        int collateralValue = GetCollateralValue(loan.collateralType, loan.collateralId);
        loan.remainingBalance = Mathf.Max(0, loan.remainingBalance - Mathf.Max(0, collateralValue));
        loan.status = loan.remainingBalance > 0 ? BankLoanStatus.Liquidated : BankLoanStatus.Paid;

        // Any non-investment loan that reaches here is handled as a property foreclosure.
        if (loan.collateralType == BankCollateralType.Investment)
        {
            LiquidateInvestmentCollateral(loan.collateralId, collateralValue);
        }
        else
        {
            ForeclosePropertyCollateral(loan.collateralId);
        }
    }

    /// <summary>
    /// Finds the investment by case-insensitive name, resets it, records its last sell price and
    /// marks it Sold. For Orc-currency investments the recorded price is the raw sell value rather
    /// than the common-currency liquidation value.
    /// </summary>
    private void LiquidateInvestmentCollateral(string npcName, int liquidationValue)
    {
        if (investmentsStorage == null || string.IsNullOrWhiteSpace(npcName))
        {
            return;
        }

        NPCInvestSO npc = null;
        foreach (KeyValuePair<string, InvestData> entry in investmentsStorage.InvestDataMap)
        {
            if (!string.Equals(entry.Key, npcName, StringComparison.OrdinalIgnoreCase) || entry.Value == null)
            {
                continue;
            }

            npc = entry.Value.npc;
            // The sell value is captured before RestartInvestment runs, so the recorded price
            // comes from the investment as it was when seized.
            int sellValue = Mathf.Max(0, entry.Value.GetSellValue());
            entry.Value.RestartInvestment();
            entry.Value.SetLastSellPrice(entry.Value.moneyInventory == MoneyType.Orc ? sellValue : liquidationValue);
            break;
        }

        if (npc != null)
        {
            investmentsStorage.SetInvestmentState(npc, InvestStates.Sold, 0);
        }
    }

    /// <summary>
    /// Writes off the whole remaining balance and marks the loan Liquidated before undoing the
    /// financed task.
    /// </summary>
    private void CancelTaskFinancing(BankLoanSave loan)
    {
        if (loan == null)
        {
            return;
        }

        loan.remainingBalance = 0;
        loan.status = BankLoanStatus.Liquidated;
        RevertFinancedTaskCollateral(loan.collateralId);
    }

    /// <summary>
    /// Prefers a loaded FarmUpgradeManager for the property, inactive ones included, and stops at
    /// the first match. Only when none exists does it edit the stored farm data directly.
    /// </summary>
    private void RevertFinancedTaskCollateral(string collateralId)
    {
        if (!TryParseTaskFinancingCollateralId(collateralId, out string propertyId, out string taskId))
        {
            return;
        }

        FarmUpgradeManager[] managers = GameObject.FindObjectsOfType<FarmUpgradeManager>(true);
        for (int i = 0; i < managers.Length; i++)
        {
            FarmUpgradeManager manager = managers[i];
            if (manager != null && string.Equals(manager.PropertyId, propertyId, StringComparison.OrdinalIgnoreCase))
            {
                manager.RevertFinancedTask(taskId);
                return;
            }
        }

        RevertFinancedTaskInStorage(propertyId, taskId);
    }

    /// <summary>
    /// Fallback revert for when no matching farm manager is found.
    /// </summary>
    private void RevertFinancedTaskInStorage(string propertyId, string taskId)
    {
        // Dependencies are resolved here because this path can run without a farm scene loaded.
        ResolveDependencies();
        if (propertiesStorage == null)
        {
            return;
        }

        FarmSettingsSO settings = propertiesStorage.GetSettings(propertyId);
        if (settings == null)
        {
            return;
        }

        FarmDataSave data = propertiesStorage.GetState(settings);
        if (data == null)
        {
            return;
        }

        // Removes the task from both the completed and in-progress lists. If neither list held it,
        // nothing is saved or announced.
        bool changed = data.completedTaskIds != null && data.completedTaskIds.Remove(taskId);
        if (data.inProgressTasks != null)
        {
            changed |= data.inProgressTasks.RemoveAll(t => t != null && string.Equals(t.taskId, taskId, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        if (!changed)
        {
            return;
        }

        // Daily yield is rebuilt as the base plus the dailyEarnedIncrease of every Productive task
        // still completed. Example: base 50 with remaining productive tasks adding 10 and 15 gives
        // 75.
        int bonus = 0;
        if (settings.allTasks != null && data.completedTaskIds != null)
        {
            foreach (FarmTaskSO task in settings.allTasks)
            {
                if (task != null && task.taskType == FarmTaskType.Productive
                    && data.completedTaskIds.Contains(task.taskId))
                {
                    bonus += task.dailyEarnedIncrease;
                }
            }
        }

        data.currentDailyYield = settings.baseDailyEarned + bonus;
        propertiesStorage.SetState(settings, data, true);
        InvestmentMessageEvent.Trigger("Financiacion impaga: la tarea financiada se ha revertido.", taskFinancingIcon);
    }

    /// <summary>
    /// Requires non-empty text on both sides of the first separator. "farm::plow" yields farm and
    /// plow, while "::plow" and "farm::" fail.
    /// </summary>
    private static bool TryParseTaskFinancingCollateralId(string collateralId, out string propertyId, out string taskId)
    {
        propertyId = null;
        taskId = null;
        if (string.IsNullOrWhiteSpace(collateralId))
        {
            return false;
        }

        int separatorIndex = collateralId.IndexOf(TaskIdSeparator, StringComparison.Ordinal);
        if (separatorIndex <= 0 || separatorIndex >= collateralId.Length - TaskIdSeparator.Length)
        {
            return false;
        }

        propertyId = collateralId.Substring(0, separatorIndex);
        taskId = collateralId.Substring(separatorIndex + TaskIdSeparator.Length);
        return true;
    }

    /// <summary>
    /// Marks the property unowned with zero yield in storage, then has every matching farm manager
    /// apply the foreclosure. Unlike the task revert, it does not stop at the first match.
    /// </summary>
    private void ForeclosePropertyCollateral(string propertyId)
    {
        if (propertiesStorage == null || string.IsNullOrWhiteSpace(propertyId))
        {
            return;
        }

        FarmSettingsSO settings = propertiesStorage.GetSettings(propertyId);
        if (settings == null)
        {
            return;
        }

        FarmDataSave data = propertiesStorage.GetState(settings);
        if (data == null)
        {
            return;
        }

        data.isOwned = false;
        data.currentDailyYield = 0;
        propertiesStorage.SetState(settings, data, true);

        FarmUpgradeManager[] managers = GameObject.FindObjectsOfType<FarmUpgradeManager>(true);
        for (int i = 0; i < managers.Length; i++)
        {
            FarmUpgradeManager manager = managers[i];
            if (manager != null && string.Equals(manager.PropertyId, propertyId, StringComparison.OrdinalIgnoreCase))
            {
                manager.ApplyBankForeclosure();
            }
        }
    }

    /// <summary>
    /// Task financing and unknown types are valued at 0, which gives them no borrowing cap and an
    /// int.MaxValue loan-to-value.
    /// </summary>
    private int GetCollateralValue(BankCollateralType collateralType, string collateralId)
    {
        switch (collateralType)
        {
            case BankCollateralType.Investment:
                return GetInvestmentCollateralValue(collateralId);
            case BankCollateralType.Property:
                return BankPropertyValuation.GetPropertyValue(propertiesStorage, collateralId);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Looks the name up directly in InvestDataMap, whereas liquidation scans the same map
    /// case-insensitively.
    /// </summary>
    private int GetInvestmentCollateralValue(string npcName)
    {
        if (investmentsStorage == null || string.IsNullOrWhiteSpace(npcName))
        {
            return 0;
        }

        if (!investmentsStorage.InvestDataMap.TryGetValue(npcName, out InvestData investment) || investment == null)
        {
            return 0;
        }

        return GetInvestmentCollateralValue(investment);
    }

    /// <summary>
    /// Only a Bought investment has value. Orc-currency values are converted to common currency so
    /// that all caps and ratios use one unit.
    /// </summary>
    private static int GetInvestmentCollateralValue(InvestData investment)
    {
        if (investment == null || investment.InvestState != InvestStates.Bought)
        {
            return 0;
        }

        int rawValue = Mathf.Max(0, investment.GetSellValue());
        return investment.moneyInventory == MoneyType.Orc
            ? Level3OrcBankLoanManager.OrcToCommonEquivalent(rawValue)
            : rawValue;
    }

    /// <summary>
    /// Property loans use the property cap; every other type uses the investment cap. Negative
    /// values become 0 and the result is rounded down, so 333 at 75% allows 249.
    /// </summary>
    private int GetMaxLoanAmount(BankCollateralType collateralType, int collateralValue)
    {
        int maxPercent = collateralType == BankCollateralType.Property
            ? propertyMaxLoanToValuePercent
            : investmentMaxLoanToValuePercent;
        return Mathf.Max(0, Mathf.FloorToInt(Mathf.Max(0, collateralValue) * Mathf.Clamp(maxPercent, 0, 100) / 100f));
    }

    /// <summary>
    /// Rounds up, so fractional interest is charged in full: 333 at 15% is 382.95, charged as 383.
    /// </summary>
    private int GetTotalDebtForPrincipal(int principal, int interestPercent)
    {
        return Mathf.CeilToInt(Mathf.Max(0, principal) * (100 + Mathf.Max(0, interestPercent)) / 100f);
    }

    /// <summary>
    /// Rounded up, so the installments can add up to more than the total; the final collection is
    /// capped at the remaining balance. Example: 1035 over 4 gives 259 a day, with 258 taken last.
    /// </summary>
    private int CalculateDailyPayment(int totalDebt, int installments)
    {
        return Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0, totalDebt) / (float)Mathf.Max(1, installments)));
    }

    /// <summary>
    /// Re-clamps its input so a stray value cannot produce a rate outside the configured
    /// installment range. The result is never negative, however large the discount.
    /// </summary>
    private int ResolveInterestPercent(int installments)
    {
        int clampedInstallments = ClampInstallments(installments);
        int defaultInstallments = DefaultRepaymentInstallments;
        int resolvedInterest = Mathf.Max(0, bankInterestPercent);

        if (clampedInstallments > defaultInstallments)
        {
            resolvedInterest += (clampedInstallments - defaultInstallments) * Mathf.Max(0, extraInterestPerInstallmentPercent);
        }
        else if (clampedInstallments < defaultInstallments)
        {
            resolvedInterest -= (defaultInstallments - clampedInstallments) * Mathf.Max(0, shortTermInterestDiscountPercent);
        }

        return Mathf.Max(0, resolvedInterest);
    }

    /// <summary>
    /// Keeps requested installments within the sanitized min and max.
    /// </summary>
    private int ClampInstallments(int installments)
    {
        return Mathf.Clamp(installments, MinRepaymentInstallments, MaxRepaymentInstallments);
    }

    private int GetMinInstallments()
    {
        return Mathf.Max(1, minRepaymentInstallments);
    }

    private int GetDefaultInstallments()
    {
        return Mathf.Clamp(Mathf.Max(1, repaymentInstallments), MinRepaymentInstallments, MaxRepaymentInstallments);
    }

    private int GetMaxInstallments()
    {
        return Mathf.Max(MinRepaymentInstallments, maxRepaymentInstallments);
    }

    private int CalculateTotalDebt()
    {
        int total = 0;
        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            if (IsOutstanding(loan))
            {
                total += Mathf.Max(0, loan.remainingBalance);
            }
        }

        return total;
    }

    /// <summary>
    /// Expected charge at the next collection, using the same per-loan cap as the nightly charge.
    /// </summary>
    private int CalculateDailyDebt()
    {
        int total = 0;
        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            if (IsOutstanding(loan))
            {
                total += Mathf.Min(Mathf.Max(1, loan.dailyPayment), Mathf.Max(0, loan.remainingBalance));
            }
        }

        return total;
    }

    /// <summary>
    /// Sums original principal rather than remaining balance, so partial repayment frees no
    /// capacity until the loan is fully settled.
    /// </summary>
    private int CalculateActivePrincipal()
    {
        int total = 0;
        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            if (IsOutstanding(loan))
            {
                total += Mathf.Max(0, loan.principal);
            }
        }

        return total;
    }

    /// <summary>
    /// Rebuilds both quote lists, which resolves dependencies and scans storage, on every read.
    /// Collateral already backing a loan still contributes its full cap.
    /// </summary>
    private int CalculateTotalDebtCapacity()
    {
        int total = 0;
        List<BankLoanQuote> investmentQuotes = GetInvestmentLoanQuotes();
        for (int i = 0; i < investmentQuotes.Count; i++)
        {
            total += investmentQuotes[i].MaxLoanAmount;
        }

        List<BankLoanQuote> propertyQuotes = GetPropertyLoanQuotes();
        for (int i = 0; i < propertyQuotes.Count; i++)
        {
            total += propertyQuotes[i].MaxLoanAmount;
        }

        return total;
    }

    /// <summary>
    /// Zero or negative collateral gives int.MaxValue when anything is owed and 0 otherwise, so
    /// worthless collateral exceeds any threshold. Example: 900 over 1000 gives 90; 901 over 1000
    /// gives 90.1, rounded up to 91.
    /// </summary>
    private static int GetLoanToValuePercentValue(int remainingBalance, int collateralValue)
    {
        if (collateralValue <= 0)
        {
            return remainingBalance > 0 ? int.MaxValue : 0;
        }

        return Mathf.CeilToInt(Mathf.Max(0, remainingBalance) / (float)collateralValue * 100f);
    }

    /// <summary>
    /// Paid and Liquidated loans, and any loan without a positive balance, are not outstanding, and
    /// the totals, lookups and saves in this class skip them.
    /// </summary>
    private static bool IsOutstanding(BankLoanSave loan)
    {
        return loan != null
            && loan.remainingBalance > 0
            && (loan.status == BankLoanStatus.Active
                || loan.status == BankLoanStatus.MarginCalled
                || loan.status == BankLoanStatus.Unsecured);
    }

    private void NormalizeLoanStates()
    {
        for (int i = 0; i < _loans.Count; i++)
        {
            NormalizeLoanState(_loans[i]);
        }
    }

    /// <summary>
    /// Settles a non-positive balance to 0 and marks the loan Paid, but leaves Liquidated as is.
    /// </summary>
    private static void NormalizeLoanState(BankLoanSave loan)
    {
        if (loan == null || loan.remainingBalance > 0)
        {
            return;
        }

        loan.remainingBalance = 0;
        if (loan.status != BankLoanStatus.Liquidated)
        {
            loan.status = BankLoanStatus.Paid;
        }
    }

    /// <summary>
    /// Property loans and task financing are tagged Property; only investment loans use Investment.
    /// </summary>
    private static ItemSourceType GetMoneySource(BankCollateralType collateralType)
    {
        return collateralType != BankCollateralType.Investment ? ItemSourceType.Property : ItemSourceType.Investment;
    }

    /// <summary>
    /// Combines the enum name, the lowercased collateral id with spaces turned to underscores, and
    /// a GUID. Repeat loans on the same collateral therefore get distinct ids.
    /// </summary>
    private static string CreateLoanId(BankCollateralType collateralType, string collateralId)
    {
        string safeId = string.IsNullOrWhiteSpace(collateralId)
            ? "asset"
            : collateralId.Trim().ToLowerInvariant().Replace(" ", "_");
        return $"{collateralType}_{safeId}_{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Called at the top of most entry points so an unassigned storage is found on demand; inactive
    /// objects are included when searching for InvestmentsStorage.
    /// </summary>
    private void ResolveDependencies()
    {
        if (investmentsStorage == null)
        {
            investmentsStorage = FindObjectOfType<InvestmentsStorage>(true);
        }

        if (propertiesStorage == null)
        {
            propertiesStorage = PropertiesStorage.GetOrCreate();
        }
    }

    /// <summary>
    /// Each change both persists the file and tells the debt overview to refresh.
    /// </summary>
    private void SavePersistentStateNow()
    {
        SaveBankLoans();
        DebtOverviewService.NotifyDebtChanged();
    }

    private string GetDebtDisplayName(BankLoanSave loan)
    {
        if (loan == null)
        {
            return "Prestamo bancario";
        }

        switch (loan.collateralType)
        {
            case BankCollateralType.Investment:
                return $"Prestamo sobre inversion: {loan.collateralId}";
            case BankCollateralType.Property:
                return $"Prestamo sobre propiedad: {loan.collateralId}";
            case BankCollateralType.TaskFinancing:
                return $"Financiacion de tarea: {loan.collateralId}";
            default:
                return "Prestamo bancario";
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        EnsureSaveFileAndFolderGetter();
        LoadBankLoans();
        _loaded = true;
    }

    private void EnsureSaveFileAndFolderGetter()
    {
        if (_saveFileAndFolderGetter == null)
        {
            _saveFileAndFolderGetter = new SaveFileAndFolderGetter(GlobalSaveKey);
        }
    }

    /// <summary>
    /// Writes only outstanding loans, to a per-user folder under InventoryEngine with the
    /// .bankloans extension.
    /// </summary>
    private void SaveBankLoans()
    {
        EnsureSaveFileAndFolderGetter();
        MMSaveLoadManager.Save(CreateStorageSave(), _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension), _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName));
    }

    /// <summary>
    /// A missing or unreadable file reaches ApplyStorageSave as null, which leaves the list empty.
    /// </summary>
    private void LoadBankLoans()
    {
        EnsureSaveFileAndFolderGetter();
        BankLoanStorageSave save = (BankLoanStorageSave)MMSaveLoadManager.Load(
            typeof(BankLoanStorageSave),
            _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension),
            _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName));

        ApplyStorageSave(save);
    }

    /// <summary>
    /// Normalizes each loan in place before filtering, so saving also updates the in-memory status
    /// of settled loans.
    /// </summary>
    private BankLoanStorageSave CreateStorageSave()
    {
        BankLoanStorageSave save = new BankLoanStorageSave();
        for (int i = 0; i < _loans.Count; i++)
        {
            BankLoanSave loan = _loans[i];
            NormalizeLoanState(loan);
            if (loan != null && IsOutstanding(loan))
            {
                save.loans.Add(loan);
            }
        }

        return save;
    }

    /// <summary>
    /// Replaces the in-memory list entirely, and null data leaves no loans. Entries saved without
    /// an installment count get the current default.
    /// </summary>
    private void ApplyStorageSave(BankLoanStorageSave save)
    {
        _loans.Clear();
        if (save == null || save.loans == null)
        {
            return;
        }

        for (int i = 0; i < save.loans.Count; i++)
        {
            BankLoanSave loan = save.loans[i];
            NormalizeLoanState(loan);
            if (IsOutstanding(loan))
            {
                if (loan.installments <= 0)
                {
                    loan.installments = DefaultRepaymentInstallments;
                }

                _loans.Add(loan);
            }
        }
    }

    /// <summary>
    /// Lets the newest inspector terms apply to the surviving instance while its loans stay
    /// untouched. Icons and the tutorial id are copied only when the source has them set.
    /// </summary>
    private void ApplyCurrentBankTermsFrom(BankLoanManager source)
    {
        if (source == null)
        {
            return;
        }

        bankInterestPercent = source.bankInterestPercent;
        minRepaymentInstallments = source.minRepaymentInstallments;
        repaymentInstallments = source.repaymentInstallments;
        maxRepaymentInstallments = source.maxRepaymentInstallments;
        extraInterestPerInstallmentPercent = source.extraInterestPerInstallmentPercent;
        shortTermInterestDiscountPercent = source.shortTermInterestDiscountPercent;
        investmentMaxLoanToValuePercent = source.investmentMaxLoanToValuePercent;
        propertyMaxLoanToValuePercent = source.propertyMaxLoanToValuePercent;
        collectionTime = source.collectionTime;
        marginCallLoanToValuePercent = source.marginCallLoanToValuePercent;
        forcedLiquidationLoanToValuePercent = source.forcedLiquidationLoanToValuePercent;
        maxMissedPaymentStrikes = source.maxMissedPaymentStrikes;
        taskFinancingExtraInterestPercent = source.taskFinancingExtraInterestPercent;
        taskFinancingInstallments = source.taskFinancingInstallments;
        if (source.taskFinancingIcon != null)
        {
            taskFinancingIcon = source.taskFinancingIcon;
        }

        if (!string.IsNullOrWhiteSpace(source.marginCallTutorialId))
        {
            marginCallTutorialId = source.marginCallTutorialId;
        }

        if (source.marginCallIcon != null)
        {
            marginCallIcon = source.marginCallIcon;
        }
    }

    /// <summary>
    /// Serializes the same outstanding-only payload as the file save.
    /// </summary>
    public override string OnSave()
    {
        return JsonUtility.ToJson(CreateStorageSave());
    }

    /// <summary>
    /// Empty data is ignored, keeping the current loans.
    /// </summary>
    public override void OnLoad(string data)
    {
        if (!string.IsNullOrEmpty(data))
        {
            ApplyStorageSave(JsonUtility.FromJson<BankLoanStorageSave>(data));
        }
    }

    public override string GetGuid()
    {
        return GlobalSaveKey;
    }

    public override void ValidateGuid()
    {
    }

    /// <summary>
    /// Returns false; loans are written by SaveBankLoans after each change and on the Save game
    /// event.
    /// </summary>
    public override bool ShouldBeSaved()
    {
        return false;
    }

    /// <summary>
    /// Only the surviving instance subscribes, so a duplicate removed in Awake never receives
    /// events.
    /// </summary>
    private void OnEnable()
    {
        if (Instance != this)
        {
            return;
        }

        this.MMEventStartListening<TimeOfDayEvent>();
        this.MMEventStartListening<MMGameEvent>();
    }

    /// <summary>
    /// Unsubscribing is done unconditionally, covering whichever events were registered in
    /// OnEnable.
    /// </summary>
    private void OnDisable()
    {
        this.MMEventStopListening<TimeOfDayEvent>();
        this.MMEventStopListening<MMGameEvent>();
    }

    /// <summary>
    /// Collection runs only for the phase matching collectionTime; the day number it carries lets
    /// ProcessLoansForDay skip loans already charged that day.
    /// </summary>
    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        if (Instance != this)
        {
            return;
        }

        if (eventType.EventType == collectionTime)
        {
            ProcessLoansForDay(eventType.CurrentDay);
        }
    }

    /// <summary>
    /// A Save event writes the file. A Load event re-reads it, replacing the in-memory loans, and
    /// then notifies the debt overview.
    /// </summary>
    public void OnMMEvent(MMGameEvent eventType)
    {
        if (Instance != this || eventType.EventName == null)
        {
            return;
        }

        if (eventType.EventName == "Save")
        {
            SaveBankLoans();
        }

        if (eventType.EventName == "Load")
        {
            _loaded = false;
            EnsureLoaded();
            DebtOverviewService.NotifyDebtChanged();
        }
    }
}
