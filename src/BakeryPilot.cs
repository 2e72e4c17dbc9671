/*
 * A world interactable and a static service run a small bakery whose whole state lives in one JSON
 * save entry. The interactable tracks player colliders inside its trigger, refreshes its visuals
 * every half second of unscaled time, and opens the shared decision panel. The panel's choice
 * callbacks call the service to deliver flour or cheese, buy products or toggle a standing flour
 * agreement. The service reloads state from the save entry on every call, turns on the discovered
 * flag once the mill's milestone task is done, and saves after each change, raising Changed.
 * AdvanceNight opens the bakery after construction and tries one recipe per new market day, and
 * ReserveNewFlour diverts new mill flour into the pantry while the agreement is on.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// The required BoxCollider2D feeds the trigger callbacks that fill _players, and both the prompt
/// and the interact key work only while that set is non-empty.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public sealed class BakeryPilotInteractable : MonoBehaviour
{
	/// <summary>
	/// Each visual is optional and RefreshWorld skips null ones: construction shows while
	/// discovered but not opened, ready once opened, baker once discovered, and specialty once
	/// opened with enough total flour delivered.
	/// </summary>
	public GameObject constructionVisual;
	public GameObject readyVisual;
	public GameObject bakerVisual;
	public GameObject specialtyVisual;
	/// <summary>
	/// A set, so a collider that enters twice counts once; Update prunes null or inactive entries
	/// so a destroyed or disabled player does not keep the prompt alive.
	/// </summary>
	private readonly HashSet<Collider2D> _players = new HashSet<Collider2D>();
	/// <summary>
	/// Compared against unscaled time, so refreshes keep running while the time scale is zero.
	/// </summary>
	private float _nextRefresh;
	/// <summary>
	/// Blocks the interact key until it is released, so the press that opened or closed a panel is
	/// not read again as a new interaction.
	/// </summary>
	private bool _waitingForRelease;
	/// <summary>
	/// Cleared only when no player is left in range, so after a panel closes the prompt stays
	/// hidden until the player leaves and re-enters.
	/// </summary>
	private bool _suppressPromptUntilTriggerReenter;
	/// <summary>
	/// The decision panel is a shared singleton; this flag marks that the open panel was opened
	/// here, so Update and OnDisable only react to this instance's own session.
	/// </summary>
	private bool _ownsDecisionPanel;
	private NPCOfferDecisionPanel _decisionPanel;
	/// <summary>
	/// Written by service calls through their out parameter and read later by the panel through the
	/// lambda passed in Show.
	/// </summary>
	private string _message;

	private void Update()
	{
		_players.RemoveWhere(x => x == null || !x.gameObject.activeInHierarchy);
		// Catches a panel that closed or was destroyed without calling back, ending this
		// instance's session.
		if (_ownsDecisionPanel && (_decisionPanel == null || !_decisionPanel.IsOpen))
		{
			OnPanelClosed();
		}
		if (_players.Count == 0)
		{
			_suppressPromptUntilTriggerReenter = false;
			HidePrompt();
		}
		// Each refresh reloads the save through ReconcileMilestone, so the half-second interval
		// limits how often that happens.
		if (Time.unscaledTime >= _nextRefresh)
		{
			_nextRefresh = Time.unscaledTime + .5f;
			RefreshWorld();
		}
		// Input is ignored while any panel or conversation is active, or while the prompt is
		// suppressed.
		if (_players.Count == 0 || _suppressPromptUntilTriggerReenter
			|| NPCOfferDecisionPanel.Instance == null || NPCOfferDecisionPanel.Instance.IsOpen
			|| (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsConversationActive)) return;
		if (_waitingForRelease)
		{
			if (!FuryInput.IsHeld(FuryInputAction.Interact, KeyCode.X)) _waitingForRelease = false;
			return;
		}
		if (FuryInput.WasPressed(FuryInputAction.Interact, KeyCode.X)) OpenBakery();
	}

	/// <summary>
	/// Also used as the panel completion step, so visuals update right after a delivery or
	/// purchase. Example for the specialty visual: opened with 4 flour delivered against an unlock
	/// of 6 keeps it hidden; at 6 it shows. The fallback of 6 applies only when Settings is null.
	/// </summary>
	public void RefreshWorld()
	{
		BakeryPilotState state = BakeryPilotService.ReconcileMilestone();
		if (constructionVisual != null) constructionVisual.SetActive(state.discovered && !state.opened);
		if (readyVisual != null) readyVisual.SetActive(state.opened);
		if (bakerVisual != null) bakerVisual.SetActive(state.discovered);
		if (specialtyVisual != null) specialtyVisual.SetActive(state.opened && state.totalFlourDelivered >= (BakeryPilotService.Settings?.specialtyUnlockFlour ?? 6));
		if (_players.Count > 0 && state.discovered && NPCOfferDecisionPanel.Instance != null && !NPCOfferDecisionPanel.Instance.IsOpen) ShowPrompt();
	}

	/// <summary>
	/// Picks one of three dialogs from saved state: the opening offer before construction starts, a
	/// wait message while construction runs, and the shop once opened.
	/// </summary>
	public void OpenBakery()
	{
		BakeryPilotSettingsSO settings = BakeryPilotService.Settings;
		BakeryPilotState state = BakeryPilotService.ReconcileMilestone();
		if (settings == null || !state.discovered || NPCOfferDecisionPanel.Instance == null
			|| NPCOfferDecisionPanel.Instance.IsOpen
			|| (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsConversationActive)) return;
		// Both flags are set before the panel opens, so the same key press cannot reopen the
		// bakery and the prompt stays away until the player leaves and re-enters the trigger.
		_waitingForRelease = true;
		_suppressPromptUntilTriggerReenter = true;
		HidePrompt();
		if (!state.constructionStarted)
		{
			// Choice indices: 0 takes flour from the player inventory, 1 from the mill storage,
			// and 2 returns true without calling the service, so leaving still counts as a
			// completed choice. Deliver is called in opening mode, which moves openingFlour units
			// at once.
			Show("El molino vuelve a trabajar. Quiero abrir una panadería aquí. Si aportas dos sacos de harina para la primera hornada, abriré tras la próxima noche. Es un aporte inicial, no una venta.",
				new[] { "Aportar 2 harinas del inventario", "Aportar 2 del almacén del molino", "Volver después" },
				c => c == 2 || BakeryPilotService.Deliver(false, c == 1, true, out _message));
			return;
		}
		if (!state.opened)
		{
			Show("Ya tengo la harina. Estoy terminando el horno; vuelve después de la próxima noche.",
				new[] { "Entendido", "Volver después" }, c => true);
			return;
		}
		// Counts come from the saved stock lists, not from the player inventory.
		int bread = SupplyChainProductionCalculator.Quantity(state.products, settings.bread.output.ItemID);
		int bun = SupplyChainProductionCalculator.Quantity(state.products, settings.specialty.output.ItemID);
		int flour = SupplyChainProductionCalculator.Quantity(state.ingredients, settings.flour.ItemID);
		int cheese = SupplyChainProductionCalculator.Quantity(state.ingredients, settings.cheese.ItemID);
		string greeting = "Horneo una tanda por noche si tengo ingredientes y espacio. Despensa: " + flour +
			" harinas, " + cheese + " quesos. Mostrador: " + bread + " panes, " + bun + " bollos. ";
		// Shows unlock progress until the threshold is met, e.g. 4 delivered of 6 appends "(4/6)".
		greeting += state.totalFlourDelivered < settings.specialtyUnlockFlour
			? "La receta de queso se desbloquea al entregar " + settings.specialtyUnlockFlour + " harinas en total (" + state.totalFlourDelivered + "/" + settings.specialtyUnlockFlour + ")."
			: "La receta de queso está disponible. El bollo sirve para recuperar salud o comerciar en otros mercados.";
		// Choice 0 buys bread and 1 buys the specialty; choice 2 does nothing in the action, and
		// the after callback then opens the supplies dialog once the first panel has completed.
		Show(greeting, new[] { "Comprar pan · $" + settings.bread.retailPrice,
			"Comprar bollo de queso · $" + settings.specialty.retailPrice, "Hablar de suministros" },
			c => c == 2 || BakeryPilotService.Buy(c == 1, out _message), c => { if (c == 2) OpenSupplies(); });
	}

	/// <summary>
	/// Choices 0 and 1 sell a single flour at SupplierPrice from the inventory or the mill; choice
	/// 2 chains to OpenAgreement.
	/// </summary>
	private void OpenSupplies()
	{
		BakeryPilotSettingsSO settings = BakeryPilotService.Settings;
		Show("Pago $" + BakeryPilotService.SupplierPrice(settings.flour) + " por harina hoy (80% del mercado). También puedes venderla fuera. La harina del molino y el queso de Finca Filomena se consumen en cada tanda.",
			new[] { "Vender 1 harina del inventario", "Vender 1 harina del almacén del molino", "Queso y acuerdo automático" },
			c => c == 2 || BakeryPilotService.Deliver(false, c == 1, false, out _message), c => { if (c == 2) OpenAgreement(); });
	}

	/// <summary>
	/// State is loaded once, when the dialog is built, so both the toggle label and the value
	/// passed to SetStandingSupply come from that snapshot: choice 1 flips the flag as it was when
	/// the panel opened.
	/// </summary>
	private void OpenAgreement()
	{
		BakeryPilotState state = BakeryPilotService.Load();
		BakeryPilotSettingsSO settings = BakeryPilotService.Settings;
		Show("Queso: $" + BakeryPilotService.SupplierPrice(settings.cheese) +
			" por unidad. Acuerdo: reservar 1 harina nueva por noche al 80% del mercado, después de contratos previos; solo si la despensa tiene espacio. Requiere administración del molino. No se retiran objetos de tu inventario automáticamente.",
			new[] { "Vender 1 queso del inventario", state.reserveMillFlour ? "Suspender acuerdo de harina" : "Activar acuerdo de harina", "Volver después" },
			c => c == 2 || (c == 0 ? BakeryPilotService.Deliver(true, false, false, out _message)
				: BakeryPilotService.SetStandingSupply(!state.reserveMillFlour, out _message)));
	}

	/// <summary>
	/// The choice callback stores the index in a captured local and then returns the action's
	/// result to the panel. On completion it runs OnPanelClosed, RefreshWorld and then after with
	/// that index, which stays -1 if no choice was recorded. _message is reset first so choices
	/// that call no service still have a text, and the panel reads it through a lambda after the
	/// action may have overwritten it.
	/// </summary>
	private void Show(string text, string[] choices, System.Func<int, bool> action, System.Action<int> after = null)
	{
		int selected = -1;
		_message = "La decisión quedó registrada.";
		_decisionPanel = NPCOfferDecisionPanel.Instance;
		_ownsDecisionPanel = true;
		_decisionPanel.ShowBuenOjoChallenge("Panadería del Molino", text, choices, BakeryPilotService.Settings.portrait,
			c => { selected = c; return action(c); }, OnPanelClosed, "La panadera ha atendido tu solicitud.", "Panadería del Molino", .25f,
			() => { OnPanelClosed(); RefreshWorld(); after?.Invoke(selected); }, () => _message, OnPanelClosed);
	}

	/// <summary>
	/// Can run several times for one session, since it is passed as more than one panel callback
	/// and Update also calls it; every step only sets flags or hides, so repeats are harmless.
	/// </summary>
	private void OnPanelClosed()
	{
		_ownsDecisionPanel = false;
		_waitingForRelease = true;
		_suppressPromptUntilTriggerReenter = _players.Count > 0;
		HidePrompt();
	}

	/// <summary>
	/// Only player colliders are added, and the prompt appears only once the bakery has been
	/// discovered.
	/// </summary>
	private void OnTriggerEnter2D(Collider2D other) { if (IsPlayer(other)) { _players.Add(other); if (BakeryPilotService.ReconcileMilestone().discovered) ShowPrompt(); } }
	/// <summary>
	/// Removes any collider; removing one that was never added changes nothing.
	/// </summary>
	private void OnTriggerExit2D(Collider2D other) { _players.Remove(other); if (_players.Count == 0) { _suppressPromptUntilTriggerReenter = false; HidePrompt(); } }
	/// <summary>
	/// A collider counts if it or its attached rigidbody is tagged Player, so child colliders of a
	/// tagged player body qualify.
	/// </summary>
	private static bool IsPlayer(Collider2D c) { return c != null && (c.CompareTag("Player") || c.attachedRigidbody != null && c.attachedRigidbody.CompareTag("Player")); }
	/// <summary>
	/// Returns early when this instance already owns the manual subtitle, so the half-second
	/// refreshes do not show it again. Interacting through the subtitle calls OpenBakery, which
	/// repeats all the guards.
	/// </summary>
	private void ShowPrompt()
	{
		if (_suppressPromptUntilTriggerReenter || _players.Count == 0 || NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen) return;
		if (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this)) return;
		if (ConversationRuntimeGuard.HasInstance)
			ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
				this,
				nameof(BakeryPilotInteractable),
				"Panadera del Molino",
				BakeryPilotService.Settings != null ? BakeryPilotService.Settings.portrait : null,
				"Hablar con la panadera",
				false,
				OpenBakery);
	}
	/// <summary>
	/// Hides the subtitle only when this instance owns it, leaving other objects' prompts alone.
	/// </summary>
	private void HidePrompt()
	{
		if (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this))
			ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
	}
	/// <summary>
	/// Closes the panel only if this instance opened it and it is still open, then resets tracking
	/// so re-enabling starts with no players and no suppressed prompt.
	/// </summary>
	private void OnDisable()
	{
		if (_ownsDecisionPanel && _decisionPanel != null && _decisionPanel.IsOpen) _decisionPanel.Hide();
		_ownsDecisionPanel = false;
		HidePrompt();
		_players.Clear();
		_suppressPromptUntilTriggerReenter = false;
	}
}

public static class BakeryPilotService
{
	/// <summary>
	/// All saved progress is read and written under this key, so changing it leaves existing saves
	/// unread.
	/// </summary>
	public const string SaveKey = "BakeryPilot_ViejoMolino_v1";
	/// <summary>
	/// Loaded from Resources on every access and null if no asset exists at that path, which is why
	/// callers check it.
	/// </summary>
	public static BakeryPilotSettingsSO Settings => Resources.Load<BakeryPilotSettingsSO>("Production/BakeryPilotSettings");

	/// <summary>
	/// An empty or whitespace entry, or JSON that parses to null, yields a fresh state, and both
	/// stock lists are always non-null on return.
	/// </summary>
	public static BakeryPilotState Load()
	{
		string raw = MMSaveLoadManagerMethodJson.GetGameSaveEntry(SaveKey);
		var state = string.IsNullOrWhiteSpace(raw) ? new BakeryPilotState() : JsonUtility.FromJson<BakeryPilotState>(raw) ?? new BakeryPilotState();
		state.ingredients ??= new List<SupplyChainStock>();
		state.products ??= new List<SupplyChainStock>();
		return state;
	}

	public static void Save(BakeryPilotState state)
	{
		MMSaveLoadManagerMethodJson.SetGameSaveEntry(SaveKey, JsonUtility.ToJson(state));
		Changed?.Invoke();
	}

	public static event System.Action Changed;

	/// <summary>
	/// One-way: once discovered is true nothing is checked again. The state is saved only in the
	/// call that flips the flag, and the mill must be owned with the milestone task completed.
	/// </summary>
	public static BakeryPilotState ReconcileMilestone()
	{
		BakeryPilotState state = Load();
		BakeryPilotSettingsSO settings = Settings;
		PropertiesStorage contracts = PropertiesStorage.Instance;
		if (!state.discovered && settings?.mill != null && settings.milestone != null && contracts != null)
		{
			FarmDataSave mill = contracts.GetState(settings.mill);
			if (mill.isOwned && mill.completedTaskIds.Contains(settings.milestone.taskId)) { state.discovered = true; Save(state); }
		}
		return state;
	}

	/// <summary>
	/// Floors spot price times the percent, with a floor of 1; e.g. spot 10 at 80 gives 8, and spot
	/// 1 at 80 gives 0.8, floored to 0 and raised to 1. Null settings or item return 0.
	/// </summary>
	public static int SupplierPrice(InventoryItem item)
	{
		BakeryPilotSettingsSO settings = Settings;
		return settings != null && item != null
			? Mathf.Max(1, Mathf.FloorToInt(CommodityMarketStateStore.GetSpotUnitPrice(item, settings.tradeCatalog) * settings.supplierSpotPercent / 100f))
			: 0;
	}

	/// <summary>
	/// Opening mode needs construction not yet started; other deliveries need the bakery opened,
	/// and cheese also needs the unlock and is never an opening delivery. Every check runs before
	/// anything is removed, so a false return leaves stock and money unchanged. Capacity example:
	/// capacity 10 with 9 stored accepts 1 but rejects 2.
	/// </summary>
	public static bool Deliver(bool cheese, bool fromMill, bool opening, out string message)
	{
		message = "No hay suficientes ingredientes o espacio en la despensa.";
		BakeryPilotSettingsSO settings = Settings;
		BakeryPilotState state = ReconcileMilestone();
		if (settings == null || !state.discovered || !IsWalletReady()) return false;
		if (opening ? state.constructionStarted : !state.opened) return false;
		if (cheese && (opening || state.totalFlourDelivered < settings.specialtyUnlockFlour)) return false;
		InventoryItem item = cheese ? settings.cheese : settings.flour;
		if (item == null) return false;
		int quantity = opening ? settings.openingFlour : 1;
		if (SupplyChainProductionCalculator.Quantity(state.ingredients, item.ItemID) + quantity > settings.ingredientCapacity) return false;
		Inventory source = Inventory.FindInventory(item.TargetInventoryName, "Player1");
		if (fromMill)
		{
			// The mill path needs an owned mill holding at least quantity in its local stock, and
			// it never supplies cheese.
			if (cheese || settings.mill == null || PropertiesStorage.Instance == null || !PropertiesStorage.Instance.GetState(settings.mill).isOwned || PropertyProductionService.GetLocalStock(settings.mill, "corn_flour") < quantity) return false;
		}
		else if (source == null || source.GetQuantity(item.ItemID) < quantity) return false;
		// All writes sit in one batch, and the finally block ends it even when the removal fails
		// and returns early.
		MMSaveLoadManagerMethodJson.BeginBatch();
		try
		{
			if (fromMill) PropertyProductionService.RemoveLocalStock(settings.mill, "corn_flour", quantity);
			else if (!source.RemoveItemByID(item.ItemID, quantity)) return false;
			SupplyChainProductionCalculator.Add(state.ingredients, item.ItemID, quantity);
			if (!cheese) state.totalFlourDelivered += quantity;
			// The opening delivery pays nothing and records the current day for AdvanceNight;
			// later deliveries pay SupplierPrice times quantity.
			if (opening) { state.constructionStarted = true; state.constructionDay = RegionalMarketDemandStateStore.CurrentDay; message = "La panadera recibió la harina. Abrirá después de la próxima noche."; }
			else { int income = SupplierPrice(item) * quantity; MoneyHandler.instance.AddCommonMoney(income, MoreMountains.InventoryEngine.ItemSourceType.Tarea); message = "Entrega recibida: " + quantity + " " + item.ItemName + ". Recibiste $" + income + "."; }
			Save(state);
			PropertiesStorage.Instance?.SaveProperties();
			LevelTransitionPersistenceRoutine.CommitGameplayInventories();
		}
		finally { MMSaveLoadManagerMethodJson.EndBatch(); }
		PlayerPrefs.Save();
		return true;
	}

	/// <summary>
	/// Enabling needs mill management unlocked; disabling only needs the bakery opened and the mill
	/// configured.
	/// </summary>
	public static bool SetStandingSupply(bool enabled, out string message)
	{
		message = "Necesitas la panadería abierta y administración en el molino.";
		BakeryPilotSettingsSO settings = Settings;
		BakeryPilotState state = Load();
		if (!state.opened || settings?.mill == null || PropertiesStorage.Instance == null) return false;
		if (enabled && !PropertyProductionService.IsManagementUnlocked(settings.mill, PropertiesStorage.Instance.GetState(settings.mill))) return false;
		state.reserveMillFlour = enabled;
		Save(state);
		PlayerPrefs.Save();
		message = enabled ? "Reservarás un saco por noche, después de contratos previos. Se pagará al 80% del precio de mercado; el resto mantiene su destino." : "Se suspendieron las entregas automáticas. La harina mantiene su destino habitual.";
		return true;
	}

	/// <summary>
	/// Returns how much of available stays with the caller. Example: available 3, reserve 1 per
	/// night, capacity 10 with 9 stored gives min(3, 1, 1) = 1 and returns 2; with 10 stored it
	/// takes 0 and returns 3. The taken flour is paid for at once.
	/// </summary>
	public static int ReserveNewFlour(FarmSettingsSO property, InventoryItem item, int available)
	{
		BakeryPilotSettingsSO settings = Settings;
		if (available <= 0 || settings?.mill != property || item != settings.flour || !IsWalletReady()) return available;
		BakeryPilotState state = Load();
		if (!state.opened || !state.reserveMillFlour || !PropertyProductionService.IsManagementUnlocked(property, PropertiesStorage.Instance.GetState(property))) return available;
		int quantity = Mathf.Min(available, settings.reservedFlourPerNight, Mathf.Max(0, settings.ingredientCapacity - SupplyChainProductionCalculator.Quantity(state.ingredients, item.ItemID)));
		if (quantity == 0) return available;
		SupplyChainProductionCalculator.Add(state.ingredients, item.ItemID, quantity); state.totalFlourDelivered += quantity;
		MoneyHandler.instance.AddCommonMoney(quantity * SupplierPrice(item), MoreMountains.InventoryEngine.ItemSourceType.Tarea);
		Save(state);
		return available - quantity;
	}

	/// <summary>
	/// Repeated calls for the same or an earlier day return early. Construction recorded on day 5
	/// does not open at day 5; day 6 opens the bakery and also tries to bake in that call.
	/// lastProductionDay advances even while still under construction.
	/// </summary>
	public static void AdvanceNight(int marketDay)
	{
		BakeryPilotSettingsSO settings = Settings;
		if (settings == null) return;
		BakeryPilotState state = ReconcileMilestone();
		if (!state.constructionStarted || state.lastProductionDay >= marketDay) return;
		state.lastProductionDay = marketDay;
		if (!state.opened && marketDay > state.constructionDay) state.opened = true;
		// The specialty is tried first once unlocked, and bread only when the specialty is locked
		// or did not produce.
		if (state.opened && !(state.totalFlourDelivered >= settings.specialtyUnlockFlour && SupplyChainProductionCalculator.TryProduce(state, settings.specialty)))
			SupplyChainProductionCalculator.TryProduce(state, settings.bread);
		Save(state);
	}

	/// <summary>
	/// Stock, coins and a free stack slot are checked before any change. The item is added first,
	/// so a failed add returns before stock or money move; stock then drops by one through a
	/// negative Add.
	/// </summary>
	public static bool Buy(bool specialty, out string message)
	{
		message = "No hay existencias, dinero o espacio suficiente.";
		BakeryPilotSettingsSO settings = Settings;
		BakeryPilotState state = Load();
		SupplyChainRecipe recipe = specialty ? settings?.specialty : settings?.bread;
		if (!state.opened || recipe?.output == null || !IsWalletReady()) return false;
		if (SupplyChainProductionCalculator.Quantity(state.products, recipe.output.ItemID) < 1 || MoneyHandler.instance.CoinsQuantity < recipe.retailPrice) return false;
		Inventory target = Inventory.FindInventory(recipe.output.TargetInventoryName, "Player1");
		if (target == null || target.NumberOfStackableSlots(recipe.output.ItemID, recipe.output.MaximumStack) < 1) return false;
		MMSaveLoadManagerMethodJson.BeginBatch();
		try
		{
			if (!target.AddItem(recipe.output, 1)) return false;
			SupplyChainProductionCalculator.Add(state.products, recipe.output.ItemID, -1);
			MoneyHandler.LessMoneyToPlayer(recipe.retailPrice, MoreMountains.InventoryEngine.ItemSourceType.Tarea);
			Save(state);
			LevelTransitionPersistenceRoutine.CommitGameplayInventories();
		}
		finally { MMSaveLoadManagerMethodJson.EndBatch(); }
		PlayerPrefs.Save();
		// Only a successful purchase sets this message; failures keep the default.
		message = "Compraste " + recipe.output.ItemName + ". Puedes usarlo desde el inventario o comerciar con él.";
		return true;
	}

	/// <summary>
	/// Requires a money handler that can report its coins and a level manager whose first player
	/// exists.
	/// </summary>
	private static bool IsWalletReady() { return MoneyHandler.instance != null && MoneyHandler.instance.TryGetCoinsQuantity(out _) && MMSingleton<LevelManager>.HasInstance && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null; }
}
