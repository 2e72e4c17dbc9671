/*
 * Reparents a financial alert prefab panel under a new centred wrapper rect and records the
 * authored geometry and font sizes of its named children. It also wraps each page's summary text
 * in a clipped, scrollable viewport. Apply sizes the card and scales the wrapper so the card fits
 * a fraction of the given area. It then restores every recorded rect with the settings' offsets
 * and size multipliers and rescales the fonts. For each active page it stacks the amounts if
 * needed and shrinks the summary so it clears the balance box. Apply starts from the recorded
 * authored values, so calling it again replaces earlier adjustments instead of stacking them.
 * Scrolling or pressing the scrollbar calls the constructor's onRead callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A per-element nudge that RectState.Apply adds on top of a recorded rect; the default values
/// leave the rect as authored.
/// </summary>
[Serializable]
public sealed class FinancialPrefabRectAdjustment
{
    [Tooltip("Offset from the authored prefab position, in prefab canvas units. X moves right; Y moves up.")]
    public Vector2 positionOffset;
    [Tooltip("Width and height relative to the authored RectTransform. 1 preserves the prefab.")]
    public Vector2 sizeMultiplier = Vector2.one;
}

[Serializable]
public sealed class FinancialPrefabLayoutSettings
{
    /// <summary>
    /// The two fractions cap the card's share of the available area; Apply uses whichever axis
    /// gives the smaller scale.
    /// </summary>
    [Range(0.3f, 0.85f)]
    public float screenHeightFraction = 0.8f;
    [Range(0.3f, 0.88f)]
    public float screenWidthFraction = 0.88f;
    /// <summary>
    /// Each axis is raised to at least 0.5 before it multiplies the panel's authored size.
    /// </summary>
    public Vector2 cardSizeMultiplier = Vector2.one;
    public FinancialPrefabRectAdjustment innerFrame = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment overviewTitle = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment overviewTitleText = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment detailTitle = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment detailTitleText = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment detailIcon = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment summary = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment balanceLabel = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment balanceBox = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment navigation = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment closeButton = new FinancialPrefabRectAdjustment();
    public FinancialPrefabRectAdjustment bird = new FinancialPrefabRectAdjustment();
    /// <summary>
    /// The text scales multiply the font sizes recorded at construction, so repeated Apply calls do
    /// not compound them.
    /// </summary>
    [Range(0.75f, 2f)]
    public float titleTextScale = 1f;
    [Range(0.75f, 2f)]
    public float summaryTextScale = 1f;
    [Range(0.75f, 2f)]
    public float labelTextScale = 1f;
    [Range(0.75f, 2f)]
    public float amountTextScale = 1f;
    /// <summary>
    /// Shows or hides the bird's QuestionImage child, if it has one.
    /// </summary>
    public bool showBirdQuestion = true;
}

/// <summary>
/// Owns the placement and state-specific geometry of the shared financial prefab.
/// This is only a layout controller.
/// </summary>
internal sealed class FinancialAlertPrefabLayout
{
    /// <summary>
    /// Has zero offset and unit size, so Apply(Identity) puts a rect back exactly to its recorded
    /// state.
    /// </summary>
    private static readonly FinancialPrefabRectAdjustment Identity = new FinancialPrefabRectAdjustment();
    private readonly RectTransform panel;
    /// <summary>
    /// A wrapper created at runtime that carries the card's position and uniform scale, so the
    /// panel itself keeps prefab-unit sizes.
    /// </summary>
    private readonly RectTransform placement;
    /// <summary>
    /// Read before the panel is reparented or re-anchored; it is the base that cardSizeMultiplier
    /// scales.
    /// </summary>
    private readonly Vector2 originalSize;
    private readonly RectState frame;
    private readonly RectState navigation;
    private readonly RectState close;
    private readonly RectState bird;
    /// <summary>
    /// Null when the bird has no QuestionImage child; Apply then skips the toggle.
    /// </summary>
    private readonly GameObject question;
    /// <summary>
    /// Index 0 is the overview page and index 1 the investment detail page; Apply picks the title
    /// settings by this index.
    /// </summary>
    private readonly Page[] pages;

    public FinancialAlertPrefabLayout(RectTransform panel, Transform layoutRoot, Action onRead)
    {
        this.panel = panel;
        originalSize = panel.rect.size;
        placement = NewRect("FinancialCardPlacement", layoutRoot);
        // Passing false keeps the local values, and the next lines re-centre the panel and restore
        // its authored size as sizeDelta.
        panel.SetParent(placement, false);
        panel.anchorMin = panel.anchorMax = panel.pivot = Vector2.one * .5f;
        panel.anchoredPosition = Vector2.zero;
        panel.sizeDelta = originalSize;
        // Each name must exist under the panel: Find returns null for a missing name, and the
        // RectState constructor then throws.
        frame = State(panel, "InfoContainer");
        navigation = State(panel, "FinancialAlert_Back/Next_Buttons");
        close = State(panel, "FinancialAlert_CloseButton");
        bird = State(panel, "ParrotButton");
        question = Find(bird.rect, "QuestionImage")?.gameObject;
        // The bird becomes the panel's last child, so it draws above its siblings and is hit first
        // by raycasts.
        bird.rect.SetAsLastSibling();
        pages = new[]
        {
            BuildPage("FinancialOverview_Info", "FinancialOverviewTitleContainer", "FinancialOverviewTitle", "FinancialSummary_Text", "ActualCashSection", "ActualCashLabel", "ActualCash_Container", "ActualCash_CommonMoney_Value", "ActualCash_OrcMoney_Value", onRead),
            BuildPage("InvestmentDetail_Info", "InvestmentNameContainer", "InvestmentName_Text", "InvestmentSummary_Text", "InvestmentResultSection", "ResultLabel", "InvestmentResultTitleContainer", "InvestmentResult_CommonMoney_Value", "InvestmentResult_OrcMoney_Value", onRead)
        };
        // Turns off raycasts on decorative graphics. Graphics inside a Selectable stay hittable,
        // and so do ScrollRect hosts such as the summary viewports added by BuildPage.
        foreach (var graphic in panel.GetComponentsInChildren<Graphic>(true))
        {
            if (graphic.GetComponentInParent<Selectable>() == null && graphic.GetComponent<ScrollRect>() == null)
                graphic.raycastTarget = false;
        }
        // Re-enables the panel's own image, so presses on empty card areas still hit the card.
        var backdrop = panel.GetComponent<Image>();
        if (backdrop != null)
            backdrop.raycastTarget = true;
    }

    private Page BuildPage(string rootName, string title, string titleText, string body, string label,
        string labelText, string box, string common, string orc, Action onRead)
    {
        // The lookups search the whole panel, not just this page's root, and take the first match
        // in hierarchy order, so each name must be unique across pages.
        var page = new Page
        {
            root = Find(panel, rootName),
            title = State(panel, title),
            label = State(panel, label),
            box = State(panel, box),
            titleText = Text(titleText), body = Text(body), labelText = Text(labelText),
            common = Text(common), orc = Text(orc)
        };
        page.titleFont = page.titleText.fontSize;
        page.titleTextRect = new RectState(page.titleText.rectTransform);
        // Only a page whose root holds this child gets an icon; otherwise icon stays null and
        // Apply skips it.
        if (Find(page.root, "InvestmentIcon_Icon") is RectTransform icon)
            page.icon = new RectState(icon);
        page.bodyFont = page.body.fontSize;
        page.labelFont = page.labelText.fontSize;
        page.amountFont = page.common.fontSize;
        page.commonRect = new RectState(page.common.rectTransform);
        page.orcRect = new RectState(page.orc.rectTransform);
        page.commonMargin = page.common.margin;
        page.orcMargin = page.orc.margin;
        page.valueGroup = page.box.rect.GetComponent<HorizontalLayoutGroup>();

        // The viewport copies the summary text's anchors, pivot, position, size and scale, and
        // then takes the text as its scroll content.
        var source = page.body.rectTransform;
        var viewportRect = NewRect("FinancialSummaryViewport", source.parent);
        viewportRect.anchorMin = source.anchorMin;
        viewportRect.anchorMax = source.anchorMax;
        viewportRect.pivot = source.pivot;
        viewportRect.anchoredPosition = source.anchoredPosition;
        viewportRect.sizeDelta = source.sizeDelta;
        viewportRect.localScale = source.localScale;
        // Negative TMP margins let text draw outside its rect, so the viewport is grown by those
        // overflows. With a centred pivot, margins (-10, 0, -4, -6) add (14, 6) to the size and
        // move it by (-3, -3). The left edge then reaches 10 units out and the bottom edge 6 units
        // out.
        var oldMargin = page.body.margin;
        var overflowLeft = Mathf.Max(0f, -oldMargin.x);
        var overflowTop = Mathf.Max(0f, -oldMargin.y);
        var overflowRight = Mathf.Max(0f, -oldMargin.z);
        var overflowBottom = Mathf.Max(0f, -oldMargin.w);
        viewportRect.sizeDelta += new Vector2(overflowLeft + overflowRight, overflowTop + overflowBottom);
        viewportRect.anchoredPosition += new Vector2((overflowRight - overflowLeft) / 2f,
            (overflowTop - overflowBottom) / 2f);
        // RectMask2D clips the text to the viewport; the clear image gives the viewport a raycast
        // target for drags and the wheel.
        viewportRect.gameObject.AddComponent<RectMask2D>();
        viewportRect.gameObject.AddComponent<Image>().color = Color.clear;
        page.viewport = new RectState(viewportRect);
        page.scroll = viewportRect.gameObject.AddComponent<FinancialAlertScrollRect>();
        page.scroll.Interacted = onRead;
        page.scroll.viewport = viewportRect;
        page.scroll.content = source;
        page.scroll.horizontal = false;
        page.scroll.movementType = ScrollRect.MovementType.Clamped;
        page.scroll.scrollSensitivity = 30f;
        // The track is 5 units wide and stretched down the viewport's right edge; the handle fills
        // it, and the Scrollbar resizes the handle.
        var track = NewRect("FinancialScrollTrack", viewportRect);
        track.anchorMin = new Vector2(1f, 0f);
        track.anchorMax = Vector2.one;
        track.pivot = new Vector2(1f, .5f);
        track.sizeDelta = new Vector2(5f, 0f);
        track.gameObject.AddComponent<Image>().color = new Color(.25f, .16f, .04f, .35f);
        var handle = NewRect("Handle", track);
        handle.anchorMin = Vector2.zero;
        handle.anchorMax = Vector2.one;
        handle.sizeDelta = Vector2.zero;
        var handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color(.45f, .26f, .03f, 1f);
        page.scrollbar = track.gameObject.AddComponent<Scrollbar>();
        page.scrollbar.direction = Scrollbar.Direction.BottomToTop;
        page.scrollbar.handleRect = handle;
        page.scrollbar.targetGraphic = handleImage;
        // The Scrollbar does not go through FinancialAlertScrollRect, so this trigger reports
        // presses on the track as reads too.
        var dragRead = track.gameObject.AddComponent<EventTrigger>();
        var readEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
        readEntry.callback.AddListener(_ => onRead?.Invoke());
        dragRead.triggers.Add(readEntry);
        page.scroll.verticalScrollbar = page.scrollbar;
        // The text is anchored across the top with a top pivot. Its height grows downward, and
        // anchoredPosition zero shows the start of the text.
        source.SetParent(viewportRect, false);
        source.localScale = Vector3.one;
        source.anchorMin = new Vector2(0f, 1f);
        source.anchorMax = Vector2.one;
        source.pivot = new Vector2(.5f, 1f);
        // Puts the track after the text, so it draws on top.
        track.SetAsLastSibling();
        // The viewport already absorbs the negative margins, so they are raised to zero here.
        page.body.margin = new Vector4(Mathf.Max(0f, oldMargin.x), Mathf.Max(0f, oldMargin.y),
            Mathf.Max(0f, oldMargin.z), Mathf.Max(0f, oldMargin.w));
        // The summary wraps and grows downward without clipping, because Apply sizes its height
        // from the preferred text height.
        page.body.textWrappingMode = TextWrappingModes.Normal;
        page.body.overflowMode = TextOverflowModes.Overflow;
        page.titleText.textWrappingMode = TextWrappingModes.Normal;
        page.titleText.overflowMode = TextOverflowModes.Ellipsis;
        foreach (var text in new[] { page.titleText, page.body, page.labelText, page.common, page.orc })
            text.raycastTarget = false;
        // The first Image under each amount text is treated as its currency icon, and it may be
        // null.
        page.commonIcon = page.common.GetComponentInChildren<Image>(true)?.rectTransform;
        page.orcIcon = page.orc.GetComponentInChildren<Image>(true)?.rectTransform;
        if (page.commonIcon != null)
            page.commonIconRect = new RectState(page.commonIcon);
        if (page.orcIcon != null)
            page.orcIconRect = new RectState(page.orcIcon);
        return page;
    }

    public void Apply(Rect available, FinancialPrefabLayoutSettings settings, bool resetScroll)
    {
        // Example: an authored size of (800, 600) with a multiplier of (1.2, 0.4) gives (960,
        // 300), because the y value is raised to 0.5.
        panel.sizeDelta = Vector2.Scale(originalSize, Vector2.Max(Vector2.one * .5f, settings.cardSizeMultiplier));
        placement.anchorMin = placement.anchorMax = placement.pivot = Vector2.one * .5f;
        // With centre anchors this is an offset from layoutRoot's centre, so available must be
        // given in those coordinates.
        placement.anchoredPosition = available.center;
        placement.sizeDelta = panel.sizeDelta;
        // Example: a 1920×1080 area with fractions 0.88 and 0.8 and a 960×600 card gives min(1.76,
        // 1.44), so the scale is 1.44.
        var scale = Mathf.Min(available.width * settings.screenWidthFraction / panel.rect.width,
            available.height * settings.screenHeightFraction / panel.rect.height);
        placement.localScale = Vector3.one * scale;
        frame.Apply(settings.innerFrame);
        navigation.Apply(settings.navigation);
        close.Apply(settings.closeButton);
        bird.Apply(settings.bird);
        if (question != null)
            question.SetActive(settings.showBirdQuestion);
        for (int i = 0; i < pages.Length; i++)
        {
            var page = pages[i];
            page.title.Apply(i == 0 ? settings.overviewTitle : settings.detailTitle);
            page.titleTextRect.Apply(i == 0 ? settings.overviewTitleText : settings.detailTitleText);
            page.icon?.Apply(settings.detailIcon);
            page.label.Apply(settings.balanceLabel);
            page.box.Apply(settings.balanceBox);
            page.viewport.Apply(settings.summary);
            // SetFont also turns off the autosizing that FitAmount enabled, so LayoutAmounts
            // starts from the scaled base size.
            SetFont(page.titleText, page.titleFont * settings.titleTextScale);
            SetFont(page.body, page.bodyFont * settings.summaryTextScale);
            SetFont(page.labelText, page.labelFont * settings.labelTextScale);
            SetFont(page.common, page.amountFont * settings.amountTextScale);
            SetFont(page.orc, page.amountFont * settings.amountTextScale);
            // An inactive page gets only its rect and font settings; amount stacking and summary
            // fitting run only for the active page, so switching pages needs another Apply.
            if (!page.root.gameObject.activeSelf)
                continue;
            LayoutAmounts(page);
            // Both bounds are measured in panel space, so the two rects can be compared whatever
            // their nesting and scale.
            var viewportBounds = BoundsInPanel(page.viewport.rect);
            var balanceBounds = BoundsInPanel(page.box.rect);
            // This is how far the summary's bottom sits below the balance box's top plus 12 units
            // of padding. A box top at -100 and a summary bottom at -110 give 22.
            var availableGap = balanceBounds.yMax + 12f - viewportBounds.yMin;
            if (availableGap > 0f)
            {
                // Converts the gap from panel units into the viewport's local units; a viewport
                // scaled 2× relative to the panel needs only 11 units for that 22.
                var extraHeight = availableGap / Mathf.Abs(page.viewport.rect.lossyScale.y / panel.lossyScale.y);
                // Keeps at least 32 units of summary height; a viewport that is already shorter is
                // not shrunk.
                extraHeight = Mathf.Min(extraHeight, page.viewport.rect.rect.height - 32f);
                if (extraHeight > 0f)
                {
                    // With a centred pivot, shifting by half the reduction keeps the top edge in
                    // place and raises the bottom edge.
                    page.viewport.rect.sizeDelta -= new Vector2(0f, extraHeight);
                    page.viewport.rect.anchoredPosition += new Vector2(0f, extraHeight / 2f);
                }
            }
            var viewportHeight = page.viewport.rect.rect.height;
            var margin = page.body.margin;
            // The wrap width leaves out the left and right margins and 2 more units, and is never
            // below 1.
            var wrapWidth = Mathf.Max(1f, page.viewport.rect.rect.width - margin.x - margin.z - 2f);
            var preferred = page.body.GetPreferredValues(page.body.text, wrapWidth, float.PositiveInfinity).y
                + margin.y + margin.w;
            // Read before the content is resized, so the scroll position can be restored when no
            // reset is asked for.
            var previous = page.scroll.verticalNormalizedPosition;
            // The content is at least as tall as the viewport, so short text still fills it; the
            // extra 2 units absorb rounding.
            page.body.rectTransform.sizeDelta = new Vector2(0f, Mathf.Max(viewportHeight, preferred + 2f));
            // Text must be more than half a unit taller than the viewport before scrolling and the
            // scrollbar are turned on.
            page.scroll.vertical = preferred > viewportHeight + .5f;
            page.scrollbar.gameObject.SetActive(page.scroll.vertical);
            page.scroll.StopMovement();
            // A vertical position of 1 is the top. A reset, or text that fits, goes back to the
            // top; otherwise the old position is kept.
            page.scroll.verticalNormalizedPosition = resetScroll || !page.scroll.vertical ? 1f : previous;
            if (resetScroll || !page.scroll.vertical)
                page.body.rectTransform.anchoredPosition = Vector2.zero;
        }
    }

    private void LayoutAmounts(Page page)
    {
        // Puts the amounts, icons and margins back to their recorded state first, so FitAmount's
        // changes from an earlier Apply do not carry over.
        page.commonRect.Apply(Identity);
        page.orcRect.Apply(Identity);
        page.commonIconRect?.Apply(Identity);
        page.orcIconRect?.Apply(Identity);
        page.common.margin = page.commonMargin;
        page.orc.margin = page.orcMargin;
        // The second amount is shown only when its object is active, and that always forces the
        // stacked layout.
        var twoLines = page.orc.gameObject.activeSelf;
        var width = page.box.rect.rect.width;
        // Even a single amount is stacked when its preferred width exceeds its rect width less 4
        // units.
        var forceStacked = twoLines
            || page.common.GetPreferredValues().x > page.common.rectTransform.rect.width - 4f;
        // The horizontal layout group would override the hand-placed lines, so it is turned off
        // while the amounts are stacked.
        if (page.valueGroup != null)
            page.valueGroup.enabled = !forceStacked;
        if (!forceStacked)
            return;
        // Example: a 36-point font gives a line height of 54, and two lines need 128 units. A
        // 100-unit box therefore grows by 28.
        var lineHeight = Mathf.Max(42f, page.common.fontSize * 1.5f);
        var requiredHeight = Mathf.Max(page.box.rect.rect.height,
            lineHeight * (twoLines ? 2f : 1f) + 20f);
        // The box only ever grows; the half-height shift keeps its bottom edge fixed, and the
        // summary viewport above it shrinks to make room.
        var extra = requiredHeight - page.box.rect.rect.height;
        page.box.rect.sizeDelta += new Vector2(0f, extra);
        page.box.rect.anchoredPosition += new Vector2(0f, extra / 2f);
        // With two lines, the first amount sits half a line above the box centre and the second
        // half a line below it.
        FitAmount(page.common, page.commonIcon, width,
            twoLines ? lineHeight / 2f : 0f, lineHeight);
        if (twoLines)
            FitAmount(page.orc, page.orcIcon, width, -lineHeight / 2f, lineHeight);
    }

    private static void FitAmount(TextMeshProUGUI text, RectTransform icon, float width, float y,
        float height)
    {
        var rect = text.rectTransform;
        // Centres the text in its parent so that y is an offset from that centre. Its width is the
        // box width less 24, and never below 1.
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one * .5f;
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(Mathf.Max(1f, width - 24f), height);
        // The 42-unit right margin keeps the text clear of the icon, which is anchored 20 units in
        // from the right edge.
        text.margin = new Vector4(0f, 0f, 42f, 0f);
        // The text shrinks from its current size down to 18 points, or to its current size if that
        // is smaller, instead of wrapping. Ellipsis applies only after that.
        text.enableAutoSizing = true;
        text.fontSizeMax = text.fontSize;
        text.fontSizeMin = Mathf.Min(18f, text.fontSize);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        if (icon != null)
        {
            icon.anchorMin = icon.anchorMax = new Vector2(1f, .5f);
            icon.anchoredPosition = new Vector2(-20f, 0f);
            icon.sizeDelta = new Vector2(30f, 30f);
        }
    }

    private Rect BoundsInPanel(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // Corners 0 and 2 are bottom-left and top-right in world space; min and max still give a
        // valid rect if a flip or negative scale swaps them.
        var lower = panel.InverseTransformPoint(corners[0]);
        var upper = panel.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(Mathf.Min(lower.x, upper.x), Mathf.Min(lower.y, upper.y),
            Mathf.Max(lower.x, upper.x), Mathf.Max(lower.y, upper.y));
    }

    private TextMeshProUGUI Text(string name) => Find(panel, name).GetComponent<TextMeshProUGUI>();

    /// <summary>
    /// Turning off autosizing makes the given size the one that is used.
    /// </summary>
    private static void SetFont(TextMeshProUGUI text, float size)
    {
        text.enableAutoSizing = false;
        text.fontSize = size;
    }

    /// <summary>
    /// Holds a rect's authored anchors, pivot, position, sizeDelta and actual size, so it can be
    /// restored and adjusted at any time.
    /// </summary>
    private sealed class RectState
    {
        public readonly RectTransform rect;
        private readonly Vector2 position, size, actualSize, anchorMin, anchorMax, pivot;
        public RectState(RectTransform rect)
        {
            this.rect = rect; position = rect.anchoredPosition; size = rect.sizeDelta;
            actualSize = rect.rect.size;
            anchorMin = rect.anchorMin; anchorMax = rect.anchorMax; pivot = rect.pivot;
        }
        /// <summary>
        /// The size multiplier scales the actual size through sizeDelta, so it also works for
        /// stretched anchors. A sizeDelta of (-20, 0) and a size of (300, 80) with multiplier (1.5,
        /// 1) give sizeDelta (130, 0) and a width of 450. Each axis is raised to at least 0.1.
        /// </summary>
        public void Apply(FinancialPrefabRectAdjustment adjustment)
        {
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = pivot;
            rect.anchoredPosition = position + adjustment.positionOffset;
            var multiplier = Vector2.Max(Vector2.one * .1f, adjustment.sizeMultiplier);
            rect.sizeDelta = size + Vector2.Scale(actualSize, multiplier - Vector2.one);
        }
    }

    /// <summary>
    /// Holds each page's references and authored snapshots; the font and margin values are the
    /// bases that Apply and LayoutAmounts restore.
    /// </summary>
    private sealed class Page
    {
        public Transform root;
        public RectState title, titleTextRect, label, box, viewport, icon;
        public TextMeshProUGUI titleText, body, labelText, common, orc;
        public float titleFont, bodyFont, labelFont, amountFont;
        public FinancialAlertScrollRect scroll;
        public Scrollbar scrollbar;
        public HorizontalLayoutGroup valueGroup;
        public RectTransform commonIcon, orcIcon;
        public RectState commonRect, orcRect, commonIconRect, orcIconRect;
        public Vector4 commonMargin, orcMargin;
    }

    /// <summary>
    /// Searches the root itself and all its descendants, including inactive ones, and returns the
    /// first match in hierarchy order, or null.
    /// </summary>
    private static Transform Find(Transform root, string name)
    {
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            if (transform.name == name)
                return transform;
        return null;
    }

    private static RectState State(Transform root, string name) => new RectState((RectTransform)Find(root, name));

    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        // The new object takes its parent's layer.
        rect.gameObject.layer = parent.gameObject.layer;
        rect.SetParent(parent, false);
        return rect;
    }
}
