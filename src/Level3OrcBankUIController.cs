/*
 * Runs a multi-step bank panel for one bank at a time: it offers loans against investments or
 * properties and takes repayments on the active loan. On first use it finds its sections, inputs
 * and card templates by child name and wires named buttons to handlers. The loan manager supplies
 * terms, collateral options, quotes and active loans, and carries out requests and repayments.
 * Between steps the panel keeps the selected collateral, the requested amount, the last quote and
 * the payment amount. ShowOnly keeps one section and its ancestor sections visible. OpenBank
 * registers the callbacks and takes player input, and disabling the object releases both.
 */
using MoreMountains.TopDownEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Only the first instance to wake becomes Instance, and it clears Instance when destroyed. The
/// panel starts inactive and hidden, and OpenBank is the entry point that shows it for a given bank
/// id.
/// </summary>
public class Level3OrcBankUIController : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private Level3OrcBankLoanManager loanManager;
    [SerializeField] private InvestmentsStorage investmentsStorage;
    [SerializeField] private PropertiesStorage propertiesStorage;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private InputManager inputManager;

    [Header("Behavior")]
    [SerializeField] private bool disablePlayerInputWhileOpen = true;

    [Header("Bank Branding")]
    [Tooltip("Every Image whose name starts with this prefix gets the active bank's logo.")]
    [SerializeField] private string bankLogoObjectPrefix = "OrcBankLogo";

    [Header("Formatting")]
    [SerializeField] private string orcMoneyFormat = "{0}";
    [SerializeField] private string commonMoneyFormat = "$ {0}";
    [SerializeField] private string percentFormat = "{0}%";
    /// <summary>
    /// Step added or subtracted by the plus and minus buttons. The result is then clamped by
    /// SetRequestedAmount or SetPaymentAmount, so a step can land short, for example at the
    /// maximum.
    /// </summary>
    [SerializeField] private int amountStep = 5000;
    [SerializeField] private int paymentStep = 5000;

    [Header("Sound Effects")]
    [SerializeField] private AudioSource soundEffectsAudioSource;
    [SerializeField] private AudioClip bankOpenSfx;
    [SerializeField] private AudioClip buttonClickSfx;
    [SerializeField] private AudioClip bankCloseSfx;
    [SerializeField] private AudioClip loanSuccessSfx;
    [SerializeField] private AudioClip paymentSuccessSfx;
    [SerializeField] private AudioClip notEnoughMoneySfx;

    [Header("Risk Colors")]
    [SerializeField] private Color normalMortgageTint = Color.white;
    /// <summary>
    /// Colours along the risk gradient used by GetRiskColor. The empty colour is fully transparent
    /// and is applied when no quote is shown.
    /// </summary>
    [SerializeField] private Color lowRiskColor = new Color(0.12f, 0.72f, 0.28f, 1f);
    [SerializeField] private Color mediumRiskColor = new Color(1f, 0.86f, 0.08f, 1f);
    [SerializeField] private Color highRiskColor = new Color(1f, 0.45f, 0.05f, 1f);
    [SerializeField] private Color criticalRiskColor = new Color(1f, 0.08f, 0.04f, 1f);
    [SerializeField] private Color emptyRiskColor = new Color(1f, 1f, 1f, 0f);

    /// <summary>
    /// Cards instantiated into the collateral grid. They are destroyed and the list cleared on
    /// every repopulation, so only the current set is ever tracked.
    /// </summary>
    private readonly List<GameObject> _spawnedCards = new List<GameObject>();
    /// <summary>
    /// Sections in the order ResolveReferences adds them. ShowOnly toggles every entry, and
    /// GetCurrentVisibleSection scans backwards, so later entries take precedence.
    /// </summary>
    private readonly List<GameObject> _sections = new List<GameObject>();
    /// <summary>
    /// Holds the wrapped listener added to each button, so UnregisterCallbacks can remove exactly
    /// that listener. Other listeners on the same button are left in place.
    /// </summary>
    private readonly Dictionary<Button, UnityAction> _buttonActions = new Dictionary<Button, UnityAction>();

    private GameObject _welcomeSection;
    private GameObject _chooseAssetSection;
    private GameObject _acceptPromptSection;
    private GameObject _confirmationSection;
    private GameObject _paySection;
    private GameObject _confirmPaymentSection;
    private GameObject _termsSection;
    private GameObject _welcomeBackgroundPanel;
    private GameObject _requestCreditButton;
    private GameObject _payOutstandingCreditButton;
    private GameObject _requestInvestmentInfoContainer;
    private GameObject _variableRateWarningIcon;
    private GameObject _variableRateMessageContainer;
    /// <summary>
    /// The section that was visible when the terms were opened; CloseTerms returns to it and then
    /// clears it.
    /// </summary>
    private GameObject _previousSectionBeforeTerms;
    private GameObject _investmentCardTemplate;
    private GameObject _propertyCardTemplate;
    private Transform _requestGrid;
    private TextMeshProUGUI _requestEmptyText;
    private TextMeshProUGUI _requestMissingAssetsText;
    private TMP_InputField _requestAmountInput;
    private TMP_InputField _paymentInput;

    /// <summary>
    /// State for the open bank and the request in progress. _quote holds the last quote computed
    /// from the selection and amount, and the accept and confirm steps reuse it rather than asking
    /// the manager again.
    /// </summary>
    private Level3OrcBankId _bankId;
    private BankCollateralType _requestCollateralType;
    private Level3OrcCollateralOption? _selectedCollateral;
    private Level3OrcBankLoanQuote _quote;
    private int _requestedAmount;
    private int _paymentAmount;
    /// <summary>
    /// Guards that make reference resolution run once per object. They also stop callback
    /// registration from repeating until the callbacks are unregistered again.
    /// </summary>
    private bool _resolved;
    private bool _registered;
    private bool _isOpen;

    public static Level3OrcBankUIController Instance { get; private set; }
    /// <summary>
    /// True only while the object is active in the hierarchy and the canvas group was last set
    /// visible.
    /// </summary>
    public bool IsOpen => gameObject.activeInHierarchy && _isOpen;

    private void Awake()
    {
        if (Instance == null)
            Instance = this;

        // Setup happens before the object deactivates itself, so the children can still be
        // searched and the canvas adjusted while the scene loads.
        ResolveReferences();
        EnsureScreenSpaceCanvas();
        CreateHudInputBlocker();
        SetCanvasGroupVisible(false);
        // Deactivating here triggers OnDisable. Nothing is registered yet, so only the input
        // release runs.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Makes the panel draw over the screen. A world-space canvas is switched to overlay and, when
    /// a scaler exists, scaled against 1920x1080, matching width only (match value 0). The canvas
    /// is then sorted at order 100 on the "UI" layer so it renders above lower-ordered canvases.
    /// </summary>
    private void EnsureScreenSpaceCanvas()
    {
        // Without a Canvas on this object there is nothing to adjust, and the sorting settings are
        // skipped as well.
        Canvas rootCanvas = GetComponent<Canvas>();
        if (rootCanvas == null)
            return;

        if (rootCanvas.renderMode == RenderMode.WorldSpace)
        {
            rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = GetComponent<CanvasScaler>();
            if (scaler != null)
            {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0f;
            }
        }

        rootCanvas.overrideSorting = true;
        rootCanvas.sortingLayerName = "UI";
        rootCanvas.sortingOrder = 100;
    }

    /// <summary>
    /// Adds a transparent full-stretch image as the first child, so it sits behind every panel
    /// element. It catches raycasts that miss the panels, which keeps clicks from reaching UI
    /// underneath while the bank is open.
    /// </summary>
    private void CreateHudInputBlocker()
    {
        GameObject blockerGo = new GameObject("BankHudInputBlocker",
            typeof(RectTransform),
            typeof(Image));
        // Uses the panel's layer so the blocker is handled like the rest of the panel.
        blockerGo.layer = gameObject.layer;

        RectTransform blockerRect = (RectTransform)blockerGo.transform;
        blockerRect.SetParent(transform, false);
        // Being the first sibling puts it behind all other children in draw order, so it never
        // covers a button.
        blockerRect.SetAsFirstSibling();
        blockerRect.anchorMin = Vector2.zero;
        blockerRect.anchorMax = Vector2.one;
        blockerRect.offsetMin = Vector2.zero;
        blockerRect.offsetMax = Vector2.zero;

        Image blockerImage = blockerGo.GetComponent<Image>();
        // The image is invisible but stays a raycast target, which is what makes it block input.
        blockerImage.color = Color.clear;
        blockerImage.raycastTarget = true;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Any deactivation tears down the open state: listeners are removed, input is released and
    /// _isOpen is cleared. OpenBank therefore registers the callbacks again each time it opens.
    /// </summary>
    private void OnDisable()
    {
        UnregisterCallbacks();
        RestorePlayerInput();
        _isOpen = false;
    }

    /// <summary>
    /// The order matters. The object is activated before references are resolved and callbacks
    /// registered, branding and the rate UI depend on _bankId set first, and the welcome section is
    /// shown only after the canvas group is visible.
    /// </summary>
    public void OpenBank(Level3OrcBankId bankId)
    {
        _bankId = bankId;
        gameObject.SetActive(true);
        ResolveReferences();
        RegisterCallbacks();
        ApplyBankBranding();
        RefreshVariableRateUI();
        SetCanvasGroupVisible(true);
        ShowWelcome();
        DisablePlayerInput();
        PlaySound(bankOpenSfx);
    }

    /// <summary>
    /// The close sound plays only if the panel was open. Deactivating the object then triggers
    /// OnDisable, which also unregisters callbacks and releases input again.
    /// </summary>
    public void CloseBank()
    {
        if (_isOpen)
            PlaySound(bankCloseSfx);

        SetCanvasGroupVisible(false);
        RestorePlayerInput();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Fills in missing dependencies and caches every named child once. For the loan manager, the
    /// static instance is preferred over a scene search that includes inactive objects. Searches
    /// are depth-first by exact name and return the first match, so duplicate names resolve to the
    /// first one found.
    /// </summary>
    private void ResolveReferences()
    {
        if (_resolved)
            return;

        if (loanManager == null)
        {
            loanManager = Level3OrcBankLoanManager.Instance != null
                ? Level3OrcBankLoanManager.Instance
                : FindFirstObjectByType<Level3OrcBankLoanManager>(FindObjectsInactive.Include);
        }

        if (investmentsStorage == null)
            investmentsStorage = FindFirstObjectByType<InvestmentsStorage>(FindObjectsInactive.Include);

        if (propertiesStorage == null)
            propertiesStorage = PropertiesStorage.GetOrCreate();

        if (canvasGroup == null)
            canvasGroup = GetComponent<CanvasGroup>();

        if (inputManager == null)
            inputManager = FindFirstObjectByType<InputManager>(FindObjectsInactive.Include);

        if (soundEffectsAudioSource == null)
            soundEffectsAudioSource = GetComponentInChildren<AudioSource>(true);

        // Each section name maps to one step of the flow. A name that is not found leaves its
        // field null, and the helpers that use it then do nothing.
        _welcomeSection = FindChild("Step1-WelcomeScreen");
        _chooseAssetSection = FindChild("Step2-ChooseInvestment");
        _acceptPromptSection = FindChild("Step3-AcceptPrompt");
        _confirmationSection = FindChild("Step4-Confirmation");
        _paySection = FindChild("Step5-PayCredit-PerInvestment");
        _confirmPaymentSection = FindChild("Step5.1-ConfirmCreditPayment-PerInvestment");
        _termsSection = FindChild("TermsAndConditions-Section");

        _welcomeBackgroundPanel = FindChild(_welcomeSection, "WelcomeScreenBackgroundPanel");
        _requestCreditButton = FindChild(_welcomeSection, "RequestCredit__Button");
        _payOutstandingCreditButton = FindChild(_welcomeSection, "PayOutstandingCredit__Button");
        _requestInvestmentInfoContainer = FindChild(_chooseAssetSection, "InvestmentInfoContainer");
        _variableRateWarningIcon = FindChild("VariableInteresRate-WarningIcon");
        _variableRateMessageContainer = FindChild("VariableInteresRate-MessageContainer");

        // Only these seven objects are managed as sections. AddSection skips nulls and duplicates,
        // and the order set here is what GetCurrentVisibleSection relies on.
        AddSection(_welcomeSection);
        AddSection(_chooseAssetSection);
        AddSection(_acceptPromptSection);
        AddSection(_confirmationSection);
        AddSection(_paySection);
        AddSection(_confirmPaymentSection);
        AddSection(_termsSection);
        // These panels are switched off once and never added to _sections, so ShowOnly never shows
        // them.
        SetActive(FindChild("Step6-PayCredit-PerAmount"), false);
        SetActive(FindChild("Step6.1-ConfirmCreditPayment-PerAmount"), false);
        SetActive(FindChild("PayOutstandingCredit-DecisionPanel"), false);

        // The grid is searched only inside the choose-asset section, or under the whole panel when
        // that section is missing.
        _requestGrid = FindChildTransform(_chooseAssetSection != null ? _chooseAssetSection.transform : transform, "InvestmentGrid");
        _requestEmptyText = FindText(_chooseAssetSection, "InvestmentGridEmptyText");
        _requestMissingAssetsText = FindText(_chooseAssetSection, "MissingAssetsText");
        _requestAmountInput = FindInput(_chooseAssetSection, "InputField_Value");
        // The payment input falls back to the one in the confirm-payment section when the pay
        // section has none.
        _paymentInput = FindInput(_paySection, "InputField_Value") ?? FindInput(_confirmPaymentSection, "InputField_Value");

        _investmentCardTemplate = FindTemplate(_requestGrid, "InvestmentCardTemplate");
        // Property cards reuse the investment template when no property template exists. Both
        // templates are hidden so they never appear as cards themselves; the inequality check
        // skips deactivating the same object twice.
        _propertyCardTemplate = FindTemplate(_requestGrid, "PropertyCardTemplate") ?? _investmentCardTemplate;
        if (_investmentCardTemplate != null)
            _investmentCardTemplate.SetActive(false);
        if (_propertyCardTemplate != null && _propertyCardTemplate != _investmentCardTemplate)
            _propertyCardTemplate.SetActive(false);

        DisableDecorativeOverlayRaycasts();
        BankPanelLayout.Ensure(gameObject);

        _resolved = true;
    }

    /// <summary>
    /// Wires every named button to its handler, once per registration cycle. Names must match
    /// exactly, so "CloseButton" does not match "Step1-WelcomeScreen_CloseButton", while every
    /// object named exactly "CloseButton" gets CloseCurrentWindow.
    /// </summary>
    private void RegisterCallbacks()
    {
        if (_registered)
            return;

        RegisterClick("RequestCredit__Button", OpenRequestFlow);
        RegisterClick("PayOutstandingCredit__Button", OpenPayFlow);
        RegisterClick("Investments_Button", SelectInvestments);
        RegisterClick("Properties_Button", SelectProperties);
        RegisterClick("Step2_AcceptButton", ShowLoanAcceptPrompt);
        RegisterClick("Step3_AcceptButton", ConfirmLoanRequest);
        // The lambdas read _requestedAmount and _paymentAmount at click time, so each press steps
        // from the current value, for example 10000 to 15000 with the default step.
        RegisterClick("LoanAmount_PlusButton", () => SetRequestedAmount(_requestedAmount + amountStep));
        RegisterClick("LoanAmount_MinusButton", () => SetRequestedAmount(_requestedAmount - amountStep));
        RegisterClick("PayCredit-PerInvestment_PayButton", ConfirmPayment);
        RegisterClick("AddTotalCredit_Button-PerInvestment", FillPaymentWithBalance);
        RegisterClick("PayCreditAmount_PlusButton", () => SetPaymentAmount(_paymentAmount + paymentStep));
        RegisterClick("PayCreditAmount_MinusButton", () => SetPaymentAmount(_paymentAmount - paymentStep));
        RegisterClick("TermsAndConditions-LinkText", ShowTerms);
        RegisterClick("InterestRate_Container", ShowVariableRateMessage);
        RegisterClick("VariableInteresRateMessage-CloseButton", HideVariableRateMessage);

        // Cancel, back and close buttons route to the step before. Only the welcome screen's
        // buttons close the whole bank.
        RegisterClick("BackButton", ShowWelcome);
        RegisterClick("Step2_CancelButton", ShowWelcome);
        RegisterClick("Step3_CancelButton", ReturnToRequestFlow);
        RegisterClick("PayCredit-PerInvestment_CancelButton", ShowWelcome);
        RegisterClick("ConfirmCreditPayment_BackButton", OpenPayFlow);

        RegisterClick("Step1-WelcomeScreen_Cancel_Button", CloseBank);
        RegisterClick("Step1-WelcomeScreen_CloseButton", CloseBank);
        RegisterClick("Step2-ChooseInvestment_CloseButton", ShowWelcome);
        RegisterClick("Step5-PayCredit-PerInvestment_CloseButton", ShowWelcome);
        RegisterClick("TermsAndConditions-Section_CloseButton", CloseTerms);
        RegisterClick("AcceptInfoContainer_CloseButton", ReturnToRequestFlow);
        RegisterClick("ConfirmCreditPaymentContainer_CloseButton", OpenPayFlow);
        RegisterClick("CloseButton", CloseCurrentWindow);

        // The input handlers parse the typed text and clamp it through the same setters the
        // buttons use.
        if (_requestAmountInput != null)
            _requestAmountInput.onValueChanged.AddListener(HandleRequestAmountChanged);
        if (_paymentInput != null)
            _paymentInput.onValueChanged.AddListener(HandlePaymentChanged);

        _registered = true;
    }

    /// <summary>
    /// Removes only the listeners this controller added and then clears the map, so the next
    /// RegisterCallbacks starts from nothing.
    /// </summary>
    private void UnregisterCallbacks()
    {
        if (!_registered)
            return;

        foreach (KeyValuePair<Button, UnityAction> kvp in _buttonActions)
        {
            if (kvp.Key != null)
                kvp.Key.onClick.RemoveListener(kvp.Value);
        }

        _buttonActions.Clear();

        if (_requestAmountInput != null)
            _requestAmountInput.onValueChanged.RemoveListener(HandleRequestAmountChanged);
        if (_paymentInput != null)
            _paymentInput.onValueChanged.RemoveListener(HandlePaymentChanged);

        _registered = false;
    }

    /// <summary>
    /// Puts the active bank's logo on every image whose name starts with the prefix, and hides
    /// those images when the bank has no logo. The bank name goes into the first of the two title
    /// texts found.
    /// </summary>
    private void ApplyBankBranding()
    {
        Level3OrcBankTerms terms = GetTerms();
        Sprite logo = terms != null ? terms.logo : null;

        Image[] images = GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image image = images[i];
            if (image == null)
                continue;
            // With an empty prefix no image is treated as a logo slot. Without this check, every
            // name would match StartsWith.
            if (string.IsNullOrEmpty(bankLogoObjectPrefix))
                continue;
            if (!image.name.StartsWith(bankLogoObjectPrefix, StringComparison.Ordinal))
                continue;

            image.sprite = logo;
            image.enabled = logo != null;
            image.preserveAspect = true;
        }

        SetText(FindText(gameObject, "BankName_Text", "BankTitle_Text"), terms != null ? terms.displayName : string.Empty);
    }

    /// <summary>
    /// Welcome is the hub of the flow. Cancel paths return here, and the visible buttons are
    /// recomputed each time.
    /// </summary>
    private void ShowWelcome()
    {
        ShowOnly(_welcomeSection);
        RefreshWelcomeUI();
    }

    /// <summary>
    /// Exactly one of the two action buttons can show. With an active loan only pay is offered.
    /// Without one, request appears only if the manager allows a new loan for this bank, and with
    /// no manager neither appears.
    /// </summary>
    private void RefreshWelcomeUI()
    {
        Level3OrcBankLoan activeLoan = GetActiveLoan();
        bool hasActiveLoan = activeLoan != null;

        SetActive(_payOutstandingCreditButton, hasActiveLoan);
        SetActive(_requestCreditButton, !hasActiveLoan && loanManager != null && loanManager.CanRequestNewLoan(_bankId));
        RefreshBankDebtText(_welcomeSection);
    }

    /// <summary>
    /// Shows the active loan's remaining balance in that loan's currency format, or 0 in the
    /// default format. Either of two text names is accepted.
    /// </summary>
    private void RefreshBankDebtText(GameObject section)
    {
        Level3OrcBankLoan loan = GetActiveLoan();
        string value = loan != null ? FormatLoanMoney(loan, loan.remainingBalance) : FormatOrc(0);
        SetText(FindText(section, "OutstandingGlobalDebt_Value", "CurretDebtValue_Value"), value);
    }

    /// <summary>
    /// Starting a request always resets to investments, no selection and amount 0.
    /// ReturnToRequestFlow keeps the current selection and amount.
    /// </summary>
    private void OpenRequestFlow()
    {
        _requestCollateralType = BankCollateralType.Investment;
        _selectedCollateral = null;
        _requestedAmount = 0;
        PopulateCollateralGrid();
        ShowOnly(_chooseAssetSection);
        RefreshQuoteUI();
    }

    private void ReturnToRequestFlow()
    {
        PopulateCollateralGrid();
        ShowOnly(_chooseAssetSection);
        RefreshQuoteUI();
    }

    /// <summary>
    /// Switching the collateral type drops the selection but keeps _requestedAmount. The amount is
    /// replaced when a new card is selected, and any change is clamped against a maximum of 0 while
    /// nothing is selected.
    /// </summary>
    private void SelectInvestments()
    {
        _requestCollateralType = BankCollateralType.Investment;
        _selectedCollateral = null;
        PopulateCollateralGrid();
        RefreshQuoteUI();
    }

    private void SelectProperties()
    {
        _requestCollateralType = BankCollateralType.Property;
        _selectedCollateral = null;
        PopulateCollateralGrid();
        RefreshQuoteUI();
    }

    /// <summary>
    /// Rebuilds the grid from the manager's options for the current bank and type. Options that
    /// cannot produce a card are skipped and not counted. When no card is created, the empty and
    /// missing-assets texts replace the info container and the selection is dropped.
    /// </summary>
    private void PopulateCollateralGrid()
    {
        // Clearing comes first, so switching type or returning to the flow never stacks old cards
        // with new ones. Destroy takes effect at the end of the frame, but the list is emptied
        // right away.
        ClearCards();
        if (_requestGrid == null || loanManager == null)
            return;

        List<Level3OrcCollateralOption> options = loanManager.GetCollateralOptions(_bankId, _requestCollateralType);
        int createdCards = 0;
        for (int i = 0; i < options.Count; i++)
        {
            Level3OrcCollateralOption option = options[i];
            GameObject card = CreateCard(option.CollateralType);
            if (card == null)
                continue;

            BindCard(card, option);
            _spawnedCards.Add(card);
            createdCards++;
        }

        SetActive(_requestEmptyText, createdCards <= 0);
        SetActive(_requestInvestmentInfoContainer, createdCards > 0);
        SetActive(_requestMissingAssetsText, createdCards <= 0);

        if (createdCards <= 0)
        {
            _selectedCollateral = null;
            _requestedAmount = 0;
        }
    }

    /// <summary>
    /// Picks the property or investment template by collateral type, falling back to the investment
    /// template. The clone is named after its template, and it is activated because the template
    /// itself is kept inactive.
    /// </summary>
    private GameObject CreateCard(BankCollateralType collateralType)
    {
        GameObject template = collateralType == BankCollateralType.Property
            ? _propertyCardTemplate
            : _investmentCardTemplate;
        if (template == null)
            template = _investmentCardTemplate;
        if (template == null || _requestGrid == null)
            return null;

        GameObject card = Instantiate(template, _requestGrid);
        card.name = template.name;
        BankPanelLayout.StyleCard(card);
        card.SetActive(true);
        return card;
    }

    /// <summary>
    /// Fills one card with the asset's name and icon and shows the mortgaged marker when the asset
    /// is pledged here or elsewhere. It then makes the card clickable, adding a Button when the
    /// card has none.
    /// </summary>
    private void BindCard(GameObject card, Level3OrcCollateralOption option)
    {
        SetText(FindText(card, "InvestmentNameText (TMP)", "InvestmentNameText", "PropertyNameText (TMP)", "PropertyNameText", "NameText"), GetAssetName(option.CollateralType, option.CollateralId));
        SetCardImage(card, GetAssetSprite(option.CollateralType, option.CollateralId));

        bool encumbered = option.MortgagedHere || option.MortgagedElsewhere;
        GameObject mortgaged = FindChild(card, "Mortgaged_Indicator");
        SetActive(mortgaged, encumbered);

        TextMeshProUGUI mortgageText = FindText(card, "MortgageText", "MortgageText (TMP)");
        if (mortgageText != null)
            mortgageText.text = "HIPOTECADO";

        // Resets every image under the marker to the neutral tint. A card without a marker loops
        // over an empty array.
        foreach (Image image in mortgaged != null ? mortgaged.GetComponentsInChildren<Image>(true) : Array.Empty<Image>())
            image.color = normalMortgageTint;

        Button button = card.GetComponentInChildren<Button>(true);
        if (button == null)
            button = card.AddComponent<Button>();

        // Clearing existing listeners first means a clone never inherits listeners from its
        // template, so one click selects the collateral once.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() =>
        {
            PlaySound(buttonClickSfx);
            SelectCollateral(option);
        });
    }

    /// <summary>
    /// Pledged collateral cannot be selected and only plays the error sound. Otherwise the amount
    /// starts at the option's maximum, with a floor of 1, and the input is updated without firing
    /// its change event.
    /// </summary>
    private void SelectCollateral(Level3OrcCollateralOption option)
    {
        if (option.MortgagedHere || option.MortgagedElsewhere)
        {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        _selectedCollateral = option;
        // Example: a maximum of 12000 preselects 12000. A maximum of 0 preselects 1, and the next
        // clamp in SetRequestedAmount brings it back to 0.
        _requestedAmount = Mathf.Max(1, option.MaxLoanAmountOrc);
        SetInputValue(_requestAmountInput, _requestedAmount);
        RefreshQuoteUI();
    }

    /// <summary>
    /// Clamps to between 0 and the selected option's maximum, or to 0 with no selection. Example
    /// with maximum 12000 and step 5000: plus from 10000 gives 12000, and minus from 2000 gives 0.
    /// </summary>
    private void SetRequestedAmount(int amount)
    {
        int max = _selectedCollateral.HasValue ? _selectedCollateral.Value.MaxLoanAmountOrc : 0;
        _requestedAmount = Mathf.Clamp(amount, 0, max);
        SetInputValue(_requestAmountInput, _requestedAmount);
        RefreshQuoteUI();
    }

    /// <summary>
    /// Typing "12,500" parses to 12500. The inequality check stops an unchanged value from
    /// re-running the clamp and quote.
    /// </summary>
    private void HandleRequestAmountChanged(string value)
    {
        int parsed = ParseInt(value);
        if (parsed != _requestedAmount)
            SetRequestedAmount(parsed);
    }

    /// <summary>
    /// Asks the manager for a fresh quote for the selected collateral and amount and shows it. With
    /// no selection or no manager the summary is blanked and _quote keeps its previous value.
    /// </summary>
    private void RefreshQuoteUI()
    {
        if (!_selectedCollateral.HasValue || loanManager == null)
        {
            ClearSectionLoanSummary(_chooseAssetSection);
            return;
        }

        Level3OrcCollateralOption option = _selectedCollateral.Value;
        _quote = loanManager.GetLoanQuote(_bankId, option.CollateralType, option.CollateralId, _requestedAmount);
        RefreshSectionLoanSummary(_chooseAssetSection, _quote);
    }

    /// <summary>
    /// Moves to the accept prompt only when collateral is selected and the stored quote is valid.
    /// The prompt shows the same quote that ConfirmLoanRequest will submit.
    /// </summary>
    private void ShowLoanAcceptPrompt()
    {
        if (!_selectedCollateral.HasValue || !_quote.IsValid)
        {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        RefreshSectionLoanSummary(_acceptPromptSection, _quote);
        ShowOnly(_acceptPromptSection);
    }

    /// <summary>
    /// Submits the quote's collateral and principal, not _requestedAmount. When the manager
    /// refuses, the grid and quote are rebuilt; on success the confirmation step shows the quote
    /// that was requested.
    /// </summary>
    private void ConfirmLoanRequest()
    {
        if (loanManager == null || !_quote.IsValid)
        {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        if (!loanManager.TryRequestLoan(_bankId, _quote.CollateralType, _quote.CollateralId, _quote.Principal, out _))
        {
            PlaySound(notEnoughMoneySfx);
            ReturnToRequestFlow();
            return;
        }

        PlaySound(loanSuccessSfx);
        RefreshSectionLoanSummary(_confirmationSection, _quote);
        ShowOnly(_confirmationSection);
    }

    /// <summary>
    /// With no active loan it falls back to welcome. Otherwise the payment defaults to the smaller
    /// of the remaining balance and the player's funds, for example balance 30000 and funds 12000
    /// give 12000. A non-null loan implies the manager was present.
    /// </summary>
    private void OpenPayFlow()
    {
        Level3OrcBankLoan loan = GetActiveLoan();
        if (loan == null)
        {
            ShowWelcome();
            return;
        }

        _paymentAmount = Mathf.Min(loan.remainingBalance, loanManager.GetPlayerFundsForLoan(loan));
        SetInputValue(_paymentInput, _paymentAmount);
        ShowOnly(_paySection);
        RefreshPaymentUI(_paySection);
    }

    /// <summary>
    /// Uses the same cap as OpenPayFlow, min(balance, funds), or 0 with no loan. It refreshes
    /// whichever payment section is on screen.
    /// </summary>
    private void SetPaymentAmount(int amount)
    {
        Level3OrcBankLoan loan = GetActiveLoan();
        int max = loan != null ? Mathf.Min(loan.remainingBalance, loanManager.GetPlayerFundsForLoan(loan)) : 0;
        _paymentAmount = Mathf.Clamp(amount, 0, max);
        SetInputValue(_paymentInput, _paymentAmount);
        RefreshPaymentUI(IsVisible(_confirmPaymentSection) ? _confirmPaymentSection : _paySection);
    }

    private void HandlePaymentChanged(string value)
    {
        int parsed = ParseInt(value);
        if (parsed != _paymentAmount)
            SetPaymentAmount(parsed);
    }

    /// <summary>
    /// Requests the whole balance, which SetPaymentAmount still cuts down to the player's funds.
    /// </summary>
    private void FillPaymentWithBalance()
    {
        Level3OrcBankLoan loan = GetActiveLoan();
        SetPaymentAmount(loan != null ? loan.remainingBalance : 0);
    }

    /// <summary>
    /// Two clicks: from the pay section a positive amount moves to the confirm section, and from
    /// the confirm section the repayment is attempted. The amount is reset afterwards, and the flow
    /// returns to the pay step while a loan remains, or to welcome once the loan is gone.
    /// </summary>
    private void ConfirmPayment()
    {
        Level3OrcBankLoan loan = GetActiveLoan();
        if (loanManager == null || loan == null)
        {
            PlaySound(notEnoughMoneySfx);
            return;
        }

        if (!IsVisible(_confirmPaymentSection))
        {
            if (_paymentAmount <= 0)
            {
                PlaySound(notEnoughMoneySfx);
                return;
            }

            ShowOnly(_confirmPaymentSection);
            RefreshPaymentUI(_confirmPaymentSection);
            return;
        }

        if (loanManager.TryRepayLoan(_bankId, _paymentAmount, out _))
            PlaySound(paymentSuccessSfx);
        else
            PlaySound(notEnoughMoneySfx);

        // Resetting here means OpenPayFlow recomputes the default amount from the updated balance
        // and funds.
        _paymentAmount = 0;
        if (GetActiveLoan() != null)
            OpenPayFlow();
        else
            ShowWelcome();
    }

    /// <summary>
    /// Shows the live loan as a quote, plus its remaining balance and the pending payment, both in
    /// the loan's own currency format.
    /// </summary>
    private void RefreshPaymentUI(GameObject section)
    {
        Level3OrcBankLoan loan = GetActiveLoan();
        if (loan == null || section == null)
            return;

        RefreshSectionLoanSummary(section, GetQuoteFromLoan(loan));
        SetText(FindText(section, "OutstandingDebtForThisParticularLoan_Value"), FormatLoanMoney(loan, loan.remainingBalance));
        SetText(FindText(section, "PaidAmountForThisParticularLoan_Value"), FormatLoanMoney(loan, _paymentAmount));
    }

    private bool IsVariableRateBank()
    {
        Level3OrcBankTerms terms = GetTerms();
        return terms != null && terms.variableRate;
    }

    /// <summary>
    /// The warning icon and message follow the bank's variable-rate flag. Opening a variable-rate
    /// bank therefore shows the message at once.
    /// </summary>
    private void RefreshVariableRateUI()
    {
        bool variableRate = IsVariableRateBank();
        SetActive(_variableRateWarningIcon, variableRate);
        SetActive(_variableRateMessageContainer, variableRate);
    }

    private void ShowVariableRateMessage()
    {
        if (IsVariableRateBank())
            SetActive(_variableRateMessageContainer, true);
    }

    private void HideVariableRateMessage()
    {
        SetActive(_variableRateMessageContainer, false);
    }

    /// <summary>
    /// Formats the bank's interest percent and appends "*" for variable-rate banks, for example 12
    /// becoming "12%*" with the default format. It returns "--" when no terms are available.
    /// </summary>
    private string FormatInterestRate()
    {
        Level3OrcBankTerms terms = GetTerms();
        if (terms == null)
            return "--";

        string value = string.Format(percentFormat, terms.interestPercent);
        return IsVariableRateBank()
            ? value + "*"
            : value;
    }

    /// <summary>
    /// Remembers the section on screen before the terms replace it.
    /// </summary>
    private void ShowTerms()
    {
        _previousSectionBeforeTerms = GetCurrentVisibleSection();
        ShowOnly(_termsSection);
    }

    /// <summary>
    /// Returns to the remembered section, or to welcome when none was stored. Only the welcome
    /// screen is refreshed on return; any other section is shown as it was left.
    /// </summary>
    private void CloseTerms()
    {
        GameObject target = _previousSectionBeforeTerms != null ? _previousSectionBeforeTerms : _welcomeSection;
        _previousSectionBeforeTerms = null;
        ShowOnly(target);
        if (target == _welcomeSection)
            RefreshWelcomeUI();
    }

    /// <summary>
    /// Resolves the shared close button by what is visible, in priority order: terms, then payment
    /// confirmation, then the accept prompt, and otherwise welcome.
    /// </summary>
    private void CloseCurrentWindow()
    {
        if (IsVisible(_termsSection))
        {
            CloseTerms();
            return;
        }

        if (IsVisible(_confirmPaymentSection))
        {
            OpenPayFlow();
            return;
        }

        if (IsVisible(_acceptPromptSection))
        {
            ReturnToRequestFlow();
            return;
        }

        ShowWelcome();
    }

    /// <summary>
    /// Scans backwards so the latest-added active section wins. A nested section therefore beats
    /// its active ancestor, and the terms section is never returned. It defaults to welcome.
    /// </summary>
    private GameObject GetCurrentVisibleSection()
    {
        for (int i = _sections.Count - 1; i >= 0; i--)
        {
            GameObject section = _sections[i];
            if (section != null && section != _termsSection && section.activeInHierarchy)
                return section;
        }

        return _welcomeSection;
    }

    /// <summary>
    /// Writes a quote into whichever of the named fields the section contains, then updates the
    /// debt text and the risk visuals. An LTV of int.MaxValue is shown as "--" and drawn as full
    /// risk.
    /// </summary>
    private void RefreshSectionLoanSummary(GameObject section, Level3OrcBankLoanQuote quote)
    {
        if (section == null)
            return;

        SetText(FindText(section, "AssetName_Text", "InvestmentNameText"), GetAssetName(quote.CollateralType, quote.CollateralId));
        SetSectionAssetIcon(section, GetAssetSprite(quote.CollateralType, quote.CollateralId));
        SetText(FindText(section, "CurrentSellValue_Value"), FormatOrc(quote.CollateralValueOrc));
        SetText(FindText(section, "LoanValue_Value"), FormatOrc(quote.Principal));
        SetText(FindText(section, "DailyChargeTitle_Value"), FormatOrc(quote.InstallmentAmountOrc));
        SetText(FindText(section, "LoanTerm_Value"), quote.Installments.ToString());
        SetText(FindText(section, "CurrentInteresRate_Value"), FormatInterestRate());
        SetText(FindText(section, "LTV%_Value"), quote.LoanToValuePercent == int.MaxValue ? "--" : string.Format(percentFormat, quote.LoanToValuePercent));
        RefreshBankDebtText(section);
        SetLoanRiskVisuals(section, quote.LoanToValuePercent);
    }

    /// <summary>
    /// Resets the section's summary fields to zeros or "--", except the interest rate, which still
    /// shows the bank's terms.
    /// </summary>
    private void ClearSectionLoanSummary(GameObject section)
    {
        if (section == null)
            return;

        SetText(FindText(section, "AssetName_Text", "InvestmentNameText"), string.Empty);
        SetSectionAssetIcon(section, null);
        SetText(FindText(section, "CurrentSellValue_Value"), FormatOrc(0));
        SetText(FindText(section, "LoanValue_Value"), FormatOrc(0));
        SetText(FindText(section, "DailyChargeTitle_Value"), FormatOrc(0));
        SetText(FindText(section, "LoanTerm_Value"), "--");
        SetText(FindText(section, "CurrentInteresRate_Value"), FormatInterestRate());
        SetText(FindText(section, "LTV%_Value"), "--");
        ClearLoanRiskVisuals(section);
        RefreshBankDebtText(section);
    }

    /// <summary>
    /// Builds a display quote from a live loan. Collateral value counts as 0 once liquidated,
    /// installments are at least 1, and the instalment is at least 1 but no more than the balance:
    /// 800 with 500 left shows 500. It is valid only while a balance remains.
    /// </summary>
    private Level3OrcBankLoanQuote GetQuoteFromLoan(Level3OrcBankLoan loan)
    {
        Level3OrcBankTerms terms = GetTerms();
        int collateralValue = loanManager != null && !loan.collateralLiquidated
            ? loanManager.GetCollateralValueOrc(loan.CollateralType, loan.collateralId)
            : 0;

        return new Level3OrcBankLoanQuote
        {
            BankId = _bankId,
            CollateralType = loan.CollateralType,
            CollateralId = loan.collateralId,
            CollateralValueOrc = collateralValue,
            MaxLoanAmountOrc = collateralValue,
            Principal = loan.principalOrc,
            InterestPercent = terms != null ? terms.interestPercent : 0,
            Installments = Mathf.Max(1, loan.installmentsRemaining),
            TotalDebtOrc = loan.remainingBalance,
            InstallmentAmountOrc = Mathf.Min(Mathf.Max(1, loan.installmentAmount), loan.remainingBalance),
            LoanToValuePercent = loanManager != null ? loanManager.GetLoanToValuePercent(loan.remainingBalance, collateralValue) : 0,
            IsValid = loan.remainingBalance > 0
        };
    }

    /// <summary>
    /// Maps LTV to 0..1 against the bank's maximum, at least 1, or 600 without terms. Example: LTV
    /// 150 with maximum 200 gives 0.75, which fills three quarters of the bar, colours it fully
    /// high and puts the indicator at +100 on a 400-wide track.
    /// </summary>
    private void SetLoanRiskVisuals(GameObject section, int loanToValuePercent)
    {
        Level3OrcBankTerms terms = GetTerms();
        int max = terms != null ? Mathf.Max(1, terms.maxLoanToValuePercent) : 600;
        float normalized = loanToValuePercent == int.MaxValue
            ? 1f
            : Mathf.Clamp01(Mathf.Max(0, loanToValuePercent) / (float)max);
        Color riskColor = GetRiskColor(normalized);

        Image fill = FindImage(section, "CreditAmountBar_Fill");
        if (fill != null)
        {
            fill.fillAmount = normalized;
            fill.color = riskColor;
        }

        Image level = FindImage(section, "RiskLevel_ColorValue");
        if (level != null)
            level.color = riskColor;

        SetText(FindText(section, "RiskLevel_Text"), GetRiskLevelText(normalized));

        RectTransform indicator = FindRect(section, "CreditEdgeIndiator_Line");
        // The indicator is positioned along the fill's parent when a fill exists, and otherwise
        // along its own parent.
        RectTransform track = fill != null ? fill.rectTransform.parent as RectTransform : indicator != null ? indicator.parent as RectTransform : null;
        if (indicator != null && track != null)
        {
            Vector2 anchored = indicator.anchoredPosition;
            // Maps 0..1 onto -width/2..+width/2, so 0.5 puts the indicator at x = 0 and the other
            // axis is left alone.
            anchored.x = Mathf.Lerp(-track.rect.width * 0.5f, track.rect.width * 0.5f, normalized);
            indicator.anchoredPosition = anchored;
        }
    }

    /// <summary>
    /// Empties the bar and gives it and the level swatch the transparent colour. The indicator line
    /// is not moved.
    /// </summary>
    private void ClearLoanRiskVisuals(GameObject section)
    {
        Image fill = FindImage(section, "CreditAmountBar_Fill");
        if (fill != null)
        {
            fill.fillAmount = 0f;
            fill.color = emptyRiskColor;
        }

        Image level = FindImage(section, "RiskLevel_ColorValue");
        if (level != null)
            level.color = emptyRiskColor;

        SetText(FindText(section, "RiskLevel_Text"), "--");
    }

    /// <summary>
    /// Three gradient bands: 0 to 0.5 runs low to medium, 0.5 to 0.75 medium to high, and 0.75 to 1
    /// high to critical. Example: 0.25 is halfway between low and medium, and 0.875 is halfway
    /// between high and critical.
    /// </summary>
    private Color GetRiskColor(float normalized)
    {
        normalized = Mathf.Clamp01(normalized);
        if (normalized <= 0.50f)
            return Color.Lerp(lowRiskColor, mediumRiskColor, normalized / 0.50f);
        if (normalized <= 0.75f)
            return Color.Lerp(mediumRiskColor, highRiskColor, (normalized - 0.50f) / 0.25f);
        return Color.Lerp(highRiskColor, criticalRiskColor, (normalized - 0.75f) / 0.25f);
    }

    /// <summary>
    /// The label thresholds (0.35, 0.65, 0.85) differ from the colour bands. For example, 0.6 is
    /// coloured past medium toward high but still gets the second label.
    /// </summary>
    private static string GetRiskLevelText(float normalized)
    {
        if (normalized < 0.35f)
            return "bajo";
        if (normalized < 0.65f)
            return "medio";
        if (normalized < 0.85f)
            return "alto";
        return "critico";
    }

    /// <summary>
    /// Returns the property's farm name or the investment's item name, falling back to the raw id
    /// when no name is found. A blank id gives an empty string.
    /// </summary>
    private string GetAssetName(BankCollateralType collateralType, string collateralId)
    {
        if (string.IsNullOrWhiteSpace(collateralId))
            return string.Empty;

        if (collateralType == BankCollateralType.Property)
        {
            FarmSettingsSO property = propertiesStorage != null ? propertiesStorage.GetSettings(collateralId) : null;
            return property != null && !string.IsNullOrWhiteSpace(property.farmName) ? property.farmName : collateralId;
        }

        if (investmentsStorage != null && investmentsStorage.InvestDataMap.TryGetValue(collateralId, out InvestData invest) && invest != null && !string.IsNullOrWhiteSpace(invest.ItemName))
            return invest.ItemName;

        return collateralId;
    }

    /// <summary>
    /// For properties, the dedicated icon wins, then the last farm-level sprite. Investments use
    /// their item sprite, and anything unresolved gives null.
    /// </summary>
    private Sprite GetAssetSprite(BankCollateralType collateralType, string collateralId)
    {
        if (string.IsNullOrWhiteSpace(collateralId))
            return null;

        if (collateralType == BankCollateralType.Property)
        {
            FarmSettingsSO property = propertiesStorage != null ? propertiesStorage.GetSettings(collateralId) : null;
            if (property == null)
                return null;
            if (property.propertyIcon != null)
                return property.propertyIcon;
            if (property.farmLevelSprites != null && property.farmLevelSprites.Length > 0)
                return property.farmLevelSprites[property.farmLevelSprites.Length - 1];
            return null;
        }

        return investmentsStorage != null &&
               investmentsStorage.InvestDataMap.TryGetValue(collateralId, out InvestData invest) &&
               invest != null
            ? invest.ItemSprite
            : null;
    }

    /// <summary>
    /// Looks for the icon inside the info container when one exists, otherwise anywhere in the
    /// section, trying the names in order. A null sprite hides the image.
    /// </summary>
    private void SetSectionAssetIcon(GameObject section, Sprite sprite)
    {
        if (section == null)
            return;

        GameObject assetInfo = FindChild(section, "InvestmentInfoContainer");
        GameObject iconParent = assetInfo != null ? assetInfo : section;
        Image icon = FindImage(iconParent, "InvestmentIcon_Icon", "InvestmentIcon", "PropertyIcon", "Icon");
        if (icon != null)
        {
            icon.sprite = sprite;
            icon.enabled = sprite != null;
            icon.preserveAspect = true;
        }
    }

    private void SetCardImage(GameObject card, Sprite sprite)
    {
        Image icon = FindImage(card, "InvestmentIcon_Icon", "InvestmentIcon", "PropertyIcon", "Icon", "Image");
        if (icon != null)
        {
            icon.sprite = sprite;
            icon.enabled = sprite != null;
            icon.preserveAspect = true;
        }
    }

    private Level3OrcBankTerms GetTerms()
    {
        return loanManager != null ? loanManager.GetTerms(_bankId) : null;
    }

    private Level3OrcBankLoan GetActiveLoan()
    {
        return loanManager != null ? loanManager.GetActiveLoan(_bankId) : null;
    }

    /// <summary>
    /// Formats a count as whole thousands-grouped digits. Example: 1234567 becomes "1,234,567"
    /// under the invariant culture, and negative values show as 0.
    /// </summary>
    private string FormatOrc(int value)
    {
        return string.Format(orcMoneyFormat, FormatNumber(value));
    }

    /// <summary>
    /// A loan flagged with a common balance gets the common format, for example "$ 1,234,567" with
    /// the default, and all other cases get the default money format.
    /// </summary>
    private string FormatLoanMoney(Level3OrcBankLoan loan, int value)
    {
        return string.Format(loan != null && loan.balanceIsCommon ? commonMoneyFormat : orcMoneyFormat, FormatNumber(value));
    }

    private static string FormatNumber(int value)
    {
        return Mathf.Max(0, value).ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns on the target section and any managed section that contains it, and turns off the
    /// rest. The welcome background shows only with welcome. Passing null hides every section.
    /// </summary>
    private void ShowOnly(GameObject section)
    {
        for (int i = 0; i < _sections.Count; i++)
        {
            GameObject current = _sections[i];
            SetActive(current, current == section || IsAncestorOf(current, section));
        }

        SetActive(_welcomeBackgroundPanel, section == _welcomeSection);
    }

    /// <summary>
    /// Walks up from the child's parent, so an object is never its own ancestor.
    /// </summary>
    private static bool IsAncestorOf(GameObject possibleAncestor, GameObject child)
    {
        if (possibleAncestor == null || child == null)
            return false;

        Transform current = child.transform.parent;
        while (current != null)
        {
            if (current.gameObject == possibleAncestor)
                return true;
            current = current.parent;
        }

        return false;
    }

    private void AddSection(GameObject section)
    {
        if (section != null && !_sections.Contains(section))
            _sections.Add(section);
    }

    /// <summary>
    /// Visibility means active in the hierarchy, so a section under an inactive parent counts as
    /// hidden.
    /// </summary>
    private bool IsVisible(GameObject section)
    {
        return section != null && section.activeInHierarchy;
    }

    private void ClearCards()
    {
        for (int i = 0; i < _spawnedCards.Count; i++)
        {
            if (_spawnedCards[i] != null)
                Destroy(_spawnedCards[i]);
        }

        _spawnedCards.Clear();
    }

    /// <summary>
    /// _isOpen follows the requested visibility even when no canvas group exists. Hidden also means
    /// not interactable and not blocking raycasts.
    /// </summary>
    private void SetCanvasGroupVisible(bool visible)
    {
        _isOpen = visible;
        if (canvasGroup == null)
            return;

        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }

    /// <summary>
    /// Acquire and Release are paired with this controller as the argument; the serialized flag
    /// decides whether gameplay input is disabled.
    /// </summary>
    private void DisablePlayerInput()
    {
        ModalGameplayUI.Acquire(this, disablePlayerInputWhileOpen);
    }

    private void RestorePlayerInput()
    {
        ModalGameplayUI.Release(this);
    }

    /// <summary>
    /// Every object named exactly "BlackOverlay", along with its descendants, stops catching
    /// raycasts, so dimming layers never swallow clicks meant for the buttons above them.
    /// </summary>
    private void DisableDecorativeOverlayRaycasts()
    {
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform t = transforms[i];
            if (t == null || t.name != "BlackOverlay")
                continue;

            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null)
            {
                group.interactable = false;
                group.blocksRaycasts = false;
            }

            Graphic[] graphics = t.GetComponentsInChildren<Graphic>(true);
            for (int j = 0; j < graphics.Length; j++)
            {
                if (graphics[j] != null)
                    graphics[j].raycastTarget = false;
            }
        }
    }

    /// <summary>
    /// Attaches the action to every descendant with this exact name, including inactive ones. An
    /// object with a Graphic but no Button gets a Button that uses that graphic, and objects with
    /// neither are skipped.
    /// </summary>
    private void RegisterClick(string objectName, UnityAction action)
    {
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i].name != objectName)
                continue;

            Button button = transforms[i].GetComponent<Button>();
            if (button == null)
            {
                Graphic graphic = transforms[i].GetComponent<Graphic>();
                if (graphic == null)
                    continue;

                graphic.raycastTarget = true;
                button = transforms[i].gameObject.AddComponent<Button>();
                button.targetGraphic = graphic;
            }

            // A button that was already registered loses its earlier wrapper first, so each button
            // holds at most one listener from this controller.
            if (_buttonActions.TryGetValue(button, out UnityAction previous))
                button.onClick.RemoveListener(previous);

            // Each click plays the click sound before the action runs, so card selection and error
            // paths layer their own sound on top.
            UnityAction wrappedAction = () =>
            {
                PlaySound(buttonClickSfx);
                action?.Invoke();
            };
            _buttonActions[button] = wrappedAction;
            button.onClick.AddListener(wrappedAction);
        }
    }

    private void PlaySound(AudioClip clip)
    {
        if (clip == null || soundEffectsAudioSource == null)
            return;
        soundEffectsAudioSource.PlayOneShot(clip);
    }

    /// <summary>
    /// Keeps only digit characters and parses them: "1.5k" becomes 15 and "-300" becomes 300. Blank
    /// input, no digits, or a value too large for int returns 0.
    /// </summary>
    private static int ParseInt(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        string digits = string.Empty;
        for (int i = 0; i < value.Length; i++)
        {
            if (char.IsDigit(value[i]))
                digits += value[i];
        }

        return int.TryParse(digits, out int parsed) ? parsed : 0;
    }

    /// <summary>
    /// Negative values are shown as 0. Writing without notification keeps the input's change
    /// handler from firing again and re-entering the setter.
    /// </summary>
    private void SetInputValue(TMP_InputField input, int value)
    {
        if (input == null)
            return;

        string text = Mathf.Max(0, value).ToString();
        if (input.text != text)
            input.SetTextWithoutNotify(text);
    }

    private static void SetText(TextMeshProUGUI text, string value)
    {
        if (text != null)
            text.text = value;
    }

    /// <summary>
    /// Accepts a GameObject or any component, such as a text, and toggles the object that owns it.
    /// Null does nothing.
    /// </summary>
    private static void SetActive(UnityEngine.Object target, bool active)
    {
        if (target == null)
            return;

        if (target is GameObject go)
            go.SetActive(active);
        else if (target is Component component)
            component.gameObject.SetActive(active);
    }

    private GameObject FindChild(string childName)
    {
        return FindChild(gameObject, childName);
    }

    private GameObject FindChild(GameObject root, string childName)
    {
        Transform t = FindChildTransform(root != null ? root.transform : null, childName);
        return t != null ? t.gameObject : null;
    }

    private GameObject FindTemplate(Transform grid, string templateName)
    {
        Transform t = FindChildTransform(grid, templateName);
        return t != null ? t.gameObject : null;
    }

    private TextMeshProUGUI FindText(GameObject root, params string[] names)
    {
        Transform t = FindChildTransform(root != null ? root.transform : null, names);
        return t != null ? t.GetComponent<TextMeshProUGUI>() : null;
    }

    private TMP_InputField FindInput(GameObject root, params string[] names)
    {
        Transform t = FindChildTransform(root != null ? root.transform : null, names);
        return t != null ? t.GetComponent<TMP_InputField>() : null;
    }

    private Image FindImage(GameObject root, params string[] names)
    {
        Transform t = FindChildTransform(root != null ? root.transform : null, names);
        return t != null ? t.GetComponent<Image>() : null;
    }

    private RectTransform FindRect(GameObject root, params string[] names)
    {
        Transform t = FindChildTransform(root != null ? root.transform : null, names);
        return t as RectTransform;
    }

    /// <summary>
    /// Tries the names in order, and the first name found anywhere under the root wins over later
    /// names.
    /// </summary>
    private Transform FindChildTransform(Transform root, params string[] names)
    {
        if (root == null || names == null)
            return null;

        for (int i = 0; i < names.Length; i++)
        {
            Transform found = FindChildRecursive(root, names[i]);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Depth-first pre-order search that includes the root itself and inactive children. The first
    /// match in child order is returned.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
            return null;
        if (root.name == childName)
            return root;

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildRecursive(root.GetChild(i), childName);
            if (found != null)
                return found;
        }

        return null;
    }
}
