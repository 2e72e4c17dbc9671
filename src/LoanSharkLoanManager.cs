/*
 * Keeps at most one loan in memory, reads it from its own save file on first use, and moves it
 * forward once per day when the collection-time event arrives. TryRequestLoan pays out and saves
 * right away. Daily processing may add a surprise charge, then either collects a whole installment
 * or adds a late fee, spreads the balance over the installments left, saves and posts a message.
 * The loan is also reported as a DebtSnapshot, and the global "Save" and "Load" game events write
 * or reread the file.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

[Serializable]
public class LoanSharkLoanSave
{
    /// <summary>
    /// remainingBalance holds principal plus interest plus any later fees and charges. It is not
    /// the principal alone.
    /// </summary>
    public int principal;
    public int remainingBalance;
    public int installmentAmount;
    public int installmentsRemaining;
    public int missedPayments;
    public int daysActive;
    public int surpriseChargesApplied;
    /// <summary>
    /// -1 marks a loan that has not been processed on any day yet.
    /// </summary>
    public int lastProcessedDay = -1;
}

[Serializable]
public class LoanSharkLoanData
{
    /// <summary>
    /// Null means no loan is active.
    /// </summary>
    public LoanSharkLoanSave activeLoan;
}

/// <summary>
/// El Fixer's loans: no collateral, one loan at a time, a flat interest on the principal, repaid in
/// installments collected at collectionTime. A missed installment adds a late fee, and every few
/// nights the lender adds a surprise charge on what is still owed, up to a limit. The loan is kept
/// in its own save file, like the bank loans.
/// </summary>
public class LoanSharkLoanManager : MonoBehaviour, MMEventListener<TimeOfDayEvent>, MMEventListener<MMGameEvent>, IDebtProvider
{
    private const string GlobalSaveKey = "LoanShark";
    private const string SaveFolderName = "InventoryEngine/";
    private const string SaveFileExtension = ".loanshark";
    /// <summary>
    /// The same source tag is passed for both the payout and each collection.
    /// </summary>
    private const ItemSourceType MoneySource = ItemSourceType.Bank;

    [Header("Loan Terms")]
    [SerializeField] private TimeOfDay collectionTime = TimeOfDay.Night;
    [SerializeField] private int defaultLoanAmount = 100;
    [SerializeField] private int maximumLoanAmount = 1000;
    [SerializeField] private int interestPercent = 40;
    [SerializeField] private int installments = 5;
    [Tooltip("Added to the balance for each missed installment, as a percent of that installment.")]
    [SerializeField] private int lateFeePercentOfInstallment = 50;

    [Header("Surprise Charges")]
    [Tooltip("Every this many nights of the loan a surprise charge is added; 0 turns them off.")]
    [SerializeField] private int surpriseChargeEveryDays = 3;
    [SerializeField] private int surpriseChargePercent = 10;
    [SerializeField] private int maxSurpriseCharges = 2;

    [Header("Alerts")]
    [SerializeField] private string lenderName = "El Fixer";
    [SerializeField] private Sprite portrait;
    [SerializeField] private float alertDuration = 4f;
    [SerializeField] private NPCOfferDecisionPanel decisionPanel;

    private LoanSharkLoanData _data = new LoanSharkLoanData();
    private SaveFileAndFolderGetter _saveFileAndFolderGetter;
    /// <summary>
    /// Reads are lazy. Every public entry calls EnsureLoaded, so a query made before Awake still
    /// sees the saved loan.
    /// </summary>
    private bool _loaded;

    public bool CanRequestNewLoan { get { EnsureLoaded(); return !HasActiveLoan; } }
    public int MaximumLoanAmount => Mathf.Max(1, maximumLoanAmount);
    public int DefaultLoanAmount => Mathf.Clamp(defaultLoanAmount, 1, MaximumLoanAmount);
    public int InterestPercent => Mathf.Max(0, interestPercent);

    /// <summary>
    /// A loan with a balance of zero or less counts as absent, and EnsureLoaded drops such a loan
    /// on reading.
    /// </summary>
    private bool HasActiveLoan => _data.activeLoan != null && _data.activeLoan.remainingBalance > 0;
    /// <summary>
    /// An installments setting of 0 or less is treated as 1.
    /// </summary>
    private int Installments => Mathf.Max(1, installments);

    private void Awake()
    {
        EnsureLoaded();
    }

    private void OnEnable()
    {
        this.MMEventStartListening<TimeOfDayEvent>();
        this.MMEventStartListening<MMGameEvent>();
    }

    private void OnDisable()
    {
        this.MMEventStopListening<TimeOfDayEvent>();
        this.MMEventStopListening<MMGameEvent>();
    }

    /// <summary>
    /// Rounded up like the bank: 101 at 40% gives 141.4, so 142.
    /// </summary>
    public int GetTotalDebtForPrincipal(int principal)
    {
        return Mathf.CeilToInt(Mathf.Max(0, principal) * (100 + InterestPercent) / 100f);
    }

    /// <summary>
    /// Pays the principal into the Common wallet and records the debt. The alert data is filled on
    /// refusal too, with the reason. showAlert also shows it on the decision panel.
    /// </summary>
    public bool TryRequestLoan(int amount, bool showAlert, out LoanSharkAlertData alertData)
    {
        EnsureLoaded();
        bool approved = false;
        // An active loan is refused before the amount is checked, and the refusal alert carries
        // the balance still owed.
        if (HasActiveLoan)
        {
            alertData = CreateAlert("Primero paga lo que me debes.", _data.activeLoan.remainingBalance);
        }
        else if (amount <= 0 || MoneyHandler.instance == null)
        {
            alertData = CreateAlert("Hoy no hay plata.", 0);
        }
        else
        {
            // Requests above the limit are lowered to it rather than refused.
            int principal = Mathf.Min(amount, MaximumLoanAmount);
            int total = GetTotalDebtForPrincipal(principal);
            // For example, 101 gives a total of 142 and 142 / 5 = 28.4, so 29. Recalculating after
            // each collection gives 29, 29, 28, 28 and 28, which adds up to exactly 142.
            _data.activeLoan = new LoanSharkLoanSave
            {
                principal = principal,
                remainingBalance = total,
                installmentAmount = Mathf.CeilToInt(total / (float)Installments),
                installmentsRemaining = Installments,
            };
            // The money is added only after the loan record exists, and it is saved right after.
            MoneyHandler.AddCommonMoneyToPlayer(principal, MoneySource);
            SaveNow();
            alertData = CreateAlert($"Ahi tienes ${FormatAmount(principal)}. Cada noche paso a cobrar ${FormatAmount(_data.activeLoan.installmentAmount)}.", total);
            approved = true;
        }

        if (showAlert)
        {
            ShowAlert(alertData);
        }

        return approved;
    }

    public void GetActiveDebts(List<DebtSnapshot> debts)
    {
        EnsureLoaded();
        // A null list is ignored. At most one entry is added.
        if (debts == null || !HasActiveLoan)
        {
            return;
        }

        LoanSharkLoanSave loan = _data.activeLoan;
        // NextInstallment is capped by the balance, so a nearly paid loan shows only what is left.
        debts.Add(new DebtSnapshot
        {
            Id = "loan-shark",
            DisplayName = "Prestamo de " + lenderName,
            SourceType = DebtSourceType.LoanShark,
            Currency = MoneyType.Common,
            RemainingBalance = loan.remainingBalance,
            NextInstallment = Mathf.Min(Mathf.Max(1, loan.installmentAmount), loan.remainingBalance),
            CollectionTime = collectionTime,
        });
    }

    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        // Time-of-day events other than collectionTime are ignored.
        if (eventType.EventType == collectionTime)
        {
            ProcessLoanForDay(eventType.CurrentDay);
        }
    }

    public void OnMMEvent(MMGameEvent eventType)
    {
        if (eventType.EventName == "Save")
        {
            SaveLoan();
        }
        else if (eventType.EventName == "Load")
        {
            // Clears the flag so EnsureLoaded rereads the file.
            _loaded = false;
            EnsureLoaded();
            DebtOverviewService.NotifyDebtChanged();
        }
    }

    private void ProcessLoanForDay(int currentDay)
    {
        EnsureLoaded();
        LoanSharkLoanSave loan = _data.activeLoan;
        // lastProcessedDay stops a second event on the same day from collecting twice.
        if (!HasActiveLoan || loan.lastProcessedDay == currentDay)
        {
            return;
        }

        loan.lastProcessedDay = currentDay;
        // daysActive counts processed collection days, not calendar days.
        loan.daysActive++;
        string message = string.Empty;
        int every = Mathf.Max(0, surpriseChargeEveryDays);
        // With every 3 and a maximum of 2, charges land on days 3 and 6 and none on day 9. Setting
        // every to 0 turns them off.
        if (every > 0 && loan.daysActive % every == 0 && loan.surpriseChargesApplied < Mathf.Max(0, maxSurpriseCharges))
        {
            // For example, a balance of 100 at 10% adds 10. A charge is always at least 1.
            int surprise = Mathf.Max(1, Mathf.CeilToInt(loan.remainingBalance * Mathf.Max(0, surpriseChargePercent) / 100f));
            loan.remainingBalance += surprise;
            loan.surpriseChargesApplied++;
            RecalculateInstallment(loan);
            message = $"Cargo sorpresa de ${FormatAmount(surprise)}. ";
        }

        // The installment is at least 1 and never more than the balance.
        int installment = Mathf.Min(Mathf.Max(1, loan.installmentAmount), loan.remainingBalance);
        // No partial collection: the whole installment or a miss.
        if (MoneyHandler.instance != null && MoneyHandler.instance.CoinsQuantity >= installment)
        {
            MoneyHandler.LessMoneyToPlayer(installment, MoneySource);
            loan.remainingBalance -= installment;
            // The count never drops below 0, and RecalculateInstallment treats 0 as 1.
            loan.installmentsRemaining = Mathf.Max(0, loan.installmentsRemaining - 1);
            if (loan.remainingBalance <= 0)
            {
                // A paid-off loan is removed before saving, so the file then stores no loan.
                _data.activeLoan = null;
                message += "Cobre mis ultimos $" + FormatAmount(installment) + ". Estamos a mano.";
            }
            else
            {
                RecalculateInstallment(loan);
                message += $"Cobre ${FormatAmount(installment)}. Me debes ${FormatAmount(loan.remainingBalance)}.";
            }
        }
        else
        {
            // For example, a missed 28 at 50% adds a fee of 14. A fee is always at least 1.
            int lateFee = Mathf.Max(1, Mathf.CeilToInt(installment * Mathf.Max(0, lateFeePercentOfInstallment) / 100f));
            loan.remainingBalance += lateFee;
            loan.missedPayments++;
            // At least one installment stays, so the missed amount and the fee are spread over a
            // real count.
            loan.installmentsRemaining = Mathf.Max(1, loan.installmentsRemaining);
            RecalculateInstallment(loan);
            message += $"No tenias mis ${FormatAmount(installment)}. Recargo de ${FormatAmount(lateFee)}. Me debes ${FormatAmount(loan.remainingBalance)}.";
        }

        SaveNow();
        // A message is posted on every processed day, whether the installment was paid or missed.
        InvestmentMessageEvent.Trigger(lenderName + ": " + message, portrait);
    }

    private static void RecalculateInstallment(LoanSharkLoanSave loan)
    {
        // For example, a balance of 113 over 4 remaining installments gives 28.25, rounded up to
        // 29.
        loan.installmentAmount = Mathf.Max(1, Mathf.CeilToInt(loan.remainingBalance / (float)Mathf.Max(1, loan.installmentsRemaining)));
    }

    private LoanSharkAlertData CreateAlert(string message, int debt)
    {
        // The debt is shown only when it is positive, so a refusal with no loan shows none.
        return new LoanSharkAlertData { Portrait = portrait, Message = message, Debt = debt, ShowDebt = debt > 0 };
    }

    private void ShowAlert(LoanSharkAlertData alertData)
    {
        NPCOfferDecisionPanel panel = decisionPanel != null ? decisionPanel : NPCOfferDecisionPanel.Instance;
        // An open panel is not interrupted; the alert goes out as a message event instead.
        if (panel != null && !panel.IsOpen)
        {
            panel.ShowLoanSharkAlert(alertData, alertDuration);
            return;
        }

        InvestmentMessageEvent.Trigger(lenderName + ": " + alertData.Message, portrait);
    }

    private static string FormatAmount(int value)
    {
        // Negative values display as 0, grouped with commas in the invariant culture.
        return Mathf.Max(0, value).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void SaveNow()
    {
        SaveLoan();
        // Every save also notifies debt listeners.
        DebtOverviewService.NotifyDebtChanged();
    }

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        EnsureSaveFileAndFolderGetter();
        LoanSharkLoanData save = (LoanSharkLoanData)MMSaveLoadManager.Load(
            typeof(LoanSharkLoanData),
            _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension),
            _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName));
        // A null result from the load starts with no loan.
        _data = save ?? new LoanSharkLoanData();
        if (_data.activeLoan != null && _data.activeLoan.remainingBalance <= 0)
        {
            _data.activeLoan = null;
        }

        _loaded = true;
    }

    private void EnsureSaveFileAndFolderGetter()
    {
        if (_saveFileAndFolderGetter == null)
        {
            // Created once with GlobalSaveKey and reused for both reading and writing.
            _saveFileAndFolderGetter = new SaveFileAndFolderGetter(GlobalSaveKey);
        }
    }

    private void SaveLoan()
    {
        EnsureSaveFileAndFolderGetter();
        // The file is written even when no loan is active, so a paid-off or empty state replaces
        // the earlier save.
        MMSaveLoadManager.Save(_data, _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension), _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName));
    }
}
