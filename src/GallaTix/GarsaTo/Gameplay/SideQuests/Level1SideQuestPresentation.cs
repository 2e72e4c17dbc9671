/*
 * Holds the art and audio references for the level 1 side quests in one asset and looks icons up
 * from it. Both static lookups load the asset from Resources at SideQuests/Level1Presentation on
 * every call. They return null when the asset cannot be loaded, so callers must cope with a
 * missing sprite. RequirementIcon resolves a requirement key to a sprite by its name, and IconFor
 * maps a quest id to one of three quest icons.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    [CreateAssetMenu(menuName = "CashRPG/SideQuests/Level 1 Presentation")]
    public sealed class Level1SideQuestPresentation : ScriptableObject
    {
        public Sprite MealIcon;
        public Sprite ToolsIcon;
        public Sprite PantryIcon;
        /// <summary>
        /// Searched by sprite name only. Array order decides which sprite wins when two entries
        /// have the same name.
        /// </summary>
        public Sprite[] RequirementIcons;

        [Header("Puesto de Roque (Oma's errand)")]
        public Sprite RoqueStallLogo;

        [Tooltip("Display-only catalogue items. Their ItemIDs must match " +
                 "Level1SideQuestRules.MealOffers; they never enter the player inventory.")]
        public InventoryItem[] MealStoreItems;

        [Header("Buttons")]
        [Tooltip("Red exit button shared with the store and bank (Elements_11, 9-sliced). " +
                 "Used for \"Salir\".")]
        public Sprite ExitButtonSprite;

        [Header("Mission brief (store art)")]
        [Tooltip("Inset panel, 9-sliced (atlas_18).")]
        public Sprite BriefPanel;
        [Tooltip("Dark plaque for tabs, status chip and the next-step card (atlas_13).")]
        public Sprite BriefTab;
        [Tooltip("Highlight for the current step row (atlas_12).")]
        public Sprite BriefHighlight;
        [Tooltip("Burgundy location chip (atlas_19).")]
        public Sprite BriefChip;
        [Tooltip("Title plaque (atlas_17).")]
        public Sprite BriefTitle;
        [Tooltip("White rounded bar tinted for pips and the budget bar (atlas_6).")]
        public Sprite BriefBar;
        public Sprite CheckIcon;
        public Sprite CurrentStepIcon;
        public Sprite LockIcon;
        public Sprite CoinIcon;

        [Header("World pickups")]
        public AudioClip PickupClip;

        /// <summary>
        /// Returns null when no asset of this type exists at that Resources path.
        /// </summary>
        public static Level1SideQuestPresentation Load()
        {
            return Resources.Load<Level1SideQuestPresentation>("SideQuests/Level1Presentation");
        }

        /// <summary>
        /// Tries these in order: a fixed sprite name for the two special keys, then a sprite named
        /// key plus "_Icon", then one named exactly key. If a special key's fixed sprite is absent,
        /// the search falls through to the generic name rules rather than returning null.
        /// </summary>
        public static Sprite RequirementIcon(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            Level1SideQuestPresentation data = Load();
            if (data == null || data.RequirementIcons == null)
            {
                return null;
            }

            if (key == "ScrapPile")
            {
                // The first non-null sprite with the matching name is returned, and null entries
                // in the array are skipped.
                foreach (Sprite candidate in data.RequirementIcons)
                {
                    if (candidate != null && candidate.name == "MutatedGreenDemon_Projectile_ScrapBundle")
                    {
                        return candidate;
                    }
                }
            }

            if (key == "RepairBundle")
            {
                foreach (Sprite candidate in data.RequirementIcons)
                {
                    if (candidate != null && candidate.name == "SS_RAW_LVL1_FarmTasks_packed_26")
                    {
                        return candidate;
                    }
                }
            }

            foreach (Sprite candidate in data.RequirementIcons)
            {
                if (candidate != null && candidate.name == key + "_Icon")
                {
                    return candidate;
                }
            }

            foreach (Sprite candidate in data.RequirementIcons)
            {
                if (candidate != null && candidate.name == key)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Any id other than the meal and tools ids, null included, gets PantryIcon. It reads the
        /// asset through the same Resources path as Load.
        /// </summary>
        public static Sprite IconFor(string questId)
        {
            Level1SideQuestPresentation data = Resources.Load<Level1SideQuestPresentation>(
                "SideQuests/Level1Presentation");
            if (data == null)
            {
                return null;
            }

            if (questId == "sq_l1_oma_meal")
            {
                return data.MealIcon;
            }

            if (questId == "sq_l1_tool_case")
            {
                return data.ToolsIcon;
            }

            return data.PantryIcon;
        }

    }
}
