/*
 * Runs a farm upgrade screen with a farm status area, a scrollable task list, an action row for
 * the selected task, a decision panel with a default and a finance layout, and an alert panel.
 * Button clicks, and navigation by index, become plain C# events that a listener handles; the view
 * itself changes no game state. Awake finds scene references by child name, sets up the root
 * canvas and the task list scroll view, wires the buttons, and adds a FarmDashboardLayout that
 * takes over several layout jobs only if it reports ready. Showing and hiding fades a chain of
 * CanvasGroups rather than toggling the root. ForceResetState stops every coroutine and snaps the
 * view closed, and it runs on Close, on disable and on destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Public operations are virtual, so a subclass can replace any of them. Every dashboard call is
/// null-conditional, so each operation still works when no dashboard survived Awake.
/// </summary>
public class FarmInvestCanvasView : MonoBehaviour
{
    /// <summary>
    /// Event triggered when the close button is clicked.
    /// Listeners can subscribe to this event to handle the canvas close actions.
    /// </summary>
    public event Action OnCloseButtonClicked;

    /// <summary>
    /// Event triggered when the decision panel's confirm button is clicked.
    /// Fires in both default and finance decision modes.
    /// </summary>
    public event Action OnDecisionConfirmed;

    /// <summary>
    /// Event triggered when the decision panel's cancel or close button is clicked.
    /// Fires in both default and finance decision modes.
    /// </summary>
    public event Action OnDecisionDeclined;

    /// <summary>
    /// Event triggered when the task action activate button is clicked.
    /// Manager subscribes to route the request.
    /// </summary>
    public event Action OnTaskActivateRequested;

    /// <summary>
    /// Event triggered when the task action finance button is clicked.
    /// Manager subscribes to route the request.
    /// </summary>
    public event Action OnTaskFinanceRequested;

    /// <summary>
    /// Event triggered when the task action cancel button is clicked.
    /// Manager subscribes to route the request.
    /// </summary>
    public event Action OnTaskCancelRequested;

    /// <summary>
    /// Event triggered when the task action close button is clicked.
    /// Manager subscribes to route the request.
    /// </summary>
    public event Action OnTaskCloseButtonsRequested;

    /// <summary>
    /// Exposes the Production icon for yield rewards.
    /// </summary>
    public Sprite ProductionCommonCurrencyIcon => productionCommonCurrencyIcon;

    /// <summary>
    /// Enabled only by EnableFarmCamera, and only when no override texture is set. Its target
    /// texture is created here on the first open and reused afterwards.
    /// </summary>
    [Header("Farm Live View")]

    [SerializeField]
    [Tooltip("Camera positioned to frame the farm. Disabled by default, activated when the canvas opens.")]
    private Camera farmCamera;

    /// <summary>
    /// Read only when _farmRenderTexture is first created. The texture is then reused until
    /// OnDestroy, so a change made after the first open has no effect.
    /// </summary>
    [SerializeField]
    [Tooltip("Resolution for the RenderTexture. Higher = sharper but more expensive.")]
    private Vector2Int renderTextureSize = new Vector2Int(512, 512);

    /// <summary>
    /// Shows the override texture from SetFarmLiveViewTexture or the camera's render texture. It is
    /// hidden only when a null override is set and no camera is assigned.
    /// </summary>
    [SerializeField]
    [Tooltip("RawImage in the UI that displays the farm camera's RenderTexture")]
    private RawImage farmLiveView;

    /// <summary>
    /// UpdateFarmStatus shows this image only when there is no camera and no override.
    /// EnableFarmCamera hides it whenever it shows the live view.
    /// </summary>
    [Header("Farm Status Panel (Fallback)")]

    [SerializeField]
    [Tooltip("Static image fallback if no farm camera is assigned")]
    private Image farmImage;

    [SerializeField]
    private TextMeshProUGUI farmNameText;

    /// <summary>
    /// Filled as "Lvl N" by UpdateFarmStatus; for example, level 3 shows "Lvl 3".
    /// </summary>
    [SerializeField]
    private TextMeshProUGUI farmLevelText;

    /// <summary>
    /// Receives "$ N" from the int overload of UpdateFarmStatus, or a string the caller has already
    /// formatted.
    /// </summary>
    [SerializeField]
    private TextMeshProUGUI currentYieldText;

    [SerializeField]
    private TextMeshProUGUI farmDescriptionText;

    /// <summary>
    /// In Awake this is replaced by any descendant named TaskListScrollRect, even when it was set
    /// in the Inspector. EnsureTaskListLayout then turns it into a vertical scroll view.
    /// </summary>
    [Header("Task List")]

    [SerializeField]
    private Transform taskListContainer;

    /// <summary>
    /// Instantiated once per task in PopulateTaskList. It must be assigned whenever the task list
    /// is not empty.
    /// </summary>
    [SerializeField]
    private FarmTaskDisplayTemplate taskItemPrefab;

    /// <summary>
    /// The minimum of 1 is enforced in the Inspector, and again by Mathf.Max when the value is
    /// copied to the ScrollRect.
    /// </summary>
    [SerializeField]
    [Min(1f)]
    private float taskListScrollSensitivity = 45f;

    /// <summary>
    /// Optional. When assigned, ShowTaskReward and HideTaskReward pass their calls on to it
    /// alongside the dashboard.
    /// </summary>
    [Header("Task Reward Panel")]

    [SerializeField]
    private TaskRewardPanelView taskRewardPanel;

    /// <summary>
    /// Filled from a descendant named FarmInfoContainer when empty. Every call to
    /// SetFarmInfoVisible in this class passes true.
    /// </summary>
    [SerializeField]
    private GameObject farmInfoContainer;

    /// <summary>
    /// Its activeSelf drives IsDecisionPanelOpen and gates hover handling. The default and finance
    /// roots, and their glove selectors, are looked up beneath it.
    /// </summary>
    [Header("Decision Panel")]

    [SerializeField]
    private GameObject decisionPanel;

    [SerializeField]
    private TextMeshProUGUI decisionTitleText;

    /// <summary>
    /// Handed to the dashboard in Awake together with orcCurrencyIcon. The view's own decision
    /// panel does not display it.
    /// </summary>
    [Header("Decision Panel — Currency Icons")]

    /// <summary>
    /// Sprite displayed in the confirmation panel cost area for Common currency upgrades.
    /// </summary>
    [SerializeField] private Sprite commonCurrencyIcon;

    /// <summary>
    /// Icon displayed in the confirmation panel reward area for Production rewards.
    /// </summary>
    [SerializeField] private Sprite productionCommonCurrencyIcon;

    /// <summary>
    /// Sprite displayed in the confirmation panel cost area for Orc currency upgrades.
    /// </summary>
    [SerializeField] private Sprite orcCurrencyIcon;

    /// <summary>
    /// Compact bank emblem used only for financing affordances.
    /// </summary>
    [Header("Financing — Compact Bank Emblem")]
    [SerializeField] private Sprite compactBankLogo;

    /// <summary>
    /// Active when the task has a coin requirement or an item requirement. Its coin and item
    /// children are toggled separately, and they alternate when both exist.
    /// </summary>
    [Header("Decision Panel — Coin Requirement")]

    [SerializeField]
    private GameObject decisionRequirementContainer;

    [SerializeField]
    private GameObject decisionCoinContainer;

    /// <summary>
    /// Set to manager.FormatTaskCost when a manager is given, otherwise to the task's raw
    /// coinsCost.
    /// </summary>
    [SerializeField]
    private TextMeshProUGUI decisionCostText;

    /// <summary>
    /// Shows the first valid material reported by TryGetFirstValidMaterial; any further materials
    /// are not displayed here.
    /// </summary>
    [Header("Decision Panel — Item Requirement")]

    [SerializeField]
    private GameObject decisionItemContainer;

    [SerializeField]
    private Image decisionItemIcon;

    [SerializeField]
    private TextMeshProUGUI decisionItemNameText;

    /// <summary>
    /// Shows owned/required, for example "3/5". The owned count is 0 when ShowDecisionPanel gets no
    /// manager.
    /// </summary>
    [SerializeField]
    private TextMeshProUGUI decisionItemQuantityText;

    /// <summary>
    /// The confirm buttons of both modes raise OnDecisionConfirmed. The cancel and close buttons of
    /// both modes share the decline handler and raise OnDecisionDeclined.
    /// </summary>
    [Header("Decision Panel — Buttons")]

    [SerializeField]
    private BaseElementInteractable confirmButton;

    [SerializeField]
    private BaseElementInteractable decisionCancelButton;

    [SerializeField]
    private BaseElementInteractable decisionCloseButton;

    /// <summary>
    /// Filled from a child of decisionPanel when empty. It is always set to the opposite state of
    /// financeDecisionRoot.
    /// </summary>
    [Header("Decision Panel — Task Financing Section")]

    [SerializeField]
    private GameObject defaultDecisionRoot;

    /// <summary>
    /// Finance mode counts as active only when this root exists. Without it the default root stays
    /// visible even during ShowFinanceDecisionPanel.
    /// </summary>
    [SerializeField]
    private GameObject financeDecisionRoot;

    [SerializeField]
    private TextMeshProUGUI financeTermsText;

    [SerializeField]
    private TextMeshProUGUI financeTotalCostText;

    /// <summary>
    /// The three finance buttons are looked up by child name under financeDecisionRoot when they
    /// are not assigned.
    /// </summary>
    [SerializeField]
    private BaseElementInteractable financeConfirmButton;

    [SerializeField]
    private BaseElementInteractable financeCancelButton;

    [SerializeField]
    private BaseElementInteractable financeCloseButton;

    /// <summary>
    /// Added to the glove's computed position and multiplied by the glove's world scale. The
    /// default of -24 on x moves the glove further left of the focused button.
    /// </summary>
    [Header("Task Decision Buttons")]

    [SerializeField]
    private Vector2 decisionGloveOffset = new Vector2(-24f, 0f);

    /// <summary>
    /// The task action row. Without a dashboard it is parented into the task list content and moved
    /// to sit directly below the selected tile.
    /// </summary>
    [SerializeField]
    private GameObject taskDecisionButtons;

    /// <summary>
    /// Each action has two optional slots. When the uGUI Button is set, it handles clicks, focus
    /// and state, and the BaseElementInteractable is switched off.
    /// </summary>
    [SerializeField]
    private BaseElementInteractable taskActivateButton;

    [SerializeField]
    private BaseElementInteractable taskFinanceButton;

    [SerializeField]
    private BaseElementInteractable taskCancelButton;

    [SerializeField]
    private BaseElementInteractable taskCloseButton;

    /// <summary>
    /// ResolveTaskButton fills these from the same named child as the matching interactable when
    /// they are empty.
    /// </summary>
    [SerializeField]
    private UnityEngine.UI.Button taskActivateUnityButton;

    [SerializeField]
    private UnityEngine.UI.Button taskFinanceUnityButton;

    [SerializeField]
    private UnityEngine.UI.Button taskCancelUnityButton;

    [SerializeField]
    private UnityEngine.UI.Button taskCloseUnityButton;

    /// <summary>
    /// Its activeSelf drives IsAlertVisible. A FarmAlertLayout is fetched from it, or added to it,
    /// on the first ShowAlert.
    /// </summary>
    [Header("Alert Panel")]

    [SerializeField]
    private GameObject alertPanel;

    [SerializeField]
    private TextMeshProUGUI alertTitleText;

    [SerializeField]
    private TextMeshProUGUI alertMessageText;

    /// <summary>
    /// Wired to HideAlert in Awake, and passed to FarmAlertLayout when that layout is initialized.
    /// </summary>
    [SerializeField]
    private UnityEngine.UI.Button alertCloseButton;

    /// <summary>
    /// Realtime seconds before a delayed alert message is revealed, so the delay still runs while
    /// Time.timeScale is 0.
    /// </summary>
    [Header("Alert Timing")]
    [SerializeField]
    private float alertMessageDelay = 1.5f;

    /// <summary>
    /// Filled by name from the alert panel when empty. ConfigureDefaultAlertSections hides it on
    /// every show and hide.
    /// </summary>
    [Header("Shared Alert Sections")]

    [SerializeField]
    private GameObject loanSharkAlertRoot;

    /// <summary>
    /// Defaults to the GameObject of alertMessageText.
    /// </summary>
    [SerializeField]
    private GameObject defaultAlertMessageObject;

    [SerializeField]
    private GameObject alertDescriptionContainer;

    /// <summary>
    /// Raises OnCloseButtonClicked only. The listener decides whether to call Close.
    /// </summary>
    [Header("Close")]

    [SerializeField]
    private BaseElementInteractable closeButton;

    /// <summary>
    /// Set to this GameObject in Awake when empty. It is the starting point for finding the root
    /// Canvas and the CanvasGroups that are faded.
    /// </summary>
    [Header("Canvas")]

    [SerializeField]
    private GameObject canvasRoot;

    /// <summary>
    /// Unscaled seconds used for fades in SetCanvasVisible; ignored when the change is immediate.
    /// </summary>
    [Header("Transitions")]
    [SerializeField]
    private float canvasFadeDuration = 0.25f;

    /// <summary>
    /// Used for the panel pop-in and for each fade of the completion transition.
    /// </summary>
    [SerializeField]
    private float panelFadeDuration = 0.2f;

    /// <summary>
    /// Seconds the screen stays faded while world effects run between the two fades of the
    /// completion transition.
    /// </summary>
    [SerializeField]
    private float completionHoldDuration = 1.2f;

    /// <summary>
    /// Tiles in the same order as the tasks given to PopulateTaskList, so ScrollToTaskIndex can use
    /// the same indices. PopulateTaskList returns this list object itself, so ClearTaskList also
    /// empties any list a caller holds.
    /// </summary>
    private List<FarmTaskDisplayTemplate> _spawnedItems = new List<FarmTaskDisplayTemplate>();
    /// <summary>
    /// CanvasGroups from canvasRoot up to the root canvas, with no duplicates. All of them fade
    /// together, so no ancestor is left at alpha 0 after a show.
    /// </summary>
    private readonly List<CanvasGroup> _visibilityCanvasGroups = new List<CanvasGroup>();
    /// <summary>
    /// Created on the first open that uses a camera and reused after that. It is released and
    /// destroyed in OnDestroy.
    /// </summary>
    private RenderTexture _farmRenderTexture;
    private Coroutine _alertMessageCoroutine;
    /// <summary>
    /// Created on the first ShowAlert and initialized only once.
    /// </summary>
    private FarmAlertLayout _alertLayout;
    private CanvasGroup _canvasGroup;
    private Canvas _rootCanvas;
    private RectTransform _taskListContent;
    private ScrollRect _taskListScrollRect;
    private RectTransform _decisionPanelRect;
    private RectTransform _decisionGloveRect;
    private RectTransform _financeDecisionGloveRect;
    /// <summary>
    /// Chooses which button set GetAvailableDecisionButtons returns and which glove
    /// ActiveDecisionGloveRect moves.
    /// </summary>
    private bool _isFinanceDecisionMode;
    /// <summary>
    /// Built once in Awake from each button's ButtonActive and ButtonInactive children; the value
    /// is null when the button is missing.
    /// </summary>
    private ButtonVisualState _confirmButtonVisuals;
    private ButtonVisualState _decisionCancelButtonVisuals;
    private ButtonVisualState _decisionCloseButtonVisuals;
    private ButtonVisualState _financeConfirmButtonVisuals;
    private ButtonVisualState _financeCancelButtonVisuals;
    private ButtonVisualState _financeCloseButtonVisuals;
    /// <summary>
    /// Cached in Awake. ConfigureTaskActionButtonsLayout fills it again, or adds a LayoutElement,
    /// if it is still missing.
    /// </summary>
    private RectTransform _taskDecisionButtonsRect;
    private LayoutElement _taskDecisionButtonsLayoutElement;
    private ButtonVisualState _taskActivateButtonVisuals;
    private ButtonVisualState _taskFinanceButtonVisuals;
    private ButtonVisualState _taskCancelButtonVisuals;
    private ButtonVisualState _taskCloseButtonVisuals;
    /// <summary>
    /// Cached delegates, so that RemoveListener receives the same instances that AddListener was
    /// given.
    /// </summary>
    private UnityAction _taskActivateUnityAction;
    private UnityAction _taskFinanceUnityAction;
    private UnityAction _taskCancelUnityAction;
    private UnityAction _taskCloseUnityAction;
    /// <summary>
    /// Non-null only while the coin/item alternation is running; StopDecisionRequirementCycle
    /// clears it.
    /// </summary>
    private Coroutine _decisionRequirementCycleCoroutine;
    private Coroutine _completionTransitionCoroutine;
    /// <summary>
    /// When set, the live view shows this texture and the farm camera is never enabled.
    /// </summary>
    private Texture _farmLiveViewTextureOverride;
    /// <summary>
    /// True from the start of the completion routine until its alert opens. ForceResetState uses it
    /// to undo the screen fade when the routine is interrupted.
    /// </summary>
    private bool _isTransitioning;
    /// <summary>
    /// Null when the layout could not get ready. Every call made through it is skipped in that
    /// case, and the inline layout code runs instead.
    /// </summary>
    private FarmDashboardLayout _dashboard;

    /// <summary>
    /// The order of steps matters. References must be resolved before the canvas groups, the list
    /// layout and the glove lookups use them, and the button visual states must exist before hover
    /// handlers refresh them. The view ends hidden without a fade.
    /// </summary>
    private void Awake()
    {
        // After this call canvasRoot refers to this GameObject whenever it was empty.
        AutoResolveRefactoredReferences();

        if (canvasRoot != null)
        {
            CacheCanvasReferences();
            EnsureCanvasSetup();
            EnsureGraphicRaycaster();
        }
        // Runs while _dashboard is still null, so the action row is parented under the list
        // content here even if a dashboard is added later.
        EnsureTaskListLayout();
        // Also resolves the finance references, which must exist before visual states are built
        // for the finance buttons.
        CacheDecisionPanelReferences();
        AutoResolveAlertReferences();

        if (alertCloseButton != null)
        {
            alertCloseButton.onClick.AddListener(HideAlert);
        }

        if (closeButton != null)
        {
            closeButton.OnButtonClicked += HandleCloseButtonClicked;
        }

        if (confirmButton != null)
        {
            confirmButton.OnButtonClicked += HandleDecisionConfirmed;
        }

        if (decisionCancelButton != null)
        {
            decisionCancelButton.OnButtonClicked += HandleDecisionDeclined;
        }

        if (decisionCloseButton != null)
        {
            decisionCloseButton.OnButtonClicked += HandleDecisionDeclined;
        }

        if (financeConfirmButton != null)
        {
            financeConfirmButton.OnButtonClicked += HandleDecisionConfirmed;
        }

        if (financeCancelButton != null)
        {
            financeCancelButton.OnButtonClicked += HandleDecisionDeclined;
        }

        if (financeCloseButton != null)
        {
            financeCloseButton.OnButtonClicked += HandleDecisionDeclined;
        }

        RegisterTaskButtonCallbacks();
        RegisterDecisionHoverCallbacks();
        _dashboard = GetComponent<FarmDashboardLayout>();
        if (_dashboard == null)
        {
            _dashboard = gameObject.AddComponent<FarmDashboardLayout>();
        }
        _dashboard.Initialize();
        _dashboard.SetCurrencyIcons(commonCurrencyIcon, orcCurrencyIcon);
        _dashboard.SetFinancingButtonLogo(compactBankLogo);
        // A dashboard that did not become ready is destroyed, which sends every later call down
        // the inline layout path.
        if (!_dashboard.IsReady)
        {
            Destroy(_dashboard);
            _dashboard = null;
        }
        // Hiding with immediate set to true leaves alpha at 0 and input off from the first frame,
        // with no tween running.
        HideTaskActionButtons();
        SetCanvasVisible(false, true);
    }

    /// <summary>
    /// The reset runs first, so coroutines stop and panels hide before the handlers are removed.
    /// The render texture is released and destroyed because this class created it.
    /// </summary>
    private void OnDestroy()
    {
        ForceResetState();

        if (closeButton != null)
        {
            closeButton.OnButtonClicked -= HandleCloseButtonClicked;
        }

        if (confirmButton != null)
        {
            confirmButton.OnButtonClicked -= HandleDecisionConfirmed;
        }

        if (decisionCancelButton != null)
        {
            decisionCancelButton.OnButtonClicked -= HandleDecisionDeclined;
        }

        if (decisionCloseButton != null)
        {
            decisionCloseButton.OnButtonClicked -= HandleDecisionDeclined;
        }

        if (financeConfirmButton != null)
        {
            financeConfirmButton.OnButtonClicked -= HandleDecisionConfirmed;
        }

        if (financeCancelButton != null)
        {
            financeCancelButton.OnButtonClicked -= HandleDecisionDeclined;
        }

        if (financeCloseButton != null)
        {
            financeCloseButton.OnButtonClicked -= HandleDecisionDeclined;
        }

        UnregisterTaskButtonCallbacks();
        UnregisterDecisionHoverCallbacks();
        StopDecisionRequirementCycle();

        // Null when no camera-backed open ever happened.
        if (_farmRenderTexture != null)
        {
            _farmRenderTexture.Release();
            Destroy(_farmRenderTexture);
        }
    }

    /// <summary>
    /// Disabling also clears the task list, so after re-enabling, the caller has to Open and
    /// populate the list again.
    /// </summary>
    private void OnDisable()
    {
        ForceResetState();
    }

    /// <summary>
    /// Relays the click; the sender is not used.
    /// </summary>
    private void HandleCloseButtonClicked(BaseElementInteractable sender)
    {
        OnCloseButtonClicked?.Invoke();
    }

    private void HandleDecisionConfirmed(BaseElementInteractable sender)
    {
        OnDecisionConfirmed?.Invoke();
    }

    private void HandleDecisionDeclined(BaseElementInteractable sender)
    {
        OnDecisionDeclined?.Invoke();
    }

    /// <summary>
    /// Hovering any of the six decision buttons moves the glove to it and swaps the active and
    /// inactive graphics.
    /// </summary>
    private void RegisterDecisionHoverCallbacks()
    {
        RegisterDecisionHoverCallback(confirmButton);
        RegisterDecisionHoverCallback(decisionCancelButton);
        RegisterDecisionHoverCallback(decisionCloseButton);
        RegisterDecisionHoverCallback(financeConfirmButton);
        RegisterDecisionHoverCallback(financeCancelButton);
        RegisterDecisionHoverCallback(financeCloseButton);
    }

    private void UnregisterDecisionHoverCallbacks()
    {
        UnregisterDecisionHoverCallback(confirmButton);
        UnregisterDecisionHoverCallback(decisionCancelButton);
        UnregisterDecisionHoverCallback(decisionCloseButton);
        UnregisterDecisionHoverCallback(financeConfirmButton);
        UnregisterDecisionHoverCallback(financeCancelButton);
        UnregisterDecisionHoverCallback(financeCloseButton);
    }

    private void RegisterDecisionHoverCallback(BaseElementInteractable button)
    {
        if (button == null)
        {
            return;
        }

        button.OnButtonHoverEntered += HandleDecisionButtonHoverEntered;
    }

    private void UnregisterDecisionHoverCallback(BaseElementInteractable button)
    {
        if (button == null)
        {
            return;
        }

        button.OnButtonHoverEntered -= HandleDecisionButtonHoverEntered;
    }

    /// <summary>
    /// Ignored while the panel is hidden, so a hover event arriving after HideDecisionPanel does
    /// not show the glove again.
    /// </summary>
    private void HandleDecisionButtonHoverEntered(BaseElementInteractable hoveredButton)
    {
        if (hoveredButton == null || decisionPanel == null || !decisionPanel.activeSelf)
        {
            return;
        }

        SetDecisionGloveVisible(true);
        MoveDecisionGloveTo(hoveredButton);
        RefreshDecisionButtonVisuals(hoveredButton);
    }

    private void CacheCanvasReferences()
    {
        _rootCanvas = ResolveRootCanvas();
        _canvasGroup = ResolveCanvasGroup();
        CacheVisibilityCanvasGroups();
    }

    /// <summary>
    /// The default glove is searched under defaultDecisionRoot, or under the whole panel when that
    /// root is missing. The finance glove is searched only under financeDecisionRoot.
    /// </summary>
    private void CacheDecisionPanelReferences()
    {
        AutoResolveFinanceDecisionReferences();
        _decisionPanelRect = decisionPanel != null ? decisionPanel.GetComponent<RectTransform>() : null;
        var defaultDecisionParent = defaultDecisionRoot != null ? defaultDecisionRoot.transform : decisionPanel != null ? decisionPanel.transform : null;
        _decisionGloveRect = FindGloveRect(defaultDecisionParent);
        _financeDecisionGloveRect = FindGloveRect(financeDecisionRoot != null ? financeDecisionRoot.transform : null);
        // Both gloves sit on top of the buttons, so they are made transparent to raycasts to let
        // clicks reach the buttons.
        EnsureDecisionGloveDoesNotBlockRaycasts(_decisionGloveRect);
        EnsureDecisionGloveDoesNotBlockRaycasts(_financeDecisionGloveRect);
        _confirmButtonVisuals = BuildVisualState(confirmButton);
        _decisionCancelButtonVisuals = BuildVisualState(decisionCancelButton);
        _decisionCloseButtonVisuals = BuildVisualState(decisionCloseButton);
        _financeConfirmButtonVisuals = BuildVisualState(financeConfirmButton);
        _financeCancelButtonVisuals = BuildVisualState(financeCancelButton);
        _financeCloseButtonVisuals = BuildVisualState(financeCloseButton);
        _taskDecisionButtonsRect = taskDecisionButtons != null
            ? taskDecisionButtons.GetComponent<RectTransform>()
            : null;
        _taskDecisionButtonsLayoutElement = taskDecisionButtons != null
            ? taskDecisionButtons.GetComponent<LayoutElement>()
            : null;
        _taskActivateButtonVisuals =
            BuildVisualState(GetTaskButtonComponent(taskActivateButton, taskActivateUnityButton));
        _taskFinanceButtonVisuals = BuildVisualState(GetTaskButtonComponent(taskFinanceButton, taskFinanceUnityButton));
        _taskCancelButtonVisuals = BuildVisualState(GetTaskButtonComponent(taskCancelButton, taskCancelUnityButton));
        _taskCloseButtonVisuals = BuildVisualState(GetTaskButtonComponent(taskCloseButton, taskCloseUnityButton));
    }

    /// <summary>
    /// Search order: canvasRoot and its ancestors, including inactive ones, then canvasRoot itself,
    /// then its descendants. GetComponentInParent already checks canvasRoot itself, so the first
    /// step returns the nearest Canvas at or above it.
    /// </summary>
    private Canvas ResolveRootCanvas()
    {
        if (canvasRoot == null)
        {
            return null;
        }

        // The true argument lets the search include inactive objects.
        var canvas = canvasRoot.GetComponentInParent<Canvas>(true);
        if (canvas == null)
        {
            canvas = canvasRoot.GetComponent<Canvas>();
        }

        if (canvas == null)
        {
            canvas = canvasRoot.GetComponentInChildren<Canvas>(true);
        }

        return canvas;
    }

    /// <summary>
    /// Returns canvasRoot's own group, else the first one among its descendants, else a new group
    /// added to canvasRoot. The result is therefore non-null whenever canvasRoot is set.
    /// </summary>
    private CanvasGroup ResolveCanvasGroup()
    {
        if (canvasRoot == null)
        {
            return null;
        }

        var canvasGroup = canvasRoot.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = canvasRoot.GetComponentInChildren<CanvasGroup>(true);
        }

        if (canvasGroup == null)
        {
            canvasGroup = canvasRoot.AddComponent<CanvasGroup>();
        }

        return canvasGroup;
    }

    /// <summary>
    /// Collects canvasRoot's group, then the group on each ancestor from canvasRoot's parent up to
    /// the root canvas, then the root canvas's group, which is added when missing. Example: Canvas
    /// &gt; Panel(CanvasGroup) &gt; canvasRoot gives [canvasRoot group, Panel group, Canvas group].
    /// </summary>
    private void CacheVisibilityCanvasGroups()
    {
        _visibilityCanvasGroups.Clear();
        AddVisibilityCanvasGroup(_canvasGroup);

        if (_rootCanvas != null)
        {
            var rootCanvasGroup = _rootCanvas.GetComponent<CanvasGroup>();
            if (rootCanvasGroup == null)
            {
                rootCanvasGroup = _rootCanvas.gameObject.AddComponent<CanvasGroup>();
            }

            // The loop stops at the root canvas. If that canvas is not an ancestor, the walk goes
            // on to the top of the hierarchy.
            for (var current = canvasRoot != null ? canvasRoot.transform.parent : null; current != null; current = current.parent)
            {
                AddVisibilityCanvasGroup(current.GetComponent<CanvasGroup>());

                if (current == _rootCanvas.transform)
                {
                    break;
                }
            }

            AddVisibilityCanvasGroup(rootCanvasGroup);
        }
    }

    /// <summary>
    /// Skips null entries and duplicates, so the root canvas group is listed once even when the
    /// walk has already added it.
    /// </summary>
    private void AddVisibilityCanvasGroup(CanvasGroup canvasGroup)
    {
        if (canvasGroup != null && !_visibilityCanvasGroups.Contains(canvasGroup))
        {
            _visibilityCanvasGroups.Add(canvasGroup);
        }
    }

    /// <summary>
    /// Forces screen-space overlay. In that mode worldCamera and planeDistance have no effect, and
    /// they are set to fixed values here.
    /// </summary>
    private void EnsureCanvasSetup()
    {
        var canvas = _rootCanvas != null ? _rootCanvas : ResolveRootCanvas();
        if (canvas == null)
        {
            return;
        }

        _rootCanvas = canvas;
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.worldCamera = null;
        canvas.planeDistance = 100f;
    }

    /// <summary>
    /// The EventSystem delivers pointer events to this canvas's UI only through an enabled
    /// GraphicRaycaster on the canvas.
    /// </summary>
    private void EnsureGraphicRaycaster()
    {
        var canvas = _rootCanvas != null ? _rootCanvas : ResolveRootCanvas();
        if (canvas == null)
        {
            return;
        }

        _rootCanvas = canvas;
        var raycaster = canvas.GetComponent<GraphicRaycaster>();
        if (raycaster == null)
        {
            raycaster = canvas.gameObject.AddComponent<GraphicRaycaster>();
        }

        raycaster.enabled = true;
    }

    /// <summary>
    /// Fades in, starts the live view and closes every sub-panel, so no reward, action row,
    /// decision or alert is left over. The task list is not filled here; the previous reset emptied
    /// it, so the caller must call PopulateTaskList.
    /// </summary>
    public virtual void Open()
    {
        SetCanvasVisible(true);
        EnableFarmCamera();
        HideTaskReward();
        HideTaskActionButtons();
        HideDecisionPanel();
        HideAlert();
        ActivateButtons();
    }

    /// <summary>
    /// A non-null texture is shown at once and kept for later opens. Passing null clears the
    /// override, and it hides the view only when there is no camera to fall back on.
    /// </summary>
    public virtual void SetFarmLiveViewTexture(Texture texture)
    {
        _farmLiveViewTextureOverride = texture;

        if (farmLiveView != null && texture != null)
        {
            farmLiveView.texture = texture;
            farmLiveView.gameObject.SetActive(true);
            return;
        }

        if (farmLiveView != null && farmCamera == null)
        {
            farmLiveView.texture = null;
            farmLiveView.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Switches the close button and the default decision buttons back on. The finance buttons are
    /// switched on only by ShowFinanceDecisionPanel.
    /// </summary>
    private void ActivateButtons()
    {
        if (closeButton != null)
        {
            closeButton.SetActive(true);
        }

        if (confirmButton != null)
        {
            confirmButton.SetActive(true);
        }

        if (decisionCancelButton != null)
        {
            decisionCancelButton.SetActive(true);
        }

        if (decisionCloseButton != null)
        {
            decisionCloseButton.SetActive(true);
        }
    }

    public virtual void Close()
    {
        ForceResetState();
    }

    /// <summary>
    /// Immediately stops running coroutines and snaps the view back to its closed state.
    /// </summary>
    public void ForceResetState()
    {
        // Stops a pending delayed alert reveal first, so it cannot show text on a panel that is
        // about to be hidden.
        if (_alertMessageCoroutine != null)
        {
            StopCoroutine(_alertMessageCoroutine);
            _alertMessageCoroutine = null;
        }

        StopDecisionRequirementCycle();

        if (_completionTransitionCoroutine != null)
        {
            StopCoroutine(_completionTransitionCoroutine);
            _completionTransitionCoroutine = null;
        }

        // An interrupted completion routine may have left the MoreMountains fader shown;
        // triggering an immediate fade-out here clears it.
        if (_isTransitioning)
        {
            var fadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInOutCubic);
            MMFadeOutEvent.Trigger(0f, fadeTween, 0, true);
        }

        _isTransitioning = false;

        // Snap UI back to defaults
        HideDecisionPanel();
        HideTaskReward();
        HideTaskActionButtons();
        HideAlert();
        // Hides immediately, so the next Open fades up from alpha 0 and no hide tween is still
        // running.
        SetCanvasVisible(false, true);
        DisableFarmCamera();
        // Destroys every spawned tile and empties _spawnedItems, which is also the list
        // PopulateTaskList returned.
        ClearTaskList();
    }

    /// <summary>
    /// When showing, input is switched on at once while alpha rises. When hiding, groups stay
    /// interactive until their tween finishes and its callback turns input and raycasts off. An
    /// immediate change sets alpha, interactable and blocksRaycasts together. With no groups
    /// collected, it falls back to activating or deactivating canvasRoot.
    /// </summary>
    private void SetCanvasVisible(bool isVisible, bool immediate = false)
    {
        if (canvasRoot == null)
        {
            return;
        }

        if (_visibilityCanvasGroups.Count > 0)
        {
            var targetAlpha = isVisible ? 1f : 0f;
            var duration = immediate ? 0f : canvasFadeDuration;

            for (var i = 0; i < _visibilityCanvasGroups.Count; i++)
            {
                var canvasGroup = _visibilityCanvasGroups[i];
                if (canvasGroup == null)
                {
                    continue;
                }

                // Input is switched on before the tween starts, so the view accepts clicks as soon
                // as the fade-in begins.
                if (isVisible)
                {
                    canvasGroup.interactable = true;
                    canvasGroup.blocksRaycasts = true;
                }

                // Cancelling first means a hide that is still in progress cannot run its
                // completion callback and switch input off after a newer show.
                LeanTween.cancel(canvasGroup.gameObject);

                if (duration > 0f)
                {
                    // setIgnoreTimeScale keeps the fade moving while Time.timeScale is 0.
                    LeanTween.alphaCanvas(canvasGroup, targetAlpha, duration)
                             .setEaseOutQuad()
                             .setIgnoreTimeScale(true)
                             .setOnComplete(() =>
                             {
                                 if (!isVisible)
                                 {
                                     canvasGroup.interactable = false;
                                     canvasGroup.blocksRaycasts = false;
                                 }
                             });
                }
                else
                {
                    canvasGroup.alpha = targetAlpha;
                    canvasGroup.interactable = isVisible;
                    canvasGroup.blocksRaycasts = isVisible;
                }
            }

            return;
        }

        // Reached only when no CanvasGroup was collected, for example when Awake found no root
        // canvas.
        canvasRoot.SetActive(isVisible);
    }

    /// <summary>
    /// Priority is the override texture first, then the camera's render texture. With neither,
    /// nothing changes, and the static farmImage keeps whatever UpdateFarmStatus set.
    /// </summary>
    private void EnableFarmCamera()
    {
        if (_farmLiveViewTextureOverride != null)
        {
            if (farmLiveView != null)
            {
                farmLiveView.texture = _farmLiveViewTextureOverride;
                farmLiveView.gameObject.SetActive(true);
            }

            if (farmImage != null)
            {
                farmImage.gameObject.SetActive(false);
            }

            return;
        }

        if (farmCamera == null)
        {
            return;
        }

        if (_farmRenderTexture == null)
        {
            // 16-bit depth buffer. The texture is created once and reused, so renderTextureSize is
            // read only at this moment.
            _farmRenderTexture = new RenderTexture(renderTextureSize.x, renderTextureSize.y, 16);
        }

        farmCamera.targetTexture = _farmRenderTexture;
        farmCamera.enabled = true;

        if (farmLiveView != null)
        {
            farmLiveView.texture = _farmRenderTexture;
            farmLiveView.gameObject.SetActive(true);
        }

        if (farmImage != null)
        {
            farmImage.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Only stops rendering. The camera keeps its target texture, which the next open reuses.
    /// </summary>
    private void DisableFarmCamera()
    {
        if (farmCamera != null)
        {
            farmCamera.enabled = false;
        }
    }

    /// <summary>
    /// Updates the farm status panel with the provided details.
    /// </summary>
    /// <param name="farmName">Name of the farm</param>
    /// <param name="farmLevel">Current level of the farm</param>
    /// <param name="currentYield">Current yield of the farm</param>
    /// <param name="farmSprite">Sprite to display for the farm</param>
    /// <param name="description">Description text for the farm</param>
    public virtual void UpdateFarmStatus(string farmName, int farmLevel, int currentYield, Sprite farmSprite, string description)
    {
        // Example: a currentYield of 250 is shown as "$ 250".
        UpdateFarmStatus(farmName, farmLevel, $"$ {currentYield}", farmSprite, description);
    }

    /// <summary>
    /// Updates the farm status using a preformatted yield label.
    /// </summary>
    public virtual void UpdateFarmStatus(string farmName, int farmLevel, string currentYield, Sprite farmSprite, string description)
    {
        // The dashboard receives the sprite even when the camera view is active.
        _dashboard?.SetPreviewSprite(farmSprite);

        if (farmNameText != null)
        {
            farmNameText.text = farmName;
        }

        if (farmLevelText != null)
        {
            farmLevelText.text = $"Lvl {farmLevel}";
        }

        if (currentYieldText != null)
        {
            currentYieldText.text = currentYield;
        }

        // Sprite only used when camera mode is inactive
        if (farmCamera == null && _farmLiveViewTextureOverride == null && farmImage != null && farmSprite != null)
        {
            // A null sprite leaves the previous image and its visibility unchanged.
            farmImage.sprite = farmSprite;
            farmImage.gameObject.SetActive(true);
        }

        if (farmDescriptionText != null)
        {
            farmDescriptionText.text = description;
        }
    }

    /// <summary>
    /// Spawns a task display item for each task in the list and returns the
    /// instantiated views in the same order. The caller stores these per-task.
    /// </summary>
    /// <param name="tasks">List of tasks to display</param>
    /// <param name="manager">Farm upgrade manager to get task states</param>
    /// <returns>List of instantiated task display item views</returns>
    public virtual List<FarmTaskDisplayTemplate> PopulateTaskList(List<FarmTaskSO> tasks, FarmUpgradeManager manager)
    {
        // Clearing first means repeated calls do not stack rows. Layout setup runs again in case
        // the content could not be found in Awake.
        ClearTaskList();
        EnsureTaskListLayout();

        // A null tasks list or a null manager throws here. An empty list leaves the content empty
        // and returns an empty list.
        foreach (var task in tasks)
        {
            // Tiles go under the scroll content when it exists, otherwise directly under the
            // container.
            var parentTransform = _taskListContent != null ? _taskListContent : taskListContainer;
            var instance = Instantiate(taskItemPrefab, parentTransform);
            instance.gameObject.SetActive(true);

            var state = manager.GetTaskState(task);
            var daysRemaining = manager.GetDaysRemaining(task);
            instance.DisplayTask(task, state, manager, daysRemaining);

            // The layout group sets position and size but not scale, so scale is reset here. The
            // position is zeroed until the forced rebuild below places the tile.
            var tileRect = instance.transform as RectTransform;
            if (tileRect != null)
            {
                tileRect.localScale = Vector3.one;
                tileRect.anchoredPosition = Vector2.zero;
            }

            // With a dashboard, the dashboard also arranges each row after DisplayTask.
            _dashboard?.LayoutRow(instance, manager);

            _spawnedItems.Add(instance);
        }

        // Forced rebuilds make the sizes correct in the same frame, so a ScrollToTaskIndex call
        // right after populating measures real heights.
        if (_taskListContent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_taskListContent);
        }

        var taskListContainerRect = taskListContainer as RectTransform;
        if (taskListContainerRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(taskListContainerRect);
        }

        // Returns the internal list, not a copy.
        return _spawnedItems;
    }

    /// <summary>
    /// The manager may be null; it is passed unchanged to both the dashboard and the reward panel.
    /// </summary>
    public virtual void ShowTaskReward(FarmTaskSO task, int currentPropertyValue, FarmUpgradeManager manager = null)
    {
        SetFarmInfoVisible(true);
        _dashboard?.SetTask(task, currentPropertyValue, manager);

        if (taskRewardPanel != null)
        {
            taskRewardPanel.DisplayTask(task, currentPropertyValue, manager);
        }
    }

    /// <summary>
    /// Keeps all task tiles visible while highlighting the currently focused tile externally.
    /// </summary>
    public virtual void FocusTask(FarmTaskDisplayTemplate selectedTemplate)
    {
        // The highlight is left to the dashboard. Without one, this only reactivates every tile
        // and rebuilds the layout.
        _dashboard?.Highlight(selectedTemplate);

        for (var i = 0; i < _spawnedItems.Count; i++)
        {
            var item = _spawnedItems[i];
            if (item == null)
            {
                continue;
            }

            item.gameObject.SetActive(true);
        }

        if (_taskListContent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_taskListContent);
        }
    }

    /// <summary>
    /// Same as FocusTask but without any highlight.
    /// </summary>
    public virtual void ShowAllTasks()
    {
        for (var i = 0; i < _spawnedItems.Count; i++)
        {
            var item = _spawnedItems[i];
            if (item == null)
            {
                continue;
            }

            item.gameObject.SetActive(true);
        }

        if (_taskListContent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_taskListContent);
        }
    }

    /// <summary>
    /// Clears the dashboard's task state and hides the reward panel, leaving farm info visible.
    /// </summary>
    public virtual void HideTaskReward()
    {
        _dashboard?.ClearTask();
        if (taskRewardPanel != null)
        {
            taskRewardPanel.Hide();
        }

        SetFarmInfoVisible(true);
    }

    /// <summary>
    /// Activate appears for an Available task the player can afford; Finance for an Available task
    /// that can be financed; Cancel for Available or InProgress; Close always. Example: Available,
    /// canAfford false, canFinance true, with a finance button assigned, shows Finance, Cancel and
    /// Close.
    /// </summary>
    public virtual void ShowTaskActionButtons(
        FarmTaskDisplayTemplate selectedTemplate,
        FarmTaskState state,
        bool canAfford,
        bool canFinance = false)
    {
        if (taskDecisionButtons == null)
        {
            return;
        }

        // The dashboard positions the row itself. Otherwise the row moves below the selected tile
        // and gets a fixed height.
        if (_dashboard != null)
        {
            _dashboard.LayoutActions();
        }
        else
        {
            PlaceTaskActionButtonsAfter(selectedTemplate);
            ConfigureTaskActionButtonsLayout();
        }

        taskDecisionButtons.SetActive(true);

        // When no finance button exists, Activate also appears if financing is possible, so that
        // path can still be reached.
        var financeButtonMissing = !HasTaskButton(taskFinanceButton, taskFinanceUnityButton);
        // Example: Available, canAfford false, canFinance true, and no finance button gives
        // showActivateButton true.
        var showActivateButton = state == FarmTaskState.Available && (canAfford || (financeButtonMissing && canFinance));
        var showFinanceButton = state == FarmTaskState.Available && canFinance;
        // Completed or other states get only the Close button.
        var showCancelButton = state == FarmTaskState.Available || state == FarmTaskState.InProgress;

        SetTaskButtonState(
            taskActivateButton,
            taskActivateUnityButton,
            showActivateButton);

        SetTaskButtonState(
            taskFinanceButton,
            taskFinanceUnityButton,
            showFinanceButton);

        SetTaskButtonState(
            taskCancelButton,
            taskCancelUnityButton,
            showCancelButton);

        SetTaskButtonState(
            taskCloseButton,
            taskCloseUnityButton,
            true);

        // Availability requires the button to be active in the hierarchy and enabled, so the count
        // can be zero when buttons are missing or inactive.
        if (GetAvailableTaskActionButtons().Length == 0)
        {
            HideTaskActionButtons();
            return;
        }

        // Focuses the first available button in the order Activate, Finance, Cancel, Close.
        RefreshTaskButtonVisuals(GetDefaultFocusedTaskActionButton());

        if (_dashboard == null && _taskListContent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_taskListContent);

            // The newly visible action row changes content height. Keep the
            // action buttons in view when possible instead of clipping them.
            if (_taskListScrollRect != null)
            {
                // Applies the pending layout, so the ScrollRect sees the new content height before
                // its position is set.
                Canvas.ForceUpdateCanvases();
                _taskListScrollRect.StopMovement();
                // A normalized position of 0 is the bottom end of the scroll range.
                _taskListScrollRect.verticalNormalizedPosition = 0f;
            }
        }
    }

    /// <summary>
    /// Rebuilds the list because removing the row changes the content height.
    /// </summary>
    public virtual void HideTaskActionButtons()
    {
        if (taskDecisionButtons != null)
        {
            taskDecisionButtons.SetActive(false);
        }

        if (_taskListContent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_taskListContent);
        }
    }

    /// <summary>
    /// Based on activeSelf, so it can be true while the canvas is faded out.
    /// </summary>
    public bool AreTaskActionButtonsVisible =>
        taskDecisionButtons != null && taskDecisionButtons.activeSelf;

    /// <summary>
    /// Lets a listener tell whether a clicked sender belongs to the action row. IsChildOf also
    /// matches the row's own transform.
    /// </summary>
    public bool ContainsTaskActionButtonSender(BaseElementInteractable sender)
    {
        return taskDecisionButtons != null &&
               sender != null &&
               sender.transform.IsChildOf(taskDecisionButtons.transform);
    }

    /// <summary>
    /// Default-mode confirmation: leaves finance mode, switches the buttons on, pops the panel in,
    /// and focuses Confirm with the glove. With showRequirements false, every requirement container
    /// is hidden. Otherwise the cost text and the first valid material are filled in, and when both
    /// exist a coroutine alternates between them.
    /// </summary>
    public virtual void ShowDecisionPanel(
        FarmTaskSO task,
        string title,
        FarmUpgradeManager manager,
        bool showRequirements = true)
    {
        SetFinanceDecisionMode(false);
        _dashboard?.ShowConfirmation(task, title, manager, showRequirements);

        if (confirmButton != null)
        {
            confirmButton.SetActive(true);
        }

        if (decisionCancelButton != null)
        {
            decisionCancelButton.SetActive(true);
        }

        if (decisionCloseButton != null)
        {
            decisionCloseButton.SetActive(true);
        }

        if (decisionPanel != null)
        {
            decisionPanel.SetActive(true);
            AnimatePanelIn(decisionPanel);
        }

        if (decisionTitleText != null)
        {
            decisionTitleText.text = title;
        }

        SetDecisionGloveVisible(true);
        RefreshDecisionButtonVisuals(confirmButton);
        // The glove is placed after the panel is active, because the move reads the button's world
        // corners.
        MoveDecisionGloveTo(confirmButton);

        // The cycle is stopped first; left running, it would show the containers again on its next
        // step.
        if (!showRequirements)
        {
            StopDecisionRequirementCycle();

            if (decisionRequirementContainer != null)
            {
                decisionRequirementContainer.SetActive(false);
            }

            if (decisionCoinContainer != null)
            {
                decisionCoinContainer.SetActive(false);
            }

            if (decisionItemContainer != null)
            {
                decisionItemContainer.SetActive(false);
            }

            return;
        }

        // A cycle left over from a previous task is stopped before the new values are written.
        StopDecisionRequirementCycle();

        FarmTaskMaterial decisionMaterial = null;
        // Both flags are false for a null task, in which case no requirement is shown.
        var hasCoins = task != null && task.HasCoinRequirement();
        var hasItems = task != null && task.TryGetFirstValidMaterial(out decisionMaterial);

        if (decisionCostText != null && hasCoins)
        {
            decisionCostText.text = manager != null ? manager.FormatTaskCost(task) : task.coinsCost.ToString();
        }

        if (hasItems)
        {
            // Without a manager the owned quantity is 0, so the label reads, for example, "0/5".
            var ownedQuantity = manager != null ? manager.GetOwnedMaterialQuantity(decisionMaterial) : 0;

            if (decisionItemIcon != null)
            {
                decisionItemIcon.sprite = decisionMaterial.item.Icon;
            }

            if (decisionItemNameText != null)
            {
                decisionItemNameText.text = decisionMaterial.item.ItemName;
            }

            if (decisionItemQuantityText != null)
            {
                decisionItemQuantityText.text = $"{ownedQuantity}/{decisionMaterial.quantity}";
            }
        }

        // At first, coins show when present, and items show only when there are no coins. Example:
        // coins and items show the coin first, then the cycle swaps them.
        ApplyDecisionRequirementVisibility(hasCoins, hasItems, hasCoins, !hasCoins && hasItems);

        if (hasCoins && hasItems)
        {
            // Runs until the next show, hide, reset or destroy stops it.
            _decisionRequirementCycleCoroutine = StartCoroutine(CycleDecisionRequirementVisibility());
        }
    }

    /// <summary>
    /// Finance-mode counterpart. There is no requirement display, and focus starts on the finance
    /// confirm button.
    /// </summary>
    public virtual void ShowFinanceDecisionPanel(string termsText, string totalCostText)
    {
        SetFinanceDecisionMode(true);
        // The dashboard gets the text version here; the task-based overload then calls ShowFinance
        // again with the full quote.
        _dashboard?.ShowFinance(termsText, totalCostText);
        StopDecisionRequirementCycle();

        if (financeConfirmButton != null)
        {
            financeConfirmButton.SetActive(true);
        }

        if (financeCancelButton != null)
        {
            financeCancelButton.SetActive(true);
        }

        if (financeCloseButton != null)
        {
            financeCloseButton.SetActive(true);
        }

        if (decisionPanel != null)
        {
            decisionPanel.SetActive(true);
            AnimatePanelIn(decisionPanel);
        }

        if (financeTermsText != null)
        {
            financeTermsText.text = termsText;
        }

        if (financeTotalCostText != null)
        {
            financeTotalCostText.text = totalCostText;
        }

        SetDecisionGloveVisible(true);
        RefreshDecisionButtonVisuals(financeConfirmButton);
        MoveDecisionGloveTo(financeConfirmButton);
    }

    /// <summary>
    /// The total is quote.TotalDebt.ToString() with no formatting. A null manager throws.
    /// </summary>
    public virtual void ShowFinanceDecisionPanel(FarmTaskSO task, FarmUpgradeManager manager, TaskFinancingQuote quote)
    {
        ShowFinanceDecisionPanel(manager.GetTaskFinancingOfferText(task), quote.TotalDebt.ToString());
        _dashboard?.ShowFinance(task, manager, quote);
    }

    /// <summary>
    /// Only the dashboard shows this summary; without one, the call has no effect.
    /// </summary>
    public void UpdatePropertySummary(int valuation, int completed, int total)
    {
        _dashboard?.SetSummary(valuation, completed, total);
    }

    /// <summary>
    /// Finance mode is entered only when the finance root exists. Whenever the roots exist, they
    /// are set to opposite states.
    /// </summary>
    private void SetFinanceDecisionMode(bool isFinanceMode)
    {
        _isFinanceDecisionMode = isFinanceMode && financeDecisionRoot != null;

        if (financeDecisionRoot != null)
        {
            financeDecisionRoot.SetActive(_isFinanceDecisionMode);
        }

        if (defaultDecisionRoot != null)
        {
            defaultDecisionRoot.SetActive(!_isFinanceDecisionMode);
        }
    }

    /// <summary>
    /// The glove is hidden before finance mode is left, so the glove of the mode that was showing
    /// is the one hidden.
    /// </summary>
    public virtual void HideDecisionPanel()
    {
        StopDecisionRequirementCycle();
        SetDecisionGloveVisible(false);
        SetFinanceDecisionMode(false);

        if (decisionPanel != null)
        {
            decisionPanel.SetActive(false);
        }
    }

    /// <summary>
    /// The brand is applied after ShowAlert, because ShowAlert clears the authority logo.
    /// </summary>
    public void ShowFinancingAlert(string title, string message)
    {
        ShowAlert(title, message);
        SetFinancingAlertBrand();
    }

    public void SetFinancingDecisionBrand()
    {
        _dashboard?.SetFallbackFinanceBrand(true);
    }

    /// <summary>
    /// Uses the dashboard's bank logo, or null when there is no dashboard, and then refreshes the
    /// alert layout.
    /// </summary>
    private void SetFinancingAlertBrand()
    {
        _alertLayout?.SetAuthorityLogo(_dashboard != null ? _dashboard.BankLogo : null);
        _alertLayout?.Refresh(true);
    }

    /// <summary>
    /// Stops any pending delayed reveal, restores the default sections, creates the FarmAlertLayout
    /// on first use, clears the logo, writes the title and message, and pops the panel in. With
    /// delayMessage and a non-empty message, the text is hidden through the layout and revealed
    /// after alertMessageDelay seconds.
    /// </summary>
    public virtual void ShowAlert(string title, string message, bool delayMessage = false)
    {
        if (_alertMessageCoroutine != null)
        {
            StopCoroutine(_alertMessageCoroutine);
            _alertMessageCoroutine = null;
        }

        // Restores the default sections first, so state from a previous alert does not carry over.
        ConfigureDefaultAlertSections();

        if (alertPanel != null)
        {
            alertPanel.SetActive(true);
            if (_alertLayout == null)
            {
                _alertLayout = alertPanel.GetComponent<FarmAlertLayout>();
                if (_alertLayout == null)
                {
                    _alertLayout = alertPanel.AddComponent<FarmAlertLayout>();
                }

                // Runs once for the life of the view; later changes to these references are not
                // picked up.
                _alertLayout.Initialize(alertTitleText, alertMessageText,
                    alertDescriptionContainer != null ? alertDescriptionContainer.transform as RectTransform : null,
                    alertCloseButton);
            }
        }

        _alertLayout?.SetAuthorityLogo(null);

        if (alertTitleText != null)
        {
            alertTitleText.text = title;
        }

        if (alertMessageText != null)
        {
            // A null message becomes empty. The text object is switched on here, and from then on
            // the layout controls whether it is shown.
            alertMessageText.text = message ?? string.Empty;
            alertMessageText.gameObject.SetActive(true);
            _alertLayout?.SetMessageVisible(!delayMessage || string.IsNullOrEmpty(message));
            // Lets text and layout sizes settle before the layout refresh measures them.
            Canvas.ForceUpdateCanvases();
            _alertLayout?.Refresh(true);

            // An empty message is shown at once, so no reveal coroutine is started for it.
            if (delayMessage && !string.IsNullOrEmpty(message))
            {
                _alertMessageCoroutine = StartCoroutine(ShowAlertMessageDelayed());
            }
        }

        // Also runs when alertPanel is null; AnimatePanelIn returns early in that case.
        AnimatePanelIn(alertPanel);
    }

    /// <summary>
    /// The realtime wait lets a paused game still reveal the message.
    /// </summary>
    private IEnumerator ShowAlertMessageDelayed()
    {
        yield return new WaitForSecondsRealtime(alertMessageDelay);

        _alertLayout?.SetMessageVisible(true);
        _alertMessageCoroutine = null;
    }

    /// <summary>
    /// The direction is passed on unchanged. The call has no effect before the first alert creates
    /// the layout.
    /// </summary>
    public void ScrollAlert(int direction)
    {
        _alertLayout?.Scroll(direction);
    }

    /// <summary>
    /// Stops the delayed reveal so a hidden alert is not changed later, then restores the default
    /// sections for the next alert.
    /// </summary>
    public virtual void HideAlert()
    {
        if (_alertMessageCoroutine != null)
        {
            StopCoroutine(_alertMessageCoroutine);
            _alertMessageCoroutine = null;
        }

        if (alertPanel != null)
        {
            alertPanel.SetActive(false);
        }

        ConfigureDefaultAlertSections();
    }

    public void PlayCompletionTransition(string title, string message, Action onWorldEffectsReady)
    {
        PlayCompletionTransition(title, message, onWorldEffectsReady, false);
    }

    /// <summary>
    /// A running sequence is stopped and replaced by a new one.
    /// </summary>
    public void PlayCompletionTransition(string title, string message, Action onWorldEffectsReady, bool financed)
    {
        if (_completionTransitionCoroutine != null)
        {
            StopCoroutine(_completionTransitionCoroutine);
        }

        _completionTransitionCoroutine = StartCoroutine(CompletionTransitionRoutine(title, message, onWorldEffectsReady, financed));
    }

    /// <summary>
    /// Listeners can check these to ignore input during the completion sequence or while a panel is
    /// open.
    /// </summary>
    public bool IsTransitioning => _isTransitioning;
    public bool IsDecisionPanelOpen => decisionPanel != null && decisionPanel.activeSelf;
    public bool IsAlertVisible => alertPanel != null && alertPanel.activeSelf;

    /// <summary>
    /// Timeline with the defaults 0.2 and 1.2: at t=0 the fade in starts; at t=0.2
    /// onWorldEffectsReady runs behind the fader; at t=1.4 the fade out starts; at t=1.6 the alert
    /// opens with a delayed message, which appears at t=3.1. All waits are realtime.
    /// </summary>
    private IEnumerator CompletionTransitionRoutine(string title, string message, Action onWorldEffectsReady, bool financed)
    {
        _isTransitioning = true;
        HideDecisionPanel();
        HideTaskReward();

        var fadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInOutCubic);
        MMFadeInEvent.Trigger(panelFadeDuration, fadeTween);

        yield return new WaitForSecondsRealtime(panelFadeDuration);

        onWorldEffectsReady?.Invoke();
        yield return new WaitForSecondsRealtime(completionHoldDuration);

        MMFadeOutEvent.Trigger(panelFadeDuration, fadeTween);

        yield return new WaitForSecondsRealtime(panelFadeDuration);
        // Always uses a delayed message, so the text appears alertMessageDelay seconds after the
        // panel.
        ShowAlert(title, message, true);
        if (financed)
        {
            SetFinancingAlertBrand();
        }

        // Reset only when the routine reaches its end. If it is stopped early, ForceResetState
        // clears the flag and the fade.
        _isTransitioning = false;
        _completionTransitionCoroutine = null;
    }

    /// <summary>
    /// Pop-in from 0.9 scale and alpha 0 to full size and alpha 1 over panelFadeDuration unscaled
    /// seconds. Existing tweens are cancelled first, so a repeated show restarts cleanly.
    /// </summary>
    private void AnimatePanelIn(GameObject panel)
    {
        if (panel == null)
        {
            return;
        }

        var rect = panel.GetComponent<RectTransform>();
        if (rect == null)
        {
            return;
        }

        LeanTween.cancel(panel);

        // Starting scale 0.9: the panel grows the last tenth of its size during the tween.
        rect.localScale = Vector3.one * 0.9f;

        var canvasGroup = panel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = panel.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = 0f;

        LeanTween.scale(panel, Vector3.one, panelFadeDuration)
                 .setEaseOutQuad()
                 .setIgnoreTimeScale(true);

        LeanTween.alphaCanvas(canvasGroup, 1f, panelFadeDuration)
                 .setIgnoreTimeScale(true);
    }

    /// <summary>
    /// Without a dashboard, the action row is put back under the list content before the tiles are
    /// destroyed.
    /// </summary>
    private void ClearTaskList()
    {
        _dashboard?.ClearRows();

        if (_dashboard == null && taskDecisionButtons != null && _taskListContent != null &&
            taskDecisionButtons.transform.parent != _taskListContent)
        {
            taskDecisionButtons.transform.SetParent(_taskListContent, false);
        }

        foreach (var item in _spawnedItems)
        {
            if (item != null)
            {
                // Destroy takes effect at the end of the frame, so the old tiles still exist for
                // the rest of this frame.
                Destroy(item.gameObject);
            }
        }

        _spawnedItems.Clear();
    }

    /// <summary>
    /// The outer container shows when either requirement exists. Each child needs both its
    /// requirement and its show flag.
    /// </summary>
    private void ApplyDecisionRequirementVisibility(bool hasCoins, bool hasItems, bool showCoin, bool showItem)
    {
        if (decisionRequirementContainer != null)
        {
            decisionRequirementContainer.SetActive(hasCoins || hasItems);
        }

        if (decisionCoinContainer != null)
        {
            decisionCoinContainer.SetActive(hasCoins && showCoin);
        }

        if (decisionItemContainer != null)
        {
            decisionItemContainer.SetActive(hasItems && showItem);
        }
    }

    /// <summary>
    /// Alternates between coin and item every 1.5 scaled seconds, so it pauses while Time.timeScale
    /// is 0, unlike the realtime alert waits. It is started only when both requirements exist,
    /// which is why it passes true for both.
    /// </summary>
    private IEnumerator CycleDecisionRequirementVisibility()
    {
        var showCoin = true;

        while (true)
        {
            ApplyDecisionRequirementVisibility(true, true, showCoin, !showCoin);
            // The first state shows the coin, and the swap comes after each wait.
            yield return new WaitForSeconds(1.5f);
            showCoin = !showCoin;
        }
    }

    /// <summary>
    /// Has no effect when nothing is running, so it can be called on every show and hide.
    /// </summary>
    private void StopDecisionRequirementCycle()
    {
        if (_decisionRequirementCycleCoroutine == null)
        {
            return;
        }

        StopCoroutine(_decisionRequirementCycleCoroutine);
        _decisionRequirementCycleCoroutine = null;
    }

    /// <summary>
    /// The focused button shows its ButtonActive child, and every other button of both modes shows
    /// ButtonInactive. A null focus leaves all six inactive.
    /// </summary>
    private void RefreshDecisionButtonVisuals(BaseElementInteractable focusedButton)
    {
        SetButtonVisualState(_confirmButtonVisuals, focusedButton == confirmButton);
        SetButtonVisualState(_decisionCancelButtonVisuals, focusedButton == decisionCancelButton);
        SetButtonVisualState(_decisionCloseButtonVisuals, focusedButton == decisionCloseButton);
        SetButtonVisualState(_financeConfirmButtonVisuals, focusedButton == financeConfirmButton);
        SetButtonVisualState(_financeCancelButtonVisuals, focusedButton == financeCancelButton);
        SetButtonVisualState(_financeCloseButtonVisuals, focusedButton == financeCloseButton);
    }

    /// <summary>
    /// The index refers to the active buttons of the current mode, in the order confirm, cancel,
    /// close, and is clamped to range. Example: index 5 with two active buttons focuses the second.
    /// </summary>
    public void FocusDecisionButtonByIndex(int index)
    {
        var availableButtons = GetAvailableDecisionButtons();
        if (availableButtons.Length == 0)
        {
            return;
        }

        var clampedIndex = Mathf.Clamp(index, 0, availableButtons.Length - 1);
        var targetButton = availableButtons[clampedIndex];
        SetDecisionGloveVisible(true);
        MoveDecisionGloveTo(targetButton);
        RefreshDecisionButtonVisuals(targetButton);
    }

    /// <summary>
    /// Only the graphics change; the action row has no glove.
    /// </summary>
    public void FocusTaskActionButtonByIndex(int index)
    {
        var availableButtons = GetAvailableTaskActionButtons();
        if (availableButtons.Length == 0)
        {
            return;
        }

        var clampedIndex = Mathf.Clamp(index, 0, availableButtons.Length - 1);
        RefreshTaskButtonVisuals(availableButtons[clampedIndex]);
    }

    /// <summary>
    /// Clamps the index into the available list, then raises the event for the action the chosen
    /// button belongs to. Example: with Finance hidden the list is [Activate, Cancel, Close], and
    /// index 1 raises OnTaskCancelRequested.
    /// </summary>
    public void TriggerTaskActionButtonByIndex(int index)
    {
        var availableButtons = GetAvailableTaskActionButtons();
        if (availableButtons.Length == 0)
        {
            return;
        }

        var clampedIndex = Mathf.Clamp(index, 0, availableButtons.Length - 1);
        var targetButton = availableButtons[clampedIndex];

        if (IsTaskButton(targetButton, taskActivateButton, taskActivateUnityButton))
        {
            OnTaskActivateRequested?.Invoke();
            return;
        }

        if (IsTaskButton(targetButton, taskFinanceButton, taskFinanceUnityButton))
        {
            OnTaskFinanceRequested?.Invoke();
            return;
        }

        if (IsTaskButton(targetButton, taskCancelButton, taskCancelUnityButton))
        {
            OnTaskCancelRequested?.Invoke();
            return;
        }

        if (IsTaskButton(targetButton, taskCloseButton, taskCloseUnityButton))
        {
            OnTaskCloseButtonsRequested?.Invoke();
        }
    }

    /// <summary>
    /// Counts the same filtered list that the focus and trigger methods index into, so valid
    /// indices run from 0 to this count minus 1.
    /// </summary>
    public int GetAvailableTaskActionButtonCount()
    {
        return GetAvailableTaskActionButtons().Length;
    }

    /// <summary>
    /// Either confirm button raises OnDecisionConfirmed; any other available button raises
    /// OnDecisionDeclined.
    /// </summary>
    public void TriggerDecisionButtonByIndex(int index)
    {
        var availableButtons = GetAvailableDecisionButtons();
        if (availableButtons.Length == 0)
        {
            return;
        }

        var clampedIndex = Mathf.Clamp(index, 0, availableButtons.Length - 1);
        var targetButton = availableButtons[clampedIndex];

        if (targetButton == confirmButton || targetButton == financeConfirmButton)
        {
            OnDecisionConfirmed?.Invoke();
        }
        else
        {
            OnDecisionDeclined?.Invoke();
        }
    }

    public int GetAvailableDecisionButtonCount()
    {
        return GetAvailableDecisionButtons().Length;
    }

    /// <summary>
    /// The current mode decides the set. activeInHierarchy leaves out buttons under an inactive
    /// root or panel, so the list is empty while the panel is hidden.
    /// </summary>
    private BaseElementInteractable[] GetAvailableDecisionButtons()
    {
        var availableButtons = new List<BaseElementInteractable>(3);

        if (_isFinanceDecisionMode)
        {
            if (financeConfirmButton != null && financeConfirmButton.gameObject.activeInHierarchy)
            {
                availableButtons.Add(financeConfirmButton);
            }

            if (financeCancelButton != null && financeCancelButton.gameObject.activeInHierarchy)
            {
                availableButtons.Add(financeCancelButton);
            }

            if (financeCloseButton != null && financeCloseButton.gameObject.activeInHierarchy)
            {
                availableButtons.Add(financeCloseButton);
            }

            return availableButtons.ToArray();
        }

        if (confirmButton != null && confirmButton.gameObject.activeInHierarchy)
        {
            availableButtons.Add(confirmButton);
        }

        if (decisionCancelButton != null && decisionCancelButton.gameObject.activeInHierarchy)
        {
            availableButtons.Add(decisionCancelButton);
        }

        if (decisionCloseButton != null && decisionCloseButton.gameObject.activeInHierarchy)
        {
            availableButtons.Add(decisionCloseButton);
        }

        return availableButtons.ToArray();
    }

    /// <summary>
    /// Switches the two graphics to opposite states; a missing graphic is skipped.
    /// </summary>
    private void SetButtonVisualState(ButtonVisualState visualState, bool showActive)
    {
        if (visualState == null)
        {
            return;
        }

        if (visualState.ActiveGraphic != null)
        {
            visualState.ActiveGraphic.SetActive(showActive);
        }

        if (visualState.InactiveGraphic != null)
        {
            visualState.InactiveGraphic.SetActive(!showActive);
        }
    }

    /// <summary>
    /// Uses Transform.Find with a plain name, so only direct children named ButtonActive or
    /// ButtonInactive are found.
    /// </summary>
    private ButtonVisualState BuildVisualState(Component button)
    {
        if (button == null)
        {
            return null;
        }

        return new ButtonVisualState
        {
            ActiveGraphic = FindChild(button.transform, "ButtonActive"),
            InactiveGraphic = FindChild(button.transform, "ButtonInactive")
        };
    }

    /// <summary>
    /// Clicks go to the uGUI Button when one is present and otherwise to the interactable, so one
    /// click raises its event once. Hover handlers go on the interactables either way.
    /// </summary>
    private void RegisterTaskButtonCallbacks()
    {
        // ??= creates each lambda only once, so Unregister later removes the same delegate.
        _taskActivateUnityAction ??= () => HandleTaskActivateClicked(null);
        _taskFinanceUnityAction ??= () => HandleTaskFinanceClicked(null);
        _taskCancelUnityAction ??= () => HandleTaskCancelClicked(null);
        _taskCloseUnityAction ??= () => HandleTaskCloseClicked(null);

        // Each of these is skipped for an action that also has a uGUI Button.
        RegisterTaskButtonCallback(taskActivateButton, taskActivateUnityButton, HandleTaskActivateClicked);
        RegisterTaskButtonCallback(taskFinanceButton, taskFinanceUnityButton, HandleTaskFinanceClicked);
        RegisterTaskButtonCallback(taskCancelButton, taskCancelUnityButton, HandleTaskCancelClicked);
        RegisterTaskButtonCallback(taskCloseButton, taskCloseUnityButton, HandleTaskCloseClicked);

        RegisterUnityTaskButtonCallback(taskActivateUnityButton, _taskActivateUnityAction);
        RegisterUnityTaskButtonCallback(taskFinanceUnityButton, _taskFinanceUnityAction);
        RegisterUnityTaskButtonCallback(taskCancelUnityButton, _taskCancelUnityAction);
        RegisterUnityTaskButtonCallback(taskCloseUnityButton, _taskCloseUnityAction);

        // Hover only refreshes the graphics; it raises no action event.
        RegisterTaskButtonHoverCallback(taskActivateButton);
        RegisterTaskButtonHoverCallback(taskFinanceButton);
        RegisterTaskButtonHoverCallback(taskCancelButton);
        RegisterTaskButtonHoverCallback(taskCloseButton);
    }

    private void UnregisterTaskButtonCallbacks()
    {
        UnregisterTaskButtonCallback(taskActivateButton, taskActivateUnityButton, HandleTaskActivateClicked);
        UnregisterTaskButtonCallback(taskFinanceButton, taskFinanceUnityButton, HandleTaskFinanceClicked);
        UnregisterTaskButtonCallback(taskCancelButton, taskCancelUnityButton, HandleTaskCancelClicked);
        UnregisterTaskButtonCallback(taskCloseButton, taskCloseUnityButton, HandleTaskCloseClicked);

        UnregisterUnityTaskButtonCallback(taskActivateUnityButton, _taskActivateUnityAction);
        UnregisterUnityTaskButtonCallback(taskFinanceUnityButton, _taskFinanceUnityAction);
        UnregisterUnityTaskButtonCallback(taskCancelUnityButton, _taskCancelUnityAction);
        UnregisterUnityTaskButtonCallback(taskCloseUnityButton, _taskCloseUnityAction);

        UnregisterTaskButtonHoverCallback(taskActivateButton);
        UnregisterTaskButtonHoverCallback(taskFinanceButton);
        UnregisterTaskButtonHoverCallback(taskCancelButton);
        UnregisterTaskButtonHoverCallback(taskCloseButton);
    }

    /// <summary>
    /// Skipped when a uGUI Button is present, because that button then handles the click.
    /// </summary>
    private void RegisterTaskButtonCallback(
        BaseElementInteractable button,
        UnityEngine.UI.Button unityButton,
        BaseElementInteractable.ButtonClickedHandler handler)
    {
        if (button == null || unityButton != null)
        {
            return;
        }

        button.OnButtonClicked += handler;
    }

    private void UnregisterTaskButtonCallback(
        BaseElementInteractable button,
        UnityEngine.UI.Button unityButton,
        BaseElementInteractable.ButtonClickedHandler handler)
    {
        if (button == null || unityButton != null)
        {
            return;
        }

        button.OnButtonClicked -= handler;
    }

    /// <summary>
    /// A null button or handler is skipped.
    /// </summary>
    private void RegisterUnityTaskButtonCallback(
        UnityEngine.UI.Button button,
        UnityAction handler)
    {
        if (button == null || handler == null)
        {
            return;
        }

        button.onClick.AddListener(handler);
    }

    private void UnregisterUnityTaskButtonCallback(
        UnityEngine.UI.Button button,
        UnityAction handler)
    {
        if (button == null || handler == null)
        {
            return;
        }

        button.onClick.RemoveListener(handler);
    }

    private void RegisterTaskButtonHoverCallback(BaseElementInteractable button)
    {
        if (button == null)
        {
            return;
        }

        button.OnButtonHoverEntered += HandleTaskButtonHoverEntered;
    }

    private void UnregisterTaskButtonHoverCallback(BaseElementInteractable button)
    {
        if (button == null)
        {
            return;
        }

        button.OnButtonHoverEntered -= HandleTaskButtonHoverEntered;
    }

    private void HandleTaskActivateClicked(BaseElementInteractable sender)
    {
        OnTaskActivateRequested?.Invoke();
    }

    private void HandleTaskFinanceClicked(BaseElementInteractable sender)
    {
        OnTaskFinanceRequested?.Invoke();
    }

    private void HandleTaskCancelClicked(BaseElementInteractable sender)
    {
        OnTaskCancelRequested?.Invoke();
    }

    private void HandleTaskCloseClicked(BaseElementInteractable sender)
    {
        OnTaskCloseButtonsRequested?.Invoke();
    }

    /// <summary>
    /// Passes the hovered interactable as the focus; IsTaskButton decides which action it matches.
    /// </summary>
    private void HandleTaskButtonHoverEntered(BaseElementInteractable hoveredButton)
    {
        RefreshTaskButtonVisuals(hoveredButton);
    }

    /// <summary>
    /// Activate shows as active when it is focused or when none of the other three is, so a null or
    /// unknown focus falls back to Activate.
    /// </summary>
    private void RefreshTaskButtonVisuals(Component focusedButton)
    {
        var isActivateFocused = IsTaskButton(focusedButton, taskActivateButton, taskActivateUnityButton);
        var isFinanceFocused = IsTaskButton(focusedButton, taskFinanceButton, taskFinanceUnityButton);
        var isCancelFocused = IsTaskButton(focusedButton, taskCancelButton, taskCancelUnityButton);
        var isCloseFocused = IsTaskButton(focusedButton, taskCloseButton, taskCloseUnityButton);

        if (HasTaskButton(taskActivateButton, taskActivateUnityButton))
        {
            SetButtonVisualState(_taskActivateButtonVisuals,
                isActivateFocused || (!isFinanceFocused && !isCancelFocused && !isCloseFocused));
        }

        if (HasTaskButton(taskFinanceButton, taskFinanceUnityButton))
        {
            SetButtonVisualState(_taskFinanceButtonVisuals, isFinanceFocused);
        }

        if (HasTaskButton(taskCancelButton, taskCancelUnityButton))
        {
            SetButtonVisualState(_taskCancelButtonVisuals, isCancelFocused);
        }

        if (HasTaskButton(taskCloseButton, taskCloseUnityButton))
        {
            SetButtonVisualState(_taskCloseButtonVisuals, isCloseFocused);
        }
    }

    /// <summary>
    /// Null when no action is available.
    /// </summary>
    private Component GetDefaultFocusedTaskActionButton()
    {
        var availableButtons = GetAvailableTaskActionButtons();
        return availableButtons.Length > 0 ? availableButtons[0] : null;
    }

    /// <summary>
    /// Fixed order Activate, Finance, Cancel, Close. After filtering, the focus and trigger methods
    /// index into this order.
    /// </summary>
    private Component[] GetAvailableTaskActionButtons()
    {
        var availableButtons = new List<Component>(4);

        AddAvailableTaskButton(availableButtons, taskActivateButton, taskActivateUnityButton);
        AddAvailableTaskButton(availableButtons, taskFinanceButton, taskFinanceUnityButton);
        AddAvailableTaskButton(availableButtons, taskCancelButton, taskCancelUnityButton);
        AddAvailableTaskButton(availableButtons, taskCloseButton, taskCloseUnityButton);

        return availableButtons.ToArray();
    }

    /// <summary>
    /// Available means active in the hierarchy and, for a uGUI Button, interactable; an action with
    /// only an interactable must report IsActive.
    /// </summary>
    private void AddAvailableTaskButton(
        List<Component> buttons,
        BaseElementInteractable interactable,
        UnityEngine.UI.Button unityButton)
    {
        var component = GetTaskButtonComponent(interactable, unityButton);
        if (component == null || !component.gameObject.activeInHierarchy)
        {
            return;
        }

        // When a uGUI Button exists, only its interactable flag counts, and the interactable's
        // IsActive is ignored.
        if (unityButton != null)
        {
            if (!unityButton.interactable)
            {
                return;
            }
        }
        else if (interactable != null && !interactable.IsActive)
        {
            return;
        }

        buttons.Add(component);
    }

    /// <summary>
    /// The uGUI Button takes precedence when both exist.
    /// </summary>
    private Component GetTaskButtonComponent(
        BaseElementInteractable interactable,
        UnityEngine.UI.Button unityButton)
    {
        if (unityButton != null)
        {
            return unityButton;
        }

        return interactable;
    }

    private bool HasTaskButton(BaseElementInteractable interactable, UnityEngine.UI.Button unityButton)
    {
        return interactable != null || unityButton != null;
    }

    /// <summary>
    /// Compares against the component that counts for the action, which is the uGUI Button when one
    /// is set.
    /// </summary>
    private bool IsTaskButton(
        Component focusedButton,
        BaseElementInteractable interactable,
        UnityEngine.UI.Button unityButton)
    {
        var taskButton = GetTaskButtonComponent(interactable, unityButton);
        return focusedButton != null && taskButton != null && focusedButton == taskButton;
    }

    /// <summary>
    /// With a uGUI Button, the interactable is switched off, and the Button's GameObject and
    /// interactable flag follow isActive. Without one, the interactable's SetActive carries
    /// isActive and its GameObject stays active.
    /// </summary>
    private void SetTaskButtonState(
        BaseElementInteractable interactable,
        UnityEngine.UI.Button unityButton,
        bool isActive)
    {
        var taskButton = GetTaskButtonComponent(interactable, unityButton);
        if (taskButton == null)
        {
            return;
        }

        if (interactable != null)
        {
            // True only when there is no uGUI Button and the action should show.
            interactable.SetActive(unityButton == null && isActive);
        }

        if (unityButton != null)
        {
            taskButton.gameObject.SetActive(isActive);
            unityButton.interactable = isActive;
            return;
        }

        taskButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// Moves the row to sit right after the selected tile in the content's child order, then clamps
    /// the index to the last child.
    /// </summary>
    private void PlaceTaskActionButtonsAfter(FarmTaskDisplayTemplate selectedTemplate)
    {
        if (_taskListContent == null || taskDecisionButtons == null || selectedTemplate == null)
        {
            return;
        }

        if (taskDecisionButtons.transform.parent != _taskListContent)
        {
            taskDecisionButtons.transform.SetParent(_taskListContent, false);
        }

        var selectedSiblingIndex = selectedTemplate.transform.GetSiblingIndex();
        // If the row is above the tile, removing it shifts the tile up by one, so the tile's own
        // index is used. Example: row 1, tile 3 goes to index 3; row 5, tile 3 goes to index 4.
        var desiredSiblingIndex = taskDecisionButtons.transform.GetSiblingIndex() < selectedSiblingIndex
            ? selectedSiblingIndex
            : selectedSiblingIndex + 1;
        taskDecisionButtons.transform.SetSiblingIndex(
            Mathf.Clamp(desiredSiblingIndex, 0, _taskListContent.childCount - 1));

        if (_taskDecisionButtonsRect != null)
        {
            _taskDecisionButtonsRect.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Gives the row a fixed height of at least 104, so the vertical layout reserves space for it.
    /// </summary>
    private void ConfigureTaskActionButtonsLayout()
    {
        if (taskDecisionButtons == null)
        {
            return;
        }

        if (_taskDecisionButtonsLayoutElement == null)
        {
            _taskDecisionButtonsLayoutElement = taskDecisionButtons.GetComponent<LayoutElement>();
        }

        if (_taskDecisionButtonsLayoutElement == null)
        {
            _taskDecisionButtonsLayoutElement = taskDecisionButtons.AddComponent<LayoutElement>();
        }

        // Keeps the list's VerticalLayoutGroup positioning the row among the tiles.
        _taskDecisionButtonsLayoutElement.ignoreLayout = false;

        if (_taskDecisionButtonsRect == null)
        {
            _taskDecisionButtonsRect = taskDecisionButtons.GetComponent<RectTransform>();
        }

        if (_taskDecisionButtonsRect != null)
        {
            var horizontalLayout = taskDecisionButtons.GetComponent<HorizontalLayoutGroup>();
            // Uses the HorizontalLayoutGroup's preferred height when there is one, otherwise the
            // current rect height. Example: 80 becomes 104, and 130 stays 130.
            var actionRowHeight = Mathf.Max(
                104f,
                horizontalLayout != null ? horizontalLayout.preferredHeight : _taskDecisionButtonsRect.rect.height);

            _taskDecisionButtonsLayoutElement.minHeight = actionRowHeight;
            _taskDecisionButtonsLayoutElement.preferredHeight = actionRowHeight;
            _taskDecisionButtonsLayoutElement.flexibleHeight = 0f;
        }
    }

    /// <summary>
    /// Looks up children by name within this GameObject's hierarchy. Except for taskListContainer,
    /// fields are filled only when empty. The task buttons are looked up only once the action row
    /// is known, and the Close button accepts three names, tried in order.
    /// </summary>
    private void AutoResolveRefactoredReferences()
    {
        if (canvasRoot == null)
        {
            canvasRoot = gameObject;
        }

        // When found, this replaces any value set in the Inspector.
        var taskListScrollRectObject = FindChildRecursive(transform, "TaskListScrollRect");
        if (taskListScrollRectObject != null)
        {
            taskListContainer = taskListScrollRectObject.transform;
        }

        if (farmInfoContainer == null)
        {
            farmInfoContainer = FindChildRecursive(transform, "FarmInfoContainer");
        }

        if (taskDecisionButtons == null)
        {
            taskDecisionButtons = FindChildRecursive(transform, "TaskDecisionButtons");
        }

        if (taskDecisionButtons != null)
        {
            ResolveTaskButton(ref taskActivateButton, ref taskActivateUnityButton, "TaskActivate_Button");
            ResolveTaskButton(ref taskFinanceButton, ref taskFinanceUnityButton, "TaskFinance_Button");
            ResolveTaskButton(ref taskCancelButton, ref taskCancelUnityButton, "TaskCancel_Button");
            ResolveTaskButton(
                ref taskCloseButton,
                ref taskCloseUnityButton,
                "TaskClose_Button",
                "TaskCloseButton",
                "CloseTask_Button");
        }
    }

    /// <summary>
    /// Searches under decisionPanel. The default root accepts three names, tried in order. The
    /// finance children are looked up only under a finance root that was found.
    /// </summary>
    private void AutoResolveFinanceDecisionReferences()
    {
        if (decisionPanel == null)
        {
            return;
        }

        var root = decisionPanel.transform;
        if (defaultDecisionRoot == null)
        {
            // The first name found anywhere in the subtree wins.
            defaultDecisionRoot = FindChildRecursive(root, "DefautlDecision", "DefaulDecision", "DefaultDecision");
        }

        if (financeDecisionRoot == null)
        {
            financeDecisionRoot = FindChildRecursive(root, "FinanceTaskDecision");
        }

        if (financeDecisionRoot == null)
        {
            return;
        }

        var financeRoot = financeDecisionRoot.transform;
        if (financeTermsText == null)
        {
            financeTermsText = FindChildComponent<TextMeshProUGUI>(financeRoot, "FinanceTerms_Text");
        }

        if (financeTotalCostText == null)
        {
            financeTotalCostText = FindChildComponent<TextMeshProUGUI>(financeRoot, "FinanceTaskTotalCost_Value");
        }

        if (financeConfirmButton == null)
        {
            financeConfirmButton = FindChildComponent<BaseElementInteractable>(financeRoot, "FinanceTask_YESButton");
        }

        if (financeCancelButton == null)
        {
            financeCancelButton = FindChildComponent<BaseElementInteractable>(financeRoot, "FinanceTask_NOButton");
        }

        if (financeCloseButton == null)
        {
            financeCloseButton = FindChildComponent<BaseElementInteractable>(financeRoot, "FinanceTask_CloseButton");
        }
    }

    /// <summary>
    /// Null when no child has the name or the child lacks the component.
    /// </summary>
    private T FindChildComponent<T>(Transform root, string childName) where T : Component
    {
        var child = FindChildRecursive(root, childName);
        return child != null ? child.GetComponent<T>() : null;
    }

    /// <summary>
    /// Fills whichever slot is empty from the first child matching any of the names. If that child
    /// has only one of the two components, the other slot stays null. Does nothing when both slots
    /// are already set.
    /// </summary>
    private void ResolveTaskButton(
        ref BaseElementInteractable interactable,
        ref UnityEngine.UI.Button unityButton,
        params string[] names)
    {
        if ((interactable != null && unityButton != null) || taskDecisionButtons == null)
        {
            return;
        }

        var child = FindChildRecursive(taskDecisionButtons.transform, names);
        if (child == null)
        {
            return;
        }

        if (interactable == null)
        {
            interactable = child.GetComponent<BaseElementInteractable>();
        }

        if (unityButton == null)
        {
            unityButton = child.GetComponent<UnityEngine.UI.Button>();
        }
    }

    /// <summary>
    /// Transform.Find treats a name containing slashes as a path; the plain names used here match
    /// direct children only.
    /// </summary>
    private GameObject FindChild(Transform parent, string childName)
    {
        if (parent == null)
        {
            return null;
        }

        var child = parent.Find(childName);
        return child != null ? child.gameObject : null;
    }

    private void SetFarmInfoVisible(bool isVisible)
    {
        if (farmInfoContainer != null)
        {
            farmInfoContainer.SetActive(isVisible);
        }
    }

    /// <summary>
    /// Searches the alert panel, or this whole object when there is no panel. For each field, the
    /// first name in the list that matches wins.
    /// </summary>
    private void AutoResolveAlertReferences()
    {
        var alertRoot = alertPanel != null ? alertPanel.transform : transform;

        if (loanSharkAlertRoot == null)
        {
            loanSharkAlertRoot = FindChildRecursive(
                alertRoot,
                "ElFixerAlert",
                "LoanSharkAlert",
                "LoanSharkSection",
                "DebtAlert");
        }

        // The message text counts as the default message section unless another object is
        // assigned.
        if (defaultAlertMessageObject == null && alertMessageText != null)
        {
            defaultAlertMessageObject = alertMessageText.gameObject;
        }

        if (alertDescriptionContainer == null)
        {
            alertDescriptionContainer = FindChildRecursive(
                alertRoot,
                "AlertDescription",
                "AlertDescriptionContainer",
                "TaskDescriptionContainer",
                "DescriptionContainer");
        }
    }

    /// <summary>
    /// Default layout: hides the loanSharkAlertRoot section and shows the message and the
    /// description.
    /// </summary>
    private void ConfigureDefaultAlertSections()
    {
        if (loanSharkAlertRoot != null)
        {
            loanSharkAlertRoot.SetActive(false);
        }

        if (defaultAlertMessageObject != null)
        {
            defaultAlertMessageObject.SetActive(true);
        }

        if (alertDescriptionContainer != null)
        {
            alertDescriptionContainer.SetActive(true);
        }
    }

    /// <summary>
    /// Each name is tried in turn over the whole subtree, so an earlier name found deep down beats
    /// a later name found near the top.
    /// </summary>
    private GameObject FindChildRecursive(Transform parent, params string[] childNames)
    {
        if (parent == null || childNames == null)
        {
            return null;
        }

        for (var i = 0; i < childNames.Length; i++)
        {
            var child = FindChildRecursive(parent, childNames[i]);
            if (child != null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first, checking the parent before its children in child order, and including the
    /// starting transform itself.
    /// </summary>
    private GameObject FindChildRecursive(Transform parent, string childName)
    {
        if (parent == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        if (parent.name == childName)
        {
            return parent.gameObject;
        }

        for (var i = 0; i < parent.childCount; i++)
        {
            var child = FindChildRecursive(parent.GetChild(i), childName);
            if (child != null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Places the glove to the left of the button and centred on it vertically. x is the midpoint
    /// of the button's left edge, minus half the glove's world width, plus offset.x times its world
    /// scale. Example: left edge at 300, a glove 40 wide at scale 1 and the default offset give 300
    /// - 20 - 24 = 256. z is left unchanged.
    /// </summary>
    private void MoveDecisionGloveTo(BaseElementInteractable targetButton)
    {
        var gloveRect = ActiveDecisionGloveRect;
        if (gloveRect == null || targetButton == null)
        {
            return;
        }

        var buttonRect = targetButton.transform as RectTransform;
        if (buttonRect == null)
        {
            return;
        }

        Vector3[] corners = new Vector3[4];
        buttonRect.GetWorldCorners(corners);

        var bottomLeft = corners[0];
        var topLeft = corners[1];
        var leftCenter = (bottomLeft + topLeft) * 0.5f;
        // rect.center is in local space; TransformPoint converts it to world space, which also
        // handles a pivot that is not centred.
        var buttonCenter = buttonRect.TransformPoint(buttonRect.rect.center);

        // Absolute values, so a mirrored glove with negative scale still gets a positive width.
        var scaleX = Mathf.Abs(gloveRect.lossyScale.x);
        var scaleY = Mathf.Abs(gloveRect.lossyScale.y);
        var gloveHalfWidth = (gloveRect.rect.width * 0.5f) * scaleX;

        var gloveWorldPos = gloveRect.position;
        gloveWorldPos.x = leftCenter.x - gloveHalfWidth + decisionGloveOffset.x * scaleX;
        gloveWorldPos.y = buttonCenter.y + decisionGloveOffset.y * scaleY;
        gloveRect.position = gloveWorldPos;
    }

    /// <summary>
    /// Turns off raycastTarget on every Graphic under the glove, including inactive ones, and gives
    /// it a CanvasGroup that does not block raycasts.
    /// </summary>
    private void EnsureDecisionGloveDoesNotBlockRaycasts(RectTransform gloveRect)
    {
        if (gloveRect == null)
        {
            return;
        }

        var graphics = gloveRect.GetComponentsInChildren<Graphic>(true);
        for (var i = 0; i < graphics.Length; i++)
        {
            if (graphics[i] != null)
            {
                graphics[i].raycastTarget = false;
            }
        }

        var canvasGroup = gloveRect.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gloveRect.gameObject.AddComponent<CanvasGroup>();
        }

        // Applies to every Graphic under the glove, including ones added after this call.
        canvasGroup.blocksRaycasts = false;
    }

    /// <summary>
    /// Looks for a descendant named GloveSelector; null when there is none.
    /// </summary>
    private RectTransform FindGloveRect(Transform root)
    {
        if (root == null)
        {
            return null;
        }

        var gloveChild = FindChildRecursive(root, "GloveSelector");
        return gloveChild != null ? gloveChild.GetComponent<RectTransform>() : null;
    }

    /// <summary>
    /// The finance glove is used only in finance mode and only when it was found; otherwise the
    /// default glove is used.
    /// </summary>
    private RectTransform ActiveDecisionGloveRect =>
        _isFinanceDecisionMode && _financeDecisionGloveRect != null
            ? _financeDecisionGloveRect
            : _decisionGloveRect;

    private void SetDecisionGloveVisible(bool isVisible)
    {
        var gloveRect = ActiveDecisionGloveRect;
        if (gloveRect == null)
        {
            return;
        }

        gloveRect.gameObject.SetActive(isVisible);
    }

    /// <summary>
    /// Turns taskListContainer into a vertical ScrollRect. Its content is found, or created, then
    /// top-anchored, stretched to full width, and sized to its tiles by a VerticalLayoutGroup and
    /// ContentSizeFitter. The viewport clips with a RectMask2D. The settings are applied again on
    /// every call.
    /// </summary>
    private void EnsureTaskListLayout()
    {
        var listContainerRect = taskListContainer as RectTransform;
        if (listContainerRect == null)
        {
            return;
        }

        var scrollRect = listContainerRect.GetComponent<ScrollRect>();
        // Without a ScrollRect viewport, the container itself serves as the viewport.
        var viewportRect = scrollRect != null && scrollRect.viewport != null ? scrollRect.viewport : listContainerRect;

        // Search order: ScrollRect.content, then a viewport child named Content or
        // TaskListContent, then a container child named Content. Once found, the content is
        // cached.
        if (_taskListContent == null)
        {
            if (scrollRect != null && scrollRect.content != null)
            {
                _taskListContent = scrollRect.content;
            }
            else
            {
                var existingContent = viewportRect.Find("Content");
                if (existingContent == null)
                {
                    existingContent = viewportRect.Find("TaskListContent");
                }

                if (existingContent != null)
                {
                    _taskListContent = existingContent as RectTransform;
                }
            }

            if (_taskListContent == null)
            {
                var existingLegacyContent = listContainerRect.Find("Content");
                if (existingLegacyContent != null)
                {
                    _taskListContent = existingLegacyContent as RectTransform;
                }
            }

            // Creates a new Content under the viewport when none of the searches found one.
            if (_taskListContent == null)
            {
                var contentObject = new GameObject("Content", typeof(RectTransform));
                _taskListContent = contentObject.GetComponent<RectTransform>();
                _taskListContent.SetParent(viewportRect, false);
            }
        }

        if (_taskListContent == null)
        {
            return;
        }

        // Without a dashboard, the action row must be a child of the content so it is laid out
        // between the tiles.
        if (_dashboard == null && taskDecisionButtons != null && taskDecisionButtons.transform.parent != _taskListContent)
        {
            taskDecisionButtons.transform.SetParent(_taskListContent, false);
        }

        // Top anchors and a top-left pivot make an anchoredPosition of zero the top of the list. A
        // sizeDelta.x of 0 makes it exactly as wide as its parent.
        _taskListContent.anchorMin = new Vector2(0f, 1f);
        _taskListContent.anchorMax = new Vector2(1f, 1f);
        _taskListContent.pivot = new Vector2(0f, 1f);
        _taskListContent.anchoredPosition = Vector2.zero;
        _taskListContent.sizeDelta = new Vector2(0f, _taskListContent.sizeDelta.y);

        var verticalLayout = _taskListContent.GetComponent<VerticalLayoutGroup>();
        if (verticalLayout == null)
        {
            verticalLayout = _taskListContent.gameObject.AddComponent<VerticalLayoutGroup>();
        }

        verticalLayout.childAlignment = TextAnchor.UpperLeft;
        verticalLayout.childControlWidth = true;
        // Width is forced to fill. Height is controlled but not force-expanded, so each tile gets
        // its preferred height rather than a share of the free space.
        verticalLayout.childControlHeight = true;
        verticalLayout.childForceExpandWidth = true;
        verticalLayout.childForceExpandHeight = false;
        verticalLayout.spacing = 12f;
        verticalLayout.padding = new RectOffset(12, 12, 16, 16);

        var contentSizeFitter = _taskListContent.GetComponent<ContentSizeFitter>();
        if (contentSizeFitter == null)
        {
            contentSizeFitter = _taskListContent.gameObject.AddComponent<ContentSizeFitter>();
        }

        contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // The content grows with its tiles, which is what gives the ScrollRect something to
        // scroll.
        contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Clips tiles that lie outside the viewport.
        if (viewportRect.GetComponent<RectMask2D>() == null)
        {
            viewportRect.gameObject.AddComponent<RectMask2D>();
        }

        if (scrollRect == null)
        {
            scrollRect = listContainerRect.gameObject.AddComponent<ScrollRect>();
        }

        _taskListScrollRect = scrollRect;
        scrollRect.content = _taskListContent;
        scrollRect.viewport = viewportRect;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        // Clamped movement means no elastic overshoot past either end.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        // Read again on every call, so an Inspector change takes effect the next time the list is
        // populated.
        scrollRect.scrollSensitivity = Mathf.Max(1f, taskListScrollSensitivity);
        scrollRect.inertia = true;
    }

    /// <summary>
    /// Scrolls as little as needed to show tile taskIndex. If the tile is above the view or taller
    /// than it, its top is aligned; if it is below, its bottom is aligned. taskIndex indexes
    /// _spawnedItems, and taskCount only gates the early exits.
    /// </summary>
    public void ScrollToTaskIndex(int taskIndex, int taskCount)
    {
        if (_taskListScrollRect == null || taskCount <= 0)
        {
            return;
        }

        // Flushes pending layout so that rect heights are current.
        Canvas.ForceUpdateCanvases();

        if (_taskListContent == null || _taskListScrollRect.viewport == null)
        {
            return;
        }

        var contentHeight = _taskListContent.rect.height;
        var viewportHeight = _taskListScrollRect.viewport.rect.height;

        // When everything fits or there is only one task, the list snaps to the top.
        if (contentHeight <= viewportHeight || taskCount == 1)
        {
            _taskListScrollRect.verticalNormalizedPosition = 1f;
            return;
        }

        // An out-of-range index or a destroyed tile leaves the scroll position unchanged.
        if (taskIndex < 0 || taskIndex >= _spawnedItems.Count || _spawnedItems[taskIndex] == null)
        {
            return;
        }

        var targetRect = _spawnedItems[taskIndex].transform as RectTransform;
        if (targetRect == null || !targetRect.gameObject.activeInHierarchy)
        {
            return;
        }

        // Measure actual target bounds from world corners so the anchored
        // RectTransforms (top anchor) map correctly into the content's rect
        // space without assuming a specific direct-child parent.
        var targetCorners = new Vector3[4];
        // The corners are converted into content space, so a tile nested below other transforms is
        // still measured correctly.
        targetRect.GetWorldCorners(targetCorners);
        var targetLocalMin = _taskListContent.InverseTransformPoint(targetCorners[0]);
        var targetBounds = new Bounds(targetLocalMin, Vector3.zero);
        for (var i = 1; i < targetCorners.Length; i++)
        {
            targetBounds.Encapsulate(_taskListContent.InverseTransformPoint(targetCorners[i]));
        }

        // Both distances are measured downward from the content top. Example: content 1000,
        // viewport 400, maxScroll 600, and a tile spanning 500 to 620 with position 1 (scroll 0).
        // The bottom at 620 is past 400, so targetScroll is 220 and the new position is 1 -
        // 220/600, about 0.633.
        var distanceToTop = _taskListContent.rect.yMax - targetBounds.max.y;
        var distanceToBottom = _taskListContent.rect.yMax - targetBounds.min.y;
        var maxScroll = contentHeight - viewportHeight;
        // ScrollRect uses 1 for the top, so the offset from the top is (1 - position) times
        // maxScroll.
        var currentScroll = (1f - _taskListScrollRect.verticalNormalizedPosition) * maxScroll;
        var targetScroll = currentScroll;

        if (distanceToTop < currentScroll || targetBounds.size.y > viewportHeight)
        {
            targetScroll = distanceToTop;
        }
        else if (distanceToBottom > currentScroll + viewportHeight)
        {
            targetScroll = distanceToBottom - viewportHeight;
        }

        _taskListScrollRect.StopMovement();
        // Clamp01 keeps the position inside the scroll range even when the target lies past either
        // end.
        _taskListScrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01(targetScroll / maxScroll);
    }

    /// <summary>
    /// Holds a button's ButtonActive and ButtonInactive children; either may be null when the child
    /// does not exist.
    /// </summary>
    private class ButtonVisualState
    {
        public GameObject ActiveGraphic;
        public GameObject InactiveGraphic;
    }
}
