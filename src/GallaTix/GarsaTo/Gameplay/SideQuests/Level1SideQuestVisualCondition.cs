namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Gates reusable Level 1 visuals by concrete story facts instead of raw
    /// branch-local state, keeping every mission arc visually coordinated.
    /// </summary>
    public enum Level1SideQuestVisualCondition
    {
        /// <summary>
        /// MealCompleted is zero, so an unset condition gates on it. Append new conditions at the
        /// end to keep existing values.
        /// </summary>
        MealCompleted,
        ToolCaseAvailable,
        ToolsReturned,
        PantryDamaged,
        PantryRepaired,
        PantryStocked,
        HerbsAvailable,
        RepairOneAvailable,
        RepairTwoAvailable,
        FoodCrateAvailable,
        ClueOneAvailable,
        ClueTwoAvailable,
        ClueThreeAvailable,
        PantryNeedsAction
    }
}
