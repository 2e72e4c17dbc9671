/*
 * Runs one tutorial panel that shows one tutorial at a time and steps through its explanation
 * pages. Initialize finds unassigned references by child name, builds the tutorial list from the
 * hierarchy, indexes it by id and wires the back, next and close buttons, so every public entry
 * point calls it first. All show paths (a discovered id, pages built at runtime, or an outside
 * section) end in SetVisible, which sets the canvas group, sorting order and a scale pop. Hide
 * either shrinks the panel in a coroutine and then clears the current binding, page index and
 * external section, or clears them at once. Incoming UI, game, minigame and inventory events hide
 * the panel when another panel opens, and LateUpdate keeps one investment tutorial anchored on a
 * dashboard card.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Listens to five MoreMountains event types. Subscriptions exist only between OnEnable and
/// OnDisable, so a disabled panel ignores every show and hide event.
/// </summary>
public class TutorialPanelController :
    MonoBehaviour,
    MMEventListener<TutorialPanelEvent>,
    MMEventListener<UIEvent>,
    MMEventListener<MMGameEvent>,
    MMEventListener<MinigameTutorialEvent>,
    MMEventListener<MMInventoryEvent>
{
    /// <summary>
    /// When true and a tutorials root exists, Initialize replaces this list with the tutorials it
    /// finds in the hierarchy. Either discovery path clears the list first, so inspector entries
    /// are lost.
    /// </summary>
    [Header("Discovery")]
    [SerializeField] private bool autoDiscoverTutorials = true;
    /// <summary>
    /// Objects whose names start with this prefix are explanation pages. The rest of the name is
    /// parsed as the page's order, so "Explanation_2" comes after "Explanation_0". The same prefix
    /// plus an index names per-page screen reference points.
    /// </summary>
    [SerializeField] private string explanationPrefix = "Explanation_";
    /// <summary>
    /// Holds discovered bindings and also grows at runtime when the Show*Tutorial, ShowItemNotice
    /// and lesson methods build pages.
    /// </summary>
    [SerializeField] private List<TutorialBinding> tutorials = new List<TutorialBinding>();

    [Header("Prefab References")]
    [SerializeField] private CanvasGroup panelCanvasGroup;
    [SerializeField] private Transform tutorialsRoot;
    /// <summary>
    /// Shown whenever tutorial mode is off and hidden while a tutorial is active, so the two never
    /// appear together.
    /// </summary>
    [SerializeField] private GameObject financialAlertRoot;
    /// <summary>
    /// A child named after a tutorial id gives that tutorial's position, and its children named
    /// prefix plus page index give per-page positions.
    /// </summary>
    [SerializeField] private Transform screenReferencePointsRoot;
    /// <summary>
    /// Moved to reference points, re-centered for runtime tutorials and scaled to fit the
    /// investment card. It is also the default animation target.
    /// </summary>
    [SerializeField] private RectTransform tutorialContainer;
    [SerializeField] private Transform tutorialTitleContainer;
    [SerializeField] private Transform explanationContainer;
    [SerializeField] private Button backButton;
    [SerializeField] private Button nextButton;
    /// <summary>
    /// If empty, Initialize falls back to one child button named "CloseButton", or else
    /// "ParrotButton".
    /// </summary>
    [SerializeField] private Button[] closeButtons;

    [Header("Startup")]
    [SerializeField] private bool hideOnAwake = true;
    [SerializeField] private bool warnWhenTutorialIsMissing = true;
    [SerializeField] private bool moveContainerToScreenReferencePoint = true;

    /// <summary>
    /// When true, a panel-opening UI, game, minigame or inventory event closes the tutorial, but
    /// only while something is showing.
    /// </summary>
    [Header("Panel Conflicts")]
    [SerializeField] private bool hideWhenOtherPanelsOpen = true;

    [Header("Canvas Priority")]
    [SerializeField] private Canvas panelCanvas;
    /// <summary>
    /// While visible, the canvas uses visibleSortingOrder. On hide it goes back to the order
    /// recorded during Initialize.
    /// </summary>
    [SerializeField] private bool raiseCanvasWhileVisible = true;
    [SerializeField] private int visibleSortingOrder = 20;

    /// <summary>
    /// Defaults to tutorialContainer, or to this transform if there is none. Its scale at
    /// initialization is the resting size that every animation scales from.
    /// </summary>
    [Header("Presentation")]
    [SerializeField] private Transform animationTarget;
    [SerializeField] private bool animateScale = true;
    [SerializeField] private float showScaleDuration = 0.18f;
    [SerializeField] private float hideScaleDuration = 0.12f;
    /// <summary>
    /// A fraction of the resting scale. With a resting scale of 1, a show pops from 0.86 up to 1.04
    /// and settles at 1, and a hide shrinks to 0.86.
    /// </summary>
    [SerializeField] private float hiddenScale = 0.86f;
    [SerializeField] private float overshootScale = 1.04f;
    /// <summary>
    /// Unscaled time keeps the pop and shrink moving when Time.timeScale is 0, for example while
    /// the game is paused.
    /// </summary>
    [SerializeField] private bool useUnscaledTime = true;

    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip showClip;
    [SerializeField] private AudioClip navigationClip;
    [SerializeField] private AudioClip closeClip;

    /// <summary>
    /// Receives the tutorial id, or the external section id, each time content is shown or hidden.
    /// </summary>
    [Header("Events")]
    public UnityEngine.Events.UnityEvent<string> TutorialShown;
    public UnityEngine.Events.UnityEvent<string> TutorialHidden;
    /// <summary>
    /// Gets the tutorial id and zero-based page index on every page refresh, including the first
    /// display.
    /// </summary>
    public UnityEngine.Events.UnityEvent<string, int> ExplanationChanged;

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so "Intro" and "intro" are different
    /// tutorials.
    /// </summary>
    private readonly Dictionary<string, TutorialBinding> _tutorialsById =
        new Dictionary<string, TutorialBinding>(System.StringComparer.Ordinal);

    private TutorialBinding _currentTutorial;
    /// <summary>
    /// An outside hierarchy passed to ShowExternalSection. It is shown in place of a binding and
    /// has no pages.
    /// </summary>
    private GameObject _currentExternalSection;
    private string _currentExternalSectionId = string.Empty;
    /// <summary>
    /// Marks mobile variants whose title is stored under the name without this suffix.
    /// </summary>
    private const string MobileTutorialSuffix = "_MOBILE";
    private int _currentExplanationIndex;
    /// <summary>
    /// Reset by OnDisable and RebuildTutorialCache, so the next Initialize finds references again,
    /// rediscovers tutorials and rewires buttons.
    /// </summary>
    private bool _initialized;
    private int _originalSortingOrder;
    /// <summary>
    /// Non-null only while the coroutine runs. AnimateScale and HideAnimated set these fields back
    /// to null themselves when they finish.
    /// </summary>
    private Coroutine _scaleAnimation;
    private Coroutine _hideAnimation;
    /// <summary>
    /// The scale treated as 100% by every animation and restored after an instant hide.
    /// </summary>
    private Vector3 _animationTargetVisibleScale = Vector3.one;

    /// <summary>
    /// Empty when nothing is shown, because HideExternalSection resets the section id to an empty
    /// string.
    /// </summary>
    public string CurrentTutorialId => _currentTutorial == null
        ? _currentExternalSectionId
        : _currentTutorial.tutorialId;

    public int CurrentExplanationIndex => _currentExplanationIndex;

    /// <summary>
    /// Stays true during an animated hide, because the current content is cleared only after the
    /// shrink finishes.
    /// </summary>
    public bool IsShowing => _currentTutorial != null || _currentExternalSection != null;

    /// <summary>
    /// Initialize runs before the hide so references and bindings exist. A FarmUpgradeTutorial
    /// component is added once if the object lacks one.
    /// </summary>
    private void Awake()
    {
        Initialize();

        if (GetComponent<FarmUpgradeTutorial>() == null)
        {
            gameObject.AddComponent<FarmUpgradeTutorial>();
        }

        if (hideOnAwake)
        {
            Hide();
        }
    }

    /// <summary>
    /// OnDisable cleared _initialized, so re-enabling repeats discovery and button wiring before
    /// the listeners subscribe.
    /// </summary>
    private void OnEnable()
    {
        Initialize();
        this.MMEventStartListening<TutorialPanelEvent>();
        this.MMEventStartListening<UIEvent>();
        this.MMEventStartListening<MMGameEvent>();
        this.MMEventStartListening<MinigameTutorialEvent>();
        this.MMEventStartListening<MMInventoryEvent>();
    }

    /// <summary>
    /// Restores the original sorting order and drops every listener and button callback, so a
    /// disabled panel cannot be driven by events or clicks.
    /// </summary>
    private void OnDisable()
    {
        ApplyCanvasPriority(false);
        this.MMEventStopListening<TutorialPanelEvent>();
        this.MMEventStopListening<UIEvent>();
        this.MMEventStopListening<MMGameEvent>();
        this.MMEventStopListening<MinigameTutorialEvent>();
        this.MMEventStopListening<MMInventoryEvent>();
        RemoveButtonListeners();
        _initialized = false;
    }

    /// <summary>
    /// Reused each frame by GetWorldCorners instead of allocating a new array.
    /// </summary>
    private readonly Vector3[] _investmentCardCorners = new Vector3[4];
    /// <summary>
    /// Cached on first use by the investment layout code.
    /// </summary>
    private InvestmentDashboardLayout _investmentDashboard;

    /// <summary>
    /// Runs every frame after Update, so card positions changed this frame are used. It returns at
    /// once unless the investment tutorial is current.
    /// </summary>
    private void LateUpdate()
    {
        UpdateInvestmentTutorialLayout();
    }

    /// <summary>Re-anchors the tutorial on the dashboard card it refers to, using the card's current
    /// layout position. Returns false for any other tutorial.</summary>
    private bool UpdateInvestmentTutorialLayout()
    {
        // Only this exact id gets the live card anchoring. Every other tutorial keeps its
        // reference-point position.
        if (CurrentTutorialId != "LVL1_Investment_Panel" || tutorialContainer == null)
        {
            return false;
        }

        if (_investmentDashboard == null)
        {
            // Searched only while the cache is empty. Once found, the same dashboard is reused.
            _investmentDashboard = FindFirstObjectByType<InvestmentDashboardLayout>();
        }

        if (_investmentDashboard == null || !_investmentDashboard.isActiveAndEnabled)
        {
            return false;
        }

        // A tutorial card openly references a tile, so the detailed overview has to be visible.
        if (_investmentDashboard.IsDetailOpen)
        {
            _investmentDashboard.ShowOverview();
        }

        // The card area and the tile to highlight are both chosen by the current page index, so
        // each page moves the panel to a different card.
        RectTransform cardArea = _investmentDashboard.GetTutorialCardArea(_currentExplanationIndex);
        RectTransform target = _investmentDashboard.GetTutorialTarget(_currentExplanationIndex);
        if (cardArea == null || target == null || panelCanvas == null) return false;

        // Screen-space overlay canvases take a null camera in RectTransformUtility conversions.
        // Other render modes use their world camera.
        Canvas cardCanvas = cardArea.GetComponentInParent<Canvas>();
        Camera cardCamera = cardCanvas != null && cardCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? cardCanvas.worldCamera : null;
        Camera panelCamera = panelCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : panelCanvas.worldCamera;

        // Center the panel on the dashboard card.
        Vector2 screenCenter = RectTransformUtility.WorldToScreenPoint(
            cardCamera, cardArea.TransformPoint(cardArea.rect.center));
        // Converts the card centre from screen space onto the plane of the container's parent. If
        // the conversion fails, the container keeps its last position.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
            (RectTransform)tutorialContainer.parent, screenCenter, panelCamera,
            out Vector3 worldPosition))
        {
            tutorialContainer.position = worldPosition;
        }

        // Shrink the panel to fit inside the dashboard card, only while no scale animation is running.
        if (_scaleAnimation == null && _hideAnimation == null)
        {
            cardArea.GetWorldCorners(_investmentCardCorners);
            RectTransform panelParent = (RectTransform)tutorialContainer.parent;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(panelParent,
                RectTransformUtility.WorldToScreenPoint(cardCamera, _investmentCardCorners[0]),
                panelCamera, out Vector2 bottomLeft);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(panelParent,
                RectTransformUtility.WorldToScreenPoint(cardCamera, _investmentCardCorners[2]),
                panelCamera, out Vector2 topRight);
            // Uses 90% of the card and never enlarges. For example, a card 400×300 in parent space
            // and a container 500×250 give 400×0.9/500 = 0.72 and 300×0.9/250 = 1.08. The smaller
            // value, 0.72, is kept because it is below 1.
            float requiredScale = Mathf.Min(
                1f,
                Mathf.Min((topRight.x - bottomLeft.x) * 0.9f / tutorialContainer.rect.width,
                    (topRight.y - bottomLeft.y) * 0.9f / tutorialContainer.rect.height));
            // Skips zero or negative results, such as from a card with no size, which would
            // collapse or mirror the panel.
            if (requiredScale > 0f)
            {
                tutorialContainer.localScale = Vector3.one * requiredScale;
            }
        }

        // Point the spotlight at the target tile.
        TutorialSpotlightStep spotlight = _currentTutorial.explanations[_currentExplanationIndex]
            .GetComponent<TutorialSpotlightStep>();
        // Only pages that carry a spotlight step are pointed at the target tile.
        if (spotlight != null) spotlight.SetRectTarget(target, true);
        return true;
    }

    /// <summary>
    /// Any event type other than Hide is treated as a show request, using the event's start index
    /// and restart flag.
    /// </summary>
    public void OnMMEvent(TutorialPanelEvent eventType)
    {
        if (eventType.EventType == TutorialPanelEventType.Hide)
        {
            Hide();
            return;
        }

        Show(eventType.TutorialId, eventType.StartExplanationIndex, eventType.RestartIfAlreadyOpen);
    }

    /// <summary>
    /// Hides only when conflict hiding is on, something is showing, and the event type is in the
    /// panel-opening list.
    /// </summary>
    public void OnMMEvent(UIEvent eventType)
    {
        if (!ShouldAutoHideForPanelConflicts() || !IsPanelOpeningEvent(eventType.EventType))
        {
            return;
        }

        Hide();
    }

    public void OnMMEvent(MMGameEvent eventType)
    {
        if (!ShouldAutoHideForPanelConflicts() || !IsPanelOpeningEvent(eventType.EventName))
        {
            return;
        }

        Hide();
    }

    public void OnMMEvent(MinigameTutorialEvent eventType)
    {
        if (!ShouldAutoHideForPanelConflicts() || !IsPanelOpeningEvent(eventType.EventType))
        {
            return;
        }

        Hide();
    }

    /// <summary>
    /// The investment tutorial closes when the inventory closes, even if conflict hiding is off.
    /// Other tutorials close only when the inventory opens.
    /// </summary>
    public void OnMMEvent(MMInventoryEvent eventType)
    {
        if (CurrentTutorialId == "LVL1_Investment_Panel" &&
            eventType.InventoryEventType == MMInventoryEventType.InventoryCloses)
        {
            Hide();
            return;
        }

        if (!ShouldAutoHideForPanelConflicts() || eventType.InventoryEventType != MMInventoryEventType.InventoryOpens)
        {
            return;
        }

        Hide();
    }

    /// <summary>
    /// Always starts at the first page and restarts the tutorial if it is already open.
    /// </summary>
    public void Show(string tutorialId)
    {
        Show(tutorialId, 0, true);
    }

    /// <summary>
    /// Lookup uses the id exactly as given, without trimming, and ids are case-sensitive.
    /// </summary>
    public void Show(string tutorialId, int startExplanationIndex, bool restartIfAlreadyOpen = true)
    {
        Initialize();
        // A new show supersedes a close that may still be animating.
        if (_hideAnimation != null)
        {
            StopCoroutine(_hideAnimation);
            _hideAnimation = null;
        }
        // Rejects null, empty and whitespace-only ids without a warning.
        if (string.IsNullOrEmpty(tutorialId) || string.IsNullOrEmpty(tutorialId.Trim()))
        {
            return;
        }

        if (!_tutorialsById.TryGetValue(tutorialId, out TutorialBinding tutorial))
        {
            if (warnWhenTutorialIsMissing)
            {
                Debug.LogWarning($"TutorialPanelController could not find tutorial '{tutorialId}'.", this);
            }

            return;
        }

        // Re-shows the same tutorial on its current page. The pop animation and show sound still
        // play.
        if (_currentTutorial == tutorial && !restartIfAlreadyOpen)
        {
            SetVisible(true);
            return;
        }

        // Clears every other binding's objects and any external section first, so only the new
        // tutorial's objects end up active.
        HideAllTutorialObjects();
        HideExternalSection();
        SetTutorialModeActive(true);

        _currentTutorial = tutorial;
        // Clamps the start page into range. With 3 pages a start of 7 becomes 2 and -1 becomes 0.
        // A tutorial with no pages uses 0.
        _currentExplanationIndex = Mathf.Clamp(startExplanationIndex, 0, Mathf.Max(0, tutorial.explanations.Count - 1));

        // Applies the tutorial-level point first. RefreshExplanationState may then override it
        // with a per-page point or the investment card.
        MoveContainerToReferencePoint(tutorial);

        foreach (GameObject tutorialObject in tutorial.tutorialObjects)
        {
            SetActive(tutorialObject, true);
        }

        SetVisible(true);
        // Activates only the current page and updates navigation, so this must follow the
        // tutorial-object activation above.
        RefreshExplanationState();
        TutorialShown?.Invoke(tutorial.tutorialId);
    }

    /// <summary>
    /// Builds a one-page tutorial at runtime from a title and up to three text lines, then shows it
    /// through the normal Show path.
    /// </summary>
    public void ShowFinancialLessonResult(
        string resultId,
        string title,
        string explanation,
        string ruleOfThumb,
        string rewardLine)
    {
        Initialize();

        if (tutorialsRoot == null || tutorialTitleContainer == null || explanationContainer == null)
        {
            Debug.LogWarning("TutorialPanelController is missing the containers required for a financial lesson result.", this);
            return;
        }

        // For example, a resultId of " debt " gives "FINANCIAL_LESSON_RESULT_debt". A blank id
        // shares the base id, so blank results replace each other.
        string dynamicTutorialId = string.IsNullOrWhiteSpace(resultId)
            ? "FINANCIAL_LESSON_RESULT"
            : "FINANCIAL_LESSON_RESULT_" + resultId.Trim();

        // Destroys objects from an earlier call with the same id, so repeated results do not pile
        // up in the containers.
        RemoveDynamicTutorial(dynamicTutorialId);

        // The first text in each container, inactive ones included, is copied for font and colour.
        // If there is none, default TextMeshPro styling is used.
        TextMeshProUGUI templateTitle = tutorialTitleContainer.GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI templateExplanation = explanationContainer.GetComponentInChildren<TextMeshProUGUI>(true);

        RectTransform dynamicTitleRoot = CreateDynamicRect(dynamicTutorialId, tutorialTitleContainer);
        TextMeshProUGUI titleText = CreateDynamicText("Title", dynamicTitleRoot, templateTitle);
        titleText.text = title ?? string.Empty;
        // The bitwise OR adds bold while keeping any styles copied from the template.
        titleText.fontStyle |= TMPro.FontStyles.Bold;
        titleText.alignment = TextAlignmentOptions.Center;
        Stretch(titleText.rectTransform);

        RectTransform dynamicExplanationRoot = CreateDynamicRect(dynamicTutorialId, explanationContainer);
        RectTransform page = CreateDynamicRect("Explanation_0", dynamicExplanationRoot);
        // Stacks the lines vertically, centred, with padding. Widths are stretched, and heights
        // come from each line's LayoutElement.
        VerticalLayoutGroup layout = page.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(28, 28, 18, 18);
        layout.spacing = 12f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // Blank arguments add no line, so the page may hold fewer than three lines.
        AddDynamicLessonLine(page, "Explanation", explanation, templateExplanation, 130f,
            TMPro.FontStyles.Normal);
        AddDynamicLessonLine(page, "Rule", ruleOfThumb, templateExplanation, 58f,
            TMPro.FontStyles.Bold);
        AddDynamicLessonLine(page, "Reward", rewardLine, templateExplanation, 42f,
            TMPro.FontStyles.Bold);

        TutorialBinding binding = new TutorialBinding
        {
            tutorialId = dynamicTutorialId
        };
        binding.tutorialObjects.Add(dynamicTitleRoot.gameObject);
        binding.tutorialObjects.Add(dynamicExplanationRoot.gameObject);
        binding.explanations.Add(page.gameObject);

        // Registered in both the list and the lookup, so HideAllTutorialObjects and
        // RemoveDynamicTutorial can find it later.
        tutorials.Add(binding);
        _tutorialsById[dynamicTutorialId] = binding;
        // Both roots start inactive. Show activates them through tutorialObjects, and a later hide
        // deactivates them with the other tutorials.
        dynamicTitleRoot.gameObject.SetActive(false);
        dynamicExplanationRoot.gameObject.SetActive(false);

        Show(dynamicTutorialId);
    }

    /// <summary>
    /// Builds a titled multi-page text tutorial. It returns false without building anything while
    /// any content is showing or when there are no pages.
    /// </summary>
    public bool ShowTextTutorial(
        string tutorialId,
        string title,
        string[] pages)
    {
        Initialize();
        if (IsShowing || tutorialsRoot == null || tutorialTitleContainer == null ||
            explanationContainer == null || pages == null || pages.Length == 0)
        {
            return false;
        }

        // Removes objects left from an earlier build with the same id before creating new ones.
        RemoveDynamicTutorial(tutorialId);
        TextMeshProUGUI templateTitle = tutorialTitleContainer.GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI templateExplanation = explanationContainer.GetComponentInChildren<TextMeshProUGUI>(true);

        RectTransform titleRoot = CreateDynamicRect(tutorialId, tutorialTitleContainer);
        CreateActionText("Title", titleRoot, templateTitle, title,
            new Vector2(0.05f, 0.08f), new Vector2(0.95f, 0.92f), 34f);

        RectTransform explanationRoot = CreateDynamicRect(tutorialId, explanationContainer);
        var binding = new TutorialBinding { tutorialId = tutorialId };
        binding.tutorialObjects.Add(titleRoot.gameObject);
        binding.tutorialObjects.Add(explanationRoot.gameObject);
        // Font sizes scale with the container height. A 600-unit container aims for 39 and can
        // shrink to 25.35 through CreateActionText.
        float containerHeight = ((RectTransform)explanationContainer).rect.height;
        for (int i = 0; i < pages.Length; i++)
        {
            // Pages are named by array position and added in that order, so page i of the array is
            // explanation i.
            RectTransform page = CreateDynamicRect($"Explanation_{i}", explanationRoot);
            CreateActionText("Explanation", page, templateExplanation, pages[i],
                new Vector2(0.07f, 0.12f), new Vector2(0.93f, 0.88f), containerHeight * 0.065f);
            binding.explanations.Add(page.gameObject);
        }

        tutorials.Add(binding);
        _tutorialsById[tutorialId] = binding;
        // Show may place the container at a reference point. The lines below then move it to the
        // centre of the panel canvas.
        Show(tutorialId);

        if (tutorialContainer != null && panelCanvas != null)
        {
            RectTransform canvasRect = (RectTransform)panelCanvas.transform;
            tutorialContainer.position = canvasRect.TransformPoint(canvasRect.rect.center);
        }
        // Returns false if Show rejected the id, for example a blank one, even though the objects
        // were built.
        return CurrentTutorialId == tutorialId;
    }

    /// <summary>
    /// Builds a single page with an icon, a message and a hint. It needs an icon, and it refuses
    /// while anything is showing.
    /// </summary>
    public bool ShowItemNotice(
        string tutorialId,
        string title,
        string explanation,
        string hint,
        Sprite icon,
        float messageScale = 1f,
        Sprite hintBackground = null)
    {
        Initialize();
        if (IsShowing || tutorialsRoot == null || tutorialTitleContainer == null ||
            explanationContainer == null || icon == null)
        {
            return false;
        }

        RemoveDynamicTutorial(tutorialId);
        TextMeshProUGUI templateTitle = tutorialTitleContainer.GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI templateExplanation = explanationContainer.GetComponentInChildren<TextMeshProUGUI>(true);
        RectTransform titleRoot = CreateDynamicRect(tutorialId, tutorialTitleContainer);
        TextMeshProUGUI titleText = CreateDynamicText("Title", titleRoot, templateTitle);
        titleText.text = title;
        titleText.alignment = TextAlignmentOptions.Center;
        SetActionRect(titleText.rectTransform, new Vector2(0.05f, 0.08f), new Vector2(0.95f, 0.92f));
        titleText.enableAutoSizing = true;
        titleText.fontSizeMin = 18f;
        titleText.fontSizeMax = 34f;
        // With wrapping off, auto-size shrinks the title between 18 and 34 points to fit one line.
        titleText.textWrappingMode = TextWrappingModes.NoWrap;

        RectTransform explanationRoot = CreateDynamicRect(tutorialId, explanationContainer);
        RectTransform page = CreateDynamicRect("Explanation_0", explanationRoot);
        RectTransform iconRect = CreateDynamicRect("ExpansionIcon", page);
        // Anchors are fractions of the page. The icon spans the middle third horizontally and the
        // top 34% vertically, from 0.63 to 0.97.
        SetActionRect(iconRect, new Vector2(0.33f, 0.63f), new Vector2(0.67f, 0.97f));
        Image iconImage = iconRect.gameObject.AddComponent<Image>();
        iconImage.sprite = icon;
        iconImage.preserveAspect = true;
        iconImage.raycastTarget = false;

        float containerHeight = ((RectTransform)explanationContainer).rect.height;
        CreateActionText("Explanation", page, templateExplanation, explanation,
            new Vector2(0.06f, 0.29f), new Vector2(0.94f, 0.61f), containerHeight * 0.065f * messageScale);
        // With a background sprite, the hint sits inside a sliced badge. Without one, it is plain
        // text in the page's bottom band.
        if (hintBackground != null)
        {
            RectTransform badgeRect = CreateDynamicRect("ProgressBadge", page);
            SetActionRect(badgeRect, new Vector2(0.30f, 0.08f), new Vector2(0.70f, 0.27f));
            Image badgeImage = badgeRect.gameObject.AddComponent<Image>();
            badgeImage.sprite = hintBackground;
            badgeImage.type = Image.Type.Sliced;
            badgeImage.raycastTarget = false;
            CreateActionText("Hint", badgeRect, templateExplanation, hint,
                new Vector2(0.10f, 0.12f), new Vector2(0.90f, 0.88f), containerHeight * 0.10f);
            // The hint is the only text under the badge, so this lookup finds it and gives it the
            // badge colour.
            badgeRect.GetComponentInChildren<TextMeshProUGUI>(true).color = new Color32(255, 244, 211, 255);
        }
        else
        {
            CreateActionText("Hint", page, templateExplanation, hint,
                new Vector2(0.06f, 0.08f), new Vector2(0.94f, 0.27f), containerHeight * 0.055f);
        }

        var binding = new TutorialBinding { tutorialId = tutorialId };
        binding.tutorialObjects.Add(titleRoot.gameObject);
        binding.tutorialObjects.Add(explanationRoot.gameObject);
        binding.explanations.Add(page.gameObject);
        tutorials.Add(binding);
        _tutorialsById[tutorialId] = binding;
        Show(tutorialId);

        if (tutorialContainer != null && panelCanvas != null)
        {
            RectTransform canvasRect = (RectTransform)panelCanvas.transform;
            tutorialContainer.position = canvasRect.TransformPoint(canvasRect.rect.center);
        }
        return CurrentTutorialId == tutorialId;
    }

    /// <summary>
    /// Builds a page with an explanation, a hint and a button that runs the action. Both a sprite
    /// and an action are required, and nothing is built while something is showing.
    /// </summary>
    public bool ShowActionTutorial(
        string tutorialId,
        string title,
        string explanation,
        string hint,
        string actionLabel,
        Sprite buttonSprite,
        UnityEngine.Events.UnityAction action)
    {
        Initialize();
        if (IsShowing || tutorialsRoot == null || tutorialTitleContainer == null ||
            explanationContainer == null || buttonSprite == null || action == null)
        {
            return false;
        }

        RemoveDynamicTutorial(tutorialId);
        TextMeshProUGUI templateTitle = tutorialTitleContainer.GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI templateExplanation = explanationContainer.GetComponentInChildren<TextMeshProUGUI>(true);
        RectTransform titleRoot = CreateDynamicRect(tutorialId, tutorialTitleContainer);
        TextMeshProUGUI titleText = CreateDynamicText("Title", titleRoot, templateTitle);
        titleText.text = title;
        titleText.alignment = TextAlignmentOptions.Center;
        SetActionRect(titleText.rectTransform, new Vector2(0.05f, 0.08f), new Vector2(0.95f, 0.92f));
        titleText.enableAutoSizing = true;
        titleText.fontSizeMin = 18f;
        titleText.fontSizeMax = 34f;
        titleText.textWrappingMode = TextWrappingModes.NoWrap;

        RectTransform explanationRoot = CreateDynamicRect(tutorialId, explanationContainer);
        RectTransform page = CreateDynamicRect("Explanation_0", explanationRoot);
        float containerHeight = ((RectTransform)explanationContainer).rect.height;
        CreateActionText("Explanation", page, templateExplanation, explanation,
            new Vector2(0.06f, 0.51f), new Vector2(0.94f, 0.95f), containerHeight * 0.055f);
        CreateActionText("Hint", page, templateExplanation, hint,
            new Vector2(0.06f, 0.29f), new Vector2(0.94f, 0.50f), containerHeight * 0.048f);

        RectTransform buttonRect = CreateDynamicRect("RetryButton", page);
        SetActionRect(buttonRect, new Vector2(0.18f, 0.04f), new Vector2(0.82f, 0.25f));
        Image buttonImage = buttonRect.gameObject.AddComponent<Image>();
        buttonImage.sprite = buttonSprite;
        // Uses sliced drawing only when the sprite defines borders, so a borderless sprite is
        // stretched whole.
        buttonImage.type = buttonSprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
        UnityEngine.UI.Button actionButton = buttonRect.gameObject.AddComponent<UnityEngine.UI.Button>();
        actionButton.targetGraphic = buttonImage;
        // Copies the next button's colour tints so the new button matches the panel.
        if (nextButton != null) actionButton.colors = nextButton.colors;
        actionButton.onClick.AddListener(() =>
        {
            // Only the first click runs the action.
            if (!actionButton.interactable) return;
            // Turning interactable off before calling the action stops repeated clicks from
            // running it again.
            actionButton.interactable = false;
            action();
        });
        CreateActionText("Label", buttonRect, templateExplanation, actionLabel,
            new Vector2(0.09f, 0.16f), new Vector2(0.91f, 0.84f), containerHeight * 0.05f);

        var binding = new TutorialBinding { tutorialId = tutorialId };
        binding.tutorialObjects.Add(titleRoot.gameObject);
        binding.tutorialObjects.Add(explanationRoot.gameObject);
        binding.explanations.Add(page.gameObject);
        tutorials.Add(binding);
        _tutorialsById[tutorialId] = binding;
        Show(tutorialId);

        if (tutorialContainer != null && panelCanvas != null)
        {
            RectTransform canvasRect = (RectTransform)panelCanvas.transform;
            tutorialContainer.position = canvasRect.TransformPoint(canvasRect.rect.center);
        }
        // Gives the button selection focus, so keyboard or gamepad submit can press it.
        actionButton.Select();
        // Returns true once built, even if Show did not make it current.
        return true;
    }

    /// <summary>
    /// Makes a centred, wrapping, auto-sized text that fills the anchor box. For a target of 40 the
    /// size range is 26 to 40. For a target of 10 both ends become 12, because the minimum is at
    /// least 12 and the maximum is never below it.
    /// </summary>
    private void CreateActionText(string objectName, RectTransform parent, TextMeshProUGUI sample,
        string value, Vector2 min, Vector2 max, float fontSize)
    {
        TextMeshProUGUI text = CreateDynamicText(objectName, parent, sample);
        SetActionRect(text.rectTransform, min, max);
        text.text = value;
        text.alignment = TextAlignmentOptions.Center;
        text.enableAutoSizing = true;
        text.fontSizeMin = Mathf.Max(12f, fontSize * 0.65f);
        text.fontSizeMax = Mathf.Max(text.fontSizeMin, fontSize);
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Truncate;
    }

    /// <summary>
    /// Zero offsets make the rect cover exactly the fractional anchor box inside its parent.
    /// </summary>
    private static void SetActionRect(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Shows a hierarchy that no binding owns. The tutorials root and the financial alert are both
    /// hidden, and without a binding the back and next buttons are hidden.
    /// </summary>
    public void ShowExternalSection(GameObject sectionRoot, string sectionId)
    {
        Initialize();

        if (sectionRoot == null)
        {
            return;
        }

        // A new show supersedes a close that may still be animating.
        if (_hideAnimation != null)
        {
            StopCoroutine(_hideAnimation);
            _hideAnimation = null;
        }

        // Clears the previous tutorial or section before taking ownership of the new root.
        HideAllTutorialObjects();
        HideExternalSection();

        _currentTutorial = null;
        _currentExplanationIndex = 0;

        if (tutorialsRoot != null)
        {
            tutorialsRoot.gameObject.SetActive(false);
        }

        SetActive(financialAlertRoot, false);
        _currentExternalSection = sectionRoot;
        // Falls back to the root's object name when no id is given. Otherwise the id is trimmed.
        _currentExternalSectionId = string.IsNullOrWhiteSpace(sectionId) ? sectionRoot.name : sectionId.Trim();
        sectionRoot.SetActive(true);

        SetVisible(true);
        RefreshNavigationButtons();
        TutorialShown?.Invoke(_currentExternalSectionId);
    }

    /// <summary>
    /// Chooses the animated shrink when possible, otherwise clears at once. When nothing is
    /// showing, the immediate path runs and fires no hidden event.
    /// </summary>
    public void Hide()
    {
        Initialize();

        string previousTutorialId = CurrentTutorialId;
        if (CanAnimateHide(previousTutorialId))
        {
            if (_hideAnimation != null)
            {
                // A hide requested while another is still animating replaces it, and the new
                // coroutine starts from the current scale.
                StopCoroutine(_hideAnimation);
            }

            _hideAnimation = StartCoroutine(HideAnimated(previousTutorialId));
            return;
        }

        HideImmediate(previousTutorialId);
    }

    /// <summary>
    /// Clears the content and turns tutorial mode off, restoring the financial alert. Visibility,
    /// sorting order and the hidden event are left alone.
    /// </summary>
    public void ClearTutorialContentForSharedCanvasReuse()
    {
        Initialize();
        HideAllTutorialObjects();
        HideExternalSection();
        _currentTutorial = null;
        _currentExplanationIndex = 0;
        SetTutorialModeActive(false);
        RefreshNavigationButtons();
    }

    /// <summary>
    /// Also used as the fallback when no animation is possible. TutorialHidden fires only if
    /// something was shown.
    /// </summary>
    private void HideImmediate(string previousTutorialId)
    {
        HideAllTutorialObjects();
        HideExternalSection();

        _currentTutorial = null;
        _currentExplanationIndex = 0;
        // Passing false skips the shrink and puts the animation target back at its resting scale.
        SetVisible(false, false);
        SetTutorialModeActive(false);
        RefreshNavigationButtons();

        if (!string.IsNullOrEmpty(previousTutorialId))
        {
            TutorialHidden?.Invoke(previousTutorialId);
        }
    }

    /// <summary>
    /// Coroutines need an active component. A panel with alpha 0 is already hidden, and an empty id
    /// means there is nothing to close.
    /// </summary>
    private bool CanAnimateHide(string previousTutorialId)
    {
        return animateScale && animationTarget != null &&
               isActiveAndEnabled &&
               !string.IsNullOrEmpty(previousTutorialId) &&
               panelCanvasGroup != null &&
               panelCanvasGroup.alpha > 0f;
    }

    /// <summary>
    /// Keeps the content and the raised sorting order until the shrink ends, then clears everything
    /// as HideImmediate does.
    /// </summary>
    private IEnumerator HideAnimated(string previousTutorialId)
    {
        // The panel must stop answering clicks the moment it begins to close.
        if (panelCanvasGroup != null)
        {
            panelCanvasGroup.interactable = false;
            panelCanvasGroup.blocksRaycasts = false;
        }
        // Keeps the canvas on top while it shrinks, so the closing panel is not drawn under other
        // canvases.
        ApplyCanvasPriority(true);
        PlayPresentation(false);

        // Waits for AnimateScale to set the field back to null after its last scale step.
        while (_scaleAnimation != null)
        {
            yield return null;
        }

        HideAllTutorialObjects();
        HideExternalSection();

        _currentTutorial = null;
        _currentExplanationIndex = 0;
        // Restores the resting scale after the shrink, so the next show starts from the right
        // size.
        SetVisible(false, false);
        SetTutorialModeActive(false);
        RefreshNavigationButtons();
        // Cleared before the event fires, so a Show called by a TutorialHidden listener does not
        // stop this finished coroutine.
        _hideAnimation = null;
        TutorialHidden?.Invoke(previousTutorialId);
    }

    /// <summary>
    /// Does nothing on the last page. With zero pages, 0 &gt;= -1 also returns, so the index never
    /// moves.
    /// </summary>
    public void Next()
    {
        if (_currentTutorial == null)
        {
            return;
        }

        if (_currentExplanationIndex >= _currentTutorial.explanations.Count - 1)
        {
            return;
        }

        _currentExplanationIndex++;
        RefreshExplanationState();
    }

    /// <summary>
    /// Does nothing on the first page or when no binding is shown, for example with an external
    /// section.
    /// </summary>
    public void Back()
    {
        if (_currentTutorial == null)
        {
            return;
        }

        if (_currentExplanationIndex <= 0)
        {
            return;
        }

        _currentExplanationIndex--;
        RefreshExplanationState();
    }

    /// <summary>
    /// Clears the list, including runtime bindings, then rediscovers. With auto-discovery off, the
    /// list stays empty.
    /// </summary>
    public void RebuildTutorialCache()
    {
        _initialized = false;
        tutorials.Clear();
        Initialize();
    }

    /// <summary>
    /// Does real work only once until _initialized is reset. Each reference is searched for only if
    /// the inspector left it empty.
    /// </summary>
    private void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        if (tutorialsRoot == null)
        {
            // Transform.Find here matches only a direct child of the panel.
            tutorialsRoot = transform.Find("Tutorials");
        }

        if (financialAlertRoot == null)
        {
            Transform financialAlert = transform.Find("FinancialAlert");
            financialAlertRoot = financialAlert != null ? financialAlert.gameObject : null;
        }

        if (screenReferencePointsRoot == null)
        {
            screenReferencePointsRoot = transform.Find("ScreenReferencePoints");
        }

        if (tutorialContainer == null)
        {
            // Depth-first search of all descendants. The first match by exact name wins.
            Transform foundContainer = FindChildRecursive(transform, "Tutorial_Container");
            tutorialContainer = foundContainer != null ? foundContainer.GetComponent<RectTransform>() : null;
        }

        if (animationTarget == null)
        {
            animationTarget = tutorialContainer != null ? tutorialContainer : transform;
        }

        if (animationTarget != null)
        {
            // Records the resting scale each time initialization runs.
            _animationTargetVisibleScale = animationTarget.localScale;
        }

        if (tutorialTitleContainer == null)
        {
            tutorialTitleContainer = FindChildRecursive(transform, "TutorialTitleContainer");
        }

        if (explanationContainer == null)
        {
            // Searches under the tutorials root when there is one, so a same-named object
            // elsewhere in the panel is not picked.
            explanationContainer = FindChildRecursive(
                tutorialsRoot != null ? tutorialsRoot : transform,
                "ExplanationContainer");
        }

        if (panelCanvasGroup == null)
        {
            panelCanvasGroup = GetComponent<CanvasGroup>();
        }

        if (panelCanvas == null)
        {
            panelCanvas = GetComponent<Canvas>();
        }

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        if (panelCanvas != null)
        {
            // Recorded on every initialization, and restored by ApplyCanvasPriority whenever the
            // panel hides.
            _originalSortingOrder = panelCanvas.sortingOrder;
        }

        if (backButton == null)
        {
            backButton = FindButton("BackButton");
        }

        if (nextButton == null)
        {
            nextButton = FindButton("NextButton");
        }

        if (closeButtons == null || closeButtons.Length == 0)
        {
            Button legacyCloseButton = FindButton("CloseButton");

            if (legacyCloseButton == null)
            {
                legacyCloseButton = FindButton("ParrotButton");
            }

            if (legacyCloseButton != null)
            {
                closeButtons = new[] { legacyCloseButton };
            }
        }

        // Discovery needs the tutorials root. Without it, only inspector bindings are indexed.
        if (autoDiscoverTutorials && tutorialsRoot != null)
        {
            DiscoverTutorials();
        }

        // The lookup is built after discovery so it holds the final list. Buttons are wired last.
        BuildLookup();
        WireButtons();
        _initialized = true;
    }

    /// <summary>
    /// With an explanation container, each of its children is a tutorial. Otherwise tutorials are
    /// found anywhere under the tutorials root.
    /// </summary>
    private void DiscoverTutorials()
    {
        if (explanationContainer != null)
        {
            DiscoverTutorialsFromContainers();
            return;
        }

        DiscoverTutorialsFromDescendants();
    }

    /// <summary>
    /// Each direct child of the explanation container that has pages becomes a tutorial named after
    /// it. A title with the same name in the title container is added to its objects.
    /// </summary>
    private void DiscoverTutorialsFromContainers()
    {
        tutorials.Clear();

        foreach (Transform child in explanationContainer)
        {
            if (child == null || IsInfrastructureObject(child) || !HasExplanationDescendant(child))
            {
                continue;
            }

            var tutorial = new TutorialBinding
            {
                tutorialId = child.name,
                screenReferencePoint = FindScreenReferencePoint(child.name)
            };

            tutorial.tutorialObjects.Add(child.gameObject);

            Transform matchingTitle = FindDirectChild(tutorialTitleContainer, child.name);

            // Mobile layout variant: the explanation is named "X_MOBILE" but its
            // title lives in the container under the base name "X" (desktop layout).
            if (matchingTitle == null &&
                child.name.EndsWith(MobileTutorialSuffix, System.StringComparison.Ordinal))
            {
                // For example, "Shop_MOBILE" with no matching title looks up the title "Shop".
                string baseName = child.name.Substring(
                    0, child.name.Length - MobileTutorialSuffix.Length);
                matchingTitle = FindDirectChild(tutorialTitleContainer, baseName);
            }

            if (matchingTitle != null)
            {
                tutorial.tutorialObjects.Add(matchingTitle.gameObject);
            }

            // Pages at any depth under the child are collected, then sorted by their numeric
            // suffix.
            AddExplanations(child, tutorial.explanations);
            SortExplanations(tutorial.explanations);
            tutorials.Add(tutorial);
        }
    }

    /// <summary>
    /// The first object containing pages becomes a tutorial, and objects already inside a found
    /// tutorial are skipped. For Tutorials/Intro/Group/Explanation_0, Intro is the tutorial and
    /// Group is skipped. Of several objects with one name, only the first becomes a tutorial.
    /// </summary>
    private void DiscoverTutorialsFromDescendants()
    {
        var discoveredTutorials = new Dictionary<string, TutorialBinding>(System.StringComparer.Ordinal);
        var discoveredRoots = new List<Transform>();

        foreach (Transform candidate in tutorialsRoot.GetComponentsInChildren<Transform>(true))
        {
            if (candidate == tutorialsRoot || IsInfrastructureObject(candidate))
            {
                continue;
            }

            // Page objects themselves are never tutorials, even if they contain other pages.
            if (candidate.name.StartsWith(explanationPrefix, System.StringComparison.Ordinal))
            {
                continue;
            }

            if (IsInsideAnyRoot(candidate, discoveredRoots) || !HasExplanationDescendant(candidate) ||
                discoveredTutorials.ContainsKey(candidate.name))
            {
                continue;
            }

            var tutorial = new TutorialBinding
            {
                tutorialId = candidate.name,
                screenReferencePoint = FindScreenReferencePoint(candidate.name)
            };

            tutorial.tutorialObjects.Add(candidate.gameObject);
            AddExplanations(candidate, tutorial.explanations);

            discoveredTutorials.Add(candidate.name, tutorial);
            discoveredRoots.Add(candidate);
        }

        tutorials.Clear();
        tutorials.AddRange(discoveredTutorials.Values);

        foreach (TutorialBinding tutorial in tutorials)
        {
            SortExplanations(tutorial.explanations);
        }
    }

    /// <summary>
    /// Skips null bindings and blank ids. A later binding with an id already seen replaces the
    /// earlier one. Pages are sorted here too, so inspector lists are put in order.
    /// </summary>
    private void BuildLookup()
    {
        _tutorialsById.Clear();

        foreach (TutorialBinding tutorial in tutorials)
        {
            if (tutorial == null ||
                string.IsNullOrEmpty(tutorial.tutorialId) ||
                string.IsNullOrEmpty(tutorial.tutorialId.Trim()))
            {
                continue;
            }

            SortExplanations(tutorial.explanations);
            _tutorialsById[tutorial.tutorialId] = tutorial;
        }
    }

    /// <summary>
    /// Removes listeners first, so repeated initialization never adds a second callback to the same
    /// button.
    /// </summary>
    private void WireButtons()
    {
        RemoveButtonListeners();

        if (backButton != null)
        {
            backButton.onClick.AddListener(OnBackButtonPressed);
        }

        if (nextButton != null)
        {
            nextButton.onClick.AddListener(OnNextButtonPressed);
        }

        if (closeButtons == null)
        {
            return;
        }

        foreach (Button closeButton in closeButtons)
        {
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonPressed);
            }
        }
    }

    /// <summary>
    /// Removes the callbacks from the buttons currently referenced.
    /// </summary>
    private void RemoveButtonListeners()
    {
        if (backButton != null)
        {
            backButton.onClick.RemoveListener(OnBackButtonPressed);
        }

        if (nextButton != null)
        {
            nextButton.onClick.RemoveListener(OnNextButtonPressed);
        }

        if (closeButtons == null)
        {
            return;
        }

        foreach (Button closeButton in closeButtons)
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(OnCloseButtonPressed);
            }
        }
    }

    /// <summary>
    /// Plays the navigation sound even when Back makes no change, such as on the first page.
    /// </summary>
    private void OnBackButtonPressed()
    {
        PlayClip(navigationClip);
        Back();
    }

    private void OnNextButtonPressed()
    {
        PlayClip(navigationClip);
        Next();
    }

    /// <summary>
    /// Plays the close sound and starts the normal hide.
    /// </summary>
    private void OnCloseButtonPressed()
    {
        PlayClip(closeClip);
        Hide();
    }

    /// <summary>
    /// Keeps exactly one page active, the one at the current index. The panel is then placed for
    /// that page and the buttons are refreshed.
    /// </summary>
    private void RefreshExplanationState()
    {
        if (_currentTutorial == null)
        {
            return;
        }

        for (int i = 0; i < _currentTutorial.explanations.Count; i++)
        {
            SetActive(_currentTutorial.explanations[i], i == _currentExplanationIndex);
        }

        MoveContainerToCurrentExplanationReferencePoint();
        RefreshNavigationButtons();
        ExplanationChanged?.Invoke(_currentTutorial.tutorialId, _currentExplanationIndex);
    }

    /// <summary>
    /// Leaves the container where it is when moving is off or the tutorial has no reference point.
    /// </summary>
    private void MoveContainerToReferencePoint(TutorialBinding tutorial)
    {
        if (!moveContainerToScreenReferencePoint ||
            tutorialContainer == null ||
            tutorial == null ||
            tutorial.screenReferencePoint == null)
        {
            return;
        }

        tutorialContainer.position = tutorial.screenReferencePoint.position;
    }

    private void MoveContainerToCurrentExplanationReferencePoint()
    {
        // Investment tutorials target a live dashboard card, which can move as its
        // layout settles. They handle their own anchoring on LateUpdate.
        if (UpdateInvestmentTutorialLayout())
        {
            return;
        }

        // Otherwise, the per-page point is tried first, then the tutorial-level point, and if
        // neither exists the container stays where it is.
        if (!moveContainerToScreenReferencePoint ||
            tutorialContainer == null ||
            _currentTutorial == null)
        {
            return;
        }

        RectTransform referencePoint = FindExplanationScreenReferencePoint(
            _currentTutorial.tutorialId,
            _currentExplanationIndex);

        if (referencePoint != null)
        {
            tutorialContainer.position = referencePoint.position;
            return;
        }

        MoveContainerToReferencePoint(_currentTutorial);
    }

    /// <summary>
    /// With 3 pages, index 0 hides Back and shows Next, and index 2 does the reverse. One page or
    /// no binding hides both.
    /// </summary>
    private void RefreshNavigationButtons()
    {
        int explanationCount = _currentTutorial != null ? _currentTutorial.explanations.Count : 0;
        SetActive(backButton != null ? backButton.gameObject : null, explanationCount > 1 && _currentExplanationIndex > 0);
        SetActive(nextButton != null ? nextButton.gameObject : null, explanationCount > 1 && _currentExplanationIndex < explanationCount - 1);
    }

    /// <summary>
    /// Conflict hiding applies only while something is showing, so these events never hide an empty
    /// panel twice.
    /// </summary>
    private bool ShouldAutoHideForPanelConflicts()
    {
        return hideWhenOtherPanelsOpen && IsShowing;
    }

    /// <summary>
    /// UI event types that open another panel or trigger travel. Any type not listed leaves the
    /// tutorial open.
    /// </summary>
    private bool IsPanelOpeningEvent(UIEventTypes eventType)
    {
        switch (eventType)
        {
            case UIEventTypes.Open:
            case UIEventTypes.OpenAudio:
            case UIEventTypes.OpenMissionsPanel:
            case UIEventTypes.TravelToSun:
            case UIEventTypes.TravelToWater:
            case UIEventTypes.TravelToFire:
            case UIEventTypes.TravelToEarth:
            case UIEventTypes.ConfirmDestination:
            case UIEventTypes.OpenForge:
            case UIEventTypes.ShowQuests:
            case UIEventTypes.OpenMinimap:
            case UIEventTypes.OpenFarm:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// IsChildOf is also true for the root itself, so a found root is never visited twice.
    /// </summary>
    private bool IsInsideAnyRoot(Transform child, List<Transform> roots)
    {
        foreach (Transform root in roots)
        {
            if (child.IsChildOf(root))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Minigame tutorial event types that open a panel. Any other type leaves the tutorial open.
    /// </summary>
    private bool IsPanelOpeningEvent(MinigameTutorialType eventType)
    {
        return eventType == MinigameTutorialType.ShowPanel ||
               eventType == MinigameTutorialType.ShowInstructions ||
               eventType == MinigameTutorialType.ShowPanelPopUp;
    }

    /// <summary>
    /// Game event names are compared exactly and case-sensitively against this fixed set.
    /// </summary>
    private bool IsPanelOpeningEvent(string eventName)
    {
        if (string.IsNullOrEmpty(eventName))
        {
            return false;
        }

        return eventName == "MinimapOpened" ||
               eventName == "MinimapOpenning" ||
               eventName == "StoreOpens" ||
               eventName == "inventoryOpenning" ||
               eventName == "Pause";
    }

    /// <summary>
    /// Goes through every binding, runtime ones included, so no earlier tutorial's objects stay
    /// active.
    /// </summary>
    private void HideAllTutorialObjects()
    {
        foreach (TutorialBinding tutorial in tutorials)
        {
            foreach (GameObject tutorialObject in tutorial.tutorialObjects)
            {
                SetActive(tutorialObject, false);
            }
        }
    }

    /// <summary>
    /// Deactivates the external section, if any, and resets the section and its id.
    /// </summary>
    private void HideExternalSection()
    {
        if (_currentExternalSection != null)
        {
            SetActive(_currentExternalSection, false);
        }

        _currentExternalSection = null;
        _currentExternalSectionId = string.Empty;
    }

    /// <summary>
    /// Goes backwards so RemoveAt does not skip the next entry. Every binding with the id is
    /// removed, discovered ones included, and Unity destroys the objects at the end of the frame.
    /// </summary>
    private void RemoveDynamicTutorial(string tutorialId)
    {
        for (int i = tutorials.Count - 1; i >= 0; i--)
        {
            TutorialBinding tutorial = tutorials[i];

            if (tutorial == null || !string.Equals(tutorial.tutorialId, tutorialId, System.StringComparison.Ordinal))
            {
                continue;
            }

            foreach (GameObject tutorialObject in tutorial.tutorialObjects)
            {
                if (tutorialObject != null)
                {
                    Destroy(tutorialObject);
                }
            }

            tutorials.RemoveAt(i);
        }

        _tutorialsById.Remove(tutorialId);
    }

    /// <summary>
    /// Parenting with worldPositionStays false puts the object in the parent's local space, and
    /// Stretch makes it fill the parent.
    /// </summary>
    private RectTransform CreateDynamicRect(string objectName, Transform parent)
    {
        GameObject dynamicObject = new GameObject(objectName, typeof(RectTransform));
        RectTransform rect = dynamicObject.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        Stretch(rect);
        return rect;
    }

    /// <summary>
    /// Adds one text line to the lesson page's vertical layout. A blank value adds nothing.
    /// </summary>
    private void AddDynamicLessonLine(
        RectTransform parent,
        string objectName,
        string value,
        TextMeshProUGUI styleSample,
        float preferredHeight,
        TMPro.FontStyles fontStyle)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        TextMeshProUGUI line = CreateDynamicText(objectName, parent, styleSample);
        line.text = value;
        line.fontStyle = fontStyle;
        line.alignment = TextAlignmentOptions.Center;
        line.textWrappingMode = TextWrappingModes.Normal;
        // Overflow lets long text go past the line's preferred height instead of cutting it off.
        line.overflowMode = TextOverflowModes.Overflow;

        // The vertical layout reads this element's preferred height and lets the line take the
        // full width.
        var layout = line.gameObject.AddComponent<LayoutElement>();
        layout.preferredHeight = preferredHeight;
        layout.flexibleWidth = 1f;
    }

    /// <summary>
    /// Creates a UI text object. CanvasRenderer is needed for a UI graphic to draw.
    /// </summary>
    private TextMeshProUGUI CreateDynamicText(
        string objectName,
        Transform parent,
        TextMeshProUGUI styleSample)
    {
        GameObject textObject = new GameObject(
            objectName,
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI));

        RectTransform rect = textObject.GetComponent<RectTransform>();
        rect.SetParent(parent, false);

        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();

        // Copies only font, material, size, auto-size, colour and spacing from the sample. Callers
        // then set alignment and wrapping themselves.
        if (styleSample != null)
        {
            text.font = styleSample.font;
            text.fontSharedMaterial = styleSample.fontSharedMaterial;
            text.fontSize = styleSample.fontSize;
            text.enableAutoSizing = styleSample.enableAutoSizing;
            text.fontSizeMin = styleSample.fontSizeMin;
            text.fontSizeMax = styleSample.fontSizeMax;
            text.color = styleSample.color;
            text.characterSpacing = styleSample.characterSpacing;
            text.lineSpacing = styleSample.lineSpacing;
        }

        // Turning off raycasts keeps runtime text from blocking clicks on buttons below it.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Fills the parent with zero offsets and resets the scale to 1. Null is ignored.
    /// </summary>
    private static void Stretch(RectTransform rect)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
    }

    /// <summary>
    /// Switches between the tutorial hierarchy and the financial alert, so the alert is shown
    /// exactly when tutorial mode is off.
    /// </summary>
    private void SetTutorialModeActive(bool active)
    {
        if (tutorialsRoot != null)
        {
            tutorialsRoot.gameObject.SetActive(active);
        }

        SetActive(financialAlertRoot, !active);
    }

    /// <summary>
    /// Without a canvas group, the whole GameObject is toggled. Hiding that way disables this
    /// component, which triggers OnDisable, drops its listeners and resets initialization.
    /// </summary>
    private void SetVisible(bool visible, bool animatePresentation = true)
    {
        if (panelCanvasGroup == null)
        {
            ApplyCanvasPriority(visible);
            gameObject.SetActive(visible);
            return;
        }

        // Alpha, interactivity and raycast blocking change together, so a hidden panel cannot be
        // clicked.
        panelCanvasGroup.alpha = visible ? 1f : 0f;
        panelCanvasGroup.interactable = visible;
        panelCanvasGroup.blocksRaycasts = visible;

        ApplyCanvasPriority(visible);

        if (animatePresentation)
        {
            PlayPresentation(visible);
        }
        else if (!visible && animationTarget != null)
        {
            // Restore the resting scale for the next display.
            animationTarget.localScale = _animationTargetVisibleScale;
        }
    }

    /// <summary>
    /// Without a scale animation, the show sound plays here directly. With one, AnimateScale plays
    /// it. Any running scale animation is stopped first so two never run together.
    /// </summary>
    private void PlayPresentation(bool visible)
    {
        if (!animateScale || animationTarget == null)
        {
            if (visible)
            {
                PlayClip(showClip);
            }

            return;
        }

        if (_scaleAnimation != null)
        {
            StopCoroutine(_scaleAnimation);
        }

        _scaleAnimation = StartCoroutine(AnimateScale(visible));
    }

    /// <summary>
    /// A show jumps to hiddenScale, rises to the overshoot over 65% of the duration, then settles
    /// over the rest. With 0.18 seconds that is about 0.117 and 0.063 seconds.
    /// </summary>
    private IEnumerator AnimateScale(bool visible)
    {
        if (visible)
        {
            PlayClip(showClip);
            animationTarget.localScale = _animationTargetVisibleScale * hiddenScale;
            yield return ScaleOverTime(
                _animationTargetVisibleScale * hiddenScale,
                _animationTargetVisibleScale * overshootScale,
                Mathf.Max(0.01f, showScaleDuration * 0.65f));
            yield return ScaleOverTime(
                _animationTargetVisibleScale * overshootScale,
                _animationTargetVisibleScale,
                Mathf.Max(0.01f, showScaleDuration * 0.35f));
        }
        else
        {
            // A hide shrinks from the current scale, so a half-finished pop still ends at
            // hiddenScale.
            yield return ScaleOverTime(
                animationTarget.localScale,
                _animationTargetVisibleScale * hiddenScale,
                Mathf.Max(0.01f, hideScaleDuration));
        }

        // Cleared only after the last step, which is the signal HideAnimated waits for.
        _scaleAnimation = null;
    }

    /// <summary>
    /// Eases out cubically: the fraction of time elapsed t becomes 1 − (1 − t)³, so halfway through
    /// time the scale is 87.5% of the way. After the loop it sets the exact end value.
    /// </summary>
    private IEnumerator ScaleOverTime(Vector3 from, Vector3 to, float duration)
    {
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // The first step is applied after one frame's delta, so the animation starts moving on
            // its first frame.
            elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            float alpha = Mathf.Clamp01(elapsed / duration);
            float easedAlpha = 1f - Mathf.Pow(1f - alpha, 3f);
            animationTarget.localScale = Vector3.LerpUnclamped(from, to, easedAlpha);
            yield return null;
        }

        animationTarget.localScale = to;
    }

    /// <summary>
    /// PlayOneShot lets sounds overlap instead of cutting each other off. A missing source or clip
    /// plays nothing.
    /// </summary>
    private void PlayClip(AudioClip clip)
    {
        if (audioSource == null || clip == null)
        {
            return;
        }

        audioSource.PlayOneShot(clip);
    }

    /// <summary>
    /// When raising is off or there is no canvas, the sorting order is never changed.
    /// </summary>
    private void ApplyCanvasPriority(bool visible)
    {
        if (!raiseCanvasWhileVisible || panelCanvas == null)
        {
            return;
        }

        panelCanvas.sortingOrder = visible ? visibleSortingOrder : _originalSortingOrder;
    }

    /// <summary>
    /// Names of the panel's own structure. Discovery never treats these objects as tutorials.
    /// </summary>
    private bool IsInfrastructureObject(Transform child)
    {
        return child.name == "Tutorial_Container" ||
               child.name == "TutorialTitleContainer" ||
               child.name == "ExplanationContainer" ||
               child.name == "Back/Next_Buttons" ||
               child.name == "BackButton" ||
               child.name == "NextButton";
    }

    /// <summary>
    /// Searches all descendants by name and returns null when the object, or its Button, is
    /// missing.
    /// </summary>
    private Button FindButton(string buttonName)
    {
        Transform button = FindChildRecursive(transform, buttonName);

        if (button == null)
        {
            return null;
        }

        return button.GetComponent<Button>();
    }

    /// <summary>
    /// Matches only direct children of the reference root by exact name. The first match wins.
    /// </summary>
    private RectTransform FindScreenReferencePoint(string tutorialId)
    {
        if (screenReferencePointsRoot == null)
        {
            return null;
        }

        foreach (Transform child in screenReferencePointsRoot)
        {
            if (child.name == tutorialId)
            {
                return child.GetComponent<RectTransform>();
            }
        }

        return null;
    }

    /// <summary>
    /// For id "Farm" and index 1 with the default prefix, this returns
    /// ScreenReferencePoints/Farm/Explanation_1, if it exists.
    /// </summary>
    private RectTransform FindExplanationScreenReferencePoint(string tutorialId, int explanationIndex)
    {
        RectTransform tutorialReference = FindScreenReferencePoint(tutorialId);

        if (tutorialReference == null)
        {
            return null;
        }

        string childName = $"{explanationPrefix}{explanationIndex}";

        foreach (Transform child in tutorialReference)
        {
            if (child.name == childName)
            {
                return child.GetComponent<RectTransform>();
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first: each child is tested, then its subtree, before the next sibling. The root
    /// itself is never tested.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName)
    {
        foreach (Transform child in root)
        {
            if (child.name == childName)
            {
                return child;
            }

            Transform found = FindChildRecursive(child, childName);

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks only one level down, and a null root returns null.
    /// </summary>
    private Transform FindDirectChild(Transform root, string childName)
    {
        if (root == null)
        {
            return null;
        }

        foreach (Transform child in root)
        {
            if (child.name == childName)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// The root is skipped, so an object counts only if something below it, inactive ones included,
    /// is a page.
    /// </summary>
    private bool HasExplanationDescendant(Transform root)
    {
        foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
        {
            if (candidate != root && candidate.name.StartsWith(explanationPrefix, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Includes inactive pages at any depth. The Contains check stops a page from being added twice
    /// when rediscovery runs over the same list.
    /// </summary>
    private void AddExplanations(Transform root, List<GameObject> explanations)
    {
        foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
        {
            if (!candidate.name.StartsWith(explanationPrefix, System.StringComparison.Ordinal))
            {
                continue;
            }

            if (!explanations.Contains(candidate.gameObject))
            {
                explanations.Add(candidate.gameObject);
            }
        }
    }

    /// <summary>
    /// Sorts by numeric suffix. Pages whose suffix does not parse all get int.MaxValue, so they go
    /// last in no fixed order among themselves.
    /// </summary>
    private void SortExplanations(List<GameObject> explanations)
    {
        explanations.Sort((left, right) =>
        {
            return GetExplanationIndex(left).CompareTo(GetExplanationIndex(right));
        });
    }

    /// <summary>
    /// Parses the text after the prefix. "Explanation_10" gives 10, so it sorts after
    /// "Explanation_2" by number rather than alphabetically. A null object or a non-numeric suffix
    /// gives int.MaxValue.
    /// </summary>
    private int GetExplanationIndex(GameObject explanation)
    {
        if (explanation == null)
        {
            return int.MaxValue;
        }

        string indexText = explanation.name.Substring(explanationPrefix.Length);

        if (!int.TryParse(indexText, out int parsedIndex))
        {
            return int.MaxValue;
        }

        return parsedIndex;
    }

    /// <summary>
    /// Ignores null targets and calls SetActive only when the state actually changes.
    /// </summary>
    private void SetActive(GameObject target, bool active)
    {
        if (target != null && target.activeSelf != active)
        {
            target.SetActive(active);
        }
    }

    /// <summary>
    /// Serializable so bindings can be edited in the inspector list. Show activates tutorialObjects
    /// as a group, and only one of the explanations is active at a time.
    /// </summary>
    [System.Serializable]
    private class TutorialBinding
    {
        /// <summary>
        /// The key in the lookup and the id reported to events. Blank ids are left out of the
        /// lookup.
        /// </summary>
        public string tutorialId;
        /// <summary>
        /// Optional tutorial-level position. Runtime bindings leave it null.
        /// </summary>
        public RectTransform screenReferencePoint;
        /// <summary>
        /// Activated on show and deactivated on hide. Runtime removal destroys them.
        /// </summary>
        public List<GameObject> tutorialObjects = new List<GameObject>();
        /// <summary>
        /// Ordered by page index after sorting. The current page index always points into this
        /// list.
        /// </summary>
        public List<GameObject> explanations = new List<GameObject>();
    }
}
