/*
 * Player flame parameters as one value: damage and crit, reach and widths, tick interval, extend
 * and retract timing, light, material, audio and layer masks.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    /// <summary>
    /// Player-owned flame parameters after catalog, class, tattoo, and upgrade resolution.
    /// </summary>
    public struct FlameCastData
    {
        /// <summary>
        /// Unlike MutatedFireDemonFlameData, this adds crit fields and has no invincibility or
        /// flicker durations.
        /// </summary>
        public float MinDamage;
        public float MaxDamage;
        public float CritChance;
        public float CritMultiplier;
        public float Range;
        public float NozzleWidth;
        public float TipWidth;
        public float DamageInterval;
        public float ExtendDuration;
        public float RetractDuration;
        public float LightIntensity;
        public float LightRadius;
        public Material FlameMaterial;
        public AudioClip LoopClip;
        public LayerMask TargetLayerMask;
        public LayerMask ObstacleLayerMask;
    }
}
