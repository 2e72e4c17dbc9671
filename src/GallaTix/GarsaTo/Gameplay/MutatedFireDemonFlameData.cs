using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// External resource payload for an enemy-owned flame. Values stay behind this
    /// small semantic DTO instead of coupling enemy behaviours to the player's WeaponData.
    /// </summary>
    public struct MutatedFireDemonFlameData
    {
        /// <summary>
        /// Mirrors FlameCastData without crit chance and multiplier, and adds invincibility and
        /// flicker durations; the two types are not interchangeable.
        /// </summary>
        public float MinDamage;
        public float MaxDamage;
        public float Range;
        public float NozzleWidth;
        public float TipWidth;
        public float DamageInterval;
        public float InvincibilityDuration;
        public float FlickerDuration;
        public float ExtendDuration;
        public float RetractDuration;
        public float LightIntensity;
        public float LightRadius;
        public Material FlameMaterial;
        public AudioClip LoopClip;
        public LayerMask PlayerLayerMask;
        public LayerMask ObstacleLayerMask;
    }
}
