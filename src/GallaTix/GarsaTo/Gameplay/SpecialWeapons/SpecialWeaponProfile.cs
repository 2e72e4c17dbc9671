/*
 * Holds the authored settings for one special weapon of a given family and tier. Inspector headers
 * group the fields into identity, MP cost, spawn, bubble, damage, drone, drone shot and fire
 * values. Nearly every member is a plain serialized field whose Min attribute keeps inspector
 * input in range, and the tooltips state how gameplay reads each value. GetItemID is the only
 * logic: it prefers the linked inventory item's ID and falls back to the typed string.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [System.Serializable]
    public class SpecialWeaponProfile
    {
        public string DisplayName;

        /// <summary>
        /// The item reference wins; UnlockItemID is only used when the item is missing or its ID is
        /// blank (see GetItemID).
        /// </summary>
        public InventoryItem UnlockItem;
        public string UnlockItemID;

        public SpecialWeaponFamily Family;

        /// <summary>
        /// Min only clamps values entered in the inspector; values assigned from code are not
        /// limited by it.
        /// </summary>
        [Min(0)]
        [Tooltip("Tier 0 is the base weapon handed over by the unlock NPC.")]
        public int Tier;

        [Min(1)]
        public int Level = 2;

        [Header("MP cost")]
        [Min(1f)]
        [Tooltip(
            "Absolute MP one activation needs: a bubble cast or a drone deployment spends this instantly; for fire it is the ignition minimum the pool must " +
            "hold before the flame lights (the burn then drains MpDrainPerSecond). Regen is a player stat on CharacterSpecialWeaponAbility, never authored here.")]
        public float MpCostPerCast = 100f;

        [Min(0f)]
        [Tooltip("Fire only: MP drained per second while the flame is lit. Seconds of flame per full pool = MaxMP / this. 0 for instant-cost families.")]
        public float MpDrainPerSecond;

        [Tooltip("Drone family: freeze MP regen while a drone is deployed, so the recharge only starts once the drone is gone.")]
        public bool HoldRechargeWhileDeployed = true;

        [Header("Spawn")]
        public GameObject Prefab;

        [Header("Bubble")]
        [Min(1)]
        public int MinHitsPerBubble = 1;

        [Min(1)]
        public int MaxHitsPerBubble = 3;

        [Min(0.01f)]
        public float BubbleMinScale = 0.1f;

        [Min(0.01f)]
        public float BubbleMaxScale = 0.25f;

        public float SpreadAngle;

        [Tooltip("How far a bubble looks for an enemy to home in on.")]
        [Min(0.5f)]
        public float SeekRadius = 6f;

        [Min(0f)]
        [Tooltip("Legacy flat cooldown. Nothing shipping uses it any more — bubble, drone and fire all pace off the charge bar.")]
        public float Cooldown = 1f;

        [Min(0f)]
        public float Lifetime = 1f;

        [Min(1)]
        public int SpawnCount = 1;

        public float SpawnDistance = 0.45f;
        public Vector3 SpawnOffset = Vector3.zero;
        public bool ParentToCaster;

        public bool OverrideTargetLayerMask;
        public LayerMask TargetLayerMask;

        [Header("Damage")]
        [Min(0f)]
        public float MinDamage = 1f;

        [Min(0f)]
        public float MaxDamage = 1f;

        public bool RepeatDamageOverTime;

        [Min(1)]
        public int AmountOfRepeats = 3;

        [Min(0.01f)]
        public float DurationBetweenRepeats = 0.25f;

        public float InvincibilityDuration = 0.1f;
        public float HitboxRadius;

        [Tooltip("Blocks shots that would otherwise reach through scenery.")]
        public LayerMask DroneShotObstacleMask;

        [Header("Drone")]
        [Tooltip("Seconds the drone stays deployed before it self-destructs.")]
        [Min(1f)]
        public float DroneLifetime = 15f;

        [Tooltip("Smoke and sputtering propellers this many seconds before the self-destruct.")]
        [Min(0f)]
        public float DroneSelfDestructWarning = 2.5f;

        [Min(1f)]
        public float DroneMaxHealth = 6f;

        [Min(0.1f)]
        public float DroneDetectionRadius = 5f;

        [Tooltip("Idle orbit radius around the player when there is nothing to shoot.")]
        [Min(0.1f)]
        public float DroneOrbitRadius = 1.25f;

        [Tooltip("Leash: how far from the player the drone may drift toward a target. Raising this turns the drone into an auto-turret that clears rooms ahead of the player.")]
        [Min(0.5f)]
        public float DroneLeashRadius = 3.5f;

        [Tooltip("How close the drone hovers to the enemy it is shooting.")]
        [Min(0.1f)]
        public float DroneStandoffDistance = 1.6f;

        [Min(0.1f)]
        public float DroneFollowSpeed = 5f;

        public LayerMask DroneTargetLayerMask;

        [Header("Drone shot")]
        [Tooltip("Seconds between shots.")]
        [Min(0.05f)]
        public float DroneFireCooldown = 1.2f;

        [Min(0f)]
        public float DroneFirstShotDelay = 0.4f;

        [Min(0f)]
        public float DroneShotWindup = 0.3f;

        [Min(0.01f)]
        public float DroneShotTravelDuration = 0.18f;

        [Min(0.5f)]
        public float DroneShotMaxDistance = 6f;

        [Tooltip("A crit fires the next shot with no reload wait.")]
        public bool DroneCritChainsShot = true;

        [Min(1)]
        public int DroneShotsBeforeBreakdown = 3;

        [Min(0f)]
        public float DroneProjectileLifetime = 1.5f;

        [Header("Drone (legacy prototype)")]
        [Tooltip("Only used by SpecialDroneCompanionPrototype / PlayerDroneCompanion.")]
        public GameObject DroneProjectilePrefab;

        [Tooltip("Scenery that blocks the flame. Leave at Nothing and the flame burns through walls.")]
        public LayerMask FireObstacleMask;

        [Header("Fire")]
        [Min(0f)]
        [Tooltip(
            "Shortest burn one press produces, even on a tap. Stops the flame from strobing when the button is feathered, and is still charged against the pool through " +
            "MpDrainPerSecond. Keep MpCostPerCast ≈ MpDrainPerSecond × this, so igniting is never a promise the tank cannot keep.")]
        public float FireMinBurnSeconds = 0.25f;

        [Min(0.5f)]
        [Tooltip("How far the flame reaches, in world units, measured from the nozzle.")]
        public float FireRange = 2.2f;

        [Min(0.05f)]
        [Tooltip("Cone width in world units where the flame leaves the nozzle.")]
        public float FireNozzleWidth = 0.22f;

        /// <summary>
        /// With the defaults, the cone widens from 0.22 to 1 over a range of 2.2, about 0.35 units
        /// of width per unit of reach.
        /// </summary>
        [Min(0.05f)]
        [Tooltip("Cone width in world units at full reach. The spread between this and the nozzle width is what makes the flame read as a cone.")]
        public float FireTipWidth = 1f;

        [Min(0.05f)]
        [Tooltip("Seconds before the same enemy can be burned again. IA_BasicEnemy enforces its own 1s invincibility, so anything below 1s only speeds up Health-route enemies and bosses.")]
        public float FireDamageInterval = 0.6f;

        [Min(0.01f)]
        [Tooltip("Seconds for the flame to whip out from the nozzle to full reach.")]
        public float FireExtendDuration = 0.12f;

        [Min(0.01f)]
        [Tooltip("Seconds for the flame to burn off after the button is released or the tank runs dry.")]
        public float FireRetractDuration = 0.22f;

        [Tooltip("Per-tier material for the flame quad. Leave empty to keep whatever the prefab ships with.")]
        public Material FireMaterial;

        [Tooltip("Per-tier looping burn sound. Faded in over FireExtendDuration and out over FireRetractDuration, so it tracks the flame instead of snapping on and off.")]
        public AudioClip FireLoopClip;

        [Min(0f)]
        [Tooltip("Light2D intensity while the flame is at full reach. 0 leaves the prefab's light alone.")]
        public float FireLightIntensity = 1.1f;

        [Min(0f)]
        [Tooltip("Light2D outer radius while the flame is at full reach. 0 leaves the prefab's light alone.")]
        public float FireLightRadius = 3f;

        /// <summary>
        /// Returns the linked item's ID when the item exists and its ID is not blank; otherwise
        /// returns UnlockItemID as is, which may itself be null or empty.
        /// </summary>
        public string GetItemID()
        {
            if (UnlockItem != null && !string.IsNullOrWhiteSpace(UnlockItem.ItemID))
            {
                return UnlockItem.ItemID;
            }

            return UnlockItemID;
        }
    }
}
