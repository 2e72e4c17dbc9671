/*
 * Runs the lottery ticket UI: the player picks numbers, confirms the purchase, and then sees draw
 * results one at a time. Initialize runs once and finds every panel, text and button by object
 * name anywhere under this object. It also wires the click listeners and hides everything.
 * OpenPicker stores the pick context and the caller's confirm and cancel callbacks. Number clicks
 * fill a selection set, Buy opens the confirm step, and Confirm hands the sorted numbers to the
 * callback before showing a thanks or not-enough-money message that closes itself. Draw results
 * arrive over the event bus into a queue and are shown one at a time, first a draw screen and then
 * a tier step. Closing a result claims the prize and moves on to the next one. The picker and the
 * notification share one ModalGameplayUI hold, acquired when either opens and released only when
 * neither is showing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using GallaTix.GarsaTo.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runtime driver of the Lottery Ticket prefab.
///
/// Hierarchy contract:
/// [LotteryTicket]
/// ├── MainLotteryTicket            (picker: jackpot, odds, number buttons, Buy button)
/// ├── ConfirmPurchase              (Step0 confirm / Step1 thanks / Step1b overdraft)
/// ├── LotteryDrawNotification      (win/lose result flow)
/// ├── AudioSources                 (Fanfare / SoundEffects / UI)
/// └── !!---DEBUGBUTTONS--!!        (dev harness, synced to LotteryManager.ShowDebugButtons)
///
/// Everything is resolved by name on Initialize, and all toggling is done through SetActive so the
/// authored layout of the 4 result steps can't fight the panel. The result-breakdown panels and the
/// number buttons are cloned assets, so the controller looks them up generically
/// (PrizeBreakDown_DetailPanel / NumberButton*) rather than by suffixed name.
/// </summary>
public class LotteryPanelController : MonoBehaviour, ILotteryTicketPicker, MMEventListener<LotteryDrawCompletedEvent>,
    MMEventListener<LotteryStateChangedEvent>
{
    /// <summary>
    /// PlayerPrefs key holding the index of the next lesson to show; NextLesson reads it and writes
    /// back index + 1.
    /// </summary>
    private const string LessonIndexPrefsKey = "Lottery_LessonIndex";

    // --------------------------------------------------------- Inspector settings

    [Header("Lessons")]
    [Tooltip("Optional text file with one lesson per paragraph (blank-line separated). Falls back to the built-in list.")]
    [SerializeField] private TextAsset lessonsFile;

    [Header("Purchase Flow")]
    [Tooltip("Seconds the 'Billete comprado' message stays on screen before the panel closes itself.")]
    [SerializeField] private float purchaseMessageDuration = 5f;

    [Header("Number Selection")]
    [SerializeField] private Color numberNormalColor = Color.white;
    /// <summary>
    /// Applied to picker buttons whose number is in the current selection.
    /// </summary>
    [SerializeField] private Color numberSelectedColor = new Color(0.45f, 0.9f, 0.45f);
    /// <summary>
    /// Applied in result rows to winning numbers that also appear on the player's ticket.
    /// </summary>
    [SerializeField] private Color numberMatchedColor = new Color(0.45f, 0.9f, 0.45f);

    [Header("Audio - UI")]
    [SerializeField] private AudioClip panelShowClip;
    [SerializeField] private AudioClip buttonClickClip;
    [SerializeField] private AudioClip closeClip;

    [Header("Audio - Draw")]
    [SerializeField] private AudioClip drumrollClip;
    [SerializeField] private AudioClip fanfareJackpotClip;
    [SerializeField] private AudioClip fanfareMidClip;
    [SerializeField] private AudioClip fanfareLowClip;
    [SerializeField] private AudioClip fanfareLoseClip;
    [SerializeField] private AudioClip cheeringClip;
    [SerializeField] private AudioClip fireworksJackpotClip;
    [SerializeField] private AudioClip fireworksMidClip;

    [Header("Juice")]
    [Tooltip("Scale pop applied to every panel when it appears (Alert Panel v2 style).")]
    [SerializeField] private float panelPopDuration = 0.25f;
    /// <summary>
    /// Shared by PopIn and by the Buy label pop in UpdateBuyLabelState.
    /// </summary>
    [SerializeField] private float panelPopStartScale = 0.6f;
    [Tooltip("Total time of the number-button domino wave, first button to last.")]
    [SerializeField] private float numbersWaveDuration = 1f;
    [Tooltip("How long each individual number button takes to scale in during the wave.")]
    [SerializeField] private float numbersWaveButtonDuration = 0.25f;
    [Tooltip("Buy-ticket label color while the button is disabled (hue shift paused).")]
    [SerializeField] private Color buyLabelDisabledColor = new Color(0.5f, 0.5f, 0.5f);

    // --------------------------------------------------------- Runtime view refs

    private GameObject _mainRoot;
    private GameObject _confirmRoot;
    private GameObject _confirmStep0;
    private GameObject _confirmStep1;
    private GameObject _confirmNotEnough;
    private GameObject _notifRoot;
    private GameObject _notifStep0;
    private GameObject _stepJackpot;
    private GameObject _stepMid;
    private GameObject _stepLow;
    private GameObject _stepLose;

    /// <summary>
    /// Shown or hidden every frame by SyncDebugButtonsVisibility.
    /// </summary>
    private GameObject _debugButtonsRoot;

    /// <summary>
    /// Only the jackpot and mid result steps get a breakdown; the low and lose steps have none.
    /// </summary>
    private PrizeBreakdown _jackpotBreakdown;
    private PrizeBreakdown _midBreakdown;

    // picker
    private TMP_Text _mainJackpotValue;
    private TMP_Text _mainOddsText;
    private TMP_Text _mainInstructionsText;

    // confirm
    private TMP_Text _confirmJackpotValue;
    private TMP_Text _confirmOddsText;
    private TMP_Text _confirmTicketCostValue;
    private TMP_Text _confirmLessonText;
    private TMP_Text _notEnoughLessonText;

    // result steps
    private TMP_Text _jackpotNetValue;
    private TMP_Text _midValue;
    private TMP_Text _lowValue;
    private TMP_Text _loseLessonText;

    /// <summary>
    /// Each of these rows holds NumberButton children. Only the main row is interactive; the other
    /// rows are display-only and filled by FillNumberRow.
    /// </summary>
    private Transform _mainNumbersSection;
    private Transform _confirmNumbersSection;
    private Transform _notifWinningNumbers;
    private Transform _jackpotWinningNumbers;
    private Transform _midWinningNumbers;
    private Transform _lowWinningNumbers;
    private Transform _loseWinningNumbers;

    private Button _mainBuyButton;
    private TMP_Text _buyTicketLabel;
    private TMPHueShift _buyLabelHueShift;
    /// <summary>
    /// Label state last applied by UpdateBuyLabelState, which does nothing when asked for the same
    /// state again.
    /// </summary>
    private bool _buyWasAvailable;

    private AudioSource _fanfareSource;
    private AudioSource _sfxSource;
    private AudioSource _uiSource;

    /// <summary>
    /// Filled once in Initialize and toggled against each other by ApplyCurrencyIcons.
    /// </summary>
    private readonly List<GameObject> _coinIcons = new List<GameObject>();
    private readonly List<GameObject> _orcMoneyIcons = new List<GameObject>();

    /// <summary>
    /// Button at index i stands for the number _context.MinNumber + i.
    /// </summary>
    private readonly List<Button> _numberButtons = new List<Button>();
    /// <summary>
    /// Holds the actual numbers, not button indices, so it can be handed to the confirm callback
    /// directly.
    /// </summary>
    private readonly HashSet<int> _selectedNumbers = new HashSet<int>();

    // --------------------------------------------------------- State

    private LotteryPickContext _context;
    /// <summary>
    /// Both callbacks are cleared by ClosePicker, so a click that arrives after closing cannot
    /// invoke them.
    /// </summary>
    private Action<int[]> _onConfirm;
    private Action _onCancel;
    private bool _pickerOpen;
    /// <summary>
    /// Set by the TicketPurchased event, or by the ticket-counter check in
    /// OnConfirmPurchaseClicked, while the confirm callback runs.
    /// </summary>
    private bool _purchaseSucceeded;

    /// <summary>
    /// Results still waiting to be shown; _currentResult is the one on screen and is never in this
    /// queue at the same time.
    /// </summary>
    private readonly Queue<LotteryDrawResult> _pendingResults = new Queue<LotteryDrawResult>();
    private bool _notificationShowing;
    private LotteryDrawResult _currentResult;

    /// <summary>
    /// Handle for the auto-close wait, kept so ClosePicker can stop it when the picker closes by
    /// another path.
    /// </summary>
    private Coroutine _autoCloseRoutine;
    private Coroutine _cheeringRoutine;

    private string[] _lessons;
    private bool _initialized;

    /// <summary>
    /// Reports only the picker; a result notification on screen does not count as open.
    /// </summary>
    public bool IsOpen => _pickerOpen;

    // --------------------------------------------------------- Lifecycle

    private void Awake()
    {
        // OpenPicker also calls Initialize; the _initialized guard keeps listeners from being
        // wired twice.
        Initialize();
    }

    private void OnEnable()
    {
        // Events are received only while enabled, so draws that complete while this object is
        // disabled are never queued.
        this.MMEventStartListening<LotteryDrawCompletedEvent>();
        this.MMEventStartListening<LotteryStateChangedEvent>();
    }

    private void OnDisable()
    {
        // The queue is cleared before EndNotification, so EndNotification finds nothing to move on
        // to and tears everything down.
        ClosePicker();
        _pendingResults.Clear();
        EndNotification();
        ModalGameplayUI.Release(this);
        this.MMEventStopListening<LotteryDrawCompletedEvent>();
        this.MMEventStopListening<LotteryStateChangedEvent>();
    }

    public void OnMMEvent(LotteryStateChangedEvent eventType)
    {
        // Only TicketPurchased is acted on; all other state changes are ignored here.
        if (eventType.Change == LotteryStateChange.TicketPurchased)
        {
            _purchaseSucceeded = true;
        }
    }

    private void Update()
    {
        // Cancel input only closes the picker; result notifications must be closed with their
        // buttons.
        if (_pickerOpen && FuryInput.WasPressed(FuryInputAction.Cancel))
        {
            CancelPicker();
        }

        // Polled every frame because the manager's debug flag can change at any time.
        SyncDebugButtonsVisibility();
    }

    // --------------------------------------------------------- Initialization

    private void Initialize()
    {
        // Awake and OpenPicker both call this, so the body runs once per instance.
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        // --- Resolve named panel roots and their contents ---
        _mainRoot = FindChild(transform, "MainLotteryTicket");
        _confirmRoot = FindChild(transform, "ConfirmPurchase");
        _notifRoot = FindChild(transform, "LotteryDrawNotification");

        // Main picker
        if (_mainRoot != null)
        {
            var main = _mainRoot.transform;
            _mainJackpotValue = FindText(main, "CurrentJackpot_Value");
            _mainOddsText = FindText(main, "WinningOdds_Text");
            _mainInstructionsText = FindText(main, "Instructions_Text");
            _mainNumbersSection = FindChild(main, "MainLottery_NumbersSection")?.transform;
            _mainBuyButton = FindButton(main, "MainLotteryTicket-BuyTicket_Button");
            if (_mainBuyButton != null)
            {
                _buyTicketLabel = FindText(_mainBuyButton.transform, "BuyTicketLabel");
                // The hue-shift component is optional; without it the Buy label still scales and
                // changes color.
                _buyLabelHueShift = _buyTicketLabel != null ? _buyTicketLabel.GetComponent<TMPHueShift>() : null;
            }

            // Falls back to any descendant whose name contains "CloseButton" when the exact name
            // is absent.
            var mainClose = ResolveCloseButton(main, "MainLotteryTicket_CloseButton");
            if (mainClose != null)
            {
                mainClose.onClick.AddListener(CancelPicker);
            }
        }

        // Confirm
        if (_confirmRoot != null)
        {
            var confirm = _confirmRoot.transform;
            _confirmStep0 = FindChild(confirm, "Step0_ConfirmPurchasePanel");
            _confirmStep1 = FindChild(confirm, "Step1_ConfirmPurchaseMessage");

            var confirmClose = ResolveCloseButton(confirm, "ConfirmPurchase_CloseButton");
            if (confirmClose != null)
            {
                // This close button, like Cancel, only hides the confirm panel and leaves the
                // picker and its selection in place.
                confirmClose.onClick.AddListener(OnCancelPurchaseClicked);
            }

            if (_confirmStep0 != null)
            {
                var step0 = _confirmStep0.transform;
                _confirmJackpotValue = FindText(step0, "CurrentJackpot_Value");
                _confirmOddsText = FindText(step0, "WinningOdds_Text");
                _confirmTicketCostValue = FindText(step0, "LotteryTicketCost_Value");
                _confirmNumbersSection = FindChild(step0, "ConfirmPurchase_ChosenNumbersSection")?.transform;

                var confirmButton = FindButton(step0, "ConfirmPurchase-BuyTicket_Button");
                if (confirmButton != null)
                {
                    confirmButton.onClick.AddListener(OnConfirmPurchaseClicked);
                }

                var cancelButton = FindButton(step0, "ConfirmPurchase-Cancel_Button");
                if (cancelButton != null)
                {
                    cancelButton.onClick.AddListener(OnCancelPurchaseClicked);
                }
            }

            if (_confirmStep1 != null)
            {
                _confirmLessonText = FindText(_confirmStep1.transform, "Lesson_Text");
            }

            // The not-enough-money step is looked up under the confirm root, not under Step0,
            // because it replaces Step0 rather than living inside it.
            _confirmNotEnough = FindChild(confirm, "Step1b_NotEnoughMoneyMessage");
            if (_confirmNotEnough != null)
            {
                _notEnoughLessonText = FindText(_confirmNotEnough.transform, "Lesson_Text");
            }
        }

        // Result notification
        if (_notifRoot != null)
        {
            var notif = _notifRoot.transform;
            _notifStep0 = FindChild(notif, "Step0_LotteryDrawResult");
            _stepJackpot = FindChild(notif, "Step1a_YouWin_Jackpot");
            _stepMid = FindChild(notif, "Step1b_YouWin_Mid");
            _stepLow = FindChild(notif, "Step1c_YouWin_Low");
            _stepLose = FindChild(notif, "Step1d_YouLose");

            if (_notifStep0 != null)
            {
                _notifWinningNumbers = FindChild(_notifStep0.transform, "Step0_WinningNumbers")?.transform;
                var drawClose = FindButton(_notifStep0.transform, "Step0_LotteryDrawResult-Close_Button");
                if (drawClose != null)
                {
                    drawClose.onClick.AddListener(OnDrawResultContinueClicked);
                }
            }

            if (_stepJackpot != null)
            {
                var s = _stepJackpot.transform;
                var net = FindChild(s, "Step1a_YouWin_Jackpot_PrizeContainer")?.transform;
                // The jackpot value is looked up only inside its prize container, so a text of the
                // same name elsewhere in the step is not picked up.
                _jackpotNetValue = net != null ? FindText(net, "Step1a_YouWin_Jackpot_Value") : null;
                _jackpotWinningNumbers = FindChild(s, "Step1a_YouWinJackpot_WinningNumbers")?.transform;
                // The breakdown's toggle listener captures this step's own PrizeBreakdown
                // instance.
                _jackpotBreakdown = WireBreakdown(s);
                // All four result steps send their close button to OnResultCloseClicked, which
                // claims the prize before ending the notification.
                RegisterResultClose(s, "Step1a_CloseButton");
            }

            if (_stepMid != null)
            {
                var s = _stepMid.transform;
                _midValue = FindText(s, "Step1b_YouWin_Mid_Value");
                _midWinningNumbers = FindChild(s, "Step1b_YourWinningNumbers")?.transform;
                _midBreakdown = WireBreakdown(s);
                RegisterResultClose(s, "Step1b_YouWin_Mid_CloseButton");
            }

            if (_stepLow != null)
            {
                var s = _stepLow.transform;
                _lowValue = FindText(s, "Step1c_YouWin_Low_Value");
                _lowWinningNumbers = FindChild(s, "Step1c_YourWinningNumbers")?.transform;
                RegisterResultClose(s, "Step1c_YouWin_Low_CloseButton");
            }

            if (_stepLose != null)
            {
                var s = _stepLose.transform;
                _loseLessonText = FindText(s, "Lesson_Text");
                _loseWinningNumbers = FindChild(s, "Step1d_YourWinningNumbers")?.transform;
                RegisterResultClose(s, "Step1d_YouLose_CloseButton");
            }
        }

        // --- Audio ---
        var audioRoot = FindChild(transform, "AudioSources");
        if (audioRoot != null)
        {
            // A missing source leaves its field null; PlayUI and PlayFanfare then skip playback
            // without error.
            _fanfareSource = FindChild(audioRoot.transform, "Fanfare")?.GetComponent<AudioSource>();
            _sfxSource = FindChild(audioRoot.transform, "SoundEffects")?.GetComponent<AudioSource>();
            _uiSource = FindChild(audioRoot.transform, "UI")?.GetComponent<AudioSource>();
        }

        // Must run after _mainNumbersSection is resolved above, since it reads that row's
        // children.
        SetupNumberButtons();

        if (_mainBuyButton != null)
        {
            _mainBuyButton.onClick.AddListener(OnMainBuyClicked);
        }

        SetupDebugButtons();

        // Lessons are read once; assigning a different lessonsFile later has no effect on this
        // instance.
        _lessons = LoadLessons();

        // --- Currency icon clone sets (coin vs Orc money) ---
        CollectByName(transform, "CoinIcon", _coinIcons);
        CollectByName(transform, "OrcMoneyIcon", _orcMoneyIcons);
        // Applied again whenever the picker or a result opens, in case the manager's currency has
        // changed since.
        ApplyCurrencyIcons();

        HideEverything();
    }

    private void ApplyCurrencyIcons()
    {
        // With no manager the coin icons are shown and the Orc money icons hidden.
        bool orc = LotteryManager.Instance != null && LotteryManager.Instance.UsesOrcCurrency;
        for (int i = 0; i < _coinIcons.Count; i++)
        {
            SetActive(_coinIcons[i], !orc);
        }

        for (int i = 0; i < _orcMoneyIcons.Count; i++)
        {
            SetActive(_orcMoneyIcons[i], orc);
        }
    }

    /// <summary>The icon clones are siblings under containers whose names are unknowable
    /// (footer cancel button has no container), so icons are collected wholesale by object name.
    /// Works regardless of activation state.</summary>
    private static void CollectByName(Transform parent, string targetName, List<GameObject> results)
    {
        if (parent == null)
        {
            return;
        }

        if (parent.name == targetName)
        {
            // Searching continues below a match, so nested objects with the same name are
            // collected too.
            results.Add(parent.gameObject);
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            CollectByName(parent.GetChild(i), targetName, results);
        }
    }

    /// <summary>
    /// The breakdown panels are hidden as well, so every step starts collapsed.
    /// </summary>
    private void HideEverything()
    {
        SetActive(_mainRoot, false);
        SetActive(_confirmRoot, false);
        SetActive(_confirmStep0, false);
        SetActive(_confirmStep1, false);
        SetActive(_confirmNotEnough, false);
        SetActive(_notifRoot, false);
        SetActive(_notifStep0, false);
        SetActive(_stepJackpot, false);
        SetActive(_stepMid, false);
        SetActive(_stepLow, false);
        SetActive(_stepLose, false);
        SetActive(_jackpotBreakdown?.Panel, false);
        SetActive(_midBreakdown?.Panel, false);
    }

    // --------------------------------------------------------- Picker (Main)

    public void OpenPicker(LotteryPickContext context, Action<int[]> onConfirm, Action onCancel)
    {
        Initialize();

        // If the manager says no ticket can be bought, the cancel callback fires at once and
        // nothing opens. With no manager at all, the picker opens.
        if (LotteryManager.Instance != null && !LotteryManager.Instance.CanBuyTicket)
        {
            onCancel?.Invoke();
            return;
        }

        _context = context;
        _onConfirm = onConfirm;
        _onCancel = onCancel;
        _pickerOpen = true;
        // The matching Release happens in ClosePicker, but only if no result notification still
        // needs the hold.
        ModalGameplayUI.Acquire(this);
        _selectedNumbers.Clear();

        ApplyCurrencyIcons();

        // Clears any confirm step left showing from a previous session before the picker appears.
        SetActive(_confirmRoot, false);
        SetActive(_confirmStep0, false);
        SetActive(_confirmStep1, false);
        SetActive(_confirmNotEnough, false);

        PopIn(_mainRoot);

        // Forces a state change so the next call really applies the disabled look;
        // UpdateBuyLabelState skips calls that match the stored state.
        _buyWasAvailable = true;
        UpdateBuyLabelState(available: false);

        if (_mainInstructionsText != null)
        {
            // For example, with MinNumber 1, MaxNumber 40 and 5 to pick this reads "Escoge 5 de 40
            // números".
            _mainInstructionsText.text = $"Escoge {context.NumbersToPick} de {PoolSize(context)} números";
        }

        if (_mainJackpotValue != null)
        {
            _mainJackpotValue.text = FormatAmount(context.JackpotAmount);
        }

        if (_mainOddsText != null)
        {
            _mainOddsText.text = FormatOdds(context);
        }

        // Must run before the wave, because the wave animates only the buttons that Refresh left
        // active.
        RefreshNumberButtons();
        PlayNumbersWave();
        PlayUI(panelShowClip);
    }

    public void ClosePicker()
    {
        // Calling this when the picker is already closed does nothing, so OnDisable and the result
        // flow can call it freely.
        if (!_pickerOpen)
        {
            return;
        }

        _pickerOpen = false;
        // When a notification is showing it still owns the modal hold, and EndNotification
        // releases it later.
        if (!_notificationShowing)
        {
            ModalGameplayUI.Release(this);
        }

        _onConfirm = null;
        _onCancel = null;

        if (_autoCloseRoutine != null)
        {
            // Stops a pending auto-close so it cannot close a picker that is opened again later.
            StopCoroutine(_autoCloseRoutine);
            _autoCloseRoutine = null;
        }

        SetActive(_mainRoot, false);
        SetActive(_confirmRoot, false);
        SetActive(_confirmStep0, false);
        SetActive(_confirmStep1, false);
        SetActive(_confirmNotEnough, false);
    }

    private void CancelPicker()
    {
        PlayUI(closeClip);
        // The callback is copied first because ClosePicker sets _onCancel to null.
        var cancel = _onCancel;
        ClosePicker();
        cancel?.Invoke();
    }

    private void SetupNumberButtons()
    {
        _numberButtons.Clear();
        if (_mainNumbersSection == null)
        {
            return;
        }

        // Only direct children of the row are considered, and only those named NumberButton* that
        // carry a Button.
        for (int i = 0; i < _mainNumbersSection.childCount; i++)
        {
            var child = _mainNumbersSection.GetChild(i);
            var button = child.GetComponent<Button>();
            if (button == null || !child.name.StartsWith("NumberButton"))
            {
                continue;
            }

            _numberButtons.Add(button);
            // The index is copied into a fresh local on each pass so every lambda keeps its own
            // button position.
            int index = _numberButtons.Count - 1;
            button.onClick.AddListener(() => OnNumberClicked(index));
        }
    }

    private void RefreshNumberButtons()
    {
        for (int i = 0; i < _numberButtons.Count; i++)
        {
            // Example: MinNumber 1, MaxNumber 40 and 50 buttons. Buttons i = 40..49 would show
            // 41..50, so they are hidden. With fewer buttons than numbers in the pool, the higher
            // numbers have no button.
            int number = _context.MinNumber + i;
            var button = _numberButtons[i];

            bool inRange = number <= _context.MaxNumber;
            button.gameObject.SetActive(inRange);
            if (!inRange)
            {
                continue;
            }

            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = number.ToString();
            }

            // The tint is recomputed from the selection set on every refresh, so it cannot drift
            // from the actual selection.
            TintButton(button, _selectedNumbers.Contains(number) ? numberSelectedColor : numberNormalColor);
        }

        if (_mainBuyButton != null)
        {
            // With no manager, buying counts as available and only the pick count matters.
            bool purchaseAvailable = LotteryManager.Instance == null ||
                                     LotteryManager.Instance.CanBuyTicket;
            // Buy is enabled only at exactly NumbersToPick selections, never fewer.
            bool complete = purchaseAvailable && _selectedNumbers.Count == _context.NumbersToPick;
            _mainBuyButton.interactable = complete;
            UpdateBuyLabelState(complete);
        }
    }

    private void OnNumberClicked(int index)
    {
        int number = _context.MinNumber + index;
        // Clicking a selected number removes it. When the selection is already full, further new
        // numbers are ignored with no click sound and no refresh.
        if (_selectedNumbers.Contains(number))
        {
            _selectedNumbers.Remove(number);
        }
        else if (_selectedNumbers.Count < _context.NumbersToPick)
        {
            _selectedNumbers.Add(number);
        }
        else
        {
            return;
        }

        PlayUI(buttonClickClip);
        RefreshNumberButtons();
    }

    private void OnMainBuyClicked()
    {
        // Guards against a click that arrives after the selection has changed.
        if (_selectedNumbers.Count != _context.NumbersToPick)
        {
            return;
        }

        PlayUI(buttonClickClip);

        if (_confirmTicketCostValue != null)
        {
            _confirmTicketCostValue.text = FormatAmount(_context.TicketPrice);
        }

        if (_confirmJackpotValue != null)
        {
            _confirmJackpotValue.text = FormatAmount(_context.JackpotAmount);
        }

        if (_confirmOddsText != null)
        {
            _confirmOddsText.text = FormatOdds(_context);
        }

        // The chosen numbers are shown ascending with no highlight on the confirm panel.
        FillNumberRow(_confirmNumbersSection, SelectedNumbersSorted(), null);

        // The confirm panel opens over the picker; the picker stays active underneath.
        SetActive(_confirmRoot, true);
        SetActive(_confirmStep1, false);
        SetActive(_confirmNotEnough, false);
        PopIn(_confirmStep0);
        PlayUI(panelShowClip);
    }

    // --------------------------------------------------------- Confirm

    private void OnConfirmPurchaseClicked()
    {
        PlayUI(buttonClickClip);

        var manager = LotteryManager.Instance;
        // The balance comes from a fresh pick context and is compared with the manager's current
        // price, not with the price stored in _context.
        if (manager != null && manager.BuildPickContext().PlayerBalance < manager.TicketPrice)
        {
            ShowNotEnoughMoneyMessage();
            return;
        }

        // -1 is used only when there is no manager, and in that case the counter comparison below
        // is skipped anyway.
        int ticketsBefore = manager != null ? manager.TicketsThisCycle : -1;
        // Reset before the callback, so only an event raised during this purchase can set it.
        _purchaseSucceeded = false;
        _onConfirm?.Invoke(SelectedNumbersSorted());

        // Manager owns balance and validation; treat its state as the source of truth in
        // case the purchase path changed without notifying over the event bus.
        if (manager != null && manager.TicketsThisCycle > ticketsBefore)
        {
            _purchaseSucceeded = true;
        }

        if (_purchaseSucceeded)
        {
            // After a successful purchase the selection is emptied, so the Buy button goes back to
            // disabled.
            _selectedNumbers.Clear();
            RefreshNumberButtons();

            if (_confirmLessonText != null)
            {
                _confirmLessonText.text = NextLesson();
            }

            SetActive(_confirmStep0, false);
            PopIn(_confirmStep1);
            // When the wait ends it closes the whole picker, not just the thanks message.
            _autoCloseRoutine = StartCoroutine(AutoClosePurchaseMessage());
        }
        else
        {
            // If neither the event nor the counter shows a purchase, the picker closes without any
            // message.
            ClosePicker();
        }
    }

    /// <summary>
    /// Returns to the picker with the current selection intact so the player can change it.
    /// </summary>
    private void OnCancelPurchaseClicked()
    {
        PlayUI(closeClip);
        SetActive(_confirmRoot, false);
        SetActive(_confirmStep0, false);
    }

    private void ShowNotEnoughMoneyMessage()
    {
        if (_notEnoughLessonText != null)
        {
            _notEnoughLessonText.text = NextLesson();
        }

        SetActive(_confirmStep0, false);
        if (_confirmNotEnough != null)
        {
            PopIn(_confirmNotEnough);
        }

        // The not-enough-money message also closes the whole picker after the same wait.
        _autoCloseRoutine = StartCoroutine(AutoClosePurchaseMessage());
    }

    private IEnumerator AutoClosePurchaseMessage()
    {
        // WaitForSeconds uses scaled time, so a paused game delays the close. A setting of 0.3
        // becomes a 1-second wait.
        yield return new WaitForSeconds(Mathf.Max(1f, purchaseMessageDuration));
        _autoCloseRoutine = null;
        ClosePicker();
    }

    private int[] SelectedNumbersSorted()
    {
        // HashSet order is unspecified, so the copy is sorted ascending before use.
        var result = new int[_selectedNumbers.Count];
        _selectedNumbers.CopyTo(result);
        Array.Sort(result);
        return result;
    }

    // --------------------------------------------------------- Draw result flow

    public void OnMMEvent(LotteryDrawCompletedEvent eventType)
    {
        EnqueueResult(eventType.Result);
    }

    private void EnqueueResult(LotteryDrawResult result)
    {
        // Skips null results, results already queued (compared with the type's default equality),
        // and the result on screen (compared by reference), so a repeated event does not show
        // twice.
        if (result == null || _pendingResults.Contains(result) || ReferenceEquals(_currentResult, result))
        {
            return;
        }

        _pendingResults.Enqueue(result);
        // If a result is already on screen, this one waits until EndNotification moves the queue
        // on.
        if (!_notificationShowing)
        {
            ShowNextResult();
        }
    }

    private void ShowNextResult()
    {
        if (_pendingResults.Count == 0)
        {
            return;
        }

        // A result takes over from an open picker, and the picker's cancel callback fires.
        if (_pickerOpen)
        {
            CancelPicker();
        }

        _currentResult = _pendingResults.Dequeue();
        _notificationShowing = true;
        // Acquired for each result shown; released in EndNotification once the queue is empty and
        // the picker is closed.
        ModalGameplayUI.Acquire(this);

        ApplyCurrencyIcons();

        SetActive(_stepJackpot, false);
        SetActive(_stepMid, false);
        SetActive(_stepLow, false);
        SetActive(_stepLose, false);

        SetActive(_notifRoot, true);
        PopIn(_notifStep0);
        // The draw screen shows the winning numbers without comparing them to the ticket.
        FillNumberRow(_notifWinningNumbers, _currentResult.WinningNumbers, null);

        PlayUI(panelShowClip);
        // The drumroll runs on the fanfare source and is stopped when the tier step replaces it.
        PlayFanfare(drumrollClip);
    }

    private void OnDrawResultContinueClicked()
    {
        PlayUI(buttonClickClip);
        SetActive(_notifStep0, false);

        // If there is no current result, the notification is simply torn down.
        if (_currentResult == null)
        {
            EndNotification();
            return;
        }

        ShowResultStepForCurrent();
    }

    private void ShowResultStepForCurrent()
    {
        if (_fanfareSource != null)
        {
            _fanfareSource.Stop();
        }

        AudioClip fanfare;
        AudioClip fireworks = null;

        // Tiers are checked in order: jackpot, then a win with at least pick - 1 matches, then any
        // other win, then a loss. With 5 to pick, 4 matches gives mid and 3 gives low.
        if (_currentResult.IsJackpot)
        {
            fanfare = fanfareJackpotClip;
            fireworks = fireworksJackpotClip;
            ShowJackpotStep();
        }
        else if (_currentResult.IsWin && IsMidTier(_currentResult))
        {
            fanfare = fanfareMidClip;
            fireworks = fireworksMidClip;
            ShowMidStep();
        }
        else if (_currentResult.IsWin)
        {
            fanfare = fanfareLowClip;
            ShowLowStep();
        }
        else
        {
            fanfare = fanfareLoseClip;
            ShowLoseStep();
        }

        // Replaces the drumroll. PlayFanfare stops the source before starting the new clip.
        PlayFanfare(fanfare);

        if (fireworks != null && _sfxSource != null)
        {
            _sfxSource.PlayOneShot(fireworks);
        }

        // Stops a cheer still waiting from an earlier result so it cannot play over this one.
        if (_cheeringRoutine != null)
        {
            StopCoroutine(_cheeringRoutine);
            _cheeringRoutine = null;
        }

        // Every winning tier, including low, gets the cheer after its fanfare; losses do not.
        if (_currentResult.IsWin)
        {
            _cheeringRoutine = StartCoroutine(PlayCheeringAfterFanfare(fanfare));
        }
    }

    private bool IsMidTier(LotteryDrawResult result)
    {
        // Falls back to 5 numbers when no manager exists.
        int pick = LotteryManager.Instance != null ? LotteryManager.Instance.NumbersToPick : 5;
        // Because the jackpot is checked first, this tier is reached only for results not flagged
        // as the jackpot.
        return result.MatchCount >= pick - 1;
    }

    private void ShowJackpotStep()
    {
        PopIn(_stepJackpot);

        if (_jackpotNetValue != null)
        {
            _jackpotNetValue.text = FormatAmount(_currentResult.PrizeAmount);
        }

        ApplyBreakdown(_jackpotBreakdown, _currentResult);
        FillNumberRow(_jackpotWinningNumbers, _currentResult.WinningNumbers, _currentResult.TicketNumbers);
    }

    private void ShowMidStep()
    {
        PopIn(_stepMid);

        if (_midValue != null)
        {
            _midValue.text = FormatAmount(_currentResult.PrizeAmount);
        }

        ApplyBreakdown(_midBreakdown, _currentResult);
        FillNumberRow(_midWinningNumbers, _currentResult.WinningNumbers, _currentResult.TicketNumbers);
    }

    private void ShowLowStep()
    {
        PopIn(_stepLow);

        if (_lowValue != null)
        {
            _lowValue.text = FormatAmount(_currentResult.PrizeAmount);
        }

        FillNumberRow(_lowWinningNumbers, _currentResult.WinningNumbers, _currentResult.TicketNumbers);
    }

    private void ShowLoseStep()
    {
        PopIn(_stepLose);

        if (_loseLessonText != null)
        {
            _loseLessonText.text = NextLesson();
        }

        FillNumberRow(_loseWinningNumbers, _currentResult.WinningNumbers, _currentResult.TicketNumbers);
    }

    // --------------------------------------------------------- Prize breakdown

    /// <summary>
    /// One breakdown panel + its Expand/collapse button. Each win step gets its own
    /// instance so no handler closure ever looks up "the breakdown for step X" on an
    /// instance reused by another step.
    /// </summary>
    private class PrizeBreakdown
    {
        public GameObject Panel;          // PrizeBreakDown_DetailPanel
        public GameObject ToggleButton;   // PrizeBreakDown_ExpandDetail_Button
        public TMP_Text TaxesText;        // TaxesBreakDown_Text
        public TMP_Text GrossValue;       // Step1a_YouWin_Jackpot_GrossValue (reused per step)
        public TMP_Text NetValue;         // Step1a_YouWin_Jackpot_NetValue   (reused per step)
    }

    private PrizeBreakdown WireBreakdown(Transform stepRoot)
    {
        // With no detail panel this returns null and ApplyBreakdown does nothing for the step; its
        // toggle button is then left unwired.
        var panel = FindChild(stepRoot, "PrizeBreakDown_DetailPanel");
        if (panel == null)
        {
            return null;
        }

        // The gross and net texts carry the jackpot step's names in every cloned panel, so the
        // search is scoped to this panel to find the right copy.
        var breakdown = new PrizeBreakdown
        {
            Panel = panel,
            TaxesText = FindText(panel.transform, "TaxesBreakDown_Text"),
            GrossValue = FindText(panel.transform, "Step1a_YouWin_Jackpot_GrossValue"),
            NetValue = FindText(panel.transform, "Step1a_YouWin_Jackpot_NetValue"),
        };

        var toggle = FindButton(stepRoot, "PrizeBreakDown_ExpandDetail_Button");
        if (toggle != null)
        {
            breakdown.ToggleButton = toggle.gameObject;
            // The lambda captures this step's own breakdown object rather than looking one up when
            // clicked.
            toggle.onClick.AddListener(() => ToggleBreakdown(breakdown));
        }

        return breakdown;
    }

    private void ToggleBreakdown(PrizeBreakdown breakdown)
    {
        // The click sound plays even when there is no panel to toggle.
        PlayUI(buttonClickClip);
        if (breakdown?.Panel == null)
        {
            return;
        }

        // Collapsing hides at once; expanding goes through PopIn for the scale animation.
        if (breakdown.Panel.activeSelf)
        {
            breakdown.Panel.SetActive(false);
        }
        else
        {
            PopIn(breakdown.Panel);
        }
    }

    private void ApplyBreakdown(PrizeBreakdown breakdown, LotteryDrawResult result)
    {
        if (breakdown == null)
        {
            return;
        }

        // Every result step starts with its breakdown collapsed.
        SetActive(breakdown.Panel, false);

        // The toggle is shown only when gross exceeds net. For example, gross 1,000 and net 800
        // shows it; equal amounts hide it and leave the texts unchanged.
        bool toggleable = result.GrossPrizeAmount > result.PrizeAmount;
        SetActive(breakdown.ToggleButton, toggleable);
        if (!toggleable)
        {
            return;
        }

        if (breakdown.GrossValue != null)
        {
            breakdown.GrossValue.text = FormatAmount(result.GrossPrizeAmount);
        }

        if (breakdown.NetValue != null)
        {
            breakdown.NetValue.text = FormatAmount(result.PrizeAmount);
        }

        if (breakdown.TaxesText != null)
        {
            // Each cost goes through FormatAmount, so thousands are separated with commas, as in
            // 12,500.
            breakdown.TaxesText.text =
                "<b>Apoyo solidario a Taida</b>\n= $" + FormatAmount(result.SolidarityCost) +
                "\n\n<b>Tasa corporativa Orc</b>\n= $" + FormatAmount(result.OrcCorporateCost) +
                "\n\n<b>Costos de Administración</b>\n= $" + FormatAmount(result.AdminCost);
        }
    }

    private void OnResultCloseClicked()
    {
        PlayUI(closeClip);

        // The prize is claimed when the step is closed, for every tier including a loss, and only
        // if a manager exists.
        if (_currentResult != null && LotteryManager.Instance != null)
        {
            LotteryManager.Instance.ClaimPrize(_currentResult);
        }

        EndNotification();
    }

    private void EndNotification()
    {
        // The closed result is kept so it can be compared with the next queued one below.
        var closed = _currentResult;
        _currentResult = null;
        _notificationShowing = false;

        if (_cheeringRoutine != null)
        {
            StopCoroutine(_cheeringRoutine);
            _cheeringRoutine = null;
        }

        SetActive(_notifRoot, false);
        SetActive(_notifStep0, false);
        SetActive(_stepJackpot, false);
        SetActive(_stepMid, false);
        SetActive(_stepLow, false);
        SetActive(_stepLose, false);

        // With nothing queued, the modal hold is kept if the picker is still open, since the
        // picker also needs it.
        if (_pendingResults.Count == 0)
        {
            if (!_pickerOpen)
            {
                ModalGameplayUI.Release(this);
            }
            return;
        }

        // Multi-draw stacking guard: if the next queued result belongs to the same draw,
        // go straight to its result step instead of replaying the draw screen.
        var next = _pendingResults.Peek();
        // Same cycle and identical winning numbers in the same order, for example a second ticket
        // in the same draw, skips the drumroll screen and goes straight to that result's tier
        // step.
        if (closed != null && next.Cycle == closed.Cycle &&
            SameNumbers(next.WinningNumbers, closed.WinningNumbers))
        {
            // The flags were cleared above, so the showing state and the modal hold are taken
            // again for this result.
            _currentResult = _pendingResults.Dequeue();
            _notificationShowing = true;
            ModalGameplayUI.Acquire(this);
            SetActive(_notifRoot, true);
            ShowResultStepForCurrent();
            return;
        }

        ShowNextResult();
    }

    private static bool SameNumbers(int[] a, int[] b)
    {
        // The comparison depends on order, and null arrays never match, so results without numbers
        // always get the full draw screen.
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    private void RegisterResultClose(Transform parent, string buttonName)
    {
        var button = FindButton(parent, buttonName);
        if (button != null)
        {
            button.onClick.AddListener(OnResultCloseClicked);
        }
    }

    // --------------------------------------------------------- Debug harness

    private void SetupDebugButtons()
    {
        _debugButtonsRoot = FindChild(transform, "!!---DEBUGBUTTONS--!!");
        if (_debugButtonsRoot == null)
        {
            return;
        }

        // Match counts are fixed when Initialize runs. With the default 5 they are 0, 3, 4 and 5
        // for lose, low, mid and jackpot.
        int pick = LotteryManager.Instance != null ? LotteryManager.Instance.NumbersToPick : 5;
        WireDebugButton("DEBUGBUTTON_Trigger_Lose", 0);
        WireDebugButton("DEBUGBUTTON_Trigger_Win_Low", pick - 2);
        WireDebugButton("DEBUGBUTTON_Trigger_Win_Mid", pick - 1);
        WireDebugButton("DEBUGBUTTON_Trigger_Win_JackPot", pick);
    }

    private void WireDebugButton(string buttonName, int matchCount)
    {
        var go = FindChild(_debugButtonsRoot.transform, buttonName);
        if (go == null)
        {
            return;
        }

        var button = go.GetComponent<Button>();
        if (button == null)
        {
            // A Button is added when the debug object lacks one, so the listener always has
            // somewhere to attach.
            button = go.AddComponent<Button>();
        }

        button.onClick.AddListener(() => TriggerDebugDraw(matchCount));
    }

    private void TriggerDebugDraw(int matchCount)
    {
        var manager = LotteryManager.Instance;
        if (manager == null)
        {
            return;
        }

        // The manager builds the fake result, and it goes through the same queue and dedupe as a
        // real draw event.
        var result = manager.BuildDebugResult(matchCount);
        if (result != null)
        {
            EnqueueResult(result);
        }
    }

    private void SyncDebugButtonsVisibility()
    {
        if (_debugButtonsRoot == null)
        {
            return;
        }

        bool show = LotteryManager.Instance != null && LotteryManager.Instance.ShowDebugButtons;
        // SetActive is called only when visibility actually changes, not every frame.
        if (_debugButtonsRoot.activeSelf != show)
        {
            _debugButtonsRoot.SetActive(show);
        }
    }

    // --------------------------------------------------------- Juice + audio

    private void PopIn(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        // The object is activated before the tween, and running tweens are cancelled so a repeated
        // pop restarts from the start scale.
        go.SetActive(true);
        LeanTween.cancel(go);
        go.transform.localScale = Vector3.one * panelPopStartScale;
        // Ignoring time scale keeps the pop working while gameplay is paused; the duration never
        // drops below 0.05 seconds.
        LeanTween.scale(go, Vector3.one, Mathf.Max(0.05f, panelPopDuration))
            .setEaseOutBack()
            .setIgnoreTimeScale(true);
    }

    /// <summary>Domino wave: activated number buttons scale in one after another rather than all at once.</summary>
    private void PlayNumbersWave()
    {
        int activeCount = 0;
        for (int i = 0; i < _numberButtons.Count; i++)
        {
            if (_numberButtons[i].gameObject.activeSelf)
            {
                activeCount++;
            }
        }

        if (activeCount == 0)
        {
            return;
        }

        // Example: a total of 1 second, 0.25 seconds per button and 40 active buttons give
        // delayStep = 0.75 / 39 ≈ 0.019. The last button starts at 0.75 and finishes at 1.0.
        float buttonDuration = Mathf.Min(numbersWaveButtonDuration, numbersWaveDuration);
        // A single active button gets no delay, which also avoids dividing by zero.
        float delayStep = activeCount > 1
            ? Mathf.Max(0f, (numbersWaveDuration - buttonDuration) / (activeCount - 1))
            : 0f;

        int waveIndex = 0;
        for (int i = 0; i < _numberButtons.Count; i++)
        {
            var go = _numberButtons[i].gameObject;
            if (!go.activeSelf)
            {
                continue;
            }

            LeanTween.cancel(go);
            go.transform.localScale = Vector3.zero;
            LeanTween.scale(go, Vector3.one, buttonDuration)
                .setDelay(waveIndex * delayStep)
                .setEaseOutBack()
                .setIgnoreTimeScale(true);
            waveIndex++;
        }
    }

    private void UpdateBuyLabelState(bool available)
    {
        // Without a label only the state is recorded, so later comparisons stay correct.
        if (_buyTicketLabel == null)
        {
            _buyWasAvailable = available;
            return;
        }

        // Calls that repeat the current state do nothing, so RefreshNumberButtons does not restart
        // the hue animation on every click.
        if (available == _buyWasAvailable)
        {
            return;
        }

        _buyWasAvailable = available;
        if (available)
        {
            LeanTween.cancel(_buyTicketLabel.gameObject);
            _buyTicketLabel.transform.localScale = Vector3.one * panelPopStartScale;
            LeanTween.scale(_buyTicketLabel.gameObject, Vector3.one,
                    Mathf.Max(0.05f, panelPopDuration))
                .setEaseOutBack()
                .setIgnoreTimeScale(true);

            if (_buyLabelHueShift != null)
            {
                _buyLabelHueShift.PlayConfiguredAnimation();
            }
        }
        else
        {
            if (_buyLabelHueShift != null)
            {
                _buyLabelHueShift.StopAnimation();
            }

            // The disabled state drops any pop scale at once and applies the grey color.
            _buyTicketLabel.transform.localScale = Vector3.one;
            _buyTicketLabel.color = buyLabelDisabledColor;
        }
    }

    private void PlayUI(AudioClip clip)
    {
        if (_uiSource != null && clip != null)
        {
            _uiSource.PlayOneShot(clip);
        }
    }

    private void PlayFanfare(AudioClip clip)
    {
        if (_fanfareSource != null && clip != null)
        {
            // Stopping first lets a new clip cut off the current one; looping is turned off so
            // fanfare-length timing holds.
            _fanfareSource.Stop();
            _fanfareSource.clip = clip;
            _fanfareSource.loop = false;
            _fanfareSource.Play();
        }
    }

    private IEnumerator PlayCheeringAfterFanfare(AudioClip fanfare)
    {
        if (fanfare != null)
        {
            // Waits the fanfare's own length, in scaled time. A null fanfare means no wait.
            yield return new WaitForSeconds(fanfare.length);
        }

        // The handle is cleared before playing, so later stop calls do not target a finished
        // coroutine.
        _cheeringRoutine = null;
        if (_fanfareSource != null && cheeringClip != null)
        {
            // The cheer plays as a one-shot, so it overlaps rather than replaces the source's
            // current clip.
            _fanfareSource.PlayOneShot(cheeringClip);
        }
    }

    // --------------------------------------------------------- Lessons

    private static readonly string[] DefaultLessons =
    {
        "Tienes más probabilidades de nacer con once dedos... que de ganar el premio mayor. " +
        "Mucha más gente nace con once dedos de lo que crees.",

        "Es más probable que te coma un tiburón... que de ganar el bote completo. " +
        "Incluso viviendo lejos del mar.",

        "Tienes más probabilidades de morir por una patada de caballo este año... " +
        "que de ganar la lotería.",

        "Es más probable que te alcance un rayo hoy... que de ganar el premio mayor.",

        "Tienes más probabilidades de dar con un hueso de dinosaurio caminando por la calle... " +
        "que de ganar el bote completo.",

        "Es más probable que seas descendiente directo de la realeza... que de ganar la lotería.",

        "Tienes más probabilidades de que te caiga encima una pieza de avión... " +
        "que de ganar el premio mayor.",

        "Es más probable que seas zurdo, daltónico y gemelo al mismo tiempo... " +
        "que de ganar el bote completo.",

        "Tienes más probabilidades de escribir accidentalmente una palabra que no existe " +
        "en ningún idioma y que se vuelva oficial... que de ganar la lotería."
    };

    private string[] LoadLessons()
    {
        if (lessonsFile != null && !string.IsNullOrWhiteSpace(lessonsFile.text))
        {
            // Line endings are normalised, then the text is split on two consecutive newlines. A
            // blank line that contains spaces does not separate entries.
            string[] parts = lessonsFile.text.Replace("\r\n", "\n")
                .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            var trimmed = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                string entry = parts[i].Trim();
                if (!string.IsNullOrEmpty(entry))
                {
                    trimmed.Add(entry);
                }
            }

            // If the file yields no non-empty entries, the built-in list is used instead.
            if (trimmed.Count > 0)
            {
                return trimmed.ToArray();
            }
        }

        return DefaultLessons;
    }

    /// <summary>Sequential lesson rotation; the pointer persists in PlayerPrefs between runs.</summary>
    private string NextLesson()
    {
        if (_lessons == null || _lessons.Length == 0)
        {
            return string.Empty;
        }

        // The modulo wraps the stored pointer. With 9 lessons and a stored 12, this returns lesson
        // 3 and stores 4; a shorter lessons file still gives a valid index.
        int index = PlayerPrefs.GetInt(LessonIndexPrefsKey, 0) % _lessons.Length;
        PlayerPrefs.SetInt(LessonIndexPrefsKey, index + 1);
        return _lessons[index];
    }

    // --------------------------------------------------------- Formatting & layout helpers

    private static int PoolSize(LotteryPickContext context)
    {
        // An inverted range gives 0 rather than a negative size.
        return Mathf.Max(0, context.MaxNumber - context.MinNumber + 1);
    }

    private static string FormatOdds(LotteryPickContext context)
    {
        // For 40 numbers and 5 to pick this is C(40,5) = 658,008, shown as "1 en 658,008".
        long combinations = Combinations(PoolSize(context), context.NumbersToPick);
        return "1 en " + combinations.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static long Combinations(int n, int k)
    {
        if (k < 0 || k > n)
        {
            // Impossible picks return 0, so the odds then read "1 en 0".
            return 0;
        }

        // Uses C(n,k) = C(n,n-k) to run the shorter loop.
        k = Math.Min(k, n - k);
        long result = 1;
        for (int i = 1; i <= k; i++)
        {
            // Multiplying before dividing keeps every step an exact integer, since each step
            // equals C(n-k+i, i). For n=5, k=2: 1·4/1 = 4, then 4·5/2 = 10.
            result = result * (n - k + i) / i;
        }

        return result;
    }

    private static string FormatAmount(int amount)
    {
        // Invariant "N0" gives whole numbers with comma grouping, for example 1234567 becomes
        // "1,234,567".
        return amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fills a number-button row with the given values (extra buttons are hidden and values are
    /// highlighted against the optional mark set).
    /// </summary>
    private void FillNumberRow(Transform row, int[] numbers, int[] highlight)
    {
        if (row == null || numbers == null)
        {
            return;
        }

        // With a null highlight nothing is marked, and every shown number gets the normal color.
        var marks = highlight != null ? new HashSet<int>(highlight) : null;
        int filled = 0;
        for (int i = 0; i < row.childCount; i++)
        {
            var child = row.GetChild(i);
            // Only NumberButton* children count as slots; other children are skipped and not
            // counted.
            if (!child.name.StartsWith("NumberButton"))
            {
                continue;
            }

            // Slots beyond the number count are hidden. If there are fewer slots than numbers, the
            // extra numbers are not shown.
            bool inRow = filled < numbers.Length;
            child.gameObject.SetActive(inRow);
            if (inRow)
            {
                var label = child.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    label.text = numbers[filled].ToString();
                }

                var button = child.GetComponent<Button>();
                if (button != null)
                {
                    // Result and confirm rows are display-only, so their buttons are made
                    // non-interactive.
                    button.interactable = false;
                    bool matched = marks != null && marks.Contains(numbers[filled]);
                    TintButton(button, matched ? numberMatchedColor : numberNormalColor);
                }
            }

            filled++;
        }
    }

    private static void TintButton(Button button, Color color)
    {
        // Only the button's target graphic is recolored, not its label.
        if (button != null && button.targetGraphic != null)
        {
            button.targetGraphic.color = color;
        }
    }

    private static void SetActive(GameObject go, bool active)
    {
        // Skips the call when the object is already in the requested state or is null.
        if (go != null && go.activeSelf != active)
        {
            go.SetActive(active);
        }
    }

    /// <summary>
    /// Searches depth-first starting with the parent itself, and returns the first object whose
    /// name matches exactly.
    /// </summary>
    private static GameObject FindChild(Transform parent, string childName)
    {
        if (parent == null)
        {
            return null;
        }

        if (parent.name == childName)
        {
            return parent.gameObject;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            var found = FindChild(parent.GetChild(i), childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private static TMP_Text FindText(Transform parent, string childName)
    {
        var go = FindChild(parent, childName);
        return go != null ? go.GetComponent<TMP_Text>() : null;
    }

    private static Button FindButton(Transform parent, string childName)
    {
        var go = FindChild(parent, childName);
        return go != null ? go.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Close button resolution that survives a rename of the chrome buttons: exact name first,
    /// then any descendant whose name contains "CloseButton" (case-insensitive). Buttons are
    /// AddComponent'd on demand in case the chrome arrives without one.
    /// </summary>
    private static Button ResolveCloseButton(Transform root, string exactName)
    {
        if (root == null)
        {
            return null;
        }

        // The exact name wins. Otherwise the first depth-first name containing the token is used,
        // which can be the root itself.
        var go = FindChild(root, exactName) ?? FindChildContaining(root, "CloseButton");
        if (go == null)
        {
            return null;
        }

        var button = go.GetComponent<Button>();
        if (button == null)
        {
            // Adding a Button lets a plain image still take the close listener.
            button = go.AddComponent<Button>();
        }

        return button;
    }

    private static GameObject FindChildContaining(Transform parent, string token)
    {
        if (parent == null)
        {
            return null;
        }

        // The match is case-insensitive and may occur anywhere in the name.
        if (parent.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return parent.gameObject;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            var found = FindChildContaining(parent.GetChild(i), token);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
