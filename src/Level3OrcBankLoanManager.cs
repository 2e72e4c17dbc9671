/*
 * Runs a persistent singleton that lends Orc against bought investments or owned properties and
 * collects one installment per loan per day at a set time of day. A valid quote pays the principal
 * out in Orc and stores the loan; repayments and collections shrink its balance and recompute the
 * installment. Each missed installment adds a late fee and a strike, and reaching the strike limit
 * liquidates or forecloses the collateral. Balances switch between Orc and common coins as the
 * Level 3 economy turns on or off. The loan list is written to its own save file when it changes
 * and reread on a Load game event.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Level 3 bank debts, secured by investments or properties and paid in Orc inside level 3.
/// </summary>
public class Level3OrcBankLoanManager : MMPersistentBase, MMEventListener<TimeOfDayEvent>, MMEventListener<MMGameEvent>, IDebtProvider
{
    /// <summary>
    /// Serves both as the seed for the standalone save file name and as the value GetGuid returns.
    /// </summary>
    private const string GlobalSaveKey = "Level3OrcBankLoans";
    /// <summary>
    /// SavePersistentStateNow and EnsureLoaded resolve the same folder and file name from these, so
    /// changing one side alone would leave saved loans unreadable.
    /// </summary>
    private const string SaveFolderName = "InventoryEngine/";
    private const string SaveFileExtension = ".orcbankloans";
    /// <summary>
    /// Every Orc payout and every payment taken by this manager is tagged with this source.
    /// </summary>
    private const ItemSourceType BankTelemetrySource = ItemSourceType.Bank;

    /// <summary>
    /// Default terms for the three banks; when a second manager wakes while one exists, Awake hands
    /// its list to the singleton through ApplyTermsFrom, replacing these.
    /// </summary>
    [Header("Banks")]
    [SerializeField] private List<Level3OrcBankTerms> banks = new List<Level3OrcBankTerms>
    {
        new Level3OrcBankTerms
        {
            bankId = Level3OrcBankId.AgriCredit,
            displayName = "Credito Agricola Orc",
            interestPercent = 20,
            variableRate = false,
            maxLoanAmountOrc = 125000,
            maxLoanToValuePercent = 300,
            installments = 4,
            lateFeePercentOfInstallment = 25
        },
        new Level3OrcBankTerms
        {
            bankId = Level3OrcBankId.IndustrialBank,
            displayName = "Banco Industrial Orc",
            interestPercent = 35,
            variableRate = false,
            maxLoanAmountOrc = 250000,
            maxLoanToValuePercent = 450,
            installments = 5,
            lateFeePercentOfInstallment = 35
        },
        new Level3OrcBankTerms
        {
            bankId = Level3OrcBankId.LiquidityDesk,
            displayName = "Mesa de Liquidez Orc",
            interestPercent = 10,
            variableRate = true,
            variableRateStartsAfterEconomyDay = 1,
            maxLoanAmountOrc = 350000,
            maxLoanToValuePercent = 600,
            installments = 6,
            lateFeePercentOfInstallment = 45
        }
    };

    [Header("Collection")]
    [SerializeField] private TimeOfDay collectionTime = TimeOfDay.Dusk;
    /// <summary>
    /// Matched case-insensitively anywhere inside the active scene name, so "Level3_Town" and
    /// "level3" both count as the Level 3 economy.
    /// </summary>
    [SerializeField] private string level3SceneNameToken = "Level3";
    /// <summary>
    /// Read through MaxMissedPaymentStrikes, which never lets it drop below 1, so a value of 0
    /// still liquidates on the first missed installment.
    /// </summary>
    [SerializeField] private int maxMissedPaymentStrikes = 3;

    [Header("Dependencies")]
    [SerializeField] private InvestmentsStorage investmentsStorage;
    /// <summary>
    /// When left empty in the inspector, ResolveDependencies fills these at the point of use.
    /// </summary>
    [SerializeField] private PropertiesStorage propertiesStorage;

    /// <summary>
    /// Set by the first manager to wake; later duplicates route their terms into it and destroy
    /// themselves.
    /// </summary>
    public static Level3OrcBankLoanManager Instance { get; private set; }

    /// <summary>
    /// Repayment, collection and liquidation remove a loan once its balance reaches zero, and
    /// saving and loading skip any loan without a positive balance.
    /// </summary>
    private readonly List<Level3OrcBankLoan> _loans = new List<Level3OrcBankLoan>();
    /// <summary>
    /// Cached Orc-per-common rate, refreshed whenever the economy controller reports a positive
    /// rate and used when the controller is gone, as after leaving Level 3; it is also written to
    /// the save.
    /// </summary>
    private float _lastKnownOrcPerCommonRate = 1f;
    private SaveFileAndFolderGetter _saveFileAndFolderGetter;
    /// <summary>
    /// Keeps EnsureLoaded from rereading the file; a Load game event clears it to force a fresh
    /// read.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Raised by NotifyDebtChanged together with the DebtOverviewService notification after loans
    /// change or state is loaded.
    /// </summary>
    public static event Action DebtChanged;
    public IReadOnlyList<Level3OrcBankTerms> Banks => banks;

    /// <summary>
    /// Número de impagos consecutivos (cada uno con su mora) antes de que la garantía de
    /// cualquier préstamo se liquide al instante.
    /// </summary>
    public int MaxMissedPaymentStrikes => Mathf.Max(1, maxMissedPaymentStrikes);

    /// <summary>
    /// Appends, rather than replaces, one snapshot per loan with a positive balance, loading the
    /// file first if needed; a null list is ignored. The next installment is capped by the balance,
    /// so a 2,700 installment on a 1,000 balance shows 1,000, and a stored installment of 0 shows
    /// as 1.
    /// </summary>
    public void GetActiveDebts(List<DebtSnapshot> debts)
    {
        if (debts == null)
        {
            return;
        }

        EnsureLoaded();

        for (int i = 0; i < _loans.Count; i++)
        {
            Level3OrcBankLoan loan = _loans[i];
            if (loan == null || loan.remainingBalance <= 0)
            {
                continue;
            }

            Level3OrcBankTerms terms = FindTermsByLoan(loan);
            // Falls back to the stored bank name string when the terms are missing or have a blank
            // display name.
            string bankLabel = terms != null && !string.IsNullOrWhiteSpace(terms.displayName) ? terms.displayName : loan.bankId;

            debts.Add(new DebtSnapshot
            {
                Id = $"orc-bank-loan:{loan.bankId}:{loan.collateralType}:{loan.collateralId}",
                DisplayName = bankLabel + ": " + loan.collateralId,
                SourceType = DebtSourceType.OrcBankLoan,
                Currency = loan.balanceIsCommon ? MoneyType.Common : MoneyType.Orc,
                RemainingBalance = Mathf.Max(0, loan.remainingBalance),
                NextInstallment = Mathf.Min(Mathf.Max(1, loan.installmentAmount), Mathf.Max(0, loan.remainingBalance)),
                CollectionTime = collectionTime
            });
        }
    }

    /// <summary>
    /// Clears the static singleton as the runtime starts, so a reference left from an earlier play
    /// session without a domain reload doesn't make the next manager destroy itself.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void InitializeStatics()
    {
        Instance = null;
    }

    private void Awake()
    {
        // Awake runs before OnEnable and Destroy is deferred to the end of the frame, so a
        // duplicate still reaches OnEnable, finds Instance set to another object and skips
        // subscribing.
        if (Instance != null && Instance != this)
        {
            Instance.ApplyTermsFrom(this);
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // DontDestroyOnLoad only keeps root objects, so the manager is detached from any parent
        // first.
        transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
        SaveActive = false;
        ResolveDependencies();
        // Loading here lets debt queries and quotes see saved loans before the first collection.
        EnsureLoaded();
    }

    /// <summary>
    /// Returns the first entry matching the id, or null when none exists; null entries in the list
    /// are skipped.
    /// </summary>
    public Level3OrcBankTerms GetTerms(Level3OrcBankId bankId)
    {
        for (int i = 0; i < banks.Count; i++)
        {
            if (banks[i] != null && banks[i].bankId == bankId)
            {
                return banks[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns an empty string for an unknown bank; variable-rate banks show only their starting
    /// rate because the balance is later scaled by inflation rather than by a new percent.
    /// </summary>
    public string GetRateSummary(Level3OrcBankId bankId)
    {
        Level3OrcBankTerms terms = GetTerms(bankId);
        if (terms == null)
        {
            return string.Empty;
        }

        if (!terms.variableRate)
        {
            return $"Interes fijo: {terms.interestPercent}%";
        }

        return $"Interes inicial: {terms.interestPercent}% | La deuda se ajusta con la inflacion";
    }

    /// <summary>
    /// Loans store the bank as its enum name, so the lookup compares against bankId.ToString(); the
    /// first loan with a positive balance wins.
    /// </summary>
    public Level3OrcBankLoan GetActiveLoan(Level3OrcBankId bankId)
    {
        string bankName = bankId.ToString();
        for (int i = 0; i < _loans.Count; i++)
        {
            Level3OrcBankLoan loan = _loans[i];
            if (loan != null && loan.remainingBalance > 0 && loan.bankId == bankName)
            {
                return loan;
            }
        }

        return null;
    }

    public bool HasActiveLoan(Level3OrcBankId bankId)
    {
        return GetActiveLoan(bankId) != null;
    }

    /// <summary>
    /// Allows one active loan per bank, and new loans only while the Level 3 economy is active.
    /// </summary>
    public bool CanRequestNewLoan(Level3OrcBankId bankId)
    {
        return !HasActiveLoan(bankId) && IsLevel3EconomyActive();
    }

    /// <summary>
    /// Sums balances in Orc, converting balances held in common coins with the current or last
    /// known rate; 300 common at a rate of 4 counts as 1,200 Orc, while Orc balances are added as
    /// they are.
    /// </summary>
    public int TotalDebtOrcEquivalent()
    {
        float rate = GetCurrentOrExitRate();
        int total = 0;
        for (int i = 0; i < _loans.Count; i++)
        {
            Level3OrcBankLoan loan = _loans[i];
            if (loan != null && loan.remainingBalance > 0)
            {
                total += loan.balanceIsCommon
                    ? Mathf.CeilToInt(loan.remainingBalance * Mathf.Max(1f, rate))
                    : loan.remainingBalance;
            }
        }
        return total;
    }

    /// <summary>
    /// Only loans with a positive balance whose collateral has not been liquidated count, and ids
    /// compare case-insensitively; a blank id is never reported as mortgaged.
    /// </summary>
    public bool IsCollateralMortgaged(BankCollateralType collateralType, string collateralId)
    {
        if (string.IsNullOrWhiteSpace(collateralId))
        {
            return false;
        }

        for (int i = 0; i < _loans.Count; i++)
        {
            Level3OrcBankLoan loan = _loans[i];
            if (loan != null &&
                loan.remainingBalance > 0 &&
                !loan.collateralLiquidated &&
                loan.CollateralType == collateralType &&
                string.Equals(loan.collateralId, collateralId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Combines this manager's loans with the regular bank's, so GetLoanQuote rejects an asset
    /// pledged to either.
    /// </summary>
    private bool IsCollateralMortgagedAnywhere(BankCollateralType collateralType, string collateralId)
    {
        if (IsCollateralMortgaged(collateralType, collateralId))
        {
            return true;
        }

        // Loans from the regular bank can hold the same property or investment.
        return BankLoanManager.Instance != null && BankLoanManager.Instance.HasActiveLoan(collateralType, collateralId);
    }

    /// <summary>
    /// Lists every candidate of the requested type, including ones already pledged, which are
    /// flagged rather than dropped; an unknown bank yields an empty list. Investments marked
    /// disableMortgage and properties without a state or id are skipped.
    /// </summary>
    public List<Level3OrcCollateralOption> GetCollateralOptions(Level3OrcBankId bankId, BankCollateralType collateralType)
    {
        ResolveDependencies();
        List<Level3OrcCollateralOption> options = new List<Level3OrcCollateralOption>();
        Level3OrcBankTerms terms = GetTerms(bankId);
        if (terms == null)
        {
            return options;
        }

        if (collateralType == BankCollateralType.Investment && investmentsStorage != null)
        {
            List<InvestData> investments = investmentsStorage.DisplayCurrentInvestments();
            for (int i = 0; i < investments.Count; i++)
            {
                InvestData data = investments[i];
                if (data == null || data.npc == null || data.disableMortgage)
                {
                    continue;
                }

                AddCollateralOption(options, terms, BankCollateralType.Investment, data.npc.npcName);
            }
        }
        else if (collateralType == BankCollateralType.Property && propertiesStorage != null)
        {
            List<PropertyDataSave> properties = propertiesStorage.GetOwnedProperties();
            for (int i = 0; i < properties.Count; i++)
            {
                PropertyDataSave property = properties[i];
                if (property == null || property.state == null || string.IsNullOrWhiteSpace(property.propertyId))
                {
                    continue;
                }

                AddCollateralOption(options, terms, BankCollateralType.Property, property.propertyId);
            }
        }

        return options;
    }

    private void AddCollateralOption(List<Level3OrcCollateralOption> options, Level3OrcBankTerms terms, BankCollateralType collateralType, string collateralId)
    {
        // Each option is valued separately in Orc, so the loan cap differs per asset.
        int collateralValue = GetCollateralValueOrc(collateralType, collateralId);
        options.Add(new Level3OrcCollateralOption
        {
            CollateralType = collateralType,
            CollateralId = collateralId,
            CollateralValueOrc = collateralValue,
            MaxLoanAmountOrc = GetMaxLoanAmountOrc(terms, collateralValue),
            MortgagedHere = IsCollateralMortgaged(collateralType, collateralId),
            // Regular-bank loans can block a new Level 3 loan on the same property/investment.
            MortgagedElsewhere = BankLoanManager.Instance != null && BankLoanManager.Instance.HasActiveLoan(collateralType, collateralId)
        });
    }

    /// <summary>
    /// Always returns a quote, filled in only when the bank exists; IsValid is the flag to check
    /// before lending.
    /// </summary>
    public Level3OrcBankLoanQuote GetLoanQuote(Level3OrcBankId bankId, BankCollateralType collateralType, string collateralId, int requestedAmountOrc)
    {
        ResolveDependencies();
        Level3OrcBankTerms terms = GetTerms(bankId);
        Level3OrcBankLoanQuote quote = new Level3OrcBankLoanQuote
        {
            BankId = bankId,
            CollateralType = collateralType,
            CollateralId = collateralId
        };
        if (terms == null)
        {
            return quote;
        }

        int collateralValue = GetCollateralValueOrc(collateralType, collateralId);
        int maxAmount = GetMaxLoanAmountOrc(terms, collateralValue);
        // The request is clamped into 1..maxAmount, so 0 becomes 1 and an oversized request
        // becomes the cap; with no borrowing room the principal is 0 and the quote is invalid.
        int principal = maxAmount > 0 ? Mathf.Clamp(requestedAmountOrc, 1, maxAmount) : 0;
        int totalDebt = principal > 0 ? GetTotalDebtForPrincipal(terms, principal) : 0;
        int installments = Mathf.Max(1, terms.installments);

        quote.CollateralValueOrc = collateralValue;
        quote.MaxLoanAmountOrc = maxAmount;
        quote.Principal = principal;
        quote.InterestPercent = Mathf.Max(0, terms.interestPercent);
        quote.Installments = installments;
        quote.TotalDebtOrc = totalDebt;
        // The total is split evenly and rounded up: 13,500 over 5 installments gives 2,700, while
        // 10,001 over 4 gives 2,501.
        quote.InstallmentAmountOrc = totalDebt > 0 ? Mathf.Max(1, Mathf.CeilToInt(totalDebt / (float)installments)) : 0;
        quote.LoanToValuePercent = GetLoanToValuePercent(principal, collateralValue);
        // Validity needs a positive principal, a non-blank collateral id, no open loan at this
        // bank, an asset not pledged here or at the regular bank, and the Level 3 economy running.
        quote.IsValid = principal > 0 &&
                        !string.IsNullOrWhiteSpace(collateralId) &&
                        !HasActiveLoan(bankId) &&
                        !IsCollateralMortgagedAnywhere(collateralType, collateralId) &&
                        IsLevel3EconomyActive();
        return quote;
    }

    /// <summary>
    /// For an unknown bank the principal is returned unchanged, meaning no interest.
    /// </summary>
    public int GetTotalDebtForPrincipal(Level3OrcBankId bankId, int principalOrc)
    {
        Level3OrcBankTerms terms = GetTerms(bankId);
        return terms == null ? principalOrc : GetTotalDebtForPrincipal(terms, principalOrc);
    }

    private static int GetTotalDebtForPrincipal(Level3OrcBankTerms terms, int principalOrc)
    {
        // Flat interest on the principal, rounded up: 10,000 at 35% gives 10,000 × 135 / 100 =
        // 13,500. Negative principals and rates count as 0.
        return Mathf.CeilToInt(Mathf.Max(0, principalOrc) * (100 + Mathf.Max(0, terms.interestPercent)) / 100f);
    }

    private static int GetMaxLoanAmountOrc(Level3OrcBankTerms terms, int collateralValueOrc)
    {
        // Long math keeps a large collateral value times a percent such as 600 from overflowing
        // int. The result is the lower of value × LTV / 100 and the bank cap: 50,000 Orc at 300%
        // gives 150,000, capped to 125,000, while 20,000 gives 60,000. A cap below 1 counts as 1.
        long byCollateral = (long)Mathf.Max(0, collateralValueOrc) * Mathf.Max(0, terms.maxLoanToValuePercent) / 100L;
        return (int)Math.Min(Mathf.Max(1, terms.maxLoanAmountOrc), Math.Max(0L, byCollateral));
    }

    /// <summary>
    /// Rounded up, so 60,000 on 20,000 gives 300. Worthless collateral gives int.MaxValue for any
    /// positive loan and 0 for none.
    /// </summary>
    public int GetLoanToValuePercent(int loanAmount, int collateralValue)
    {
        if (collateralValue <= 0)
        {
            return loanAmount > 0 ? int.MaxValue : 0;
        }

        return Mathf.CeilToInt(Mathf.Max(0, loanAmount) / (float)collateralValue * 100f);
    }

    /// <summary>
    /// Returns false without side effects when the quote is invalid or there is no money handler;
    /// otherwise the loan starts in Orc with the full interest-included balance.
    /// </summary>
    public bool TryRequestLoan(Level3OrcBankId bankId, BankCollateralType collateralType, string collateralId, int requestedAmountOrc, out Level3OrcBankLoan loan)
    {
        loan = null;
        Level3OrcBankLoanQuote quote = GetLoanQuote(bankId, collateralType, collateralId, requestedAmountOrc);
        if (!quote.IsValid || MoneyHandler.instance == null)
        {
            return false;
        }

        Level3OrcBankTerms terms = GetTerms(bankId);
        // The inflation multiplier at issue becomes the baseline for variable-rate indexing, so
        // only inflation after the loan raises its balance; the floor keeps the later division by
        // it finite.
        float multiplier = Level3EconomyStateController.Instance != null
            ? Mathf.Max(0.0001f, Level3EconomyStateController.Instance.CurrentInflationMultiplier)
            : 1f;

        loan = new Level3OrcBankLoan
        {
            bankId = bankId.ToString(),
            collateralType = (int)collateralType,
            collateralId = collateralId,
            principalOrc = quote.Principal,
            remainingBalance = quote.TotalDebtOrc,
            balanceIsCommon = false,
            installmentAmount = quote.InstallmentAmountOrc,
            installmentsRemaining = quote.Installments,
            missedPayments = 0,
            lastCollectionEconomyDay = -1,
            isVariableRate = terms != null && terms.variableRate,
            lastIndexedInflationMultiplier = multiplier,
            collateralLiquidated = false
        };
        _loans.Add(loan);
        // The principal is credited after the loan is stored, and the rate is cached and the file
        // saved before listeners hear of the new debt.
        MoneyHandler.instance.AddOrcMoney(quote.Principal, BankTelemetrySource);
        RefreshLastKnownRate();
        SavePersistentStateNow();
        NotifyDebtChanged();
        return true;
    }

    /// <summary>
    /// The loan is first converted to the current scene's currency, so its balance and the wallet
    /// read next use the same unit. The payment is the smallest of the request, the balance and the
    /// funds, so partial repayments work; with empty funds it returns false without charging.
    /// </summary>
    public bool TryRepayLoan(Level3OrcBankId bankId, int amount, out int paidAmount)
    {
        paidAmount = 0;
        Level3OrcBankLoan loan = GetActiveLoan(bankId);
        if (loan == null || amount <= 0 || MoneyHandler.instance == null)
        {
            return false;
        }

        AlignLoanCurrency(loan);
        int availableFunds = loan.balanceIsCommon ? MoneyHandler.instance.CoinsQuantity : MoneyHandler.instance.OrcCoinsQuantity;
        int payableAmount = Mathf.Min(new[] { amount, loan.remainingBalance, availableFunds });
        if (payableAmount <= 0)
        {
            return false;
        }

        if (loan.balanceIsCommon)
        {
            MoneyHandler.LessMoneyToPlayer(payableAmount, BankTelemetrySource);
        }
        else
        {
            MoneyHandler.instance.LessOrcMoney(payableAmount, BankTelemetrySource);
        }
        loan.remainingBalance -= payableAmount;
        // A real payment resets the strike streak.
        loan.missedPayments = 0;
        // A paid-off loan is dropped; otherwise the next installment is spread over the same
        // number of remaining installments.
        if (loan.remainingBalance <= 0)
        {
            _loans.Remove(loan);
        }
        else
        {
            RecalculateInstallment(loan);
        }

        paidAmount = payableAmount;
        SavePersistentStateNow();
        NotifyDebtChanged();
        return true;
    }

    /// <summary>
    /// Reads the wallet matching the loan's currency: common coins for a common balance, Orc for an
    /// Orc balance or a null loan.
    /// </summary>
    public int GetPlayerFundsForLoan(Level3OrcBankLoan loan)
    {
        if (MoneyHandler.instance == null)
        {
            return 0;
        }

        return loan != null && loan.balanceIsCommon ? MoneyHandler.instance.CoinsQuantity : MoneyHandler.instance.OrcCoinsQuantity;
    }

    public string GetCurrencyLabel(Level3OrcBankLoan loan)
    {
        return loan != null && loan.balanceIsCommon ? "$" : "Orc";
    }

    /// <summary>
    /// Balances are first put into the scene's currency, then each loan is charged at most once per
    /// day: the Level 3 economy day while that economy is active, otherwise the day carried by the
    /// time-of-day event.
    /// </summary>
    private void ProcessCollections(int timeOfDayDay)
    {
        RefreshLastKnownRate();
        AlignAllLoanCurrencies();
        bool economyActive = IsLevel3EconomyActive();
        int economyDay = economyActive && Level3EconomyStateController.Instance != null ? Level3EconomyStateController.Instance.CurrentDay : timeOfDayDay;
        bool anyChanged = false;

        // Iterating backwards lets loans be removed inside the loop, including by
        // LiquidateCollateral, without skipping the next one.
        for (int i = _loans.Count - 1; i >= 0; i--)
        {
            Level3OrcBankLoan loan = _loans[i];
            if (loan == null || loan.remainingBalance <= 0 || loan.lastCollectionEconomyDay == economyDay)
            {
                continue;
            }

            // Stamping the day before collecting means a second event on the same day skips the
            // loan even when its installment was missed.
            loan.lastCollectionEconomyDay = economyDay;
            anyChanged = true;

            Level3OrcBankTerms terms = FindTermsByLoan(loan);
            // Indexing runs before the charge, so an inflation-raised balance also raises this
            // day's installment, and its message is shown above the collection message.
            string indexMessage = economyActive ? ApplyVariableRateIndexingIfNeeded(loan, terms, economyDay) : string.Empty;
            CollectInstallment(loan, terms, indexMessage);

            if (loan.remainingBalance <= 0)
            {
                _loans.Remove(loan);
            }
        }

        if (anyChanged)
        {
            SavePersistentStateNow();
            NotifyDebtChanged();
        }
    }

    /// <summary>
    /// Takes the whole installment or nothing; a short wallet is not partly charged. On success one
    /// installment is consumed and the next is recalculated from the new balance.
    /// </summary>
    private void CollectInstallment(Level3OrcBankLoan loan, Level3OrcBankTerms terms, string indexMessage)
    {
        string bankName = terms != null ? terms.displayName : loan.bankId;
        string currencyLabel = GetCurrencyLabel(loan);
        // The charge is at least 1 and never exceeds the remaining balance.
        int installment = Mathf.Min(Mathf.Max(1, loan.installmentAmount), loan.remainingBalance);
        int availableFunds = GetPlayerFundsForLoan(loan);

        if (MoneyHandler.instance != null && availableFunds >= installment)
        {
            if (loan.balanceIsCommon)
            {
                MoneyHandler.LessMoneyToPlayer(installment, BankTelemetrySource);
            }
            else
            {
                MoneyHandler.instance.LessOrcMoney(installment, BankTelemetrySource);
            }
            loan.remainingBalance -= installment;
            loan.installmentsRemaining = Mathf.Max(0, loan.installmentsRemaining - 1);

            if (loan.remainingBalance <= 0)
            {
                Notify(loan, bankName + ": deuda saldada.", indexMessage);
            }
            else
            {
                RecalculateInstallment(loan);
                Notify(loan, bankName + ": cobro " + FormatAmount(installment) + " " + currencyLabel + ". Saldo: " + FormatAmount(loan.remainingBalance) + " " + currencyLabel + ".", indexMessage);
            }
            return;
        }

        // Impago: mora sobre la cuota. La garantia se liquida al alcanzar el limite de faltas
        // consecutivas (LiquidateCollateral reinicia missedPayments a 0).
        int lateFeePercent = terms != null ? Mathf.Max(0, terms.lateFeePercentOfInstallment) : 25;
        // Terms missing from the list fall back to a 25% fee. The fee is rounded up with a minimum
        // of 1: a 2,700 installment at 25% adds 675, the balance grows and no installment is
        // consumed.
        int lateFee = Mathf.Max(1, Mathf.CeilToInt(installment * lateFeePercent / 100f));
        loan.remainingBalance += lateFee;
        loan.missedPayments++;
        // Keeps at least one installment left so a missed final installment still has a count to
        // spread the new balance over.
        loan.installmentsRemaining = Mathf.Max(1, loan.installmentsRemaining);
        RecalculateInstallment(loan);

        // Each loan liquidates at most once; after that, misses keep adding fees and strikes but
        // no longer trigger liquidation or show a strike warning.
        if (!loan.collateralLiquidated && loan.missedPayments >= MaxMissedPaymentStrikes)
        {
            LiquidateCollateral(loan, bankName);
            return;
        }

        string strikeNotice = loan.collateralLiquidated
            ? string.Empty
            : " Aviso " + loan.missedPayments + " de " + MaxMissedPaymentStrikes + ": a la tercera falta la garantia se liquida.";
        Notify(loan, bankName + ": no habia " + currencyLabel + " suficiente para la cuota de " + FormatAmount(installment) + ". Cargo por mora: " + FormatAmount(lateFee) + " " + currencyLabel + ". Saldo: " + FormatAmount(loan.remainingBalance) + " " + currencyLabel + "." + strikeNotice, indexMessage);
    }

    /// <summary>
    /// Only Orc balances of variable-rate loans are indexed, and only once the economy day is past
    /// the bank's start day, so from day 2 for a start of 1. The balance scales by current over
    /// last indexed multiplier: 10,000 Orc going from 1.0 to 1.2 becomes 12,000.
    /// </summary>
    private string ApplyVariableRateIndexingIfNeeded(Level3OrcBankLoan loan, Level3OrcBankTerms terms, int economyDay)
    {
        if (loan == null || !loan.isVariableRate || loan.balanceIsCommon)
        {
            return string.Empty;
        }

        int indexingStart = terms != null ? Mathf.Max(0, terms.variableRateStartsAfterEconomyDay) : 1;
        if (economyDay <= indexingStart || Level3EconomyStateController.Instance == null)
        {
            return string.Empty;
        }

        float currentMultiplier = Mathf.Max(0.0001f, Level3EconomyStateController.Instance.CurrentInflationMultiplier);
        float previousMultiplier = Mathf.Max(0.0001f, loan.lastIndexedInflationMultiplier);
        // Falling inflation never lowers the debt, but it lowers the baseline, so a later rise is
        // measured from that lower value.
        if (currentMultiplier <= previousMultiplier)
        {
            loan.lastIndexedInflationMultiplier = currentMultiplier;
            return string.Empty;
        }

        int oldBalance = loan.remainingBalance;
        loan.remainingBalance = Mathf.CeilToInt(loan.remainingBalance * (currentMultiplier / previousMultiplier));
        loan.lastIndexedInflationMultiplier = currentMultiplier;
        RecalculateInstallment(loan);

        int increase = Mathf.Max(0, loan.remainingBalance - oldBalance);
        return increase <= 0 ? string.Empty : "La deuda se ajusto por inflacion: +" + FormatAmount(increase) + " Orc. Nuevo saldo: " + FormatAmount(loan.remainingBalance) + " Orc.";
    }

    /// <summary>
    /// Spreads the balance over the remaining installments, rounded up and at least 1: 1,000 over 3
    /// gives 334.
    /// </summary>
    private void RecalculateInstallment(Level3OrcBankLoan loan)
    {
        int installmentsLeft = Mathf.Max(1, loan.installmentsRemaining);
        loan.installmentAmount = Mathf.Max(1, Mathf.CeilToInt(loan.remainingBalance / (float)installmentsLeft));
    }

    /// <summary>
    /// Values are read before the asset is sold or foreclosed, because afterwards the investment is
    /// no longer Bought and reads as worth 0. The native value goes to the investment's sell
    /// record, while the value in the loan's currency is what gets written off the debt.
    /// </summary>
    private void LiquidateCollateral(Level3OrcBankLoan loan, string bankName)
    {
        ResolveDependencies();
        string currencyLabel = GetCurrencyLabel(loan);
        bool nativeIsOrc;
        int liquidationValue = GetCollateralValueNative(loan.CollateralType, loan.collateralId, out nativeIsOrc);
        int collateralValue = loan.balanceIsCommon
            ? GetCollateralValueCommon(loan.CollateralType, loan.collateralId)
            : GetCollateralValueOrc(loan.CollateralType, loan.collateralId);
        if (loan.CollateralType == BankCollateralType.Investment)
        {
            LiquidateInvestmentCollateral(loan.collateralId, liquidationValue);
        }
        else
        {
            ForeclosePropertyCollateral(loan.collateralId);
        }

        // A 13,500 balance against collateral worth 10,000 leaves 3,500, which stays open with a
        // recalculated installment; liquidation also clears the strikes.
        loan.remainingBalance = Mathf.Max(0, loan.remainingBalance - Mathf.Max(0, collateralValue));
        loan.collateralLiquidated = true;
        loan.missedPayments = 0;

        if (loan.remainingBalance <= 0)
        {
            _loans.Remove(loan);
            Notify(loan, bankName + ": garantia liquidada por " + FormatAmount(collateralValue) + " " + currencyLabel + ". Deuda cerrada.");
        }
        else
        {
            RecalculateInstallment(loan);
            Notify(loan, bankName + ": garantia liquidada por " + FormatAmount(collateralValue) + " " + currencyLabel + ". La deuda restante de " + FormatAmount(loan.remainingBalance) + " " + currencyLabel + " no caduca.");
        }
    }

    /// <summary>
    /// Matches the entry case-insensitively, resets it, records the liquidation value as its last
    /// sell price and marks the investment Sold; nothing happens when the storage or name is
    /// missing.
    /// </summary>
    private void LiquidateInvestmentCollateral(string npcName, int liquidationValue)
    {
        if (investmentsStorage == null || string.IsNullOrWhiteSpace(npcName))
        {
            return;
        }

        NPCInvestSO investNpc = null;
        foreach (KeyValuePair<string, InvestData> entry in investmentsStorage.InvestDataMap)
        {
            if (!string.Equals(entry.Key, npcName, StringComparison.OrdinalIgnoreCase) || entry.Value == null)
            {
                continue;
            }

            investNpc = entry.Value.npc;
            entry.Value.RestartInvestment();
            entry.Value.SetLastSellPrice(liquidationValue);
            break;
        }

        if (investNpc != null)
        {
            investmentsStorage.SetInvestmentState(investNpc, InvestStates.Sold, 0);
        }
    }

    /// <summary>
    /// Marks the property as not owned with no daily yield and stores that state, returning early
    /// at each missing link.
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

        FarmDataSave state = propertiesStorage.GetState(settings);
        if (state == null)
        {
            return;
        }

        state.isOwned = false;
        state.currentDailyYield = 0;
        propertiesStorage.SetState(settings, state, true);

        // Includes inactive objects, so upgrade managers for the foreclosed property react even
        // while disabled.
        FarmUpgradeManager[] managers = FindObjectsOfType<FarmUpgradeManager>(true);
        for (int i = 0; i < managers.Length; i++)
        {
            if (managers[i] != null && string.Equals(managers[i].PropertyId, propertyId, StringComparison.OrdinalIgnoreCase))
            {
                managers[i].ApplyBankForeclosure();
            }
        }
    }

    /// <summary>
    /// Orc values pass through; common values are multiplied by the rate and rounded down, so 500
    /// common at a rate of 4 gives 2,000 Orc.
    /// </summary>
    public int GetCollateralValueOrc(BankCollateralType collateralType, string collateralId)
    {
        bool nativeIsOrc;
        int nativeValue = GetCollateralValueNative(collateralType, collateralId, out nativeIsOrc);
        return nativeIsOrc ? nativeValue : Mathf.FloorToInt(nativeValue * Mathf.Max(1f, GetCurrentOrExitRate()));
    }

    /// <summary>
    /// Inverse of GetCollateralValueOrc: Orc values are divided by the rate and rounded down, 2,000
    /// Orc at 4 giving 500.
    /// </summary>
    private int GetCollateralValueCommon(BankCollateralType collateralType, string collateralId)
    {
        bool nativeIsOrc;
        int nativeValue = GetCollateralValueNative(collateralType, collateralId, out nativeIsOrc);
        return nativeIsOrc ? Mathf.FloorToInt(nativeValue / Mathf.Max(1f, GetCurrentOrExitRate())) : nativeValue;
    }

    /// <summary>
    /// Investments count only while Bought and report their own currency; property values leave
    /// nativeIsOrc false, so they are treated as common coins and converted.
    /// </summary>
    private int GetCollateralValueNative(BankCollateralType collateralType, string collateralId, out bool nativeIsOrc)
    {
        nativeIsOrc = false;
        ResolveDependencies();
        switch (collateralType)
        {
            case BankCollateralType.Investment:
                InvestData investment;
                if (investmentsStorage != null && !string.IsNullOrWhiteSpace(collateralId) && investmentsStorage.InvestDataMap.TryGetValue(collateralId, out investment) && investment != null && investment.InvestState == InvestStates.Bought)
                {
                    nativeIsOrc = investment.moneyInventory == MoneyType.Orc;
                    return Mathf.Max(0, investment.GetSellValue());
                }
                return 0;
            case BankCollateralType.Property:
                return BankPropertyValuation.GetPropertyValue(propertiesStorage, collateralId);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Needs both the economy controller and an active scene whose name contains the token; if
    /// either is missing, balances are kept in common coins.
    /// </summary>
    public bool IsLevel3EconomyActive()
    {
        if (Level3EconomyStateController.Instance == null)
        {
            return false;
        }

        string sceneName = SceneManager.GetActiveScene().name;
        return !string.IsNullOrEmpty(sceneName) && sceneName.IndexOf(level3SceneNameToken, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Refreshes the cache from the controller when it reports a positive rate and never returns
    /// less than 1, so converting to Orc never shrinks an amount.
    /// </summary>
    private float GetCurrentOrExitRate()
    {
        if (Level3EconomyStateController.Instance != null && Level3EconomyStateController.Instance.CurrentOrcPerCommonRate > 0f)
        {
            _lastKnownOrcPerCommonRate = Level3EconomyStateController.Instance.CurrentOrcPerCommonRate;
        }

        return Mathf.Max(1f, _lastKnownOrcPerCommonRate);
    }

    /// <summary>Last known Orc-per-common rate; valid outside level 3 too.</summary>
    public static float LastKnownOrcPerCommonRate
    {
        // Goes through the instance when one exists so the cache is refreshed; without a manager
        // it reads the controller directly and falls back to 1.
        get
        {
            if (Instance != null)
            {
                return Instance.GetCurrentOrExitRate();
            }

            if (Level3EconomyStateController.Instance != null && Level3EconomyStateController.Instance.CurrentOrcPerCommonRate > 0f)
            {
                return Mathf.Max(1f, Level3EconomyStateController.Instance.CurrentOrcPerCommonRate);
            }

            return 1f;
        }
    }

    /// <summary>Converts an Orc amount to its common-currency equivalent with the known rate.</summary>
    public static int OrcToCommonEquivalent(int orcAmount)
    {
        // Rounded down: 1,000 Orc at a rate of 4 gives 250; negative amounts give 0.
        return Mathf.FloorToInt(Mathf.Max(0, orcAmount) / Mathf.Max(1f, LastKnownOrcPerCommonRate));
    }

    private void RefreshLastKnownRate()
    {
        GetCurrentOrExitRate();
    }

    /// <summary>
    /// A 1,200 Orc balance leaving Level 3 at a rate of 4 becomes 300 common, and returning at 4
    /// restores 1,200; if the rate moved meanwhile, the Orc balance moves with it. Rounding up and
    /// the minimum of 1 keep a positive balance from converting to zero.
    /// </summary>
    private void AlignLoanCurrency(Level3OrcBankLoan loan)
    {
        if (loan == null || loan.remainingBalance <= 0)
        {
            return;
        }

        bool economyActive = IsLevel3EconomyActive();
        float rate = GetCurrentOrExitRate();
        // Balances are kept in Orc inside level 3 and in common coins outside it.
        if (economyActive && loan.balanceIsCommon)
        {
            loan.remainingBalance = Mathf.CeilToInt(loan.remainingBalance * rate);
            loan.balanceIsCommon = false;
            RecalculateInstallment(loan);
        }
        else if (!economyActive && !loan.balanceIsCommon)
        {
            loan.remainingBalance = Mathf.Max(1, Mathf.CeilToInt(loan.remainingBalance / rate));
            loan.balanceIsCommon = true;
            RecalculateInstallment(loan);
        }
    }

    /// <summary>
    /// Saves and notifies only when some loan actually switched currency.
    /// </summary>
    private void AlignAllLoanCurrencies()
    {
        bool changed = false;
        for (int i = 0; i < _loans.Count; i++)
        {
            Level3OrcBankLoan loan = _loans[i];
            if (loan != null)
            {
                bool wasCommon = loan.balanceIsCommon;
                AlignLoanCurrency(loan);
                changed |= wasCommon != loan.balanceIsCommon;
            }
        }

        if (changed)
        {
            SavePersistentStateNow();
            NotifyDebtChanged();
        }
    }

    /// <summary>
    /// Ignored on duplicates; a scene change is what moves balances across the Level 3 boundary.
    /// </summary>
    private void HandleActiveSceneChanged(Scene previous, Scene next)
    {
        if (Instance != this)
        {
            return;
        }

        AlignAllLoanCurrencies();
    }

    /// <summary>
    /// Matches on the enum name stored in the loan and returns null for a loan whose bank is no
    /// longer in the list.
    /// </summary>
    private Level3OrcBankTerms FindTermsByLoan(Level3OrcBankLoan loan)
    {
        if (loan == null)
        {
            return null;
        }

        for (int i = 0; i < banks.Count; i++)
        {
            if (banks[i] != null && banks[i].bankId.ToString() == loan.bankId)
            {
                return banks[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Invariant culture keeps comma group separators regardless of locale: 1234567 gives
    /// "1,234,567", and negatives show as 0.
    /// </summary>
    public static string FormatAmount(int value)
    {
        return Mathf.Max(0, value).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Blank messages are dropped; a non-blank prefix such as an inflation notice goes on its own
    /// line above the message, and the bank's logo is attached when its terms are found.
    /// </summary>
    private void Notify(Level3OrcBankLoan loan, string message, string prefixMessage = "")
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(prefixMessage))
        {
            message = prefixMessage + "\n" + message;
        }

        Level3OrcBankTerms terms = FindTermsByLoan(loan);
        InvestmentMessageEvent.Trigger(message, terms != null ? terms.logo : null);
    }

    private void NotifyDebtChanged()
    {
        DebtChanged?.Invoke();
        DebtOverviewService.NotifyDebtChanged();
    }

    /// <summary>
    /// Each reference is looked up only while unset: investments storage by searching objects
    /// including inactive ones, properties storage through GetOrCreate.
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
    /// Copies only terms, collection time and strike limit, never loans; the list is shared by
    /// reference, and a null or empty source list leaves current terms untouched.
    /// </summary>
    private void ApplyTermsFrom(Level3OrcBankLoanManager source)
    {
        if (source == null || source.banks == null || source.banks.Count == 0)
        {
            return;
        }

        banks = source.banks;
        collectionTime = source.collectionTime;
        maxMissedPaymentStrikes = source.maxMissedPaymentStrikes;
    }

    /// <summary>
    /// Writes the full loan list to the standalone file immediately rather than waiting for a game
    /// save.
    /// </summary>
    private void SavePersistentStateNow()
    {
        EnsureSaveFileAndFolderGetter();
        MMSaveLoadManager.Save(CreateStorageSave(), _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension), _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName));
    }

    /// <summary>
    /// A null load result clears the loan list and keeps the cached rate; the flag is set either
    /// way, so the file is read once until a Load event clears it.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        EnsureSaveFileAndFolderGetter();
        Level3OrcBankLoanStorageSave save = (Level3OrcBankLoanStorageSave)MMSaveLoadManager.Load(typeof(Level3OrcBankLoanStorageSave), _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension), _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName));
        ApplyStorageSave(save);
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
    /// Holds the live loan objects and skips fully paid ones; the saved rate is floored at 1.
    /// </summary>
    private Level3OrcBankLoanStorageSave CreateStorageSave()
    {
        Level3OrcBankLoanStorageSave save = new Level3OrcBankLoanStorageSave();
        save.lastKnownOrcPerCommonRate = Mathf.Max(1f, _lastKnownOrcPerCommonRate);
        for (int i = 0; i < _loans.Count; i++)
        {
            if (_loans[i] != null && _loans[i].remainingBalance > 0)
            {
                save.loans.Add(_loans[i]);
            }
        }

        return save;
    }

    private void ApplyStorageSave(Level3OrcBankLoanStorageSave save)
    {
        _loans.Clear();
        if (save == null)
        {
            return;
        }

        _lastKnownOrcPerCommonRate = Mathf.Max(1f, save.lastKnownOrcPerCommonRate);

        if (save.loans == null)
        {
            return;
        }

        for (int i = 0; i < save.loans.Count; i++)
        {
            Level3OrcBankLoan loan = save.loans[i];
            if (loan != null && loan.remainingBalance > 0)
            {
                // A non-positive baseline is reset to 1, so indexing scales from a neutral
                // multiplier instead of the 0.0001 floor, which would multiply the balance many
                // thousandfold.
                if (loan.lastIndexedInflationMultiplier <= 0f)
                {
                    loan.lastIndexedInflationMultiplier = 1f;
                }
                _loans.Add(loan);
            }
        }
    }

    /// <summary>
    /// JSON form of the same data the standalone file holds.
    /// </summary>
    public override string OnSave()
    {
        return JsonUtility.ToJson(CreateStorageSave());
    }

    /// <summary>
    /// Empty data keeps the current loans, but listeners are notified either way.
    /// </summary>
    public override void OnLoad(string data)
    {
        if (!string.IsNullOrEmpty(data))
        {
            ApplyStorageSave(JsonUtility.FromJson<Level3OrcBankLoanStorageSave>(data));
        }

        NotifyDebtChanged();
    }

    public override string GetGuid()
    {
        return GlobalSaveKey;
    }

    public override void ValidateGuid()
    {
    }

    /// <summary>
    /// Returns false, so anything consulting it is told to skip this object; loans are persisted by
    /// SavePersistentStateNow instead.
    /// </summary>
    public override bool ShouldBeSaved()
    {
        return false;
    }

    /// <summary>
    /// Duplicates skip subscribing, so only the singleton collects, saves and reacts to scene
    /// changes.
    /// </summary>
    private void OnEnable()
    {
        if (Instance != null && Instance != this)
        {
            return;
        }

        this.MMEventStartListening<TimeOfDayEvent>();
        EventRegister.MMEventStartListening<MMGameEvent>(this);
        SceneManager.activeSceneChanged += HandleActiveSceneChanged;
    }

    private void OnDisable()
    {
        this.MMEventStopListening<TimeOfDayEvent>();
        EventRegister.MMEventStopListening<MMGameEvent>(this);
        SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
    }

    /// <summary>
    /// Collects only on the configured time of day; the event's day is the fallback when the Level
    /// 3 economy is not active.
    /// </summary>
    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        if (Instance != this)
        {
            return;
        }

        if (eventType.EventType == collectionTime)
        {
            ProcessCollections(eventType.CurrentDay);
        }
    }

    /// <summary>
    /// "Save" caches the rate and rewrites the loan file; "Load" clears the loaded flag so the file
    /// is read again, then listeners are told the debts may have changed.
    /// </summary>
    public void OnMMEvent(MMGameEvent eventType)
    {
        if (Instance != this || eventType.EventName == null)
        {
            return;
        }

        if (eventType.EventName == "Save")
        {
            RefreshLastKnownRate();
            SavePersistentStateNow();
        }
        if (eventType.EventName == "Load")
        {
            _loaded = false;
            EnsureLoaded();
            NotifyDebtChanged();
        }
    }
}
