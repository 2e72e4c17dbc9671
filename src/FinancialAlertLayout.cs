/*
 * Lays out a two-page financial alert card inside a canvas, fitted to the screen's safe area.
 * Initialize finds named children under a panel and builds an information style. It then either
 * hands the panel to FinancialAlertPrefabLayout or restyles and reparents the pages, buttons, page
 * number and bird for a generated layout. Refresh turns the safe area into local units and calls
 * ApplyLayout, which measures every page, sizes the card from the active page, and places the
 * frame, buttons, bird and page contents. LateUpdate calls Refresh again when inspector settings,
 * the safe area, the screen size or the canvas size change. Until Initialize succeeds, Refresh and
 * LateUpdate do nothing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class FinancialAlertLayout : MonoBehaviour
{
    [Tooltip("Use the source prefab's authored hierarchy and styling as the base. Turn off only to use the earlier generated layout.")]
    [SerializeField] private bool usePrefabConstruction = true;
    /// <summary>
    /// Passed to the authored layout on every layout pass, and used only in prefab mode.
    /// </summary>
    [SerializeField] private FinancialPrefabLayoutSettings prefabLayout = new();
    /// <summary>
    /// Applied through the information style on every layout pass, in both prefab and generated
    /// modes.
    /// </summary>
    [SerializeField] private FinancialInformationColors informationColors = new();
    [Header("Card Size")]
    [SerializeField, Min(400f)] private float designHeight = 720f;
    [SerializeField, Min(400f)] private float preferredWidth = 1000f;
    /// <summary>
    /// Width the card must fit at its scale; ApplyLayout divides the usable screen width by it.
    /// OnValidate keeps it no larger than preferredWidth.
    /// </summary>
    [SerializeField, Min(300f)] private float minimumWidth = 600f;
    [SerializeField, Min(300f)] private float minimumHeight = 600f;
    [SerializeField, Min(400f)] private float maximumHeight = 860f;
    [SerializeField, Range(.3f, .85f)] private float screenHeightFraction = .74f;
    [SerializeField, Range(.3f, .88f)] private float screenWidthFraction = .88f;
    [Header("Spacing")]
    [SerializeField, Range(16f, 96f)] private float padding = 48f;
    [SerializeField, Range(8f, 48f)] private float sectionGap = 24f;
    [SerializeField, Range(8f, 48f)] private float contentInset = 24f;
    [SerializeField, Range(72f, 144f)] private float buttonSize = 112f;
    /// <summary>
    /// ApplyLayout caps this at half of sectionGap vertically and half of padding horizontally, so
    /// the frame never reaches past the gaps around it.
    /// </summary>
    [Tooltip("Extra room around the summary and balance frame, limited by the surrounding spacing."), SerializeField, Range(0f, 32f)] private float frameInset = 18f;
    [Header("Bird Graphic")]
    [Tooltip("Offset from the card's left padding and footer center, in layout units. Positive X moves right; positive Y moves up. The bird remains hidden on cards narrower than 700 layout units.")]
    [SerializeField] private Vector2 birdPositionOffset = new Vector2(30f, 0f);
    [Tooltip("Bird width (X) and height (Y), in layout units before screen scaling.")]
    [SerializeField] private Vector2 birdSize = new Vector2(48f, 96f);
    [Header("Typography")]
    [SerializeField, Range(24f, 56f)] private float titleFontSize = 42f;
    [SerializeField, Range(24f, 56f)] private float bodyFontSize = 42f;
    [SerializeField, Range(0f, 24f)] private float bodyLineSpacing = 12f;
    [SerializeField, Range(24f, 40f)] private float moneyLabelFontSize = 32f;
    [SerializeField, Range(32f, 48f)] private float moneyFontSize = 44f;
    [SerializeField, Range(24f, 44f)] private float minimumMoneyFontSize = 36f;
    [SerializeField, Range(24f, 44f)] private float pageNumberFontSize = 34f;
    [SerializeField, Range(32f, 56f)] private float closeFontSize = 46f;
    [Header("Section Heights")]
    [SerializeField, Range(88f, 160f)] private float minimumTitleHeight = 112f;
    [SerializeField, Range(160f, 240f)] private float maximumTitleHeight = 196f;
    /// <summary>
    /// The three money heights match the inline, two-line and stacked money arrangements that
    /// MeasurePage chooses between.
    /// </summary>
    [SerializeField, Range(80f, 132f)] private float inlineMoneyHeight = 96f;
    [SerializeField, Range(120f, 164f)] private float twoLineMoneyHeight = 132f;
    [SerializeField, Range(176f, 224f)] private float stackedMoneyHeight = 184f;

    /// <summary>
    /// Non-null only in prefab mode; when it is set, ApplyLayout skips the whole generated layout.
    /// </summary>
    private FinancialAlertPrefabLayout _authoredLayout;
    private FinancialInformationStyle _informationStyle;
    /// <summary>
    /// Set by OnValidate and cleared after a layout pass; LateUpdate refreshes while it is set.
    /// </summary>
    private bool _settingsDirty;
    /// <summary>
    /// Rises by one on every OnValidate call, so a change of value means the inspector settings
    /// were edited.
    /// </summary>
    public int SettingsRevision { get; private set; }
    private RectTransform _frame;
    private TextMeshProUGUI _closeLabel;
    /// <summary>
    /// _placement is created only in generated mode and carries the screen scale, so the panel and
    /// its children can be sized in unscaled layout units.
    /// </summary>
    private RectTransform _panel, _placement;
    private Canvas _canvas;
    /// <summary>
    /// Holds exactly two pages in generated mode, the overview at index 0 and the investment detail
    /// at index 1; it stays null in prefab mode.
    /// </summary>
    private Page[] _pages;
    private RectTransform _back, _next, _close, _bird;
    private TextMeshProUGUI _pageNumber;
    /// <summary>
    /// Values recorded by the last successful Refresh; LateUpdate compares them with the current
    /// ones to detect screen or canvas changes.
    /// </summary>
    private Rect _lastSafeArea;
    private Vector2 _lastScreenSize, _lastCanvasSize;

    private void OnValidate()
    {
        // These clamps keep each lower bound at or below its upper bound, and keep the bird at
        // least one unit in each direction.
        minimumWidth = Mathf.Min(minimumWidth, preferredWidth);
        minimumHeight = Mathf.Min(minimumHeight, maximumHeight);
        minimumMoneyFontSize = Mathf.Min(minimumMoneyFontSize, moneyFontSize);
        birdSize = Vector2.Max(Vector2.one, birdSize);
        // Marking the settings dirty makes the next LateUpdate re-run the layout with the new
        // values while the panel is visible.
        SettingsRevision++;
        _settingsDirty = true;
    }

    public void Initialize(RectTransform panel, Action onRead)
    {
        // Runs only once: a second call, or a null panel, returns without changes.
        if (_panel != null || panel == null) return;
        Transform first = Find(panel, "FinancialOverview_Info");
        Transform second = Find(panel, "InvestmentDetail_Info");
        // Both page roots are required; if either is missing, _panel stays null and the component
        // stays idle.
        if (first == null || second == null) return;

        _panel = panel;
        // Without a parent canvas, Refresh cannot convert the safe area and returns early.
        _canvas = GetComponentInParent<Canvas>();
        _informationStyle = new FinancialInformationStyle(
            Find(panel, "FinancialSummary_Text").GetComponent<TextMeshProUGUI>(),
            Find(panel, "InvestmentSummary_Text").GetComponent<TextMeshProUGUI>(),
            new[] { Find(panel, "ActualCash_CommonMoney_Value").GetComponent<TextMeshProUGUI>(), Find(panel, "ActualCash_OrcMoney_Value").GetComponent<TextMeshProUGUI>(), Find(panel, "InvestmentResult_CommonMoney_Value").GetComponent<TextMeshProUGUI>(), Find(panel, "InvestmentResult_OrcMoney_Value").GetComponent<TextMeshProUGUI>() });
        // Prefab mode returns here, so _pages, _placement, the buttons and the page number stay
        // null, and ApplyLayout takes the authored branch.
        if (usePrefabConstruction)
        {
            _authoredLayout = new FinancialAlertPrefabLayout(panel, transform, onRead);
            return;
        }

        // The panel is moved under a new wrapper so that scaling the wrapper scales the whole
        // card, while the panel keeps its size in layout units.
        _placement = CreateRect("FinancialCardPlacement", transform);
        panel.SetParent(_placement, false);
        Place(panel, Vector2.zero, new Vector2(preferredWidth, designHeight));

        _frame = Find(panel, "InfoContainer") as RectTransform;
        if (_frame != null) SetSliced(_frame);
        // CreatePage moves each page root under the panel. The page order matters because the code
        // below reads index 0 and index 1.
        _pages = new[]
        {
            CreatePage(first, "FinancialOverviewTitleContainer", "FinancialOverviewTitle", "FinancialSummary_Text",
                "ActualCashSection", "ActualCashLabel", "ActualCash_CommonMoney_Value", "ActualCash_OrcMoney_Value", onRead),
            CreatePage(second, "InvestmentNameContainer", "InvestmentName_Text", "InvestmentSummary_Text",
                "InvestmentResultSection", "ResultLabel", "InvestmentResult_CommonMoney_Value", "InvestmentResult_OrcMoney_Value", onRead)
        };
        // The overview body takes the investment body's color and material so both summaries look
        // alike.
        _pages[0].Body.color = _pages[1].Body.color;
        _pages[0].Body.fontSharedMaterial = _pages[1].Body.fontSharedMaterial;

        _back = Find(panel, "FinancialAlert_BackButton") as RectTransform;
        _next = Find(panel, "FinancialAlert_NextButton") as RectTransform;
        _close = Find(panel, "FinancialAlert_CloseButton") as RectTransform;
        // Each button is moved directly under the panel, so Place positions it from the panel's
        // center. Its child graphics are inset 20 units on every side.
        foreach (RectTransform button in new[] { _back, _next, _close })
        {
            if (button == null) continue;
            button.SetParent(panel, false);
            foreach (RectTransform child in button.GetComponentsInChildren<RectTransform>(true))
                if (child != button) Stretch(child, Vector2.one * 20f, Vector2.one * -20f);
        }
        if (_close != null)
        {
            // The border is stretched edge to edge, which overrides the 20-unit inset just applied
            // to it.
            if (Find(_close, "Border") is RectTransform border) Stretch(border, Vector2.zero, Vector2.zero);
            Transform art = Find(_close, "closexicon");
            if (art != null) art.gameObject.SetActive(false);
            // The close label is cloned from the first page's title so it keeps that font. It is
            // then reconfigured to closeFontSize and inset 16 units inside the button.
            _closeLabel = Instantiate(_pages[0].Title, _close);
            _closeLabel.name = "FinancialCloseLabel";
            _closeLabel.text = "X";
            ConfigureText(_closeLabel, closeFontSize, TextAlignmentOptions.Center);
            Stretch(_closeLabel.rectTransform, Vector2.one * 16f, Vector2.one * -16f);
        }
        // ParrotButton is used as the bird graphic, with its question image hidden.
        _bird = Find(panel, "ParrotButton") as RectTransform;
        if (_bird != null)
        {
            Transform question = Find(_bird, "QuestionImage");
            if (question != null) question.gameObject.SetActive(false);
        }
        // The page number is also cloned from a title but is recolored like the body text. It
        // shortens with an ellipsis inside its fixed 130 by 56 box.
        _pageNumber = Instantiate(_pages[0].Title, panel);
        _pageNumber.name = "FinancialPageNumber";
        ConfigureText(_pageNumber, pageNumberFontSize, TextAlignmentOptions.Center);
        _pageNumber.overflowMode = TextOverflowModes.Ellipsis;
        _pageNumber.color = _pages[1].Body.color;
        _pageNumber.fontSharedMaterial = _pages[1].Body.fontSharedMaterial;
        if (_bird != null)
        {
            // Moved to the panel and made the last sibling, so the bird draws above the pages.
            _bird.SetParent(panel, false);
            _bird.SetAsLastSibling();
        }

        // Turns off raycasts on every graphic that is neither under a Selectable nor on the same
        // object as a ScrollRect. Buttons, scrollbars and scroll viewports keep receiving input.
        foreach (Graphic graphic in panel.GetComponentsInChildren<Graphic>(true))
            if (graphic.GetComponentInParent<Selectable>() == null && graphic.GetComponent<ScrollRect>() == null)
                graphic.raycastTarget = false;
        // The panel background catches pointer events over the card's empty areas, so they do not
        // pass through to anything behind the card.
        Image background = panel.GetComponent<Image>();
        if (background != null) background.raycastTarget = true;
    }

    /// <summary>
    /// The string arguments are child names searched under root, so a page of either kind can be
    /// built from its own naming.
    /// </summary>
    private Page CreatePage(Transform root, string header, string title, string body, string money, string label,
        string common, string orc, Action onRead)
    {
        Page page = new Page
        {
            Root = root,
            Header = (RectTransform)Find(root, header),
            Title = Find(root, title).GetComponent<TextMeshProUGUI>(),
            Body = Find(root, body).GetComponent<TextMeshProUGUI>(),
            Money = (RectTransform)Find(root, money),
            MoneyLabel = Find(root, label).GetComponent<TextMeshProUGUI>(),
            Common = Find(root, common).GetComponent<TextMeshProUGUI>(),
            Orc = Find(root, orc).GetComponent<TextMeshProUGUI>(),
            Icon = Find(root, "InvestmentIcon_Icon") as RectTransform
        };
        // Both page roots sit at the panel's center on top of each other. ApplyLayout uses each
        // root's active state to decide which page sizes the card.
        root.SetParent(_panel, false);
        root.localPosition = Vector3.zero;
        root.localScale = Vector3.one;
        // PageLayout holds the header, money section, viewport and scroll track, so LayoutPage can
        // size all of them to the card in one place.
        page.Layout = CreateRect("PageLayout", root);
        page.Header.SetParent(page.Layout, false);
        page.Money.SetParent(page.Layout, false);
        SetSliced(page.Header);
        // The money section's own image is copied onto a new child that becomes the label backing,
        // and the original image is disabled. LayoutPage then sizes the copy around the label
        // only.
        Image moneyImage = page.Money.GetComponent<Image>();
        if (moneyImage != null)
        {
            page.MoneyLabelBacking = CreateRect("FinancialMoneyLabelBacking", page.Money);
            Image backing = page.MoneyLabelBacking.gameObject.AddComponent<Image>();
            backing.sprite = moneyImage.sprite;
            backing.color = moneyImage.color;
            backing.material = moneyImage.material;
            backing.pixelsPerUnitMultiplier = moneyImage.pixelsPerUnitMultiplier;
            backing.raycastTarget = false;
            SetSliced(page.MoneyLabelBacking);
            moneyImage.enabled = false;
        }
        HorizontalLayoutGroup moneyGroup = page.Common.GetComponentInParent<HorizontalLayoutGroup>();
        page.MoneyValueBacking = moneyGroup != null ? moneyGroup.transform as RectTransform : null;
        ConfigureText(page.Title, titleFontSize, TextAlignmentOptions.MidlineLeft);
        page.Title.overflowMode = TextOverflowModes.Ellipsis;
        ConfigureText(page.Body, bodyFontSize, TextAlignmentOptions.TopLeft);
        page.Body.lineSpacing = bodyLineSpacing;
        ConfigureText(page.MoneyLabel, moneyLabelFontSize, TextAlignmentOptions.MidlineLeft);
        page.MoneyLabel.transform.SetParent(page.Money, false);
        // The layout group is disabled so it does not override Place. The left margin of 52 leaves
        // room for the 40-unit flag centered 24 units from the left edge, which ends at 44 and
        // leaves an 8-unit gap.
        foreach (TextMeshProUGUI moneyValue in new[] { page.Common, page.Orc })
        {
            HorizontalLayoutGroup group = moneyValue.GetComponentInParent<HorizontalLayoutGroup>();
            if (group != null) group.enabled = false;
            moneyValue.transform.SetParent(page.Money, false);
            ConfigureText(moneyValue, moneyFontSize, TextAlignmentOptions.MidlineRight);
            // Auto-sizing is switched on after ConfigureText, because ConfigureText turns it off.
            moneyValue.enableAutoSizing = true;
            moneyValue.fontSizeMin = minimumMoneyFontSize;
            moneyValue.fontSizeMax = moneyFontSize;
            moneyValue.overflowMode = TextOverflowModes.Ellipsis;
            moneyValue.margin = new Vector4(52f, 0f, 8f, 0f);
            foreach (Image flag in moneyValue.GetComponentsInChildren<Image>(true))
            {
                Place(flag.rectTransform, Vector2.zero, Vector2.one * 40f);
                flag.rectTransform.anchorMin = flag.rectTransform.anchorMax = new Vector2(0f, .5f);
                flag.rectTransform.anchoredPosition = new Vector2(24f, 0f);
                flag.preserveAspect = true;
            }
        }
        // Both backings become first siblings and so draw behind the texts. The label backing
        // moves last, which puts it before everything else.
        if (page.MoneyValueBacking != null)
        {
            SetSliced(page.MoneyValueBacking);
            page.MoneyValueBacking.SetAsFirstSibling();
        }
        if (page.MoneyLabelBacking != null) page.MoneyLabelBacking.SetAsFirstSibling();

        // The icon moves into the header. Its type-symbol frame is 76 units square, with each
        // 26-unit symbol set 24 units right of and 24 units below the frame's center.
        if (page.Icon != null)
        {
            page.Icon.SetParent(page.Header, false);
            page.Icon.GetComponent<Image>().preserveAspect = true;
            Transform border = Find(page.Icon, "InvestmentIconBorder");
            if (border != null) border.gameObject.SetActive(false);
            Transform symbolFrame = Find(page.Icon, "InvestmentTypeIcons");
            if (symbolFrame != null)
            {
                Place(symbolFrame as RectTransform, Vector2.zero, Vector2.one * 76f);
                foreach (Image symbol in symbolFrame.GetComponentsInChildren<Image>(true))
                {
                    Place(symbol.rectTransform, new Vector2(24f, -24f), Vector2.one * 26f);
                    symbol.preserveAspect = true;
                }
            }
        }
        else
            foreach (Image image in page.Header.GetComponentsInChildren<Image>(true))
                if (image.transform != page.Header) image.enabled = false;

        // RectMask2D clips the body to the viewport, and the clear image gives the viewport a
        // raycast surface for dragging.
        page.Viewport = CreateRect("FinancialSummaryViewport", page.Layout);
        page.Viewport.gameObject.AddComponent<RectMask2D>();
        page.Viewport.gameObject.AddComponent<Image>().color = Color.clear;
        page.Scroll = page.Viewport.gameObject.AddComponent<FinancialAlertScrollRect>();
        page.Scroll.Interacted = onRead;
        page.Scroll.viewport = page.Viewport;
        page.Scroll.content = page.Body.rectTransform;
        page.Scroll.horizontal = false;
        page.Scroll.movementType = ScrollRect.MovementType.Clamped;
        page.Scroll.scrollSensitivity = 42f;
        page.Body.transform.SetParent(page.Viewport, false);
        // The body is anchored to the viewport's top edge across its full width, with its pivot at
        // the top. LayoutPage's sizeDelta.y therefore grows the body downward at the viewport's
        // width.
        page.Body.rectTransform.anchorMin = new Vector2(0f, 1f);
        page.Body.rectTransform.anchorMax = Vector2.one;
        page.Body.rectTransform.pivot = new Vector2(.5f, 1f);

        // A bottom-to-top scrollbar reads 1 at the top, which matches the normalized position of 1
        // that LayoutPage uses for the top.
        RectTransform track = CreateRect("FinancialScrollTrack", page.Layout);
        track.gameObject.AddComponent<Image>().color = new Color(.25f, .16f, .04f, .4f);
        RectTransform area = CreateRect("Handle", track);
        Image handle = area.gameObject.AddComponent<Image>();
        handle.color = new Color(.45f, .26f, .03f);
        Stretch(area, Vector2.zero, Vector2.zero);
        page.Scrollbar = track.gameObject.AddComponent<Scrollbar>();
        page.Scrollbar.direction = Scrollbar.Direction.BottomToTop;
        page.Scrollbar.handleRect = area;
        page.Scrollbar.targetGraphic = handle;
        page.Scroll.verticalScrollbar = page.Scrollbar;
        // Pressing on the scroll track also invokes onRead, the same callback the scroll view is
        // given.
        EventTrigger trigger = track.gameObject.AddComponent<EventTrigger>();
        EventTrigger.Entry entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
        entry.callback.AddListener(_ => onRead?.Invoke());
        trigger.triggers.Add(entry);
        return page;
    }

    public void SetPage(int current, int count)
    {
        // Writes text such as "2 / 3". It does nothing in prefab mode, where no page number
        // exists.
        if (_pageNumber != null) _pageNumber.text = current + " / " + count;
    }

    public void Refresh(bool resetScroll)
    {
        // Returns early before initialization. An empty available rect also returns without
        // recording the screen values, so LateUpdate keeps retrying.
        if (_panel == null || _canvas == null) return;
        Rect available = GetAvailableRect();
        if (available.width <= 0f || available.height <= 0f) return;
        ApplyLayout(available, resetScroll);
        _lastSafeArea = Screen.safeArea;
        _lastScreenSize = new Vector2(Screen.width, Screen.height);
        _lastCanvasSize = ((RectTransform)_canvas.transform).rect.size;
    }

    private void LateUpdate()
    {
        // Only runs while the panel is active in the hierarchy. It keeps the current scroll
        // positions because it passes false for resetScroll.
        if (_panel == null || !_panel.gameObject.activeInHierarchy || _canvas == null) return;
        if (_settingsDirty || _lastSafeArea != Screen.safeArea || _lastScreenSize != new Vector2(Screen.width, Screen.height)
            || _lastCanvasSize != ((RectTransform)_canvas.transform).rect.size) Refresh(false);
    }

    private void ApplyLayout(Rect available, bool resetScroll)
    {
        _informationStyle?.Apply(informationColors);
        if (_authoredLayout != null)
        {
            _authoredLayout.Apply(available, prefabLayout, resetScroll);
            _settingsDirty = false;
            return;
        }
        ApplyTypography();
        // Example: on a 1920 by 1080 area with the default values, the height gives 1080 × .74 /
        // 720 = 1.11 and the width gives 1920 × .88 / 600 = 2.816, so scale is 1.11. Width is
        // min(1000, 1689.6 / 1.11) = 1000, and maximumAvailable is min(860, 799.2 / 1.11) = 720.
        float scale = Mathf.Min(available.height * screenHeightFraction / designHeight, available.width * screenWidthFraction / minimumWidth);
        float width = Mathf.Min(preferredWidth, available.width * screenWidthFraction / scale);
        float maximumAvailable = Mathf.Min(maximumHeight, available.height * screenHeightFraction / scale);
        float height = maximumAvailable;
        // Every page is measured because LayoutPage needs each page's geometry, but only active
        // pages set the height; if both are active, the last one wins. The lower bound is capped
        // at maximumAvailable so the clamp's bounds never cross.
        foreach (Page page in _pages)
        {
            page.Geometry = MeasurePage(page, width);
            if (!page.Root.gameObject.activeSelf) continue;
            PageGeometry g = page.Geometry;
            height = Mathf.Clamp(padding * 2f + g.TitleHeight + g.MoneyHeight + buttonSize + sectionGap * 3f + g.ContentHeight, Mathf.Min(minimumHeight, maximumAvailable), maximumAvailable);
        }
        Place(_placement, available.center, new Vector2(width, height));
        _placement.localScale = Vector3.one * scale;
        Place(_panel, Vector2.zero, new Vector2(width, height));
        foreach (Page page in _pages) LayoutPage(page, width, height, resetScroll);
        // The frame spans from below the first active page's title to above the button row,
        // widened by the insets.
        if (_frame != null)
        {
            foreach (Page page in _pages) if (page.Root.gameObject.activeSelf)
                {
                    float boxInset = Mathf.Min(frameInset, sectionGap / 2f);
                    float sideInset = Mathf.Min(frameInset, padding / 2f);
                    float top = height / 2f - padding - page.Geometry.TitleHeight - sectionGap + boxInset;
                    float bottom = -height / 2f + padding + buttonSize + sectionGap - boxInset;
                    Place(_frame, new Vector2(0f, (top + bottom) / 2f), new Vector2(page.Geometry.InnerWidth + sideInset * 2f, Mathf.Max(1f, top - bottom)));
                    break;
                }
        }
        // Back sits 1.15 button widths left of center and next sits 1.15 to the right. When back
        // is hidden and next is shown, next moves to .65 and the page number to −.65, which
        // centers the pair: with 112-unit buttons, they land at about ±72.8.
        float buttonCenter = -height / 2f + padding + buttonSize / 2f;
        bool centerNextButton = _next != null && _next.gameObject.activeSelf && (_back == null || !_back.gameObject.activeSelf);
        Place(_back, new Vector2(-buttonSize * 1.15f, buttonCenter), Vector2.one * buttonSize);
        Place(_next, new Vector2(buttonSize * (centerNextButton ? .65f : 1.15f), buttonCenter), Vector2.one * buttonSize);
        // The close button sits in the top-right corner, inside the padding.
        Place(_close, new Vector2(width / 2f - padding - buttonSize / 2f, height / 2f - padding - buttonSize / 2f), Vector2.one * buttonSize);
        Place(_pageNumber.rectTransform, new Vector2(centerNextButton ? -buttonSize * .65f : 0f, buttonCenter), new Vector2(130f, 56f));
        if (_bird != null)
        {
            Place(_bird, new Vector2(-width / 2f + padding, buttonCenter) + birdPositionOffset, birdSize);
            // The bird is hidden on cards narrower than 700 layout units.
            _bird.gameObject.SetActive(width >= 700f);
        }
    }

    private void ApplyTypography()
    {
        // Copies the current inspector font values onto every page and clears the dirty flag. In
        // generated mode this is the step that clears the flag.
        foreach (Page page in _pages)
        {
            page.Title.fontSize = titleFontSize;
            page.Body.fontSize = bodyFontSize;
            page.Body.lineSpacing = bodyLineSpacing;
            page.MoneyLabel.fontSize = moneyLabelFontSize;
            page.Common.fontSizeMin = page.Orc.fontSizeMin = minimumMoneyFontSize;
            page.Common.fontSizeMax = page.Orc.fontSizeMax = moneyFontSize;
        }
        if (_pageNumber != null) _pageNumber.fontSize = pageNumberFontSize;
        if (_closeLabel != null) _closeLabel.fontSize = closeFontSize;
        _settingsDirty = false;
    }

    /// <summary>
    /// Measures the text's width with its margins removed, then restores the margins. MeasurePage
    /// adds the 60 units of value margin back.
    /// </summary>
    private static float PreferredTextWidth(TextMeshProUGUI text)
    {
        Vector4 original = text.margin;
        text.margin = Vector4.zero;
        float width = text.GetPreferredValues(text.text).x;
        text.margin = original;
        return width;
    }

    /// <summary>
    /// Example at width 1000 with the defaults: inner 904, header 904 − 112 − 24 = 768, and title
    /// width 768 − 48 − 100 = 620 with an icon. The title height is the text's preferred height
    /// plus 32, clamped to between 112 and 196.
    /// </summary>
    private PageGeometry MeasurePage(Page page, float width)
    {
        PageGeometry g = default;
        g.InnerWidth = width - padding * 2f;
        g.HeaderWidth = g.InnerWidth - buttonSize - sectionGap;
        g.IconSpace = page.Icon != null ? 100f : 0f;
        g.TitleWidth = Mathf.Max(1f, g.HeaderWidth - contentInset * 2f - g.IconSpace);
        g.TitleHeight = Mathf.Min(maximumTitleHeight, Mathf.Max(minimumTitleHeight, page.Title.GetPreferredValues(page.Title.text, g.TitleWidth - 2f, float.PositiveInfinity).y + 32f));
        g.TwoCurrencies = page.Orc.gameObject.activeSelf;
        // Auto-size follows the fitted value. Measure at its cap so the rows keep
        // one shared prominence instead of shrinking independently.
        page.Common.fontSize = page.Orc.fontSize = moneyFontSize;
        g.CommonWidth = PreferredTextWidth(page.Common) + 60f;
        g.OrcWidth = PreferredTextWidth(page.Orc) + 60f;
        g.LabelWidth = page.MoneyLabel.GetPreferredValues(page.MoneyLabel.text).x + 8f;
        float moneyContentWidth = g.InnerWidth - contentInset * 2f;
        // Two currencies stack when the inner width is under 740, or when both value widths plus a
        // gap exceed the content width, which is 856 in the example above.
        g.StackCurrencies = g.TwoCurrencies && (g.InnerWidth < 740f || g.CommonWidth + g.OrcWidth + sectionGap > moneyContentWidth);
        // Inline layout only applies to a single currency whose label, gap and value all fit on
        // one row. Otherwise the label sits above the value.
        g.InlineMoney = !g.TwoCurrencies && g.LabelWidth + sectionGap + g.CommonWidth <= moneyContentWidth;
        g.MoneyHeight = g.InlineMoney ? inlineMoneyHeight : g.StackCurrencies ? stackedMoneyHeight : twoLineMoneyHeight;
        // This matches the viewport width in LayoutPage, 832 in the example. The body is measured
        // 2 units narrower, then rounded up and padded by 8.
        float bodyWidth = g.InnerWidth - contentInset * 2f - 24f;
        g.ContentHeight = Mathf.Ceil(page.Body.GetPreferredValues(page.Body.text, bodyWidth - 2f, float.PositiveInfinity).y) + 8f;
        return g;
    }

    private void LayoutPage(Page page, float width, float height, bool resetScroll)
    {
        PageGeometry g = page.Geometry;
        Place(page.Layout, Vector2.zero, new Vector2(width, height));
        // Positions are offsets from the card's center; the header's left edge sits at the left
        // padding.
        float titleY = height / 2f - padding - g.TitleHeight / 2f;
        Place(page.Header, new Vector2(-width / 2f + padding + g.HeaderWidth / 2f, titleY), new Vector2(g.HeaderWidth, g.TitleHeight));
        Place(page.Title.rectTransform, new Vector2(g.IconSpace / 2f, 0f), new Vector2(g.TitleWidth, g.TitleHeight - 24f));
        // The icon's left edge sits contentInset in from the header's left edge; 38 is half the
        // icon's 76-unit size.
        if (page.Icon != null) Place(page.Icon, new Vector2(-g.HeaderWidth / 2f + contentInset + 38f, 0f), Vector2.one * 76f);
        // Despite its name, this is the money block's bottom edge: the top of the button row plus
        // sectionGap.
        float buttonCenter = -height / 2f + padding + buttonSize + sectionGap;
        float moneyY = buttonCenter + g.MoneyHeight / 2f;
        Place(page.Money, new Vector2(0f, moneyY), new Vector2(g.InnerWidth, g.MoneyHeight));
        float moneyContentWidth = g.InnerWidth - contentInset * 2f;
        // When not inline, the label sits 26 units below the money block's top and the values sit
        // 88 units below it.
        float labelY = g.InlineMoney ? 0f : g.MoneyHeight / 2f - 26f;
        float labelWidth = g.InlineMoney ? g.LabelWidth : moneyContentWidth;
        Place(page.MoneyLabel.rectTransform, new Vector2(-moneyContentWidth / 2f + labelWidth / 2f, labelY), new Vector2(labelWidth, 40f));
        float commonY = g.InlineMoney ? 0f : g.MoneyHeight / 2f - 88f;
        float commonAreaWidth = moneyContentWidth;
        float commonX = moneyContentWidth / 2f;
        // Side by side, each value gets half the content width minus a gap, and the common value
        // ends at −gap/2. Otherwise the common value is right-aligned to the content's edge. Orc
        // is always right-aligned, 56 units lower when stacked.
        if (g.TwoCurrencies && !g.StackCurrencies)
        {
            commonAreaWidth = (moneyContentWidth - sectionGap) / 2f;
            commonX = -sectionGap / 2f;
        }
        float commonWidth = Mathf.Min(commonAreaWidth, g.CommonWidth);
        float orcWidth = Mathf.Min(commonAreaWidth, g.OrcWidth);
        Place(page.Common.rectTransform, new Vector2(commonX - commonWidth / 2f, commonY), new Vector2(commonWidth, 56f));
        Place(page.Orc.rectTransform, new Vector2(moneyContentWidth / 2f - orcWidth / 2f, g.StackCurrencies ? commonY - 56f : commonY), new Vector2(orcWidth, 56f));
        Place(page.MoneyLabelBacking, page.MoneyLabel.rectTransform.anchoredPosition, new Vector2(labelWidth + 16f, g.InlineMoney ? 64f : 48f));
        // Inline, the value backing starts half a gap after the label. Otherwise it covers the
        // full content width plus 8 units on each side.
        float moneyBackingStart = g.InlineMoney ? -moneyContentWidth / 2f + labelWidth + sectionGap / 2f : -moneyContentWidth / 2f - 8f;
        float moneyBackingEnd = moneyContentWidth / 2f + 8f;
        Place(page.MoneyValueBacking, new Vector2((moneyBackingStart + moneyBackingEnd) / 2f, g.StackCurrencies ? commonY - 28f : commonY),
            new Vector2(moneyBackingEnd - moneyBackingStart, g.StackCurrencies ? 120f : g.InlineMoney ? 80f : 64f));
        float bodyTop = height / 2f - padding - g.TitleHeight - sectionGap;
        float bodyBottom = buttonCenter + g.MoneyHeight + sectionGap;
        float viewportHeight = Mathf.Max(1f, bodyTop - bodyBottom);
        // The viewport fills the space between the title and the money block. It is shifted 12
        // units left, leaving the right side for the 16-unit scrollbar.
        Place(page.Viewport, new Vector2(-12f, (bodyTop + bodyBottom) / 2f), new Vector2(g.InnerWidth - contentInset * 2f - 24f, viewportHeight));
        Place(page.Scrollbar.transform as RectTransform, new Vector2(g.InnerWidth / 2f - contentInset - 8f, (bodyTop + bodyBottom) / 2f), new Vector2(16f, viewportHeight));
        // The position is saved before resizing the body, because the new content height changes
        // what a normalized position refers to.
        float oldPosition = page.Scroll.verticalNormalizedPosition;
        page.Body.rectTransform.sizeDelta = new Vector2(0f, g.ContentHeight);
        // Scrolling is enabled only when the body is more than half a unit taller than the
        // viewport; otherwise the scrollbar is hidden and the body is pinned to the top.
        page.Scroll.vertical = g.ContentHeight > viewportHeight + .5f;
        page.Scrollbar.gameObject.SetActive(page.Scroll.vertical);
        page.Scroll.StopMovement();
        page.Scroll.verticalNormalizedPosition = resetScroll || !page.Scroll.vertical ? 1f : oldPosition;
        if (resetScroll || !page.Scroll.vertical) page.Body.rectTransform.anchoredPosition = Vector2.zero;
    }

    private Rect GetAvailableRect()
    {
        // Converts the safe area's corners into this object's local space. Overlay canvases take a
        // null camera. An empty safe area falls back to the full screen, and a failed conversion
        // falls back to this object's own rect.
        RectTransform area = (RectTransform)transform;
        Canvas root = _canvas.rootCanvas;
        Camera cam = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
        Rect safe = Screen.safeArea;
        if (safe.width <= 0f || safe.height <= 0f) safe = new Rect(0f, 0f, Screen.width, Screen.height);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(area, safe.min, cam, out Vector2 min)
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(area, safe.max, cam, out Vector2 max))
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        return area.rect;
    }

    /// <summary>
    /// Resets the text to a fixed size with wrapping, no margin and no raycast. Callers must set
    /// their overflow and auto-size overrides after this call, because it clears them.
    /// </summary>
    private static void ConfigureText(TextMeshProUGUI text, float size, TextAlignmentOptions alignment)
    {
        text.enableAutoSizing = false;
        text.fontSize = size;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Overflow;
        text.margin = Vector4.zero;
        text.alignment = alignment;
        text.raycastTarget = false;
    }

    private static RectTransform CreateRect(string name, Transform parent)
    {
        RectTransform result = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        // The new object takes its parent's layer, so it renders with the rest of the card.
        result.gameObject.layer = parent.gameObject.layer;
        result.SetParent(parent, false);
        return result;
    }

    /// <summary>
    /// With centered anchors and pivot, position is the offset from the parent's center and size is
    /// the actual size. A null rect is ignored, so optional parts can be passed directly.
    /// </summary>
    private static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        if (rect == null) return;
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// The offsets are measured from the parent's lower-left and upper-right corners.
    /// </summary>
    private static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = min;
        rect.offsetMax = max;
    }

    private static void SetSliced(RectTransform rect)
    {
        Image image = rect.GetComponent<Image>();
        // Sliced mode is used only when the sprite has nine-slice borders, so plain sprites keep
        // their own draw type.
        if (image != null && image.sprite != null && image.sprite.border != Vector4.zero) image.type = Image.Type.Sliced;
    }

    private static Transform Find(Transform root, string name)
    {
        // Returns the first match in the order GetComponentsInChildren returns, which includes
        // root itself and inactive objects. It returns null when there is no match.
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) if (child.name == name) return child;
        return null;
    }

    /// <summary>
    /// Per-page measurements made by MeasurePage, then read by LayoutPage and by the frame
    /// placement in ApplyLayout.
    /// </summary>
    private struct PageGeometry
    {
        public float InnerWidth, HeaderWidth, IconSpace;
        public float TitleWidth, TitleHeight, CommonWidth, OrcWidth, LabelWidth, MoneyHeight, ContentHeight;
        public bool TwoCurrencies, StackCurrencies, InlineMoney;
    }

    /// <summary>
    /// References to one page's parts, plus the geometry from the latest layout pass.
    /// </summary>
    private sealed class Page
    {
        public Transform Root;
        public RectTransform Layout, Header, Viewport, Money;
        public RectTransform MoneyLabelBacking, MoneyValueBacking, Icon;
        public TextMeshProUGUI Title, Body, MoneyLabel, Common, Orc;
        public FinancialAlertScrollRect Scroll;
        public Scrollbar Scrollbar;
        public PageGeometry Geometry;
    }
}
