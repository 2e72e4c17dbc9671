/*
 * Holds a list of special weapon profiles and picks the one with the highest Tier among those
 * whose item is in a given inventory. The search can be narrowed to one level, one family, or
 * both. Both public overloads call one private search, and the family overload wraps its value in
 * a nullable so the other overload can pass null for no filter. The list is exposed read-only, and
 * the search never changes it or the inventory.
 */
using System.Collections.Generic;
using UnityEngine;
using MoreMountains.InventoryEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [CreateAssetMenu(fileName = "SpecialWeaponLoadout",
                     menuName = "ScriptableObjects/Special Weapons/Loadout")]
    public class SpecialWeaponLoadoutSO : ScriptableObject
    {
        /// <summary>
        /// Pass as the level to match profiles of every level.
        /// </summary>
        public const int AnyLevel = -1;

        [SerializeField] private List<SpecialWeaponProfile> profiles = new List<SpecialWeaponProfile>();
        public IReadOnlyList<SpecialWeaponProfile> Profiles { get { return profiles; } }

        // AnyLevel (-1) ignores the profile's level number.
        public bool TryGetHighestOwnedProfile(Inventory inventory, int level, out SpecialWeaponProfile profile)
        {
            return TryGetHighestOwnedProfile(inventory, level, null, out profile);
        }

        public bool TryGetHighestOwnedProfile(Inventory inventory, int level, SpecialWeaponFamily family,
                                              out SpecialWeaponProfile profile)
        {
            return TryGetHighestOwnedProfile(inventory, level, (SpecialWeaponFamily?)family, out profile);
        }

        /// <summary>
        /// Scans in list order, and on an equal Tier the earlier profile wins because only a
        /// strictly higher Tier replaces it. Null entries and blank item IDs are skipped, and a
        /// null inventory or list returns false.
        /// </summary>
        private bool TryGetHighestOwnedProfile(Inventory inventory, int level,
                                               SpecialWeaponFamily? family, out SpecialWeaponProfile profile)
        {
            profile = null;
            if (inventory == null || profiles == null)
                return false;

            for (int i = 0; i < profiles.Count; i++)
            {
                SpecialWeaponProfile candidate = profiles[i];
                if (candidate == null || (level != AnyLevel && candidate.Level != level) ||
                    (family.HasValue && candidate.Family != family.Value))
                    continue;

                string itemID = candidate.GetItemID();
                // A profile counts as owned when InventoryContains returns at least one match for
                // its item ID.
                if (string.IsNullOrWhiteSpace(itemID) || inventory.InventoryContains(itemID).Count == 0)
                    continue;

                if (profile == null || candidate.Tier > profile.Tier)
                    profile = candidate;
            }

            return profile != null;
        }
    }
}
