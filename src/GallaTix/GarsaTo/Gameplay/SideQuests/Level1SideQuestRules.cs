/*
 * Holds the rules for three level-one side quests: a meal errand paid from a separate budget, a
 * lost tool case that can be sold and recovered, and a pantry roof repair. All progress lives in a
 * mutable Level1SideQuestState that callers pass in. Only Apply, with its private MealPurchase
 * helper, changes that state. Each action checks its preconditions, sets flags or mask bits,
 * writes a player-facing message and returns true only when something changed. Every other public
 * member only reads the state. IsRoleAvailable and WalkOverAction decide which world objects are
 * active and which act on contact, while the prompt, checklist, description and Journal builders
 * turn the same flags into UI text and step counts. Steps must come in order, because later
 * actions test flags that earlier ones set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Everything here is static and keeps no state of its own, so the same methods serve any state
    /// object the caller supplies.
    /// </summary>
    public static class Level1SideQuestRules
    {
        /// <summary>
        /// Journal copies these ids into QuestId and always builds the three entries in meal,
        /// tools, pantry order.
        /// </summary>
        public const string MealId = "sq_l1_oma_meal";
        public const string ToolsId = "sq_l1_tool_case";
        public const string PantryId = "sq_l1_rain_pantry";

        /// <summary>
        /// Advance is the meal budget granted on acceptance and restored by a refund.
        /// RequiredReserve is what must remain unspent for delivery. Small flour ($8), water ($4)
        /// and beans ($7) leave 30 - 19 = 11, which clears the reserve of 6.
        /// </summary>
        public const int Advance = 30;
        public const int RequiredReserve = 6;
        /// <summary>
        /// Selling the case pays this amount and buying it back costs the same. WorkOptionOpen also
        /// uses it as the wallet threshold below which the scrap-work route opens.
        /// </summary>
        public const int CaseSalePrice = 10;

        /// <summary>
        /// Each reward carries display Text, used in claim messages and the journal. RewardFor
        /// picks a reward by claim action, and WalletDelta reads its Cash.
        /// </summary>
        public static readonly Level1SideQuestReward MealReward = new Level1SideQuestReward(100,
            "Items/Cash_Bakery_LV1_CheeseBun", 3, "Bollos de Queso del Molino");
        public static readonly Level1SideQuestReward ToolsReward = new Level1SideQuestReward(120,
            "Items/Cash_Metal", 3, "Metal");
        public static readonly Level1SideQuestReward PantryReward = new Level1SideQuestReward(100,
            "Items/Cash_Potion 1", 3, "Pociones de Vida II");

        /// <summary>
        /// These are the stall items. Each offer's Action is what Apply receives when the item is
        /// bought, and what Bought uses to find the matching flag. Price over Units gives the
        /// per-unit figure in MealOfferDescription: 18 over 6 shows $3 each.
        /// </summary>
        public static readonly MealOffer[] MealOffers = new[]
        {
            new MealOffer("SQ_L1_Oma_Flour2", "Harina ×2", 8, 2, "Harina 2/2", Level1SideQuestAction.BuySmallFlour),
            new MealOffer("SQ_L1_Oma_Flour6", "Saco de harina ×6", 18, 6, "Harina 2/2 (4 de sobra)", Level1SideQuestAction.BuyBulkFlour),
            new MealOffer("SQ_L1_Oma_Beans", "Frijoles", 7, 1, "Acompañamiento 1/1", Level1SideQuestAction.BuyBeans),
            new MealOffer("SQ_L1_Oma_Water", "Agua", 4, 1, "Agua 1/1", Level1SideQuestAction.BuyWater)
        };

        /// <summary>
        /// Immutable description of one stall item. The constructor takes price before units and
        /// covers after them, which differs from the field order, so arguments must be passed in
        /// the constructor's order.
        /// </summary>
        public sealed class MealOffer
        {
            public readonly string Id;
            public readonly string Name;
            public readonly string Covers;
            public readonly int Price;
            public readonly int Units;
            public readonly Level1SideQuestAction Action;

            public MealOffer(string id, string name, int price, int units, string covers,
                Level1SideQuestAction action)
            {
                Id = id;
                Name = name;
                Price = price;
                Units = units;
                Covers = covers;
                Action = action;
            }

            /// <summary>
            /// Finds the purchase flag by Action. Any action other than the two flour buys and the
            /// beans buy falls through to the water flag, so an offer built with another action
            /// would report the water state.
            /// </summary>
            public bool Bought(Level1SideQuestState s)
            {
                return Action == Level1SideQuestAction.BuySmallFlour
                    ? s.smallFlour
                    : Action == Level1SideQuestAction.BuyBulkFlour
                        ? s.bulkFlour
                        : Action == Level1SideQuestAction.BuyBeans ? s.beans : s.water;
            }
        }

        /// <summary>
        /// Returns null for any action that is not one of the three claims. WalletDelta turns that
        /// null into a zero change through its null-conditional read.
        /// </summary>
        public static Level1SideQuestReward RewardFor(Level1SideQuestAction action)
        {
            return action == Level1SideQuestAction.ClaimPantryReward
                ? PantryReward
                : action == Level1SideQuestAction.ClaimToolsReward
                    ? ToolsReward
                    : action == Level1SideQuestAction.ClaimMealReward ? MealReward : null;
        }

        /// <summary>
        /// Flour is counted in units, not purchases: small gives 2 and bulk gives 6, so both
        /// together give 8. Either one alone already meets the need for 2.
        /// </summary>
        public static int FlourUnits(Level1SideQuestState s)
        {
            return (s.smallFlour ? 2 : 0) + (s.bulkFlour ? 6 : 0);
        }

        /// <summary>
        /// Delivery needs an accepted, unfinished quest, at least 2 flour, water, beans or gathered
        /// herbs, and at least 6 left of the advance. Bulk flour, water and beans spend 29 and
        /// leave 1, so that combination fails. Swapping the beans for free herbs leaves 8 and
        /// passes.
        /// </summary>
        public static bool MealReady(Level1SideQuestState s)
        {
            return s.mealAccepted && !s.mealCompleted && FlourUnits(s) >= 2 && s.water &&
                   (s.beans || s.herbs) && s.mealBudget >= RequiredReserve;
        }

        /// <summary>
        /// Counts only bits 1, 2 and 4, enough for the three-clue and two-bit masks used here.
        /// Higher bits are ignored, so a value of 8 counts as 0.
        /// </summary>
        public static int CountBits(int value)
        {
            return ((value & 1) == 0 ? 0 : 1) + ((value & 2) == 0 ? 0 : 1) + ((value & 4) == 0 ? 0 : 1);
        }

        /// <summary>
        /// True for exactly the three claim actions, the same set that RewardFor maps to a reward.
        /// </summary>
        public static bool IsReward(Level1SideQuestAction a)
        {
            return a == Level1SideQuestAction.ClaimMealReward || a == Level1SideQuestAction.ClaimToolsReward ||
                   a == Level1SideQuestAction.ClaimPantryReward;
        }

        /// <summary>
        /// Buying back costs 10, selling pays 10, a claim yields its reward's cash and anything
        /// else yields 0. This only reports the amount; Apply never touches a wallet.
        /// </summary>
        public static int WalletDelta(Level1SideQuestAction a)
        {
            return a == Level1SideQuestAction.BuyBackCase
                ? -CaseSalePrice
                : a == Level1SideQuestAction.SellCase ? CaseSalePrice : RewardFor(a)?.Cash ?? 0;
        }

        /// <summary>
        /// Sole entry point that changes quest state. The message is set before any check, so a
        /// refusal without its own text still carries a generic hint. A null state or an unknown
        /// action returns false and changes nothing. True is returned only after a case has changed
        /// the state.
        /// </summary>
        public static bool Apply(Level1SideQuestState s, Level1SideQuestAction action, out string message)
        {
            message = "Este paso todavía no está disponible. Consulta los objetivos de la misión.";
            if (s == null) return false;
            switch (action)
            {
                case Level1SideQuestAction.AcceptMeal:
                    if (s.mealAccepted) return false;
                    s.mealAccepted = true;
                    // Accepting seeds the separate meal budget. All purchases draw from this
                    // value, not from the player's money.
                    s.mealBudget = Advance;
                    message = "Oma reservó $30 para el encargo. Consigue 2 harinas, 1 agua y frijoles o hierbas. Devuelve al menos $6. El anticipo queda separado de tu dinero.";
                    break;
                case Level1SideQuestAction.BuySmallFlour:
                    // MealPurchase both validates and subtracts the price, so the flag is set only
                    // after the budget has paid. On refusal its own message replaces the generic
                    // one.
                    if (!MealPurchase(s, 8, s.smallFlour, out message)) return false;
                    s.smallFlour = true;
                    message = "Recibo: 2 harinas por $8 ($4 cada una). " + MealReceipt(s);
                    break;
                case Level1SideQuestAction.BuyBulkFlour:
                    if (!MealPurchase(s, 18, s.bulkFlour, out message)) return false;
                    s.bulkFlour = true;
                    // Bulk flour is cheaper per unit but takes 18 of the 30. After bulk, beans and
                    // water, only 1 remains, and the reserve check in MealReady blocks delivery.
                    message = "Recibo: 6 harinas por $18 ($3 cada una). La unidad es más barata, pero el paquete consume más anticipo. " + MealReceipt(s);
                    break;
                case Level1SideQuestAction.BuyBeans:
                    if (!MealPurchase(s, 7, s.beans, out message)) return false;
                    s.beans = true;
                    message = "Recibo: frijoles por $7. " + MealReceipt(s);
                    break;
                case Level1SideQuestAction.BuyWater:
                    if (!MealPurchase(s, 4, s.water, out message)) return false;
                    s.water = true;
                    message = "Recibo: agua por $4. " + MealReceipt(s);
                    break;
                case Level1SideQuestAction.RefundMealPurchases:
                    // A refund needs an active quest and at least one bought item. It clears all
                    // four purchase flags together and restores the full advance, so single items
                    // cannot be returned one at a time.
                    if (!s.mealAccepted || s.mealCompleted || (!s.smallFlour && !s.bulkFlour && !s.beans && !s.water))
                        return false;
                    s.smallFlour = s.bulkFlour = s.beans = s.water = false;
                    s.mealBudget = Advance;
                    message = "Compras devueltas sin recargo: el anticipo vuelve a $30. Las hierbas recolectadas se conservan. Puedes preparar otra combinación.";
                    break;
                case Level1SideQuestAction.GatherHerbs:
                    // Herbs can be gathered once and cost nothing. They are not cleared by a
                    // refund, so they can stand in for beans in any later combination.
                    if (!s.mealAccepted || s.mealCompleted || s.herbs) return false;
                    s.herbs = true;
                    message = "Recolectaste un manojo de hierbas del huerto. Puede sustituir los frijoles del encargo sin gastar el anticipo.";
                    break;
                case Level1SideQuestAction.DeliverMeal:
                    // When delivery is blocked, MealMissing lists what is lacking, including a
                    // budget below the reserve.
                    if (!MealReady(s)) { message = MealMissing(s); return false; }
                    s.mealCompleted = true;
                    // Spent is derived as Advance minus what remains, and change is the remaining
                    // budget. Small flour, water and beans give 19 spent and 11 returned.
                    message = string.Format("Recibo para Oma\nAnticipo: ${0} · Gastaste: ${1} · Cambio: ${2}\nReserva de ${3}: protegida. La mesa ya está lista; recoge tu agradecimiento.",
                        Advance, Advance - s.mealBudget, s.mealBudget, RequiredReserve);
                    break;
                case Level1SideQuestAction.AcceptTools:
                    if (s.toolsAccepted) return false;
                    s.toolsAccepted = true;
                    message = "Tomás perdió su caja al huir de las criaturas. Busca la tela al sureste del pueblo; sigue las virutas y las huellas hacia los restos del este.";
                    break;
                case Level1SideQuestAction.InspectClueOne:
                case Level1SideQuestAction.InspectClueTwo:
                case Level1SideQuestAction.InspectClueThree:
                {
                    // The three clue actions must be consecutive enum values in this order,
                    // because the bit is the offset from InspectClueOne: first gives 1, second 2,
                    // third 4.
                    int bit = 1 << ((int)action - (int)Level1SideQuestAction.InspectClueOne);
                    // Each clue can be recorded once; a set bit means it was already found.
                    if (!s.toolsAccepted || s.toolsCompleted || (s.cluesMask & bit) != 0) return false;
                    s.cluesMask |= bit;
                    string clue = bit == 1 ? "Una tira del delantal de Tomás quedó enredada aquí." :
                        bit == 2 ? "Virutas y un tornillo del cierre de una caja." :
                        "Huellas que terminan entre los restos del este.";
                    // The location is confirmed only once all three bits are set. Otherwise the
                    // message reports the count: mask 5 gives 2/3.
                    message = CountBits(s.cluesMask) == 3
                        ? clue + " Las tres pistas coinciden: la caja está entre los restos del este."
                        : clue + string.Format(" Pistas: {0}/3. Busca las demás junto al sendero.", CountBits(s.cluesMask));
                    break;
                }
                case Level1SideQuestAction.RetrieveCase:
                    // The case can be taken only with all three clue bits (mask 7) and only once.
                    // Every refusal here shows the clue count, even when the cause is an inactive
                    // or finished quest.
                    if (!s.toolsAccepted || s.toolsCompleted || s.caseRetrieved || (s.cluesMask & 7) != 7)
                    {
                        message = string.Format("La caja pertenece a Tomás. Primero sigue las tres pistas para confirmar dónde la dejó ({0}/3).",
                            CountBits(s.cluesMask));
                        return false;
                    }
                    s.caseRetrieved = true;
                    message = "Encontraste la caja intacta. Roque compra herramientas usadas, pero Tomás las necesita para volver a trabajar.";
                    break;
                case Level1SideQuestAction.SellCase:
                    // caseEverSold stays true after recovery, so the case can be sold only once in
                    // the whole quest. caseSold tracks whether it is sold right now.
                    if (!s.caseRetrieved || s.caseSold || s.caseEverSold || s.toolsCompleted) return false;
                    s.caseSold = s.caseEverSold = true;
                    message = "Roque pagó $10. Tomás sigue sin herramientas. Roque te la devuelve por los mismos $10; solo si ya no tienes ese dinero acepta dos pedidos de reparación a cambio.";
                    break;
                case Level1SideQuestAction.BuyBackCase:
                case Level1SideQuestAction.WorkForCase:
                    // Both recovery routes need the case currently sold. The work route also needs
                    // both scrap piles sorted (mask 3). The paid route checks no balance here, so
                    // the caller must apply the 10 reported by WalletDelta.
                    if (!s.caseSold || s.toolsCompleted) return false;
                    if (action == Level1SideQuestAction.WorkForCase && (s.sortedScrapMask & 3) != 3)
                    {
                        message = "Habla con Roque en su taller, al este del minimercado de Diomer. Devuélvele los $10, o completa sus dos pedidos si ya no tienes el dinero.";
                        return false;
                    }
                    s.caseSold = false;
                    // Records which route recovered the case. Either way caseSold goes false,
                    // while caseEverSold blocks any second sale.
                    s.caseRecoveredByWork = action == Level1SideQuestAction.WorkForCase;
                    message = s.caseRecoveredByWork
                        ? "Completaste los pedidos de Roque y recuperaste la caja. El trabajo compensó el pago; ya no volverá a comprarla."
                        : "Devolviste $10 y recuperaste la caja. Roque ya no volverá a comprarla. Llévala a Tomás.";
                    break;
                case Level1SideQuestAction.SortScrapOne:
                case Level1SideQuestAction.SortScrapTwo:
                {
                    // Sorting is possible only while the case is sold and the tools quest is open.
                    // Each of the two piles sets its own bit once.
                    int bit = action == Level1SideQuestAction.SortScrapOne ? 1 : 2;
                    if (!s.caseSold || s.toolsCompleted || (s.sortedScrapMask & bit) != 0) return false;
                    s.sortedScrapMask |= bit;
                    message = string.Format("Separaste las piezas útiles de los restos. Montones clasificados: {0}/2. Cuando termines ambos, Roque devolverá la caja sin cobrar.",
                        CountBits(s.sortedScrapMask));
                    break;
                }
                case Level1SideQuestAction.ReturnCase:
                    // Possession is checked in order: not yet found, then currently sold. Only
                    // then does the tools quest complete.
                    if (!s.toolsAccepted || s.toolsCompleted) return false;
                    if (!s.caseRetrieved)
                    {
                        message = string.Format("Todavía no tienes la caja. Sigue la tela, las virutas y las huellas al este del pueblo ({0}/3 pistas).",
                            CountBits(s.cluesMask));
                        return false;
                    }
                    if (s.caseSold)
                    {
                        message = "Roque tiene la caja. Recupérala en su taller por $10 o completando sus dos pedidos gratis.";
                        return false;
                    }
                    s.toolsCompleted = true;
                    message = "Tomás recuperó sus herramientas y volvió al banco de trabajo. La caja permite reparar cosas cada día; su valor no termina en venderla. Recoge tu agradecimiento.";
                    break;
                case Level1SideQuestAction.AcceptPantry:
                    if (s.pantryAccepted) return false;
                    s.pantryAccepted = true;
                    message = "Elvira teme que la próxima lluvia arruine la despensa. Inspecciona el techo y reúne dos paquetes de reparación y una caja de alimentos.";
                    break;
                case Level1SideQuestAction.InspectPantry:
                    if (!s.pantryAccepted || s.pantryInspected || s.pantryCompleted) return false;
                    // Inspection is required for filling early and for repairing. It also changes
                    // the hint shown when the second bundle is collected.
                    s.pantryInspected = true;
                    message = "El techo tiene una gotera sobre los estantes. Llenarlos antes de reparar obliga a retirar los alimentos. Busca las tejas al norte de Diomer y las tablas y la lona junto a la fuente del pájaro, al suroeste de la granja de Bobby. La comida está en casa de Elvira.";
                    break;
                case Level1SideQuestAction.CollectRepairOne:
                case Level1SideQuestAction.CollectRepairTwo:
                {
                    int bit = action == Level1SideQuestAction.CollectRepairOne ? 1 : 2;
                    if (!s.pantryAccepted || s.pantryCompleted || (s.repairMask & bit) != 0) return false;
                    s.repairMask |= bit;
                    // When both bundles are in hand, the hint depends on inspection, because
                    // RepairPantry also requires it.
                    message = (bit == 1 ? "Cesta de tejas guardada. " : "Tablas y lona guardadas. ")
                              + CountBits(s.repairMask) + "/2 paquetes de reparación." +
                              (CountBits(s.repairMask) == 2
                                  ? (s.pantryInspected
                                      ? " Ya puedes reparar el techo de la despensa."
                                      : " Inspecciona la despensa de Elvira para repararla.")
                                  : "");
                    break;
                }
                case Level1SideQuestAction.CollectFood:
                    // Food can be collected any time between acceptance and completion, even
                    // before inspection or repair.
                    if (!s.pantryAccepted || s.foodCollected || s.pantryCompleted) return false;
                    s.foodCollected = true;
                    message = "Caja de alimentos reservada para Elvira. Guárdala cuando el techo esté reparado.";
                    break;
                case Level1SideQuestAction.FillUnrepairedPantry:
                    // Filling early is a detour. It needs an inspected pantry and collected food,
                    // can happen once, and is blocked after the roof is repaired.
                    if (!s.pantryAccepted || s.pantryRepaired || s.pantryFilledEarly || s.pantryCompleted) return false;
                    if (!s.pantryInspected) { message = "Primero inspecciona la despensa."; return false; }
                    if (!s.foodCollected) { message = "Todavía no tienes la caja de alimentos. Está junto a la casa de Elvira."; return false; }
                    s.pantryFilledEarly = true;
                    message = "El agua de la gotera alcanzó el estante vacío de arriba. Retira la caja antes de reparar; los alimentos aún están a salvo.";
                    break;
                case Level1SideQuestAction.RecoverPantryStock:
                    // Recovery applies only after an early fill. It clears the way for
                    // RepairPantry, which refuses while food sits on unrepaired shelves.
                    if (!s.pantryFilledEarly || s.foodRecovered || s.pantryCompleted) return false;
                    s.foodRecovered = true;
                    message = "Moviste la caja a un lugar seco. Puedes reparar sin perder alimentos. Prevenir el daño habría evitado este trabajo extra.";
                    break;
                case Level1SideQuestAction.RepairPantry:
                    // Repair needs acceptance, inspection and both bundles (mask 3). It also needs
                    // no earlier repair or completion, and no early fill left unrecovered. All of
                    // these failures share one message.
                    if (!s.pantryAccepted || !s.pantryInspected || (s.repairMask & 3) != 3 || s.pantryRepaired ||
                        s.pantryCompleted ||
                        (s.pantryFilledEarly && !s.foodRecovered))
                    {
                        message = "Necesitas dos paquetes y los estantes despejados. Si ya pusiste alimentos, retíralos primero.";
                        return false;
                    }
                    s.pantryRepaired = true;
                    message = "El techo quedó reparado. La reserva tendrá un lugar seco; ahora puedes terminar el encargo con Elvira.";
                    break;
                case Level1SideQuestAction.CompletePantry:
                    // Repair is checked before food. The repair refusal depends on inspection:
                    // before it, a general instruction; after it, the bundle count.
                    if (!s.pantryAccepted || s.pantryCompleted) return false;
                    if (!s.pantryRepaired)
                    {
                        message = !s.pantryInspected ? "Primero inspecciona la despensa y reúne los dos paquetes de reparación."
                            : string.Format("Repara el techo antes de guardar la comida. Paquetes: {0}/2.", CountBits(s.repairMask));
                        return false;
                    }
                    if (!s.foodCollected)
                    {
                        message = "Falta la caja de alimentos. Está junto a la casa de Elvira.";
                        return false;
                    }
                    s.pantryCompleted = true;
                    message = "Elvira guardó la reserva bajo el techo reparado. Prepararse también significa cuidar dónde se guardan las cosas. Recoge tu agradecimiento.";
                    break;
                case Level1SideQuestAction.ClaimMealReward:
                    // Each claim requires its quest to be completed and sets a claimed flag, so
                    // the reward is granted once. Its cash amount is reported by WalletDelta, not
                    // applied here.
                    if (!s.mealCompleted || s.mealRewardClaimed) return false;
                    s.mealRewardClaimed = true;
                    message = "Oma te entregó " + MealReward.Text + ". El cambio del encargo quedó en la reserva familiar.";
                    break;
                case Level1SideQuestAction.ClaimToolsReward:
                    if (!s.toolsCompleted || s.toolsRewardClaimed) return false;
                    s.toolsRewardClaimed = true;
                    message = "Tomás te entregó " + ToolsReward.Text + ". Su banco de trabajo vuelve a estar activo.";
                    break;
                case Level1SideQuestAction.ClaimPantryReward:
                    if (!s.pantryCompleted || s.pantryRewardClaimed) return false;
                    s.pantryRewardClaimed = true;
                    message = "Elvira te entregó " + PantryReward.Text + ". La despensa quedó protegida y abastecida.";
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Shared guard for the four meal purchases. It refuses when the quest is inactive,
        /// finished or the item already bought, then when the budget is below the price; otherwise
        /// it subtracts the price. Only the price is checked, so a purchase that leaves less than
        /// the reserve is allowed and only delivery is blocked.
        /// </summary>
        static bool MealPurchase(Level1SideQuestState s, int price, bool alreadyBought, out string message)
        {
            message = "Esta compra ya está hecha o el encargo no está activo.";
            if (!s.mealAccepted || s.mealCompleted || alreadyBought) return false;
            if (s.mealBudget < price)
            {
                message = "El anticipo no alcanza. Devuelve las compras en el puesto y elige otra combinación; tu dinero personal no se usa.";
                return false;
            }
            s.mealBudget -= price;
            return true;
        }

        /// <summary>
        /// What can still be spent without touching the reserve, floored at zero: a budget of 12
        /// gives 6, and 4 gives 0.
        /// </summary>
        public static int MealSpendable(Level1SideQuestState s)
        {
            return Math.Max(0, s.mealBudget - RequiredReserve);
        }

        public static bool HasMealPurchases(Level1SideQuestState s)
        {
            return s.smallFlour || s.bulkFlour || s.beans || s.water;
        }

        /// <summary>
        /// Builds the delivery refusal from up to three missing items plus a reserve warning. Trim
        /// drops the trailing space when only the item part is present. With every item bought but
        /// 1 left, only the reserve sentence is returned.
        /// </summary>
        public static string MealMissing(Level1SideQuestState s)
        {
            var missing = new List<string>();
            if (FlourUnits(s) < 2) missing.Add("2 harinas");
            if (!s.water) missing.Add("agua");
            if (!s.beans && !s.herbs) missing.Add("frijoles o hierbas");
            string purchases = missing.Count == 0 ? "" : "Falta: " + string.Join(", ", missing) + ". ";
            string reserve = s.mealBudget < RequiredReserve
                ? string.Format("Solo quedan ${0} del anticipo y Oma necesita ${1} de reserva. Devuelve compras en el Puesto de Roque y elige otra combinación.", s.mealBudget, RequiredReserve)
                : "";
            return (purchases + reserve).Trim();
        }

        /// <summary>Availability and walk-over prompts share this rule so visible steps and interactions stay together.</summary>
        public static bool IsRoleAvailable(Level1SideQuestRole role, Level1SideQuestState s)
        {
            // Roles not matched below reach default and are always available.
            switch(role)
            {
                case Level1SideQuestRole.MarketSmall: case Level1SideQuestRole.MarketBulk:
                    return s.mealAccepted && !s.mealCompleted;
                case Level1SideQuestRole.HerbPatch:
                    return s.mealAccepted && !s.mealCompleted && !s.herbs;
                case Level1SideQuestRole.TrailClueOne:
                    return s.toolsAccepted && !s.toolsCompleted && (s.cluesMask & 1) == 0;
                case Level1SideQuestRole.TrailClueTwo:
                    return s.toolsAccepted && !s.toolsCompleted && (s.cluesMask & 2) == 0;
                case Level1SideQuestRole.TrailClueThree:
                    return s.toolsAccepted && !s.toolsCompleted && (s.cluesMask & 4) == 0;
                case Level1SideQuestRole.ToolCase:
                    // The case appears only after all three clues and disappears once taken,
                    // matching the RetrieveCase checks in Apply.
                    return s.toolsAccepted && !s.toolsCompleted && !s.caseRetrieved && (s.cluesMask & 7) == 7;
                // The pantry stays available from acceptance onward, with no completion check.
                case Level1SideQuestRole.Pantry: return s.pantryAccepted;
                case Level1SideQuestRole.RepairBundleOne:
                    return s.pantryAccepted && !s.pantryCompleted && (s.repairMask & 1) == 0;
                case Level1SideQuestRole.RepairBundleTwo:
                    return s.pantryAccepted && !s.pantryCompleted && (s.repairMask & 2) == 0;
                case Level1SideQuestRole.FoodCrate:
                    return s.pantryAccepted && !s.pantryCompleted && !s.foodCollected;
                // Scrap piles show only while the case is sold, and each pile disappears once its
                // bit is set.
                case Level1SideQuestRole.ScrapSortingOne:
                    return s.caseSold && (s.sortedScrapMask & 1) == 0;
                case Level1SideQuestRole.ScrapSortingTwo:
                    return s.caseSold && (s.sortedScrapMask & 2) == 0;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Offers the work route while the case is sold and the tools quest is open, once sorting
        /// has begun or the wallet holds less than the sale price. A balance of 7 opens it; 15 with
        /// no sorting keeps it closed.
        /// </summary>
        public static bool WorkOptionOpen(Level1SideQuestState s, int walletBalance)
        {
            return s.caseSold && !s.toolsCompleted && (s.sortedScrapMask != 0 || walletBalance < CaseSalePrice);
        }

        /// <summary>
        /// Short banner for steps done by walking over them. Every action WalkOverAction returns
        /// has a case here; other actions return null. Masks are read at call time, so counts
        /// include this step only if Apply has already run.
        /// </summary>
        public static string WalkOverHeadline(Level1SideQuestAction action, Level1SideQuestState s)
        {
            switch(action)
            {
                case Level1SideQuestAction.GatherHerbs:
                    return "Hierbas recogidas · sustituyen a los frijoles";
                case Level1SideQuestAction.InspectClueOne:
                case Level1SideQuestAction.InspectClueTwo:
                case Level1SideQuestAction.InspectClueThree:
                    string clue = action == Level1SideQuestAction.InspectClueOne ? "Tela del delantal" :
                        action == Level1SideQuestAction.InspectClueTwo ? "Virutas y tornillo" : "Huellas";
                    int found = CountBits(s.cluesMask);
                    // At three found clues, the banner points the player to the case instead of
                    // showing a plain count.
                    return found == 3 ? "Pista 3/3 · " + clue + " · busca la caja" : string.Format("Pista {0}/3 · {1}", found, clue);
                case Level1SideQuestAction.RetrieveCase:
                    return "Caja de Tomás recuperada · llévasela";
                case Level1SideQuestAction.CollectRepairOne:
                case Level1SideQuestAction.CollectRepairTwo:
                    return (action == Level1SideQuestAction.CollectRepairOne ? "Cesta de tejas" : "Tablas y lona") +
                           string.Format(" · {0}/2 paquetes", CountBits(s.repairMask));
                case Level1SideQuestAction.CollectFood:
                    return "Caja de alimentos · para Elvira";
                default:
                    return null;
            }
        }

        /// <summary>
        /// True while the pantry itself needs a visit: before inspection, when stock placed early
        /// must still be removed, or when both bundles are held but the roof is unrepaired.
        /// </summary>
        public static bool PantryNeedsAction(Level1SideQuestState s)
        {
            return s.pantryAccepted && !s.pantryCompleted &&
                   (!s.pantryInspected || (s.pantryFilledEarly && !s.foodRecovered) ||
                    (!s.pantryRepaired && (s.repairMask & 3) == 3));
        }

        /// <summary>Physical path steps that execute without opening the dialogue panel.</summary>
        public static Level1SideQuestAction? WalkOverAction(Level1SideQuestRole role)
        {
            switch(role)
            {
                case Level1SideQuestRole.HerbPatch: return Level1SideQuestAction.GatherHerbs;
                case Level1SideQuestRole.TrailClueOne: return Level1SideQuestAction.InspectClueOne;
                case Level1SideQuestRole.TrailClueTwo: return Level1SideQuestAction.InspectClueTwo;
                case Level1SideQuestRole.TrailClueThree: return Level1SideQuestAction.InspectClueThree;
                case Level1SideQuestRole.ToolCase: return Level1SideQuestAction.RetrieveCase;
                case Level1SideQuestRole.RepairBundleOne: return Level1SideQuestAction.CollectRepairOne;
                case Level1SideQuestRole.RepairBundleTwo: return Level1SideQuestAction.CollectRepairTwo;
                case Level1SideQuestRole.FoodCrate: return Level1SideQuestAction.CollectFood;
                default: return null;
            }
        }

        /// <summary>
        /// Builds a budget line chosen by what would remain after buying, then a coverage line,
        /// then a per-unit price for multi-unit offers. With 30 left, bulk flour leaves 12 and
        /// shows the safe line plus $3 per unit. With 11 left, small flour would leave 3, below 6,
        /// and shows the warning line.
        /// </summary>
        public static string MealOfferDescription(Level1SideQuestState s, MealOffer offer)
        {
            // Bought offers return early with a hint to use the refund, skipping the budget lines.
            if (offer.Bought(s)) return "Ya está en la cesta de Oma. Si cambias de idea, usa «Devolver compras» en el puesto.";
            // Either flour offer is called surplus once 2 units are held. Beans are called
            // unnecessary once herbs are held. Water is flagged only when already bought, which
            // the early return has already handled.
            string coverage = offer.Action == Level1SideQuestAction.BuySmallFlour || offer.Action == Level1SideQuestAction.BuyBulkFlour
                    ? (FlourUnits(s) >= 2 ? "Ya tienes la harina necesaria: esto sería de más." : "Cubre: " + offer.Covers + ".")
                    : offer.Action == Level1SideQuestAction.BuyBeans && s.herbs
                        ? "Ya tienes hierbas: los frijoles no hacen falta."
                        : offer.Action == Level1SideQuestAction.BuyWater && s.water
                            ? "Ya tienes agua."
                            : "Cubre: " + offer.Covers + ".";
            int remaining = s.mealBudget - offer.Price;
            // A negative remainder means the purchase would be refused. A remainder from 0 up to 5
            // is allowed but would block delivery.
            return (remaining < 0 ? string.Format("<color=#FF8A7A>El anticipo no alcanza: tienes ${0}.</color>", s.mealBudget) :
                    remaining < RequiredReserve ? string.Format("<color=#FF8A7A>Te quedarían ${0}. Oma necesita ${1} de reserva.</color>", remaining, RequiredReserve) :
                    string.Format("<color=#B8F28A>Después de comprar: ${0}. Reserva de ${1} a salvo.</color>", remaining, RequiredReserve)) +
                   "\n" + coverage +
                   (offer.Units > 1 ? string.Format(" ${0} por unidad.", offer.Price / offer.Units) : "");
        }

        /// <summary>
        /// Checklist of three lines, with each met line wrapped in a color tag. Flour is clamped to
        /// 2 for display, so bulk flour's 6 units show as 2/2.
        /// </summary>
        public static string MealChecklist(Level1SideQuestState s)
        {
            string Line(string label, bool met, string value)
            {
                return met ? "<color=#B8F28A>" + label + " " + value + "</color>" : label + " " + value;
            }

            int flour = FlourUnits(s);
            return "Lista de Oma\n" +
                   Line("Harina", flour >= 2, string.Format("{0}/2", Math.Min(flour, 2))) + "\n" +
                   Line("Agua", s.water, s.water ? "1/1" : "0/1") + "\n" +
                   Line(s.herbs && !s.beans ? "Hierbas" : "Frijoles o hierbas", s.beans || s.herbs, s.beans || s.herbs ? "1/1" : "0/1");
        }

        /// <summary>
        /// The prices and reserve in this prompt are literal text, not read from the offers or
        /// constants; only the current budget is formatted in. Any price change must be repeated
        /// here.
        /// </summary>
        public static string SmallMarketPrompt(Level1SideQuestState s)
        {
            return string.Format("Anticipo de Oma: ${0}. Harina: $4/u; 2 por $8. Frijoles: $7. Agua: $4. Conserva $6 de reserva.",
                s.mealBudget);
        }

        public static string BulkMarketPrompt(Level1SideQuestState s)
        {
            // The quoted total is bulk flour 18, water 4 and beans 7, which is 29, leaving 1,
            // below the reserve.
            return string.Format("6 harinas por $18: $3/u. Necesitas 2. Con agua y frijoles gastarías $29 de $30. Disponible: ${0}; reserva: $6.",
                s.mealBudget);
        }

        /// <summary>
        /// Appended to every successful purchase message. Flour is not clamped here, so bulk flour
        /// reads 6/2.
        /// </summary>
        public static string MealReceipt(Level1SideQuestState s)
        {
            return string.Format("Anticipo restante: ${0}. Reserva mínima: $6. Harinas: {1}/2; agua: {2}/1; frijoles o hierbas: {3}/1.",
                s.mealBudget, FlourUnits(s), s.water ? 1 : 0, s.beans || s.herbs ? 1 : 0);
        }

        /// <summary>
        /// Builds one entry per quest in a fixed order; the code after the three Adds relies on
        /// index 0 being the meal, 1 the tools and 2 the pantry. Each objective is the first
        /// matching stage text. Step counts add one per milestone out of 5, 6 and 7.
        /// </summary>
        public static List<Level1SideQuestJournalEntry> Journal(Level1SideQuestState s)
        {
            var items = new List<Level1SideQuestJournalEntry>();
            // Meal steps count acceptance, flour, water, accompaniment and completion. Accepted
            // with bulk flour and herbs gives 3 of 5.
            items.Add(Entry(MealId, "El encargo de Oma", s.mealAccepted, s.mealCompleted, s.mealRewardClaimed,
                !s.mealAccepted ? "Busca la cesta de Oma dentro de la casa de Cash."
                : s.mealCompleted ? (s.mealRewardClaimed ? "La mesa está lista y la reserva familiar sigue intacta."
                    : "Vuelve a la cesta de Oma para recoger " + MealReward.Text + ".")
                : "Compra en el Puesto de Roque, al sur de casa junto al minimercado de Diomer, con el anticipo de Oma. Las hierbas al oeste de casa son gratis. Conserva $6 y vuelve a la cesta de Oma.",
                MealReward.Text,
                (s.mealAccepted ? 1 : 0) + (FlourUnits(s) >= 2 ? 1 : 0) + (s.water ? 1 : 0) +
                ((s.beans || s.herbs) ? 1 : 0) + (s.mealCompleted ? 1 : 0), 5));
            // Tools steps count acceptance, each clue bit, retrieval and completion. A retrieved
            // case that is now sold still counts its retrieval step.
            items.Add(Entry(ToolsId, "La caja de herramientas", s.toolsAccepted, s.toolsCompleted, s.toolsRewardClaimed,
                !s.toolsAccepted ? "Toma el camino al oeste de la plaza y sigue al norte junto al muro de la antigua vía. Tomás trabaja en el recodo."
                : s.toolsCompleted ? (s.toolsRewardClaimed ? "Tomás volvió a trabajar con sus herramientas." : "Vuelve con Tomás para recoger " + ToolsReward.Text + ".")
                : !s.caseRetrieved ? "Busca la tela al sureste del pueblo y sigue las virutas y las huellas hacia el este. La caja está entre los restos."
                : (s.caseSold ? "Habla con Roque en su taller, al este del minimercado de Diomer. Recupera la caja por $10; si ya no tienes el dinero, acepta dos pedidos de reparación."
                    : "Devuelve la caja a Tomás. Roque ofrece $10, pero el trabajador necesita sus herramientas."),
                ToolsReward.Text, (s.toolsAccepted ? 1 : 0) + CountBits(s.cluesMask) + (s.caseRetrieved ? 1 : 0) + (s.toolsCompleted ? 1 : 0), 6));
            // Pantry steps count acceptance, inspection, each bundle bit, food, repair and
            // completion, 7 in all.
            items.Add(Entry(PantryId, "Antes de la próxima lluvia", s.pantryAccepted, s.pantryCompleted, s.pantryRewardClaimed,
                !s.pantryAccepted ? "Cruza el puente al sur de la plaza. Elvira y su despensa están en el claro al este del camino, cerca de Préstamos Rápidos."
                : s.pantryCompleted ? (s.pantryRewardClaimed ? "El techo protege la reserva de alimentos." : "Vuelve con Elvira para recoger " + PantryReward.Text + ".")
                : !s.pantryInspected ? "Inspecciona la despensa y localiza la gotera."
                : (s.pantryFilledEarly && !s.foodRecovered ? "Retira la caja del estante antes de reparar."
                    : PantryObjective(s)),
                PantryReward.Text,
                (s.pantryAccepted ? 1 : 0) + (s.pantryInspected ? 1 : 0) + CountBits(s.repairMask) +
                (s.foodCollected ? 1 : 0) + (s.pantryRepaired ? 1 : 0) + (s.pantryCompleted ? 1 : 0), 7));
            // Before acceptance, this shows the advance to come. After completion, the remaining
            // budget is shown as change returned.
            items[0].BudgetText = !s.mealAccepted ? "Al aceptar: $30 · Reserva mínima: $6"
                : s.mealCompleted ? string.Format("Cambio devuelto: ${0} · Reserva mínima: $6", s.mealBudget)
                : string.Format("Anticipo disponible: ${0} de $30 · Reserva mínima: $6", s.mealBudget);
            int flour = FlourUnits(s);
            // Progress is clamped to 2 while the label reports any surplus: small plus bulk gives
            // 8, shown as 2 of 2 with 6 spare.
            items[0].Requirements.Add(Requirement("flour", flour > 2 ? string.Format("Harina ({0} de sobra)", flour - 2) : "Harina",
                Math.Min(flour, 2), 2));
            items[0].Requirements.Add(Requirement("water", "Agua", s.water ? 1 : 0, 1));
            // Marked as an alternative so Requirement also sets the herbs icon as the alternative
            // key.
            items[0].Requirements.Add(Requirement("meal_accompaniment", "Frijoles o hierbas", s.beans || s.herbs ? 1 : 0, 1, true));
            items[1].Requirements.Add(Requirement("clues", "Pistas", CountBits(s.cluesMask), 3));
            // The case counts as held only while retrieved and not sold, so selling it drops this
            // back to 0.
            items[1].Requirements.Add(Requirement("tool_case", "Caja de herramientas", s.caseRetrieved && !s.caseSold ? 1 : 0, 1));
            // The scrap-work requirement and the recovery budget text exist only while the case is
            // sold. Both vanish after recovery.
            if (s.caseSold)
            {
                items[1].Requirements.Add(new Level1SideQuestRequirement
                {
                    Id = "scrap_work", Name = "Pedidos (si no tienes $10)", Current = CountBits(s.sortedScrapMask),
                    Required = 2, IconKey = "ScrapPile", Alternative = true
                });
                items[1].BudgetText = "Recuperación: $10 · pedidos solo si ya no tienes el dinero";
            }
            // Pantry requirements are built directly, not through Requirement, so each bundle gets
            // its own id and icon key.
            items[2].Requirements.Add(new Level1SideQuestRequirement
            {
                Id = "roof_tiles", Name = "Cesta de tejas", Current = (s.repairMask & 1) != 0 ? 1 : 0, Required = 1,
                IconKey = "Elvira_RoofTileKit"
            });
            items[2].Requirements.Add(new Level1SideQuestRequirement
            {
                Id = "timber_canvas", Name = "Tablas y lona", Current = (s.repairMask & 2) != 0 ? 1 : 0, Required = 1,
                IconKey = "Elvira_TimberCanvasKit"
            });
            items[2].Requirements.Add(new Level1SideQuestRequirement
            {
                Id = "food_crate", Name = "Caja de alimentos", Current = s.foodCollected ? 1 : 0, Required = 1,
                IconKey = "Elvira_CoveredFood"
            });
            // Populate receives the finished list and the state only after every requirement and
            // budget text is in place.
            Level1SideQuestBrief.Populate(items, s);
            return items;
        }

        /// <summary>
        /// Adds a line for each missing pantry piece, then one closing step chosen by repair and
        /// food state. Repaired without food gives the food location line followed by
        /// collect-and-deliver.
        /// </summary>
        static string PantryObjective(Level1SideQuestState s)
        {
            string text = "";
            if (!s.pantryInspected) text += "Inspecciona la despensa de Elvira.\n";
            if ((s.repairMask & 1) == 0) text += "Tejas: cofre al norte de Diomer.\n";
            if ((s.repairMask & 2) == 0) text += "Tablas y lona: fuente del pájaro al suroeste de Bobby.\n";
            if (!s.foodCollected) text += "Comida: junto a la casa de Elvira.\n";
            return text + (s.pantryRepaired ? (s.foodCollected
                    ? "Entrega la reserva a Elvira."
                    : "Recoge la comida y entrégasela a Elvira.") :
                    ((s.repairMask & 3) == 3 && s.pantryInspected ? "Repara el techo en la despensa."
                        : "Repara el techo antes de guardar la comida."));
        }

        /// <summary>
        /// Picks the icon key from the id, and any id not listed falls back to the crate key. Only
        /// alternative requirements get an alternative icon key.
        /// </summary>
        static Level1SideQuestRequirement Requirement(string id, string name, int current, int required, bool alternative = false)
        {
            string key = id == "flour" ? "Cornmeal" : id == "water" ? "WaterJug" : id == "meal_accompaniment" ? "Beans" :
                id == "clues" ? "TrailCloth" : id == "tool_case" ? "ToolCase_Closed" : id == "repair_materials" ? "RepairBundle" : "FoodCrates";
            return new Level1SideQuestRequirement { Id = id, Name = name, Current = current, Required = required,
                Alternative = alternative, IconKey = key, AlternativeIconKey = alternative ? "WildHerbs" : null };
        }

        /// <summary>
        /// Completed takes precedence over accepted when deriving the quest state; with neither
        /// flag set, the state is NotStarted.
        /// </summary>
        static Level1SideQuestJournalEntry Entry(string id, string title, bool accepted, bool completed,
            bool claimed, string objective, string reward, int steps, int total)
        {
            return new Level1SideQuestJournalEntry { QuestId = id, Title = title, Objective = objective, RewardText = reward,
                State = completed ? SideQuestState.Completed : accepted ? SideQuestState.Active : SideQuestState.NotStarted,
                RewardClaimed = claimed, CompletedSteps = steps, TotalSteps = total };
        }

    }
}
