/*
 * Drives a multi-step bank loan panel: the player picks an investment or a property as collateral,
 * tunes the amount and number of installments, and takes a loan, or repays outstanding loans
 * either one loan at a time or with one total amount handed to the manager. Screens are child
 * objects found by name once in ResolveReferences, and ShowOnly switches between them. Buttons are
 * wired by object name in RegisterCallbacks and unwired in UnregisterCallbacks when the object is
 * disabled. Click handlers first update the selection fields (_selectedQuote, _selectedTermQuote,
 * _selectedLoan and the amount fields) and then call a Refresh method that rewrites that screen's
 * labels from them. Loan math and money changes come from BankLoanManager; this class only clamps
 * entered amounts to the player's coins and the debt before passing them on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Receives time-of-day events only to learn the current day, which is stamped onto new loans in
/// ConfirmLoanRequest.
/// </summary>
public class BankLoanUIController : MonoBehaviour, MMEventListener<TimeOfDayEvent> {
    private const string LiquidationRiskText = "RIESGO DE LIQUIDACION";
    /// <summary>
    /// Tutorial key. It is checked against the persisted seen state and also marked there, so the
    /// tutorial shows at most once per session and not again after it has been marked seen.
    /// </summary>
    private const string FirstBankLoanTutorialId = "COMMON_BankLoan";

    [Header("Dependencies")]
    [SerializeField] private BankLoanManager bankLoanManager;
    [SerializeField] private InvestmentsStorage investmentsStorage;
    [SerializeField] private PropertiesStorage propertiesStorage;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private InputManager inputManager;
    /// <summary>
    /// When true, enabling the object without going through OpenBank leaves the canvas hidden. When
    /// false, every enable shows the welcome screen.
    /// </summary>
    [SerializeField] private bool hideOnEnableUnlessOpened = true;

    [Header("Behavior")]
    [SerializeField] private bool disablePlayerInputWhileOpen = true;

    [Header("Sound Effects")]
    [SerializeField] private AudioSource soundEffectsAudioSource;
    [SerializeField] private AudioClip bankOpenSfx;
    [SerializeField] private AudioClip buttonClickSfx;
    [SerializeField] private AudioClip bankCloseSfx;
    [SerializeField] private AudioClip loanSuccessSfx;
    [SerializeField] private AudioClip paymentSuccessSfx;
    [SerializeField] private AudioClip notEnoughMoneySfx;

    [Header("Formatting")]
    [SerializeField] private string moneyFormat = "$ {0}";
    [SerializeField] private string percentFormat = "{0}%";

    [Header("Card Templates")]
    [SerializeField] private GameObject investmentCardTemplate;
    [SerializeField] private GameObject propertyCardTemplate;

    [SerializeField] private Color normalMortgageTint = Color.white;
    /// <summary>
    /// Applied to every Image under a card's mortgage indicator when the loan has at least one
    /// missed payment strike. Cards without strikes use normalMortgageTint.
    /// </summary>
    [SerializeField] private Color liquidationRiskTint = new Color(1f, 0.18f, 0.12f, 1f);
    /// <summary>
    /// The four risk colors are blended by GetRiskColor over a loan-to-collateral ratio from 0 to
    /// 1. The low-to-medium band covers 0 to 0.5, and the medium-to-high and high-to-critical bands
    /// cover 0.25 each.
    /// </summary>
    [SerializeField] private Color lowRiskColor = new Color(0.12f, 0.72f, 0.28f, 1f);
    [SerializeField] private Color mediumRiskColor = new Color(1f, 0.86f, 0.08f, 1f);
    [SerializeField] private Color highRiskColor = new Color(1f, 0.45f, 0.05f, 1f);
    [SerializeField] private Color criticalRiskColor = new Color(1f, 0.08f, 0.04f, 1f);
    /// <summary>
    /// Used while no asset is selected. Its alpha of 0 makes the risk bar fill and the level swatch
    /// invisible instead of showing a stale color.
    /// </summary>
    [SerializeField] private Color emptyRiskColor = new Color(1f, 1f, 1f, 0f);

    /// <summary>
    /// Amount added or removed by the loan amount plus and minus buttons. SetRequestedAmount clamps
    /// the result to 0..MaxLoanAmount of the selected quote.
    /// </summary>
    [SerializeField] private int amountStep = 100;
    /// <summary>
    /// Step for both the per-loan and the global payment plus and minus buttons. ClampPayment caps
    /// each result to the lower of the debt and the player's coins.
    /// </summary>
    [SerializeField] private int paymentStep = 100;

    /// <summary>
    /// Screen roots resolved by name in ResolveReferences. A missing one stays null, and every
    /// method that takes a section returns early or does nothing for null.
    /// </summary>
    private GameObject _welcomeSection;
    private GameObject _chooseAssetSection;
    private GameObject _acceptPromptSection;
    private GameObject _confirmationSection;
    private GameObject _payPerAssetSection;
    private GameObject _confirmPerAssetPaymentSection;
    private GameObject _payByAmountSection;
    private GameObject _confirmGlobalPaymentSection;
    private GameObject _payDecisionPanel;
    private GameObject _termsSection;
    private GameObject _welcomeBackgroundPanel;
    private GameObject _payOutstandingCreditButton;
    private GameObject _requestInvestmentInfoContainer;

    private Transform _requestGrid;
    private Transform _loanGrid;
    private TextMeshProUGUI _requestEmptyText;
    private TextMeshProUGUI _loanEmptyText;
    private TextMeshProUGUI _requestMissingAssetsText;
    private TMP_InputField _requestAmountInput;
    private TMP_InputField _specificPaymentInput;
    private TMP_InputField _globalPaymentInput;
    /// <summary>
    /// Cards instantiated into the two grids. They are kept so ClearCards can destroy them before
    /// each repopulation and old cards never pile up.
    /// </summary>
    private readonly List<GameObject> _spawnedRequestCards = new List<GameObject>();
    private readonly List<GameObject> _spawnedLoanCards = new List<GameObject>();
    /// <summary>
    /// Registration order of the screens. GetCurrentVisibleSection walks it backwards, so screens
    /// added later win over earlier ones when several are active at once.
    /// </summary>
    private readonly List<GameObject> _sections = new List<GameObject>();
    /// <summary>
    /// Maps each button to the wrapper delegate actually added to its onClick. Only that same
    /// instance can be removed later, because the wrapper is a new lambda and not the action
    /// itself.
    /// </summary>
    private readonly Dictionary<Button, UnityAction> _buttonActions = new Dictionary<Button, UnityAction>();
    /// <summary>
    /// Maps each custom interactable to the action its click should run. All interactables share
    /// the single HandleInteractableClick handler, which uses this map to dispatch.
    /// </summary>
    private readonly Dictionary<BaseElementInteractable, UnityAction> _interactableActions = new Dictionary<BaseElementInteractable, UnityAction>();

    private BankCollateralType _requestCollateralType;
    private BankCollateralType _paymentCollateralType;
    /// <summary>
    /// Null while no collateral card is chosen. RefreshLoanQuoteUI clears the summary, and
    /// ShowLoanAcceptPrompt refuses to continue, in that state.
    /// </summary>
    private BankLoanQuote? _selectedQuote;
    /// <summary>
    /// Recomputed from _selectedQuote, _requestedAmount and _requestedInstallments on every
    /// RefreshLoanQuoteUI. ConfirmLoanRequest submits exactly these values, so it always reflects
    /// the last refresh.
    /// </summary>
    private BankLoanTermQuote _selectedTermQuote;
    private BankLoanSave _selectedLoan;
    /// <summary>
    /// Screen to return to when the terms screen closes. CloseTerms falls back to the welcome
    /// screen when this is null.
    /// </summary>
    private GameObject _previousSectionBeforeTerms;
    private int _requestedAmount;
    private int _requestedInstallments;
    private int _specificPaymentAmount;
    private int _globalPaymentAmount;
    /// <summary>
    /// Guards ResolveReferences so that the name lookups, template hiding and layout setup run only
    /// once, even though both Awake and OnEnable call it.
    /// </summary>
    private bool _resolved;
    /// <summary>
    /// Keeps listeners from being added twice. It is set by RegisterCallbacks and cleared by
    /// UnregisterCallbacks.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// Set by OpenBank just before activating an inactive object, so that the following OnEnable
    /// knows the activation was a deliberate open and shows the panel.
    /// </summary>
    private bool _openRequested;
    private bool _isOpen;
    private int _currentDay;

    /// <summary>
    /// Static, so it survives scene reloads within one run. It stops a second tutorial trigger even
    /// before the persisted seen state has been read back.
    /// </summary>
    private static bool _firstBankLoanTutorialTriggeredThisSession;

    /// <summary>
    /// Resolves references early so that other components calling OpenBank before the first
    /// OnEnable find the sections already looked up.
    /// </summary>
    private void Awake() {
        ResolveReferences();
    }

    /// <summary>
    /// Registration has to happen on every enable because OnDisable tears it down. After
    /// registering, the canvas is hidden unless an open was requested or the hide option is off. In
    /// those cases the one-shot request flag is consumed and the welcome screen is shown along with
    /// the open sound and input lock.
    /// </summary>
    private void OnEnable() {
        ResolveReferences();
        RegisterCallbacks();
        EventRegister.MMEventStartListening(this);
        if (hideOnEnableUnlessOpened && !_openRequested) {
            SetCanvasGroupVisible(false);
            return;
        }
        _openRequested = false;
        SetCanvasGroupVisible(true);
        ShowWelcome();
        HandleBankOpened();
    }

    /// <summary>
    /// Deactivation is the common end of HideBank. Releasing input here also covers the object
    /// being disabled by other code while the panel is showing.
    /// </summary>
    private void OnDisable() {
        EventRegister.MMEventStopListening(this);
        UnregisterCallbacks();
        RestorePlayerInput();
        _openRequested = false;
        _isOpen = false;
    }

    public void OnMMEvent(TimeOfDayEvent eventType) {
        _currentDay = eventType.CurrentDay;
    }

    /// <summary>
    /// Looks up any dependency left empty in the inspector, and finds every screen, grid,
    /// empty-state text and input field by its child object name. Renaming a child in the hierarchy
    /// silently leaves the matching field null. Lookups are depth-first and the first match wins,
    /// so names such as "InvestmentGrid" are searched inside their own section to tell the request
    /// grid and the loan grid apart.
    /// </summary>
    private void ResolveReferences() {
        if (_resolved) {
            return;
        }
        if (bankLoanManager == null) {
            bankLoanManager = FindFirstObjectByType<BankLoanManager>(FindObjectsInactive.Include);
        }
        if (investmentsStorage == null) {
            investmentsStorage = FindFirstObjectByType<InvestmentsStorage>(FindObjectsInactive.Include);
        }
        if (propertiesStorage == null) {
            propertiesStorage = PropertiesStorage.GetOrCreate();
        }
        if (canvasGroup == null) {
            canvasGroup = GetComponent<CanvasGroup>();
        }
        if (inputManager == null) {
            inputManager = FindFirstObjectByType<InputManager>(FindObjectsInactive.Include);
        }
        if (soundEffectsAudioSource == null) {
            soundEffectsAudioSource = GetComponent<AudioSource>();
        }

        _welcomeSection = FindChild("Step1-WelcomeScreen");
        _chooseAssetSection = FindChild("Step2-ChooseInvestment");
        _acceptPromptSection = FindChild("Step3-AcceptPrompt");
        _confirmationSection = FindChild("Step4-Confirmation");
        _payPerAssetSection = FindChild("Step5-PayCredit-PerInvestment");
        _confirmPerAssetPaymentSection = FindChild("Step5.1-ConfirmCreditPayment-PerInvestment");
        _payByAmountSection = FindChild("Step6-PayCredit-PerAmount");
        _confirmGlobalPaymentSection = FindChild("Step6.1-ConfirmCreditPayment-PerAmount");
        _payDecisionPanel = FindChild("PayOutstandingCredit-DecisionPanel");
        _termsSection = FindChild("TermsAndConditions-Section");
        _welcomeBackgroundPanel = FindChild(_welcomeSection, "WelcomeScreenBackgroundPanel");
        _payOutstandingCreditButton = FindChild(_welcomeSection, "PayOutstandingCredit__Button");
        _requestInvestmentInfoContainer = FindChild(_chooseAssetSection, "InvestmentInfoContainer");

        // The order here fixes the order of _sections and therefore which screen
        // GetCurrentVisibleSection reports when nested screens are active together.
        AddSection(_welcomeSection);
        AddSection(_chooseAssetSection);
        AddSection(_acceptPromptSection);
        AddSection(_confirmationSection);
        AddSection(_payPerAssetSection);
        AddSection(_confirmPerAssetPaymentSection);
        AddSection(_payByAmountSection);
        AddSection(_confirmGlobalPaymentSection);
        AddSection(_payDecisionPanel);
        AddSection(_termsSection);

        _requestGrid = FindChildTransform(_chooseAssetSection != null ? _chooseAssetSection.transform : transform, "InvestmentGrid");
        _loanGrid = FindChildTransform(_payPerAssetSection != null ? _payPerAssetSection.transform : transform, "InvestmentGrid");
        _requestEmptyText = FindText(_chooseAssetSection, "InvestmentGridEmptyText");
        _loanEmptyText = FindText(_payPerAssetSection, "InvestmentGridEmptyText");
        _requestMissingAssetsText = FindText(_chooseAssetSection, "MissingAssetsText");
        _requestAmountInput = FindInput(_chooseAssetSection, "InputField_Value");
        // The payment input may live either on the pay screen or on its confirmation screen. The
        // pay screen is tried first.
        _specificPaymentInput = FindInput(_payPerAssetSection, "InputField_Value") ?? FindInput(_confirmPerAssetPaymentSection, "InputField_Value");
        _globalPaymentInput = FindInput(_payByAmountSection, "InputField_Value") ?? FindInput(_confirmGlobalPaymentSection, "InputField_Value");
        // Card templates are looked up as children of either grid when not assigned. The property
        // template falls back to the investment template, so a single template can serve both
        // kinds of card.
        if (investmentCardTemplate == null) {
            investmentCardTemplate = FindTemplate(_requestGrid, "InvestmentCardTemplate") ?? FindTemplate(_loanGrid, "InvestmentCardTemplate");
        }
        if (propertyCardTemplate == null) {
            propertyCardTemplate = FindTemplate(_requestGrid, "PropertyCardTemplate") ?? FindTemplate(_loanGrid, "PropertyCardTemplate");
        }
        if (propertyCardTemplate == null) {
            propertyCardTemplate = investmentCardTemplate;
        }
        // Templates sit inside the grids, so they are deactivated here to keep them from showing
        // up as cards. The property template is skipped when it is the same object, which avoids a
        // redundant call.
        if (investmentCardTemplate != null) {
            investmentCardTemplate.SetActive(false);
        }
        if (propertyCardTemplate != null && propertyCardTemplate != investmentCardTemplate) {
            propertyCardTemplate.SetActive(false);
        }
        DisableDecorativeOverlayRaycasts();
        _requestedInstallments = bankLoanManager != null ? bankLoanManager.DefaultRepaymentInstallments : 1;
        BankPanelLayout.Ensure(gameObject);
        _resolved = true;
    }

    /// <summary>
    /// Any descendant named "BlackOverlay" stops taking raycasts, so clicks pass through to the
    /// buttons beneath it. This covers both its CanvasGroup and every Graphic under it, including
    /// inactive ones.
    /// </summary>
    private void DisableDecorativeOverlayRaycasts() {
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int index = 0; index < transforms.Length; index++) {
            Transform child = transforms[index];
            if (child == null || child.name != "BlackOverlay") {
                continue;
            }

            CanvasGroup group = child.GetComponent<CanvasGroup>();
            if (group != null) {
                group.interactable = false;
                group.blocksRaycasts = false;
            }

            Graphic[] graphics = child.GetComponentsInChildren<Graphic>(true);
            for (int graphicIndex = 0; graphicIndex < graphics.Length; graphicIndex++) {
                if (graphics[graphicIndex] != null) {
                    graphics[graphicIndex].raycastTarget = false;
                }
            }
        }
    }

    /// <summary>
    /// Wires every named control to its handler. One name can match several objects, and the
    /// generic "CloseButton" and "BackButton" names hook every object with that name in the panel.
    /// The input fields get value-changed listeners that parse and clamp typed text.
    /// </summary>
    private void RegisterCallbacks() {
        if (_registered) {
            return;
        }

        RegisterClick("RequestCredit__Button", OpenRequestFlow);
        RegisterClick("PayOutstandingCredit__Button", ShowPaymentDecision);
        RegisterClick("PayOutstandingCredit-PerInvestment_Button", OpenPayPerAssetFlow);
        RegisterClick("PayOutstandingCredit-PerAmount_Button", OpenGlobalPaymentFlow);
        RegisterClick("Investments_Button", SelectInvestments);
        RegisterClick("Properties_Button", SelectProperties);
        RegisterClick("Step2_AcceptButton", ShowLoanAcceptPrompt);
        RegisterClick("Step3_AcceptButton", ConfirmLoanRequest);
        RegisterClick("LoanAmount_PlusButton", IncreaseLoanAmount);
        RegisterClick("LoanAmount_MinusButton", DecreaseLoanAmount);
        RegisterClick("LoanTerm_PlusButton", IncreaseLoanTerm);
        RegisterClick("LoanTerm_MinusButton", DecreaseLoanTerm);
        RegisterClick("PayCredit_PayButton", ShowGlobalPaymentConfirmation);
        RegisterClick("PayCredit-PerInvestment_PayButton", ConfirmSpecificLoanPayment);
        RegisterClick("AddTotalCredit_Button-PerInvestment", FillSpecificPaymentWithLoanBalance);
        RegisterClick("AddTotalCredit-Global-_Button", FillGlobalPaymentWithTotalDebt);
        RegisterClick("PayCreditAmount_PlusButton", IncreaseSpecificPayment);
        RegisterClick("PayCreditAmount_MinusButton", DecreaseSpecificPayment);
        RegisterClick("PayCreditAmount-PerAmount_PlusButton", IncreaseGlobalPayment);
        RegisterClick("PayCreditAmount-PerAmount_MinusButton", DecreaseGlobalPayment);
        RegisterClick("PayCreditAmount-Global-_Button", FillGlobalPaymentWithTotalDebt);
        RegisterClick("TermsAndConditions-LinkText", ShowTerms);
        RegisterClick("BackButton", ShowWelcome);
        RegisterClick("Step2_CancelButton", ShowWelcome);
        RegisterClick("Step3_CancelButton", ReturnToRequestFlow);
        RegisterClick("PayCredit_CancelButton", ShowPaymentDecision);
        RegisterClick("PayCredit-PerInvestment_CancelButton", ShowPaymentDecision);
        RegisterClick("ConfirmCreditPayment_BackButton", ShowPaymentDecision);
        RegisterClick("PayOutsttandingCredit-DecisionPanel_BackButton", ShowWelcome);
        RegisterClick("Step1-WelcomeScreen_Cancel_Button", HideBank);
        RegisterClick("Step1-WelcomeScreen_CloseButton", HideBank);
        RegisterClick("Step2-ChooseInvestment_CloseButton", ShowWelcome);
        RegisterClick("Step5-PayCredit-PerInvestment_CloseButton", ShowPaymentDecision);
        RegisterClick("Step6-PayCredit-PerAmount_CloseButton", ShowPaymentDecision);
        RegisterClick("TermsAndConditions-Section_CloseButton", CloseTerms);
        RegisterClick("AcceptInfoContainer_CloseButton", ReturnToRequestFlow);
        RegisterClick("ConfirmCreditPaymentContainer_CloseButton", ClosePaymentConfirmation);
        RegisterClick("CloseButton", CloseCurrentWindow);

        if (_requestAmountInput != null) {
            _requestAmountInput.onValueChanged.AddListener(HandleRequestAmountChanged);
        }
        if (_specificPaymentInput != null) {
            _specificPaymentInput.onValueChanged.AddListener(HandleSpecificPaymentChanged);
        }
        if (_globalPaymentInput != null) {
            _globalPaymentInput.onValueChanged.AddListener(HandleGlobalPaymentChanged);
        }

        _registered = true;
    }

    /// <summary>
    /// Mirrors RegisterCallbacks name for name. A handler left out here would stay attached after
    /// disable and be attached again by the next RegisterClick wrapper, so both lists must be kept
    /// in step.
    /// </summary>
    private void UnregisterCallbacks() {
        if (!_registered) {
            return;
        }

        UnregisterClick("RequestCredit__Button", OpenRequestFlow);
        UnregisterClick("PayOutstandingCredit__Button", ShowPaymentDecision);
        UnregisterClick("PayOutstandingCredit-PerInvestment_Button", OpenPayPerAssetFlow);
        UnregisterClick("PayOutstandingCredit-PerAmount_Button", OpenGlobalPaymentFlow);
        UnregisterClick("Investments_Button", SelectInvestments);
        UnregisterClick("Properties_Button", SelectProperties);
        UnregisterClick("Step2_AcceptButton", ShowLoanAcceptPrompt);
        UnregisterClick("Step3_AcceptButton", ConfirmLoanRequest);
        UnregisterClick("LoanAmount_PlusButton", IncreaseLoanAmount);
        UnregisterClick("LoanAmount_MinusButton", DecreaseLoanAmount);
        UnregisterClick("LoanTerm_PlusButton", IncreaseLoanTerm);
        UnregisterClick("LoanTerm_MinusButton", DecreaseLoanTerm);
        UnregisterClick("PayCredit_PayButton", ShowGlobalPaymentConfirmation);
        UnregisterClick("PayCredit-PerInvestment_PayButton", ConfirmSpecificLoanPayment);
        UnregisterClick("AddTotalCredit_Button-PerInvestment", FillSpecificPaymentWithLoanBalance);
        UnregisterClick("AddTotalCredit-Global-_Button", FillGlobalPaymentWithTotalDebt);
        UnregisterClick("PayCreditAmount_PlusButton", IncreaseSpecificPayment);
        UnregisterClick("PayCreditAmount_MinusButton", DecreaseSpecificPayment);
        UnregisterClick("PayCreditAmount-PerAmount_PlusButton", IncreaseGlobalPayment);
        UnregisterClick("PayCreditAmount-PerAmount_MinusButton", DecreaseGlobalPayment);
        UnregisterClick("PayCreditAmount-Global-_Button", FillGlobalPaymentWithTotalDebt);
        UnregisterClick("TermsAndConditions-LinkText", ShowTerms);
        UnregisterClick("BackButton", ShowWelcome);
        UnregisterClick("Step2_CancelButton", ShowWelcome);
        UnregisterClick("Step3_CancelButton", ReturnToRequestFlow);
        UnregisterClick("PayCredit_CancelButton", ShowPaymentDecision);
        UnregisterClick("PayCredit-PerInvestment_CancelButton", ShowPaymentDecision);
        UnregisterClick("ConfirmCreditPayment_BackButton", ShowPaymentDecision);
        UnregisterClick("PayOutsttandingCredit-DecisionPanel_BackButton", ShowWelcome);
        UnregisterClick("Step1-WelcomeScreen_Cancel_Button", HideBank);
        UnregisterClick("Step1-WelcomeScreen_CloseButton", HideBank);
        UnregisterClick("Step2-ChooseInvestment_CloseButton", ShowWelcome);
        UnregisterClick("Step5-PayCredit-PerInvestment_CloseButton", ShowPaymentDecision);
        UnregisterClick("Step6-PayCredit-PerAmount_CloseButton", ShowPaymentDecision);
        UnregisterClick("TermsAndConditions-Section_CloseButton", CloseTerms);
        UnregisterClick("AcceptInfoContainer_CloseButton", ReturnToRequestFlow);
        UnregisterClick("ConfirmCreditPaymentContainer_CloseButton", ClosePaymentConfirmation);
        UnregisterClick("CloseButton", CloseCurrentWindow);

        if (_requestAmountInput != null) {
            _requestAmountInput.onValueChanged.RemoveListener(HandleRequestAmountChanged);
        }
        if (_specificPaymentInput != null) {
            _specificPaymentInput.onValueChanged.RemoveListener(HandleSpecificPaymentChanged);
        }
        if (_globalPaymentInput != null) {
            _globalPaymentInput.onValueChanged.RemoveListener(HandleGlobalPaymentChanged);
        }

        _registered = false;
    }

    /// <summary>
    /// When the object is inactive, this only sets the request flag and activates it, and OnEnable
    /// does the showing. When it is already active, OnEnable will not run, so the same steps are
    /// performed here directly.
    /// </summary>
    public void OpenBank() {
        if (!gameObject.activeSelf) {
            _openRequested = true;
            gameObject.SetActive(true);
            return;
        }

        _openRequested = false;
        ResolveReferences();
        RegisterCallbacks();
        SetCanvasGroupVisible(true);
        ShowWelcome();
        HandleBankOpened();
    }

    public void CloseBank() {
        HideBank();
    }

    /// <summary>
    /// True only when the object is active in the hierarchy and the canvas group was last set
    /// visible. An enabled but hidden panel counts as closed.
    /// </summary>
    public bool IsOpen => gameObject.activeInHierarchy && _isOpen;

    /// <summary>
    /// Starts the request flow fresh. Investments are listed first, any previous selection is
    /// dropped and the term is reset to the manager's default, so the summary starts empty until a
    /// card is clicked.
    /// </summary>
    private void OpenRequestFlow() {
        _requestCollateralType = BankCollateralType.Investment;
        _selectedQuote = null;
        _selectedLoan = null;
        _requestedInstallments = bankLoanManager != null ? bankLoanManager.DefaultRepaymentInstallments : 1;
        PopulateRequestGrid();
        ShowOnly(_chooseAssetSection);
        RefreshLoanQuoteUI();

        TryTriggerFirstBankLoanTutorial();
    }

    /// <summary>
    /// The seen state is marked before the panel is shown, so even if showing fails the tutorial is
    /// not offered again.
    /// </summary>
    private void TryTriggerFirstBankLoanTutorial() {
        if (_firstBankLoanTutorialTriggeredThisSession || TutorialPanelSeenState.HasSeen(FirstBankLoanTutorialId)) {
            return;
        }

        _firstBankLoanTutorialTriggeredThisSession = true;
        TutorialPanelSeenState.MarkSeen(FirstBankLoanTutorialId);
        TutorialPanelEvent.Show(FirstBankLoanTutorialId);
    }

    /// <summary>
    /// Unlike OpenRequestFlow, this keeps the chosen collateral type, quote, amount and term, so
    /// backing out of the accept prompt returns to the same selection.
    /// </summary>
    private void ReturnToRequestFlow() {
        PopulateRequestGrid();
        ShowOnly(_chooseAssetSection);
        RefreshLoanQuoteUI();
    }

    /// <summary>
    /// With no outstanding loans there is nothing to pay, so this falls back to the welcome screen.
    /// Otherwise it drops any chosen loan and both payment amounts before showing the choice
    /// between paying per loan and paying an amount.
    /// </summary>
    private void ShowPaymentDecision() {
        if (!HasOutstandingLoans()) {
            ShowWelcome();
            return;
        }

        _selectedLoan = null;
        _specificPaymentAmount = 0;
        _globalPaymentAmount = 0;
        ShowOnly(_payDecisionPanel);
    }

    /// <summary>
    /// Always resets the grid filter to investments and clears the chosen loan. The summary
    /// therefore stays empty until a loan card is clicked.
    /// </summary>
    private void OpenPayPerAssetFlow() {
        _paymentCollateralType = BankCollateralType.Investment;
        _selectedLoan = null;
        _specificPaymentAmount = 0;
        PopulateLoanGrid();
        ShowOnly(_payPerAssetSection);
        RefreshSpecificPaymentUI();
    }

    /// <summary>
    /// Prefills the lower of the total debt and the player's coins. For example, a debt of 1200
    /// with 800 coins prefills 800.
    /// </summary>
    private void OpenGlobalPaymentFlow() {
        _globalPaymentAmount = Mathf.Min(bankLoanManager != null ? bankLoanManager.TotalDebt : 0, GetPlayerMoney());
        SetInputValue(_globalPaymentInput, _globalPaymentAmount);
        ShowOnly(_payByAmountSection);
        RefreshGlobalPaymentUI();
    }

    /// <summary>
    /// The same collateral-type buttons appear in both the request flow and the pay-per-loan flow.
    /// The visible screen decides which grid is rebuilt and which collateral field changes.
    /// </summary>
    private void SelectInvestments() {
        if (IsVisible(_chooseAssetSection)) {
            _requestCollateralType = BankCollateralType.Investment;
            PopulateRequestGrid();
            RefreshLoanQuoteUI();
            return;
        }

        _paymentCollateralType = BankCollateralType.Investment;
        PopulateLoanGrid();
        RefreshSpecificPaymentUI();
    }

    private void SelectProperties() {
        if (IsVisible(_chooseAssetSection)) {
            _requestCollateralType = BankCollateralType.Property;
            PopulateRequestGrid();
            RefreshLoanQuoteUI();
            return;
        }

        _paymentCollateralType = BankCollateralType.Property;
        PopulateLoanGrid();
        RefreshSpecificPaymentUI();
    }

    /// <summary>
    /// A valid term quote is required, so the accept prompt is never shown for a zero amount or an
    /// asset the manager cannot lend on. On refusal only the failure sound plays and the screen
    /// stays put.
    /// </summary>
    private void ShowLoanAcceptPrompt() {
        if (!_selectedQuote.HasValue || !_selectedTermQuote.IsValid) {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        RefreshSectionLoanSummary(_acceptPromptSection, _selectedTermQuote);
        ShowOnly(_acceptPromptSection);
    }

    /// <summary>
    /// Submits the values of the last term quote. On failure the quote is recomputed, because the
    /// manager's view may have changed. On success the confirmation screen is filled from the
    /// stored loan rather than from the quote.
    /// </summary>
    private void ConfirmLoanRequest() {
        if (bankLoanManager == null || !_selectedTermQuote.IsValid) {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        BankLoanSave loan;
        if (!bankLoanManager.TryRequestLoan(_selectedTermQuote.CollateralType, _selectedTermQuote.CollateralId, _selectedTermQuote.Principal, _selectedTermQuote.Installments, _currentDay, out loan)) {
            PlaySound(notEnoughMoneySfx);
            RefreshLoanQuoteUI();
            return;
        }

        PlaySound(loanSuccessSfx);
        _selectedLoan = loan;
        RefreshWelcomeUI();
        RefreshSectionLoanSummary(_confirmationSection, GetLoanQuoteFromLoan(loan));
        ShowOnly(_confirmationSection);
    }

    /// <summary>
    /// The pay button is shared by the amount-entry screen and its confirmation. When the
    /// confirmation is already showing, the click commits the payment. Otherwise the amount is
    /// clamped again, since coins or debt may have changed, and the confirmation opens only if the
    /// result is positive.
    /// </summary>
    private void ShowGlobalPaymentConfirmation() {
        if (IsVisible(_confirmGlobalPaymentSection)) {
            ConfirmGlobalPayment();
            return;
        }

        _globalPaymentAmount = ClampPayment(_globalPaymentAmount, bankLoanManager != null ? bankLoanManager.TotalDebt : 0);
        if (_globalPaymentAmount <= 0) {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        RefreshGlobalPaymentUI();
        ShowOnly(_confirmGlobalPaymentSection);
        RefreshGlobalConfirmationUI();
    }

    /// <summary>
    /// Works in two stages like the global payment. On the per-loan screen it clamps the amount to
    /// the loan's balance and the player's coins and opens the confirmation. From the confirmation
    /// it asks the manager to repay and then returns to the per-loan list if any loan is still
    /// outstanding, or to the welcome screen if none is.
    /// </summary>
    private void ConfirmSpecificLoanPayment() {
        if (bankLoanManager == null || _selectedLoan == null) {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        if (IsVisible(_payPerAssetSection)) {
            _specificPaymentAmount = ClampPayment(_specificPaymentAmount, _selectedLoan.remainingBalance);
            if (_specificPaymentAmount <= 0) {
                PlaySound(notEnoughMoneySfx);
                return;
            }

            RefreshSpecificPaymentUI();
            ShowOnly(_confirmPerAssetPaymentSection);
            RefreshSpecificConfirmationUI();
            return;
        }

        if (bankLoanManager.TryRepayLoan(_selectedLoan.loanId, _specificPaymentAmount)) {
            PlaySound(paymentSuccessSfx);
        }
        else {
            PlaySound(notEnoughMoneySfx);
        }
        RefreshWelcomeUI();
        if (HasOutstandingLoans()) {
            OpenPayPerAssetFlow();
        }
        else {
            ShowWelcome();
        }
    }

    /// <summary>
    /// Sends the whole entered amount to the manager and plays the success or failure sound
    /// depending on the result. It then clears the amount, and ShowPaymentDecision sends the player
    /// to the welcome screen when nothing is left to pay.
    /// </summary>
    private void ConfirmGlobalPayment() {
        if (bankLoanManager == null) {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        int paid;
        if (bankLoanManager.TryRepayLoansByRisk(_globalPaymentAmount, out paid)) {
            PlaySound(paymentSuccessSfx);
        }
        else {
            PlaySound(notEnoughMoneySfx);
        }
        _globalPaymentAmount = 0;
        RefreshWelcomeUI();
        ShowPaymentDecision();
    }

    /// <summary>
    /// The screen showing before the terms is remembered so CloseTerms can bring it back.
    /// GetCurrentVisibleSection skips the terms screen itself.
    /// </summary>
    private void ShowTerms() {
        _previousSectionBeforeTerms = GetCurrentVisibleSection();
        ShowOnly(_termsSection);
    }

    private void ShowWelcome() {
        ShowOnly(_welcomeSection);
        RefreshWelcomeUI();
    }

    /// <summary>
    /// The pay button on the welcome screen is shown only while at least one loan is outstanding,
    /// and the global debt label is refreshed.
    /// </summary>
    private void RefreshWelcomeUI() {
        RefreshGlobalDebtText(_welcomeSection);
        SetActive(_payOutstandingCreditButton, HasOutstandingLoans());
    }

    /// <summary>
    /// Asks the manager about each stored loan and stops at the first one it reports as
    /// outstanding. A missing manager counts as having no loans.
    /// </summary>
    private bool HasOutstandingLoans() {
        if (bankLoanManager == null) {
            return false;
        }

        for (int i = 0; i < bankLoanManager.Loans.Count; i++) {
            if (bankLoanManager.IsLoanOutstanding(bankLoanManager.Loans[i])) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The reopened screen is refreshed, because payments or prices may have changed while the
    /// terms were showing.
    /// </summary>
    private void CloseTerms() {
        GameObject target = _previousSectionBeforeTerms != null ? _previousSectionBeforeTerms : _welcomeSection;
        _previousSectionBeforeTerms = null;
        ShowOnly(target);
        RefreshCurrentVisibleSection();
    }

    /// <summary>
    /// Goes back from whichever confirmation is visible to its own entry screen, keeping the
    /// entered amount. With neither visible it falls back to the payment choice.
    /// </summary>
    private void ClosePaymentConfirmation() {
        if (IsVisible(_confirmPerAssetPaymentSection)) {
            ShowOnly(_payPerAssetSection);
            RefreshSpecificPaymentUI();
            return;
        }
        if (IsVisible(_confirmGlobalPaymentSection)) {
            ShowOnly(_payByAmountSection);
            RefreshGlobalPaymentUI();
            return;
        }
        ShowPaymentDecision();
    }

    /// <summary>
    /// Handler for every object named "CloseButton". It steps back one level from the visible
    /// screen, and the checks run from the innermost screens outward because nested screens can be
    /// active at the same time and the first match wins.
    /// </summary>
    private void CloseCurrentWindow() {
        if (IsVisible(_termsSection)) {
            CloseTerms();
            return;
        }
        if (IsVisible(_confirmPerAssetPaymentSection) || IsVisible(_confirmGlobalPaymentSection)) {
            ClosePaymentConfirmation();
            return;
        }
        if (IsVisible(_acceptPromptSection)) {
            ReturnToRequestFlow();
            return;
        }
        if (IsVisible(_confirmationSection) || IsVisible(_chooseAssetSection) || IsVisible(_payDecisionPanel)) {
            ShowWelcome();
            return;
        }
        if (IsVisible(_payPerAssetSection) || IsVisible(_payByAmountSection)) {
            ShowPaymentDecision();
            return;
        }
        ShowWelcome();
    }

    /// <summary>
    /// Scans from the most recently registered screen backwards. With the decision panel active
    /// inside an active welcome screen, the panel is found first because it was added later.
    /// </summary>
    private GameObject GetCurrentVisibleSection() {
        for (int i = _sections.Count - 1; i >= 0; i--) {
            GameObject section = _sections[i];
            if (section != null && section != _termsSection && section.activeInHierarchy) {
                return section;
            }
        }
        return _welcomeSection;
    }

    /// <summary>
    /// Re-runs only the refresh of the visible entry screen. The decision panel is checked first
    /// and returns early, so while it is up the welcome texts are not rewritten even when the
    /// welcome screen is also active.
    /// </summary>
    private void RefreshCurrentVisibleSection() {
        if (IsVisible(_payDecisionPanel)) {
            return;
        }
        if (IsVisible(_chooseAssetSection)) { RefreshLoanQuoteUI(); return; }
        if (IsVisible(_payPerAssetSection)) { RefreshSpecificPaymentUI(); return; }
        if (IsVisible(_payByAmountSection)) { RefreshGlobalPaymentUI(); return; }
        if (IsVisible(_welcomeSection)) { RefreshWelcomeUI(); }
    }

    /// <summary>
    /// The close sound is chosen before SetCanvasGroupVisible clears _isOpen, so hiding an already
    /// hidden panel stays silent. Deactivating the object then triggers OnDisable, which
    /// unregisters the callbacks.
    /// </summary>
    private void HideBank() {
        if (_isOpen) {
            PlaySound(bankCloseSfx);
        }
        SetCanvasGroupVisible(false);
        RestorePlayerInput();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// _isOpen is updated even without a canvas group, so IsOpen and the close sound still track
    /// state. Alpha, interactable and raycast blocking switch together, so a hidden panel neither
    /// shows nor catches clicks.
    /// </summary>
    private void SetCanvasGroupVisible(bool visible) {
        _isOpen = visible;
        if (canvasGroup == null) {
            return;
        }

        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }

    private void IncreaseLoanAmount() {
        SetRequestedAmount(_requestedAmount + amountStep);
    }

    private void DecreaseLoanAmount() {
        SetRequestedAmount(_requestedAmount - amountStep);
    }

    /// <summary>
    /// Each step changes the term by one installment. SetRequestedInstallments clamps it to the
    /// manager's global minimum and maximum.
    /// </summary>
    private void IncreaseLoanTerm() {
        SetRequestedInstallments(_requestedInstallments + 1);
    }

    private void DecreaseLoanTerm() {
        SetRequestedInstallments(_requestedInstallments - 1);
    }

    private void IncreaseSpecificPayment() {
        SetSpecificPayment(_specificPaymentAmount + paymentStep);
    }

    private void DecreaseSpecificPayment() {
        SetSpecificPayment(_specificPaymentAmount - paymentStep);
    }

    private void IncreaseGlobalPayment() {
        SetGlobalPayment(_globalPaymentAmount + paymentStep);
    }

    private void DecreaseGlobalPayment() {
        SetGlobalPayment(_globalPaymentAmount - paymentStep);
    }

    /// <summary>
    /// Requests the full remaining balance. ClampPayment still cuts it down to the player's coins.
    /// </summary>
    private void FillSpecificPaymentWithLoanBalance() {
        SetSpecificPayment(_selectedLoan != null ? _selectedLoan.remainingBalance : 0);
    }

    private void FillGlobalPaymentWithTotalDebt() {
        SetGlobalPayment(bankLoanManager != null ? bankLoanManager.TotalDebt : 0);
    }

    /// <summary>
    /// Rebuilds the request grid from the manager's quotes for the current collateral type, and
    /// each card selects its quote on click. When no card is produced, the empty-state text
    /// replaces the info container and the selection, amount and summary are cleared. When cards
    /// exist, an earlier selection is kept.
    /// </summary>
    private void PopulateRequestGrid() {
        ClearCards(_spawnedRequestCards);
        if (_requestGrid == null || bankLoanManager == null) {
            return;
        }

        List<BankLoanQuote> quotes = _requestCollateralType == BankCollateralType.Property
            ? bankLoanManager.GetPropertyLoanQuotes()
            : bankLoanManager.GetInvestmentLoanQuotes();

        int spawned = 0;
        for (int index = 0; index < quotes.Count; index++) {
            BankLoanQuote quote = quotes[index];
            GameObject card = CreateCard(_requestGrid, quote.CollateralType);
            if (card == null) {
                continue;
            }

            BindCard(card, quote, null, SelectQuote);
            _spawnedRequestCards.Add(card);
            spawned++;
        }

        SetActive(_requestEmptyText, spawned <= 0);
        SetRequestAssetEmptyState(spawned <= 0);
        if (spawned <= 0) {
            _selectedQuote = null;
            _requestedAmount = 0;
            ClearSectionLoanSummary(_chooseAssetSection);
        }
    }

    /// <summary>
    /// Lists only loans that the manager reports as outstanding and that match the chosen
    /// collateral type. A click passes the loan itself to SelectLoan.
    /// </summary>
    private void PopulateLoanGrid() {
        ClearCards(_spawnedLoanCards);
        if (_loanGrid == null || bankLoanManager == null) {
            return;
        }

        int spawned = 0;
        for (int index = 0; index < bankLoanManager.Loans.Count; index++) {
            BankLoanSave loan = bankLoanManager.Loans[index];
            if (!bankLoanManager.IsLoanOutstanding(loan) || loan.collateralType != _paymentCollateralType) {
                continue;
            }

            GameObject card = CreateCard(_loanGrid, loan.collateralType);
            if (card == null) {
                continue;
            }

            BindCard(card, null, loan, SelectLoan);
            _spawnedLoanCards.Add(card);
            spawned++;
        }

        SetActive(_loanEmptyText, spawned <= 0);
    }

    /// <summary>
    /// Property cards fall back to the investment template. The copy takes the template's name so
    /// it does not carry the "(Clone)" suffix that Instantiate adds, and it is activated because
    /// the template itself is inactive.
    /// </summary>
    private GameObject CreateCard(Transform grid, BankCollateralType collateralType) {
        GameObject template = collateralType == BankCollateralType.Property ? propertyCardTemplate : investmentCardTemplate;
        if (template == null) {
            template = investmentCardTemplate;
        }
        if (template == null || grid == null) {
            return null;
        }

        GameObject card = Instantiate(template, grid);
        card.name = template.name;
        BankPanelLayout.StyleCard(card);
        card.SetActive(true);
        return card;
    }

    /// <summary>
    /// Fills a card for either a quote or a loan. For a quote card, the mortgage badge comes from
    /// any active loan the manager finds on that asset, and liquidation risk means that loan has at
    /// least one missed payment strike.
    /// </summary>
    private void BindCard(GameObject card, BankLoanQuote? quote, BankLoanSave loan, Action<BankLoanQuote?, BankLoanSave> onSelected) {
        if (card == null) {
            return;
        }

        // When there is no loan, GetValueOrDefault yields the quote's fields, or default values if
        // the quote is also null.
        BankCollateralType collateralType = loan != null ? loan.collateralType : quote.GetValueOrDefault().CollateralType;
        string collateralId = loan != null ? loan.collateralId : quote.GetValueOrDefault().CollateralId;
        BankLoanSave existingLoan = loan ?? (bankLoanManager != null ? bankLoanManager.FindActiveLoan(collateralType, collateralId) : null);
        bool hasMortgage = existingLoan != null;
        bool liquidationRisk = existingLoan != null && existingLoan.missedPaymentStrikes > 0;

        SetText(FindText(card, "InvestmentNameText (TMP)", "InvestmentNameText", "PropertyNameText (TMP)", "PropertyNameText", "NameText"), GetAssetName(collateralType, collateralId));
        SetImage(card, GetAssetSprite(collateralType, collateralId));
        SetMortgageIndicator(card, hasMortgage, liquidationRisk);

        // Uses the first Button in the card, including inactive ones, or adds one to the root.
        // Clearing its listeners ensures one click runs only this card's callback.
        Button button = card.GetComponentInChildren<Button>(true);
        if (button == null) {
            button = card.AddComponent<Button>();
        }
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => {
            PlayButtonClickSound();
            onSelected?.Invoke(quote, loan);
        });
    }

    /// <summary>
    /// Clicks without a quote are ignored. The current term is kept but clamped to this quote's
    /// installment range. The amount starts at 0 when the asset already has a loan, otherwise at
    /// the quote's maximum with a floor of 1, and RefreshLoanQuoteUI then clamps it to
    /// 0..MaxLoanAmount.
    /// </summary>
    private void SelectQuote(BankLoanQuote? quote, BankLoanSave loan) {
        if (!quote.HasValue) {
            return;
        }

        _selectedQuote = quote;
        _selectedLoan = null;
        _requestedInstallments = Mathf.Clamp(_requestedInstallments, quote.Value.MinInstallments, quote.Value.MaxInstallments);
        _requestedAmount = quote.Value.HasActiveLoan ? 0 : Mathf.Max(1, quote.Value.MaxLoanAmount);
        SetInputValue(_requestAmountInput, _requestedAmount);
        RefreshLoanQuoteUI();
    }

    /// <summary>
    /// Prefills the lower of the loan balance and the player's coins. For example, a balance of 300
    /// with 1000 coins gives 300.
    /// </summary>
    private void SelectLoan(BankLoanQuote? quote, BankLoanSave loan) {
        _selectedLoan = loan;
        _specificPaymentAmount = loan != null ? Mathf.Min(loan.remainingBalance, GetPlayerMoney()) : 0;
        SetInputValue(_specificPaymentInput, _specificPaymentAmount);
        RefreshSpecificPaymentUI();
    }

    /// <summary>
    /// Clamps the amount to the selected quote's maximum, asks the manager for a term quote with
    /// the current installments and writes it to the choose-asset screen. The risk bar uses the
    /// quote's principal against the collateral value.
    /// </summary>
    private void RefreshLoanQuoteUI() {
        if (!_selectedQuote.HasValue || bankLoanManager == null) {
            ClearSectionLoanSummary(_chooseAssetSection);
            return;
        }

        BankLoanQuote quote = _selectedQuote.Value;
        // This clamp also covers amounts set by SelectQuote and by typing, so the quote request
        // never exceeds the maximum for the asset.
        _requestedAmount = Mathf.Clamp(_requestedAmount, 0, quote.MaxLoanAmount);
        _selectedTermQuote = bankLoanManager.GetLoanTermQuote(quote.CollateralType, quote.CollateralId, _requestedAmount, _requestedInstallments);
        RefreshSectionLoanSummary(_chooseAssetSection, _selectedTermQuote);
        SetLoanRiskVisuals(_chooseAssetSection, _selectedTermQuote.Principal, _selectedTermQuote.CollateralValue);
    }

    /// <summary>
    /// The risk bar uses the remaining balance rather than the original principal, so it shrinks as
    /// payments are made.
    /// </summary>
    private void RefreshSpecificPaymentUI() {
        if (_selectedLoan == null) {
            ClearSectionLoanSummary(_payPerAssetSection);
            return;
        }

        BankLoanTermQuote quote = GetLoanQuoteFromLoan(_selectedLoan);
        RefreshSectionLoanSummary(_payPerAssetSection, quote);
        SetText(FindText(_payPerAssetSection, "OutstandingDebtForThisParticularLoan_Value"), FormatMoney(_selectedLoan.remainingBalance));
        SetText(FindText(_payPerAssetSection, "PaidAmountForThisParticularLoan_Value"), FormatMoney(_specificPaymentAmount));
        SetLoanRiskVisuals(_payPerAssetSection, _selectedLoan.remainingBalance, quote.CollateralValue);
    }

    /// <summary>
    /// Repeats the per-loan figures on the confirmation screen so the player sees the balance and
    /// amount they are about to confirm.
    /// </summary>
    private void RefreshSpecificConfirmationUI() {
        if (_selectedLoan == null) {
            return;
        }

        BankLoanTermQuote quote = GetLoanQuoteFromLoan(_selectedLoan);
        RefreshSectionLoanSummary(_confirmPerAssetPaymentSection, quote);
        SetText(FindText(_confirmPerAssetPaymentSection, "OutstandingDebtForThisParticularLoan_Value"), FormatMoney(_selectedLoan.remainingBalance));
        SetText(FindText(_confirmPerAssetPaymentSection, "PaidAmountForThisParticularLoan_Value"), FormatMoney(_specificPaymentAmount));
        SetLoanRiskVisuals(_confirmPerAssetPaymentSection, _selectedLoan.remainingBalance, quote.CollateralValue);
    }

    private void RefreshGlobalPaymentUI() {
        RefreshGlobalDebtText(_payByAmountSection);
        SetText(FindText(_payByAmountSection, "PaidAmountTowardsGlobalDebt_Value"), FormatMoney(_globalPaymentAmount));
    }

    private void RefreshGlobalConfirmationUI() {
        RefreshGlobalDebtText(_confirmGlobalPaymentSection);
        SetText(FindText(_confirmGlobalPaymentSection, "PaidAmountTowardsGlobalDebt_Value"), FormatMoney(_globalPaymentAmount));
    }

    /// <summary>
    /// Writes a term quote into whichever screen is given. A label that a screen does not have is
    /// skipped because FindText returns null and SetText ignores null. The LTV value comes from the
    /// manager, and 0 is shown without one.
    /// </summary>
    private void RefreshSectionLoanSummary(GameObject section, BankLoanTermQuote quote) {
        if (section == null) {
            return;
        }

        SetText(FindText(section, "AssetName_Text", "InvestmentNameText"), GetAssetName(quote.CollateralType, quote.CollateralId));
        SetSectionAssetIcon(section, GetAssetSprite(quote.CollateralType, quote.CollateralId));
        SetText(FindText(section, "CurrentSellValue_Value"), FormatMoney(quote.CollateralValue));
        SetText(FindText(section, "LoanValue_Value"), FormatMoney(quote.Principal));
        SetText(FindText(section, "DailyChargeTitle_Value"), FormatMoney(quote.DailyPayment));
        SetText(FindText(section, "LoanTerm_Value"), quote.Installments.ToString());
        SetText(FindText(section, "CurrentInteresRate_Value"), string.Format(percentFormat, quote.InterestPercent));
        // Formatted through percentFormat, so the default format shows "{0}%" with the manager's
        // value in the slot.
        SetText(FindText(section, "LTV%_Value"), string.Format(percentFormat, bankLoanManager != null ? bankLoanManager.GetLoanToValuePercent(quote.Principal, quote.CollateralValue) : 0));
        RefreshGlobalDebtText(section);
        SetLoanRiskVisuals(section, quote.Principal, quote.CollateralValue);
    }

    /// <summary>
    /// Empty state for a summary: zero money values, the manager's default term, "--" for LTV and
    /// an invisible risk bar. The global debt label is still refreshed.
    /// </summary>
    private void ClearSectionLoanSummary(GameObject section) {
        if (section == null) {
            return;
        }

        SetText(FindText(section, "AssetName_Text", "InvestmentNameText"), string.Empty);
        SetSectionAssetIcon(section, null);
        SetText(FindText(section, "CurrentSellValue_Value"), FormatMoney(0));
        SetText(FindText(section, "LoanValue_Value"), FormatMoney(0));
        SetText(FindText(section, "DailyChargeTitle_Value"), FormatMoney(0));
        SetText(FindText(section, "LoanTerm_Value"), bankLoanManager != null ? bankLoanManager.DefaultRepaymentInstallments.ToString() : "0");
        SetText(FindText(section, "CurrentInteresRate_Value"), string.Format(percentFormat, 0));
        SetText(FindText(section, "LTV%_Value"), "--");
        ClearLoanRiskVisuals(section);
        RefreshGlobalDebtText(section);
    }

    /// <summary>
    /// Tries two label names because screens name the global debt value differently. The first name
    /// found wins.
    /// </summary>
    private void RefreshGlobalDebtText(GameObject section) {
        if (section == null || bankLoanManager == null) {
            return;
        }
        SetText(FindText(section, "OutstandingGlobalDebt_Value", "CurretDebtValue_Value"), FormatMoney(bankLoanManager.TotalDebt));
    }

    private void SetRequestAssetEmptyState(bool isEmpty) {
        SetActive(_requestInvestmentInfoContainer, !isEmpty);
        SetActive(_requestMissingAssetsText, isEmpty);
    }

    /// <summary>
    /// Looks inside the section's InvestmentInfoContainer when there is one, so another icon
    /// elsewhere in the section is not hit. Both Image and RawImage icons are supported, and either
    /// is disabled when there is no sprite so no blank box shows.
    /// </summary>
    private void SetSectionAssetIcon(GameObject section, Sprite sprite) {
        if (section == null) {
            return;
        }

        GameObject infoContainer = FindChild(section, "InvestmentInfoContainer");
        GameObject iconRoot = infoContainer != null ? infoContainer : section;
        Image image = FindImage(iconRoot, "InvestmentIcon_Icon", "InvestmentIcon", "PropertyIcon", "Icon");
        if (image != null) {
            image.sprite = sprite;
            image.enabled = sprite != null;
            image.preserveAspect = true;
        }

        RawImage rawImage = FindRawImage(iconRoot, "InvestmentIcon_Icon", "PropertyIcon", "Icon");
        if (rawImage != null) {
            rawImage.texture = sprite != null ? sprite.texture : null;
            rawImage.enabled = sprite != null;
        }
    }

    /// <summary>
    /// The ratio is debt over collateral, clamped to 0..1, and zero collateral counts as 0. For
    /// example, 600 against 1000 gives 0.6: the color is 40% of the way from medium to high and the
    /// label reads "medio". On a bar 200 units wide the edge line sits at x = Lerp(-100, 100, 0.6)
    /// = 20.
    /// </summary>
    private void SetLoanRiskVisuals(GameObject section, int loanAmount, int collateralValue) {
        if (section == null) {
            return;
        }

        float normalized = collateralValue > 0
            ? Mathf.Clamp01((float)Mathf.Max(0, loanAmount) / collateralValue)
            : 0f;
        Color color = GetRiskColor(normalized);

        Image fill = FindImage(section, "CreditAmountBar_Fill");
        if (fill != null) {
            fill.fillAmount = normalized;
            fill.color = color;
        }

        Image levelColor = FindImage(section, "RiskLevel_ColorValue");
        if (levelColor != null) {
            levelColor.color = color;
        }

        SetText(FindText(section, "RiskLevel_Text"), GetRiskLevelText(normalized));

        RectTransform edge = FindRect(section, "CreditEdgeIndiator_Line");
        // The bar width is taken from the fill's parent, or from the edge line's parent when there
        // is no fill. The line is placed assuming the bar's local origin is its center.
        RectTransform barRect = fill != null
            ? fill.rectTransform.parent as RectTransform
            : edge != null ? edge.parent as RectTransform : null;
        if (edge != null && barRect != null) {
            Vector2 anchoredPosition = edge.anchoredPosition;
            anchoredPosition.x = Mathf.Lerp(-barRect.rect.width * 0.5f, barRect.rect.width * 0.5f, normalized);
            edge.anchoredPosition = anchoredPosition;
        }
    }

    /// <summary>
    /// Resets the bar to empty and moves the edge line to the bar's left edge, matching a ratio of
    /// 0.
    /// </summary>
    private void ClearLoanRiskVisuals(GameObject section) {
        if (section == null) {
            return;
        }

        Image fill = FindImage(section, "CreditAmountBar_Fill");
        if (fill != null) {
            fill.fillAmount = 0f;
            fill.color = emptyRiskColor;
        }

        Image levelColor = FindImage(section, "RiskLevel_ColorValue");
        if (levelColor != null) {
            levelColor.color = emptyRiskColor;
        }

        SetText(FindText(section, "RiskLevel_Text"), "--");

        RectTransform edge = FindRect(section, "CreditEdgeIndiator_Line");
        RectTransform barRect = fill != null
            ? fill.rectTransform.parent as RectTransform
            : edge != null ? edge.parent as RectTransform : null;
        if (edge != null && barRect != null) {
            Vector2 anchoredPosition = edge.anchoredPosition;
            anchoredPosition.x = -barRect.rect.width * 0.5f;
            edge.anchoredPosition = anchoredPosition;
        }
    }

    /// <summary>
    /// Piecewise linear blend across the four colors. For example, 0.8 falls in the last band with
    /// t = (0.8 - 0.75) / 0.25 = 0.2 from high toward critical.
    /// </summary>
    private Color GetRiskColor(float normalized) {
        normalized = Mathf.Clamp01(normalized);
        if (normalized <= 0.5f) {
            return Color.Lerp(lowRiskColor, mediumRiskColor, normalized / 0.5f);
        }
        if (normalized <= 0.75f) {
            return Color.Lerp(mediumRiskColor, highRiskColor, (normalized - 0.5f) / 0.25f);
        }
        return Color.Lerp(highRiskColor, criticalRiskColor, (normalized - 0.75f) / 0.25f);
    }

    /// <summary>
    /// The label bands (0.35, 0.65, 0.85) are set separately from the color bands in GetRiskColor,
    /// so a ratio of 0.6 reads "medio" while its color is already past the medium color.
    /// </summary>
    private static string GetRiskLevelText(float normalized) {
        if (normalized < 0.35f) {
            return "bajo";
        }
        if (normalized < 0.65f) {
            return "medio";
        }
        if (normalized < 0.85f) {
            return "alto";
        }
        return "critico";
    }

    /// <summary>
    /// With no quote selected the maximum is 0, so every request collapses to 0. The input is
    /// rewritten without notification so the displayed text matches the clamped value.
    /// </summary>
    private void SetRequestedAmount(int amount) {
        int max = _selectedQuote.HasValue ? _selectedQuote.Value.MaxLoanAmount : 0;
        _requestedAmount = Mathf.Clamp(amount, 0, max);
        SetInputValue(_requestAmountInput, _requestedAmount);
        RefreshLoanQuoteUI();
    }

    /// <summary>
    /// Uses the manager's global installment limits, not the selected quote's. Without a manager
    /// both limits are 1.
    /// </summary>
    private void SetRequestedInstallments(int installments) {
        int min = bankLoanManager != null ? bankLoanManager.MinRepaymentInstallments : 1;
        int max = bankLoanManager != null ? bankLoanManager.MaxRepaymentInstallments : min;
        _requestedInstallments = Mathf.Clamp(installments, min, max);
        RefreshLoanQuoteUI();
    }

    private void SetSpecificPayment(int amount) {
        _specificPaymentAmount = ClampPayment(amount, _selectedLoan != null ? _selectedLoan.remainingBalance : 0);
        SetInputValue(_specificPaymentInput, _specificPaymentAmount);
        RefreshSpecificPaymentUI();
    }

    private void SetGlobalPayment(int amount) {
        _globalPaymentAmount = ClampPayment(amount, bankLoanManager != null ? bankLoanManager.TotalDebt : 0);
        SetInputValue(_globalPaymentInput, _globalPaymentAmount);
        RefreshGlobalPaymentUI();
    }

    /// <summary>
    /// The upper bound is the lower of the debt (negative treated as 0) and the player's coins. For
    /// example, 600 requested against a debt of 750 with 500 coins gives 500, and with 0 coins any
    /// request gives 0.
    /// </summary>
    private int ClampPayment(int amount, int maxDebt) {
        return Mathf.Clamp(amount, 0, Mathf.Min(Mathf.Max(0, maxDebt), GetPlayerMoney()));
    }

    /// <summary>
    /// Typed text is parsed and clamped. If the clamp changes it, SetInputValue writes the clamped
    /// value back without firing this handler again, and the equality check skips the case where
    /// the parsed text already matches.
    /// </summary>
    private void HandleRequestAmountChanged(string value) {
        int parsed = ParseInt(value);
        if (parsed == _requestedAmount) {
            return;
        }
        SetRequestedAmount(parsed);
    }

    private void HandleSpecificPaymentChanged(string value) {
        int parsed = ParseInt(value);
        if (parsed == _specificPaymentAmount) {
            return;
        }
        SetSpecificPayment(parsed);
    }

    private void HandleGlobalPaymentChanged(string value) {
        int parsed = ParseInt(value);
        if (parsed == _globalPaymentAmount) {
            return;
        }
        SetGlobalPayment(parsed);
    }

    /// <summary>
    /// Turns a stored loan into the term quote shape used by the summary screens. MaxLoanAmount is
    /// set to the collateral value, and the quote counts as valid while a balance remains.
    /// </summary>
    private BankLoanTermQuote GetLoanQuoteFromLoan(BankLoanSave loan) {
        if (loan == null) {
            return default(BankLoanTermQuote);
        }

        int collateralValue = bankLoanManager != null ? bankLoanManager.GetCollateralValueForLoan(loan) : 0;
        return new BankLoanTermQuote() {
            CollateralType = loan.collateralType,
            CollateralId = loan.collateralId,
            CollateralValue = collateralValue,
            MaxLoanAmount = collateralValue,
            Principal = loan.principal,
            Installments = loan.installments,
            InterestPercent = loan.interestPercent,
            TotalDebt = loan.remainingBalance,
            DailyPayment = Mathf.Min(Mathf.Max(1, loan.dailyPayment), Mathf.Max(0, loan.remainingBalance)),
            IsValid = loan.remainingBalance > 0
        };
    }

    /// <summary>
    /// Uses the property settings name or the investment item name when they are not blank, and
    /// otherwise falls back to the raw collateral id.
    /// </summary>
    private string GetAssetName(BankCollateralType collateralType, string collateralId) {
        if (collateralType == BankCollateralType.Property) {
            FarmSettingsSO settings = propertiesStorage != null ? propertiesStorage.GetSettings(collateralId) : null;
            if (settings != null && !string.IsNullOrWhiteSpace(settings.farmName)) {
                return settings.farmName;
            }
            return collateralId;
        }

        InvestData data;
        if (investmentsStorage != null && investmentsStorage.InvestDataMap.TryGetValue(collateralId, out data) && data != null && !string.IsNullOrWhiteSpace(data.ItemName)) {
            return data.ItemName;
        }
        return collateralId;
    }

    /// <summary>
    /// Properties use their icon, or else the last entry of farmLevelSprites. The clamp keeps that
    /// index at Length - 1, so three sprites give index 2. Investments use the item sprite from the
    /// storage map.
    /// </summary>
    private Sprite GetAssetSprite(BankCollateralType collateralType, string collateralId) {
        if (collateralType == BankCollateralType.Property) {
            FarmSettingsSO settings = propertiesStorage != null ? propertiesStorage.GetSettings(collateralId) : null;
            if (settings == null) {
                return null;
            }
            if (settings.propertyIcon != null) {
                return settings.propertyIcon;
            }
            if (settings.farmLevelSprites != null && settings.farmLevelSprites.Length > 0) {
                int level = Mathf.Clamp(settings.farmLevelSprites.Length - 1, 0, settings.farmLevelSprites.Length - 1);
                return settings.farmLevelSprites[level];
            }
            return null;
        }

        InvestData data;
        return investmentsStorage != null && investmentsStorage.InvestDataMap.TryGetValue(collateralId, out data) && data != null ? data.ItemSprite : null;
    }

    /// <summary>
    /// A missing indicator still gets its label set, and the tint loop then runs over an empty
    /// array.
    /// </summary>
    private void SetMortgageIndicator(GameObject card, bool active, bool liquidationRisk) {
        GameObject indicator = FindChild(card, "Mortgaged_Indicator");
        SetActive(indicator, active);

        TextMeshProUGUI label = FindText(card, "MortgageText", "MortgageText (TMP)");
        if (label != null) {
            label.text = liquidationRisk ? LiquidationRiskText : "HIPOTECADO";
        }

        Image[] images = indicator != null ? indicator.GetComponentsInChildren<Image>(true) : new Image[0];
        for (int index = 0; index < images.Length; index++) {
            images[index].color = liquidationRisk ? liquidationRiskTint : normalMortgageTint;
        }
    }

    /// <summary>
    /// Card icon lookup tries several names in order and also accepts a child named "Image". Both
    /// Image and RawImage are handled in the same way as SetSectionAssetIcon.
    /// </summary>
    private void SetImage(GameObject card, Sprite sprite) {
        Image image = FindImage(card, "InvestmentIcon_Icon", "InvestmentIcon", "PropertyIcon", "Icon", "Image");
        if (image != null) {
            image.sprite = sprite;
            image.enabled = sprite != null;
            image.preserveAspect = true;
        }

        RawImage rawImage = FindRawImage(card, "InvestmentIcon_Icon", "PropertyIcon", "Icon", "Image");
        if (rawImage != null) {
            rawImage.texture = sprite != null ? sprite.texture : null;
            rawImage.enabled = sprite != null;
        }
    }

    /// <summary>
    /// Searches every descendant, including inactive ones, for the exact name. A Button gets a
    /// wrapped listener, and a custom interactable is switched on and routed through the shared
    /// handler; the handler is removed before it is added so it is never attached twice. A bare
    /// Graphic gets a new Button targeting it and becomes clickable.
    /// </summary>
    private void RegisterClick(string objectName, UnityAction action) {
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int index = 0; index < transforms.Length; index++) {
            if (transforms[index].name != objectName) {
                continue;
            }

            Button button = transforms[index].GetComponent<Button>();
            if (button != null) {
                RegisterButtonListener(button, action);
                continue;
            }

            BaseElementInteractable interactable = transforms[index].GetComponent<BaseElementInteractable>();
            if (interactable != null) {
                interactable.SetActive(true);
                interactable.OnButtonClicked -= HandleInteractableClick;
                interactable.OnButtonClicked += HandleInteractableClick;
                _interactableActions[interactable] = action;
                continue;
            }

            Graphic graphic = transforms[index].GetComponent<Graphic>();
            if (graphic != null) {
                graphic.raycastTarget = true;
                button = transforms[index].gameObject.AddComponent<Button>();
                button.targetGraphic = graphic;
                RegisterButtonListener(button, action);
            }
        }
    }

    /// <summary>
    /// Removes the wrapper from any earlier registration of this button and the raw action in case
    /// it was added directly. It then adds a fresh wrapper that plays the click sound before
    /// running the action, so repeated registration still leaves exactly one listener.
    /// </summary>
    private void RegisterButtonListener(Button button, UnityAction action) {
        if (button == null) {
            return;
        }

        UnityAction previousAction;
        if (_buttonActions.TryGetValue(button, out previousAction)) {
            button.onClick.RemoveListener(previousAction);
        }

        UnityAction clickAction = () => {
            PlayButtonClickSound();
            action?.Invoke();
        };
        _buttonActions[button] = clickAction;
        button.onClick.RemoveListener(action);
        button.onClick.AddListener(clickAction);
    }

    /// <summary>
    /// Removes the stored wrapper and then the raw action. Buttons added to bare Graphics during
    /// registration are found here as ordinary Buttons. The Graphic-only branch has no counterpart
    /// because such objects have a Button by then.
    /// </summary>
    private void UnregisterClick(string objectName, UnityAction action) {
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int index = 0; index < transforms.Length; index++) {
            if (transforms[index].name != objectName) {
                continue;
            }

            Button button = transforms[index].GetComponent<Button>();
            if (button != null) {
                UnityAction clickAction;
                if (_buttonActions.TryGetValue(button, out clickAction)) {
                    button.onClick.RemoveListener(clickAction);
                    _buttonActions.Remove(button);
                }
                button.onClick.RemoveListener(action);
                continue;
            }

            BaseElementInteractable interactable = transforms[index].GetComponent<BaseElementInteractable>();
            if (interactable != null) {
                interactable.OnButtonClicked -= HandleInteractableClick;
                _interactableActions.Remove(interactable);
            }
        }
    }

    /// <summary>
    /// Clicks from interactables that were never registered, or that have since been unregistered,
    /// do nothing and make no sound.
    /// </summary>
    private void HandleInteractableClick(BaseElementInteractable sender) {
        UnityAction action;
        if (sender != null && _interactableActions.TryGetValue(sender, out action)) {
            PlayButtonClickSound();
            action?.Invoke();
        }
    }

    private void HandleBankOpened() {
        DisablePlayerInput();
        PlaySound(bankOpenSfx);
    }

    /// <summary>
    /// Passes this controller as the owner together with the inspector setting. RestorePlayerInput
    /// releases by that same owner.
    /// </summary>
    private void DisablePlayerInput() {
        ModalGameplayUI.Acquire(this, disablePlayerInputWhileOpen);
    }

    private void RestorePlayerInput() {
        ModalGameplayUI.Release(this);
    }

    private void PlayButtonClickSound() {
        PlaySound(buttonClickSfx);
    }

    /// <summary>
    /// Finds an AudioSource lazily on this object, then its parents, then its children including
    /// inactive ones. The result is cached in the field, and a missing clip or source stays silent.
    /// </summary>
    private void PlaySound(AudioClip clip) {
        if (clip == null) {
            return;
        }

        if (soundEffectsAudioSource == null) {
            soundEffectsAudioSource = GetComponent<AudioSource>();
        }
        if (soundEffectsAudioSource == null) {
            soundEffectsAudioSource = GetComponentInParent<AudioSource>();
        }
        if (soundEffectsAudioSource == null) {
            soundEffectsAudioSource = GetComponentInChildren<AudioSource>(true);
        }
        if (soundEffectsAudioSource != null) {
            soundEffectsAudioSource.PlayOneShot(clip);
        }
    }

    /// <summary>
    /// Activates the target screen and any screen that contains it, and deactivates every other
    /// registered screen. A nested target such as a panel inside the welcome screen therefore keeps
    /// its parent visible.
    /// </summary>
    private void ShowOnly(GameObject section) {
        for (int index = 0; index < _sections.Count; index++) {
            GameObject candidate = _sections[index];
            SetActive(candidate, candidate == section || IsAncestorOf(candidate, section));
        }

        UpdateWelcomeBackgroundVisibility();
    }

    /// <summary>
    /// The welcome background shows only when the welcome screen is active and the decision panel
    /// is not.
    /// </summary>
    private void UpdateWelcomeBackgroundVisibility() {
        bool welcomeVisible = IsVisible(_welcomeSection);
        bool payDecisionVisible = IsVisible(_payDecisionPanel);
        bool showBackground = welcomeVisible && !payDecisionVisible;
        SetActive(_welcomeBackgroundPanel, showBackground);
    }

    private bool IsVisible(GameObject section) {
        return section != null && section.activeInHierarchy;
    }

    private void AddSection(GameObject section) {
        if (section != null && !_sections.Contains(section)) {
            _sections.Add(section);
        }
    }

    /// <summary>
    /// Walks up from the child's parent, so an object is never its own ancestor.
    /// </summary>
    private static bool IsAncestorOf(GameObject possibleAncestor, GameObject child) {
        if (possibleAncestor == null || child == null) {
            return false;
        }

        Transform parent = child.transform.parent;
        while (parent != null) {
            if (parent.gameObject == possibleAncestor) {
                return true;
            }
            parent = parent.parent;
        }
        return false;
    }

    private void ClearCards(List<GameObject> cards) {
        for (int index = 0; index < cards.Count; index++) {
            if (cards[index] != null) {
                Destroy(cards[index]);
            }
        }
        cards.Clear();
    }

    /// <summary>
    /// Keeps only digit characters and ignores everything else, so "1,500" gives 1500 and "-50"
    /// gives 50. Blank text gives 0, and a digit string too large for int fails to parse and also
    /// gives 0.
    /// </summary>
    private static int ParseInt(string value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return 0;
        }

        string digits = string.Empty;
        for (int index = 0; index < value.Length; index++) {
            if (char.IsDigit(value[index])) {
                digits += value[index];
            }
        }

        int parsed;
        return int.TryParse(digits, out parsed) ? parsed : 0;
    }

    /// <summary>
    /// Without a money handler the player counts as having 0 coins, so every payment clamps to 0.
    /// </summary>
    private int GetPlayerMoney() {
        return MoneyHandler.instance != null ? MoneyHandler.instance.CoinsQuantity : 0;
    }

    /// <summary>
    /// Negative values show as 0. Grouping always uses commas because of the invariant culture.
    /// </summary>
    private string FormatMoney(int value) {
        return string.Format(moneyFormat, Mathf.Max(0, value).ToString("N0", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Skips writing when the text already matches, and writes without notification so the
    /// value-changed handlers are not re-entered.
    /// </summary>
    private void SetInputValue(TMP_InputField input, int value) {
        if (input == null) {
            return;
        }
        string next = Mathf.Max(0, value).ToString();
        if (input.text == next) {
            return;
        }
        input.SetTextWithoutNotify(next);
    }

    private GameObject FindTemplate(Transform grid, string templateName) {
        Transform child = FindChildTransform(grid, templateName);
        return child != null ? child.gameObject : null;
    }

    private GameObject FindChild(string childName) {
        return FindChild(gameObject, childName);
    }

    private GameObject FindChild(GameObject root, string childName) {
        Transform child = FindChildTransform(root != null ? root.transform : null, childName);
        return child != null ? child.gameObject : null;
    }

    private TextMeshProUGUI FindText(GameObject root, params string[] names) {
        Transform child = FindChildTransform(root != null ? root.transform : null, names);
        return child != null ? child.GetComponent<TextMeshProUGUI>() : null;
    }

    private TMP_InputField FindInput(GameObject root, params string[] names) {
        Transform child = FindChildTransform(root != null ? root.transform : null, names);
        return child != null ? child.GetComponent<TMP_InputField>() : null;
    }

    private Image FindImage(GameObject root, params string[] names) {
        Transform child = FindChildTransform(root != null ? root.transform : null, names);
        return child != null ? child.GetComponent<Image>() : null;
    }

    private RawImage FindRawImage(GameObject root, params string[] names) {
        Transform child = FindChildTransform(root != null ? root.transform : null, names);
        return child != null ? child.GetComponent<RawImage>() : null;
    }

    private RectTransform FindRect(GameObject root, params string[] names) {
        Transform child = FindChildTransform(root != null ? root.transform : null, names);
        return child as RectTransform;
    }

    private static void SetText(TextMeshProUGUI text, string value) {
        if (text != null) {
            text.text = value;
        }
    }

    /// <summary>
    /// Accepts either a GameObject or a component. For a component, the whole GameObject it sits on
    /// is toggled.
    /// </summary>
    private static void SetActive(UnityEngine.Object target, bool active) {
        if (target == null) {
            return;
        }

        GameObject gameObject = target as GameObject;
        if (gameObject != null) {
            gameObject.SetActive(active);
            return;
        }

        Component component = target as Component;
        if (component != null) {
            component.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Names are alternatives tried in order. A later name is searched only when no object anywhere
    /// under root matches an earlier one.
    /// </summary>
    private Transform FindChildTransform(Transform root, params string[] names) {
        if (root == null || names == null) {
            return null;
        }

        for (int index = 0; index < names.Length; index++) {
            Transform child = FindChildRecursive(root, names[index]);
            if (child != null) {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first and pre-order, with the root itself included in the check, so the first match in
    /// hierarchy order is returned.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName) {
        if (root == null || string.IsNullOrEmpty(childName)) {
            return null;
        }
        if (root.name == childName) {
            return root;
        }
        for (int index = 0; index < root.childCount; index++) {
            Transform child = FindChildRecursive(root.GetChild(index), childName);
            if (child != null) {
                return child;
            }
        }
        return null;
    }
}
