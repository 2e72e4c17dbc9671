/*
 * Runs each bubble as a state machine ticked from Update. Drifting and Seeking steer toward a
 * desired velocity, Recoiling fades out a bounce after a hit, and Popping and Fading end in
 * destruction. Initialize must run first: it rolls the hit budget, scale and wobble phase from
 * BubbleCastData, then looks for a first target. Each later frame, TickMovement updates state and
 * position, then TickContacts overlaps a circle and lets TryHit land at most one hit per cooldown.
 * All bubbles share one static collider buffer, and each query reads it only inside the call that
 * filled it.
 */
using GallaTix.GarsaTo.Audio;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    /// <summary>
    /// Self-directed soap bubble. Every bubble picks its own random hit budget
    /// when it is spawned; each successful hit bounces it away and spends one,
    /// and the bubble pops when the budget runs out.
    ///
    /// Damage only ever comes from its own hits, routed through
    /// SpecialWeaponDamageRouter. Movement is manual: the bubble homes onto the
    /// nearest enemy, recoils when struck, drifts when it has no target, and
    /// floats upward so it reads as a bubble rather than a projectile.
    /// </summary>
    [AddComponentMenu("CashRPG/Weapons/Special Bubble Projectile")]
    public class SpecialBubbleProjectile : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Animator animator;
        [SerializeField] private Collider2D hitbox;
        [SerializeField] private Rigidbody2D body;

        [Header("Audio")]
        [Tooltip("Played every time this bubble lands a hit.")]
        [SerializeField] private AudioClip hitClip;
        [SerializeField, Range(0f, 1f)] private float hitVolume = 0.8f;
        [Tooltip("Played when the bubble pops after spending its hit budget.")]
        [SerializeField] private AudioClip popClip;
        [SerializeField, Range(0f, 1f)] private float popVolume = 0.9f;

        [Header("Motion")]
        [Tooltip("Units per second while chasing a target.")]
        [SerializeField] private float approachSpeed = 3.2f;
        [Tooltip("How fast the bubble turns toward its target. Higher = less floaty.")]
        [SerializeField] private float steeringSharpness = 6f;
        [Tooltip("Upward drift applied at all times, so bubbles behave like bubbles.")]
        [SerializeField] private float buoyancy = 0.45f;
        [SerializeField] private float wobbleAmplitude = 0.35f;
        [SerializeField] private float wobbleFrequency = 3.5f;

        [Header("Bounce")]
        [Tooltip("Speed the bubble bounces away with right after a hit.")]
        [SerializeField] private float recoilSpeed = 4.5f;
        [Tooltip("How long the bounce-back lasts before the bubble seeks again.")]
        [SerializeField] private float recoilDuration = 0.35f;
        [Tooltip("Minimum time between two hits from the same bubble.")]
        [SerializeField] private float hitCooldown = 0.3f;
        [Tooltip("Contact radius in bubble-local units. Scaled by the bubble's " +
                 "spawn scale at runtime.")]
        [SerializeField] private float contactRadius = 1f;

        [Header("Drifting (no target)")]
        [SerializeField] private float driftSpeed = 1.6f;
        [Tooltip("How often the bubble re-scans for a target while drifting.")]
        [SerializeField] private float retargetInterval = 0.25f;

        [Header("Pop / Fade")]
        [Tooltip("Length of bubble_weapon_pop. The bubble is destroyed when it ends.")]
        [SerializeField] private float popDuration = 0.42f;
        /// <summary>
        /// Played on animator layer 0 from its start when the bubble pops.
        /// </summary>
        [SerializeField] private string popStateName = "bubble_weapon_pop";
        /// <summary>
        /// Seconds for alpha to go from 1 to 0 once Lifetime has run out; floored at 0.01 in
        /// TickFade.
        /// </summary>
        [SerializeField] private float fadeDuration = 0.4f;

        private BubbleCastData _data;
        private GameObject _owner;
        private Transform _target;
        private Vector2 _velocity;
        /// <summary>
        /// Lifetime is measured from here, whatever hits happen in between.
        /// </summary>
        private float _spawnTime;
        /// <summary>
        /// Set by EnterState. The recoil decay, pop timer and fade progress are all measured from
        /// it.
        /// </summary>
        private float _stateEnterTime;
        /// <summary>
        /// Starts at 0, so the first hit can land at once.
        /// </summary>
        private float _nextHitTime;
        private float _nextRetargetTime;
        private float _wobblePhase;
        /// <summary>
        /// Computed once in Initialize, so scale changes made later do not affect it.
        /// </summary>
        private float _effectiveContactRadius;
        private int _hitsRemaining;
        private bool _initialized;
        /// <summary>
        /// Direction used for drifting and recoil. It follows the velocity while the bubble is
        /// moving and keeps its last value when the bubble nearly stops.
        /// </summary>
        private Vector2 _heading = Vector2.right;
        /// <summary>
        /// Target of the last MovePosition and the Time.fixedTime at which it was issued. The -1
        /// start marks none, since fixedTime is not negative.
        /// </summary>
        private Vector3 _pendingPosition;
        private float _pendingFixedTime = -1f;
        /// <summary>
        /// Holds this state before Initialize, and Update does nothing until then.
        /// </summary>
        private BubbleState _state = BubbleState.Drifting;

        private enum BubbleState
        {
            Seeking,
            Recoiling,
            Drifting,
            Popping,
            Fading
        }

        /// <summary>
        /// Reads 0 once the bubble has popped.
        /// </summary>
        public int HitsRemaining => _hitsRemaining;

        private void Reset()
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            animator = GetComponentInChildren<Animator>();
            hitbox = GetComponent<Collider2D>();
            body = GetComponent<Rigidbody2D>();
        }

        /// <summary>
        /// Fills references left unset in the inspector. Any of the four may stay null and is
        /// checked before use.
        /// </summary>
        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            if (hitbox == null)
            {
                hitbox = GetComponent<Collider2D>();
            }

            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }
        }

        /// <param name="initialDirection">
        /// Shot direction. A bubble starts moving this way instead of sitting
        /// still until it finds a target. Ignored if it is zero.
        /// </param>
        public void Initialize(BubbleCastData data, GameObject owner, Vector2 initialDirection)
        {
            // Random.Range on ints excludes the upper bound, hence MaxHits + 1. For example,
            // MinHits 2 and MaxHits 4 roll 2, 3 or 4.
            _data = data;
            _owner = owner;
            _initialized = true;
            _spawnTime = Time.time;
            // A random phase keeps bubbles spawned together from wobbling in step.
            _wobblePhase = Random.Range(0f, Mathf.PI * 2f);
            _hitsRemaining = Random.Range(data.MinHits, data.MaxHits + 1);
            _heading = initialDirection.sqrMagnitude > 0.0001f
                ? initialDirection.normalized
                : Vector2.right;
            // The bubble starts at full drift speed along the shot direction instead of at rest.
            _velocity = _heading * driftSpeed;

            // Float Random.Range includes both ends. Scale is uniform in X and Y, with Z left at
            // 1.
            float scale = Random.Range(data.MinScale, data.MaxScale);
            transform.localScale = new Vector3(scale, scale, 1f);
            // lossyScale includes any parent scale, and Abs handles a mirrored negative scale. For
            // example, radius 1 at scale 0.6 under an unscaled parent gives 0.6.
            _effectiveContactRadius = contactRadius * Mathf.Abs(transform.lossyScale.x);

            EnterState(BubbleState.Drifting);
            // Switches straight to Seeking if an enemy is already within SeekRadius.
            AcquireTarget();
        }

        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            // Popping and Fading skip movement and contacts, so a popping bubble never switches to
            // fading.
            if (_state == BubbleState.Popping)
            {
                if (Time.time - _stateEnterTime >= popDuration)
                {
                    Destroy(gameObject);
                }
                return;
            }

            if (_state == BubbleState.Fading)
            {
                TickFade();
                return;
            }

            // For example, with Lifetime 5 the bubble starts fading 5 s after spawning, even with
            // hits left.
            if (Time.time - _spawnTime >= _data.Lifetime)
            {
                EnterState(BubbleState.Fading);
                return;
            }

            TickMovement();
            TickContacts();
        }

        /// <summary>
        /// Returns before querying while the cooldown runs, which also skips the physics work.
        /// useTriggers makes trigger colliders on enemies count.
        /// </summary>
        private void TickContacts()
        {
            if (Time.time < _nextHitTime)
            {
                return;
            }

            ContactFilter2D filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _data.TargetLayerMask,
                useTriggers = true
            };

            int count = Physics2D.OverlapCircle(
                transform.position, _effectiveContactRadius, filter, SearchBuffer);

            for (int i = 0; i < count; i++)
            {
                if (SearchBuffer[i] == null)
                {
                    continue;
                }

                // TryHit returns false for non-enemies and refused damage, so the loop moves on to
                // the next collider.
                if (TryHit(SearchBuffer[i]))
                {
                    break; // One hit per cooldown window.
                }
            }
        }

        private void TickMovement()
        {
            // Recoil always hands over to Seeking. With no target, Seeking falls through to the
            // drift velocity until a retarget changes the state.
            if (_state == BubbleState.Recoiling && Time.time - _stateEnterTime >= recoilDuration)
            {
                EnterState(BubbleState.Seeking);
            }

            // Retargeting waits during recoil, so the bounce plays out before the bubble heads
            // back in.
            if (_state != BubbleState.Recoiling && Time.time >= _nextRetargetTime)
            {
                AcquireTarget();
            }

            Vector2 desiredVelocity;
            switch (_state)
            {
                // Seeking with a null target falls through to the default drift.
                case BubbleState.Seeking when _target != null:
                    desiredVelocity = ((Vector2)_target.position - (Vector2)transform.position)
                        .normalized * approachSpeed;
                    break;

                case BubbleState.Recoiling:
                    // Decays to zero over the recoil duration.
                    desiredVelocity = _heading * recoilSpeed
                        * Mathf.Clamp01(1f - (Time.time - _stateEnterTime)
                            / Mathf.Max(0.01f, recoilDuration));
                    break;

                default:
                    desiredVelocity = _heading * driftSpeed;
                    break;
            }

            // Frame-rate independent smoothing. With sharpness 6 at 60 fps the factor is 1 -
            // e^-0.1, about 0.095 of the gap per frame, and the total over a second is the same at
            // any frame rate.
            _velocity = Vector2.Lerp(_velocity, desiredVelocity,
                1f - Mathf.Exp(-steeringSharpness * Time.deltaTime));

            // The perpendicular to the velocity; a zero velocity normalizes to zero, which removes
            // the wobble.
            Vector2 side = new Vector2(-_velocity.y, _velocity.x).normalized;
            float wobble = Mathf.Sin((Time.time + _wobblePhase) * wobbleFrequency) * wobbleAmplitude;
            // Wobble and buoyancy go into the displacement only, not into _velocity, so they do
            // not build up through the smoothing.
            Vector2 offset = _velocity + side * wobble + Vector2.up * buoyancy;
            // A MovePosition issued since the last physics step has not reached the transform yet.
            Vector3 start = body != null && _pendingFixedTime == Time.fixedTime
                ? _pendingPosition
                : transform.position;
            // Integrates the displacement over this frame's deltaTime from the resolved start
            // position.
            Vector3 next = start + (Vector3)(offset * Time.deltaTime);

            // Leaves the heading unchanged when the bubble is nearly at rest, since normalizing a
            // tiny vector gives an unreliable direction.
            if (_velocity.sqrMagnitude > 0.0001f)
            {
                _heading = _velocity.normalized;
            }

            if (body != null)
            {
                // Recorded so a second Update before the next physics step continues from this
                // position instead of the stale transform.
                _pendingPosition = next;
                _pendingFixedTime = Time.fixedTime;
                body.MovePosition(next);
            }
            else
            {
                transform.position = next;
            }
        }

        /// <summary>
        /// Alpha falls linearly. For example, with fadeDuration 0.4, alpha is 0.75 after 0.1 s. The
        /// bubble rises at buoyancy speed by setting the transform directly, and it is destroyed
        /// when fully transparent.
        /// </summary>
        private void TickFade()
        {
            float t = Mathf.Clamp01((Time.time - _stateEnterTime) / Mathf.Max(0.01f, fadeDuration));
            if (spriteRenderer != null)
            {
                Color color = spriteRenderer.color;
                color.a = 1f - t;
                spriteRenderer.color = color;
            }

            transform.position += (Vector3)(Vector2.up * (buoyancy * Time.deltaTime));

            if (t >= 1f)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Returns true only when damage was dealt. On false, the budget, cooldown and movement
        /// stay unchanged.
        /// </summary>
        private bool TryHit(Collider2D other)
        {
            if (!_initialized || other == null)
            {
                return false;
            }

            if (_state == BubbleState.Popping || _state == BubbleState.Fading)
            {
                return false;
            }

            GameObject victim = other.gameObject;
            if (!SpecialWeaponDamageRouter.IsDamageableEnemy(victim))
            {
                return false;
            }

            float damage = Random.Range(_data.MinDamage, _data.MaxDamage);
            // A CritChance of 0 skips the roll; 0.25 crits on about a quarter of hits. The
            // multiplier is floored at 1, so a crit never lowers damage.
            bool critical = _data.CritChance > 0f && Random.value < _data.CritChance;
            if (critical)
            {
                damage *= Mathf.Max(1f, _data.CritMultiplier);
            }

            // Applied after the crit. For example, 10 damage, crit x2 and multiplier 1.5 give 30.
            BubbleVulnerability vulnerability = other.GetComponentInParent<BubbleVulnerability>();
            if (vulnerability != null)
            {
                damage *= vulnerability.DamageMultiplier;
            }

            if (!SpecialWeaponDamageRouter.TryDamage(victim, damage, critical, _owner))
            {
                return false;
            }

            // The cooldown and budget change only after the router accepts the damage.
            _nextHitTime = Time.time + hitCooldown;
            _hitsRemaining--;
            GameplaySfx.PlayAt(hitClip, transform.position, hitVolume);

            // Bounce away from whatever was just struck.
            Vector2 away = (Vector2)transform.position - (Vector2)other.bounds.center;
            // If the bubble's centre sits on the collider's bounds centre, there is no away
            // direction, so the heading reverses.
            _heading = away.sqrMagnitude > 0.0001f ? away.normalized : -_heading;

            // The last hit pops the bubble at once, without a recoil.
            if (_hitsRemaining <= 0)
            {
                _hitsRemaining = 0;
                Pop();
                return true;
            }

            // Velocity is set directly instead of smoothed, so the bounce starts at full speed.
            _velocity = _heading * recoilSpeed;
            EnterState(BubbleState.Recoiling);
            return true;
        }

        /// <summary>
        /// Disabling the hitbox and re-enabling the animator before playing the pop state make the
        /// animation run even if it was turned off; Update destroys the bubble after popDuration.
        /// </summary>
        private void Pop()
        {
            EnterState(BubbleState.Popping);
            GameplaySfx.PlayAt(popClip, transform.position, popVolume);
            if (hitbox != null)
            {
                hitbox.enabled = false;
            }

            if (animator != null)
            {
                animator.enabled = true;
                animator.Play(popStateName, 0, 0f);
            }
        }

        /// <summary>
        /// The next retarget is scheduled first, so the early return also resets the interval. A
        /// target that is still damageable is kept with no range check, even beyond SeekRadius.
        /// </summary>
        private void AcquireTarget()
        {
            _nextRetargetTime = Time.time + retargetInterval;
            if (_target != null && SpecialWeaponDamageRouter.IsDamageableEnemy(_target.gameObject))
            {
                return;
            }

            _target = null;
            ContactFilter2D filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _data.TargetLayerMask,
                useTriggers = true
            };

            int count = Physics2D.OverlapCircle(transform.position, _data.SeekRadius, filter, SearchBuffer);
            float closest = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider2D candidate = SearchBuffer[i];
                if (candidate == null || !SpecialWeaponDamageRouter.IsDamageableEnemy(candidate.gameObject))
                {
                    continue;
                }

                // Distances are measured to the transform the router resolves for the enemy, not
                // to the collider, and the bubble steers toward that same transform.
                Transform anchor = SpecialWeaponDamageRouter.ResolveTargetTransform(candidate.gameObject);
                if (anchor == null)
                {
                    continue;
                }

                float distance = ((Vector2)anchor.position - (Vector2)transform.position).sqrMagnitude;
                if (distance < closest)
                {
                    closest = distance;
                    _target = anchor;
                }
            }

            // While recoiling, the recoil timer decides the next state.
            if (_state != BubbleState.Recoiling)
            {
                // Called on every retarget, so the Seeking or Drifting timer restarts each time;
                // neither state reads that timer.
                EnterState(_target != null ? BubbleState.Seeking : BubbleState.Drifting);
            }
        }

        /// <summary>
        /// Re-entering the current state still resets _stateEnterTime.
        /// </summary>
        private void EnterState(BubbleState state)
        {
            _state = state;
            _stateEnterTime = Time.time;
        }

        /// <summary>
        /// Shared by every bubble; each query keeps at most 32 colliders.
        /// </summary>
        private static readonly Collider2D[] SearchBuffer = new Collider2D[32];

        /// <summary>
        /// Draws the seek radius only after Initialize, since it needs _data.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (!_initialized)
            {
                return;
            }

            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(transform.position, _data.SeekRadius);
        }
    }
}
