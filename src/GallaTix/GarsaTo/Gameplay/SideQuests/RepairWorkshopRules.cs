/*
 * Holds the rules, save data and part catalogue for a repair minigame in which the player spends
 * tokens and components on parts to fill an order of gears, hinges and springs. Orders are built
 * once in the static constructor. Start opens an attempt for a round, Apply performs one action on
 * one part, and Complete and CanFinish decide whether the order is met or still reachable.
 * EndIfFailed uses those checks and the deadline to close an attempt. The paid mode chains five
 * rounds through BeginPaid and DeliverPaid under a session cap and a one-day cooldown.
 */
using System;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    [Serializable]
    public sealed class RepairWorkshopSave
    {
        public int version = 1;
        public long sessionStartedUtc;
        public long lastSeenUtc;
        /// <summary>
        /// Index of the current paid round, 0 to 4; it reaches 5 once all five orders are
        /// delivered.
        /// </summary>
        public int paidRound;
        public int earned;
        /// <summary>
        /// Incremented by EndIfFailed and DeliverPaid; DeliverPaid succeeds only when the caller
        /// passes the current value.
        /// </summary>
        public int revision;
        public int feesPaid;
        public bool runEnded;
        public RepairAttempt paid;
        public RepairAttempt practice;
        public RepairAttempt tutorialOne;
        public RepairAttempt tutorialTwo;
    }

    [Serializable]
    public sealed class RepairAttempt
    {
        public int round;
        /// <summary>
        /// Bit i set means Orders[round].Parts[i] was used by Apply, in any way, and can't be acted
        /// on again.
        /// </summary>
        public int usedMask;
        public int tokens;
        public int components;
        public int gears;
        public int hinges;
        public int springs;
        public int spent;
        public int layoutSeed;
        public string[] partVisuals;
        public bool initialized;
        public bool delivered;
        public long deadlineUtc;
        public bool failed;
        public bool timedOut;
        public float[] partX;
        public float[] partY;

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the partVisuals, partX and partY arrays
        /// with the original.
        /// </summary>
        public RepairAttempt Copy() { return (RepairAttempt)MemberwiseClone(); }
    }

    public sealed class RepairPart
    {
        public readonly string Name, Hint, Icon, Visual;
        public readonly int Cost, Components, Gears, Hinges, Springs, Salvage, Recycle;
        /// <summary>
        /// A part is repairable only if repairing it yields at least one gear, hinge or spring.
        /// </summary>
        public bool Repairable { get { return Gears + Hinges + Springs > 0; } }

        public RepairPart(string name, string hint, string icon, int cost, int gears = 0, int hinges = 0, int springs = 0, int components = 0, int salvage = 0, int recycle = 1, string visual = null)
        {
            Name = name;
            Hint = hint;
            Icon = icon;
            Visual = visual ?? icon;
            Cost = cost;
            Gears = gears;
            Hinges = hinges;
            Springs = springs;
            Components = components;
            Salvage = salvage;
            Recycle = recycle;
        }
    }

    public sealed class RepairOrder
    {
        public readonly string Name, Instructions;
        public readonly int Budget, Components, Gears, Hinges, Springs;
        public readonly RepairPart[] Parts;

        public RepairOrder(string name, string instructions, int budget, int components, int gears, int hinges, int springs, params RepairPart[] parts)
        {
            Name = name;
            Instructions = instructions;
            Budget = budget;
            Components = components;
            Gears = gears;
            Hinges = hinges;
            Springs = springs;
            Parts = parts;
        }
    }

    public static class RepairWorkshopRules
    {
        /// <summary>
        /// Equals the sum of all five payouts: 20 + 30 + 40 + 50 + 60 = 200.
        /// </summary>
        public const int SessionCap = 200;
        /// <summary>
        /// One day in seconds, counted from the session start by Remaining.
        /// </summary>
        public const long CooldownSeconds = 86400;

        /// <summary>
        /// Rounds 0 to 4 pay 20, 30, 40, 50 and 60; any other round pays 0.
        /// </summary>
        public static int Payout(int round) { return round < 0 || round >= 5 ? 0 : 20 + round * 10; }
        /// <summary>
        /// Round 0 is free; rounds 1 to 3 cost 5, 10 and 20, and round 4 and later cost 40, because
        /// the shift is capped at 3.
        /// </summary>
        public static int EntryFee(int round) { return round <= 0 ? 0 : (5 << Math.Min(round - 1, 3)); }
        /// <summary>
        /// Gives 120 at round 0 and drops by 10 per round, bottoming out at 80 from round 4.
        /// </summary>
        public static int Duration(int round) { return 120 - Math.Min(round, 4) * 10; }
        /// <summary>
        /// Only an open, incomplete attempt with a deadline above zero can expire.
        /// </summary>
        public static bool Expired(RepairAttempt a, long now) { return a != null && a.initialized && !a.delivered && !Complete(a) && a.deadlineUtc > 0 && now >= a.deadlineUtc; }
        /// <summary>
        /// Fails an open attempt when its deadline has passed or no remaining choice of actions can
        /// complete it; time is read through ObserveTime, so it never moves backward. It returns
        /// true only when it changed state, and only the paid mode ends the whole run.
        /// </summary>
        public static bool EndIfFailed(RepairWorkshopSave s, RepairAttempt a, RepairWorkshopMode mode, long now)
        {
            if (a == null || !a.initialized || a.delivered || a.failed)
            {
                return false;
            }
            var expired = Expired(a, ObserveTime(s, now));
            if (!expired && CanFinish(a))
            {
                return false;
            }
            // timedOut separates a deadline failure from a dead end.
            a.timedOut = expired;
            a.failed = true;
            if (mode == RepairWorkshopMode.Paid)
            {
                s.runEnded = true;
            }
            s.revision++;
            return true;
        }

        static RepairPart Gear(int cost, int components = 0) { return new RepairPart(cost == 0 ? "Engranaje útil" : "Engranaje " + (cost > 3 ? "roto" : "atascado"), cost == 0 ? "Funciona. Se puede añadir sin gastar fichas." : "Revisa el coste y las arandelas antes de repararlo.", "Gear", cost, 1, 0, 0, components, 0, 1, cost == 0 ? "BrassCog" : (cost > 3 ? "CrackedCog" : "IronCog")); }
        static RepairPart Hinge(int cost, int components = 0) { return new RepairPart("Bisagra doblada", "Puede enderezarse. Compara sus costes con las otras piezas.", "Hinge", cost, 0, 1, 0, components, 0, 1, cost > 3 ? "BentHinge" : (cost == 1 ? "SteelHinge" : "SquareHinge")); }
        static RepairPart Spring(int cost, int components = 0) { return new RepairPart("Resorte vencido", "Necesita reparación para recuperar la tensión.", "Spring", cost, 0, 0, 1, components, 0, 1, cost == 1 ? "DarkCoil" : "CopperCoil"); }
        static RepairPart Scrap() { return new RepairPart("Tubo inservible", "No sirve para el pedido. Reciclarlo devuelve una ficha.", "Pipe", 0, 0, 0, 0, 0, 0, 1, "ElbowPipe"); }
        static RepairPart Assembly(int cost, int components, int salvage)
        {
            return new RepairPart("Mecanismo usado", "Reparar: 1 engranaje y 1 bisagra. Desmontar: arandelas. Elige un uso.", "Assembly", cost, 1, 1, 0, components, salvage, 1, salvage % 3 == 0 ? "Pump" : (salvage % 3 == 1 ? "Clockwork" : "Valve"));
        }

        /// <summary>
        /// Base orders with their token budget, starting components, required gear, hinge and
        /// spring counts and hand-placed parts; the static constructor then pads and reorders each
        /// Parts array.
        /// </summary>
        public static readonly RepairOrder[] Orders = new RepairOrder[]
        {
            new RepairOrder("Un arreglo sencillo", "Entrega 2 engranajes y 1 bisagra. Las piezas útiles no cuestan fichas.", 6, 0, 2, 1, 0, Gear(0), Gear(2), Gear(5), Hinge(3), Scrap()),
            new RepairOrder("Aprovechar los restos", "Entrega 2 engranajes y 2 bisagras. Recicla lo que sobre para financiar las reparaciones.", 6, 0, 2, 2, 0, Gear(1), Gear(2), Gear(5), Hinge(2), Hinge(3), Hinge(6), Scrap()),
            new RepairOrder("Piezas compartidas", "Entrega 2 engranajes, 2 bisagras y 1 resorte. Las reparaciones comparten arandelas.", 7, 2, 2, 2, 1, Gear(1, 1), Gear(2, 1), Gear(5), Hinge(1, 1), Hinge(2, 1), Spring(2, 1), Assembly(4, 2, 3), Scrap()),
            new RepairOrder("Dos encargos", "Banco: 2 engranajes + 1 bisagra. Puerta: 1 bisagra + 2 resortes. Comparte los recursos.", 7, 1, 2, 2, 2, Gear(1, 1), Gear(4), Hinge(1, 1), Hinge(4), Spring(1, 1), Spring(2, 1), Assembly(2, 1, 4), Assembly(5, 0, 2), Scrap()),
            new RepairOrder("El taller completo", "Banco: 2 engranajes + 1 bisagra. Puerta: 2 bisagras. Carro: 1 engranaje + 2 resortes.", 9, 0, 3, 3, 2, Gear(1, 1), Gear(4), Hinge(1, 1), Hinge(4), Spring(1, 1), Spring(2, 1), Assembly(2, 1, 5), Assembly(2, 1, 3), Assembly(5, 0, 2), Scrap())
        };

        /// <summary>
        /// Pads each order with repairable filler until it has 6, 9, 12, 16 or 20 parts, shuffles
        /// that list, then appends non-repairable scrap up to 10, 14, 18, 24 or 28 parts. Even the
        /// largest order fits in usedMask's bits 0 to 27.
        /// </summary>
        static RepairWorkshopRules()
        {
            var counts = new[] { 6, 9, 12, 16, 20 };
            var color = new[] { 10, 14, 18, 24, 28 };
            for (var order = 0; order < Orders.Length; order++)
            {
                var current = Orders[order];
                var list = new List<RepairPart>(current.Parts);
                for (var part = 0; list.Count < counts[order]; part++)
                {
                    // Orders 0 and 1 alternate gear and hinge fillers that need no components;
                    // from order 2 on, fillers cycle through gear, hinge and spring and need 1 or
                    // 2 components. Fillers cost 3, 4 or 5 tokens and recycle for nothing.
                    // Example: order 0 starts with 5 parts, so one filler is added, part 0, a gear
                    // costing 3.
                    var mode = part % (order < 2 ? 2 : 3);
                    var tier = order < 2 ? 0 : 1 + part % 2;
                    var name = mode == 0 ? (part % 2 == 0 ? "Engranaje descentrado" : "Engranaje agrietado") : (mode == 1 ? "Bisagra floja" : "Resorte oxidado");
                    var visual = mode == 0 ? (part % 2 == 0 ? "Gear" : "BrokenGear") : (mode == 1 ? "Hinge" : "Spring");
                    list.Add(new RepairPart(name, "Reparable. Reciclarla no devuelve fichas.", visual, 3 + part % 3, mode == 0 ? 1 : 0, mode == 1 ? 1 : 0, mode == 2 ? 1 : 0, tier, 0, 0, mode == 0 ? (part % 2 == 0 ? "Sprocket" : "CrackedCog") : (mode == 1 ? (part % 2 == 0 ? "LongHinge" : "BentHinge") : (part % 2 == 0 ? "LeafSpring" : "BrokenCoil"))));
                }
                // The fixed swap formula gives the same order on every run. For order 0 at i = 5,
                // (35 + 0 + 2) % 6 = 1 swaps the last and second entries.
                for (var i = list.Count - 1; i > 0; i--)
                {
                    var swap = (i * 7 + order * 3 + 2) % (i + 1);
                    var temp = list[i];
                    list[i] = list[swap];
                    list[swap] = temp;
                }
                var visibleScraps = new[] { "Placa partida", "Cadena trabada", "Cable pelado", "Llave torcida" };
                var visibleVisuals = new[] { "Plate", "Chain", "Cable", "Wrench" };
                // Scrap is appended after the shuffle, so it always sits at the end of Parts and
                // yields nothing when recycled.
                for (var scrap = 0; list.Count < color[order]; scrap++)
                {
                    list.Add(new RepairPart(visibleScraps[scrap % 4], "No sirve para el pedido.", "Pipe", 0, 0, 0, 0, 0, 0, 0, visibleVisuals[scrap % 4]));
                }
                // Each slot gets a new order because RepairOrder's fields are readonly.
                Orders[order] = new RepairOrder(current.Name, current.Instructions, current.Budget, current.Components, current.Gears, current.Hinges, current.Springs, list.ToArray());
            }
        }

        public static RepairAttempt Start(int round)
        {
            var order = Orders[round];
            // Masking off the sign bit keeps the layout seed non-negative.
            var seed = Guid.NewGuid().GetHashCode() & int.MaxValue;
            // deadlineUtc is left at 0, so Expired stays false until a caller sets one.
            return new RepairAttempt { initialized = true, layoutSeed = seed, partVisuals = WorkshopScrapCatalog.Choose(order, seed), round = round, tokens = order.Budget, components = order.Components };
        }

        public static bool Complete(RepairAttempt s)
        {
            if (s == null || !s.initialized || s.failed || s.round < 0 || s.round >= Orders.Length)
            {
                return false;
            }
            var order = Orders[s.round];
            // Ignores delivered, so a delivered attempt still counts as complete.
            return s.tokens >= 0 && s.components >= 0 && s.gears >= order.Gears && s.hinges >= order.Hinges && s.springs >= order.Springs;
        }

        public static bool Apply(RepairAttempt s, int index, RepairOperation action, out string message)
        {
            // Every false return leaves the attempt unchanged.
            message = "Esta pieza ya no está disponible.";
            if (s == null || !s.initialized || s.delivered || s.failed || s.round < 0 || s.round >= Orders.Length)
            {
                return false;
            }
            var order = Orders[s.round];
            if (index < 0 || index >= order.Parts.Length || (s.usedMask & (1 << index)) != 0)
            {
                return false;
            }
            var part = order.Parts[index];
            switch (action)
            {
                case RepairOperation.Repair:
                    if (!part.Repairable)
                    {
                        return false;
                    }
                    // Tokens are checked before components, so a player short of both sees the
                    // token message.
                    if (s.tokens < part.Cost)
                    {
                        message = "No alcanzan las fichas para esta reparación.";
                        return false;
                    }
                    if (s.components < part.Components)
                    {
                        message = "Faltan arandelas. Puedes desmontar un mecanismo para recuperarlas.";
                        return false;
                    }
                    s.tokens -= part.Cost;
                    s.spent += part.Cost;
                    s.components -= part.Components;
                    s.gears += part.Gears;
                    s.hinges += part.Hinges;
                    s.springs += part.Springs;
                    message = "Pieza añadida al pedido.";
                    break;
                case RepairOperation.Recycle:
                    // Adds the part's Recycle value: 1 for the hand-placed parts and 0 for filler
                    // and padding scrap.
                    s.tokens += part.Recycle;
                    message = "Pieza reciclada: +" + part.Recycle + " ficha. Ya no podrás usarla.";
                    break;
                case RepairOperation.Discard:
                    message = "Pieza tirada. No se puede recuperar.";
                    break;
                case RepairOperation.Dismantle:
                    if (part.Salvage <= 0)
                    {
                        return false;
                    }
                    s.components += part.Salvage;
                    message = "Mecanismo desmontado: +" + part.Salvage + " arandelas. Ya no podrás repararlo.";
                    break;
                default:
                    return false;
            }
            // Every successful action uses up the part, whatever the action was.
            s.usedMask |= 1 << index;
            return true;
        }

        /// <summary>
        /// Finds whether the unused parts can still complete the order, using a dynamic program
        /// over the parts in index order. Each state (gears, hinges, springs, components) maps to
        /// the most tokens reachable, and each part branches into recycle, dismantle and repair.
        /// Discard needs no branch, since recycling the same part gives at least as many tokens
        /// whenever Recycle is not negative.
        /// </summary>
        public static bool CanFinish(RepairAttempt s)
        {
            if (s == null || !s.initialized || s.failed || s.round < 0 || s.round >= Orders.Length)
            {
                return false;
            }
            if (Complete(s))
            {
                return true;
            }
            if (s.delivered)
            {
                return false;
            }
            var order = Orders[s.round];
            var states = new Dictionary<ValueTuple<int, int, int, int>, int>();
            // Capping the counts at the requirement merges states where extra items no longer
            // matter, which keeps the map small.
            states[new ValueTuple<int, int, int, int>(Math.Min(s.gears, order.Gears), Math.Min(s.hinges, order.Hinges), Math.Min(s.springs, order.Springs), s.components)] = s.tokens;
            for (var index = 0; index < order.Parts.Length; index++)
            {
                if ((s.usedMask & (1 << index)) != 0)
                {
                    continue;
                }
                var part = order.Parts[index];
                var next = new Dictionary<ValueTuple<int, int, int, int>, int>();
                foreach (var item in states)
                {
                    var state = item.Key;
                    Put(state, item.Value + part.Recycle, next);
                    if (part.Salvage > 0)
                    {
                        Put(new ValueTuple<int, int, int, int>(state.Item1, state.Item2, state.Item3, state.Item4 + part.Salvage), item.Value, next);
                    }
                    if (part.Repairable)
                    {
                        // Tokens and components may go negative here. Apply accepts parts in any
                        // order, so gains from any part can be taken before the repairs, and only
                        // the final totals must be non-negative.
                        Put(new ValueTuple<int, int, int, int>(Math.Min(order.Gears, state.Item1 + part.Gears), Math.Min(order.Hinges, state.Item2 + part.Hinges), Math.Min(order.Springs, state.Item3 + part.Springs), state.Item4 - part.Components), item.Value - part.Cost, next);
                    }
                }
                states = next;
            }
            foreach (var state in states)
            {
                if (state.Key.Item1 >= order.Gears && state.Key.Item2 >= order.Hinges && state.Key.Item3 >= order.Springs && state.Key.Item4 >= 0 && state.Value >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps only the highest token count per state, since more tokens with the same other
        /// counts can do everything fewer can.
        /// </summary>
        static void Put(ValueTuple<int, int, int, int> key, int tokens, Dictionary<ValueTuple<int, int, int, int>, int> values)
        {
            int best;
            if (!values.TryGetValue(key, out best) || tokens > best)
            {
                values[key] = tokens;
            }
        }

        /// <summary>
        /// Adds every unused part's yield to what was already gathered and names the first item
        /// still short, checking gears, then hinges, then springs. If all three could be met, the
        /// message blames tokens and components instead.
        /// </summary>
        public static string Failure(RepairAttempt s)
        {
            var order = Orders[s.round];
            var gears = s.gears;
            var hinges = s.hinges;
            var springs = s.springs;
            for (var index = 0; index < order.Parts.Length; index++)
            {
                if ((s.usedMask & (1 << index)) == 0)
                {
                    gears += order.Parts[index].Gears;
                    hinges += order.Parts[index].Hinges;
                    springs += order.Parts[index].Springs;
                }
            }
            if (gears < order.Gears)
            {
                return "No quedan suficientes engranajes para completar el pedido.";
            }
            if (hinges < order.Hinges)
            {
                return "No quedan suficientes bisagras para completar el pedido.";
            }
            if (springs < order.Springs)
            {
                return "No quedan suficientes resortes para completar el pedido.";
            }
            return "Las fichas y arandelas restantes no alcanzan para completar las reparaciones, incluso aprovechando los restos.";
        }

        /// <summary>
        /// lastSeenUtc only grows: a time earlier than one already seen is replaced by the later
        /// one.
        /// </summary>
        public static long ObserveTime(RepairWorkshopSave s, long utc) { s.lastSeenUtc = Math.Max(s.lastSeenUtc, utc); return s.lastSeenUtc; }

        /// <summary>
        /// Gives the seconds left of the cooldown, or 0 with no session. Example: a session started
        /// at 1000 with latest time 50000 has 49000 elapsed, leaving 86400 - 49000 = 37400.
        /// </summary>
        public static long Remaining(RepairWorkshopSave s, long utc)
        {
            if (s.sessionStartedUtc <= 0)
            {
                return 0;
            }
            var elapsed = Math.Max(utc, s.lastSeenUtc) - s.sessionStartedUtc;
            return Math.Max(0, CooldownSeconds - elapsed);
        }

        public static bool BeginPaid(RepairWorkshopSave s, long utc)
        {
            var now = ObserveTime(s, utc);
            // Starts a fresh session when none exists, or when the last run finished or ended and
            // the cooldown has passed; the new session starts at round 0 with earnings and fees
            // cleared.
            if (s.sessionStartedUtc == 0 || ((s.paidRound == 5 || s.runEnded) && Remaining(s, now) == 0))
            {
                s.sessionStartedUtc = now;
                s.paidRound = 0;
                s.earned = 0;
                s.feesPaid = 0;
                s.runEnded = false;
                s.paid = Start(0);
            }
            // A finished run that is still cooling down can't be resumed.
            if (s.paidRound >= 5 || s.runEnded)
            {
                return false;
            }
            // A delivered attempt is replaced by a new one for the advanced paidRound.
            if (s.paid == null || !s.paid.initialized || s.paid.delivered)
            {
                s.paid = Start(s.paidRound);
            }
            return true;
        }

        public static bool DeliverPaid(RepairWorkshopSave s, int revision, out int reward)
        {
            reward = 0;
            // The revision must match the one the caller read, so a delivery from a stale view
            // after a failure or an earlier delivery is refused. The attempt must also belong to
            // the current round and be complete.
            if (s.revision != revision || s.sessionStartedUtc <= 0 || s.paidRound >= 5 || s.paid == null || s.paid.round != s.paidRound || s.paid.delivered || !Complete(s.paid))
            {
                return false;
            }
            reward = Payout(s.paidRound);
            // Over the cap, the delivery is refused, and nothing is recorded.
            if (s.earned + reward > SessionCap)
            {
                reward = 0;
                return false;
            }
            s.paid.delivered = true;
            s.earned += reward;
            // After round 4, paidRound reaches 5 and BeginPaid treats the run as finished.
            s.paidRound++;
            s.revision++;
            return true;
        }
    }
}
