namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Type-safe action identifiers exposed by Level 1 side-quest anchors and
    /// consumed by the NPC's reader. Keeping these semantic removes slot drift.
    /// </summary>
    public enum Level1SideQuestAction
    {
        /// <summary>
        /// Grouped by arc: meal, then tools, then pantry, then claims and scrap sorting. Numbers
        /// follow position, so add new actions at the end to keep existing values.
        /// </summary>
        AcceptMeal,
        BuySmallFlour,
        BuyBeans,
        BuyWater,
        BuyBulkFlour,
        RefundMealPurchases,
        GatherHerbs,
        DeliverMeal,
        AcceptTools,
        InspectClueOne,
        InspectClueTwo,
        InspectClueThree,
        RetrieveCase,
        SellCase,
        BuyBackCase,
        WorkForCase,
        ReturnCase,
        AcceptPantry,
        InspectPantry,
        CollectRepairOne,
        CollectRepairTwo,
        CollectFood,
        RepairPantry,
        FillUnrepairedPantry,
        RecoverPantryStock,
        CompletePantry,
        ClaimMealReward,
        ClaimToolsReward,
        ClaimPantryReward,
        SortScrapOne,
        SortScrapTwo
    }
}
