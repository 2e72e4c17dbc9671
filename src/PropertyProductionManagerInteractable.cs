/*
 * Runs the interaction point for a farm property's production manager. The player stands in the 2D
 * trigger and presses interact to open a production-management panel. Each frame, `Update`
 * recomputes availability from the farm manager's ownership flag. That result switches the
 * administrator visual and the trigger on or off, and clears the prompt and tracked colliders when
 * the property is not owned. Trigger enter and exit keep a set of player colliders and show a
 * proximity subtitle; tapping it opens the panel once management is unlocked. After each open,
 * `_waitingForRelease` requires the interact input to be released before another press counts. The
 * private menus chain through `BusinessPanel`, where each choice's completion callback opens the
 * next menu and `_businessMessage` carries the failure text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public sealed class PropertyProductionManagerInteractable : MonoBehaviour
{
    /// <summary>
    /// Passed to the proximity subtitle as the speaker title shown beside the portrait.
    /// </summary>
    [SerializeField] private string roleTitle = "Admin.";
    [SerializeField] private string prompt = "Presiona X para decidir qué hacer con la producción";
    [SerializeField] private string lockedPrompt = "Contrata administración para cambiar el destino de la producción";
    /// <summary>
    /// Source of the property settings and of ownership; when left empty, `Awake` searches the
    /// parents for it.
    /// </summary>
    [SerializeField] private FarmUpgradeManager farmUpgradeManager;
    [SerializeField] private KeyCode interactKey = KeyCode.X;
    [SerializeField] private Sprite portrait;
    [Tooltip("Optional administrator visual child. Defaults to Pomi_Administrador; never assign the property manager root.")]
    [SerializeField] private GameObject administratorVisual;
    /// <summary>
    /// A set, so a repeated enter for the same collider is not counted twice; the prompt is hidden
    /// only when the last tracked collider leaves.
    /// </summary>
    private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();

    private FarmSettingsSO Settings => farmUpgradeManager == null ? null : farmUpgradeManager.Settings;
    /// <summary>
    /// False when this component is inactive, has no farm manager, or the property is not owned;
    /// nearly every entry point returns early on false.
    /// </summary>
    private bool IsAvailable => isActiveAndEnabled && farmUpgradeManager != null && farmUpgradeManager.IsOwned;
    private Collider2D _interactionTrigger;
    /// <summary>
    /// Recorded in `Awake` so that `RefreshOwnership` never turns on a trigger that started
    /// disabled.
    /// </summary>
    private bool _triggerInitiallyEnabled;
    private bool _showingPrompt;
    /// <summary>
    /// Set on every open and cleared only after the interact input is seen released, so holding the
    /// key cannot reopen a panel each frame.
    /// </summary>
    private bool _waitingForRelease;
    /// <summary>
    /// Failure text read by `BusinessPanel`. It is reset to a generic message before each panel,
    /// then overwritten through `out` by `Deposit`, `Withdraw` and `FulfillOrder`.
    /// </summary>
    private string _businessMessage;

    private void Awake()
    {
        if (farmUpgradeManager == null) farmUpgradeManager = GetComponentInParent<FarmUpgradeManager>();
        _interactionTrigger = GetComponent<Collider2D>();
        _triggerInitiallyEnabled = _interactionTrigger != null && _interactionTrigger.enabled;
        if (administratorVisual == null)
        {
            // `Transform.Find` with a plain name searches direct children only, so a deeper visual
            // has to be assigned in the Inspector.
            administratorVisual = transform.Find("Pomi_Administrador")?.gameObject;
        }
        // `IsChildOf` is also true for the transform itself, so the root is rejected explicitly.
        // `RefreshOwnership` deactivates this visual, and deactivating the root would disable this
        // component and stop its `Update`.
        if (administratorVisual != null && administratorVisual == gameObject || administratorVisual != null && !administratorVisual.transform.IsChildOf(transform))
        {
            administratorVisual = null;
        }
        RefreshOwnership();
    }

    /// <summary>
    /// Re-syncs the visual and trigger when the component is re-enabled, before the first `Update`
    /// runs.
    /// </summary>
    private void OnEnable() => RefreshOwnership();

    /// <summary>
    /// Applies the current ownership state: the visual and trigger follow `IsAvailable`, and losing
    /// availability drops the prompt, the tracked players and the release wait.
    /// </summary>
    private void RefreshOwnership()
    {
        bool available = IsAvailable;
        if (administratorVisual != null && administratorVisual.activeSelf != available) administratorVisual.SetActive(available);
        if (_interactionTrigger != null) _interactionTrigger.enabled = available && _triggerInitiallyEnabled;
        if (!available) { HidePrompt(); _playerColliders.Clear(); _waitingForRelease = false; }
    }

    private void Update()
    {
        // Runs every frame, so buying or losing the property shows up without any event.
        RefreshOwnership();
        if (!IsAvailable) return;
        // Input is ignored while no player is inside or any modal or production panel is open;
        // `_waitingForRelease` keeps its value, so the release check resumes once panels close.
        if (_playerColliders.Count == 0 || ModalGameplayUI.IsActive ||
            PropertyProductionPanel.IsOpen ||
            NPCOfferDecisionPanel.Instance != null &&
            NPCOfferDecisionPanel.Instance.IsOpen) return;
        // The press that opened a panel is consumed here: the flag clears only on a frame where
        // the input is not held, and only a later fresh press reopens.
        if (_waitingForRelease)
        {
            if (!IsInteractHeld()) _waitingForRelease = false;
            return;
        }

        if (WasInteractPressed())
        {
            _waitingForRelease = true;
            OpenManagementPanel();
        }
    }

    /// <summary>Opens the production-management panel (requires administration).</summary>
    public void OpenManagementPanel()
    {
        if (!IsAvailable) return;
        FarmSettingsSO settings = Settings;
        PropertiesStorage storage = PropertiesStorage.Instance;
        if (settings == null || storage == null) return;
        FarmDataSave state = storage.GetState(settings);
        if (!PropertyProductionService.IsManagementUnlocked(settings, state))
        {
            ShowPrompt(lockedPrompt, false);
            return;
        }
        HidePrompt();
        // Set before `Show`, and the callback handed to `Show` sets it again when invoked, so the
        // input that closes the panel does not immediately reopen it.
        _waitingForRelease = true;
        if (!PropertyProductionPanel.Show(settings, this, () => { _waitingForRelease = true; }))
            ShowPrompt("No se pudo abrir la gestión de producción.", false);
    }

    /// <summary>
    /// Offers three permanent instructions mapped by `ChoiceToMode`: 0 is sale, 1 is inventory and
    /// 2 is local stock. The chosen index is captured so that the completion callback can follow a
    /// sale choice with the supply-contract panel when the property has contract offers.
    /// </summary>
    private void OpenRoutingPanel()
    {
        FarmSettingsSO settings = Settings;
        HidePrompt();
        // Stays -1 if no choice is made, which never matches the sale check at 115.
        int selectedChoice = -1;
        Sprite routingPortrait = portrait != null ? portrait : settings.productionManagerPortrait;
        NPCOfferDecisionPanel.Instance.ShowBuenOjoChallenge(
            "Gestión de producción",
            "Elige una instrucción permanente. Se aplicará a la próxima producción.",
            new[] { "Vender al precio de mercado", "Enviar a mi inventario", "Acumular en la propiedad" },
            routingPortrait,
            choice => { selectedChoice = choice; return PropertyProductionService.SetMode(settings, ChoiceToMode(choice)); },
            null,
            "La instrucción de producción quedó actualizada.",
            settings.farmName,
            0.75f,
            () =>
            {
                if (selectedChoice == 0 && settings.supplyContractOffers != null && settings.supplyContractOffers.Count > 0)
                {
                    OpenFirstSupplyContractPanel();
                }
            },
            () => "No se pudo cambiar la instrucción.", null);
    }

    /// <summary>
    /// Follows the same flow as `OpenManagementPanel`, but without the unlock check and without
    /// reporting a failed `Show`.
    /// </summary>
    public void OpenFirstSupplyContractPanel()
    {
        if (!IsAvailable) return;
        HidePrompt();
        _waitingForRelease = true;
        PropertyProductionPanel.Show(Settings, this, () => { _waitingForRelease = true; }, 2);
    }

    /// <summary>
    /// `state` is null when settings or storage are missing and is passed as-is to
    /// `IsManagementUnlocked`; the prompt's tap opens the panel only when management is unlocked.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsAvailable || !IsPlayer(other)) return;
        _playerColliders.Add(other);
        FarmDataSave state = Settings != null && PropertiesStorage.Instance != null ? PropertiesStorage.Instance.GetState(Settings) : null;
        bool managementUnlocked = PropertyProductionService.IsManagementUnlocked(Settings, state);
        ShowPrompt(managementUnlocked ? prompt : lockedPrompt, managementUnlocked);
    }

    /// <summary>
    /// Does not check `IsAvailable`, so colliders are still removed after ownership is lost
    /// mid-stay.
    /// </summary>
    private void OnTriggerExit2D(Collider2D other)
    {
        if (!IsPlayer(other)) return;
        _playerColliders.Remove(other);
        if (_playerColliders.Count == 0)
        {
            _waitingForRelease = false;
            HidePrompt();
        }
    }

    private void OnDisable()
    {
        // Closes any production panel opened on behalf of this instance, so it cannot outlive its
        // owner.
        PropertyProductionPanel.CloseFor(this);
        HidePrompt(); _playerColliders.Clear(); _waitingForRelease = false;
    }

    /// <summary>
    /// Tapping defaults to hiding the prompt. `_showingPrompt` is set only when the guard accepts
    /// the subtitle, so `HidePrompt` hides only what this component actually showed.
    /// </summary>
    private void ShowPrompt(string message, bool openManagementOnTap)
    {
        if (!IsAvailable) return;
        Action click = HidePrompt;
        if (openManagementOnTap) click = OpenManagementPanel;
        if (ConversationRuntimeGuard.HasInstance)
        {
            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                    this, nameof(PropertyProductionManagerInteractable),
                    roleTitle, portrait != null ? portrait : Settings?.productionManagerPortrait, message, false, click))
                _showingPrompt = true;
        }
    }

    private void HidePrompt()
    {
        if (_showingPrompt && ConversationRuntimeGuard.HasInstance)
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _showingPrompt = false;
    }

    /// <summary>
    /// Any value other than 0 or 1, including -1, maps to local stock.
    /// </summary>
    private static PropertyProductionMode ChoiceToMode(int choice)
    {
        switch (choice) { case 0: return PropertyProductionMode.AutomaticSale;
            case 1: return PropertyProductionMode.ShipToInventory;
            default: return PropertyProductionMode.LocalStock; }
    }

    /// <summary>
    /// Accepts a tag on either the collider or its attached rigidbody, so untagged child colliders
    /// of a tagged player body still count.
    /// </summary>
    private static bool IsPlayer(Collider2D other) =>
        other != null && (other.CompareTag("Player") || other.attachedRigidbody != null && other.attachedRigidbody.CompareTag("Player"));

    /// <summary>
    /// `interactKey` is used only when no action source is registered for `Interact`.
    /// </summary>
    private bool WasInteractPressed() =>
        FuryInput.HasActionSource(FuryInputAction.Interact)
            ? FuryInput.WasPressed(FuryInputAction.Interact, KeyCode.None)
            : FuryInput.WasPressed(FuryInputAction.Interact, interactKey);

    private bool IsInteractHeld() =>
        FuryInput.HasActionSource(FuryInputAction.Interact)
            ? FuryInput.IsHeld(FuryInputAction.Interact, KeyCode.None)
            : FuryInput.IsHeld(FuryInputAction.Interact, interactKey);

    /// <summary>
    /// Lists each recipe with an output item as output item, local stock and maximum; a recipe
    /// holding 3 of 12 shows its output name followed by "3/12". With no recipes it jumps straight
    /// to the order list.
    /// </summary>
    private void OpenBusinessPanel()
    {
        FarmDataSave state = PropertiesStorage.Instance.GetState(Settings);
        if (Settings.productionRecipes == null || Settings.productionRecipes.Count == 0)
        {
            OpenOrders(0);
            return;
        }
        string summary = string.Join("\n", Settings.productionRecipes.Where(r => r?.outputItem != null)
            .Select(r => $"{r.outputItem.ItemName}: {PropertyProductionService.GetLocalStock(Settings, r.recipeId)}/{r.maxLocalStock}"));
        PropertyProductionRecipe current = PropertySupplyService.SelectedRecipe(Settings, state);
        string status = current == null
            ? "Completa las mejoras de producción."
            : $"Próxima tanda: {current.quantityPerCycle} {current.outputItem.ItemName} cada {current.cycleNights} noche(s).\nNecesita: {InputText(current.inputs)}.";
        BusinessPanel(
            summary + "\n\n" + status + "\nLos ingredientes se depositan voluntariamente; una tanda espera si falta material o espacio local.",
            new[] { "Destino de los productos", "Despensa y línea de trabajo", "Encargos y acuerdos" },
            _ => true,
            choice => { if (choice == 0) OpenRoutingPanel(); else if (choice == 1) OpenWork(); else OpenAgreements(); });
    }

    /// <summary>
    /// With `singleProductionLine` off, option 1 is only a label and falls through to
    /// `OpenBusinessPanel`, exactly like the third option.
    /// </summary>
    private void OpenWork()
    {
        FarmDataSave state = PropertiesStorage.Instance.GetState(Settings);
        PropertyProductionRecipe current = PropertySupplyService.SelectedRecipe(Settings, state);
        string detail = Settings.singleProductionLine
            ? $"Línea actual: {current?.outputItem?.ItemName ?? "sin desbloquear"}. Solo una línea trabaja cada noche."
            : "Deposita ingredientes antes de descansar. Puedes retirar los que aún no se han usado.";
        BusinessPanel(detail,
            new[] { "Depositar o retirar ingredientes", Settings.singleProductionLine ? "Elegir línea de producción" : "Ver producción", "Volver" },
            _ => true,
            choice => { if (choice == 0) OpenIngredients(0); else if (choice == 1 && Settings.singleProductionLine) OpenLines(0); else OpenBusinessPanel(); });
    }

    /// <summary>
    /// Pages through accepted ingredients, wrapping `index` by count. After a deposit or withdraw
    /// it reopens the same ingredient so the pantry count refreshes. With 3 items, choice 2 at
    /// index 0 opens index 1, while choice 2 at index 2 returns to `OpenWork`.
    /// </summary>
    private void OpenIngredients(int index)
    {
        FarmDataSave state = PropertiesStorage.Instance.GetState(Settings);
        List<InventoryItem> items = PropertySupplyService.AcceptedIngredients(Settings, state);
        if (items.Count == 0) { OpenBusinessPanel(); return; }
        index %= items.Count;
        InventoryItem item = items[index];
        BusinessPanel(
            $"{item.ItemName}: {PropertySupplyService.PantryQuantity(state, item)}/{Settings.ingredientCapacity} en la despensa.\nDepositar transfiere una unidad de tu inventario a tu negocio. No es una venta.",
            new[] { "Depositar 1", "Retirar 1", index + 1 < items.Count ? "Siguiente ingrediente" : "Volver" },
            choice => choice == 2 || (choice == 0 ? PropertySupplyService.Deposit(Settings, item, out _businessMessage) : PropertySupplyService.Withdraw(Settings, item, out _businessMessage)),
            choice => { if (choice == 2 && index + 1 == items.Count) OpenWork(); else OpenIngredients(choice == 2 ? index + 1 : index); });
    }

    /// <summary>
    /// The action runs `SelectRecipe` only for choice 0. Choice 1 advances and wraps, so with 3
    /// recipes, choice 1 at index 2 opens index 0; choices 0 and 2 both return to `OpenWork`.
    /// </summary>
    private void OpenLines(int index)
    {
        List<PropertyProductionRecipe> recipes = Settings.productionRecipes;
        PropertyProductionRecipe recipe = recipes[index % recipes.Count];
        FarmDataSave state = PropertiesStorage.Instance.GetState(Settings);
        bool available = PropertyProductionService.IsRecipeValidAndUnlocked(recipe, state);
        BusinessPanel(
            $"{recipe.outputItem.ItemName}: {recipe.quantityPerCycle} cada {recipe.cycleNights} noche(s).\nConsume: {InputText(recipe.inputs)}.\nRequiere: {TaskText(recipe.prerequisiteTasks)}.\n" + (available ? "Disponible." : "Completa las mejoras indicadas."),
            new[] { "Trabajar en esta línea", "Ver otra línea", "Volver" },
            choice => choice != 0 || PropertySupplyService.SelectRecipe(Settings, recipe),
            choice => { if (choice == 1) OpenLines((index + 1) % recipes.Count); else OpenWork(); });
    }

    private void OpenAgreements()
    {
        BusinessPanel("Los encargos pagan una entrega completa de tu inventario. Los acuerdos trasladan existencias entre tus propiedades sin pago adicional.",
            new[] { "Ver encargos", "Acuerdos entre propiedades", "Volver" },
            _ => true,
            choice => { if (choice == 0) OpenOrders(0); else if (choice == 1) OpenRoutes(0); else OpenBusinessPanel(); });
    }

    /// <summary>
    /// A null `enabledIngredientRoutes` list reads as disabled, and choice 0 writes the opposite
    /// state through `SetRoute`. After toggling, or on the last route, the player returns to the
    /// business panel rather than to this route.
    /// </summary>
    private void OpenRoutes(int index)
    {
        List<PropertyIngredientRoute> routes = Settings.ingredientRoutes;
        if (routes == null || routes.Count == 0)
        {
            BusinessPanel("Esta propiedad no tiene acuerdos de ingredientes. Puedes llevar suministros en tu inventario.", new[] { "Volver" }, _ => true, _ => OpenBusinessPanel());
            return;
        }
        PropertyIngredientRoute route = routes[index % routes.Count];
        FarmDataSave state = PropertiesStorage.Instance.GetState(Settings);
        bool enabled = state.enabledIngredientRoutes?.Contains(route.routeId) ?? false;
        BusinessPanel(
            $"{route.sourceProperty.farmName} → {Settings.farmName}\nHasta {route.quantityPerNight} unidades de existencias anteriores por noche, si hay espacio. Necesitas administración en ambas propiedades. Deja la producción de origen acumulándose allí. Los productos recién fabricados esperan a la noche siguiente. No retira objetos de tu inventario ni paga dinero.",
            new[] { enabled ? "Suspender acuerdo" : "Activar acuerdo", index + 1 < routes.Count ? "Siguiente acuerdo" : "Volver" },
            choice => choice == 1 || PropertySupplyService.SetRoute(Settings, route, !enabled),
            choice => { if (choice == 1 && index + 1 < routes.Count) OpenRoutes(index + 1); else OpenBusinessPanel(); });
    }

    /// <summary>
    /// Choice 0 tries `FulfillOrder` and then reopens the same order, so the delivery count
    /// refreshes. Choice 1 moves to the next order with wrap-around, and choice 2 ends the chain
    /// with no further panel. Eligibility is checked against the regional market's current day.
    /// </summary>
    private void OpenOrders(int index)
    {
        List<PropertyCustomerOrder> orders = Settings.customerOrders;
        if (orders == null || orders.Count == 0)
        {
            BusinessPanel("No hay encargos de clientes en esta propiedad.", new[] { "Volver" }, _ => true, _ => OpenBusinessPanel());
            return;
        }
        PropertyCustomerOrder order = orders[index % orders.Count];
        FarmDataSave state = PropertiesStorage.Instance.GetState(Settings);
        PropertyCustomerOrderSave saved = PropertySupplyService.OrderState(state, order.orderId);
        bool eligible = PropertySupplyService.CanDeliverOrder(state, order, RegionalMarketDemandStateStore.CurrentDay);
        BusinessPanel(
            $"{order.title}\nEntrega completa: {InputText(order.inputs)}.\nPago: {order.commonPayment} comunes.\nEntregas: {saved.deliveries}/{order.deliveryLimit}. Espera entre entregas: {order.cooldownNights} noche(s).\nRequiere: {TaskText(order.prerequisiteTasks)}.\n" + (eligible ? "El cliente puede recibir el pedido." : "Encargo bloqueado, en espera o terminado."),
            new[] { "Entregar pedido completo", "Ver otro encargo", "Cerrar" },
            choice => choice != 0 || PropertySupplyService.FulfillOrder(Settings, order, out _businessMessage),
            choice => { if (choice != 2) OpenOrders(choice == 1 ? (index + 1) % orders.Count : index); });
    }

    /// <summary>
    /// Shared wrapper for every business menu. `selected` carries the clicked index from the choice
    /// callback into the completion callback `after`. The failure-text lambda reads
    /// `_businessMessage` only when called, so text written through `out` during the action is what
    /// gets shown.
    /// </summary>
    private void BusinessPanel(string text, string[] choices, Func<int, bool> action, Action<int> after = null)
    {
        HidePrompt();
        _waitingForRelease = true;
        _businessMessage = "No se pudo completar la operación. Revisa las mejoras, materiales y capacidad.";
        int selected = -1;
        Sprite panelPortrait = portrait != null ? portrait : Settings.productionManagerPortrait;
        NPCOfferDecisionPanel.Instance.ShowBuenOjoChallenge(
            Settings.farmName,
            text,
            choices,
            panelPortrait,
            choice => { selected = choice; return action(choice); },
            null,
            "Solicitud atendida.",
            Settings.farmName,
            0.25f,
            () => after?.Invoke(selected),
            () => _businessMessage, null);
    }

    /// <summary>
    /// Formats each entry as quantity and item name joined by commas, so two entries give "2 A, 1
    /// B"; entries without an item are skipped, and a null or empty list gives the "no ingredients"
    /// text.
    /// </summary>
    private static string InputText(List<SupplyChainIngredient> inputs)
    {
        return inputs != null && inputs.Count > 0
            ? string.Join(", ", inputs.Where(i => i?.item != null).Select(i => $"{i.quantity} {i.item.ItemName}"))
            : "sin ingredientes";
    }

    /// <summary>
    /// A null or empty task list reports that owning the property is the only requirement.
    /// </summary>
    private static string TaskText(List<FarmTaskSO> tasks)
    {
        return tasks != null && tasks.Count > 0
            ? string.Join(", ", tasks.Where(t => t != null).Select(t => t.taskName))
            : "propiedad comprada";
    }
}
