/*
 * Serializable entry pairing an inventory item and quantity with a weight; only weight has a
 * minimum.
 */
using System;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [Serializable]
    public class TrickChestItemReward
    {
        public InventoryItem item;
        public int quantity = 1;
        [Min(0)] public int weight = 1;
    }
}
