/*
 * Turns a trigger area into a level-one side-quest point for a single role. While a player stands
 * inside, it either runs a one-shot walk-over action or shows proximity subtitle lines, and after
 * the last line it opens a choice panel, store session or repair workshop picked from the loaded
 * quest state. Update drives this every frame: it mirrors role availability onto the collider,
 * drops departed players, and holds prompts back while a modal, store, offer panel or conversation
 * is open. Approach flags are shared across these methods and cleared by ResetApproach once the
 * last player leaves. Choices that carry an action go through Level1SideQuestService.TryAct, and
 * the result text reappears in a follow-up panel.
 */
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Audio;
using GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.UI;
using MoreMountains.TopDownEngine;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// The box collider is the trigger zone; Configure and Reset both force isTrigger so the enter
    /// and exit callbacks fire instead of physical contact.
    /// </summary>
    [RequireComponent(typeof(BoxCollider2D))]
    public sealed class Level1SideQuestInteractable : MonoBehaviour
    {
        public Level1SideQuestRole Role;
        public string SpeakerName;
        public Sprite Portrait;
        public Sprite Icon;
        /// <summary>
        /// Fallback text handed to Level1SideQuestDialogue.Approach when the prompt lines are
        /// built.
        /// </summary>
        public string Prompt = "Interactuar";
        /// <summary>
        /// Colliders of players currently inside the trigger; a set so re-entry of the same
        /// collider is not counted twice.
        /// </summary>
        private readonly HashSet<Collider2D> _players = new HashSet<Collider2D>();
        /// <summary>
        /// True while the Interact key pressed earlier is still held, so a press that opened or
        /// advanced something cannot trigger again until released.
        /// </summary>
        private bool _waitingForRelease;
        /// <summary>
        /// Keeps Blocked() true after a panel closes or the subtitle is lost, until the trigger is
        /// empty and ResetApproach clears it.
        /// </summary>
        private bool _suppressUntilExit;
        /// <summary>
        /// Set whenever this object opened the panel, store session or workshop, so OnDisable can
        /// close what it opened.
        /// </summary>
        private bool _ownsPanel;
        private SpecialWeaponQuestUIController _panel;
        private bool _showingPrompt;
        /// <summary>
        /// Built lazily by ShowPrompt and reset to null on each new approach, so dialogue reflects
        /// the state at the moment the player arrives.
        /// </summary>
        private string[] _promptLines;
        private int _promptIndex;
        /// <summary>
        /// Frame number of the last advance, used to allow only one advance per frame.
        /// </summary>
        private int _lastAdvanceFrame = -1;
        /// <summary>
        /// Limits walk-over actions to one attempt per approach; reset only by ResetApproach.
        /// </summary>
        private bool _walkOverTried;
        /// <summary>
        /// Caches shared by every instance; a destroyed object compares equal to null, which
        /// triggers a new scene search.
        /// </summary>
        private static StoreManagerV2 _store;
        private static UI_Quests _toast;
        public void Configure(Level1SideQuestRole role, string speakerName, Sprite portrait = null, Sprite icon = null)
        {
            Role = role; SpeakerName = speakerName; Portrait = portrait; Icon = icon;
            GetComponent<BoxCollider2D>().isTrigger = true;
        }
        void Reset() { GetComponent<BoxCollider2D>().isTrigger = true; }
        /// <summary>
        /// Availability is checked first so a point that becomes unavailable mid-approach loses its
        /// collider and forgets its players at once.
        /// </summary>
        void Update()
        {
            bool available = IsWorldPointAvailable();
            var collider = GetComponent<BoxCollider2D>();
            if (collider.enabled != available) collider.enabled = available;
            if (!available) { _players.Clear(); ResetApproach(); return; }
            // Removes entries whose object was destroyed or deactivated while inside, since those
            // may never produce an exit callback.
            _players.RemoveWhere(p => p == null || !p.gameObject.activeInHierarchy);
            if (_players.Count == 0) { ResetApproach(); return; }
            // Walk-over roles never show a prompt; the attempt waits until no modal UI is open and
            // then runs once.
            if (Level1SideQuestRules.WalkOverAction(Role).HasValue)
            {
                if (!_walkOverTried && !ModalBlocked()) TryWalkOver();
                return;
            }
            if (Blocked())
            {
                // Suppression is only set when a prompt was up, so a block that occurred with
                // nothing shown does not force the player to leave and return.
                if (_showingPrompt) _suppressUntilExit = true;
                HidePrompt();
                return;
            }
            // Another speaker took the manual subtitle; the prompt stays down until the player
            // leaves rather than fighting for it.
            if (_showingPrompt && !ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this))
            {
                _suppressUntilExit = true;
                HidePrompt();
                return;
            }
            ShowPrompt();
            // A held key from entry or the last advance is consumed here: nothing advances until
            // one frame sees the key up.
            if (_waitingForRelease) { if (!FuryInput.IsHeld(FuryInputAction.Interact, KeyCode.X)) _waitingForRelease = false; return; }
            if (FuryInput.WasPressed(FuryInputAction.Interact, KeyCode.X)) AdvancePrompt();
        }
        private static bool StoreOpen() { var s = FindStore(); return s != null && s.IsPanelVisible; }
        private static StoreManagerV2 FindStore() { if (_store == null) _store = UnityEngine.Object.FindAnyObjectByType<StoreManagerV2>(FindObjectsInactive.Include); return _store; }
        /// <summary>
        /// Same checks as Blocked() but without the per-approach suppression flag, so walk-over
        /// pickups ignore it.
        /// </summary>
        private static bool ModalBlocked() { return ModalGameplayUI.IsActive || SpecialWeaponQuestUIController.IsAnyOpen || StoreOpen() || (NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen) || ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsConversationActive; }
        /// <summary>
        /// Marks the attempt before acting, so a failed action is not retried every frame while the
        /// player stays inside.
        /// </summary>
        void TryWalkOver()
        {
            var action = Level1SideQuestRules.WalkOverAction(Role); if (!action.HasValue) return; _walkOverTried = true;
            bool ok = Level1SideQuestService.TryAct(action.Value, out string message);
            // On success plays the pickup clip at 0.8 volume and prefers the rules headline over
            // the service message when one exists.
            if (ok) { GameplaySfx.PlayAt(Level1SideQuestPresentation.Load()?.PickupClip, transform.position, 0.8f); message = Level1SideQuestRules.WalkOverHeadline(action.Value, Level1SideQuestService.Load()) ?? message; }
            Toast(message, ok ? 4f : 3.5f, Role);
        }
        /// <summary>
        /// Shows a message as a quest pickup toast, falling back to the quest UI message and
        /// finally to the log; empty messages are ignored.
        /// </summary>
        private static void Toast(string message, float seconds, Level1SideQuestRole role)
        {
            if (string.IsNullOrEmpty(message)) return;
            // HerbPatch maps to one quest id, the two repair bundles and the food crate to a
            // second, and every other role to the third.
            string id = role == Level1SideQuestRole.HerbPatch ? "sq_l1_oma_meal" : role == Level1SideQuestRole.RepairBundleOne || role == Level1SideQuestRole.RepairBundleTwo || role == Level1SideQuestRole.FoodCrate ? "sq_l1_rain_pantry" : "sq_l1_tool_case";
            var definition = Level1SideQuestRules.Journal(Level1SideQuestService.Load()).Find(e => e.QuestId == id);
            // If the toast accepts the message nothing else runs; the title is null when no
            // journal entry matches the id.
            if (SideQuestPickupToast.Show(definition?.Title, Level1SideQuestPresentation.IconFor(id), message, seconds)) return;
            if (_toast == null) _toast = UnityEngine.Object.FindAnyObjectByType<UI_Quests>(FindObjectsInactive.Include);
            if (_toast != null) _toast.ShowQuestMessage(message, seconds); else Debug.Log("[SideQuests] " + message);
        }
        bool Blocked() { return _suppressUntilExit || ModalGameplayUI.IsActive || SpecialWeaponQuestUIController.IsAnyOpen || StoreOpen() || (NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen) || ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsConversationActive; }
        /// <summary>
        /// Only the first player to enter samples the key state and shows the prompt; later
        /// entrants are just added to the set.
        /// </summary>
        void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsPlayer(other)) return;
            // first is true when players were already tracked before this collider was added.
            bool first = _players.Count > 0; _players.Add(other);
            if (first) return;
            _waitingForRelease = FuryInput.IsHeld(FuryInputAction.Interact, KeyCode.X); ShowPrompt();
        }
        /// <summary>
        /// Exiting colliders that were never tracked are harmless; the reset only happens when the
        /// set becomes empty.
        /// </summary>
        void OnTriggerExit2D(Collider2D other)
        {
            _players.Remove(other);
            if (_players.Count == 0) ResetApproach();
        }
        private static bool IsPlayer(Collider2D c)
        {
            if (c == null) return false;
            var character = c.GetComponentInParent<Character>();
            // A Character decides by its type; without one, the Player tag on the collider or its
            // attached rigidbody decides.
            return character != null ? character.CharacterType == Character.CharacterTypes.Player : c.CompareTag("Player") || (c.attachedRigidbody != null && c.attachedRigidbody.CompareTag("Player"));
        }
        /// <summary>
        /// Shows the current line as a proximity subtitle; it is a no-op while one is already
        /// shown, so Update can call it each frame.
        /// </summary>
        void ShowPrompt()
        {
            if (_players.Count == 0 || Blocked() || _showingPrompt || Level1SideQuestRules.WalkOverAction(Role).HasValue) return;
            if (!IsWorldPointAvailable()) { HidePrompt(); return; }
            var runtime = ConversationRuntimeGuard.Instance;
            // Yields to any other dialogue presentation owned by someone else instead of replacing
            // it.
            if (runtime.IsDialoguePresentationActive && !runtime.IsCurrentManualSubtitleOwner(this)) return;
            // Jacinto gets a single refusal line while his tools quest is unavailable; every other
            // case uses the dialogue table for the role and state.
            if (_promptLines == null) { var state = Level1SideQuestService.Load(); _promptLines = Role == Level1SideQuestRole.Jacinto && !Level1SideQuestService.IsToolsAvailable(state) ? new[] { "Tengo el banco lleno de reparaciones, Cash. Ahora no puedo atenderte; vuelve cuando termines lo del azadón de Opa." } : Level1SideQuestDialogue.Approach(Role, state, Prompt); }
            // The continuation flag is true for every line but the last, and AdvancePrompt is the
            // callback; _showingPrompt records whether the guard accepted the subtitle.
            _showingPrompt = runtime.TryShowProximitySubtitle(this, nameof(Level1SideQuestInteractable), SpeakerName, Portrait, _promptLines[_promptIndex], _promptIndex < _promptLines.Length - 1, AdvancePrompt);
        }
        /// <summary>
        /// Steps through the prompt lines and opens the interaction after the last one.
        /// </summary>
        void AdvancePrompt()
        {
            // AdvancePrompt can be reached from the key press in Update and from the subtitle
            // callback, so the frame check keeps it to one step per frame.
            if (_players.Count == 0 || Blocked() || !_showingPrompt || _lastAdvanceFrame == Time.frameCount || !ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this)) return;
            _lastAdvanceFrame = Time.frameCount; _waitingForRelease = true;
            // _showingPrompt is cleared first because ShowPrompt returns early while it is true;
            // with three lines, indexes 0, 1, 2 are shown and the fourth advance calls Interact.
            if (_promptIndex + 1 < _promptLines.Length) { _promptIndex++; _showingPrompt = false; ShowPrompt(); }
            else Interact();
        }
        void HidePrompt()
        {
            // Only hides the subtitle this object owns, so another speaker's line is left alone.
            if (ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this)) ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            _showingPrompt = false;
        }
        /// <summary>
        /// Ends an approach: the next entry rebuilds lines from the current state and allows a new
        /// walk-over attempt.
        /// </summary>
        void ResetApproach() { HidePrompt(); _promptLines = null; _promptIndex = 0; _waitingForRelease = false; _suppressUntilExit = false; _walkOverTried = false; }
        /// <summary>
        /// Close callback for panels, store sessions and the workshop; if players are still inside,
        /// suppression keeps the prompt from reopening until they leave.
        /// </summary>
        void Closed() { _ownsPanel = false; _waitingForRelease = true; _suppressUntilExit = _players.Count > 0; HidePrompt(); }
        void OnDisable() { if (_ownsPanel && _panel != null) _panel.Close(); _ownsPanel = false; _players.Clear(); ResetApproach(); }
        /// <summary>
        /// A choice either carries a quest action for TryAct or a plain callback in After;
        /// ShowChoices drops any choice that has neither.
        /// </summary>
        private sealed class Choice
        {
            public string Label; public Level1SideQuestAction? Action; public Action After;
            public Choice(string label, Level1SideQuestAction action) { Label = label; Action = action; }
            public Choice(string label, Action after = null) { Label = label; After = after; }
        }
        private static Choice Do(string label, Level1SideQuestAction action) { return new Choice(label, action); }
        private Choice Later() { return new Choice("Salir"); }
        private Choice Journal() { return new Choice("Consultar objetivos", OpenJournal); }
        /// <summary>
        /// FoodCrate depends only on the meal being unlocked; every other role asks the rules with
        /// the loaded state.
        /// </summary>
        private bool IsWorldPointAvailable()
        {
            if (Role == Level1SideQuestRole.FoodCrate) return Level1SideQuestService.IsMealUnlocked;
            return Level1SideQuestRules.IsRoleAvailable(Role, Level1SideQuestService.Load());
        }

        /// <summary>
        /// Opens the role's panel from the loaded state; public so the follow-up "back" choice can
        /// call it again.
        /// </summary>
        public void Interact()
        {
            // Unlike Blocked(), this check neither looks at the store nor at the suppression flag.
            if (ModalGameplayUI.IsActive || SpecialWeaponQuestUIController.IsAnyOpen || (NPCOfferDecisionPanel.Instance != null && NPCOfferDecisionPanel.Instance.IsOpen) || ConversationRuntimeGuard.HasInstance && ConversationRuntimeGuard.Instance.IsConversationActive) return;
            if (!IsWorldPointAvailable()) { HidePrompt(); return; }
            // Interacting ends the prompt for this approach: suppression and the release wait stay
            // until the player leaves and lets go of the key.
            _waitingForRelease = true; _suppressUntilExit = true; HidePrompt(); var s = Level1SideQuestService.Load();
            var walkOver = Level1SideQuestRules.WalkOverAction(Role); if (walkOver.HasValue) { TryWalkOver(); return; }
            switch (Role)
            {
                case Level1SideQuestRole.OmaBasket:
                    // Each role walks its quest flags in order (not accepted, in progress, reward
                    // unclaimed, done) and shows the first matching step.
                    if (!s.mealAccepted) Show("El encargo de Oma", "Oma: Hace falta preparar la comida. Hay $30 para harina, agua y algo que acompañe. Guarda al menos $6 para un imprevisto. El Puesto de Roque está al sur de casa, junto al minimercado de Diomer; también hay hierbas gratis al oeste de esta casa.", Do("Aceptar misión", Level1SideQuestAction.AcceptMeal), Later());
                    else if (!s.mealCompleted) Show("La cesta de Oma", Level1SideQuestRules.MealReady(s) ? Level1SideQuestRules.MealReceipt(s) : Level1SideQuestRules.MealMissing(s), (Level1SideQuestRules.MealReady(s) ? Do("Entregar alimentos y cambio", Level1SideQuestAction.DeliverMeal) : null), Journal(), Later());
                    else if (!s.mealRewardClaimed) Show("Gracias de parte de Oma", string.Format("La mesa está lista. Anticipo ${0} · gastaste ${1} · cambio ${2}. El agradecimiento es fijo: {3}.", 30, 30 - s.mealBudget, s.mealBudget, Level1SideQuestRules.MealReward.Text), Do("Recoger recompensa", Level1SideQuestAction.ClaimMealReward), Later());
                    else Show("La mesa familiar", "Oma: Ya tenemos comida y todavía queda una reserva. Saber qué hace falta ayuda más que comprar lo que parece barato.", Journal(), Later());
                    break;
                case Level1SideQuestRole.MarketSmall:
                case Level1SideQuestRole.MarketBulk:
                    // Both market roles try the budget store first; only if it cannot open do they
                    // fall back to fixed buy choices.
                    if (!OpenMealStore()) Show("Puesto de Roque", Level1SideQuestRules.SmallMarketPrompt(s), Do("2 harinas · $8", Level1SideQuestAction.BuySmallFlour), Do("6 harinas · $18", Level1SideQuestAction.BuyBulkFlour), Do("Frijoles · $7", Level1SideQuestAction.BuyBeans), Do("Agua · $4", Level1SideQuestAction.BuyWater), new Choice("Devoluciones", OpenRefund));
                    break;
                case Level1SideQuestRole.Jacinto:
                    // Jacinto shows nothing while the tools quest is unavailable; ShowPrompt has
                    // already given the refusal line.
                    if (!Level1SideQuestService.IsToolsAvailable(s)) break;
                    if (!s.toolsAccepted) Show("La caja de herramientas", "Tomás: Dejé la caja al huir de unas criaturas. Sin ella no puedo reparar nada. Busca una tira de mi delantal al sureste del pueblo. Las virutas y las huellas siguen hacia los restos del este.", Do("Aceptar misión", Level1SideQuestAction.AcceptTools), Later());
                    else if (!s.toolsCompleted) Show("Tomás espera su caja", s.caseSold ? "Tomás: Roque te la devuelve por lo que pagó. Si ya gastaste el dinero, completar sus pedidos de reparación también sirve. Necesito volver a trabajar." : "Tomás: Con mis herramientas puedo reparar bancos y puertas. Una venta da dinero una vez; el trabajo nos sostiene cada día.", (s.caseRetrieved && !s.caseSold ? Do("Devolver la caja", Level1SideQuestAction.ReturnCase) : null), Journal(), Later());
                    else if (!s.toolsRewardClaimed) Show("El banco vuelve a trabajar", "Tomás: Ya puedo terminar las reparaciones. Te doy " + Level1SideQuestRules.ToolsReward.Text + ". El metal puede servirte para tus propias reparaciones.", Do("Recoger recompensa", Level1SideQuestAction.ClaimToolsReward), Later());
                    else Show("Tomás, reparador", "Tomás: La caja está donde debe estar. Hoy vuelvo a tener trabajo.", Journal(), Later());
                    break;
                case Level1SideQuestRole.Roque:
                    // sortedScrapMask holds one bit per sorting job; 3 means both are done. The
                    // free repair opens TutorialOne while bit 0 is clear, so mask 0 or 2 gives
                    // TutorialOne and mask 1 gives TutorialTwo.
                    if (s.toolsCompleted) OpenWorkshop();
                    else if (s.caseSold && (s.sortedScrapMask == 3 || Level1SideQuestService.IsWorkOptionOpen(s))) Show("Recuperar las herramientas", string.Format("Dos pedidos sin entrada para recuperar la caja ({0}/2). También puedes recuperarla por $10.", Level1SideQuestRules.CountBits(s.sortedScrapMask)), Do("Recuperarla · $10", Level1SideQuestAction.BuyBackCase), s.sortedScrapMask == 3 ? Do("Entregar el trabajo", Level1SideQuestAction.WorkForCase) : new Choice("Reparar · Gratis", () => OpenWorkshop((s.sortedScrapMask & 1) == 0 ? RepairWorkshopMode.TutorialOne : RepairWorkshopMode.TutorialTwo)), Later());
                    else if (s.caseSold) Show("Recuperar las herramientas", "Roque: Te pagué $10 por esa caja. Devuélvemelos y es tuya otra vez. Los pedidos de reparación son para quien ya no tiene el dinero.", Do("Recuperarla · $10", Level1SideQuestAction.BuyBackCase), Later());
                    else if (s.caseRetrieved && !s.toolsCompleted && !s.caseEverSold) Show("La oferta de Roque", "Roque: Pago $10 por esa caja. Pero si es la de Tomás, venderla lo deja sin herramientas. Puedes llevarla de vuelta. Si cambias de idea después, la recuperación cuesta los mismos $10; solo si ya no los tienes acepto trabajo.", Do("Vender la caja · recibir $10", Level1SideQuestAction.SellCase), Later());
                    else Show("Roque, comprador de chatarra", "Roque: Compro piezas usadas. La caja de Tomás debe volver a su banco de trabajo.", Journal(), Later());
                    break;
                case Level1SideQuestRole.Elvira:
                    if (!s.pantryAccepted) Show("Antes de la próxima lluvia", "Elvira: Tengo una caja de alimentos, pero el techo de la despensa gotea. Las tejas están junto al cofre al norte de Diomer; las tablas y la lona, junto a la fuente del pájaro al suroeste de la granja de Bobby. Inspecciona primero la despensa.", Do("Aceptar misión", Level1SideQuestAction.AcceptPantry), Later());
                    else if (!s.pantryCompleted) Show("La reserva de Elvira", "Elvira: Primero un lugar seco, después las provisiones. Inspecciona la despensa, reúne los dos paquetes y la caja, y repara el techo.", (s.pantryRepaired && s.foodCollected ? Do("Entregar la reserva protegida", Level1SideQuestAction.CompletePantry) : null), Journal(), Later());
                    else if (!s.pantryRewardClaimed) Show("Una reserva a salvo", "Elvira: La reserva está protegida. Guarda " + Level1SideQuestRules.PantryReward.Text + "; las pociones pueden ayudarte en una emergencia.", Do("Recoger recompensa", Level1SideQuestAction.ClaimPantryReward), Later());
                    else Show("La despensa de Elvira", "Elvira: Ahora puedo guardar una reserva sin perderla con la lluvia. El techo también era parte de la preparación.", Journal(), Later());
                    break;
                case Level1SideQuestRole.Pantry:
                    if (!s.pantryInspected) Show("El techo y los estantes", "Hay una mancha de humedad sobre el estante. Elvira dejó materiales para revisar y reparar la despensa.", Do("Inspeccionar la gotera", Level1SideQuestAction.InspectPantry), Journal(), Later());
                    else if (s.pantryFilledEarly && !s.foodRecovered) Show("La caja bajo la gotera", "Los alimentos siguen a salvo, pero estorban la reparación. Muévelos a un lugar seco antes de empezar.", Do("Retirar y proteger la caja", Level1SideQuestAction.RecoverPantryStock), Journal(), Later());
                    else if (!s.pantryRepaired) Show("Preparar la despensa", string.Format("Paquetes de reparación: {0}/2. Alimentos: {1}/1.", Level1SideQuestRules.CountBits(s.repairMask), s.foodCollected ? 1 : 0) + ((s.repairMask & 3) == 3 ? " Ya puedes reparar el techo." : " Faltan materiales: tejas al norte de Diomer; tablas y lona junto a la fuente del pájaro.") + (s.foodCollected ? " Llenar los estantes antes de reparar obliga a retirar la caja para trabajar." : ""), ((s.repairMask & 3) == 3 ? Do("Reparar el techo", Level1SideQuestAction.RepairPantry) : null), (s.foodCollected ? Do("Llenar primero los estantes", Level1SideQuestAction.FillUnrepairedPantry) : null), Journal(), Later());
                    else Show("El techo está reparado", "Las provisiones ya tienen un lugar seco. Lleva la reserva a Elvira para terminar el encargo.", Journal(), Later());
                    break;
                case Level1SideQuestRole.ScrapSortingOne:
                case Level1SideQuestRole.ScrapSortingTwo:
                    // Sorting points open their workshop tutorial only while the work option is
                    // open; otherwise they point back to Roque.
                    if (!Level1SideQuestService.IsWorkOptionOpen(s)) Show("Chatarra de Roque", "Roque solo acepta trabajo a cambio de la caja si ya no tienes los $10 que te pagó. Devuélvele el dinero en su taller.", Journal(), Later());
                    else OpenWorkshop(Role == Level1SideQuestRole.ScrapSortingOne ? RepairWorkshopMode.TutorialOne : RepairWorkshopMode.TutorialTwo);
                    break;
                case Level1SideQuestRole.HerbPatch:
                case Level1SideQuestRole.TrailClueOne:
                case Level1SideQuestRole.TrailClueTwo:
                case Level1SideQuestRole.TrailClueThree:
                case Level1SideQuestRole.ToolCase:
                // Walk-over roles return earlier through TryWalkOver, so reaching here only opens
                // the quest journal.
                default:
                    OpenJournal();
                    break;
            }
        }
        /// <summary>
        /// Returns false when no store exists, its panel is already visible, no session can be
        /// created, or the session is refused, so the caller shows its fallback panel.
        /// </summary>
        private bool OpenMealStore()
        {
            var store = FindStore(); if (store == null || store.IsPanelVisible) return false;
            var session = Level1MealStoreSession.Create(Closed); if (session == null) return false;
            _ownsPanel = true; if (store.ShowBudgetSession(session)) return true;
            // A refused session still runs its close path, which passes through Closed before
            // false is returned.
            session.Closed(); return false;
        }
        /// <summary>
        /// Opened from the market "Devoluciones" choice as a separate panel with a single refund
        /// action.
        /// </summary>
        private void OpenRefund() { Show("Compras del encargo", "Los puestos devuelven todo el anticipo gastado si entregas las compras sin usar. No hay recargo. Las hierbas recolectadas se conservan.", Do("Devolver todas las compras", Level1SideQuestAction.RefundMealPurchases), Journal(), Later()); }
        public void OpenJournal()
        {
            UIEvent.Trigger(UIEventTypes.ShowQuests, null);
        }
        /// <summary>
        /// A null tutorial opens the normal workshop; it does nothing if the panel is missing or
        /// any panel is already open.
        /// </summary>
        private void OpenWorkshop(RepairWorkshopMode? tutorial = null)
        {
            _panel = SpecialWeaponQuestUIController.FindOrInstall(); if (_panel == null || SpecialWeaponQuestUIController.IsAnyOpen) return;
            // Without its own portrait, it borrows the first Roque portrait found in the scene,
            // which may still be null.
            Sprite portrait = Portrait; if (portrait == null) foreach (var npc in UnityEngine.Object.FindObjectsByType<Level1SideQuestInteractable>(FindObjectsSortMode.None)) if (npc.Role == Level1SideQuestRole.Roque) { portrait = npc.Portrait; break; }
            _ownsPanel = true; _panel.OpenRepairWorkshop(tutorial, portrait, Closed);
        }
        /// <summary>
        /// Adds the journal entry for this role from the loaded state; a non-null entry limits the
        /// panel to action choices.
        /// </summary>
        void Show(string title, string prompt, params Choice[] choices)
        {
            ShowChoices(title, prompt, Level1SideQuestDialogue.Quest(Role, Level1SideQuestService.Load()), choices);
        }
        void ShowChoices(string title, string prompt, Level1SideQuestJournalEntry quest, params Choice[] choices)
        {
            _panel = SpecialWeaponQuestUIController.FindOrInstall(); if (_panel == null || SpecialWeaponQuestUIController.IsAnyOpen) return;
            // Null choices, as produced by the conditional Do(...) : null arguments, are skipped,
            // and so are choices with neither action nor callback.
            List<Choice> visible = new List<Choice>(); foreach (var choice in choices) if (choice != null && (choice.Action.HasValue || choice.After != null)) visible.Add(choice);
            // With a quest entry shown, callback-only choices such as Journal are removed and only
            // quest actions remain.
            if (quest != null) visible.RemoveAll(c => !c.Action.HasValue);
            string[] labels = new string[visible.Count]; for (int i = 0; i < labels.Length; i++) labels[i] = visible[i].Label;
            _ownsPanel = true;
            _panel.OpenSideQuestInteraction(quest, title, prompt, labels, index =>
            {
                // Index refers to the filtered list, so labels and choices stay aligned regardless
                // of what was dropped.
                var choice = visible[index]; if (!choice.Action.HasValue) { choice.After?.Invoke(); return; }
                bool ok = Level1SideQuestService.TryAct(choice.Action.Value, out string result);
                // A successful accept of the meal, tools or pantry quest shows no follow-up panel.
                if (ok && choice.Action == Level1SideQuestAction.AcceptMeal || ok && choice.Action == Level1SideQuestAction.AcceptTools || ok && choice.Action == Level1SideQuestAction.AcceptPantry) return;
                // Every other result shows the message with a button back to Interact; a failed
                // action uses a fixed "step missing" title and keeps no quest entry.
                ShowChoices(ok ? title : "Todavía falta un paso", result, null, new Choice(Role == Level1SideQuestRole.MarketSmall || Role == Level1SideQuestRole.MarketBulk ? "Volver al puesto" : "Ver encargo", Interact), Journal(), Later());
            }, Closed);
        }
    }
}
