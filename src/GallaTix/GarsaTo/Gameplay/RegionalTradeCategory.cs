using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Stable semantic categories for regional exchange. They intentionally
    /// describe economic function rather than a place on the road.
    /// </summary>
    public enum RegionalTradeCategory
    {
        /// <summary>
        /// DryMaterials is zero; append new categories so existing numeric values stay put.
        /// </summary>
        DryMaterials,
        FreshFoodAndSeeds,
        MarineResources,
        WaterAndCooling,
        VolcanicMaterials,
        BotanicalCatalysts
    }
}
