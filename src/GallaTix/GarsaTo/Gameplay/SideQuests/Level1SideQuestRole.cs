namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Marker roles inside the reusable Level 1 anchor. The NPC branch aliases
    /// several anchors to these roles, allowing authored topology changes.
    /// </summary>
    public enum Level1SideQuestRole
    {
        /// <summary>
        /// OmaBasket is zero, so an unset role reads as it. Add roles at the end to keep existing
        /// values.
        /// </summary>
        OmaBasket,
        MarketSmall,
        MarketBulk,
        HerbPatch,
        Jacinto,
        TrailClueOne,
        TrailClueTwo,
        TrailClueThree,
        ToolCase,
        Roque,
        Elvira,
        Pantry,
        RepairBundleOne,
        RepairBundleTwo,
        FoodCrate,
        JournalBoard,
        ScrapSortingOne,
        ScrapSortingTwo
    }
}
