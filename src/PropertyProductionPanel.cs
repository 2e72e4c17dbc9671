/*
 * Builds and runs a full-screen modal dashboard for one property. The dashboard is created once at
 * runtime, copying sprites and fonts from a farm-invest canvas already in the scene, and is reused
 * for later openings. Show sets the property, the owner and the close callback. Every redraw goes
 * through Refresh, which destroys the generated children of both scroll lists and rebuilds the
 * active tab (production, warehouse, agreements, expansions) or a pending confirmation page.
 * Player choices call the production, supply and management services and report the outcome
 * through Result, which redraws and shows the message in the status line. Update handles closing,
 * cancel, directional focus and the interact key, and consumes a dirty flag that change events
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;

/// <summary>
/// One property-scoped management board: production, local storage, transfers, upgrades and agreements.
/// </summary>
public sealed class PropertyProductionPanel : MonoBehaviour
{
    /// <summary>
    /// Property currently shown. State, Recipes and every page read through it, so it must be set
    /// before Refresh runs.
    /// </summary>
    private FarmSettingsSO _settings;
    /// <summary>
    /// Update closes the panel once this object is destroyed, because Unity's null check then
    /// succeeds. CloseFor only closes when its argument is this same object.
    /// </summary>
    private UnityEngine.Object _owner;
    /// <summary>
    /// Callback run once after the panel closes. Show replaces it on each opening.
    /// </summary>
    private Action _closed;
    /// <summary>
    /// _safe follows Screen.safeArea, and _panel sits inside it and is scaled to fit. _left and
    /// _right are the content roots of the two scroll lists, which are emptied and rebuilt on every
    /// Refresh.
    /// </summary>
    private RectTransform _safe, _panel, _left, _right;
    private ScrollRect _leftScroll, _rightScroll;
    private TMP_Text _title, _status;
    private Sprite _frame, _buttonSkin, _titleSkin;
    private TMP_FontAsset _font, _headingFont;
    private Material _headingMaterial, _fontMaterial;
    private TMP_SpriteAsset _currencySprites;
    /// <summary>
    /// _waiting blocks input until Interact is released after opening. _dirty marks a redraw
    /// requested by a change event, which Update performs.
    /// </summary>
    private bool _open, _waiting, _dirty;
    /// <summary>
    /// _tab selects the page: 0 production, 1 warehouse, 2 agreements, any other value expansions.
    /// _selection indexes the left list of that page, and each page clamps it to its own item
    /// count.
    /// </summary>
    private int _tab, _selection;
    /// <summary>
    /// While non-null, Refresh shows a confirmation page with _confirmText instead of the tab, and
    /// Confirm runs this action.
    /// </summary>
    private Action _confirm;
    /// <summary>
    /// When set, _notice replaces the goal summary in the status line on every redraw, until a tab
    /// button or a new Show clears it.
    /// </summary>
    private string _confirmText, _notice;
    /// <summary>
    /// Direction of the previous frame. Focus moves only when the direction changes, so a held
    /// stick steps once rather than every frame.
    /// </summary>
    private Vector2Int _lastDirection;

    /// <summary>
    /// Single reused dashboard. Show creates it lazily, and OnDestroy clears it.
    /// </summary>
    public static PropertyProductionPanel Instance { get; private set; }
    public static bool IsOpen => Instance != null && Instance._open;
    /// <summary>
    /// Looked up again on each access, so it needs both _settings and PropertiesStorage.Instance to
    /// be present.
    /// </summary>
    private FarmDataSave State => PropertiesStorage.Instance.GetState(_settings);
    /// <summary>
    /// Builds a new filtered list on each access, dropping null recipes and recipes without an
    /// output item. It is empty when the property has none. The index-based selection in Production
    /// and Warehouse depends on this filtered order.
    /// </summary>
    private List<PropertyProductionRecipe> Recipes => _settings.productionRecipes?.Where(r => r?.outputItem != null).ToList() ?? new List<PropertyProductionRecipe>();

    /// <summary>
    /// Returns false and changes nothing when settings or storage is missing, the panel is already
    /// open, another modal UI is active, or management is still locked for the property. On the
    /// first successful call it builds the dashboard, then resets the per-opening state and shows
    /// the chosen tab.
    /// </summary>
    public static bool Show(FarmSettingsSO settings, UnityEngine.Object owner, Action closed, int tab = 0)
    {
        if (settings == null || PropertiesStorage.Instance == null || IsOpen || ModalGameplayUI.IsActive) return false;
        if (!PropertyProductionService.IsManagementUnlocked(settings, PropertiesStorage.Instance.GetState(settings))) return false;
        if (Instance == null)
        {
            // FindObjectsOfTypeAll also returns assets that live in no scene, and the scene check
            // keeps only an instance placed in a loaded scene, whose skin is then copied.
            FarmInvestCanvasView source = Resources.FindObjectsOfTypeAll<FarmInvestCanvasView>().FirstOrDefault(v => v.gameObject.scene.IsValid());
            if (source == null) { Debug.LogWarning("Production dashboard requires the existing farm canvas skin."); return false; }
            GameObject host = new GameObject("PropertyProductionDashboard", typeof(RectTransform));
            Instance = host.AddComponent<PropertyProductionPanel>();
            Instance.Build(source);
        }
        Instance._settings = settings; Instance._owner = owner; Instance._closed = closed; Instance._tab = tab;
        // _waiting starts true so that the Interact press that opened the panel, if still held, is
        // not taken as a click on the first focused button.
        Instance._selection = 0; Instance._quantity = 1; Instance._notice = null; Instance._open = true; Instance._waiting = true; Instance._confirm = null;
        Instance.gameObject.SetActive(true); Instance.Refresh(false);
        // Registers the panel with the modal system and raises the opened event. Close pairs these
        // with Release and the closed event.
        ModalGameplayUI.Acquire(Instance, true); MMGameEvent.Trigger("FarmInvestOpened"); return true;
    }
    /// <summary>
    /// Lets an owner close the panel only if it was the one that opened it.
    /// </summary>
    public static void CloseFor(UnityEngine.Object owner) { if (IsOpen && Instance._owner == owner) Instance.Close(); }

    /// <summary>
    /// Does nothing once closed. Clearing _open first matters because SetActive(false) triggers
    /// OnDisable, which calls Close again and must return at once.
    /// </summary>
    public void Close()
    {
        if (!_open) return; _open = false; _confirm = null; _owner = null;
        ModalGameplayUI.Release(this); MMGameEvent.Trigger("FarmInvestClosed");
        // The callback is copied and cleared before it is invoked, so it runs exactly once, and a
        // callback that calls Show again can install its own replacement.
        var closed = _closed; _closed = null; gameObject.SetActive(false);
        closed?.Invoke();
    }
    private void OnEnable() => PropertyProductionChanged.Changed += Changed;
    /// <summary>
    /// Listening only while active. Disabling the object by any route also closes the panel.
    /// </summary>
    private void OnDisable() { PropertyProductionChanged.Changed -= Changed; Close(); }
    private void OnDestroy()
    {
        Close(); if (Instance == this) Instance = null;
        // The sprite asset and its material are created at runtime in BuildCurrencySprites, so
        // this panel destroys them itself: with Destroy in play mode and DestroyImmediate
        // otherwise.
        if (_currencySprites != null) { if (Application.isPlaying) { Destroy(_currencySprites.material); Destroy(_currencySprites); } else { DestroyImmediate(_currencySprites.material); DestroyImmediate(_currencySprites); } }
    }
    /// <summary>
    /// Only flags a redraw, and the id is ignored. Several events in one frame therefore lead to a
    /// single Refresh in Update.
    /// </summary>
    private void Changed(string id) { if (_open) _dirty = true; }

    private void Update()
    {
        if (!_open) return;
        // Closes when the owner has been destroyed, the storage is gone, or management for the
        // property is no longer unlocked.
        if (_owner == null || PropertiesStorage.Instance == null || !PropertyProductionService.IsManagementUnlocked(_settings, State)) { Close(); return; }
        ApplySafeArea();
        ModalGameplayUI.MaintainPlayerLock();
        if (_dirty) { _dirty = false; Refresh(true); }
        // A first Cancel backs out of a confirmation page and a second one closes the panel. The
        // method returns so no other input is handled that frame.
        if (FuryInput.WasPressed(FuryInputAction.Cancel)) { if (_confirm != null) { _confirm = null; Refresh(true); } else Close(); return; }
        // Navigation and clicks stay ignored until Interact is released.
        if (_waiting) { if (!FuryInput.IsHeld(FuryInputAction.Interact, KeyCode.X)) _waiting = false; return; }
        Vector2 p = MMSingleton<InputManager>.HasInstance ? MMSingleton<InputManager>.Instance.PrimaryMovement : Vector2.zero;
        // Stick values beyond 0.5 count like the navigate buttons. Y is flipped so that down means
        // +1, matching list order. For example, a stick at (0.7, 0.2) gives (1, 0).
        var dir = new Vector2Int(p.x > .5f || FuryInput.WasPressed(FuryInputAction.NavigateRight) ? 1 : p.x < -.5f || FuryInput.WasPressed(FuryInputAction.NavigateLeft) ? -1 : 0,
                                 p.y < -.5f || FuryInput.WasPressed(FuryInputAction.NavigateDown) ? 1 : p.y > .5f || FuryInput.WasPressed(FuryInputAction.NavigateUp) ? -1 : 0);
        // Horizontal input wins over vertical. Right and down step forward, left and up step back
        // through the single _buttons order.
        if (dir != Vector2Int.zero && dir != _lastDirection) FocusNext(dir.x != 0 ? dir.x : dir.y);
        _lastDirection = dir;
        if (FuryInput.WasPressed(FuryInputAction.Interact, KeyCode.X))
        {
            // Clicks only the focused button, and only if it belongs to this panel and is
            // interactable. Unity navigation is off on these buttons, so focus changes only
            // through FocusNext and Refresh.
            Button b = EventSystem.current?.currentSelectedGameObject?.GetComponent<Button>();
            if (b != null && b.transform.IsChildOf(transform) && b.interactable) b.onClick.Invoke();
        }
    }

    /// <summary>
    /// Copies the frame, title and button sprites and the heading and body fonts from the source
    /// canvas, falling back to the frame sprite or the heading text. It then creates the overlay
    /// canvas, the tabs, the close button, both scroll lists and the status line.
    /// </summary>
    private void Build(FarmInvestCanvasView source)
    {
        // Searches by object name, including inactive children of the source.
        Transform Find(string name) => source.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        _frame = Find("FarmInvestPanel")?.GetComponent<Image>()?.sprite;
        _titleSkin = Find("FarmTitleContainer")?.GetComponent<Image>()?.sprite ?? _frame;
        _buttonSkin = source.GetComponentsInChildren<Button>(true).Select(b => b.GetComponent<Image>()?.sprite).FirstOrDefault(s => s != null) ?? _frame;
        TMP_Text headingText = Find("FarmNameText")?.GetComponent<TMP_Text>(); if (headingText == null) headingText = source.GetComponentInChildren<TMP_Text>(true);
        TMP_Text bodyText = Find("FarmDescription_Text")?.GetComponent<TMP_Text>(); if (bodyText == null) bodyText = headingText;
        _headingFont = headingText.font;
        _headingMaterial = headingText.fontSharedMaterial;
        _font = bodyText.font; _fontMaterial = bodyText.fontSharedMaterial;
        BuildCurrencySprites(source.ProductionCommonCurrencyIcon);

        Canvas canvas = gameObject.AddComponent<Canvas>();
        // Sorting order 32750 draws this overlay above other canvases with lower orders. Layout is
        // authored for 1920x1080 and expands to fit other aspect ratios.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32750;
        gameObject.AddComponent<GraphicRaycaster>();
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

        RectTransform backdrop = Rect(transform, "ModalBackdrop"); Stretch(backdrop);
        backdrop.gameObject.AddComponent<Image>().color = new Color(0,0,0,.70f);
        _safe = Rect(transform, "SafeArea"); Stretch(_safe);
        _panel = Rect(_safe, "ProductionPanel"); _panel.anchorMin = _panel.anchorMax = new Vector2(.5f, .5f);
        // The 1800x930 panel is centered. ApplySafeArea allows a 20-unit margin on each side
        // (1840x970) when scaling it down.
        _panel.sizeDelta = new Vector2(1800, 930); Skin(_panel, _frame, Color.white);
        var title = Rect(_panel, "Title"); Place(title, 30, 25, 480, 80); Skin(title, _titleSkin, Color.white);
        _title = Label(title, "", 32); _title.font = _headingFont; _title.fontSharedMaterial = _headingMaterial;
        Inset(_title.rectTransform, 12); _title.enableAutoSizing = true; _title.fontSizeMin = 20; _title.fontSizeMax = 32;
        string[] names = { "Producción", "Almacén", "Acuerdos", "Mejoras" };
        // Tab buttons sit at x = 530, 800, 1070 and 1340, each 255 wide, in the same order as the
        // _tab switch in Refresh. index is copied so that each closure keeps its own tab number.
        for (int i = 0; i < names.Length; ++i) { int index = i; Button b = FixedButton(_panel, names[i], 530 + i * 270, 25, 255, 80, () => { _tab = index; _selection = 0; _confirm = null; _notice = null; Refresh(false); }); _tabs.Add(b); }

        Transform close = Find("FarmInvestCanvas_CloseButton");
        BuildCloseButton(close);
        // The left list is 550 wide at x 30 and the right list is 1160 wide at x 600. Both start
        // at y 130 and are 680 high, leaving room for the status line at y 830.
        _leftScroll = Scroll(_panel, "Choices", 30, 130, 550, 680, out _left); _rightScroll = Scroll(_panel, "Details", 600, 130, 1160, 680, out _right);
        RectTransform status = Rect(_panel, "Status"); Place(status, 45, 830, 1710, 70); _status = Label(status, "", 25); Stretch(_status.rectTransform);
        _status.enableAutoSizing = true; _status.fontSizeMin = 20; _status.fontSizeMax = 25;
        ApplySafeArea();
    }
    /// <summary>
    /// Maps Screen.safeArea to anchors as fractions of the screen, then scales the panel to fit.
    /// For example, a safe area of 1600x900 canvas units gives min(1600/1840, 900/970) ≈ 0.87. The
    /// scale never exceeds 1 and is floored at 0.1.
    /// </summary>
    private void ApplySafeArea()
    {
        if (_safe == null || Screen.width <= 0 || Screen.height <= 0) return;
        Rect safe = Screen.safeArea;
        _safe.anchorMin = new Vector2(safe.xMin / (float)Screen.width, safe.yMin / (float)Screen.height);
        _safe.anchorMax = new Vector2(safe.xMax / (float)Screen.width, safe.yMax / (float)Screen.height);
        _safe.offsetMin = _safe.offsetMax = Vector2.zero;
        Vector2 size = _safe.rect.size;
        float fit = Mathf.Min(1f, Mathf.Min(size.x / 1840f, size.y / 970f));
        _panel.localScale = Vector3.one * Mathf.Max(.1f, fit);
    }

    /// <summary>
    /// With preserve, the scroll positions and the focused button are carried across the rebuild.
    /// Focus is matched by GameObject name, which ActionButton sets to the label, so a button with
    /// identical text regains focus.
    /// </summary>
    private void Refresh(bool preserve)
    {
        if (_settings == null || PropertiesStorage.Instance == null) return;
        float left = preserve ? _leftScroll.verticalNormalizedPosition : 1f, right = preserve ? _rightScroll.verticalNormalizedPosition : 1f;
        string focused = preserve ? EventSystem.current?.currentSelectedGameObject?.name : null;
        Clear(_left); Clear(_right);
        // Drops buttons from the two lists being rebuilt, leaving the tabs and the close button in
        // their leading positions of _buttons.
        _buttons.RemoveAll(b => b == null || b.transform.IsChildOf(_left) || b.transform.IsChildOf(_right));
        _title.text = _settings.farmName; _status.text = CurrencyIcons(_notice ?? GoalSummary()); _status.color = Gold;
        // The active tab is marked by giving it the title sprite.
        for (int i = 0; i < _tabs.Count; ++i) _tabs[i].GetComponent<Image>().sprite = i == _tab ? _titleSkin : _buttonSkin;
        if (_confirm != null)
        {
            Heading(_left, "Confirmar decisión"); Text(_right, _confirmText, 28);
            // The action is kept in a local because _confirm is cleared before it runs.
            Action confirm = _confirm; ActionButton(_right, "Confirmar", () => { _confirm = null; confirm(); }, true);
            ActionButton(_right, "Volver", () => { _confirm = null; Refresh(true); }, true);
        }
        else switch (_tab) { case 0: Production(); break; case 1: Warehouse(); break; case 2: Agreements(); break; default: Expansions(); break; }
        // Forces the layout groups and size fitters to compute content heights before the saved
        // normalized scroll positions are applied.
        Canvas.ForceUpdateCanvases();
        _leftScroll.verticalNormalizedPosition = left; _rightScroll.verticalNormalizedPosition = right;
        // If the previous focus is gone, the first usable button in the left list, or else in the
        // right list, is focused instead. Tabs and the close button are never chosen by this fallback.
        Button restore = _buttons.FirstOrDefault(b => b != null && b.isActiveAndEnabled && b.interactable && b.name == focused)
            ?? _buttons.FirstOrDefault(b => b != null && b.isActiveAndEnabled && b.interactable && b.transform.IsChildOf(_left))
            ?? _buttons.FirstOrDefault(b => b != null && b.isActiveAndEnabled && b.interactable && b.transform.IsChildOf(_right));
        if (restore != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(restore.gameObject);
    }
    /// <summary>
    /// Left list: one button per recipe. Right side: for the selected recipe, its unlock
    /// requirements, line choice, next batch, ingredients, storage, output destination, contracts
    /// and last revenue.
    /// </summary>
    private void Production()
    {
        var recipes = Recipes; var state = State;
        Heading(_left, "Línea de trabajo");
        if (recipes.Count == 0)
        {
            Text(_right, "Esta propiedad recibe encargos. No fabrica productos automáticamente."); ActionButton(_right, "Ver encargos", () => { _tab = 2; _selection = 0; Refresh(false); }); return;
        }
        // Clamped because the recipe count can differ from the previous property or redraw.
        _selection = Mathf.Clamp(_selection, 0, recipes.Count - 1);
        for (int i = 0; i < recipes.Count; ++i) { int index = i; var r = recipes[i]; bool valid = PropertyProductionService.IsRecipeValidAndUnlocked(r, state); ActionButton(_left, $"{(i == _selection ? "> " : "")}{r.outputItem.ItemName}\n{r.quantityPerCycle} cada {r.cycleNights} noche(s){(valid ? "" : " · Bloqueada")}", () => { _selection = index; Refresh(false); }, true, r.outputItem.Icon, true); }
        Text(_left, _settings.singleProductionLine ? "Solo una línea trabaja cada noche." : "Cada línea desbloqueada produce a su propio ritmo.", 25);
        var selected = recipes[_selection]; bool available = PropertyProductionService.IsRecipeValidAndUnlocked(selected, state);
        Heading(_right, selected.outputItem.ItemName);
        if (!available) Text(_right, "Requiere: " + Tasks(selected.prerequisiteTasks), 28, Gold);
        if (_settings.singleProductionLine)
        {
            var selectedRecipe = PropertySupplyService.SelectedRecipe(_settings, state);
            // Compared by reference, so the note appears only when the service returns this same
            // recipe object.
            if ((object)selectedRecipe == selected)
                Text(_left, "Línea seleccionada para esta noche", 25, Gold);
            else
                ActionButton(_right, "Trabajar en esta línea", () => Change(PropertySupplyService.SelectRecipe(_settings, selected), "Línea de trabajo actualizada."), available);
        }
        // Stock and progress come from the saved per-recipe entry with the same recipeId, and
        // default to 0 when none is saved.
        int local = state.productionRecipes?.Find(r => r.recipeId == selected.recipeId)?.localStock ?? 0;
        int progress = state.productionRecipes?.Find(r => r.recipeId == selected.recipeId)?.cycleProgress ?? 0;
        // Nights left are cycleNights minus progress, shown as at least 1. For example, a 3-night
        // cycle with progress 1 shows 2.
        Text(_right, $"Próxima tanda: {selected.quantityPerCycle} unidades · faltan {Mathf.Max(1, selected.cycleNights - progress)} noche(s) de trabajo.");
        if (selected.inputs?.Count > 0)
        {
            RectTransform row = Row(_right, "BatchInputs");
            foreach (var input in selected.inputs.Where(i => i?.item != null))
            {
                int have = PropertySupplyService.PantryQuantity(state, input.item);
                Item(row, input.item, $"{input.item.ItemName}\n{have} / {input.quantity}" + (have < input.quantity ? " · Falta" : " · Listo"));
            }
            // Warns when a full batch would overflow local storage. For example, 8 in stock plus 5
            // per cycle against a maximum of 10 gives 13 > 10.
            if (local + selected.quantityPerCycle > selected.maxLocalStock)
                Text(_right, "La tanda espera: libera espacio en el almacén local, incluso si vendes o envías.", 28, Gold);
            // Products come first in the warehouse list, so index Recipes.Count selects the first
            // ingredient there.
            ActionButton(_right, "Depositar ingredientes", () => { _tab = 1; _selection = Recipes.Count; Refresh(false); });
        }
        Text(_right, $"Almacén: {local} / {selected.maxLocalStock}", 28);
        if (local >= selected.maxLocalStock) Text(_right, "Almacén lleno. Recoge productos antes de la próxima producción.", 28, Gold);
        Heading(_right, "Destino de la nueva producción");
        var modes = new[] { PropertyProductionMode.LocalStock, PropertyProductionMode.ShipToInventory, PropertyProductionMode.AutomaticSale };
        string[] labels = { "Guardar aquí", "Mi inventario", "Vender" };
        RectTransform choices = Row(_right, "DestinationOptions");
        // Each button sets the property-wide output mode, and the current mode gets the title
        // sprite.
        for (int i = 0; i < modes.Length; ++i) { var mode = modes[i]; string label = labels[i]; Button b = ActionButton(choices, label, () => Change(PropertyProductionService.SetMode(_settings, mode), "Destino actualizado para la próxima producción.")); if (state.productionMode == mode) b.GetComponent<Image>().sprite = _titleSkin; }
        Text(_right, "Se aplica a todas las líneas de esta propiedad. No mueve las existencias anteriores.", 25);
        if (state.productionMode == PropertyProductionMode.ShipToInventory)
            Text(_right, "Lo que no cabe en tu inventario vuelve al almacén, hasta su capacidad. Libera espacio para evitar excedentes.", 25, Gold);
        if (state.productionMode == PropertyProductionMode.AutomaticSale)
        {
            int price = CommodityMarketStateStore.GetSpotUnitPrice(selected.outputItem, _settings.productionMarketProfile?.TradeGoodsCatalog);
            Text(_right, "Precio actual estimado: " + CurrencyAmount(_settings, price) + " por unidad. Puede cambiar.", 25);
        }
        // Counts only contracts for this recipe that still have deliveries left, summing their
        // per-delivery quantities.
        var activeContracts = state.activeSupplyContracts?.Where(c => c.recipeId == selected.recipeId && c.deliveriesRemaining > 0).ToList();
        if (activeContracts?.Count > 0)
            Text(_right, $"Contratos antes del destino: hasta {activeContracts.Sum(c => c.quantityPerDelivery)} unidades por tanda. Consulta Acuerdos.", 25, Gold);
        Text(_right, "Última producción: " + CurrencyAmount(_settings, state.lastProductionRevenue) + " en ventas y contratos. No incluye el ingreso pasivo.", 25);
    }
    /// <summary>
    /// Every distinct input item across all recipes, deduplicated by ItemID and keeping the first
    /// occurrence in recipe order.
    /// </summary>
    private List<InventoryItem> Ingredients()
    {
        _ = State;
        return Recipes.SelectMany(r => r.inputs ?? new List<SupplyChainIngredient>())
            .Where(i => i?.item != null).Select(i => i.item).GroupBy(i => i.ItemID).Select(g => g.First()).ToList();
    }
    private void Warehouse()
    {
        // One combined list: indexes below recipes.Count are products, and the rest are
        // ingredients offset by that count.
        var recipes = Recipes; var ingredients = Ingredients(); int count = recipes.Count + ingredients.Count;
        Heading(_left, "Productos e ingredientes");
        if (count == 0) { Text(_right, "No hay almacén de producción. Los encargos usan tu inventario."); return; }
        _selection = Mathf.Clamp(_selection, 0, count - 1);
        for (int i = 0; i < count; ++i) { int index = i; bool isProduct = i < recipes.Count; var item = isProduct ? recipes[i].outputItem : ingredients[i - recipes.Count]; ActionButton(_left, (_selection == i ? "> " : "") + item.ItemName + "\n" + (isProduct ? "Producto" : "Ingrediente"), () => { _selection = index; _quantity = 1; Refresh(false); }, true, item.Icon); }
        bool selectedProduct = _selection < recipes.Count; var selected = selectedProduct ? recipes[_selection].outputItem : ingredients[_selection - recipes.Count]; var state = State;
        // A product's stock is its recipe's local stock. An ingredient's stock is its pantry
        // quantity, capped by the property's ingredient capacity.
        int local = selectedProduct ? state.productionRecipes?.Find(r => r.recipeId == recipes[_selection].recipeId)?.localStock ?? 0 : PropertySupplyService.PantryQuantity(state, selected);
        int cap = selectedProduct ? recipes[_selection].maxLocalStock : _settings.ingredientCapacity;
        Heading(_right, selected.ItemName); Item(_right, selected, $"{(selectedProduct ? "Almacén" : "Despensa")}: {local} / {cap}\nEn inventario: {PropertyManagementActions.InventoryCount(selected)}");
        Text(_right, $"Cantidad: {_quantity}", 28); RectTransform quantity = Row(_right, "QuantityControls");
        // Quantity never goes below 1.
        ActionButton(quantity, "− 1", () => { _quantity = Mathf.Max(1, _quantity - 1); Refresh(true); });
        // The upper bound is the larger of capacity and current stock. For example, with cap 10
        // and 12 stored, +1 can reach 12.
        ActionButton(quantity, "+ 1", () => { _quantity = Mathf.Min(Mathf.Max(cap, local), _quantity + 1); Refresh(true); });
        // Máximo jumps straight to the capacity, or to 1 when the capacity is 0 or less.
        ActionButton(quantity, "Máximo", () => { _quantity = Mathf.Max(1, cap); Refresh(true); });
        string recipeId = selectedProduct ? recipes[_selection].recipeId : null;
        // Depositing only applies to ingredients, and is enabled while the inventory holds some
        // and the pantry is below its cap. The true flag selects the deposit direction.
        if (!selectedProduct) ActionButton(_right, "Depositar", () => { bool ok = PropertyManagementActions.Transfer(_settings, selected, _quantity, true, null, out string m); Result(ok, m); }, PropertyManagementActions.InventoryCount(selected) > 0 && local < cap);
        // Withdraws toward the inventory, passing the recipeId for products and null for
        // ingredients, and is enabled while anything is stored.
        ActionButton(_right, selectedProduct ? "Recoger productos" : "Retirar ingredientes", () => { bool ok = PropertyManagementActions.Transfer(_settings, selected, _quantity, false, recipeId, out string m); Result(ok, m); }, local > 0);
        Text(_right, "Solo se transfiere lo disponible que cabe en el destino. Depositar no es vender.", 25);
        // Lists upgrades elsewhere in the catalog that consume the selected item.
        var uses = PropertyManagementActions.ExpansionUses(PropertiesStorage.Instance.Catalog, new[] { selected });
        if (uses.Count > 0)
        {
            Heading(_right, "Se necesita en…");
            foreach (var use in uses) Text(_right, $"{use.Property.farmName} · {use.Task.taskName}: {use.Quantity}", 25);
            ActionButton(_right, "Ver mejoras", () => { _tab = 3; _selection = 0; Refresh(false); });
        }
    }
    private void Agreements()
    {
        Heading(_left, "Acuerdos");
        // Three fixed sections in the left list, with the selection clamped to 0 through 2.
        string[] names = { "Contratos de venta", "Rutas entre propiedades", "Encargos de clientes" }; _selection = Mathf.Clamp(_selection, 0, 2);
        for (int i = 0; i < 3; ++i) { int index = i; ActionButton(_left, (_selection == i ? "> " : "") + names[i], () => { _selection = index; Refresh(false); }); }
        if (_selection == 0) Contracts();
        else if (_selection == 1) Routes();
        else Orders();
    }
    private void Contracts()
    {
        Heading(_right, "Contratos de venta");
        var state = State;
        Text(_right, "Se entregan productos nuevos antes del destino habitual. El precio queda fijo; no se puede cancelar un contrato aceptado.", 25);
        var offers = _settings.supplyContractOffers?.Where(o => o != null).ToList();
        if (offers == null || offers.Count == 0) { Text(_right, "No hay contratos para esta propiedad."); return; }
        foreach (var offer in offers)
        {
            var recipe = Recipes.Find(r => r.recipeId == offer.recipeId);
            // An offer counts as accepted while a saved contract with the same id still has
            // deliveries left. Such an offer shows its remaining deliveries instead of an accept
            // button.
            var active = state.activeSupplyContracts?.Find(c => c.contractId == offer.contractId && c.deliveriesRemaining > 0);
            Heading(_right, recipe?.outputItem?.ItemName ?? offer.recipeId);
            Text(_right, $"Hasta {offer.quantityPerDelivery} por producción · {offer.deliveryCount} entregas\n{CurrencyAmount(_settings, offer.fixedUnitPrice)} por unidad");
            if (active != null) { Text(_right, $"Activo · {active.deliveriesRemaining} entregas restantes", 28, Gold); continue; }
            bool availableByTasks = PropertySupplyService.TasksComplete(state, offer.prerequisiteTasks);
            if (!availableByTasks) Text(_right, "Requiere: " + Tasks(offer.prerequisiteTasks), 25, Gold);
            // Accepting goes through the confirmation page first, and the service call runs only
            // on Confirmar.
            ActionButton(_right, "Aceptar contrato", () => Confirm($"{recipe?.outputItem?.ItemName}: hasta {offer.quantityPerDelivery} por producción durante {offer.deliveryCount} entregas, a {CurrencyAmount(_settings, offer.fixedUnitPrice)} por unidad. Se atiende antes del destino habitual. Una entrega parcial también cuenta. No se puede cancelar.", () => Change(PropertyProductionService.AcceptContract(_settings, offer), "Contrato aceptado.")), availableByTasks);
        }
    }
    private void Routes()
    {
        Heading(_right, "Rutas entre propiedades");
        var state = State;
        var routes = _settings.ingredientRoutes?.Where(r => r?.sourceProperty != null).ToList();
        if (routes == null || routes.Count == 0)
            Text(_right, "No hay rutas de entrada configuradas. Puedes transportar ingredientes en tu inventario.", 28);
        else foreach (var route in routes)
        {
            // A route is active when its id is in the property's saved set of enabled routes.
            bool enabled = state.enabledIngredientRoutes?.Contains(route.routeId) == true;
            var source = PropertiesStorage.Instance.GetState(route.sourceProperty);
            var input = route.sourceProperty.productionRecipes?.Find(r => r.recipeId == route.sourceRecipeId);
            int sourceStock = source.productionRecipes?.Find(r => r.recipeId == route.sourceRecipeId)?.localStock ?? 0;
            Heading(_right, route.sourceProperty.farmName + " → " + _settings.farmName);
            Text(_right, $"Hasta {route.quantityPerNight} {input?.outputItem?.ItemName} por noche · origen: {sourceStock}\n{(enabled ? "Activada" : "Suspendida")} · sin pago adicional");
            bool management = PropertyProductionService.IsManagementUnlocked(route.sourceProperty, source);
            if (!management) Text(_right, "Necesitas propiedad y administración en ambos extremos.", 25, Gold);
            Text(_right, "Usa existencias de noches anteriores y solo el espacio libre de la despensa. Mantén el origen en Guardar aquí para reponerlas.", 25);
            // An active route can always be suspended. Activating one also needs management
            // unlocked at the source property.
            ActionButton(_right, enabled ? "Suspender ruta" : "Activar ruta", () => Change(PropertySupplyService.SetRoute(_settings, route, !enabled), enabled ? "Ruta suspendida." : "Ruta activada."), enabled || management);
        }
        var bakery = BakeryPilotService.Settings;
        // Shown only when this property is the mill configured for the bakery. The saved supply
        // flag is reloaded on each redraw.
        if (bakery != null && bakery.mill == _settings)
        {
            var saved = BakeryPilotService.Load();
            Heading(_right, "Panadería del Molino");
            Text(_right, "Reserva hasta 1 harina nueva por noche después de los contratos. La panadería paga el 80% del precio de mercado y necesita espacio en su despensa.", 25);
            ActionButton(_right, saved.reserveMillFlour ? "Suspender suministro de harina" : "Activar suministro de harina", () => { bool ok = BakeryPilotService.SetStandingSupply(!saved.reserveMillFlour, out string m); Result(ok, m); });
            Text(_right, "Las donaciones de apertura, compras y entregas manuales se realizan con la panadera.", 25);
        }
    }
    private void Orders()
    {
        Heading(_right, "Encargos de clientes");
        var state = State; int day = RegionalMarketDemandStateStore.CurrentDay;
        var orders = _settings.customerOrders?.Where(o => o != null).ToList();
        if (orders == null || orders.Count == 0) { Text(_right, "No hay encargos para esta propiedad."); return; }
        foreach (var order in orders)
        {
            Heading(_right, order.title); var order0 = PropertySupplyService.OrderState(state, order.orderId); bool hasItems = true;
            // hasItems stays true only if inventory covers every listed input. It is also true for
            // an order without valid inputs.
            foreach (var input in order.inputs.Where(i => i?.item != null)) { int have = PropertyManagementActions.InventoryCount(input.item); hasItems &= have >= input.quantity; Item(_right, input.item, $"{input.item.ItemName}: {have} / {input.quantity}"); }
            Text(_right, $"Pago: ${order.commonPayment} · entregas {order0.deliveries} / {order.deliveryLimit}");
            bool taskReady = PropertySupplyService.TasksComplete(state, order.prerequisiteTasks);
            // Nights remaining in the cooldown after the last delivery, or 0 if none has been
            // made. For example, last day 10, cooldown 3 and current day 12 gives 1.
            int wait = order0.deliveries == 0 ? 0 : Mathf.Max(0, order0.lastDeliveryDay + order.cooldownNights - day);
            // Status is chosen in this order: finished, prerequisites, cooldown, missing items,
            // then ready.
            string status = order0.deliveries >= order.deliveryLimit ? "Terminado" : !taskReady ? "Requiere: " + Tasks(order.prerequisiteTasks) : wait > 0 ? $"Espera {wait} noche(s)" : !hasItems ? "Faltan productos en tu inventario." : "Listo para entregar";
            Text(_right, status, 26, Gold);
            // Besides having the items, the service must allow delivery on this day.
            bool enabled = hasItems && PropertySupplyService.CanDeliverOrder(state, order, day);
            ActionButton(_right, "Entregar pedido completo", () => Confirm($"Entregar {order.title} consume todos los productos indicados de tu inventario y paga ${order.commonPayment}. También pueden ser necesarios para tus mejoras.", () => { bool ok = PropertySupplyService.FulfillOrder(_settings, order, out string m); Result(ok, m); }), enabled);
        }
    }
    /// <summary>
    /// Left list: upgrades anywhere in the catalog that consume this property's products or
    /// ingredients. Right side: materials against inventory, status, tracking, and a link to the
    /// property's own upgrade canvas.
    /// </summary>
    private void Expansions()
    {
        Heading(_left, "Se necesita en…");
        var uses = PropertyManagementActions.ExpansionUses(PropertiesStorage.Instance.Catalog, Recipes.Select(r => r.outputItem).Concat(Ingredients()));
        if (uses.Count == 0) { Text(_right, "No hay mejoras que requieran estos productos. Los ingredientes de producción y encargos se muestran en sus pestañas."); return; }
        _selection = Mathf.Clamp(_selection, 0, uses.Count - 1); var state = State;
        for (int i = 0; i < uses.Count; ++i)
        {
            // Completion is read from the upgrade's own property, not from the one shown.
            int index = i; var use = uses[i]; bool done = PropertiesStorage.Instance.GetState(use.Property).completedTaskIds?.Contains(use.Task.taskId) == true;
            ActionButton(_left, use.Property.farmName + "\n" + use.Task.taskName + (done ? " · Completada" : ""), () => { _selection = index; Refresh(false); }, true, use.Item.Icon);
        }
        var selected = uses[_selection]; var target = PropertiesStorage.Instance.GetState(selected.Property);
        Heading(_right, selected.Task.taskName); Text(_right, selected.Property.farmName, 28, Gold); Text(_right, selected.Task.description, 28);
        foreach (var material in selected.Task.materials.Where(m => m?.item != null))
        {
            int have = PropertyManagementActions.InventoryCount(material.item);
            Item(_right, material.item, $"{material.item.ItemName}: {have} / {material.quantity}" + (have < material.quantity ? $" · Faltan {material.quantity - have}" : " · Listo"));
        }
        // The tracked goal is stored in this property's state as a property id plus a task id, and
        // both must match the selection.
        bool tracked = state.productionGoalPropertyId == PropertyCatalogSO.GetPropertyId(selected.Property) && state.productionGoalTaskId == selected.Task.taskId;
        bool complete = target.completedTaskIds?.Contains(selected.Task.taskId) == true;
        bool active = target.inProgressTasks?.Any(t => t.taskId == selected.Task.taskId) == true;
        Text(_right, complete ? "Mejora completada" : active ? "Mejora en progreso" : !target.isOwned ? "Primero compra esta propiedad." : "Esta mejora usa objetos de tu inventario.", 28, Gold);
        if (selected.Task.prerequisiteTasks?.Count > 0) Text(_right, "Requiere: " + Tasks(selected.Task.prerequisiteTasks), 25);
        if (!string.IsNullOrEmpty(selected.Task.prerequisiteQuestName)) Text(_right, "Requiere misión: " + selected.Task.prerequisiteQuestName, 25);
        // Enabled to untrack a tracked goal, or to track one that is neither completed nor in
        // progress.
        ActionButton(_right, tracked ? "Dejar de seguir" : "Seguir objetivo", () => { bool ok = PropertyManagementActions.Track(_settings, selected, out string m); Result(ok, m); }, tracked || (!complete && !active));
        Text(_right, "Seguir no reserva ni consume productos. Otras entregas pueden usar las mismas unidades.", 25);
        // The link needs an active, owned upgrade manager for that property and an active farm
        // canvas controller in a scene. The dashboard closes before the canvas opens.
        FarmUpgradeManager manager = UnityEngine.Object.FindObjectsByType<FarmUpgradeManager>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(m => m.Settings == selected.Property && m.IsOwned);
        FarmInvestCanvasController controller = Resources.FindObjectsOfTypeAll<FarmInvestCanvasController>().FirstOrDefault(c => c.gameObject.scene.IsValid() && c.isActiveAndEnabled);
        ActionButton(_right, "Ver mejora", () => { Close(); controller.OpenFarmCanvasTask(manager, selected.Task); }, manager != null && controller != null);
        if (manager == null) Text(_right, "Visita esta propiedad para iniciar la mejora. El precio y la financiación se consultan allí.", 25);
    }
    /// <summary>
    /// The notice is stored before the redraw so it stays in the status line. The colour is set
    /// afterwards because Refresh resets it to gold, and failures show in a reddish tone.
    /// </summary>
    private void Result(bool success, string message) { _notice = message; Refresh(true); _status.text = message; _status.color = success ? Gold : new Color(1f, 0.55f, 0.45f); }
    private void Change(bool success, string message)
    {
        // Failures show this generic message instead of the success text.
        Result(success, success ? message : "No se pudo aplicar el cambio. Revisa las mejoras y el estado del acuerdo.");
    }
    /// <summary>
    /// Without a tracked task, shows the controls hint. Otherwise shows the task's completion or
    /// progress, or up to two materials with inventory counts, such as "Objetivo: X · Y · A 3/10 ·
    /// B 0/5".
    /// </summary>
    private string GoalSummary()
    {
        var state = State; var target = PropertiesStorage.Instance.Catalog?.GetSettings(state.productionGoalPropertyId);
        var task = target?.allTasks?.Find(t => t != null && t.taskId == state.productionGoalTaskId);
        if (task == null) return "Desliza las listas para ver más opciones. X: elegir · Volver: cerrar";
        var targetState = PropertiesStorage.Instance.GetState(target);
        string state2 = targetState.completedTaskIds?.Contains(task.taskId) == true ? "Completada"
            : targetState.inProgressTasks?.Any(t => t.taskId == task.taskId) == true ? "En progreso"
            : string.Join(" · ", (task.materials ?? new List<FarmTaskMaterial>()).Where(m => m != null && m.item != null).Take(2).Select(m => $"{m.item.ItemName} {PropertyManagementActions.InventoryCount(m.item)}/{m.quantity}"));
        return $"Objetivo: {target.farmName} · {task.taskName} · {state2}";
    }
    /// <summary>
    /// The confirmation replaces the tab on the next redraw, and scroll positions reset to the top.
    /// </summary>
    private void Confirm(string text, Action action) { _confirmText = text; _confirm = action; Refresh(false); }
    /// <summary>
    /// Steps through usable buttons in _buttons order, wrapping at both ends. With nothing focused,
    /// the index is -1: a forward step lands on the first button, and with 5 buttons a backward
    /// step lands on index 3.
    /// </summary>
    private void FocusNext(int delta)
    {
        var items = _buttons.Where(b => b != null && b.isActiveAndEnabled && b.interactable).ToList(); if (items.Count == 0 || EventSystem.current == null) return;
        int i = items.FindIndex(b => b.gameObject == EventSystem.current.currentSelectedGameObject); var next = items[(i + delta + items.Count) % items.Count];
        EventSystem.current.SetSelectedGameObject(next.gameObject);
        ScrollRect scroll = next.GetComponentInParent<ScrollRect>();
        if (scroll != null)
        {
            Canvas.ForceUpdateCanvases();
            // Scrolls so that the focused button sits mid-viewport. For example, content 1000
            // high, viewport 600 and a button 700 below the content top give (700 − 300) / 400 =
            // 1, which is position 0, the bottom.
            float rowCenter = -scroll.content.InverseTransformPoint(next.transform.position).y;
            float scrollable = scroll.content.rect.height - scroll.viewport.rect.height;
            if (scrollable > 0) scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01((rowCenter - scroll.viewport.rect.height * .5f) / scrollable);
        }
    }

    /// <summary>
    /// Gold is used for headings, notes, the status line and the scrollbar handle. Olive backs each
    /// list viewport.
    /// </summary>
    private static readonly Color Gold = new Color(.92f, .74f, .33f), Olive = new Color(.1f, .14f, .07f);
    /// <summary>
    /// Amount for warehouse transfers. It resets to 1 on each opening and whenever another
    /// warehouse item is picked.
    /// </summary>
    private int _quantity = 1;
    /// <summary>
    /// _buttons is the focus order: tabs, then the close button, then the left list, then the right
    /// list. _tabs keeps only the four tabs so their sprites can mark the active one.
    /// </summary>
    private readonly List<Button> _buttons = new List<Button>(), _tabs = new List<Button>();
    /// <summary>
    /// Children are hidden at once because Destroy only takes effect at the end of the frame. Until
    /// then they would still appear in layout and focus checks.
    /// </summary>
    private static void Clear(RectTransform parent) { for (int i = parent.childCount - 1; i >= 0; --i) { Transform c = parent.GetChild(i); c.gameObject.SetActive(false); if (Application.isPlaying) Destroy(c.gameObject); else DestroyImmediate(c.gameObject); } }
    private RectTransform Rect(Transform parent, string name) { GameObject g = new GameObject(name, typeof(RectTransform)); g.transform.SetParent(parent, false); return (RectTransform)g.transform; }
    private static void Stretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
    private static void Inset(RectTransform r, float margin) { Stretch(r); r.offsetMin = Vector2.one * margin; r.offsetMax = -Vector2.one * margin; }
    /// <summary>
    /// Anchors to the parent's top-left corner, with y measured downward.
    /// </summary>
    private static void Place(RectTransform r, float x, float y, float w, float h) { r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h); }
    /// <summary>
    /// Sets the multiplier so that each sliced sprite behaves as if it had 100 pixels per unit. For
    /// example, a 200 ppu sprite gets 0.5.
    /// </summary>
    private Image Skin(RectTransform r, Sprite sprite, Color color) { Image i = r.gameObject.AddComponent<Image>(); i.sprite = sprite; i.type = Image.Type.Sliced; i.color = color; if (sprite != null) i.pixelsPerUnitMultiplier = 100 / sprite.pixelsPerUnit; return i; }
    private TMP_Text Label(Transform parent, string value, int size)
    {
        TextMeshProUGUI t = Rect(parent, "Label").gameObject.AddComponent<TextMeshProUGUI>();
        // Every label uses the currency sprite asset and is not a raycast target, so text never
        // blocks clicks on its button.
        t.font = _font; t.fontSharedMaterial = _fontMaterial; t.spriteAsset = _currencySprites; t.text = CurrencyIcons(value); t.fontSize = size; t.color = Color.white; t.textWrappingMode = TextWrappingModes.Normal; t.alignment = TextAlignmentOptions.MidlineLeft; t.raycastTarget = false; return t;
    }
    /// <summary>
    /// Adds the currency icon after each "$" followed by digits, for example "$250" → "$250
    /// &lt;sprite=0&gt;". Text is left unchanged when no icon was built.
    /// </summary>
    private string CurrencyIcons(string text) => _currencySprites != null && !string.IsNullOrEmpty(text)
        ? System.Text.RegularExpressions.Regex.Replace(text, @"\$\d+", "$0 <sprite=0>") : text;
    /// <summary>
    /// Builds a one-glyph TMP sprite asset from the given sprite's region of its texture, at index
    /// 0, which is the index CurrencyIcons refers to.
    /// </summary>
    private void BuildCurrencySprites(Sprite icon)
    {
        if (icon == null) return;
        _currencySprites = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        JsonUtility.FromJsonOverwrite("{\"m_Version\":\"1.1.0\"}", _currencySprites);
        _currencySprites.name = "ProductionCommonCurrency"; _currencySprites.spriteSheet = icon.texture;
        Vector2[] uv = icon.uv;
        // The pixel rectangle comes from the smallest and largest UVs scaled by the texture size.
        // For example, UV x from 0.25 to 0.5 on a 512-wide texture gives x 128 and width 128.
        int x = Mathf.RoundToInt(uv.Min(v => v.x) * icon.texture.width), y = Mathf.RoundToInt(uv.Min(v => v.y) * icon.texture.height);
        int width = Mathf.RoundToInt(uv.Max(v => v.x) * icon.texture.width) - x, height = Mathf.RoundToInt(uv.Max(v => v.y) * icon.texture.height) - y;
        // The glyph rises to 85% of its height above the baseline and advances by its own width.
        TMP_SpriteGlyph glyph = new TMP_SpriteGlyph(0, new GlyphMetrics(width, height, 0, height * .85f, width), new GlyphRect(x, y, width, height), 1, 0) { sprite = icon };
        _currencySprites.spriteGlyphTable.Add(glyph);
        _currencySprites.spriteCharacterTable.Add(new TMP_SpriteCharacter(0xFFFE, glyph) { name = "CommonCurrency" });
        _currencySprites.material = new Material(Shader.Find("TextMeshPro/Sprite")); _currencySprites.material.mainTexture = icon.texture;
        _currencySprites.UpdateLookupTables();
    }
    /// <summary>
    /// A framed holder contains a masked viewport, inset by 22. Its top-anchored content grows with
    /// a vertical layout and a size fitter, and scrolls vertically only, clamped, with an
    /// auto-hiding bar.
    /// </summary>
    private ScrollRect Scroll(Transform parent, string name, float x, float y, float w, float h, out RectTransform content)
    {
        RectTransform holder = Rect(parent, name); Place(holder, x, y, w, h); Skin(holder, _frame, Color.white);
        RectTransform viewport = Rect(holder, "Viewport"); Inset(viewport, 22); Skin(viewport, null, Olive); viewport.gameObject.AddComponent<RectMask2D>();
        content = Rect(viewport, "Content"); content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(.5f, 1);
        content.sizeDelta = Vector2.zero; var layout = content.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = 10; layout.padding = new RectOffset(12, 12, 12, 18);
        layout.childControlHeight = true; layout.childControlWidth = true; layout.childForceExpandHeight = false; content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        ScrollRect scroll = holder.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 50;
        RectTransform bar = Rect(holder, "ScrollBar"); bar.anchorMin = new Vector2(1, 0); bar.anchorMax = Vector2.one; bar.pivot = new Vector2(1, .5f);
        bar.offsetMin = new Vector2(-22, 28); bar.offsetMax = new Vector2(-12, -28); Skin(bar, null, new Color(.12f, .12f, .04f));
        Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>(); scrollbar.direction = Scrollbar.Direction.BottomToTop;
        RectTransform handle = Rect(bar, "Handle"); Stretch(handle); Image handleImage = Skin(handle, null, Gold);
        scrollbar.handleRect = handle; scrollbar.targetGraphic = handleImage;
        scroll.verticalScrollbar = scrollbar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return scroll;
    }
    /// <summary>
    /// Minimum height of 42 so that short lines keep a row height in the list layout.
    /// </summary>
    private void Text(Transform parent, string text, int size = 28, Color? color = null) { TMP_Text t = Label(parent, text, size); t.color = color ?? Color.white; t.gameObject.AddComponent<LayoutElement>().minHeight = 42; }
    /// <summary>
    /// Reuses Text and then takes the label it just appended as the last child, switching it to the
    /// heading font.
    /// </summary>
    private void Heading(Transform parent, string title) { Text(parent, title, 30, Gold); var text = parent.GetChild(parent.childCount - 1).GetComponent<TMP_Text>(); text.font = _headingFont; text.fontSharedMaterial = _headingMaterial; }
    /// <summary>
    /// Rebuilds the close button from the source canvas's sprites, copying the "Border" and
    /// "closexicon" images when present. It is added to _buttons so focus navigation can reach it.
    /// </summary>
    private void BuildCloseButton(Transform source)
    {
        RectTransform close = Rect(_panel, "CloseButton"); Place(close, 1660, 24, 88, 82);
        Image backing = Skin(close, source.GetComponent<Image>().sprite, Color.white); backing.type = Image.Type.Simple;
        Button button = close.gameObject.AddComponent<Button>(); button.targetGraphic = backing; button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(Close);
        foreach (string part in new[] { "Border", "closexicon" })
        {
            Image image = source.Find(part)?.GetComponent<Image>(); if (image == null) continue;
            RectTransform child = Rect(close, part); if (part == "Border") Place(child, -5, -3, 100, 96); else Place(child, 27, 24, 34, 34);
            Image copy = Skin(child, image.sprite, image.color); copy.type = Image.Type.Simple; copy.raycastTarget = false;
        }
        _buttons.Add(button);
    }
    private Button FixedButton(Transform parent, string name, float x, float y, float w, float h, Action action) { RectTransform r = Rect(parent, name); Place(r, x, y, w, h); return MakeButton(r, name, action); }
    /// <summary>
    /// Creates a skinned button whose action is invoked only if not null. An icon, when given,
    /// shifts the label right: 126 units for a prominent icon, 95 otherwise.
    /// </summary>
    private Button MakeButton(RectTransform r, string label, Action action, bool enabled = true, Sprite icon = null, bool prominentIcon = false)
    {
        Image image = Skin(r, _buttonSkin, Color.white); Button b = r.gameObject.AddComponent<Button>(); b.targetGraphic = image; b.navigation = new Navigation { mode = Navigation.Mode.None }; b.interactable = enabled;
        var colors = b.colors; colors.highlightedColor = new Color(1f, .85f, .4f); colors.selectedColor = new Color(1f, .85f, .4f); colors.disabledColor = new Color(.45f, .45f, .45f); b.colors = colors;
        b.onClick.AddListener(() => action?.Invoke());
        TMP_Text text = Label(r, label, 26); Inset(text.rectTransform, 18); text.alignment = TextAlignmentOptions.Center;
        if (icon != null)
        {
            RectTransform icon0 = Rect(r, "ItemIcon"); Place(icon0, 16, prominentIcon ? 28 : 18, prominentIcon ? 96 : 64, prominentIcon ? 96 : 64);
            Image i = prominentIcon ? icon0.gameObject.AddComponent<PropertyProductionLineIcon>() : icon0.gameObject.AddComponent<Image>(); i.sprite = icon; i.preserveAspect = true; i.raycastTarget = false;
            text.rectTransform.offsetMin = new Vector2(prominentIcon ? 126 : 95, 12);
            text.rectTransform.offsetMax = new Vector2(-18, -12);
        }
        _buttons.Add(b); return b;
    }
    /// <summary>
    /// The GameObject is named after the label, which Refresh relies on to restore focus. Height is
    /// 152 with a prominent icon, 132 with an icon or a two-line label, and 88 otherwise.
    /// </summary>
    private Button ActionButton(Transform parent, string label, Action action, bool enabled = true, Sprite icon = null, bool prominentIcon = false) { RectTransform r = Rect(parent, label); LayoutElement layout = r.gameObject.AddComponent<LayoutElement>(); layout.preferredHeight = prominentIcon ? 152 : icon != null || label.Contains("\n") ? 132 : 88; layout.minHeight = layout.preferredHeight; layout.flexibleWidth = 1; return MakeButton(r, label, action, enabled, icon, prominentIcon); }
    /// <summary>
    /// A non-interactive row with the item's icon on the left and text beside it.
    /// </summary>
    private void Item(Transform parent, InventoryItem item, string text) { RectTransform r = Rect(parent, "Item"); r.gameObject.AddComponent<LayoutElement>().preferredHeight = 90; RectTransform icon = Rect(r, "Icon"); Place(icon, 0, 10, 64, 64); Image image = icon.gameObject.AddComponent<Image>(); image.sprite = item?.Icon; image.preserveAspect = true; image.raycastTarget = false; TMP_Text t = Label(r, text, 26); Stretch(t.rectTransform); t.rectTransform.offsetMin = new Vector2(82, 0); }
    /// <summary>
    /// Children are laid out side by side and stretched to equal widths.
    /// </summary>
    private RectTransform Row(Transform parent, string name) { RectTransform r = Rect(parent, name); r.gameObject.AddComponent<LayoutElement>().preferredHeight = 90; var h = r.gameObject.AddComponent<HorizontalLayoutGroup>(); h.spacing = 12; h.childControlWidth = h.childForceExpandWidth = h.childControlHeight = h.childForceExpandHeight = true; return r; }
    private static string Tasks(IEnumerable<FarmTaskSO> tasks) => tasks == null ? "" : string.Join(", ", tasks.Where(t => t != null).Select(t => t.taskName));
    /// <summary>
    /// Orc amounts get a suffix. Other currencies get a "$" prefix, which CurrencyIcons later
    /// follows with the icon.
    /// </summary>
    private static string CurrencyAmount(FarmSettingsSO s, int amount) => s.payoutCurrency == MoneyType.Orc ? $"{amount} Orc" : $"${amount}";
}
