/*
 * Drone special-attack parameters bundled as one value: damage and crit, lifetime and health,
 * movement radii, firing timing, and target and obstacle layer masks.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    public struct DroneCastData
    {
        public float MinDamage;
        public float MaxDamage;
        public float CritChance;
        public float CritMultiplier;
        public bool CritChainsShot;
        public float Lifetime;
        public float SelfDestructWarning;
        public float MaxHealth;
        public float DetectionRadius;
        public float OrbitRadius;
        public float LeashRadius;
        public float StandoffDistance;
        public float FollowSpeed;
        public float FireInterval;
        public float FirstShotDelay;
        public float WindupDuration;
        public float ShotTravelDuration;
        public float MaxShotDistance;
        /// <summary>
        /// Targets and blockers use separate masks, so each can be configured independently.
        /// </summary>
        public LayerMask TargetLayerMask;
        public LayerMask ObstacleLayerMask;
    }
}
