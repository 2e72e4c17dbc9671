/*
 * Collects the day's financial payout events into a list of entries and a money-flow snapshot.
 * After a short collection delay it shows a paged popup: page 0 is an overview of the day's flows
 * and the current cash, and each later page details one entry. While the safety gate asks to
 * defer, the popup is held back with its content kept, and Update shows it again once the gate
 * clears. The popup shares a canvas with a tutorial panel, so showing it raises that canvas and
 * hides the tutorials root, and hiding it hands both back. An inactivity timer closes the popup
 * unless the player has interacted with it.
 */
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FinancialAlertController : MonoBehaviour, MMEventListener<FinancialAlertPayoutEvent>, IPointerDownHandler
{
    /// <summary>
    /// Any of these left unassigned in the Inspector are filled in by InitializeReferences, by
    /// child name or by a component search up the parent chain.
    /// </summary>
    [Header("Roots")]
    [SerializeField] private GameObject financeAlertContainer;
    [SerializeField] private GameObject financialOverviewInfo;
    [SerializeField] private GameObject investmentDetailInfo;
    [SerializeField] private GameObject tutorialsRoot;
    /// <summary>
    /// Defaults to the container's transform; its scale when references are resolved is treated as
    /// the resting visible scale for the show and hide animations.
    /// </summary>
    [SerializeField] private Transform animationTarget;
    /// <summary>
    /// The group and canvas are shared with the tutorial panel, so they are hidden only when that
    /// panel is not showing.
    /// </summary>
    [SerializeField] private CanvasGroup sharedCanvasGroup;
    [SerializeField] private Canvas sharedCanvas;

    [Header("Presentation")]
    [SerializeField] private float collectDelay = 0.35f;
    /// <summary>
    /// Zero or less turns off auto-hide.
    /// </summary>
    [SerializeField] private float inactivitySeconds = 5f;
    [SerializeField] private bool raiseCanvasWhileVisible = true;
    /// <summary>
    /// Applied to the shared canvas while the popup is visible, if raiseCanvasWhileVisible is set;
    /// the captured original order is restored on hide.
    /// </summary>
    [SerializeField] private int visibleSortingOrder = 20;
    [SerializeField] private bool animateScale = true;
    [SerializeField] private float showScaleDuration = 0.18f;
    [SerializeField] private float hideScaleDuration = 0.12f;
    /// <summary>
    /// Both factors multiply the visible scale: with a visible scale of 1, a show grows from 0.86
    /// to 1.04 and then settles at 1.
    /// </summary>
    [SerializeField] private float hiddenScale = 0.86f;
    [SerializeField] private float overshootScale = 1.04f;
    /// <summary>
    /// Drives both Wait and ScaleOverTime, so timers and animations keep running while
    /// Time.timeScale is zero.
    /// </summary>
    [SerializeField] private bool useUnscaledTime = true;

    [Header("Overview")]
    [SerializeField] private TextMeshProUGUI financialSummaryText;
    [SerializeField] private TextMeshProUGUI actualCashCommonMoneyValue;
    [SerializeField] private TextMeshProUGUI actualCashOrcMoneyValue;
    [SerializeField] private GameObject overviewCommonMoneyIcon;
    [SerializeField] private GameObject overviewOrcMoneyIcon;
    [SerializeField] private Button actualCashButton;

    [Header("Investment Detail")]
    [SerializeField] private TextMeshProUGUI investmentNameText;
    [SerializeField] private Image investmentIconImage;
    [SerializeField] private GameObject propertyIconObject;
    [SerializeField] private GameObject npcInvestmentIconObject;
    [SerializeField] private TextMeshProUGUI investmentSummaryText;
    [SerializeField] private TextMeshProUGUI investmentResultCommonMoneyValue;
    [SerializeField] private TextMeshProUGUI investmentResultOrcMoneyValue;

    [Header("Buttons")]
    [SerializeField] private Button backButton;
    [SerializeField] private Button nextButton;
    [SerializeField] private Button closeButton;

    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip showClip;
    [SerializeField] private AudioClip navigationClip;
    [SerializeField] private AudioClip closeClip;

    /// <summary>
    /// Entry pages map to this list with an offset of one, so page n shows _entries[n - 1].
    /// </summary>
    private readonly List<FinancialAlertEntry> _entries = new List<FinancialAlertEntry>();
    /// <summary>
    /// Starts at -1 because no day has been collected yet; any event with a different day clears
    /// the collected state.
    /// </summary>
    private int _currentDay = -1;
    /// <summary>
    /// 0 is the overview page; 1 through _entries.Count are entry pages.
    /// </summary>
    private int _currentPage;
    private bool _showingNetWorth;
    /// <summary>
    /// Logical visibility; it can already be false while the hide animation is still shrinking the
    /// container.
    /// </summary>
    private bool _visible;
    private Coroutine _collectCoroutine;
    private Coroutine _inactivityCoroutine;
    private Coroutine _scaleAnimation;
    private TutorialPanelController _tutorialPanelController;
    private Vector3 _animationTargetVisibleScale = Vector3.one;
    private int _originalSortingOrder;
    /// <summary>
    /// The original sorting order is read once, before SetSharedCanvasVisible raises it.
    /// </summary>
    private bool _capturedOriginalSortingOrder;
    private DailyMoneyFlowSnapshot _flowSnapshot;
    /// <summary>
    /// Set together with _flowSnapshot from its HasAnyFlow, except when the live tracker provides a
    /// snapshot, where it is set to true directly.
    /// </summary>
    private bool _hasFlowSnapshot;
    /// <summary>
    /// Marks content that was held back by the safety gate; Update shows it once the gate stops
    /// deferring.
    /// </summary>
    private bool _deferredShowWhileSuppressed;
    private bool IsOverviewPage { get { return _currentPage <= 0; } }

    [Header("Combat Deferral")]
    [SerializeField, Min(0f)] private float nearbyEnemyRadius = 5f;
    [SerializeField] private LayerMask nearbyEnemyMask = 8192;
    [SerializeField, Min(0.1f)] private float safetyCheckInterval = 0.5f;
    [SerializeField, Min(0f)] private float safeSpaceDelay = 2f;

    private FinancialAlertLayout _layout;
    /// <summary>
    /// Once the player presses or navigates the popup, auto-hide stays off until an event for a new
    /// day clears this flag.
    /// </summary>
    private bool _reading;
    private FinancialAlertSafetyGate _safetyGate;

    /// <summary>
    /// The container starts hidden regardless of its state in the scene.
    /// </summary>
    private void Awake()
    {
        InitializeReferences();
        HideImmediate();
    }

    /// <summary>
    /// References are resolved again because Awake runs once but the component can be re-enabled
    /// after its children changed.
    /// </summary>
    private void OnEnable()
    {
        InitializeReferences();
        _safetyGate = new FinancialAlertSafetyGate(
            nearbyEnemyRadius,
            nearbyEnemyMask,
            safetyCheckInterval,
            safeSpaceDelay);
        EventRegister.MMEventStartListening(this);
        WireButtons();
    }

    /// <summary>
    /// The container's activeSelf is checked as well because a hide animation may still have it
    /// active after _visible went false. Collected entries are kept for the next enable.
    /// </summary>
    private void OnDisable()
    {
        bool wasVisible = _visible || (financeAlertContainer != null && financeAlertContainer.activeSelf);
        EventRegister.MMEventStopListening(this);
        UnwireButtons();
        // Stopping coroutines here cancels any pending delayed show, the inactivity timer and a
        // running scale animation.
        StopPresentationCoroutines();

        if (wasVisible)
        {
            _visible = false;
            SetActive(financeAlertContainer, false);
            HideSharedCanvasIfUnused();
        }
    }

    /// <summary>
    /// Polls only while a popup is visible, waiting for its delay, or deferred; otherwise it
    /// returns at once.
    /// </summary>
    private void Update()
    {
        bool hasPendingPopup = _visible || _collectCoroutine != null;
        if (!hasPendingPopup && !_deferredShowWhileSuppressed)
        {
            return;
        }

        // The gate's NextCheckTime throttles how often the deferral check runs.
        if (_safetyGate != null && Time.unscaledTime < _safetyGate.NextCheckTime)
        {
            return;
        }

        bool deferPopup = ShouldDeferPopup();
        // A visible or pending popup is pulled back with its content kept, which also sets the
        // deferred flag for a later retry.
        if (hasPendingPopup && deferPopup)
        {
            SuppressPopup(false);
            return;
        }

        // Resumes a deferred popup only when nothing else is already showing or pending and there
        // is still content to show.
        if (!deferPopup && _deferredShowWhileSuppressed && !_visible && _collectCoroutine == null && HasPendingContent())
        {
            _deferredShowWhileSuppressed = false;
            // The full collection delay runs again before the popup appears.
            _collectCoroutine = StartCoroutine(ShowAfterCollectionDelay());
        }
    }

    /// <summary>
    /// Any press on this object's UI counts as reading and cancels the auto-hide timer.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        KeepOpenForReading();
    }

    private void KeepOpenForReading()
    {
        _reading = true;
        if (_inactivityCoroutine != null)
        {
            StopCoroutine(_inactivityCoroutine);
            _inactivityCoroutine = null;
        }
    }

    /// <summary>
    /// Handles one payout event: resets state on a new day, refreshes the flow snapshot, merges or
    /// appends the entry, then either defers or (re)starts the delayed show.
    /// </summary>
    public void OnMMEvent(FinancialAlertPayoutEvent eventType)
    {
        if (_currentDay != eventType.CurrentDay)
        {
            _reading = false;
            _entries.Clear();
            _currentDay = eventType.CurrentDay;
            _currentPage = 0;
            _showingNetWorth = false;
            // On a new day the snapshot comes from the event when it carries one, otherwise from
            // the live tracker.
            _flowSnapshot = eventType.HasFlowSnapshot
                ? eventType.FlowSnapshot
                : DailyMoneyFlowTracker.CurrentSnapshot;
            _hasFlowSnapshot = _flowSnapshot.HasAnyFlow;
        }

        // A snapshot carried by the event always replaces the stored one; the live tracker's
        // snapshot is used only when it is for the same day and has flow, so data from another day
        // is not picked up.
        if (eventType.HasFlowSnapshot)
        {
            _flowSnapshot = eventType.FlowSnapshot;
            _hasFlowSnapshot = _flowSnapshot.HasAnyFlow;
        }
        else
        {
            DailyMoneyFlowSnapshot liveSnapshot = DailyMoneyFlowTracker.CurrentSnapshot;
            if (liveSnapshot.CurrentDay == eventType.CurrentDay && liveSnapshot.HasAnyFlow)
            {
                _flowSnapshot = liveSnapshot;
                _hasFlowSnapshot = true;
            }
        }

        // The first existing entry whose TryMergePropertyEntry accepts the new entry absorbs it;
        // otherwise the entry is appended as its own page.
        if (eventType.Entry != null)
        {
            bool mergedProperty = false;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].TryMergePropertyEntry(eventType.Entry))
                {
                    mergedProperty = true;
                    break;
                }
            }

            if (!mergedProperty)
            {
                _entries.Add(eventType.Entry);
            }
        }

        // Nothing has been collected, so there is no popup to schedule.
        if (_entries.Count == 0 && !_hasFlowSnapshot)
        {
            return;
        }

        // Content is kept and flagged so Update can show it once the gate clears.
        if (ShouldDeferPopup())
        {
            SuppressPopup(false);
            return;
        }

        // Restarting the delay means that three events arriving 0.1 s apart with collectDelay 0.35
        // show the popup 0.35 s after the third event.
        if (_collectCoroutine != null)
        {
            StopCoroutine(_collectCoroutine);
        }

        _collectCoroutine = StartCoroutine(ShowAfterCollectionDelay());
    }

    /// <summary>
    /// The handle is cleared before Show so that Update no longer counts this coroutine as pending.
    /// </summary>
    private IEnumerator ShowAfterCollectionDelay()
    {
        yield return Wait(collectDelay);
        _collectCoroutine = null;
        Show();
    }

    private void Show()
    {
        // Passes forceSample as true, unlike the polling calls from Update and OnMMEvent.
        if (ShouldDeferPopup(true))
        {
            SuppressPopup(false);
            return;
        }

        if (!HasPendingContent())
        {
            return;
        }

        // The shared canvas is about to show this popup, so the tutorial panel's content is
        // cleared first.
        if (_tutorialPanelController != null)
        {
            _tutorialPanelController.ClearTutorialContentForSharedCanvasReuse();
        }

        // Keeps the stored page within 0 to _entries.Count, so a page restored from earlier in the
        // day stays valid.
        _currentPage = Mathf.Clamp(_currentPage, 0, _entries.Count);
        _deferredShowWhileSuppressed = false;
        SetVisible(true);
        RefreshPage();
        ResetInactivityTimer();
    }

    /// <summary>
    /// Used by the close button and by Next on the last page; only this path plays the close clip,
    /// because auto-hide calls SetVisible directly.
    /// </summary>
    private void Hide()
    {
        _deferredShowWhileSuppressed = false;
        PlayClip(closeClip);
        SetVisible(false);
    }

    private bool HasPendingContent()
    {
        return _entries.Count > 0 || _hasFlowSnapshot;
    }

    /// <summary>
    /// The gate is created here if it does not exist yet. The player is the first entry in
    /// LevelManager.Players, and null is passed when there is no level manager or player.
    /// </summary>
    private bool ShouldDeferPopup(bool forceSample = false)
    {
        if (_safetyGate == null)
        {
            _safetyGate = new FinancialAlertSafetyGate(
                nearbyEnemyRadius,
                nearbyEnemyMask,
                safetyCheckInterval,
                safeSpaceDelay);
        }

        Transform playerTransform = null;
        if (MMSingleton<LevelManager>.HasInstance)
        {
            List<Character> players = LevelManager.Instance.Players;
            if (players != null && players.Count > 0 && players[0] != null)
            {
                playerTransform = players[0].transform;
            }
        }

        return _safetyGate.ShouldDefer(
            playerTransform,
            FinancialAlertPopupGuard.ShouldSuppressPopup(),
            Time.unscaledTime,
            forceSample);
    }

    /// <summary>
    /// Every call in this class passes false, so content is kept and marked deferred when any
    /// remains.
    /// </summary>
    private void SuppressPopup(bool clearContent = true)
    {
        bool wasVisible = _visible || (financeAlertContainer != null && financeAlertContainer.activeSelf);

        StopPresentationCoroutines();

        if (clearContent)
        {
            _entries.Clear();
            _hasFlowSnapshot = false;
            _flowSnapshot = default(DailyMoneyFlowSnapshot);
            _currentPage = 0;
            _showingNetWorth = false;
            _deferredShowWhileSuppressed = false;
        }
        else if (HasPendingContent())
        {
            _deferredShowWhileSuppressed = true;
        }

        if (wasVisible)
        {
            _visible = false;
            SetActive(financeAlertContainer, false);

            // A scale animation stopped mid-way could leave the target shrunk, so the resting
            // scale is restored.
            if (animationTarget != null)
            {
                animationTarget.localScale = _animationTargetVisibleScale;
            }

            HideSharedCanvasIfUnused();
            return;
        }

        // When nothing was visible, the container is still forced inactive but the shared canvas
        // is left as it is.
        SetActive(financeAlertContainer, false);
    }

    /// <summary>
    /// Hides the container without animation, sound or any change to the shared canvas.
    /// </summary>
    private void HideImmediate()
    {
        SetActive(financeAlertContainer, false);
        _visible = false;
    }

    /// <summary>
    /// With 2 entries the pages are 0, 1 and 2; Next on page 2 closes the popup. With no entries
    /// RefreshPage hides the next button.
    /// </summary>
    private void Next()
    {
        KeepOpenForReading();
        if (_currentPage >= _entries.Count)
        {
            Hide();
            return;
        }

        _currentPage++;
        PlayClip(navigationClip);
        RefreshPage();
    }

    private void Back()
    {
        // Back on the overview page does nothing beyond counting as reading.
        KeepOpenForReading();
        if (_currentPage <= 0)
        {
            return;
        }

        _currentPage--;
        PlayClip(navigationClip);
        RefreshPage();
    }

    /// <summary>
    /// Switches the overview's cash figure between current coins and net worth; only the overview
    /// values are rebuilt.
    /// </summary>
    private void ToggleCashMode()
    {
        KeepOpenForReading();
        _showingNetWorth = !_showingNetWorth;
        RefreshOverviewValues();
        _layout?.Refresh(false);
    }

    private void RefreshPage()
    {
        // The back button is hidden on the overview page, and the next button is hidden when there
        // are no entries.
        bool overview = IsOverviewPage;
        SetActive(financialOverviewInfo, overview);
        SetActive(investmentDetailInfo, !overview);
        SetActive(backButton != null ? backButton.gameObject : null, !overview);
        SetActive(nextButton != null ? nextButton.gameObject : null, _entries.Count > 0);

        if (overview)
        {
            RefreshOverviewValues();
        }
        else
        {
            // The page is mapped to an entry index and clamped, so the index stays in range as
            // long as there is at least one entry.
            int entryIndex = Mathf.Clamp(_currentPage - 1, 0, _entries.Count - 1);
            RefreshInvestmentDetail(_entries[entryIndex]);
        }

        // The layout receives 1-based page numbers: the overview page with 2 entries is page 1 of
        // 3.
        _layout?.SetPage(_currentPage + 1, _entries.Count + 1);
        _layout?.Refresh(true);
    }

    /// <summary>
    /// Builds the overview summary from the entries and the flow snapshot, then fills the cash
    /// field. Negative entry amounts are clamped to zero before summing.
    /// </summary>
    private void RefreshOverviewValues()
    {
        int gross = 0;
        int debt = 0;
        int financedTaskPending = 0;
        bool includeOrc = false;

        for (int i = 0; i < _entries.Count; i++)
        {
            FinancialAlertEntry entry = _entries[i];
            gross += Mathf.Max(0, entry.GrossCommon);
            debt += Mathf.Max(0, entry.DebtCommon);
            financedTaskPending += Mathf.Max(0, entry.TaskFinancingRemainingCommon);
            includeOrc |= entry.HasOrcResult || entry.IsOrcContext;
        }

        // Without a stored snapshot it falls back to the live tracker, which is not filtered by
        // day here.
        DailyMoneyFlowSnapshot flow = _hasFlowSnapshot
            ? _flowSnapshot
            : DailyMoneyFlowTracker.CurrentSnapshot;
        bool usingRealFlow = flow.HasAnyFlow;

        // Real flow values take priority when the snapshot has any flow; otherwise the entries
        // stand in. For example, gross values of 100 and 50 with a debt of 30 and no flow give
        // "+$150", "-$30", a debt line of "-$30" and a net result of "+$120".
        int inflow = usingRealFlow ? flow.CommonInflow : gross;
        int outflow = usingRealFlow ? flow.CommonOutflow : debt;
        int orcInflow = usingRealFlow ? flow.OrcInflow : 0;
        int orcOutflow = usingRealFlow ? flow.OrcOutflow : 0;
        // The Orc column appears if any entry has an Orc result or context, or if the flow moved
        // any Orc coins.
        includeOrc |= orcInflow > 0 || orcOutflow > 0;

        List<string> lines = new List<string>();
        lines.Add("Entradas: " + FormatFlowAmount(inflow, orcInflow, includeOrc, true));
        lines.Add("Salidas: " + FormatFlowAmount(outflow, orcOutflow, includeOrc, false));
        if (debt > 0)
        {
            lines.Add("Deuda pagada: -" + FormatMoney(debt));
        }

        lines.Add("Resultado neto: " + FormatSignedFlowAmount(
            inflow - outflow,
            orcInflow - orcOutflow,
            includeOrc));

        if (financedTaskPending > 0)
        {
            lines.Add("Financiacion pendiente: " + FormatMoney(financedTaskPending));
        }

        string summaryText = string.Join("\n", lines.ToArray());
        SetText(financialSummaryText, summaryText);

        // Net worth mode shows only the common value, using the long overload of FormatMoney,
        // which keeps the sign.
        if (_showingNetWorth)
        {
            SetText(actualCashCommonMoneyValue, FormatMoney(CalculateNetWorth()));
            SetActive(actualCashOrcMoneyValue != null ? actualCashOrcMoneyValue.gameObject : null, false);
            SetActive(overviewCommonMoneyIcon, true);
            SetActive(overviewOrcMoneyIcon, false);
            return;
        }

        // Both balances read as 0 when there is no MoneyHandler instance.
        int coins = MoneyHandler.instance != null ? MoneyHandler.instance.CoinsQuantity : 0;
        int orc = MoneyHandler.instance != null ? MoneyHandler.instance.OrcCoinsQuantity : 0;
        SetText(actualCashCommonMoneyValue, FormatMoney(coins));
        SetText(actualCashOrcMoneyValue, FormatOrc(orc));
        SetActive(actualCashOrcMoneyValue != null ? actualCashOrcMoneyValue.gameObject : null, includeOrc);
        // Exactly one of the two icons is shown: the Orc icon when Orc is included, otherwise the
        // common one.
        SetActive(overviewCommonMoneyIcon, !includeOrc);
        SetActive(overviewOrcMoneyIcon, includeOrc);
    }

    /// <summary>
    /// Fills the detail page for one entry. Property entries show their debt, financing and tasks;
    /// all other entries show the estimate, the variation and the market state.
    /// </summary>
    private void RefreshInvestmentDetail(FinancialAlertEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        SetText(investmentNameText, entry.Name);
        if (investmentIconImage != null)
        {
            investmentIconImage.sprite = entry.Icon;
            investmentIconImage.enabled = entry.Icon != null;
        }

        bool propertyEntry = entry.EntryType == FinancialAlertEntryType.Property;
        SetActive(propertyIconObject, propertyEntry);
        SetActive(npcInvestmentIconObject, !propertyEntry);

        SetText(investmentResultCommonMoneyValue, FormatSignedMoney(entry.NetCommon));
        SetText(investmentResultOrcMoneyValue, FormatSignedOrc(entry.ResultOrc));
        SetActive(investmentResultOrcMoneyValue != null ? investmentResultOrcMoneyValue.gameObject : null, entry.HasOrcResult);

        if (propertyEntry)
        {
            // The financing line is added only when the entry reports a task financing summary.
            string financingLine = entry.HasTaskFinancingSummary
                ? "\nFinanciacion pendiente: " + FormatMoney(entry.TaskFinancingRemainingCommon)
                : string.Empty;

            SetText(
                investmentSummaryText,
                "Deuda pagada: -" + FormatMoney(entry.DebtCommon) +
                financingLine +
                "\nTareas completadas: " + entry.CompletedTasks + "/" + entry.TotalTasks);
            return;
        }

        // Compares the real result with the estimate: a net of 120 against an estimate of 100
        // shows "+$20", and a net of 80 shows "-$20".
        int variation = entry.NetCommon - entry.EstimatedCommon;
        SetText(
            investmentSummaryText,
            "Estimado: " + FormatMoney(entry.EstimatedCommon) +
            "\nVariacion: " + FormatSignedMoney(variation) +
            "\nMercado: " + FormatMarketState(entry.MarketState));
    }

    private long CalculateNetWorth()
    {
        return PlayerWealthService.Capture().NetWorth;
    }

    /// <summary>
    /// Does nothing while the popup is hidden, while the player is reading, or when auto-hide is
    /// turned off; otherwise it restarts the countdown.
    /// </summary>
    private void ResetInactivityTimer()
    {
        if (!_visible || _reading || inactivitySeconds <= 0f)
        {
            return;
        }

        if (_inactivityCoroutine != null)
        {
            StopCoroutine(_inactivityCoroutine);
        }

        _inactivityCoroutine = StartCoroutine(AutoHideAfterInactivity());
    }

    /// <summary>
    /// Hides without playing the close clip.
    /// </summary>
    private IEnumerator AutoHideAfterInactivity()
    {
        yield return Wait(inactivitySeconds);
        _inactivityCoroutine = null;
        SetVisible(false);
    }

    /// <summary>
    /// On show, the canvas is raised and the tutorials root is hidden before the container is
    /// activated. On hide, the container stays active until PlayPresentation or the animation turns
    /// it off.
    /// </summary>
    private void SetVisible(bool visible)
    {
        _visible = visible;

        if (visible)
        {
            SetSharedCanvasVisible(true);
            SetActive(tutorialsRoot, false);
            SetActive(financeAlertContainer, true);
        }

        if (!visible && _inactivityCoroutine != null)
        {
            StopCoroutine(_inactivityCoroutine);
            _inactivityCoroutine = null;
        }

        PlayPresentation(visible);
    }

    private void PlayPresentation(bool visible)
    {
        // Without animation, a hide deactivates the container and releases the canvas at once, and
        // a show only plays its clip.
        if (!animateScale || animationTarget == null)
        {
            if (visible)
            {
                PlayClip(showClip);
            }
            else
            {
                SetActive(financeAlertContainer, false);
                HideSharedCanvasIfUnused();
            }
            return;
        }

        // Stopping the running animation lets a hide start from whatever scale the interrupted
        // show had reached.
        if (_scaleAnimation != null)
        {
            StopCoroutine(_scaleAnimation);
        }

        _scaleAnimation = StartCoroutine(AnimateScale(visible));
    }

    /// <summary>
    /// Only stops coroutines and clears their handles; callers restore the scale and container
    /// state themselves.
    /// </summary>
    private void StopPresentationCoroutines()
    {
        if (_collectCoroutine != null)
        {
            StopCoroutine(_collectCoroutine);
            _collectCoroutine = null;
        }

        if (_inactivityCoroutine != null)
        {
            StopCoroutine(_inactivityCoroutine);
            _inactivityCoroutine = null;
        }

        if (_scaleAnimation != null)
        {
            StopCoroutine(_scaleAnimation);
            _scaleAnimation = null;
        }
    }

    /// <summary>
    /// A show splits showScaleDuration into 65% for growing to the overshoot and 35% for settling
    /// back, each at least 0.01 s, so 0.18 gives about 0.117 s and 0.063 s. A hide shrinks from the
    /// current scale, then deactivates the container and resets the scale so the next show starts
    /// from the resting size.
    /// </summary>
    private IEnumerator AnimateScale(bool visible)
    {
        if (visible)
        {
            PlayClip(showClip);
            animationTarget.localScale = _animationTargetVisibleScale * hiddenScale;
            yield return ScaleOverTime(_animationTargetVisibleScale * hiddenScale, _animationTargetVisibleScale * overshootScale, Mathf.Max(0.01f, showScaleDuration * 0.65f));
            yield return ScaleOverTime(_animationTargetVisibleScale * overshootScale, _animationTargetVisibleScale, Mathf.Max(0.01f, showScaleDuration * 0.35f));
        }
        else
        {
            yield return ScaleOverTime(animationTarget.localScale, _animationTargetVisibleScale * hiddenScale, Mathf.Max(0.01f, hideScaleDuration));
            SetActive(financeAlertContainer, false);
            animationTarget.localScale = _animationTargetVisibleScale;
            HideSharedCanvasIfUnused();
        }

        _scaleAnimation = null;
    }

    /// <summary>
    /// Applies a cubic ease-out per frame: at halfway, normalized 0.5 gives eased 0.875. The final
    /// assignment lands exactly on the target despite frame overshoot, and callers keep durations
    /// at least 0.01 so there is no division by zero.
    /// </summary>
    private IEnumerator ScaleOverTime(Vector3 from, Vector3 to, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            float eased = 1f - Mathf.Pow(1f - normalized, 3f);
            animationTarget.localScale = Vector3.LerpUnclamped(from, to, eased);
            yield return null;
        }

        animationTarget.localScale = to;
    }

    /// <summary>
    /// Runs from Awake and from each OnEnable, and fills only references that are still unassigned.
    /// The visible scale is read again from the target's current scale on every call.
    /// </summary>
    private void InitializeReferences()
    {
        if (financeAlertContainer == null)
        {
            financeAlertContainer = FindGameObject("FinanceAlert_Container");
        }

        if (financialOverviewInfo == null)
        {
            financialOverviewInfo = FindGameObject("FinancialOverview_Info");
        }

        if (investmentDetailInfo == null)
        {
            investmentDetailInfo = FindGameObject("InvestmentDetail_Info");
        }

        if (tutorialsRoot == null)
        {
            tutorialsRoot = FindGameObject("Tutorials");
        }

        if (animationTarget == null && financeAlertContainer != null)
        {
            animationTarget = financeAlertContainer.transform;
        }

        if (animationTarget != null)
        {
            _animationTargetVisibleScale = animationTarget.localScale;
        }

        if (sharedCanvasGroup == null)
        {
            sharedCanvasGroup = GetComponentInParent<CanvasGroup>();
        }

        if (sharedCanvas == null)
        {
            sharedCanvas = GetComponentInParent<Canvas>();
        }

        if (_tutorialPanelController == null)
        {
            _tutorialPanelController = GetComponentInParent<TutorialPanelController>();
        }

        // The original sorting order is captured only once, so a later call while the canvas is
        // raised does not record the raised value.
        if (sharedCanvas != null && !_capturedOriginalSortingOrder)
        {
            _originalSortingOrder = sharedCanvas.sortingOrder;
            _capturedOriginalSortingOrder = true;
        }

        actualCashCommonMoneyValue = actualCashCommonMoneyValue != null
            ? actualCashCommonMoneyValue
            : FindTMP("ActualCash_CommonMoney_Value");

        actualCashOrcMoneyValue = actualCashOrcMoneyValue != null
            ? actualCashOrcMoneyValue
            : FindTMP("ActualCash_OrcMoney_Value");

        // When no object has that name, the first suitable text under the overview section is
        // used.
        financialSummaryText = financialSummaryText != null
            ? financialSummaryText
            : FindTMP("FinancialSummary_Text") ?? FindSummaryText();

        investmentNameText = investmentNameText != null
            ? investmentNameText
            : FindTMP("InvestmentName_Text");

        investmentSummaryText = investmentSummaryText != null
            ? investmentSummaryText
            : FindTMP("InvestmentSummary_Text");

        investmentResultCommonMoneyValue = investmentResultCommonMoneyValue != null
            ? investmentResultCommonMoneyValue
            : FindTMP("InvestmentResult_CommonMoney_Value");

        investmentResultOrcMoneyValue = investmentResultOrcMoneyValue != null
            ? investmentResultOrcMoneyValue
            : FindTMP("InvestmentResult_OrcMoney_Value");

        investmentIconImage = investmentIconImage != null
            ? investmentIconImage
            : FindImage("InvestmentIcon_Icon");

        propertyIconObject = propertyIconObject != null
            ? propertyIconObject
            : FindGameObject("PropertyIcon_Icon");

        npcInvestmentIconObject = npcInvestmentIconObject != null
            ? npcInvestmentIconObject
            : FindGameObject("NPCInvestmentIcon_Icon");

        backButton = backButton != null
            ? backButton
            : FindButton("FinancialAlert_BackButton");

        nextButton = nextButton != null
            ? nextButton
            : FindButton("FinancialAlert_NextButton");

        closeButton = closeButton != null
            ? closeButton
            : FindButton("FinancialAlert_CloseButton");

        actualCashButton = actualCashButton != null
            ? actualCashButton
            : FindButton("ActualCash_Container");

        audioSource = audioSource != null
            ? audioSource
            : GetComponentInParent<AudioSource>();

        // The layout helper is attached to this object (added if missing) only once a container
        // exists, and it reports interaction through KeepOpenForReading.
        if (_layout == null && financeAlertContainer != null)
        {
            _layout = GetComponent<FinancialAlertLayout>();
            if (_layout == null)
            {
                _layout = gameObject.AddComponent<FinancialAlertLayout>();
            }

            _layout.Initialize(financeAlertContainer.transform as RectTransform, KeepOpenForReading);
        }
    }

    /// <summary>
    /// Returns the first text under the overview section, including inactive ones, that is not a
    /// cash value and does not sit under the title or cash containers.
    /// </summary>
    private TextMeshProUGUI FindSummaryText()
    {
        if (financialOverviewInfo == null)
        {
            return null;
        }

        TextMeshProUGUI[] texts = financialOverviewInfo.GetComponentsInChildren<TextMeshProUGUI>(true);
        Transform titleContainer = FindChildRecursive(financialOverviewInfo.transform, "FinancialOverviewTitleContainer");
        Transform overviewActualCash = FindChildRecursive(financialOverviewInfo.transform, "ActualCash_Container");

        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] == actualCashCommonMoneyValue ||
                texts[i] == actualCashOrcMoneyValue ||
                titleContainer != null && texts[i].transform.IsChildOf(titleContainer) ||
                overviewActualCash != null && texts[i].transform.IsChildOf(overviewActualCash))
            {
                continue;
            }

            if (texts[i] != null)
            {
                return texts[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Listeners are removed first so that repeated enables do not register the same handler twice.
    /// </summary>
    private void WireButtons()
    {
        UnwireButtons();

        if (backButton != null)
        {
            backButton.onClick.AddListener(Back);
        }

        if (nextButton != null)
        {
            nextButton.onClick.AddListener(Next);
        }

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(Hide);
        }

        if (actualCashButton != null)
        {
            actualCashButton.onClick.AddListener(ToggleCashMode);
        }
    }

    private void UnwireButtons()
    {
        if (backButton != null)
        {
            backButton.onClick.RemoveListener(Back);
        }

        if (nextButton != null)
        {
            nextButton.onClick.RemoveListener(Next);
        }

        if (closeButton != null)
        {
            closeButton.onClick.RemoveListener(Hide);
        }

        if (actualCashButton != null)
        {
            actualCashButton.onClick.RemoveListener(ToggleCashMode);
        }
    }

    /// <summary>
    /// Alpha, interaction and raycast blocking move together, so a hidden canvas also stops
    /// catching clicks.
    /// </summary>
    private void SetSharedCanvasVisible(bool visible)
    {
        if (sharedCanvasGroup != null)
        {
            sharedCanvasGroup.alpha = visible ? 1f : 0f;
            sharedCanvasGroup.interactable = visible;
            sharedCanvasGroup.blocksRaycasts = visible;
        }

        if (raiseCanvasWhileVisible && sharedCanvas != null)
        {
            sharedCanvas.sortingOrder = visible ? visibleSortingOrder : _originalSortingOrder;
        }
    }

    /// <summary>
    /// Leaves the canvas alone while the tutorial panel is showing; otherwise it re-enables the
    /// tutorials root and hides the canvas.
    /// </summary>
    private void HideSharedCanvasIfUnused()
    {
        if (_tutorialPanelController != null && _tutorialPanelController.IsShowing)
        {
            return;
        }

        SetActive(tutorialsRoot, true);
        SetSharedCanvasVisible(false);
    }

    /// <summary>
    /// Returns object because a coroutine can yield either wait type.
    /// </summary>
    private object Wait(float seconds)
    {
        return useUnscaledTime ? new WaitForSecondsRealtime(seconds) : (object)new WaitForSeconds(seconds);
    }

    /// <summary>
    /// The long overload keeps the sign; the int overload below drops it, and callers add the sign
    /// themselves. "N0" uses the current culture's group separator.
    /// </summary>
    private string FormatMoney(long value)
    {
        return "$" + value.ToString("N0");
    }

    private string FormatMoney(int value)
    {
        return "$" + Mathf.Abs(value).ToString("N0");
    }

    private string FormatSignedMoney(int value)
    {
        // Zero is shown with a plus sign.
        return value < 0 ? "-" + FormatMoney(value) : "+" + FormatMoney(value);
    }

    /// <summary>
    /// The sign follows the flow direction rather than the value, and the amounts are shown as
    /// absolute values.
    /// </summary>
    private string FormatFlowAmount(int commonValue, int orcValue, bool includeOrc, bool isInflow)
    {
        string sign = isInflow ? "+" : "-";
        string result = sign + FormatMoney(commonValue);
        if (includeOrc)
        {
            result += " / " + sign + FormatOrc(orcValue) + " Orc";
        }

        return result;
    }

    private string FormatSignedFlowAmount(int commonValue, int orcValue, bool includeOrc)
    {
        string result = FormatSignedMoney(commonValue);
        if (includeOrc)
        {
            result += " / " + FormatSignedOrc(orcValue) + " Orc";
        }

        return result;
    }

    private string FormatOrc(int value)
    {
        return Mathf.Abs(value).ToString("N0");
    }

    private string FormatSignedOrc(int value)
    {
        return value < 0 ? "-" + FormatOrc(value) : "+" + FormatOrc(value);
    }

    /// <summary>
    /// Any state other than Bear or Bull is shown as "Base".
    /// </summary>
    private string FormatMarketState(InvestmentMarketState state)
    {
        switch (state)
        {
            case InvestmentMarketState.Bear:
                return "Bajista";
            case InvestmentMarketState.Bull:
                return "Alcista";
            default:
                return "Base";
        }
    }

    private void PlayClip(AudioClip clip)
    {
        if (audioSource != null && clip != null)
        {
            audioSource.PlayOneShot(clip);
        }
    }

    private void SetText(TextMeshProUGUI text, string value)
    {
        if (text != null)
        {
            text.text = value;
        }
    }

    /// <summary>
    /// Accepts either a GameObject or a component and toggles the owning object; null and other
    /// object types are ignored.
    /// </summary>
    private void SetActive(Object target, bool active)
    {
        GameObject gameObject = target as GameObject;
        if (gameObject != null)
        {
            gameObject.SetActive(active);
            return;
        }

        Component component = target as Component;
        if (component != null)
        {
            component.gameObject.SetActive(active);
        }
    }

    private GameObject FindGameObject(string objectName)
    {
        Transform child = FindChildRecursive(transform, objectName);
        return child != null ? child.gameObject : null;
    }

    private TextMeshProUGUI FindTMP(string objectName)
    {
        Transform child = FindChildRecursive(transform, objectName);
        return child != null ? child.GetComponent<TextMeshProUGUI>() : null;
    }

    private Image FindImage(string objectName)
    {
        Transform child = FindChildRecursive(transform, objectName);
        return child != null ? child.GetComponent<Image>() : null;
    }

    private Button FindButton(string objectName)
    {
        Transform child = FindChildRecursive(transform, objectName);
        return child != null ? child.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Searches depth-first in child order, including inactive children, and returns the first
    /// match. The root itself is not checked.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName)
    {
        foreach (Transform child in root)
        {
            if (child.name == childName)
            {
                return child;
            }

            Transform nested = FindChildRecursive(child, childName);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }
}
