using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Audio;
using UnityEngine;
using MoreMountains.TopDownEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    /// <summary>
    /// Runtime behaviour of one deployed micro-drone. Four jobs:
    ///
    /// - Pick a target: a damageable enemy inside the drone's detection radius.
    /// - Hold a spot: stand off the target when it has one, orbit its owner when it doesn't. A hard
    ///   leash keeps it from drifting away even when the target is far off.
    /// - Fire: an instant bolt along a straight line at the target, from a wind-up. Instant damage
    ///   (not projectiles), so the drone's shots are readable and pixel perfect.
    /// - Self-destruct: when its lifetime runs out the drone dies, routed through the same
    ///   Health death path the player and enemies use.
    ///
    /// Everything it does runs through data fixed at Initialize time.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("CashRPG/Weapons/Special Drone Companion")]
    public class SpecialDroneCompanion : MonoBehaviour
    {
        private enum AttackState
        {
            Idle,
            Windup,
            /// <summary>The bolt's visible travel along the shot line; damage resolves when it lands.</summary>
            Travel,
            /// <summary>Brief hold after impact so the bolt reads before the laser fades.</summary>
            Recover
        }

        /// <summary>Length of the visible bolt travelling along the shot line.</summary>
        [Tooltip("Length of the visible bolt travelling along the shot line.")]
        [SerializeField] private float shotSegmentLength = 0.75f;

        /// <summary>How long the bolt stays on screen after it lands.</summary>
        [Tooltip("How long the bolt stays on screen after it lands.")]
        [SerializeField] private float shotHoldDuration = 0.05f;

        /// <summary>Cast width of the shot. Wider is more forgiving against small colliders.</summary>
        [Tooltip("Cast width of the shot. Wider is more forgiving against small colliders.")]
        [SerializeField] private float shotCastRadius = 0.12f;

        [Range(0f, 1f)] [SerializeField] private float shotVolume = 0.7f;

        [Header("Motion")]
        /// <summary>How fast the drone turns toward its desired position. Higher = less floaty.</summary>
        [Tooltip("How fast the drone turns toward its desired position. Higher = less floaty.")]
        [SerializeField] private float steeringSharpness = 6f;

        /// <summary>How often the drone re-scans for a target.</summary>
        [Tooltip("How often the drone re-scans for a target.")]
        [SerializeField] private float retargetInterval = 0.25f;

        [SerializeField] private bool separateFromOtherDrones = true;
        [SerializeField] private float droneSeparationRadius = 1.1f;
        [SerializeField] private float droneSeparationStrength = 1.2f;

        /// <summary>
        /// Live companions, so a new drone can steer apart from the ones already deployed.
        /// Static is deliberate: it spans owners. Drones add themselves when enabled and
        /// remove themselves when disabled.
        /// </summary>
        static readonly List<SpecialDroneCompanion> Deployed = new List<SpecialDroneCompanion>();

        readonly RaycastHit2D[] _shotHits = new RaycastHit2D[8];
        static readonly Collider2D[] SearchBuffer = new Collider2D[32];

        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private SpecialDroneVisuals visuals;
        [SerializeField] private PlayerAllyTarget allyTarget;

        [Header("Laser")]
        [SerializeField] private LineRenderer laserLine;
        [SerializeField] private Transform     laserOrigin;
        [SerializeField] private AudioClip     shotClip;

        public float SecondsRemaining => _initialized ? Mathf.Max(0f, _expireTime - Time.time) : 0f;
        public bool IsAlive => _initialized && !_dying;

        DroneCastData _data;
        GameObject _owner;
        Transform _ownerTransform;
        CharacterOrientation2D _ownerOrientation;
        Action<SpecialDroneCompanion> _finished;
        Transform _target;
        Vector2 _velocity;
        Vector2 _pendingPosition;
        float _pendingFixedTime = -1f;
        float _orbitPhase;
        float _expireTime;
        float _nextRetargetTime;
        float _nextShotTime;
        AttackState _attackState = AttackState.Idle;
        float _stateEnterTime;
        Vector2 _shotOrigin;
        Vector2 _shotEnd;
        Vector2 _shotDirection;
        RaycastHit2D _shotHit;
        bool _initialized;
        bool _warned;
        bool _dying;
        bool _finishedSent;

        void Reset()
        {
            health = GetComponent<Health>();
            body = GetComponent<Rigidbody2D>();
            visuals = GetComponent<SpecialDroneVisuals>();
            allyTarget = GetComponent<PlayerAllyTarget>();
            laserLine = GetComponentInChildren<LineRenderer>(true);
            laserOrigin = transform;
        }

        void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            if (body == null) body = GetComponent<Rigidbody2D>();
            if (visuals == null) visuals = GetComponent<SpecialDroneVisuals>();
            if (allyTarget == null) allyTarget = GetComponent<PlayerAllyTarget>();

            if (laserOrigin == null) laserOrigin = transform;
            if (laserLine != null)
            {
                laserLine.useWorldSpace = true;
                laserLine.positionCount = 2;
                laserLine.enabled = false;
            }
        }

        void OnEnable()
        {
            // The Contains check prevents duplicate entries if OnEnable runs again without a
            // matching OnDisable.
            if (!Deployed.Contains(this)) Deployed.Add(this);
            if (health != null)
            {
                health.OnHit += HandleHit;
                health.OnDeath += HandleDeath;
            }
        }

        void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDeath -= HandleDeath;
            }

            Deployed.Remove(this);
            // Disabling or destroying the drone without a death still reports it finished.
            // NotifyFinished sends at most once.
            NotifyFinished();
        }

        public void Initialize(DroneCastData data, GameObject owner, Action<SpecialDroneCompanion> finished)
        {
            _data = data;
            _owner = owner;
            _ownerTransform = owner != null ? owner.transform : null;
            _ownerOrientation = ResolveOwnerOrientation(owner);
            _finished = finished;
            _initialized = true;
            _finishedSent = false;
            _warned = false;
            _dying = false;

            // Lifetime is floored at one second, so a zero or negative value still gives the drone
            // a brief life instead of self-destructing on its first Update.
            _expireTime = Time.time + Mathf.Max(1f, data.Lifetime);
            _orbitPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            _nextShotTime = Time.time + Mathf.Max(0f, data.FirstShotDelay);

            if (allyTarget != null) allyTarget.SetOwner(owner);

            if (health != null && data.MaxHealth > 0f)
            {
                health.InitialHealth = data.MaxHealth;
                health.MaximumHealth = data.MaxHealth;
                health.ResetHealthToMaxHealth();
            }

            if (visuals != null) visuals.PlaySpawn();

            AcquireTarget();
        }

        void Update()
        {
            if (!_initialized) return;
            // The death effect may animate for a while, but the drone must already be inert:
            // no re-targeting, no further shots, no more warnings.
            if (_dying) return;

            // Lifetime runs before targeting and movement, so the frame the drone expires it
            // neither steers nor starts a shot.
            TickLifetime();
            // TickLifetime can set _dying through SelfDestruct, so this is checked again before
            // the rest of the frame runs.
            if (_dying) return;

            if (Time.time >= _nextRetargetTime) AcquireTarget();

            TickMovement();
            TickAttack();

            if (visuals != null) visuals.Tick(_velocity, _target, ResolveIdleFacing());
        }

        /// <summary>
        /// The owner's facing, resolved once - the orientation ability may sit on a parent
        /// character object rather than on the object the drone is spawned from, so
        /// GetComponentInChildren alone can miss it.
        /// </summary>
        static CharacterOrientation2D ResolveOwnerOrientation(GameObject owner)
        {
            if (owner == null) return null;

            var character = owner.GetComponentInParent<Character>();
            if (character != null)
            {
                var orientation = character.FindAbility<CharacterOrientation2D>();
                if (orientation != null) return orientation;
            }

            return owner.GetComponentInChildren<CharacterOrientation2D>(true);
        }

        /// <summary>
        /// The owner's facing, which is what the drone should face while idle. Its own movement
        /// direction stays the fallback for when the owner's orientation can't be resolved.
        /// </summary>
        Vector2 ResolveIdleFacing()
        {
            if (_ownerOrientation != null)
                return _ownerOrientation.IsFacingRight ? Vector2.right : Vector2.left;

            return _velocity.sqrMagnitude > 0.01f ? _velocity : Vector2.zero;
        }

        void TickLifetime()
        {
            float remaining = _expireTime - Time.time;

            // The warning plays once per Initialize. If SelfDestructWarning is at least Lifetime,
            // it plays on the first frame.
            if (!_warned && remaining <= _data.SelfDestructWarning)
            {
                _warned = true;
                if (visuals != null) visuals.PlayLowPowerWarning();
            }

            if (remaining <= 0f) SelfDestruct();
        }

        /// <summary>
        /// Deliberately simple and symmetric with enemy deaths: HandleDeath is also the subscriber
        /// to Health.OnDeath, so an external kill and a self-destruct end up identical.
        /// </summary>
        void SelfDestruct()
        {
            if (_dying) return;

            // Health.Kill is only reached while health is above zero. With no Health, or Health
            // already at zero, HandleDeath is called directly so the drone still dies.
            if (health != null && health.CurrentHealth > 0f)
            {
                // Go through Health.Kill rather than calling HandleDeath directly, so every
                // death flows through one path.
                health.Kill();
            }
            else
            {
                HandleDeath();
            }
        }

        void TickMovement()
        {
            if (_ownerTransform == null) return;

            // A MovePosition issued since the last physics step has not reached the transform yet.
            Vector2 selfPosition = body != null && _pendingFixedTime == Time.fixedTime ? _pendingPosition : (Vector2)transform.position;
            Vector2 ownerPosition = _ownerTransform.position;

            Vector2 desired;
            if (_target != null)
            {
                Vector2 targetPosition = _target.position;

                Vector2 approach = selfPosition - targetPosition;
                // When the drone sits exactly on the target, normalizing a zero vector gives no
                // direction. Standing off straight above the target keeps the desired point
                // defined.
                if (approach.sqrMagnitude <= 0.0001f) approach = Vector2.up;

                desired = targetPosition + approach.normalized * Mathf.Max(0.1f, _data.StandoffDistance);

                // The leash overrides everything: a drone chasing a far-off target must not wander
                // off and leave its owner, which defeats the whole point of a companion.
                desired = ClampToLeash(desired, ownerPosition, _data.LeashRadius);
            }
            else
            {
                // The orbit turns at one radian per second, so one lap around the owner takes
                // about 6.3 seconds.
                _orbitPhase += Time.deltaTime * 1f;
                Vector2 offset = new Vector2(Mathf.Cos(_orbitPhase), Mathf.Sin(_orbitPhase)) * Mathf.Max(0.1f, _data.OrbitRadius);
                desired = ownerPosition + offset;
            }

            // Separation runs after the leash clamp, so its push can move the desired point
            // slightly past LeashRadius.
            if (separateFromOtherDrones) desired = ApplySeparation(selfPosition, desired);

            // Arrive-style: full speed when far, slows to a stop near the desired point, so the
            // drone doesn't oscillate around it.
            Vector2 toDesired = desired - selfPosition;
            // Arrive velocity is the whole gap covered in one frame, capped at FollowSpeed. Near
            // the point it shrinks with the gap, so the drone eases in instead of overshooting.
            // Example: gap 0.05 at 60 fps asks for 3 units/s, under a FollowSpeed of 8.
            Vector2 arriveVelocity = toDesired.sqrMagnitude > 0.0001f
                ? Vector2.ClampMagnitude(toDesired / Mathf.Max(0.01f, Time.deltaTime), _data.FollowSpeed)
                : Vector2.zero;

            // Time-based exponential lerp, so steering reads the same at any frame rate.
            _velocity = Vector2.Lerp(_velocity, arriveVelocity, 1f - Mathf.Exp(-steeringSharpness * Time.deltaTime));

            Vector2 next = selfPosition + _velocity * Time.deltaTime;

            if (body != null) { _pendingPosition = next; _pendingFixedTime = Time.fixedTime; body.MovePosition(next); }
            else transform.position = next;
        }

        static Vector2 ClampToLeash(Vector2 position, Vector2 anchor, float leash)
        {
            Vector2 offset = position - anchor;
            // The leash is floored at 0.1, so a zero or negative LeashRadius pins the point close
            // to the owner instead of dividing by nothing.
            float max = Mathf.Max(0.1f, leash);

            if (offset.sqrMagnitude <= max * max) return position;
            return anchor + offset.normalized * max;
        }

        /// <summary>
        /// Spring-like push away from every other deployed drone that's inside the separation
        /// radius, so companions spread out instead of bunching on top of each other.
        /// </summary>
        Vector2 ApplySeparation(Vector2 currentPosition, Vector2 desiredPosition)
        {
            for (int i = 0; i < Deployed.Count; i++)
            {
                var other = Deployed[i];
                if (other == null || other == this) continue;

                Vector2 fromOther = currentPosition - (Vector2)other.transform.position;
                float distance = fromOther.magnitude;
                if (distance >= droneSeparationRadius) continue;

                // Two drones in the same spot have no direction between them, so a random one is
                // picked to break the tie.
                Vector2 direction = distance > 0.0001f
                    ? fromOther / distance
                    : UnityEngine.Random.insideUnitCircle.normalized;

                // The push is linear: full strength when the drones touch and zero at the radius
                // edge. Example: with radius 1.1, distance 0.55 gives weight 0.5, a push of 0.6 at
                // strength 1.2.
                float weight = (droneSeparationRadius - distance) / droneSeparationRadius;
                desiredPosition += direction * (weight * droneSeparationStrength);
            }

            return desiredPosition;
        }

        /// <summary>
        /// Closest damageable enemy inside the detection radius. Range is checked from the drone,
        /// not the player, so a drone can engage a target near it even while the player is
        /// across the room.
        /// </summary>
        void AcquireTarget()
        {
            // The next scan is scheduled before the early return, so keeping a target still waits
            // a full interval. The interval is floored at 0.05 seconds, so a zero setting doesn't
            // scan every frame.
            _nextRetargetTime = Time.time + Mathf.Max(0.05f, retargetInterval);

            // Keep the current target while it's still valid - switching every re-scan makes the
            // drone twitch and restarts the wind-up too often to ever land a shot.
            if (_target != null && IsTargetStillValid(_target)) return;

            _target = null;

            var filter = new ContactFilter2D { useLayerMask = true, layerMask = _data.TargetLayerMask, useTriggers = true };
            // SearchBuffer is static and shared by every drone. It is filled and read inside this
            // call only. Colliders past its 32 slots are ignored.
            int count = Physics2D.OverlapCircle(transform.position, _data.DetectionRadius, filter, SearchBuffer);

            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var collider = SearchBuffer[i];
                if (collider == null) continue;
                // The candidate check below compares squared distances, so taking no square root
                // doesn't change the order.
                if (collider.transform.IsChildOf(transform)) continue;     // skip the drone's own parts
                if (!SpecialWeaponDamageRouter.IsDamageableEnemy(collider.gameObject)) continue;

                Transform candidate = SpecialWeaponDamageRouter.ResolveTargetTransform(collider.gameObject);
                if (candidate == null) continue;

                float distance = ((Vector2)candidate.position - (Vector2)transform.position).sqrMagnitude;
                if (distance >= best) continue;

                best = distance;
                _target = candidate;
            }
        }

        bool IsTargetStillValid(Transform target)
        {
            if (target == null || !target.gameObject.activeInHierarchy) return false;
            if (!SpecialWeaponDamageRouter.IsDamageableEnemy(target.gameObject)) return false;

            // The range check is inclusive here, matching the overlap that found the target, so a
            // target sitting on the edge isn't dropped.
            return Vector2.Distance(transform.position, target.position) <= _data.DetectionRadius;
        }

        void TickAttack()
        {
            switch (_attackState)
            {
                case AttackState.Idle:
                    if (_target != null && Time.time >= _nextShotTime)
                        EnterAttackState(AttackState.Windup);
                    break;

                case AttackState.Windup:
                    if (_target == null)
                    {
                        EnterAttackState(AttackState.Idle);
                        break;
                    }

                    if (Time.time - _stateEnterTime < _data.WindupDuration) break;

                    // When the target is unreachable, or sits on the laser origin, the shot is
                    // abandoned and the full FireInterval cooldown applies. No bolt plays and no
                    // sound is made.
                    if (!TryBuildShot())
                    {
                        _nextShotTime = Time.time + _data.FireInterval;
                        EnterAttackState(AttackState.Idle);
                        break;
                    }

                    GameplaySfx.PlayAt(shotClip, transform.position, shotVolume);
                    EnterAttackState(AttackState.Travel);
                    // The segment is drawn at zero the same frame, so the LineRenderer never shows
                    // positions left over from the previous shot.
                    UpdateShotSegment(0f);
                    break;

                case AttackState.Travel:
                    float duration = Mathf.Max(0.01f, _data.ShotTravelDuration);
                    float travel01 = (Time.time - _stateEnterTime) / duration;

                    UpdateShotSegment(Mathf.Clamp01(travel01));

                    // Impact resolves on the first frame where travel reaches 1. If the frame is
                    // late, the bolt still draws clamped at the end point.
                    if (travel01 < 1f) break;

                    ResolveShotImpact();
                    EnterAttackState(AttackState.Recover);
                    break;

                case AttackState.Recover:
                    if (Time.time - _stateEnterTime < shotHoldDuration) break;
                    SetLaserVisible(false);
                    EnterAttackState(AttackState.Idle);
                    break;
            }
        }

        void EnterAttackState(AttackState state)
        {
            _attackState = state;
            _stateEnterTime = Time.time;
        }

        /// <summary>
        /// Resolves the shot's origin, direction and impact point. The direction never turns
        /// mid-flight - it's fixed the moment the wind-up ends, so the bolt can't curve into
        /// anything new.
        /// </summary>
        bool TryBuildShot()
        {
            if (_target == null || laserOrigin == null) return false;

            _shotOrigin = laserOrigin.position;

            Vector2 toTarget = (Vector2)_target.position - _shotOrigin;
            if (toTarget.sqrMagnitude <= 0.001f) return false;

            _shotDirection = toTarget.normalized;
            _shotHit = FindShotHit(_shotOrigin, _shotDirection);
            // The shot ends at the first hit, whether an obstacle or an enemy. With no hit it runs
            // to MaxShotDistance.
            _shotEnd = _shotHit.collider != null
                ? _shotHit.point
                : _shotOrigin + _shotDirection * Mathf.Max(0f, _data.MaxShotDistance);

            return true;
        }

        RaycastHit2D FindShotHit(Vector2 origin, Vector2 direction)
        {
            // Obstacles are part of the cast so walls stop the bolt. Only the nearest hit counts,
            // so a wall in front of an enemy takes the shot.
            int mask = (int)_data.TargetLayerMask | (int)_data.ObstacleLayerMask;
            int count = Physics2D.CircleCastNonAlloc(origin, Mathf.Max(0.01f, shotCastRadius), direction, _shotHits, Mathf.Max(0f, _data.MaxShotDistance), mask);

            RaycastHit2D best = default;
            float lowestDistance = float.PositiveInfinity;

            for (int i = 0; i < count; i++)
            {
                RaycastHit2D hit = _shotHits[i];
                if (hit.collider == null) continue;
                // CircleCastNonAlloc results may not come sorted, so the nearest hit is picked by
                // distance. The drone's own colliders are skipped.
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.distance >= lowestDistance) continue;

                lowestDistance = hit.distance;
                best = hit;
            }

            return best;
        }

        void ResolveShotImpact()
        {
            UpdateShotSegment(1f);

            // A CritChance of zero or less never crits, and a value of 1 or more always does,
            // because Random.value stays within 0..1.
            bool crit = _data.CritChance > 0f && UnityEngine.Random.value < _data.CritChance;
            float baseDamage = UnityEngine.Random.Range(_data.MinDamage, _data.MaxDamage);
            // A CritMultiplier below 1 is raised to 1, so a crit never deals less than the base
            // roll. Example: base 10 with multiplier 2.5 deals 25.
            float finalDamage = crit ? baseDamage * Mathf.Max(1f, _data.CritMultiplier) : baseDamage;

            // TryDamage runs only when the cast hit a collider, so a shot that reached
            // MaxShotDistance without a hit deals nothing and can't start a crit chain.
            bool dealt = _shotHit.collider != null
                && SpecialWeaponDamageRouter.TryDamage(_shotHit.collider.gameObject, finalDamage, crit, _owner);

            // A landed crit fires again at once when the cast allows crit chaining, so the drone
            // keeps hammering until it stops landing crits; otherwise the normal cooldown applies.
            _nextShotTime = dealt && crit && _data.CritChainsShot
                ? Time.time
                : Time.time + Mathf.Max(0.05f, _data.FireInterval);
        }

        void UpdateShotSegment(float travel01)
        {
            if (laserLine == null) return;

            Vector2 segment = _shotEnd - _shotOrigin;
            float length = segment.magnitude;
            if (length <= 0.001f)
            {
                SetLaserVisible(false);
                return;
            }

            Vector2 direction = segment / length;
            float head = length * Mathf.Clamp01(travel01);

            // A short segment trailing the head, rather than a beam that stretches all the way out
            // and snaps at its end - it reads as a fired bolt.
            float tail = Mathf.Max(0f, head - Mathf.Max(0.01f, shotSegmentLength));

            laserLine.SetPosition(0, _shotOrigin + direction * tail);
            laserLine.SetPosition(1, _shotOrigin + direction * head);
            SetLaserVisible(head > 0.001f);
        }

        void SetLaserVisible(bool visible)
        {
            if (laserLine != null) laserLine.enabled = visible;
        }

        void HandleHit()
        {
            if (_dying || visuals == null) return;
            visuals.PlayHitReaction();
        }

        void HandleDeath()
        {
            if (_dying) return;

            _dying = true;
            _target = null;
            _velocity = Vector2.zero;
            SetLaserVisible(false);

            // Without visuals, nothing else would remove the object, so it is destroyed here. With
            // visuals, removal is left to PlayDeath.
            if (visuals != null) visuals.PlayDeath();
            else Destroy(gameObject);

            NotifyFinished();
        }

        void NotifyFinished()
        {
            // The callback is cleared before it is invoked, so a re-entrant call, such as the
            // handler disabling this drone, can't invoke it twice.
            if (_finishedSent || !_initialized) return;

            _finishedSent = true;
            var finished = _finished;
            _finished = null;
            finished?.Invoke(this);
        }

        void OnDrawGizmosSelected()
        {
            // _data is only set by Initialize, so the radii shown before that would be
            // meaningless.
            if (!_initialized) return;

            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(transform.position, _data.DetectionRadius);

            if (_ownerTransform != null)
            {
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireSphere(_ownerTransform.position, _data.LeashRadius);
            }
        }
    }
}
