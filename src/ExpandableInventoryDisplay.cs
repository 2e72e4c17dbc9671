/*
 * Extends the Inventory Engine display into a five-column scrolling grid with category filter
 * buttons, a sort dropdown, a capacity label and a category badge on each slot. At play time,
 * BuildControls creates the viewport, scrollbar, dropdown, filters and labels once, and LayoutGrid
 * sizes the cells and the content height from how many slots are visible. The drawing and
 * content-change overrides repaint slots and set filterDirty. LateUpdate then applies the filter,
 * relays out the grid when the visible count changes, and scrolls the selected slot into view.
 * SetCategoryFilter can retarget the display to the key-items inventory of a sibling section, and
 * SortItems reorders movable items in place and broadcasts ContentChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MoreMountains.InventoryEngine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Mantiene una cuadrícula desplazable de 5 columnas con filtros por categoría y orden.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class ExpandableInventoryDisplay : InventoryDisplay
{
    /// <summary>
    /// When assigned, PaintSlot applies this as a sliced sprite with colour-tint transitions on
    /// every slot; when null, slot sprites are left untouched.
    /// </summary>
    [SerializeField] private Sprite cardFrame;
    /// <summary>
    /// -1 shows every slot, empty ones included; other values are Category groups, and 2 matches
    /// groups 2, 3 and 4 in ApplyCategoryFilter. The filter buttons map as: 0 to -1, 1 to 0, 2 to
    /// 1, 3 to 2, and the key button to -1.
    /// </summary>
    private int categoryFilter = -1;
    /// <summary>
    /// Captured once in BuildControls so that SetCategoryFilter can switch back after showing the
    /// key inventory.
    /// </summary>
    private string backpackInventoryName;
    /// <summary>
    /// Slot index whose Outline is enabled, or -1 for none; it follows Select and Click events for
    /// this inventory.
    /// </summary>
    private int selectedIndex = -1;
    /// <summary>
    /// Set by any redraw or content event; ApplyCategoryFilter clears it and does its work only
    /// when it is set, so filtering runs at most once per LateUpdate.
    /// </summary>
    private bool filterDirty = true;
    /// <summary>
    /// While true, ResizeInventoryDisplay skips the 20-slot minimum and the capacity label shows
    /// only a count.
    /// </summary>
    private bool showingKeyInventory;
    private readonly List<Button> filters = new List<Button>();
    private ScrollRect scroll;
    private RectTransform viewport;
    private Text capacity;
    private Dropdown sort;
    /// <summary>
    /// Starts at -1 so the first LateUpdate always relays out the grid and resets the scroll.
    /// </summary>
    private int visibleSlotCount = -1;
    /// <summary>
    /// Lets LateUpdate scroll only when the EventSystem selection actually changes, not every
    /// frame.
    /// </summary>
    private GameObject lastSelection;
    /// <summary>
    /// Kept in a field because the sort lambda in SortItems reads it.
    /// </summary>
    private int sortMode;

    /// <summary>
    /// In edit mode only the base grid is added; controls are built only while playing.
    /// </summary>
    protected override void AddGridLayoutGroup()
    {
        base.AddGridLayoutGroup();
        if (!Application.isPlaying)
        {
            return;
        }

        BuildControls();
        LayoutGrid();
    }

    /// <summary>
    /// Pads the backpack to at least 20 slots (12 becomes 20, 28 stays 28); the key inventory keeps
    /// its own size.
    /// </summary>
    protected override void ResizeInventoryDisplay()
    {
        if (!showingKeyInventory && TargetInventory.Content.Length < 20)
        {
            TargetInventory.ResizeArray(20);
        }

        if (Application.isPlaying)
        {
            BuildControls();
            LayoutGrid();
        }
    }

    /// <summary>
    /// Old slot objects are hidden before Destroy because Unity destroys them only at the end of
    /// the frame; without this they would keep showing beside the new slots that the base call
    /// creates.
    /// </summary>
    protected override void DrawInventoryContent()
    {
        if (Application.isPlaying && SlotContainer != null)
        {
            foreach (InventorySlot slot in SlotContainer)
            {
                if (slot != null)
                {
                    slot.gameObject.SetActive(false);
                    Destroy(slot.gameObject);
                }
            }
        }

        base.DrawInventoryContent();
        if (!Application.isPlaying)
        {
            return;
        }

        // The new slots start unfiltered, so the grid is laid out for all of them and the filter
        // is marked dirty to run again in LateUpdate.
        LayoutGrid();
        for (var i = 0; i < SlotContainer.Count; i++)
        {
            PaintSlot(i);
        }

        UpdateCapacity();
        filterDirty = true;
    }

    protected override void ContentHasChanged()
    {
        // A length mismatch, such as after a shop expansion adds slots, needs a full rebuild;
        // otherwise the base refresh of existing slots is enough.
        if (SlotContainer.Count != TargetInventory.Content.Length)
        {
            RedrawInventoryDisplay();
        }
        else
        {
            base.ContentHasChanged();
        }
        UpdateCapacity();
        filterDirty = true;
    }

    /// <summary>
    /// PaintSlot runs after the base update so this class's colours, badge and quantity layout
    /// apply to the refreshed slot.
    /// </summary>
    protected override void UpdateSlot(int i)
    {
        base.UpdateSlot(i);
        PaintSlot(i);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Before BuildControls has run there is no scroll, so no redraw happens on the first
        // enable.
        if (scroll != null && TargetInventory != null)
        {
            RedrawInventoryDisplay();
        }
    }

    void BuildControls()
    {
        // The scroll field doubles as the built-once flag; every later call returns here.
        if (scroll != null || InventoryGrid == null)
        {
            return;
        }

        backpackInventoryName = TargetInventoryName;
        InventoryDashboardLayout.Ensure(this);
        // Fixed metrics: five 144-wide cells, four 10-wide gaps and 8 of padding make 768, which
        // fits the 804 width minus the 24 kept for the scrollbar.
        NumberOfColumns = 5;
        SlotSize = new Vector2(144f, 144f);
        IconSize = new Vector2(112f, 112f);
        SlotMargin = new Vector2(10f, 12f);
        PaddingLeft = PaddingRight = PaddingTop = PaddingBottom = 4;
        InventoryRectTransform.sizeDelta = new Vector2(804f, 714f);
        InventoryGrid.spacing = SlotMargin;
        InventoryGrid.padding = new RectOffset(4, 4, 4, 4);

        // The viewport stretches over the panel minus the 24-wide scrollbar strip on the right,
        // and the grid becomes the scrolled content inside it.
        var v = Rect("BackpackViewport", transform);
        v.anchorMin = Vector2.zero;
        v.anchorMax = Vector2.one;
        // Cinco columnas por filas: dos filas completas sin golpear los filtros
        // ni los botones de la parte inferior del panel.
        v.offsetMin = new Vector2(0f, 80f);
        v.offsetMax = new Vector2(-24f, -178f);
        v.gameObject.AddComponent<RectMask2D>();
        // The nearly transparent Image gives the viewport a raycast target, so drags and the wheel
        // over gaps between cells still reach the ScrollRect.
        v.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .01f);
        viewport = v;
        scroll = v.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = v;
        scroll.content = InventoryGrid.transform as RectTransform;
        scroll.content.SetParent(v, false);
        scroll.content.anchoredPosition = Vector2.zero;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // With 144-high cells, one wheel notch moves 86.4 units.
        scroll.scrollSensitivity = SlotSize.y * 0.6f;

        // Controls reuse the sprite of an existing "All" button in the grandparent hierarchy when
        // one is found; otherwise they use FilledSlotImage.
        var skin = FilledSlotImage;
        if (transform.parent != null)
        {
            foreach (var button in transform.parent.parent.GetComponentsInChildren<Button>(true))
            {
                if (button.name == "All" && button.image != null && button.image.sprite != null)
                {
                    skin = button.image.sprite;
                    break;
                }
            }
        }

        var resources = new DefaultControls.Resources
        {
            standard = skin,
            background = skin,
            knob = HighlightedSlotImage
        };
        var bar = DefaultControls.CreateScrollbar(resources);
        bar.name = "BackpackScrollbar";
        bar.transform.SetParent(transform, false);
        var r = bar.transform as RectTransform;
        r.anchorMin = new Vector2(1f, 0f);
        r.anchorMax = Vector2.one;
        // The scrollbar strip is 18 wide and uses the same 80 and -178 vertical offsets as the
        // viewport, so it spans the same height.
        r.offsetMin = new Vector2(-18f, 80f);
        r.offsetMax = new Vector2(0f, -178f);
        var scrollbar = bar.GetComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = scrollbar;

        var dd = DefaultControls.CreateDropdown(resources);
        dd.name = "OrdenarInventario";
        dd.transform.SetParent(transform, false);
        var dr = dd.transform as RectTransform;
        dr.anchorMin = new Vector2(0f, 1f);
        dr.anchorMax = Vector2.one;
        dr.offsetMin = new Vector2(70f, -164f);
        dr.offsetMax = new Vector2(-70f, -116f);
        sort = dd.GetComponent<Dropdown>();
        var arrow = dd.transform.Find("Arrow");
        if (arrow != null)
        {
            arrow.gameObject.SetActive(false);
        }
        // 264 is six options at 44 each, so the dropdown list shows every option without
        // scrolling.
        sort.template.sizeDelta = new Vector2(sort.template.sizeDelta.x, 264f);
        var optionToggle = sort.template.GetComponentInChildren<Toggle>(true);
        (optionToggle.transform as RectTransform).sizeDelta = new Vector2(0f, 44f);
        (optionToggle.transform.parent as RectTransform).sizeDelta = new Vector2(0f, 44f);
        // Option 0 is a placeholder that SortItems ignores and restores afterwards. Options 1, 2,
        // 3 and 5 hit the cases in CompareItems; option 4 hits none, so it sorts by name only.
        sort.ClearOptions();
        sort.AddOptions(new List<string>
        {
            "Ordenar ▼",
            "Rareza: mayor primero",
            "Valor base: mayor primero",
            "Categoría",
            "Nombre: A–Z",
            "Cantidad: mayor primero"
        });
        foreach (var text in dd.GetComponentsInChildren<Text>(true))
        {
            Style(text, 22);
            text.color = Color.white;
        }
        sort.image.sprite = skin;
        sort.image.color = Color.white;
        var ddFrame = sort.template.GetComponent<Image>();
        ddFrame.sprite = skin;
        ddFrame.type = Image.Type.Sliced;
        ddFrame.color = Color.white;
        optionToggle.targetGraphic.color = new Color(.22f, .16f, .06f, 1f);
        var colors = optionToggle.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, .86f, .50f);
        colors.selectedColor = new Color(1f, .86f, .50f);
        optionToggle.colors = colors;
        if (optionToggle.graphic is Image ddHighlight)
        {
            ddHighlight.sprite = HighlightedSlotImage;
            ddHighlight.color = new Color(1f, .80f, .30f);
        }
        sort.onValueChanged.AddListener(SortItems);
        BuildFilters(skin);
        // Capacity runs across a 50-high strip at the top. The legend sits along the bottom 76 and
        // stops 72 short of the right edge, leaving room for the expansion icon.
        capacity = Label("Capacidad", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(8f, -50f), new Vector2(-8f, 0f), 30);
        var legend = Label("Categorías", Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(-72f, 76f), 18);
        legend.supportRichText = true;

        var marker = Rect("ExpansionHintIcon", transform);
        marker.anchorMax = marker.anchorMin = new Vector2(1f, 0f);
        marker.anchoredPosition = new Vector2(-36f, 38f);
        marker.sizeDelta = new Vector2(60f, 60f);
        var icon = marker.gameObject.AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        // If this resource is missing, the hint icon stays without a sprite.
        var expansion = Resources.Load<InventoryItem>("Items/Cash_InventoryExpansion_L1");
        if (expansion != null)
        {
            icon.sprite = expansion.Icon;
        }
        // The symbols and colours match those PaintSlot puts on each slot's badge for groups 0 to
        // 3.
        legend.text = "<color=#7FD8A0>● Consumibles</color>  <color=#F0C66B>◆ Venta</color>  <color=#8CC9FF>▲ Equipo</color>  <color=#D7A3ED>■ Clave</color>\n"
            + "Amplía tu mochila en la tienda (+8)\nDesliza o usa la rueda para ver más";
    }

    void LayoutGrid()
    {
        if (InventoryGrid == null || viewport == null)
        {
            return;
        }

        // With an 804-wide rect this gives (804 - 24 - 8 - 40) / 5 = 146.4, so the cell stays at
        // 144; a narrower rect shrinks the cells instead of dropping a column.
        var available = (InventoryRectTransform.rect.width - 24f - PaddingLeft - PaddingRight
            - SlotMargin.x * (NumberOfColumns - 1)) / NumberOfColumns;
        var cell = Mathf.Min(SlotSize.x, available);
        InventoryGrid.cellSize = new Vector2(cell, cell);
        InventoryGrid.childAlignment = TextAnchor.UpperLeft;
        InventoryGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        InventoryGrid.constraintCount = NumberOfColumns;
        var content = InventoryGrid.transform as RectTransform;
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = Vector2.one;
        // The top pivot and top anchors make the content grow downward from the viewport top,
        // which scroll position 0 and normalized position 1 rely on.
        content.pivot = new Vector2(.5f, 1f);
        // Before any slots exist, height is planned from the full content length.
        var visible = SlotContainer != null && SlotContainer.Count > 0 ? CountVisibleSlots() : TargetInventory.Content.Length;
        var rows = Mathf.CeilToInt(visible / (float)NumberOfColumns);
        // For 7 visible slots: 2 rows, so 8 + 2 × 144 + 1 × 12 = 308 high; 20 slots give 4 rows
        // and 620.
        content.sizeDelta = new Vector2(0f, PaddingTop + PaddingBottom + rows * cell + Mathf.Max(0, rows - 1) * SlotMargin.y);
    }

    void UpdateCapacity()
    {
        if (capacity == null || TargetInventory == null)
        {
            return;
        }

        // Counts occupied entries, e.g. 7 items in 20 slots shows "MOCHILA  7 / 20".
        var used = 0;
        foreach (var item in TargetInventory.Content)
        {
            if (!InventoryItem.IsNull(item))
            {
                used++;
            }
        }
        capacity.text = showingKeyInventory
            ? $"OBJETOS CLAVE  {used}"
            : $"MOCHILA  {used} / {TargetInventory.Content.Length}";
    }

    void PaintSlot(int i)
    {
        // Only the slot side is bounds-checked; the index is then also used on Content.
        if (SlotContainer == null || i >= SlotContainer.Count || SlotContainer[i] == null)
        {
            return;
        }

        var slot = SlotContainer[i];
        var item = TargetInventory.Content[i];
        var empty = InventoryItem.IsNull(item);
        // Empty cells get a muted beige tint; filled cells show the frame in full colour.
        slot.TargetImage.color = empty ? new Color(.78f, .76f, .65f) : Color.white;
        if (cardFrame != null)
        {
            slot.TargetImage.sprite = cardFrame;
            slot.TargetImage.type = Image.Type.Sliced;
            slot.TargetImage.pixelsPerUnitMultiplier = 2f;
            slot.transition = Selectable.Transition.ColorTint;
            var cardColors = slot.colors;
            cardColors.normalColor = Color.white;
            cardColors.highlightedColor = new Color(1f, .94f, .64f);
            cardColors.selectedColor = new Color(1f, .94f, .64f);
            cardColors.pressedColor = new Color(.8f, .7f, .4f);
            slot.colors = cardColors;
        }
        // Components are looked up before being added, so repeated paints reuse one Outline, one
        // Shadow and one badge per slot.
        var selected = slot.GetComponent<Outline>();
        if (selected == null)
        {
            selected = slot.gameObject.AddComponent<Outline>();
        }
        selected.effectColor = new Color(1f, .96f, .73f);
        selected.effectDistance = new Vector2(2f, -2f);
        selected.enabled = i == selectedIndex;
        InventoryDashboardLayout.Place(slot.IconImage.rectTransform, 0f, 6f, 112f, 112f);
        slot.IconImage.raycastTarget = false;
        // The quantity text is moved directly under the slot so its placement is relative to the
        // slot itself.
        slot.QuantityText.transform.SetParent(slot.transform, false);
        InventoryDashboardLayout.Place(slot.QuantityText.transform, 41f, -48f, 52f, 34f);
        slot.QuantityText.fontSize = 25;
        slot.QuantityText.resizeTextForBestFit = true;
        slot.QuantityText.resizeTextMinSize = 12;
        slot.QuantityText.resizeTextMaxSize = 25;
        slot.QuantityText.color = Color.white;
        slot.QuantityText.alignment = TextAnchor.MiddleCenter;
        slot.QuantityText.raycastTarget = false;
        slot.QuantityText.gameObject.SetActive(!empty);
        slot.QuantityText.text = empty ? "" : item.Quantity.ToString();
        var textShadow = slot.QuantityText.GetComponent<Shadow>();
        if (textShadow == null)
        {
            textShadow = slot.QuantityText.gameObject.AddComponent<Shadow>();
        }
        textShadow.effectColor = Color.black;
        textShadow.effectDistance = new Vector2(2f, -2f);

        // The badge is created on the first paint and found by name afterwards.
        var marker = slot.transform.Find("CategoryBadge");
        if (marker == null)
        {
            var r = Rect("CategoryBadge", slot.transform);
            marker = r;
            var badge = r.gameObject.AddComponent<Text>();
            Style(badge, 24);
            r.gameObject.AddComponent<Outline>().effectColor = Color.black;
        }
        InventoryDashboardLayout.Place(marker, -48f, -48f, 38f, 32f);
        marker.gameObject.SetActive(!empty);
        if (!empty)
        {
            var c = Category(item);
            var text = marker.GetComponent<Text>();
            // Both arrays are indexed by the Category group 0 to 4; group 4 gets a white circle.
            text.text = new[] { "●", "◆", "▲", "■", "○" }[c];
            text.color = new[] { new Color(.50f, .85f, .63f), new Color(.94f, .78f, .42f), new Color(.55f, .79f, 1f), new Color(.84f, .64f, .93f), Color.white }[c];
        }
    }

    void BuildFilters(Sprite skin)
    {
        // The hidden InventoryButtons container keeps its All and Consumible buttons working by
        // routing them to the new filter indexes 0 and 1.
        var container = transform.parent != null ? transform.parent.parent.Find("InventoryButtons") : null;
        if (container != null)
        {
            container.gameObject.SetActive(false);
            container.Find("All")?.GetComponent<Button>()?.onClick.AddListener(() => SetCategoryFilter(0));
            container.Find("Consumible")?.GetComponent<Button>()?.onClick.AddListener(() => SetCategoryFilter(1));
        }

        var labels = new[] { "Todo", "Consumibles", "Venta", "Otros", "Clave" };
        for (var i = 0; i < labels.Length; i++)
        {
            // The copy is needed because the lambdas would otherwise share the loop variable and
            // all pass 5 after the loop, which SetCategoryFilter rejects.
            var index = i;
            var r = Rect("Filtro" + labels[i], transform);
            r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            // Buttons 154 wide at a 160 step start at x = 0, 160, 320, 480 and 640, so the last
            // one ends at 794.
            r.anchoredPosition = new Vector2(i * 160, -58f);
            r.sizeDelta = new Vector2(154f, 48f);
            var image = r.gameObject.AddComponent<Image>();
            image.sprite = skin;
            image.type = Image.Type.Sliced;
            var button = r.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var textRect = Rect("Label", r);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(5f, 0f);
            textRect.offsetMax = new Vector2(-5f, 0f);
            var text = textRect.gameObject.AddComponent<Text>();
            Style(text, 21);
            text.text = labels[i];
            button.onClick.AddListener(() => SetCategoryFilter(index));
            filters.Add(button);
        }
    }

    /// <summary>Aplica el filtro de categoría y cambia al inventario de objetos clave cuando corresponde.</summary>
    public void SetCategoryFilter(int index)
    {
        // Filter changes are ignored while an item is being moved, so the move cannot be split
        // between two inventories.
        if (index < 0 || index >= filters.Count || InventoryDisplay.CurrentlyBeingMovedItemIndex >= 0)
        {
            return;
        }

        var sections = transform.parent != null ? transform.parent.parent : null;
        var keySection = sections != null ? sections.Find("KeyInventorySection") : null;
        var keyDisplay = keySection != null ? keySection.GetComponentInChildren<InventoryDisplay>(true) : null;
        // Index 4 takes the key inventory name from the display inside the sibling
        // KeyInventorySection; every other index returns to the backpack. If the inventory cannot
        // be found, nothing changes, including the button highlight.
        var inventoryName = index == 4 ? keyDisplay?.TargetInventoryName : backpackInventoryName;
        var inventory = Inventory.FindInventory(inventoryName, PlayerID);
        if (inventory == null)
        {
            return;
        }

        // Retargeting clears the slot outline, points the cached inventory and any
        // InventoryDetails at the new name, redraws, and sends Select with no slot so listeners
        // drop the old selection.
        var changed = TargetInventoryName != inventoryName;
        showingKeyInventory = index == 4;
        if (changed)
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(filters[index].gameObject);
            }
            selectedIndex = -1;
            TargetInventoryName = inventoryName;
            _targetInventory = inventory;
            var parent = transform.parent;
            var details = parent.GetComponentInChildren<InventoryDetails>(true);
            if (details != null)
            {
                details.TargetInventoryName = inventoryName;
            }
            RedrawInventoryDisplay();
            MMInventoryEvent.Trigger(MMInventoryEventType.Select, null, TargetInventoryName, null, 0, 0, PlayerID);
        }
        var panel = GetComponentInParent<FilterInventory>();
        if (panel == null && transform.parent != null)
        {
            panel = transform.parent.parent.GetComponentInChildren<FilterInventory>(true);
        }
        if (panel != null)
        {
            panel.GetItemsByCategory(default(BaseItem.CategoryItem));
        }
        // CanvasGroup alpha and raycast flags show the backpack section and hide the key section
        // without deactivating either.
        if (transform.parent != null && transform.parent.name == "InventorySection")
        {
            SetSectionVisible(transform.parent, true);
            SetSectionVisible(transform.parent.parent.Find("KeyInventorySection"), false);
        }
        // Example: index 3 ("Otros") becomes 2, which ApplyCategoryFilter widens to groups 2, 3
        // and 4.
        categoryFilter = showingKeyInventory ? -1 : index - 1;
        filterDirty = true;

        foreach (var b in filters)
        {
            b.image.color = Color.white;
        }
        filters[index].image.color = new Color(1f, .85f, .50f);
        if (scroll != null)
        {
            // Normalized position 1 is the top of a vertical ScrollRect.
            scroll.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Sections without a CanvasGroup are left as they are.
    /// </summary>
    private static void SetSectionVisible(Transform section, bool visible)
    {
        if (section == null)
        {
            return;
        }
        var group = section.GetComponent<CanvasGroup>();
        if (group == null)
        {
            return;
        }
        group.alpha = visible ? 1f : 0f;
        group.interactable = visible;
        group.blocksRaycasts = visible;
    }

    void ApplyCategoryFilter()
    {
        if (!filterDirty || TargetInventory == null)
        {
            return;
        }

        filterDirty = false;
        var visible = new List<InventorySlot>();
        foreach (var slot in SlotContainer)
        {
            var item = TargetInventory.Content[slot.Index];
            var empty = InventoryItem.IsNull(item);
            // Empty slots show only when no category is chosen; each category filter hides them.
            var show = categoryFilter < 0 || (!empty && (categoryFilter == 2 ? Category(item) >= 2 : Category(item) == categoryFilter));
            slot.gameObject.SetActive(show);
            if (show)
            {
                visible.Add(slot);
            }
        }

        for (var i = 0; i < visible.Count; i++)
        {
            var nav = visible[i].navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnLeft = i % NumberOfColumns > 0 ? visible[i - 1] : null;
            nav.selectOnRight = i % NumberOfColumns < NumberOfColumns - 1 && i + 1 < visible.Count ? visible[i + 1] : null;
            nav.selectOnUp = i >= NumberOfColumns ? (Selectable)visible[i - NumberOfColumns] : filters[0];
            nav.selectOnDown = i + NumberOfColumns < visible.Count ? visible[i + NumberOfColumns] : null;
            visible[i].navigation = nav;
        }

        // Si la selección actual quedó oculta por el filtro, pasamos el foco a la primera visible.
        if (EventSystem.current != null)
        {
            var selected = EventSystem.current.currentSelectedGameObject;
            var slot = selected != null ? selected.GetComponent<InventorySlot>() : null;
            if (slot != null && slot.ParentInventoryDisplay == this && !slot.gameObject.activeSelf)
            {
                EventSystem.current.SetSelectedGameObject(visible.Count > 0 ? visible[0].gameObject : null);
                // When nothing stays visible, selection is cleared and an empty Select event lets
                // listeners clear their detail views.
                if (visible.Count == 0)
                {
                    MMInventoryEvent.Trigger(MMInventoryEventType.Select, null, TargetInventoryName, null, 0, 0, PlayerID);
                }
            }
        }
    }

    /// <summary>
    /// The groups are: 0 consumable and quest items; 1 valuable; 2 equippable; 3 key and QuestLogOnly;
    /// 4 anything else. Filters, badges and the category sort all rely on these numbers.
    /// </summary>
    public static int Category(InventoryItem item)
    {
        switch (item.categoryName)
        {
            case BaseItem.CategoryItem.ConsumableItem:
            case BaseItem.CategoryItem.QuestItem:
                return 0;
            case BaseItem.CategoryItem.Valuable:
                return 1;
            case BaseItem.CategoryItem.KeyItem:
            case BaseItem.CategoryItem.QuestLogOnly:
                return 3;
            default:
                // Callers here pass only non-null items, and the item is read without a null
                // check.
                return item.Equippable ? 2 : 4;
        }
    }

    public static int CompareItems(InventoryItem a, InventoryItem b, int mode)
    {
        var emptyA = InventoryItem.IsNull(a);
        var emptyB = InventoryItem.IsNull(b);
        if (emptyA || emptyB)
        {
            // Empty entries sort after all items whatever the mode; two empties compare equal.
            return emptyA == emptyB ? 0 : (emptyA ? 1 : -1);
        }

        var result = 0;
        switch (mode)
        {
            case 1:
                // Descending modes swap a and b, so higher rarity, price or quantity comes first.
                result = ItemRarityUtility.Resolve(b).CompareTo(ItemRarityUtility.Resolve(a));
                break;
            case 2: result = b.PrizeInStore.CompareTo(a.PrizeInStore); break;
            case 3: result = Category(a).CompareTo(Category(b)); break;
            case 5: result = b.Quantity.CompareTo(a.Quantity); break;
        }
        if (result == 0)
        {
            // Ties fall back to a case-insensitive Spanish-culture name order, then to ordinal
            // ItemID, so the order does not depend on where items started.
            result = StringComparer.Create(new CultureInfo("es"), true).Compare(a.ItemName, b.ItemName);
        }
        return result == 0 ? string.CompareOrdinal(a.ItemID, b.ItemID) : result;
    }

    public void SortItems(int mode)
    {
        if (mode == 0 || TargetInventory == null || InventoryDisplay.CurrentlyBeingMovedItemIndex >= 0)
        {
            return;
        }

        // Empty slots and movable items without a forced slot are collected along with their
        // positions; the sorted values are written back into only those positions. Example,
        // sorting by name: [B, Fixed, empty, A] has movable positions 0, 2 and 3, sorts to [A, B,
        // empty], and yields [A, Fixed, B, empty].
        sortMode = mode;
        // Preservamos los espacios con llave: algunos objetos ocupan un destino fijo.
        var movable = new List<int>();
        var values = new List<InventoryItem>();
        for (var i = 0; i < TargetInventory.Content.Length; i++)
        {
            var item = TargetInventory.Content[i];
            if (InventoryItem.IsNull(item) || (!item.ForceSlotIndex && item.CanMoveObject))
            {
                movable.Add(i);
                values.Add(item);
            }
        }
        values.Sort((a, b) => CompareItems(a, b, sortMode));
        for (var i = 0; i < movable.Count; i++)
        {
            TargetInventory.Content[movable[i]] = values[i];
        }
        // The broadcast lets displays of this inventory refresh; here it also sets filterDirty
        // through OnMMEvent.
        MMInventoryEvent.Trigger(MMInventoryEventType.ContentChanged, null, TargetInventoryName, null, 0, 0, PlayerID);
        if (TargetInventory.Persistent)
        {
            TargetInventory.SaveInventory();
        }
        if (scroll != null)
        {
            scroll.verticalNormalizedPosition = 1f;
        }
        // Ordenar redibuja las celdas; sin salir y volver a entrar el mando seguía
        // manteniendo una selección descartada y requería soltar el stick.
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
            Focus();
        }
        // No es un filtro: reinicia el dropdown para volver a “Ordenar ▼”.
        if (sort != null)
        {
            sort.SetValueWithoutNotify(0);
        }
    }

    public override void OnMMEvent(MMInventoryEvent inventoryEvent)
    {
        base.OnMMEvent(inventoryEvent);
        // Selection tracking only reacts to this display's inventory and player, and it repaints
        // both the old and the new slot so exactly one outline moves.
        if (inventoryEvent.TargetInventoryName == TargetInventoryName && inventoryEvent.PlayerID == PlayerID)
        {
            if (inventoryEvent.InventoryEventType == MMInventoryEventType.Select || inventoryEvent.InventoryEventType == MMInventoryEventType.Click)
            {
                var old = selectedIndex;
                selectedIndex = inventoryEvent.Slot != null ? inventoryEvent.Index : -1;
                if (old >= 0 && old < SlotContainer.Count) PaintSlot(old);
                if (selectedIndex >= 0 && selectedIndex < SlotContainer.Count) PaintSlot(selectedIndex);
            }
        }
        // Open, redraw and content events for any inventory mark the filter dirty, which at worst
        // costs one extra filter pass.
        if (inventoryEvent.InventoryEventType == MMInventoryEventType.InventoryOpens
            || inventoryEvent.InventoryEventType == MMInventoryEventType.Redraw
            || inventoryEvent.InventoryEventType == MMInventoryEventType.ContentChanged)
        {
            filterDirty = true;
        }
    }

    void LateUpdate()
    {
        if (scroll == null)
        {
            return;
        }
        // The filter must run first so the visible count below reflects this frame's filter.
        ApplyCategoryFilter();
        // Cuando desaparece una categoría, la rejilla conserva el alto antiguo.
        // Sin este cálculo aparecía una franja vacía y el scroll creía que aún
        // existía contenido más abajo aunque ya no hubiera piezas visibles.
        var visible = CountVisibleSlots();
        if (visible != visibleSlotCount)
        {
            visibleSlotCount = visible;
            LayoutGrid();
            scroll.verticalNormalizedPosition = 1f;
        }
        if (EventSystem.current == null)
        {
            return;
        }

        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected == lastSelection)
        {
            return;
        }

        lastSelection = selected;
        var slot = selected != null ? selected.GetComponent<InventorySlot>() : null;
        if (slot == null || slot.ParentInventoryDisplay != this)
        {
            return;
        }

        // Desplaza el contenido lo justo para que la celda seleccionada quede dentro del área visible.
        Canvas.ForceUpdateCanvases();
        var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, slot.transform);
        // A positive correction raises the content when the slot is below the viewport; a negative
        // one lowers it when the slot is above.
        var correction = bounds.max.y > viewport.rect.yMax
            ? viewport.rect.yMax - bounds.max.y
            : bounds.min.y < viewport.rect.yMin ? viewport.rect.yMin - bounds.min.y : 0f;
        var position = scroll.content.anchoredPosition;
        // The offset stays within 0 and content height minus viewport height. With a 714-high
        // panel the viewport is 714 - 80 - 178 = 456 high, so 20 slots (620 high) allow 0 to 164.
        position.y = Mathf.Clamp(position.y + correction, 0f, Mathf.Max(0f, scroll.content.rect.height - viewport.rect.height));
        scroll.content.anchoredPosition = position;
    }

    int CountVisibleSlots()
    {
        var visible = 0;
        if (SlotContainer != null)
        {
            foreach (var slot in SlotContainer)
            {
                // activeSelf reflects only the filter's own SetActive calls, so the count stays
                // correct while the whole panel is hidden.
                if (slot != null && slot.gameObject.activeSelf)
                {
                    visible++;
                }
            }
        }
        return visible;
    }

    static RectTransform Rect(string name, Transform parent)
    {
        var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // Passing false keeps the new object's local layout values instead of preserving its world
        // position.
        r.SetParent(parent, false);
        return r;
    }

    Text Label(string name, Vector2 min, Vector2 max, Vector2 lower, Vector2 upper, int size)
    {
        var r = Rect(name, transform);
        r.anchorMin = min;
        r.anchorMax = max;
        r.offsetMin = lower;
        r.offsetMax = upper;
        var text = r.gameObject.AddComponent<Text>();
        Style(text, size);
        return text;
    }

    void Style(Text text, int size)
    {
        // TitleFont is preferred, with QtyFont as a fallback, and raycasts are turned off so
        // labels never block clicks on the controls beneath them.
        text.font = TitleFont != null ? TitleFont : QtyFont;
        text.fontSize = size;
        text.color = Color.white;
        text.alignment = TextAnchor.MiddleCenter;
        text.raycastTarget = false;
    }
}
