/*
 * Turns the level-1 side-quest state into journal entries and NPC dialogue. For each of three
 * quests (meal, tools and pantry, in that fixed order), Level1SideQuestBrief.Populate builds a
 * list of Plan steps whose done flags come from the state. Apply then turns that list into Done,
 * Current or Pending steps and picks the next-step hint. Each quest method sets budget, tip and
 * reward afterwards. Level1SideQuestDialogue picks spoken lines by role and state. Its Quest
 * method returns the journal entry for a quest giver, with a written objective while the quest is
 * active.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// Builds the journal entries from the rules state; completed steps carry
    /// no stale hint.
    public static class Level1SideQuestBrief
    {
        /// <summary>
        /// One step as planned before it is written into the journal; Next, IconKey and Location
        /// feed the next-step hint when this step is the focus.
        /// </summary>
        private sealed class Plan
        {
            public string Label;
            public string Hint;
            public string Next;
            public string IconKey;
            public string Location;
            public bool Done;
        }

        private static Plan Step(string label, bool done, string iconKey, string location, string next = null, string hint = null)
        {
            // When no next text is given, the label itself is used as the hint text.
            return new Plan { Label = label, Done = done, IconKey = iconKey, Location = location, Next = next ?? label, Hint = hint };
        }

        /// <summary>
        /// entries must hold at least three slots: index 0 is the meal quest, 1 the tools quest and
        /// 2 the pantry quest.
        /// </summary>
        public static void Populate(List<Level1SideQuestJournalEntry> entries, Level1SideQuestState s)
        {
            Oma(entries[0], s);
            Tools(entries[1], s);
            Pantry(entries[2], s);
        }

        private static void Apply(Level1SideQuestJournalEntry entry, List<Plan> plan, bool completed, bool claimed, string giverLocation, string doneText)
        {
            // Steps are rebuilt from scratch, so steps from an earlier call are discarded.
            entry.Steps.Clear();
            // The focus is the first step not yet done, or -1 when the quest is completed or every
            // step is done.
            int focus = completed ? -1 : plan.FindIndex(delegate (Plan p) { return !p.Done; });
            for (int i = 0; i < plan.Count; i++)
            {
                // Every step of a completed quest shows as Done. Otherwise, with done flags true,
                // false, true, false, the focus is 1 and the states are Done, Current, Done,
                // Pending.
                entry.Steps.Add(new Level1SideQuestStep
                {
                    Label = plan[i].Label,
                    Hint = plan[i].Done ? null : plan[i].Hint,
                    State = (plan[i].Done || completed) ? Level1SideQuestStepState.Done
                        : (i == focus ? Level1SideQuestStepState.Current : Level1SideQuestStepState.Pending)
                });
            }
            // The count comes from the written steps rather than the plan, so steps forced to Done
            // by completion are included; in the example above CompletedSteps is 2 of 4.
            int done = 0;
            foreach (Level1SideQuestStep step in entry.Steps)
            {
                if (step.State == Level1SideQuestStepState.Done)
                {
                    done++;
                }
            }
            entry.CompletedSteps = done;
            entry.TotalSteps = entry.Steps.Count;
            // A completed quest points back to the giver until the reward is claimed, then shows
            // doneText with no location.
            if (completed)
            {
                entry.NextStep = new Level1SideQuestNextStep
                {
                    Text = claimed ? doneText : "Recoge tu agradecimiento",
                    IconKey = claimed ? "LedgerReceipt" : "MealBasket",
                    Location = claimed ? null : giverLocation
                };
            }
            else if (focus >= 0)
            {
                // If every step is done but the quest is not completed, the focus is -1 and
                // neither branch assigns NextStep.
                entry.NextStep = new Level1SideQuestNextStep { Text = plan[focus].Next, IconKey = plan[focus].IconKey, Location = plan[focus].Location };
            }
        }

        private static void Oma(Level1SideQuestJournalEntry e, Level1SideQuestState s)
        {
            // Water counts only once at least two flour units are bought, so the shopping step
            // needs both; either beans or herbs satisfy the accompaniment.
            int flourUnits = Level1SideQuestRules.FlourUnits(s);
            bool water = flourUnits >= 2 && s.water;
            bool accompaniment = s.beans || s.herbs;
            List<Plan> plan = new List<Plan>();
            plan.Add(Step("Acepta el encargo de Oma", s.mealAccepted, "MealBasket", "Cesta de Oma · casa de Cash"));
            // While flour is short, the icon and hint ask for flour, together with water if that
            // is also missing; with two or more flour units, the remaining need is water.
            plan.Add(Step("Compra harina y agua", water,
                flourUnits < 2 ? "Cornmeal" : "WaterJug", "Sur de casa · junto al minimercado de Diomer",
                flourUnits < 2 && !s.water ? "Compra harina y agua en el Puesto de Roque"
                    : (flourUnits < 2 ? "Compra harina en el Puesto de Roque" : "Compra agua en el Puesto de Roque"),
                "Puesto de Roque"));
            plan.Add(Step("Consigue frijoles o hierbas", accompaniment, "WildHerbs",
                "Hierbas gratis al oeste de casa", "Recoge hierbas o compra frijoles", "gratis al oeste de casa"));
            plan.Add(Step("Vuelve a la cesta con $6 o más", s.mealCompleted, "MealBasket", "Cesta de Oma · casa de Cash",
                "Entrega la compra en la cesta de Oma"));
            // Everything is bought but the reserve is broken: point back to the stall.
            if (s.mealAccepted && !s.mealCompleted && water && accompaniment && (s.mealBudget < 6))
            {
                // Plan is a class, so changing plan[3] here changes the return step that Apply
                // will use for the next-step hint.
                Plan blocker = plan[3];
                blocker.Next = string.Format("Recupera ${0}: devuelve compras", 6);
                blocker.IconKey = "LedgerReceipt";
                blocker.Location = "Sur de casa · junto al minimercado de Diomer";
            }
            Apply(e, plan, s.mealCompleted, s.mealRewardClaimed, "Cesta de Oma · casa de Cash", "Encargo completado");
            // Before the quest is accepted, the full advance of 30 is shown as available;
            // afterwards the live budget is shown.
            e.Budget = new Level1SideQuestBudget { Owner = "Oma", Advance = 30, Available = s.mealAccepted ? s.mealBudget : 30, Reserve = 6 };
            e.Tip = null;
            e.Reward = Level1SideQuestRules.MealReward;
        }

        private static void Tools(Level1SideQuestJournalEntry e, Level1SideQuestState s)
        {
            // The icon points at the first missing clue: bit 0 clear shows the cloth, bit 1 clear
            // the chips, and otherwise the footprints. A mask of 5 has bit 0 set and bit 1 clear,
            // so WoodChips is shown.
            int clues = Level1SideQuestRules.CountBits(s.cluesMask);
            string clueIcon = (s.cluesMask & 1) == 0 ? "TrailCloth"
                : ((s.cluesMask & 2) == 0 ? "WoodChips" : "Footprints");
            List<Plan> plan = new List<Plan>();
            plan.Add(Step("Acepta el encargo de Tomás", s.toolsAccepted, "Jacinto", "Recodo al oeste de la plaza"));
            plan.Add(Step(string.Format("Sigue las pistas ({0}/3)", clues), clues == 3, clueIcon,
                "Sureste del pueblo · hacia los restos del este", "Sigue las pistas del sendero", "tela, virutas y huellas"));
            plan.Add(Step("Recoge la caja", s.caseRetrieved, "ToolCase_Closed", "Entre los restos del este", "Recoge la caja de herramientas"));
            // tools is the same list as plan, so the steps added below extend it.
            List<Plan> tools = plan;
            // The buy-back step exists only once the case has ever been sold, and counts as done
            // while the case is not currently sold.
            if (s.caseEverSold)
            {
                tools.Add(Step("Recupera la caja de Roque", !s.caseSold, "ToolCase_Closed",
                    "Taller de Roque · junto al minimercado", "Recupera la caja en el taller de Roque", "$10, o trabajo si ya no tienes el dinero"));
            }
            tools.Add(Step("Devuelve la caja a Tomás", s.toolsCompleted, "ToolCase_Open", "Recodo al oeste de la plaza"));
            Apply(e, tools, s.toolsCompleted, s.toolsRewardClaimed, "Recodo al oeste de la plaza", "Tomás volvió a trabajar");
            // While the reward is unclaimed, the giver's icon replaces the basket icon that Apply
            // sets.
            if (e.NextStep != null && s.toolsCompleted && !s.toolsRewardClaimed)
            {
                e.NextStep.IconKey = "Jacinto";
            }
            e.Budget = null;
            // Tips go from the most to the least advanced state: completed, case currently sold,
            // case retrieved, otherwise the search hint.
            e.Tip = s.toolsCompleted
                ? "Una venta paga una vez; una herramienta trabaja cada día."
                : (s.caseSold ? "Roque te la devuelve por los $10 que te pagó. Solo si ya no tienes el dinero acepta dos pedidos."
                    : (s.caseRetrieved ? "Roque paga $10 por herramientas usadas, pero Tomás necesita la caja para trabajar."
                        : "La caja aparece entre los restos cuando encuentras las tres pistas."));
            e.Reward = Level1SideQuestRules.ToolsReward;
        }

        private static void Pantry(Level1SideQuestJournalEntry e, Level1SideQuestState s)
        {
            // If food was stored before the roof was fixed and has not yet been recovered, the
            // repair label asks for the crate to be removed first.
            bool storedFirst = s.pantryFilledEarly && !s.foodRecovered;
            List<Plan> plan = new List<Plan>();
            plan.Add(Step("Acepta el encargo de Elvira", s.pantryAccepted, "Elvira", "Sur de la plaza · cerca de Préstamos Rápidos"));
            plan.Add(Step("Inspecciona la despensa", s.pantryInspected, "Pantry_Damaged", "Junto a Elvira"));
            // repairMask bit 0 marks the tile kit, and bit 1 the timber and canvas kit.
            plan.Add(Step("Recoge la cesta de tejas", (s.repairMask & 1) != 0, "Elvira_RoofTileKit",
                "Cofre al norte de Diomer"));
            plan.Add(Step("Recoge las tablas y la lona", (s.repairMask & 2) != 0, "Elvira_TimberCanvasKit",
                "Fuente del pájaro · suroeste de Bobby"));
            plan.Add(Step("Recoge la caja de alimentos", s.foodCollected, "Elvira_CoveredFood", "Junto a la casa de Elvira"));
            plan.Add(Step(storedFirst ? "Retira la caja y repara el techo" : "Repara el techo", s.pantryRepaired, "Pantry_Repaired", "Despensa de Elvira"));
            plan.Add(Step("Entrega la reserva a Elvira", s.pantryCompleted, "Elvira_StoredFood", "Junto a la despensa"));
            Apply(e, plan, s.pantryCompleted, s.pantryRewardClaimed, "Junto a la despensa", "La despensa está protegida");
            // As with the tools quest, an unclaimed reward shows Elvira's icon.
            if (e.NextStep != null && s.pantryCompleted && !s.pantryRewardClaimed)
            {
                e.NextStep.IconKey = "Elvira";
            }
            e.Budget = null;
            e.Tip = s.pantryCompleted ? "Prepararse también es cuidar dónde se guarda la reserva."
                : "Repara el techo antes de guardar la comida. Si llenas los estantes primero, tendrás que vaciarlos.";
            e.Reward = Level1SideQuestRules.PantryReward;
        }
    }

    public static class Level1SideQuestDialogue
    {
        /// <summary>
        /// Returns the lines shown on approach, chosen by role and then by quest progress;
        /// propPrompt is the fallback for props with no scripted line.
        /// </summary>
        public static string[] Approach(Level1SideQuestRole role, Level1SideQuestState s, string propPrompt)
        {
            switch (role)
            {
                case Level1SideQuestRole.OmaBasket:
                    return s.mealAccepted
                        ? new string[]
                        {
                            s.mealCompleted ? "La comida está lista y nos queda una reserva. Gracias por cuidar las compras, Cash. Tu ayuda merece un buen agradecimiento." : "¿Cómo van las compras, Cash? Necesitamos harina, agua y un acompañamiento. Trae los alimentos a la cesta y conserva al menos seis del anticipo."
                        }
                        : new string[]
                        {
                            "Hace falta preparar la comida, Cash. Te he apartado treinta para comprar lo necesario; guarda al menos seis por si surge un imprevisto.",
                            "El Puesto de Roque tiene harina, agua y frijoles; paga con este anticipo, no con tu dinero. También hay hierbas gratis al oeste de casa. ¿Me ayudas con el encargo?"
                        };
                case Level1SideQuestRole.Jacinto:
                    return s.toolsAccepted
                        ? new string[]
                        {
                            s.toolsCompleted ? "Ya puedo volver al trabajo, Cash. Con estas herramientas arreglo bancos y puertas; tu ayuda me ha devuelto mucho más que una caja." : (s.caseSold ? "Roque tiene mi caja. Te la devuelve por los diez que te pagó; si ya los gastaste, acepta trabajo a cambio. Todavía puedes ayudarme a volver al trabajo." : "Sigo esperando mi caja, Cash. La tela, las virutas y las huellas marcan el camino. Cuando la encuentres, tráela a mi banco de trabajo.")
                        }
                        : new string[]
                        {
                            "Tuve que salir corriendo de unas criaturas y dejé mi caja por el camino. Sin esas herramientas no puedo terminar las reparaciones.",
                            "Busca un trozo de mi delantal al sureste del pueblo. Las virutas y las huellas te llevarán hasta la caja. ¿Me ayudas a recuperarla?"
                        };
                case Level1SideQuestRole.Elvira:
                    return s.pantryAccepted
                        ? new string[]
                        {
                            s.pantryCompleted ? "Ahora la lluvia no echará a perder nuestra reserva. Gracias, Cash. Prepararse también es cuidar el lugar donde guardamos lo que tenemos."
                                : (s.pantryInspected
                                    ? "Recuerda: las tejas están junto al cofre al norte de Diomer; las tablas y la lona, junto a la fuente del pájaro, al suroeste de Bobby."
                                    : "Primero mira la despensa, aquí al lado: ahí verás dónde gotea. Las tejas están junto al cofre al norte de Diomer; las tablas y la lona, junto a la fuente del pájaro.")
                        }
                        : new string[]
                        {
                            "Tengo alimentos guardados, pero el techo de la despensa gotea. Si llega otra lluvia, perderemos la reserva justo cuando más falta nos haga.",
                            "Las tejas están junto al cofre al norte de la tienda de Diomer.",
                            "Dejé las tablas y la lona junto a la fuente del pájaro, al suroeste de la granja de vacas de Bobby.",
                            "La caja de alimentos está aquí, en casa. Primero revisa la despensa y reúne los materiales. ¿Me echas una mano?"
                        };
                case Level1SideQuestRole.Roque:
                    // Roque's lines switch to the scrap game once the tools quest is completed;
                    // before that, they depend on whether the case is sold.
                    return s.toolsCompleted
                        ? new string[]
                        {
                            "Tengo chatarra que todavía sirve. La primera ronda es gratis; después de cada victoria, la entrada sube. Tú decides cuándo parar.",
                            "Busca las piezas y cuida las fichas antes de que se acabe el tiempo. Si pierdes, termina la sesión; conservas lo que ya cobraste."
                        }
                        : new string[]
                        {
                            s.caseSold ? "Todavía tengo la caja de Tomás. Te la devuelvo por los diez que te pagué. Si ya no los tienes, dos pedidos de reparación me compensan." : "Compro piezas usadas, Cash. Por aquí todo tiene algún arreglo. Si encuentras la caja de Tomás, recuerda que él la necesita para trabajar."
                        };
                case Level1SideQuestRole.MarketSmall:
                case Level1SideQuestRole.MarketBulk:
                    // Both market roles show the live advance only while the meal quest is active;
                    // otherwise the prop's own prompt is used.
                    return new string[] { s.mealAccepted && !s.mealCompleted ? string.Format("Puesto de Roque: compra para Oma con su anticipo (${0}). Conserva $6.", s.mealBudget) : propPrompt };
                case Level1SideQuestRole.ScrapSortingOne:
                case Level1SideQuestRole.ScrapSortingTwo:
                    return new string[] { "Prepara las piezas del pedido con las fichas del taller. Puedes reparar, reciclar o desmontar; cada pieza tiene un solo uso." };
                case Level1SideQuestRole.HerbPatch:
                case Level1SideQuestRole.TrailClueOne:
                case Level1SideQuestRole.TrailClueTwo:
                case Level1SideQuestRole.TrailClueThree:
                case Level1SideQuestRole.ToolCase:
                default:
                    return new string[] { propPrompt };
            }
        }

        public static Level1SideQuestJournalEntry Quest(Level1SideQuestRole role, Level1SideQuestState state)
        {
            // Only the three givers map to journal slots 0, 1 and 2; any other role returns null.
            int index = role == Level1SideQuestRole.OmaBasket ? 0 : (role == Level1SideQuestRole.Jacinto ? 1
                : (role == Level1SideQuestRole.Elvira ? 2 : -1));
            if (index < 0)
            {
                return null;
            }
            Level1SideQuestJournalEntry entry = Level1SideQuestRules.Journal(state)[index];
            // Entries that are not Active are returned without an objective text being set.
            if (entry.State != SideQuestState.Active)
            {
                return entry;
            }
            Level1SideQuestJournalEntry copy = entry;
            copy.Objective = index == 0 ? "1. Compra harina, agua y frijoles en el Puesto de Roque, al sur de casa junto al minimercado de Diomer. Pagas con el anticipo de Oma, no con tu dinero.\n2. Las hierbas al oeste de casa sustituyen a los frijoles y son gratis.\n3. Vuelve a esta cesta con al menos $6 del anticipo."
                : (index == 1 ? "1. Busca la tela al sureste del pueblo.\n2. Examina la tela, las virutas y las huellas hacia los restos del este.\n3. Recoge la caja y devuélvesela a Tomás."
                    : "1. Inspecciona la despensa, junto a Elvira.\n2. Recoge las tejas (cofre al norte de Diomer), las tablas y lona (fuente del pájaro al suroeste de Bobby) y la caja de comida.\n3. Repara el techo y entrega la comida a Elvira.");
            return entry;
        }
    }
}
