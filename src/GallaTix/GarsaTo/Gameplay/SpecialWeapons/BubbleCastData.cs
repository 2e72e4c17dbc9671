using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    /// <summary>
    /// Resolved bubble special-attack parameters. The base, class, upgrade, and spell layers combine
    /// into independent windows so each bubble can visibly deal a different amount of damage.
    /// </summary>
    public struct BubbleCastData
    {
        public float MinDamage;
        public float MaxDamage;
        public float CritChance;
        public float CritMultiplier;
        /// <summary>
        /// Hit counts are whole numbers.
        /// </summary>
        public int MinHits;
        public int MaxHits;
        public float MinScale;
        public float MaxScale;
        public float Lifetime;
        public float SeekRadius;
        /// <summary>
        /// A zero mask selects no layers, so a default instance targets nothing.
        /// </summary>
        public LayerMask TargetLayerMask;
    }
}
