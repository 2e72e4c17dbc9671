using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// One weighted row in the Inspector. Adding rows adds possible reward tiers
    /// without requiring a matching variable elsewhere in the project.
    /// </summary>
    [Serializable]
    public sealed class GoldenEnemyRewardBand
    {
        [SerializeField, Min(1)] private int minimumCoins = 100;
        [SerializeField, Min(1)] private int maximumCoins = 300;
        /// <summary>
        /// A weight of 0 keeps the row but gives it no chance.
        /// </summary>
        [SerializeField, Min(0)] private int weight = 80;
        /// <summary>
        /// Pickup counts are capped at 64 in the Inspector.
        /// </summary>
        [SerializeField, Range(1, 64)] private int minimumPickups = 12;
        [SerializeField, Range(1, 64)] private int maximumPickups = 24;

        public int MinimumCoins => minimumCoins;
        public int MaximumCoins => maximumCoins;
        public int Weight => weight;
        public int MinimumPickups => minimumPickups;
        public int MaximumPickups => maximumPickups;
    }
}
