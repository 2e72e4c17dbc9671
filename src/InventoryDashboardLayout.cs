/*
 * Rearranges an inventory screen into a fixed dashboard layout and keeps it updated. `Ensure` adds
 * one instance to the grandparent of a display that sits under an "InventorySection" object.
 * `Build` places the section, frame, grid and details panel at fixed centered rects, restyles the
 * detail widgets, adds a category label, a cloned base-value box and a scrolling description. It
 * also snapshots the navigation and profile rects and text sizing before compact mode first
 * changes them. Each `LateUpdate` switches compact mode from the section's fade state and
 * re-measures the description when its text changes. Inventory Select and Click events fill the
 * category, value and rarity badge.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class InventoryDashboardLayout : MonoBehaviour, MMEventListener<MMInventoryEvent>
{
    /// <summary>
    /// `root` is the object this component sits on, which is the section's parent. `section` is
    /// null until `Build` runs, and `LateUpdate` does nothing while it is null.
    /// </summary>
    Transform root, section;
    /// <summary>
    /// Starts false, so the `SetCompact(true)` at the end of `Build` passes the unchanged-value
    /// guard and applies the compact layout.
    /// </summary>
    bool compact;

    Transform info, portrait, divider, navigation, rarityBadge;
    /// <summary>
    /// Remembers whether the divider was active in the scene, so leaving compact mode turns it back
    /// on only if it was on before.
    /// </summary>
    bool dividerActive;
    GridLayoutGroup navigationGrid;
    Vector2 navigationCell, navigationSpacing;
    /// <summary>
    /// Rect snapshots taken in `Build` before any compact placement, restored in order when compact
    /// mode is turned off.
    /// </summary>
    readonly List<RectState> shared = new List<RectState>();

    /// <summary>
    /// One closure per profile text, restoring the autosize flag and font sizes captured in
    /// `Build`.
    /// </summary>
    readonly List<Action> restoreText = new List<Action>();
    LayoutGroup profileLayout;
    bool profileLayoutEnabled;
    TMP_Text categoryLabel, valueLabel, shortCopy, longCopy;
    RectTransform descriptionContent;
    /// <summary>
    /// Combined short and long description text from the last layout pass; a match skips
    /// re-measuring.
    /// </summary>
    string lastCopy;
    ExpandableInventoryDisplay inventory;

    /// <summary>
    /// Event subscription is tied to the enabled state, so a disabled dashboard ignores inventory
    /// events.
    /// </summary>
    void OnEnable() { this.MMEventStartListening(); }
    void OnDisable() { this.MMEventStopListening(); }

    /// <summary>
    /// Does nothing unless the display's direct parent is named "InventorySection". At most one
    /// component is added per owner, because of the existing-component check.
    /// </summary>
    public static void Ensure(ExpandableInventoryDisplay display)
    {
        if (display.transform.parent == null || display.transform.parent.name != "InventorySection") return;
        Transform owner = display.transform.parent.parent;
        if (owner.GetComponent<InventoryDashboardLayout>() == null)
            owner.gameObject.AddComponent<InventoryDashboardLayout>().Build(display);
    }

    void Build(ExpandableInventoryDisplay display)
    {
        inventory = display;
        root = transform; section = display.transform.parent;
        // `Place` uses centered anchors, so this puts the section 92 units below its parent's
        // center at 1740 by 750.
        Place(section, 0f, -92f, 1740f, 750f);
        Place(Find(section, "InventoryFrame"), -155f, 0f, 840f, 750f);
        Place(display.transform, -155f, 0f, 804f, 714f);
        Transform details = Find(section, "InventoryDetails");
        Place(details, 567f, 0f, 558f, 750f);
        // Sliced, non-aspect-locked images let the frame and details backgrounds stretch to their
        // new sizes.
        foreach (Transform t in new[] { Find(section, "InventoryFrame"), details })
            if (t != null) { Image i = t.GetComponent<Image>(); i.preserveAspect = false; i.type = Image.Type.Sliced; }
        InventoryDetails detailsScript = details != null ? details.GetComponent<InventoryDetails>() : null;
        // The details panel stays visible at start but hides when an empty slot is shown, and
        // shows the given title when no item is selected.
        if (detailsScript != null) { detailsScript.HideOnStart = false; detailsScript.HideOnEmptySlot = true; detailsScript.DefaultTitle = "Selecciona un objeto"; }
        divider = root.Find("Divider");
        dividerActive = divider != null && divider.gameObject.activeSelf;
        // The details panel is laid out once and never snapshotted, so compact mode does not
        // toggle it.
        LayoutDetails(details);
        navigation = root.Find("Menu Buttons");
        // Navigation is snapshotted before `SetCompact` moves it; the grid's cell size and spacing
        // are saved separately on the next line.
        if (navigation != null) { shared.Add(new RectState((RectTransform)navigation)); navigationGrid = navigation.GetComponent<GridLayoutGroup>(); }
        if (navigationGrid != null) { navigationCell = navigationGrid.cellSize; navigationSpacing = navigationGrid.spacing; }
        info = Find(root, "Information");
        portrait = Find(root, "Cash_Portrait");
        // `GetComponentsInChildren` includes `info` itself and inactive children, so every rect
        // under the profile block can be restored.
        if (info != null)
            foreach (RectTransform r in info.GetComponentsInChildren<RectTransform>(true))
                shared.Add(new RectState(r));
        if (portrait != null) shared.Add(new RectState((RectTransform)portrait));
        if (info != null)
        {
            profileLayout = info.GetComponent<LayoutGroup>();
            profileLayoutEnabled = profileLayout != null && profileLayout.enabled;
            foreach (TMP_Text text in info.GetComponentsInChildren<TMP_Text>(true))
            {
                bool auto = text.enableAutoSizing;
                float max = text.fontSizeMax, min = text.fontSizeMin, size = text.fontSize;
                restoreText.Add(() => { text.enableAutoSizing = auto; text.fontSizeMax = max; text.fontSizeMin = min; text.fontSize = size; });
            }
        }
        // Runs last so that every snapshot above holds the pre-compact values.
        SetCompact(true);
    }

    void LateUpdate()
    {
        if (section == null) return;
        CanvasGroup group = section.GetComponent<CanvasGroup>();
        // Counts as open when there is no `CanvasGroup` or the alpha is above 0.5. For example, an
        // alpha of 0.3 mid-fade restores the non-compact layout.
        bool open = group == null || group.alpha > 0.5f;
        // The "InventoryButtons" child is hidden every frame while the section is open; nothing
        // here re-enables it.
        SetCompact(open); Transform old = root.Find("InventoryButtons"); if (open && old != null) old.gameObject.SetActive(false);
        if (descriptionContent != null && shortCopy != null && longCopy != null)
        {
            string next = shortCopy.text + "\n" + longCopy.text;
            if (next != lastCopy)
            {
                lastCopy = next;
                // Height is measured at width 470, which matches the text rects: the content is
                // 490 wide and `Top` gives each text a size delta of -20. An empty short text
                // takes no height.
                float shortHeight = string.IsNullOrEmpty(shortCopy.text) ? 0f : shortCopy.GetPreferredValues(shortCopy.text, 470f, 0f).y;
                float longHeight = longCopy.GetPreferredValues(longCopy.text, 470f, 0f).y;
                Top(shortCopy.rectTransform, 0f, shortHeight);
                // The long text starts 14 units below the short one. For example, heights of 60
                // and 200 put it at -74 and make the content 274 tall.
                Top(longCopy.rectTransform, -shortHeight - 14f, longHeight);
                descriptionContent.sizeDelta = new Vector2(0f, shortHeight + 14f + longHeight);
                // Resets the scroll position to the top whenever the text changes.
                descriptionContent.anchoredPosition = Vector2.zero;
            }
        }
    }

    /// <summary>
    /// Calls with the current value return at once, so `LateUpdate` can call this every frame
    /// without re-applying layout.
    /// </summary>
    void SetCompact(bool value)
    {
        if (compact == value) return;
        compact = value;
        if (divider != null) divider.gameObject.SetActive(!value && dividerActive);
        if (!value)
        {
            // Leaving compact mode replays every snapshot, text setting, layout-group flag and
            // grid setting, then returns without placing anything.
            foreach (RectState state in shared) state.Restore();
            foreach (Action restore in restoreText) restore();
            if (profileLayout != null) profileLayout.enabled = profileLayoutEnabled;
            if (navigationGrid != null) { navigationGrid.cellSize = navigationCell; navigationGrid.spacing = navigationSpacing; }
            return;
        }
        // `Place` ignores null targets, so missing navigation or portrait objects are skipped.
        Place(navigation, 87f, 361f, 1284f, 90f);
        if (navigationGrid != null) { navigationGrid.cellSize = new Vector2(280f, 84f); navigationGrid.spacing = new Vector2(48f, 0); }
        Place(info, -735f, -92f, 270f, 750f);
        Place(portrait, -735f, 126f, 238f, 230f);
        if (info == null) return;
        // The layout group is disabled so it cannot override the manual positions below; its
        // original enabled state is restored when leaving compact mode.
        if (profileLayout != null) profileLayout.enabled = false;
        Place(Find(info, "TextName"), 0f, 84f, 244f, 64f);
        TMP_Text name = Find(info, "TextName")?.GetComponent<TMP_Text>();
        if (name != null) { name.enableAutoSizing = true; name.fontSizeMax = 52f; name.fontSizeMin = 40f; }
        string[] rows = { "Life Text", "Attack Text", "CoinsCounterLabel", "TimeLabel" };
        for (int i = 0; i < rows.Length; i++)
        {
            Transform container = Find(info, rows[i]);
            // Rows are stacked 96 units apart: y is 8, -88, -184 and -280 for rows 0 to 3.
            Place(container, 12f, 8 - i * 96, 204f, 78f);
            if (container == null) continue;
            foreach (Image image in container.GetComponentsInChildren<Image>(true)) Place(image.transform, -78f, 0f, 50f, 54f);
            foreach (TMP_Text text in container.GetComponentsInChildren<TMP_Text>(true))
            {
                // A text component on the row container itself keeps the row rect; nested texts
                // get the smaller offset rect beside the icon.
                if (text.transform == container) Place(text.transform, 12f, 8 - i * 96, 204f, 78f);
                else Place(text.transform, 34f, 21f, 150f, 28f);
                text.enableAutoSizing = true; text.fontSizeMax = 28f; text.fontSizeMin = 20f;
            }
        }
    }

    void LayoutDetails(Transform d)
    {
        if (d == null) return;
        // The icon background is 154 units and the icon 124 units at the same center, leaving a
        // 15-unit border on each side.
        Place(Find(d, "IconBG"), -176f, 256f, 154f, 154f);
        Transform icon = Find(d, "Icon"); Place(icon, -176f, 256f, 124f, 124f);
        Image iconImage = icon != null ? icon.GetComponent<Image>() : null;
        if (iconImage != null) { iconImage.type = Image.Type.Simple; iconImage.preserveAspect = true; }
        Transform title = Find(d, "TitleBG");
        Place(title, 78f, 266f, 312f, 124f);
        // Only the title background's image is disabled; its text child stays visible.
        if (title != null) { Image titleImage = title.GetComponent<Image>(); if (titleImage != null) titleImage.enabled = false; }
        TextStyle(Find(title, "Text (TMP)"), 0f, 0f, 294f, 118f, 34, TextAlignmentOptions.Left);
        TextStyle(Find(d, "ShortDescription"), 0f, 135f, 490f, 90f, 27, TextAlignmentOptions.TopLeft);
        TextStyle(Find(d, "Description"), 0f, -4f, 490f, 170f, 29, TextAlignmentOptions.TopLeft);
        Place(Find(d, "QuantityBG"), -130f, -148f, 204f, 62f);
        rarityBadge = Find(d, "RarityBG");
        Place(rarityBadge, 78f, 178f, 204f, 46f);
        foreach (string bgName in new[] { "QuantityBG", "RarityBG" })
        {
            Transform bg = Find(d, bgName);
            if (bg == null) continue;
            foreach (TMP_Text text in bg.GetComponentsInChildren<TMP_Text>(true))
            {
                // Texts whose name contains "Label" get a 180 by 34 rect at font size 24; the
                // others get 186 by 48 at size 28.
                bool label = text.name.Contains("Label"); TextStyle(text.transform, 0f, 0f, label ? 180f : 186f, label ? 34 : 48, label ? 24 : 28, TextAlignmentOptions.Center);
            }
            Transform labelArea = Find(bg, bgName == "QuantityBG" ? "QuantityLabelContainer" : "RarityLabelContainer");
            Place(labelArea, 0f, 49f, 204f, 40f);
            Place(Find(bg, "Rarity_Color"), 0f, 0f, 186f, 38f);
            // The rarity box keeps only its value and color; its label container is hidden.
            if (bgName == "RarityBG" && labelArea != null) labelArea.gameObject.SetActive(false);
        }
        TMP_Text source = Find(d, "Quantity_Value").GetComponent<TMP_Text>();
        // Cloned from the quantity value so it shares its look. It stays empty until an inventory
        // event fills it.
        categoryLabel = Instantiate(source, d); categoryLabel.name = "ItemCategory"; TextStyle(categoryLabel.transform, -176f, 156f, 166f, 34f, 22, TextAlignmentOptions.Center); categoryLabel.text = "";
        // Copies the whole quantity box and mirrors it to x = 130 as a second box whose label and
        // value are replaced below.
        Transform baseValue = Instantiate(Find(d, "QuantityBG").gameObject, d).transform; baseValue.name = "BaseValueBG";
        Place(baseValue, 130f, -148f, 204f, 62f);
        valueLabel = Find(baseValue, "Quantity_Value").GetComponent<TMP_Text>();
        // This dash is the placeholder shown when no item is selected; `OnMMEvent` writes the same
        // dash for empty items.
        valueLabel.text = "—";
        Find(baseValue, "QuantityLabelText").GetComponent<TMP_Text>().text = "Valor base";
        BuildDescriptionScroll(d);
        Transform buttons = Find(d, "ButtonsFrame"); Place(buttons, 0f, -240f, 500f, 84f);
        if (buttons != null)
        {
            // Layout groups on the frame are disabled so the manual button positions hold.
            foreach (LayoutGroup group in buttons.GetComponents<LayoutGroup>()) group.enabled = false;
            Place(Find(buttons, "EquipButton"), -128f, 0f, 238f, 80f); Place(Find(buttons, "DropButton"), 128f, 0f, 238f, 80f);
            foreach (Button button in buttons.GetComponentsInChildren<Button>(true))
                foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true)) TextStyle(text.transform, 0f, 2f, 200f, 55f, 32, TextAlignmentOptions.Center);
        }
        Transform cart = Find(d, "AddToCarriel_Button"); Place(cart, 0f, -324f, 490f, 72f);
        if (cart != null) { Image cartImage = cart.GetComponent<Image>(); if (cartImage != null) { cartImage.preserveAspect = false; cartImage.type = Image.Type.Sliced; cartImage.pixelsPerUnitMultiplier = 0.8888889f; } }
        TextStyle(Find(cart, "Text (TMP)"), 0f, 1f, 430f, 52f, 28, TextAlignmentOptions.Center);
        Transform cartBadge = Find(cart, "CarrielGraphic");
        if (cartBadge != null) cartBadge.gameObject.SetActive(false);
    }

    /// <summary>
    /// Moves both description texts into a new masked, vertically scrolling viewport. `LateUpdate`
    /// later stacks them and sizes the content.
    /// </summary>
    void BuildDescriptionScroll(Transform details)
    {
        shortCopy = Find(details, "ShortDescription")?.GetComponent<TMP_Text>(); longCopy = Find(details, "Description")?.GetComponent<TMP_Text>();
        if (shortCopy == null || longCopy == null) return;
        GameObject viewport = new GameObject("DescriptionViewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image), typeof(ScrollRect));
        // The nearly transparent image gives the viewport a graphic that can receive pointer input
        // for dragging and the scroll wheel, while staying invisible.
        viewport.transform.SetParent(details, false); Place(viewport.transform, 0f, 22f, 490f, 224f); viewport.GetComponent<Image>().color = new Color(0, 0, 0, .001f);
        descriptionContent = new GameObject("DescriptionContent", typeof(RectTransform)).GetComponent<RectTransform>(); descriptionContent.SetParent(viewport.transform, false);
        // The content is anchored to the top and stretched across the width; its height is set by
        // `LateUpdate`.
        descriptionContent.anchorMin = new Vector2(0f, 1f); descriptionContent.anchorMax = Vector2.one; descriptionContent.pivot = new Vector2(.5f, 1f);
        foreach (TMP_Text text in new[] { shortCopy, longCopy })
        {
            text.transform.SetParent(descriptionContent, false);
            // Autosizing is off and overflow is allowed, so the measured preferred height is the
            // full text height.
            text.enableAutoSizing = false; text.fontSize = 27; text.alignment = TextAlignmentOptions.TopLeft; text.overflowMode = TextOverflowModes.Overflow;
        }
        ScrollRect scroll = viewport.GetComponent<ScrollRect>(); scroll.viewport = (RectTransform)viewport.transform; scroll.content = descriptionContent;
        // Vertical only and clamped, so the content cannot be dragged past its ends.
        scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 28f;
    }

    /// <summary>
    /// Anchors the rect to the top edge, stretched horizontally with 20 units less than the
    /// parent's width, and sets its offset and height.
    /// </summary>
    static void Top(RectTransform rect, float y, float height)
    {
        rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, 1f);
        rect.sizeDelta = new Vector2(-20f, height); rect.anchoredPosition = new Vector2(0f, y);
    }

    public void OnMMEvent(MMInventoryEvent e)
    {
        // Ignores events until `Build` has created the label, and events for another inventory or
        // player.
        if (inventory == null || categoryLabel == null || e.TargetInventoryName != inventory.TargetInventoryName || e.PlayerID != inventory.PlayerID) return;
        if (e.InventoryEventType != MMInventoryEventType.Select && e.InventoryEventType != MMInventoryEventType.Click) return;
        InventoryItem item = e.EventItem; bool empty = InventoryItem.IsNull(item);
        // The category name is picked by the index `Category` returns; an empty slot clears the
        // label.
        categoryLabel.text = empty ? "" : new[] { "Consumible", "Venta", "Equipo", "Clave", "Otro" }[ExpandableInventoryDisplay.Category(item)];
        // The store price is formatted with no decimals.
        valueLabel.text = empty ? "—" : item.PrizeInStore.ToString("0");
        // The badge shows only for a real item whose rarity has a non-empty display name.
        if (rarityBadge != null) rarityBadge.gameObject.SetActive(!empty && !string.IsNullOrEmpty(ItemRarityUtility.GetSpanishDisplayName(ItemRarityUtility.Resolve(item))));
    }

    /// <summary>
    /// Searches `parent` itself and all descendants, inactive ones included, and returns the first
    /// name match in `GetComponentsInChildren` order. A null parent gives null.
    /// </summary>
    public static Transform Find(Transform parent, string name)
    {
        if (parent == null) return null;
        foreach (Transform t in parent.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
        return null;
    }

    /// <summary>
    /// Null or plain `Transform` targets fail the pattern match and are ignored. `x` and `y` are
    /// offsets from the parent's center, and scale is reset to one.
    /// </summary>
    public static void Place(Transform target, float x, float y, float width, float height)
    { if (target is RectTransform r) { r.pivot = r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(width, height); r.localScale = Vector3.one; } }

    /// <summary>
    /// Autosizes within a five-point range below `size`; for example, 34 allows 29 to 34. Text that
    /// still does not fit ends in an ellipsis.
    /// </summary>
    static void TextStyle(Transform target, float x, float y, float width, float height, int size, TextAlignmentOptions alignment)
    { Place(target, x, y, width, height); if (target == null) return; var text = target.GetComponent<TMP_Text>(); if (text == null) return; text.enableAutoSizing = true; text.fontSizeMax = size; text.fontSizeMin = size - 5; text.alignment = alignment; text.overflowMode = TextOverflowModes.Ellipsis; }
    /// <summary>
    /// Snapshot of a rect's anchors, pivot, position, size and scale, written back unchanged by
    /// `Restore`.
    /// </summary>
    sealed class RectState
    {
        public RectTransform rect; public Vector2 min, max, pivot, position, size; public Vector3 scale;
        public RectState(RectTransform r) { rect = r; min = r.anchorMin; max = r.anchorMax; pivot = r.pivot; position = r.anchoredPosition; size = r.sizeDelta; scale = r.localScale; }
        public void Restore() { rect.anchorMin = min; rect.anchorMax = max; rect.pivot = pivot; rect.anchoredPosition = position; rect.sizeDelta = size; rect.localScale = scale; }
    }
}
