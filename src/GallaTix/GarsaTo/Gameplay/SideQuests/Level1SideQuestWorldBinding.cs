/*
 * Keeps one scene object's active state in step with the saved Level 1 side-quest progress. Each
 * binding loads the state, maps its chosen condition to a bool through Evaluate, optionally flips
 * it, and activates or deactivates Target to match. It refreshes when the service raises Changed
 * and also polls every half second, so the object catches up even when no event fires.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    // Shows or hides nearby scenery/objects from the authored Level 1 quest state.
    public sealed class Level1SideQuestWorldBinding : MonoBehaviour
    {
        public Level1SideQuestVisualCondition Condition;
        public GameObject Target;
        public bool Invert;
        /// <summary>
        /// Unscaled time at which Update may refresh again; it starts at zero, so the first Update
        /// refreshes at once.
        /// </summary>
        float _nextRefresh;

        /// <summary>
        /// The binding listens only while enabled, since OnDisable unsubscribes; the immediate
        /// Refresh sets the target as soon as the binding comes alive.
        /// </summary>
        void OnEnable()
        {
            Level1SideQuestService.Changed += Refresh;
            Refresh();
        }

        void OnDisable()
        {
            Level1SideQuestService.Changed -= Refresh;
        }

        void Update()
        {
            // Uses unscaled time so the half-second poll keeps running when Time.timeScale is
            // zero.
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }

            _nextRefresh = Time.unscaledTime + 0.5f;
            Refresh();
        }

        public void Refresh()
        {
            // A binding pointed at its own object is ignored, because deactivating it would
            // disable this component and stop its own updates.
            if (Target == null || Target == gameObject)
            {
                return;
            }

            var active = Evaluate(Level1SideQuestService.Load(), Condition);
            if (Invert)
            {
                active = !active;
            }

            // SetActive is called only on a real change, so the repeated polls leave an
            // already-correct target alone.
            if (Target.activeSelf != active)
            {
                Target.SetActive(active);
            }
        }

        public static bool Evaluate(Level1SideQuestState s, Level1SideQuestVisualCondition condition)
        {
            // Unknown conditions evaluate to false, which hides the target unless Invert is set.
            // PantryDamaged is the exact negation of PantryRepaired, and PantryStocked holds once
            // the pantry quest is done, or while it was filled early and the food has not been
            // recovered.
            switch (condition)
            {
                case Level1SideQuestVisualCondition.MealCompleted:
                    return s.mealCompleted;
                case Level1SideQuestVisualCondition.ToolCaseAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.ToolCase, s);
                case Level1SideQuestVisualCondition.ToolsReturned:
                    return s.toolsCompleted;
                case Level1SideQuestVisualCondition.PantryDamaged:
                    return !s.pantryRepaired;
                case Level1SideQuestVisualCondition.PantryRepaired:
                    return s.pantryRepaired;
                case Level1SideQuestVisualCondition.PantryStocked:
                    return s.pantryCompleted || (s.pantryFilledEarly && !s.foodRecovered);
                case Level1SideQuestVisualCondition.HerbsAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.HerbPatch, s);
                case Level1SideQuestVisualCondition.RepairOneAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.RepairBundleOne, s);
                case Level1SideQuestVisualCondition.RepairTwoAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.RepairBundleTwo, s);
                case Level1SideQuestVisualCondition.FoodCrateAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.FoodCrate, s);
                case Level1SideQuestVisualCondition.ClueOneAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.TrailClueOne, s);
                case Level1SideQuestVisualCondition.ClueTwoAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.TrailClueTwo, s);
                case Level1SideQuestVisualCondition.ClueThreeAvailable:
                    return Level1SideQuestRules.IsRoleAvailable(Level1SideQuestRole.TrailClueThree, s);
                case Level1SideQuestVisualCondition.PantryNeedsAction:
                    return Level1SideQuestRules.PantryNeedsAction(s);
                default:
                    return false;
            }
        }
    }
}
