/*
 * Drives a drone that orbits its owner, shoots at the nearest living target in range, and removes
 * itself after a set number of shots. Nothing runs until Initialize supplies the weapon profile,
 * owner and finished callback. After that, each Update follows the owner, picks a target, turns to
 * face it and then fires, so a shot uses the target chosen in the same frame. Both the spent shot
 * budget and the Health death event lead to NotifyFinished, which guards the callback so it fires
 * at most once per Initialize. Spawned projectiles get the owner and the profile's damage values.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [DisallowMultipleComponent]
    [AddComponentMenu("CashRPG/Weapons/Player Drone Companion")]
    public class PlayerDroneCompanion : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private Transform visualRoot;
        [SerializeField] private Transform firePoint;
        /// <summary>
        /// Gets the owner through SetOwner in Initialize.
        /// </summary>
        [SerializeField] private PlayerAllyTarget allyTarget;

        [Header("Defaults")]
        [SerializeField] private float orbitPhaseOffset;

        private SpecialWeaponProfile _profile;
        private GameObject _owner;
        /// <summary>
        /// Invoked by NotifyFinished with this drone and its profile, either on death or after the
        /// last shot.
        /// </summary>
        private System.Action<PlayerDroneCompanion, SpecialWeaponProfile> _finished;
        private Transform _target;
        /// <summary>
        /// Result buffer reused by the overlap query, so no array is allocated per scan. Only the
        /// first 24 colliders found in a scan are considered.
        /// </summary>
        private readonly Collider2D[] _targetHits = new Collider2D[24];
        private int _shotsRemaining;
        /// <summary>
        /// Time.time from which TryFire may shoot. Initialize sets it to the current time, so the
        /// first shot can go out as soon as a target exists.
        /// </summary>
        private float _nextShotTime;
        private bool _initialized;
        /// <summary>
        /// Keeps _finished from firing twice, for example when the drone dies after its last shot.
        /// </summary>
        private bool _finishedSent;

        /// <summary>
        /// Sets editor defaults. visualRoot takes the first child when there is one, otherwise this
        /// transform, and firePoint defaults to this transform.
        /// </summary>
        private void Reset()
        {
            health = GetComponent<Health>();
            body = GetComponent<Rigidbody2D>();
            visualRoot = transform.childCount > 0 ? transform.GetChild(0) : transform;
            firePoint = transform;
            allyTarget = GetComponent<PlayerAllyTarget>();
        }

        /// <summary>
        /// Fills references left unset in the inspector. visualRoot and firePoint fall back to this
        /// transform, while health, body and allyTarget may stay null and are checked before each
        /// use.
        /// </summary>
        private void Awake()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }

            if (visualRoot == null)
            {
                visualRoot = transform;
            }

            if (firePoint == null)
            {
                firePoint = transform;
            }

            if (allyTarget == null)
            {
                allyTarget = GetComponent<PlayerAllyTarget>();
            }
        }

        /// <summary>
        /// The OnDeath subscription is paired with the removal in OnDisable, so a disabled or
        /// destroyed drone leaves no handler on its Health.
        /// </summary>
        private void OnEnable()
        {
            if (health != null)
            {
                health.OnDeath += HandleDeath;
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnDeath -= HandleDeath;
            }
        }

        /// <summary>
        /// Must be called after spawning. Calling it again resets the shot budget and re-arms the
        /// finished callback.
        /// </summary>
        public void Initialize(
            SpecialWeaponProfile profile,
            GameObject owner,
            System.Action<PlayerDroneCompanion, SpecialWeaponProfile> finished)
        {
            _profile = profile;
            _owner = owner;
            _finished = finished;
            // Clamped to at least one shot. For example, a profile value of 0 still allows a
            // single shot before breakdown.
            _shotsRemaining = Mathf.Max(1, profile.DroneShotsBeforeBreakdown);
            _nextShotTime = Time.time;
            _initialized = true;
            _finishedSent = false;

            if (allyTarget != null)
            {
                allyTarget.SetOwner(owner);
            }

            // Only a positive DroneMaxHealth overrides the prefab's health; otherwise the Health
            // values set on the prefab stay.
            if (health != null && profile.DroneMaxHealth > 0f)
            {
                health.InitialHealth = profile.DroneMaxHealth;
                health.MaximumHealth = profile.DroneMaxHealth;
                health.ResetHealthToMaxHealth();
            }
        }

        private void Update()
        {
            // Waits for Initialize and stops acting once the owner has been destroyed.
            if (!_initialized || _owner == null || _profile == null)
            {
                return;
            }

            FollowOwner();
            AcquireTarget();
            FaceTarget();
            TryFire();
        }

        /// <summary>
        /// The orbit point circles the owner at one radian per second, about 6.3 s per lap, at
        /// DroneOrbitRadius floored at 0.1. For example, at angle 0 with radius 2 the point is
        /// owner + (2, 0). The drone moves toward it by at most DroneFollowSpeed * deltaTime per
        /// frame, so a low speed makes it trail the point.
        /// </summary>
        private void FollowOwner()
        {
            float angle = Time.time + orbitPhaseOffset;
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))
                * Mathf.Max(0.1f, _profile.DroneOrbitRadius);
            Vector3 desiredPosition = _owner.transform.position + (Vector3)offset;
            Vector3 nextPosition = Vector3.MoveTowards(
                transform.position,
                desiredPosition,
                _profile.DroneFollowSpeed * Time.deltaTime);

            // With a Rigidbody2D the move goes through MovePosition on the physics step; otherwise
            // the transform is set directly.
            if (body != null)
            {
                body.MovePosition(nextPosition);
            }
            else
            {
                transform.position = nextPosition;
            }
        }

        /// <summary>
        /// Keeps the current target while IsValidTarget holds. Otherwise it scans
        /// DroneDetectionRadius on DroneTargetLayerMask and picks the nearest collider with a
        /// living parent Health. If nothing qualifies, _target stays null, and FaceTarget and
        /// TryFire do nothing.
        /// </summary>
        private void AcquireTarget()
        {
            if (_target != null && IsValidTarget(_target))
            {
                return;
            }

            _target = null;
            ContactFilter2D filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _profile.DroneTargetLayerMask
            };

            int count = Physics2D.OverlapCircle(
                transform.position,
                _profile.DroneDetectionRadius,
                filter,
                _targetHits);
            // Compares squared distances, which rank candidates the same way as true distances
            // without a square root.
            float closest = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider2D candidate = _targetHits[i];
                if (candidate == null)
                {
                    continue;
                }

                Health candidateHealth = candidate.GetComponentInParent<Health>();
                if (candidateHealth == null || candidateHealth.CurrentHealth <= 0f)
                {
                    continue;
                }

                float distance = ((Vector2)candidateHealth.transform.position
                    - (Vector2)transform.position).sqrMagnitude;
                if (distance < closest)
                {
                    closest = distance;
                    // Stores the Health's transform rather than the collider's, so several
                    // colliders of one enemy resolve to the same target.
                    _target = candidateHealth.transform;
                }
            }
        }

        /// <summary>
        /// Checks the target transform's distance. The scan instead tests collider overlap, so an
        /// enemy whose collider reaches the circle while its transform lies outside fails here and
        /// is rescanned each frame.
        /// </summary>
        private bool IsValidTarget(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            Health targetHealth = target.GetComponentInParent<Health>();
            if (targetHealth == null || targetHealth.CurrentHealth <= 0f)
            {
                return false;
            }

            return Vector2.Distance(transform.position, target.position)
                <= _profile.DroneDetectionRadius;
        }

        /// <summary>
        /// Rotates visualRoot about Z so its local right axis points at the target. Offsets under
        /// about 0.03 units (squared length 0.001) are skipped because their angle is unstable.
        /// </summary>
        private void FaceTarget()
        {
            if (_target == null || visualRoot == null)
            {
                return;
            }

            Vector2 direction = (Vector2)(_target.position - visualRoot.position);
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            // Worked example: a target straight above gives direction (0, 1), which becomes 90
            // degrees.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            visualRoot.rotation = Quaternion.Euler(0f, 0f, angle);
        }

        /// <summary>
        /// Fires at most once per cooldown, with the cooldown floored at 0.05 s. For example, with
        /// 3 shots they fire at t, t+cd and t+2cd, and the drone finishes right after the third. A
        /// shot is counted even when no projectile prefab is set.
        /// </summary>
        private void TryFire()
        {
            if (_target == null || Time.time < _nextShotTime)
            {
                return;
            }

            FireAtTarget();
            _shotsRemaining--;
            _nextShotTime = Time.time + Mathf.Max(0.05f, _profile.DroneFireCooldown);

            if (_shotsRemaining <= 0)
            {
                FinishAndDestroy();
            }
        }

        private void FireAtTarget()
        {
            if (_profile.DroneProjectilePrefab == null)
            {
                return;
            }

            Vector2 direction = ((Vector2)_target.position - (Vector2)firePoint.position).normalized;
            // Turns the prefab's right axis along the shot direction.
            Quaternion rotation = Quaternion.FromToRotation(Vector3.right, direction);
            GameObject projectileObject = Instantiate(
                _profile.DroneProjectilePrefab,
                firePoint.position,
                rotation);

            // The true argument includes inactive children, so components on disabled parts of the
            // prefab are set up as well.
            foreach (DamageOnTouch damage in projectileObject.GetComponentsInChildren<DamageOnTouch>(true))
            {
                if (damage == null)
                {
                    continue;
                }

                damage.Owner = _owner;
                damage.MinDamageCaused = _profile.MinDamage;
                // MaxDamage is raised to MinDamage when it is lower, so the damage range never
                // inverts.
                damage.MaxDamageCaused = Mathf.Max(_profile.MinDamage, _profile.MaxDamage);
                damage.InvincibilityDuration = Mathf.Max(0f, _profile.InvincibilityDuration);
                damage.DamageDirectionMode = DamageOnTouch.DamageDirections.BasedOnScriptDirection;
                // Knockback pushes along the shot direction instead of away from the projectile's
                // own motion.
                damage.SetKnockbackScriptDirection(direction);
                // Without the override flag, the prefab's own TargetLayerMask stays in effect.
                if (_profile.OverrideTargetLayerMask)
                {
                    damage.TargetLayerMask = _profile.TargetLayerMask;
                }
            }

            foreach (Projectile projectile in projectileObject.GetComponentsInChildren<Projectile>(true))
            {
                if (projectile == null)
                {
                    continue;
                }

                projectile.SetOwner(_owner);
                // The flag is true when the shot heads right or straight up or down (x equal to
                // 0).
                projectile.SetDirection(direction, rotation, direction.x >= 0f);
            }

            // A non-positive lifetime leaves the projectile's removal to its own components.
            if (_profile.DroneProjectileLifetime > 0f)
            {
                Object.Destroy(projectileObject, _profile.DroneProjectileLifetime);
            }
        }

        /// <summary>
        /// Only reports the finish. Unlike FinishAndDestroy, it does not destroy the GameObject.
        /// </summary>
        private void HandleDeath()
        {
            NotifyFinished();
        }

        /// <summary>
        /// The callback runs while the drone still exists. Destroy takes effect at the end of the
        /// frame, and OnDisable then unsubscribes from OnDeath.
        /// </summary>
        private void FinishAndDestroy()
        {
            NotifyFinished();
            Object.Destroy(gameObject);
        }

        private void NotifyFinished()
        {
            if (_finishedSent)
            {
                return;
            }

            _finishedSent = true;
            _finished?.Invoke(this, _profile);
        }
    }
}
