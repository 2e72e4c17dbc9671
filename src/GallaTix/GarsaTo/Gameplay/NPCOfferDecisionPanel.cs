/*
 * Runs a single NPC offer decision panel that can show a default, simple, investment, binary,
 * chess, orc money conversion or Buen Ojo layout, each with its own serialized widgets. Every
 * layout's confirm button feeds HandleConfirm, and its cancel and close buttons feed
 * HandleDecline, so one pair of handlers serves all layouts while per-offer callbacks, texts and
 * mode flags are kept in private fields. Awake resolves and caches references, subscribes the
 * handlers, then starts with every sub-panel and the panel itself hidden. While the panel is open,
 * Update holds back navigation until a held submit is released, and LateUpdate refreshes the
 * viewports once the frame's Update calls have run.
 */
using System;
using MoreMountains.InventoryEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
public partial class NPCOfferDecisionPanel : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance in Awake; any later instance destroys its own GameObject, so this
    /// keeps pointing at the one that registered first.
    /// </summary>
    public static NPCOfferDecisionPanel Instance { get; private set; }

    /// <summary>
    /// Read-only view of _isOpen; while it is false, Update handles no input and LateUpdate
    /// refreshes no viewport.
    /// </summary>
    public bool IsOpen { get { return _isOpen; } }

    /// <summary>
    /// Callbacks for the current offer: the Func&lt;bool&gt; ones report a bool back to their
    /// caller, _onQuantityConfirm also receives an int, and the Action ones return nothing.
    /// </summary>
    private Func<bool> _onConfirm;
    private Func<bool> _onBinaryOptionB;
    private BinaryOptionViewData[] _binaryOptions;
    private Func<int, bool> _onQuantityConfirm;
    private Action _onDecline;
    private Action _onFailureComplete;
    private Action _onSuccessComplete;
    private Func<string> _failureMessageProvider;
    /// <summary>
    /// Success texts for the main option; the _binaryOptionB pair keeps separate texts for the
    /// second binary choice.
    /// </summary>
    private string _successMessage;
    private string _successItemName;
    private string _binaryOptionBSuccessMessage;
    private string _binaryOptionBSuccessItemName;
    /// <summary>
    /// Button labels captured by CacheDefaultButtonText during Awake.
    /// </summary>
    private string _defaultConfirmButtonText;
    private string _defaultCancelButtonText;
    private LoanSharkAlertData _successLoanSharkAlertData;
    private float _successCompleteDelay;
    /// <summary>
    /// Quantity state for the current offer: the current value plus its minimum, maximum and step.
    /// </summary>
    private int _quantityValue;
    private int _quantityMin;
    private int _quantityMax;
    private int _quantityStep;
    private string _quantityCostFormat;
    private Func<int, string> _quantityCostTextProvider;
    private Func<int, string> _quantityItemNameTextProvider;
    /// <summary>
    /// Sprites captured in Awake from costIcon and binaryCostIcon before any offer can replace
    /// them.
    /// </summary>
    private Sprite _defaultCostIcon;
    private Sprite _defaultBinaryCostIcon;
    /// <summary>
    /// One flag per layout, read while an offer is open to tell which layout's content is in use.
    /// </summary>
    private bool _quantityMode;
    private bool _binaryMode;
    private bool _chessMode;
    private bool _simpleMode;
    private bool _investmentMode;
    private bool _orcMoneyConversionMode;
    private bool _buenOjoMode;
    private BuenOjoAnswerLayout _buenOjoAnswerLayout;
    private Action _restoreExpandedItemLayout;
    private Action _restoreExpandedChoiceLayout;
    private bool _expandedChoicePresentation;
    private Action _restoreQuestInvitation;
    private Func<int, bool> _onBuenOjoChoice;
    private int _buenOjoFocusedAnswerIndex;
    private CurrencyConversionDirection _currencyConversionDirection;
    private RectTransform _investmentGloveRect;
    private ButtonVisualState _investmentConfirmButtonVisuals;
    private ButtonVisualState _investmentCancelButtonVisuals;
    private ButtonVisualState _investmentCloseButtonVisuals;
    private bool _completeImmediatelyOnSuccess;
    private int _binarySelectedOptionIndex;
    private bool _showElFixerDecisionPortrait;

    /// <summary>
    /// Serialized references, grouped by the layout they belong to. Awake checks each button for
    /// null before subscribing, so a layout whose widgets are left unassigned gets no handlers
    /// instead of throwing.
    /// </summary>
    [Header("Panel Root")]
    [SerializeField] private GameObject panelRoot;
    [SerializeField] private CanvasGroup panelCanvasGroup;
    [SerializeField] private GameObject decisionContentRoot;

    [Header("Title")]
    [SerializeField] private TextMeshProUGUI titleText;

    [Header("Cost / Item Display")]
    [SerializeField] private GameObject costContainer;
    [SerializeField] private Image costIcon;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private GameObject itemContainer;
    [SerializeField] private Image itemIcon;
    [SerializeField] private TextMeshProUGUI itemNameText;

    [Header("Buttons")]
    [SerializeField] private BaseElementInteractable confirmButton;
    [SerializeField] private BaseElementInteractable cancelButton;
    [SerializeField] private BaseElementInteractable closeButton;
    [SerializeField] private TextMeshProUGUI confirmButtonText;
    [SerializeField] private TextMeshProUGUI cancelButtonText;

    [Header("Simple Decision Panel")]
    [SerializeField] private GameObject simpleContentRoot;
    [SerializeField] private TextMeshProUGUI simpleTitleText;
    [SerializeField] private GameObject simpleCostContainer;
    [SerializeField] private TextMeshProUGUI simpleCostText;
    [SerializeField] private Image simpleCostIcon;
    [SerializeField] private BaseElementInteractable simpleConfirmButton;
    [SerializeField] private BaseElementInteractable simpleCancelButton;
    [SerializeField] private BaseElementInteractable simpleCloseButton;

    [Header("Investment Decision Panel")]
    [SerializeField] private GameObject investmentContentRoot;
    [SerializeField] private TextMeshProUGUI investmentOfferText;
    [SerializeField] private TextMeshProUGUI investmentNameText;
    [SerializeField] private Image investmentItemIcon;
    [SerializeField] private GameObject investmentPriceContainer;
    [SerializeField] private TextMeshProUGUI investmentPriceText;
    [SerializeField] private GameObject investmentYieldContainer;
    [SerializeField] private TextMeshProUGUI investmentYieldText;
    [SerializeField] private BaseElementInteractable investmentConfirmButton;
    [SerializeField] private BaseElementInteractable investmentCancelButton;
    [SerializeField] private BaseElementInteractable investmentCloseButton;

    [Header("Binary Option Panel")]
    [SerializeField] private GameObject binaryContentRoot;
    [SerializeField] private TextMeshProUGUI binaryTitleText;
    [SerializeField] private GameObject binaryOption1NameContainer;
    [SerializeField] private GameObject binaryOption2NameContainer;
    [SerializeField] private TextMeshProUGUI binaryOptionNameText;
    [SerializeField] private TextMeshProUGUI binaryOptionSecondaryNameText;
    [SerializeField] private TextMeshProUGUI binaryOptionDescriptionText;
    [SerializeField] private Image binaryOptionIcon;
    [SerializeField] private GameObject binaryCostContainer;
    [SerializeField] private TextMeshProUGUI binaryCostText;
    [SerializeField] private Image binaryCostIcon;
    [SerializeField] private BaseElementInteractable binaryConfirmButton;
    [SerializeField] private BaseElementInteractable binaryCancelButton;
    [SerializeField] private BaseElementInteractable binaryCloseButton;
    /// <summary>
    /// The next control exists in two forms, a plain UI Button and a BaseElementInteractable. Awake
    /// subscribes both to HandleBinaryNextClicked, so either one may be assigned.
    /// </summary>
    [SerializeField] private Button binaryNextButton;
    [SerializeField] private BaseElementInteractable binaryNextInteractable;
    [SerializeField] private RectTransform binaryCycleArrowTransform;

    [Header("Chess Decision Panel")]
    [SerializeField] private GameObject chessContentRoot;
    [SerializeField] private TextMeshProUGUI chessPromptText;
    [SerializeField] private Image chessOpponentPortraitImage;
    [SerializeField] private TextMeshProUGUI chessOpponentNameText;
    [SerializeField] private GameObject chessCostContainer;
    [SerializeField] private TextMeshProUGUI chessCostText;
    [SerializeField] private GameObject chessWinRewardContainer;
    [SerializeField] private TextMeshProUGUI chessWinRewardText;
    [SerializeField] private BaseElementInteractable chessConfirmButton;
    [SerializeField] private BaseElementInteractable chessCancelButton;
    [SerializeField] private BaseElementInteractable chessCloseButton;

    [Header("Success Alert")]
    [SerializeField] private GameObject successAlertPanel;
    [SerializeField] private TextMeshProUGUI successAlertMessageText;
    [SerializeField] private TextMeshProUGUI successAlertItemNameText;
    [SerializeField] private BaseElementInteractable successAlertCloseButton;

    [Header("Loan Shark Alert")]
    [SerializeField] private GameObject elFixerAlert;
    [SerializeField] private Image elFixerPortraitImage;
    [SerializeField] private TextMeshProUGUI elFixerMessageText;
    [SerializeField] private GameObject debtContainer;
    [SerializeField] private TextMeshProUGUI debtValueText;
    [SerializeField] private GameObject defaultAlertMessageObject;
    [SerializeField] private GameObject alertDescriptionContainer;
    [SerializeField] private GameObject elFixerDecisionPortrait;

    [Header("Quantity")]
    [SerializeField] private GameObject quantityButtonsRoot;
    [SerializeField] private GameObject quantityBackground;
    [SerializeField] private TextMeshProUGUI quantityValueText;
    /// <summary>
    /// Plus and minus also come in both Button and BaseElementInteractable form, and each form is
    /// wired to the same quantity handlers.
    /// </summary>
    [SerializeField] private Button quantityPlusButton;
    [SerializeField] private Button quantityMinusButton;
    [SerializeField] private BaseElementInteractable quantityPlusInteractable;
    [SerializeField] private BaseElementInteractable quantityMinusInteractable;

    [Header("Orc Money Conversion Panel")]
    [SerializeField] private GameObject orcMoneyConversionContentRoot;
    [SerializeField] private TextMeshProUGUI currencyConversionOfferText;
    [SerializeField] private TextMeshProUGUI commonMoneyQuantityText;
    [SerializeField] private TextMeshProUGUI orcMoneyQuantityText;
    [SerializeField] private Button orcMoneyConversionPlusButton;
    [SerializeField] private Button orcMoneyConversionMinusButton;
    [SerializeField] private Button orcMoneyConversionConvertAllButton;
    [SerializeField] private TextMeshProUGUI currencyConversionConvertAllText;
    [SerializeField] private BaseElementInteractable orcMoneyConversionConfirmButton;
    [SerializeField] private BaseElementInteractable orcMoneyConversionCancelButton;
    [SerializeField] private BaseElementInteractable orcMoneyConversionCloseButton;

    [Header("Buen Ojo Challenge Panel")]
    [SerializeField] private GameObject buenOjoContentRoot;
    [SerializeField] private TextMeshProUGUI buenOjoChallengeNameText;
    [SerializeField] private TextMeshProUGUI buenOjoChallengeText;
    [SerializeField] private Image buenOjoCharacterPortrait;
    [SerializeField] private RectTransform buenOjoAnswerContainer;
    [SerializeField] private GameObject buenOjoAnswerTemplate;
    /// <summary>
    /// This is a plain Button wired to HandleBuenOjoConfirmClicked rather than HandleConfirm,
    /// unlike the confirm buttons of the other layouts.
    /// </summary>
    [SerializeField] private Button buenOjoConfirmButton;
    [SerializeField] private BaseElementInteractable buenOjoCloseButton;

    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip sfxOpen;
    [SerializeField] private AudioClip sfxClose;
    [SerializeField] private AudioClip sfxSelect;
    [SerializeField] private AudioClip sfxConfirm;
    [SerializeField] private AudioClip sfxCancel;

    /// <summary>
    /// Runtime-only state, not serialized: cached rects, button visuals and per-open flags that the
    /// shared handlers read.
    /// </summary>
    private RectTransform _panelRect;
    private RectTransform _gloveRect;
    private RectTransform _defaultGloveRect;
    private RectTransform _binaryGloveRect;
    private RectTransform _chessGloveRect;
    private ButtonVisualState _confirmButtonVisuals;
    private ButtonVisualState _cancelButtonVisuals;
    private ButtonVisualState _closeButtonVisuals;
    private ButtonVisualState _binaryConfirmButtonVisuals;
    private ButtonVisualState _binaryCancelButtonVisuals;
    private ButtonVisualState _binaryCloseButtonVisuals;
    private ButtonVisualState _chessConfirmButtonVisuals;
    private ButtonVisualState _chessCancelButtonVisuals;
    private ButtonVisualState _chessCloseButtonVisuals;
    private RectTransform _simpleGloveRect;
    private ButtonVisualState _simpleConfirmButtonVisuals;
    private ButtonVisualState _simpleCancelButtonVisuals;
    private ButtonVisualState _simpleCloseButtonVisuals;
    private RectTransform _orcMoneyConversionGloveRect;
    private ButtonVisualState _orcMoneyConversionConfirmButtonVisuals;
    private ButtonVisualState _orcMoneyConversionCancelButtonVisuals;
    private ButtonVisualState _orcMoneyConversionCloseButtonVisuals;
    /// <summary>
    /// Captured from simpleCostIcon in Awake, in the same way as the other default cost sprites.
    /// </summary>
    private Sprite _defaultSimpleCostIcon;
    private Quaternion _defaultBinaryCycleArrowRotation;
    /// <summary>
    /// Keyboard and gamepad navigation state used by HandleNavigationInput.
    /// </summary>
    private Vector2Int _lastNavigationDirection;
    private int _focusedButtonIndex;
    /// <summary>
    /// Backs IsOpen and gates all of the per-frame work below.
    /// </summary>
    private bool _isOpen;
    private bool _isShowingSuccessAlert;
    private bool _failureAlertLayoutApplied;
    private Vector2 _alertDescriptionPosition;
    private Vector2 _alertDescriptionSize;
    private Vector2 _alertTextPosition;
    private Vector2 _alertTextSize;
    private Vector3 _alertTextScale;
    /// <summary>
    /// While this is true, Update skips navigation and clears the flag on the first frame submit is
    /// no longer held. A press that is still down therefore cannot also act on the newly focused
    /// button.
    /// </summary>
    private bool _waitingForSubmitRelease;
    private bool _enemiesPaused;
    private Action _restorePointOfNoReturn;
    private RectTransform _pointOfNoReturnCard;
    /// <summary>
    /// Handle of the running success coroutine, if any.
    /// </summary>
    private Coroutine _successCoroutine;

    private void Awake()
    {
        // A second panel removes itself and returns before subscribing anything, so only the
        // registered instance holds button handlers.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // References are resolved before caching, so the cache and the default button labels see
        // any auto-found components.
        AutoResolveReferences();
        CachePanelReferences();
        CacheDefaultButtonText();

        // Each cost icon's scene sprite is kept as its default, and preserveAspect is applied to
        // all three icons from the same setting.
        if (costIcon != null)
        {
            _defaultCostIcon = costIcon.sprite;
            costIcon.preserveAspect = preserveCostIconAspect;
        }

        if (binaryCostIcon != null)
        {
            _defaultBinaryCostIcon = binaryCostIcon.sprite;
            binaryCostIcon.preserveAspect = preserveCostIconAspect;
        }

        if (simpleCostIcon != null)
        {
            _defaultSimpleCostIcon = simpleCostIcon.sprite;
            simpleCostIcon.preserveAspect = preserveCostIconAspect;
        }

        // Subscriptions are made once here. For every layout, confirm goes to HandleConfirm, while
        // cancel and close both go to HandleDecline, so closing and cancelling behave the same.
        if (confirmButton != null)
        {
            confirmButton.OnButtonClicked += HandleConfirm;
        }

        if (cancelButton != null)
        {
            cancelButton.OnButtonClicked += HandleDecline;
        }

        if (closeButton != null)
        {
            closeButton.OnButtonClicked += HandleDecline;
        }

        if (binaryConfirmButton != null)
        {
            binaryConfirmButton.OnButtonClicked += HandleConfirm;
        }

        if (binaryCancelButton != null)
        {
            binaryCancelButton.OnButtonClicked += HandleDecline;
        }

        if (binaryCloseButton != null)
        {
            binaryCloseButton.OnButtonClicked += HandleDecline;
        }

        if (chessConfirmButton != null)
        {
            chessConfirmButton.OnButtonClicked += HandleConfirm;
        }

        if (chessCancelButton != null)
        {
            chessCancelButton.OnButtonClicked += HandleDecline;
        }

        if (chessCloseButton != null)
        {
            chessCloseButton.OnButtonClicked += HandleDecline;
        }

        if (simpleConfirmButton != null)
        {
            simpleConfirmButton.OnButtonClicked += HandleConfirm;
        }

        if (simpleCancelButton != null)
        {
            simpleCancelButton.OnButtonClicked += HandleDecline;
        }

        if (simpleCloseButton != null)
        {
            simpleCloseButton.OnButtonClicked += HandleDecline;
        }

        if (investmentConfirmButton != null)
        {
            investmentConfirmButton.OnButtonClicked += HandleConfirm;
        }

        if (investmentCancelButton != null)
        {
            investmentCancelButton.OnButtonClicked += HandleDecline;
        }

        if (investmentCloseButton != null)
        {
            investmentCloseButton.OnButtonClicked += HandleDecline;
        }

        // The success alert's close button has its own handler rather than HandleDecline.
        if (successAlertCloseButton != null)
        {
            successAlertCloseButton.OnButtonClicked += HandleSuccessAlertCloseClicked;
        }

        // Quantity and binary next controls subscribe through onClick for Button and through
        // OnButtonClicked for BaseElementInteractable.
        if (quantityPlusButton != null)
        {
            quantityPlusButton.onClick.AddListener(HandleQuantityPlusClicked);
        }

        if (quantityMinusButton != null)
        {
            quantityMinusButton.onClick.AddListener(HandleQuantityMinusClicked);
        }

        if (quantityPlusInteractable != null)
        {
            quantityPlusInteractable.OnButtonClicked += HandleQuantityPlusClicked;
        }

        if (quantityMinusInteractable != null)
        {
            quantityMinusInteractable.OnButtonClicked += HandleQuantityMinusClicked;
        }

        if (binaryNextButton != null)
        {
            binaryNextButton.onClick.AddListener(HandleBinaryNextClicked);
        }

        if (binaryNextInteractable != null)
        {
            binaryNextInteractable.OnButtonClicked += HandleBinaryNextClicked;
        }

        // The conversion plus, minus and convert-all controls have their own handlers, while its
        // confirm, cancel and close reuse the shared ones.
        if (orcMoneyConversionPlusButton != null)
        {
            orcMoneyConversionPlusButton.onClick.AddListener(HandleOrcMoneyConversionPlusClicked);
        }

        if (orcMoneyConversionMinusButton != null)
        {
            orcMoneyConversionMinusButton.onClick.AddListener(HandleOrcMoneyConversionMinusClicked);
        }

        if (orcMoneyConversionConvertAllButton != null)
        {
            orcMoneyConversionConvertAllButton.onClick.AddListener(HandleOrcMoneyConversionConvertAllClicked);
        }

        if (orcMoneyConversionConfirmButton != null)
        {
            orcMoneyConversionConfirmButton.OnButtonClicked += HandleConfirm;
        }

        if (orcMoneyConversionCancelButton != null)
        {
            orcMoneyConversionCancelButton.OnButtonClicked += HandleDecline;
        }

        if (orcMoneyConversionCloseButton != null)
        {
            orcMoneyConversionCloseButton.OnButtonClicked += HandleDecline;
        }

        if (buenOjoConfirmButton != null)
        {
            buenOjoConfirmButton.onClick.AddListener(HandleBuenOjoConfirmClicked);
        }

        if (buenOjoCloseButton != null)
        {
            buenOjoCloseButton.OnButtonClicked += HandleDecline;
        }

        // The initial state is set after all wiring is done: hover callbacks, the canvas, then
        // every sub-panel hidden and the whole panel closed through SetVisible.
        RegisterHoverCallbacks();
        EnsureCanvas();
        SetSuccessAlertVisible(false);
        SetBinaryContentVisible(false);
        SetChessContentVisible(false);
        SetSimpleContentVisible(false);
        SetInvestmentContentVisible(false);
        SetOrcMoneyConversionContentVisible(false);
        SetBuenOjoContentVisible(false);
        SetVisible(false, true);
    }

    /// <summary>
    /// Per-frame input runs only while the panel is open.
    /// </summary>
    private void Update()
    {
        if (!_isOpen)
        {
            return;
        }

        // Each frame this branch returns early, whether or not submit was just released, so
        // navigation resumes one frame after the release.
        if (_waitingForSubmitRelease)
        {
            if (!IsSubmitHeld())
            {
                _waitingForSubmitRelease = false;
            }

            return;
        }

        HandleNavigationInput();
    }

    /// <summary>
    /// LateUpdate runs after every Update, so the viewport refreshes see this frame's layout
    /// changes.
    /// </summary>
    private void LateUpdate()
    {
        // The expanded choice viewport is refreshed only while the panel is open with an expanded
        // choice presentation.
        if (_isOpen && _expandedChoicePresentation)
        {
            RefreshExpandedChoiceViewport();
        }

        // The point-of-no-return viewport is refreshed only while the panel is open and the
        // success alert is not showing.
        if (_isOpen && !_isShowingSuccessAlert)
        {
            RefreshPointOfNoReturnViewport();
        }
    }
}
}
