/*
 * Lists every scrap appearance with its display name and family, and picks appearances for repair
 * order parts. Choose groups a fresh copy of the list by family and shuffles each group from the
 * given seed. Each part then takes the next unused appearance of its family, so an order never
 * repeats one, and the same seed and order give the same ids. Visual and Name read those picks
 * back from a repair attempt and fall back to the order's part data when no usable pick is stored.
 */
using System;
using System.Linq;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public sealed class ScrapAppearance
    {
        public readonly string Id, Name;
        public readonly ScrapFamily Family;
        public ScrapAppearance(string id, string name, ScrapFamily family)
        { Id = id; Name = name; Family = family; }
    }

    /// <summary>Scrap appearances grouped by family; selected deterministically per order and seed.</summary>
    public static class WorkshopScrapCatalog
    {
        /// <summary>
        /// Each factory tags an entry with one family: G Gear, H Hinge, S Spring, M Mechanism, J
        /// Junk.
        /// </summary>
        static ScrapAppearance G(string id, string name) { return new ScrapAppearance(id, name, ScrapFamily.Gear); }
        static ScrapAppearance H(string id, string name) { return new ScrapAppearance(id, name, ScrapFamily.Hinge); }
        static ScrapAppearance S(string id, string name) { return new ScrapAppearance(id, name, ScrapFamily.Spring); }
        static ScrapAppearance M(string id, string name) { return new ScrapAppearance(id, name, ScrapFamily.Mechanism); }
        static ScrapAppearance J(string id, string name) { return new ScrapAppearance(id, name, ScrapFamily.Junk); }

        /// <summary>
        /// Sixty entries: eight each for Gear, Hinge and Spring, seven for Mechanism and
        /// twenty-nine for Junk. These counts cap how many parts of one family a single order can
        /// take.
        /// </summary>
        public static readonly ScrapAppearance[] All = {
            G("BrassCog", "Rueda de latón"), G("IronCog", "Rueda de hierro"),
            G("CrackedCog", "Rueda agrietada"), G("Sprocket", "Piñón oxidado"),
            H("LongHinge", "Bisagra larga"), H("SquareHinge", "Bisagra cuadrada"),
            H("BentHinge", "Bisagra de cinta"), H("SteelHinge", "Bisagra de acero"),
            S("DarkCoil", "Resorte corto"), S("CopperCoil", "Resorte de cobre"),
            S("BrokenCoil", "Resorte torcido"), S("LeafSpring", "Ballesta"),
            M("Pump", "Bomba"), M("Clockwork", "Mecanismo de reloj"),
            M("Valve", "Caja de válvula"), J("ElbowPipe", "Codo de tubo"),
            J("Plate", "Placa partida"), J("Chain", "Cadena trabada"),
            J("Cable", "Cable pelado"), J("Wrench", "Llave torcida"),
            G("BevelCog", "Engranaje cónico"), G("DoublePinion", "Piñón doble"),
            H("THinge", "Bisagra en T"), H("ButterflyHinge", "Bisagra mariposa"),
            S("ConeSpring", "Resorte cónico"), S("TorsionSpring", "Resorte de torsión"),
            M("RatchetWinch", "Cabrestante"), M("HandDrill", "Taladro manual"),
            J("BentBracket", "Escuadra doblada"), J("StrippedUBolt", "Abrazadera en U"),
            J("BentNails", "Clavos doblados"), J("BrokenPadlock", "Candado partido"),
            J("WheelFragment", "Rueda rota"), J("CrushedCan", "Lata aplastada"),
            J("WireMesh", "Malla rasgada"), J("FrayedBelt", "Correa gastada"),
            J("SplitHose", "Manguera rajada"), J("CrackedGauge", "Manómetro roto"),
            J("DentedFunnel", "Embudo abollado"), J("SnappedDrillBit", "Broca partida"),
            G("WoodenCog", "Engranaje de madera"), G("SectorCog", "Engranaje de sector"),
            H("OffsetHinge", "Bisagra acodada"), H("PianoHinge", "Bisagra de piano"),
            S("ZigzagSpring", "Resorte ondulado"), S("TwinSpring", "Resorte doble"),
            M("Escapement", "Escape de reloj"), M("PedalCrank", "Mecanismo de pedal"),
            J("ChippedInsulator", "Aislador astillado"), J("CrushedTee", "Tubo en T roto"),
            J("BrokenHandle", "Manija partida"), J("SnappedLatch", "Pasador roto"),
            J("BentGrille", "Rejilla doblada"), J("JaggedLid", "Tapa corroída"),
            J("SplitLadle", "Cucharón rajado"), J("SawFragment", "Sierra partida"),
            J("ShreddedStrap", "Tira de cuero"), J("StrippedBolt", "Tornillo barrido"),
            J("BentKey", "Llave doblada"), J("CrackedPulley", "Polea agrietada")};

        public static ScrapFamily Family(RepairPart p)
        {
            // Checked in this order, so gears plus hinges is Mechanism, and gears plus springs is
            // Gear. Springs alone give Spring, and a part with none of the three is Junk.
            if (p.Gears > 0 && p.Hinges > 0) return ScrapFamily.Mechanism;
            if (p.Gears > 0) return ScrapFamily.Gear;
            if (p.Hinges > 0) return ScrapFamily.Hinge;
            if (p.Springs > 0) return ScrapFamily.Spring;
            return ScrapFamily.Junk;
        }
        public static string[] Choose(RepairOrder order, int seed)
        {
            // The seed is XORed with a fixed constant before seeding. System.Random repeats its
            // sequence for an equal seed, which keeps the choice reproducible.
            var rng = new Random(unchecked(seed ^ 0x3721F4));
            // ToList builds new lists on every call, so the shuffling and removal below never
            // alter All.
            var pools = All.GroupBy(p => p.Family).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var pool in pools.Values)
                for (int i = pool.Count - 1; i > 0; i--)
                {
                    // Fisher–Yates shuffle from the end: position i swaps with a random index in
                    // 0..i.
                    int j = rng.Next(i + 1); var t = pool[i]; pool[i] = pool[j]; pool[j] = t;
                }
            var result = new string[order.Parts.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var pool = pools[Family(order.Parts[i])];
                // A gear part with Cost 0 takes the first shuffled appearance that is not
                // CrackedCog; every other part takes the front of its pool.
                int idx = order.Parts[i].Gears > 0 && order.Parts[i].Cost == 0
                    ? pool.FindIndex(p => p.Id != "CrackedCog") : 0;
                // Throws when the family pool is used up, such as a ninth gear part in one order.
                // It also throws when a zero-cost gear part finds only CrackedCog left.
                if (idx < 0 || pool.Count == 0) throw new InvalidOperationException("Insufficient scrap variants for order.");
                result[i] = pool[idx].Id;
                // Removing the used entry keeps appearances unique within the order.
                pool.RemoveAt(idx);
            }
            return result;
        }

        public static string Visual(RepairAttempt a, int index)
        {
            // Stored visuals are used only when their count equals the part count of the order for
            // the attempt's round. Otherwise each part shows the order's default Visual.
            if (a.partVisuals == null || a.partVisuals.Length != RepairWorkshopRules.Orders[a.round].Parts.Length)
                return RepairWorkshopRules.Orders[a.round].Parts[index].Visual;
            return a.partVisuals[index];
        }
        public static string Name(RepairAttempt a, int index)
        {
            var id = Visual(a, index);
            // An id not in the list falls back to the order part's own name.
            return All.FirstOrDefault(p => p.Id == id)?.Name
                ?? RepairWorkshopRules.Orders[a.round].Parts[index].Name;
        }
    }
}
