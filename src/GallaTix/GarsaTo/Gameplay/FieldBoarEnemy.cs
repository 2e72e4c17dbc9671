/*
 * Runs two components. The first is a field enemy with a timed state machine in FixedUpdate: it
 * walks back to spawn, chases in four directions, winds up, charges in a straight horizontal line,
 * then recovers or is stunned. The second reads a boss's Health and AIBrain each frame to show
 * overheat smoke, a pulsing core ring and warning sounds while the brain is in a named recovery
 * state. In the enemy, EnterState sets the new state, its deadline in _stateUntil for timed
 * states, speed resets and the sprite visual. Health hit, death and revive events feed into that
 * state machine. Charge contact comes through collision or trigger callbacks and either damages
 * the tagged player or stuns the enemy on an obstacle layer.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Slow field enemy with a telegraphed straight rush.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("GarsaTo/Enemies/Jabali de Cosecha")]
    public sealed class FieldBoarEnemy : MonoBehaviour
    {
        [Header("Detection and Chase")]
        [SerializeField] private string playerTag = "Player";
        /// <summary>
        /// Starts a chase from Idle. disengageRadius is checked separately, so with 4 and 6 a
        /// player 5 units away keeps an existing chase going but cannot start one.
        /// </summary>
        [SerializeField, Min(0.1f)] private float detectionRadius = 4f;
        /// <summary>
        /// Ends a chase, and after Recovering or Stunned decides between Chasing and Idle.
        /// </summary>
        [SerializeField, Min(0.1f)] private float disengageRadius = 6f;
        /// <summary>
        /// Unity loads values serialized under the name chaseSpeed into this field.
        /// </summary>
        [FormerlySerializedAs("chaseSpeed")]
        [SerializeField, Min(0.1f)] private float maximumChaseSpeed = 3.4f;
        /// <summary>
        /// Units per second squared used by MoveCardinal to ramp speed. At 14, reaching 3.4 takes
        /// about 0.24 s.
        /// </summary>
        [SerializeField, Min(0.1f)] private float chaseAcceleration = 14f;
        /// <summary>
        /// Minimum time between cardinal direction switches in MoveCardinal, so a target on a
        /// diagonal does not flip the facing every physics step.
        /// </summary>
        [SerializeField, Min(0f)] private float directionCommitDuration = 0.22f;
        /// <summary>
        /// A charge starts only when the vertical offset is within horizontalChargeLaneTolerance
        /// and the horizontal distance is between minimumChargeDistance and this value. A delta of
        /// (2.5, 0.4) triggers, (0.5, 0.1) is too close, and (3, 0.9) is out of lane.
        /// </summary>
        [SerializeField, Min(0.1f)] private float chargeTriggerDistance = 4f;
        [SerializeField, Min(0f)] private float minimumChargeDistance = 0.8f;

        [SerializeField, Min(0f)] private float horizontalChargeLaneTolerance = 0.65f;
        /// <summary>
        /// At 0, TickIdle never walks home and only stops the body.
        /// </summary>
        [SerializeField, Min(0f)] private float returnToSpawnSpeed = 2.5f;

        [Header("Charge")]
        [SerializeField, Min(0f)] private float chargeWindupDuration = 0.32f;
        [SerializeField, Min(0.1f)] private float chargeSpeed = 8.5f;
        [SerializeField, Min(0.1f)] private float chargeAcceleration = 26f;
        /// <summary>
        /// Total charge time, including the speed ramp. With 8.5 and an acceleration of 26, the
        /// ramp alone takes about 0.33 s.
        /// </summary>
        [SerializeField, Min(0.1f)] private float chargeDuration = 0.9f;
        [SerializeField, Min(0f)] private float recoveryDuration = 0.55f;
        /// <summary>
        /// Used when a charge touches an object on obstacleMask. hitStunDuration is used when a hit
        /// lands during Windup and hitsInterruptWindup is set.
        /// </summary>
        [SerializeField, Min(0f)] private float obstacleStunDuration = 0.9f;
        [SerializeField, Min(0f)] private float hitStunDuration = 0.45f;
        [SerializeField] private bool hitsInterruptWindup = true;

        [Header("Player Damage")]
        [SerializeField, Min(0f)] private float chargeDamage = 6f;
        [SerializeField, Min(0f)] private float playerInvincibilityDuration = 0.5f;
        /// <summary>
        /// Passed to FarmEnemyPlayerKnockback.Apply together with the charge direction.
        /// </summary>
        [SerializeField, Min(0f)] private float playerKnockback = 14f;
        [Tooltip("How long player movement is overridden by the charge knockback.")]
        [SerializeField, Min(0.02f)] private float playerKnockbackDuration = 0.2f;

        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private Collider2D bodyCollider;
        [SerializeField] private FarmEnemySpriteAnimator spriteAnimator;
        [SerializeField] private AudioSource audioSource;
        /// <summary>
        /// Tested against the contacted object's layer bit in HandleChargeContact.
        /// </summary>
        [SerializeField] private LayerMask obstacleMask;

        [Header("Audio")]
        [SerializeField] private AudioClip windupSfx;
        [SerializeField] private AudioClip chargeSfx;
        [SerializeField] private AudioClip impactSfx;
        [SerializeField] private AudioClip hurtSfx;
        [SerializeField] private AudioClip deathSfx;

        [Header("Visual Timing")]
        [SerializeField, Min(0f)] private float hurtVisualDuration = 0.16f;

        [Header("Scene Gizmos")]
        [SerializeField] private bool drawSceneGizmos = true;
        [SerializeField] private bool drawGizmoLabels = true;
        /// <summary>
        /// Chooses between drawing in OnDrawGizmos (always) and OnDrawGizmosSelected (only while
        /// selected).
        /// </summary>
        [SerializeField] private bool alwaysDrawSceneGizmos;

        private Transform _target;
        private Vector2 _spawnPosition;
        /// <summary>
        /// Time.time deadline for Windup, Charging, Recovering and Stunned. Idle and Chasing do not
        /// read it.
        /// </summary>
        private float _stateUntil;
        /// <summary>
        /// 0 means no hurt visual is waiting to be restored.
        /// </summary>
        private float _hurtVisualUntil;
        /// <summary>
        /// Walking speed ramped by MoveCardinal. The charge keeps its own ramp in
        /// _chargeCurrentSpeed, so the two never mix.
        /// </summary>
        private float _currentMoveSpeed;
        private float _chargeCurrentSpeed;
        /// <summary>
        /// Reset to 0 on entering Chasing or Idle, so the first MoveCardinal call may pick a
        /// direction at once.
        /// </summary>
        private float _nextDirectionChangeTime;
        /// <summary>
        /// Only ever set to left or right in TickChasing. It defaults to right for the gizmo and
        /// for the first charge.
        /// </summary>
        private Vector2 _chargeDirection = Vector2.right;
        private Vector2 _moveDirection = Vector2.right;
        private FieldBoarState _state;
        private MMHealthBar _healthBar;
        private BlobShadow _blobShadow;

        public FieldBoarState State => _state;

        private void Awake()
        {
            ResolveComponents();
            // Captured once. Revive keeps this position, so Idle always walks back to where the
            // enemy first awoke.
            _spawnPosition = body != null ? body.position : (Vector2)transform.position;
            EnterState(FieldBoarState.Idle);
        }

        private void OnEnable()
        {
            // Filled again here in case references are still null; ResolveComponents only assigns
            // fields that are empty. OnDisable removes the same three handlers.
            ResolveComponents();
            if (health != null)
            {
                health.OnHit += HandleHit;
                health.OnDead?.AddListener(HandleDead);
                health.OnRevive += HandleRevive;
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDead?.RemoveListener(HandleDead);
                health.OnRevive -= HandleRevive;
            }

            // When disabled while dead, the sprite, shadow and health bar are hidden.
            if (health != null && health.CurrentHealth <= 0f)
            {
                SetEnemyVisible(false);
                _healthBar?.ShowBar(false);
            }
        }

        private void Update()
        {
            // Ends the hurt pose once its time is up and returns to the animation for the current
            // state.
            if (_hurtVisualUntil > 0f && Time.time >= _hurtVisualUntil)
            {
                _hurtVisualUntil = 0f;
                PlayStateVisual();
            }
        }

        private void FixedUpdate()
        {
            // Death is checked both by state and by Health, and the body is stopped each step so a
            // dead enemy does not drift.
            if (_state == FieldBoarState.Dead || health == null || health.CurrentHealth <= 0f)
            {
                StopBody();
                return;
            }

            // Searches by tag only while _target is null, for example after the player object is
            // destroyed.
            AcquireTarget();

            switch (_state)
            {
                case FieldBoarState.Idle:
                    TickIdle();
                    break;

                case FieldBoarState.Chasing:
                    TickChasing();
                    break;

                case FieldBoarState.Windup:
                    // The body was stopped on entering Windup, so the enemy stands still until the
                    // deadline.
                    if (Time.time >= _stateUntil)
                    {
                        EnterState(FieldBoarState.Charging);
                    }
                    break;

                case FieldBoarState.Charging:
                    // Speed ramps up toward the charge speed.
                    _chargeCurrentSpeed = Mathf.MoveTowards(
                        _chargeCurrentSpeed,
                        chargeSpeed,
                        chargeAcceleration * Time.fixedDeltaTime);
                    // The direction stays fixed for the whole charge. A contact callback can end
                    // it before the deadline. With a 0.02 s step the speed rises by 0.52 per step
                    // and reaches 8.5 after about 17 steps.
                    Move(_chargeDirection, _chargeCurrentSpeed);

                    if (Time.time >= _stateUntil)
                    {
                        EnterState(FieldBoarState.Recovering);
                    }
                    break;

                // Recovering and Stunned share the same handling: stand still until the deadline,
                // then pick the next state by distance.
                case FieldBoarState.Recovering:
                case FieldBoarState.Stunned:
                    StopBody();
                    if (Time.time >= _stateUntil)
                    {
                        EnterState(HasTargetInRange(disengageRadius) ? FieldBoarState.Chasing : FieldBoarState.Idle);
                    }
                    break;
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            // Collision and trigger contacts both go through HandleChargeContact, so a charge
            // reacts whether or not the colliders are triggers.
            HandleChargeContact(collision != null ? collision.gameObject : null);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            HandleChargeContact(other != null ? other.gameObject : null);
        }

        private void TickIdle()
        {
            if (HasTargetInRange(detectionRadius))
            {
                EnterState(FieldBoarState.Chasing);
                return;
            }

            Vector2 toSpawn = _spawnPosition - CurrentPosition;
            // A squared distance of 0.04 means within 0.2 units of spawn. Inside that range the
            // enemy stops instead of jittering around the point.
            if (returnToSpawnSpeed > 0f && toSpawn.sqrMagnitude > 0.04f)
            {
                MoveCardinal(toSpawn, returnToSpawnSpeed);
            }
            else
            {
                StopBody();
            }
        }

        private void TickChasing()
        {
            // HasTargetInRange is also false when _target is null, which protects the _target
            // access below.
            if (!HasTargetInRange(disengageRadius))
            {
                EnterState(FieldBoarState.Idle);
                return;
            }

            Vector2 delta = (Vector2)_target.position - CurrentPosition;
            float horizontalDistance = Mathf.Abs(delta.x);

            if (Mathf.Abs(delta.y) <= horizontalChargeLaneTolerance &&
                horizontalDistance >= minimumChargeDistance &&
                horizontalDistance <= chargeTriggerDistance)
            {
                // Only the sign of x is used, so the charge ignores any vertical offset that is
                // still inside the lane.
                _chargeDirection = delta.x < 0f ? Vector2.left : Vector2.right;
                EnterState(FieldBoarState.Windup);
                return;
            }

            // When the charge conditions are not met, the enemy walks toward the player on the
            // dominant axis.
            MoveCardinal(delta, maximumChaseSpeed);
        }

        private void HandleChargeContact(GameObject other)
        {
            // Contacts do nothing outside Charging, so touching the player while walking deals no
            // damage.
            if (_state != FieldBoarState.Charging || other == null)
            {
                return;
            }

            // The player is checked first, so a player on an obstacle layer takes damage instead
            // of stunning the boar.
            if (TryDamagePlayer(other))
            {
                PlaySfx(impactSfx);
                EnterState(FieldBoarState.Recovering);
                return;
            }

            // Builds the layer's bit: layer 8 gives 256, which is tested against the mask.
            if ((obstacleMask.value & (1 << other.layer)) != 0)
            {
                PlaySfx(impactSfx);
                EnterStunned(obstacleStunDuration);
            }
        }

        private bool TryDamagePlayer(GameObject other)
        {
            // Walks up the parent chain, so a child collider under a tagged root still counts as
            // the player.
            Transform current = other.transform;
            bool taggedAsPlayer = false;
            while (current != null)
            {
                if (current.CompareTag(playerTag))
                {
                    taggedAsPlayer = true;
                    break;
                }

                current = current.parent;
            }

            if (!taggedAsPlayer)
            {
                return false;
            }

            // If the player has no Health or is already dead, this returns false and the contact
            // falls through to the obstacle check.
            Health playerHealth = other.GetComponentInParent<Health>();
            if (playerHealth == null || playerHealth.CurrentHealth <= 0f)
            {
                return false;
            }

            Vector3 hitDirection = _chargeDirection;
            // Damage and invincibility come from the serialized fields, and the charge direction
            // is used as the hit direction. The null is cast so the call binds to the overload
            // that takes a typed damage list.
            playerHealth.Damage(
                chargeDamage,
                gameObject,
                0f,
                playerInvincibilityDuration,
                hitDirection,
                (List<TypedDamage>)null);
            // Knockback is applied after the damage, along the same direction and for
            // playerKnockbackDuration.
            FarmEnemyPlayerKnockback.Apply(
                playerHealth,
                hitDirection,
                playerKnockback,
                playerKnockbackDuration);
            return true;
        }

        /// <summary>
        /// Plays the hurt pose with the force flag and schedules Update to restore the state
        /// visual.
        /// </summary>
        private void HandleHit()
        {
            if (_state == FieldBoarState.Dead)
            {
                return;
            }

            spriteAnimator?.Play(FarmEnemyVisualState.Hurt, true);
            _hurtVisualUntil = Time.time + hurtVisualDuration;
            PlaySfx(hurtSfx);

            // Only a windup can be interrupted. A hit during Charging leaves the charge running.
            if (hitsInterruptWindup && _state == FieldBoarState.Windup)
            {
                EnterStunned(hitStunDuration);
            }
        }

        /// <summary>
        /// Sets the Dead state, which stops the body, and disables the collider so the corpse no
        /// longer triggers contacts.
        /// </summary>
        private void HandleDead()
        {
            PlaySfx(deathSfx);
            EnterState(FieldBoarState.Dead);

            if (bodyCollider != null)
            {
                bodyCollider.enabled = false;
            }
        }

        /// <summary>
        /// Clears all runtime movement and timer state and drops _target so it is searched again.
        /// The spawn position is kept. The collider and visibility are restored before entering
        /// Idle.
        /// </summary>
        private void HandleRevive()
        {
            _target = null;
            _stateUntil = 0f;
            _hurtVisualUntil = 0f;
            _currentMoveSpeed = 0f;
            _chargeCurrentSpeed = 0f;
            _nextDirectionChangeTime = 0f;
            _moveDirection = Vector2.right;
            StopBody();

            if (bodyCollider != null)
            {
                bodyCollider.enabled = true;
            }

            SetEnemyVisible(true);
            EnterState(FieldBoarState.Idle);
            _healthBar?.ShowBar(true);
        }

        private void SetEnemyVisible(bool visible)
        {
            spriteAnimator?.SetVisible(visible);

            if (_blobShadow != null)
            {
                // The shadow is made ready before its renderer is read, so the toggle works even
                // if the shadow was not yet built.
                _blobShadow.EnsureShadowReady();
                if (_blobShadow.ShadowRenderer != null)
                {
                    _blobShadow.ShadowRenderer.enabled = visible;
                }
            }
        }

        /// <summary>
        /// Stunned has two durations (obstacle and hit), so the deadline is set here and EnterState
        /// is told not to set a timer.
        /// </summary>
        private void EnterStunned(float duration)
        {
            _stateUntil = Time.time + Mathf.Max(0f, duration);
            EnterState(FieldBoarState.Stunned, setTimer: false);
        }

        /// <summary>
        /// Resets the charge speed for Windup and Charging so every charge ramps from zero. It
        /// resets the direction commit for Chasing and Idle. It sets the deadline for the timed
        /// states and then refreshes the sprite visual.
        /// </summary>
        private void EnterState(FieldBoarState state, bool setTimer = true)
        {
            _state = state;

            if (state == FieldBoarState.Windup)
            {
                PlaySfx(windupSfx);
                _chargeCurrentSpeed = 0f;
            }
            else if (state == FieldBoarState.Charging)
            {
                PlaySfx(chargeSfx);
                _chargeCurrentSpeed = 0f;
            }
            else if (state == FieldBoarState.Chasing || state == FieldBoarState.Idle)
            {
                _nextDirectionChangeTime = 0f;
            }

            // Only Windup, Charging and Recovering get a deadline here. Stunned has its own set in
            // EnterStunned, and the other states leave _stateUntil as it was.
            if (setTimer)
            {
                switch (state)
                {
                    case FieldBoarState.Windup:
                        _stateUntil = Time.time + chargeWindupDuration;
                        break;
                    case FieldBoarState.Charging:
                        _stateUntil = Time.time + chargeDuration;
                        break;
                    case FieldBoarState.Recovering:
                        _stateUntil = Time.time + recoveryDuration;
                        break;
                }
            }

            // Windup, Recovering, Stunned and Dead start from rest. Chasing, Charging and Idle
            // drive their own motion each step.
            if (state != FieldBoarState.Chasing && state != FieldBoarState.Charging && state != FieldBoarState.Idle)
            {
                StopBody();
            }

            PlayStateVisual();
        }

        /// <summary>
        /// Moving and Idle play without the force flag, while the action states pass true.
        /// Recovering falls into the default case and shows Idle.
        /// </summary>
        private void PlayStateVisual()
        {
            if (spriteAnimator == null)
            {
                return;
            }

            switch (_state)
            {
                case FieldBoarState.Chasing:
                    spriteAnimator.Play(FarmEnemyVisualState.Moving);
                    break;

                case FieldBoarState.Windup:
                    spriteAnimator.Play(FarmEnemyVisualState.ChargeWindup, true);
                    break;

                case FieldBoarState.Charging:
                    spriteAnimator.Play(FarmEnemyVisualState.Charging, true);
                    break;

                case FieldBoarState.Stunned:
                    spriteAnimator.Play(FarmEnemyVisualState.Stunned, true);
                    break;

                case FieldBoarState.Dead:
                    spriteAnimator.Play(FarmEnemyVisualState.Dead, true);
                    break;

                default:
                    spriteAnimator.Play(FarmEnemyVisualState.Idle);
                    break;
            }
        }

        /// <summary>
        /// Moves by position each physics step rather than setting velocity. At speed 3.4 with a
        /// 0.02 s step, the body advances 0.068 units. A near-zero direction stops the body
        /// instead.
        /// </summary>
        private void Move(Vector2 direction, float speed)
        {
            if (direction.sqrMagnitude <= 0.001f)
            {
                StopBody();
                return;
            }

            direction.Normalize();
            spriteAnimator?.SetFacing(direction);

            Vector2 target = CurrentPosition + direction * Mathf.Max(0f, speed) * Time.fixedDeltaTime;
            if (body != null)
            {
                body.MovePosition(target);
            }
            else
            {
                transform.position = target;
            }
        }

        /// <summary>
        /// Switches to the new cardinal direction only when the current one is zero or the commit
        /// time has passed. Speed ramps toward targetSpeed either way, so a turn keeps its
        /// momentum.
        /// </summary>
        private void MoveCardinal(Vector2 desiredDirection, float targetSpeed)
        {
            Vector2 cardinalDirection = GetCardinalDirection(desiredDirection);
            if (_moveDirection.sqrMagnitude <= 0.001f ||
                (cardinalDirection != _moveDirection && Time.time >= _nextDirectionChangeTime))
            {
                _moveDirection = cardinalDirection;
                _nextDirectionChangeTime = Time.time + directionCommitDuration;
            }

            _currentMoveSpeed = Mathf.MoveTowards(
                _currentMoveSpeed,
                Mathf.Max(0f, targetSpeed),
                chaseAcceleration * Time.fixedDeltaTime);
            Move(_moveDirection, _currentMoveSpeed);
        }

        /// <summary>
        /// Picks the dominant axis, and ties go horizontal: (2, -3) gives down, and (3, 3) gives
        /// right.
        /// </summary>
        private static Vector2 GetCardinalDirection(Vector2 direction)
        {
            if (direction.sqrMagnitude <= 0.001f)
            {
                return Vector2.zero;
            }

            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
            {
                return direction.x < 0f ? Vector2.left : Vector2.right;
            }

            return direction.y < 0f ? Vector2.down : Vector2.up;
        }

        /// <summary>
        /// Also resets the chase speed, so the next MoveCardinal ramps up from zero.
        /// </summary>
        private void StopBody()
        {
            _currentMoveSpeed = 0f;

            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
            }
        }

        private void PlaySfx(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.PlayOneShot(clip);
            }
        }

        /// <summary>
        /// Keeps the first object found with playerTag until that reference becomes null.
        /// </summary>
        private void AcquireTarget()
        {
            if (_target != null)
            {
                return;
            }

            GameObject player = GameObject.FindGameObjectWithTag(playerTag);
            _target = player != null ? player.transform : null;
        }

        /// <summary>
        /// Measures in 2D from CurrentPosition, so any depth difference in z is ignored.
        /// </summary>
        private bool HasTargetInRange(float radius)
        {
            return _target != null && Vector2.Distance(CurrentPosition, _target.position) <= radius;
        }

        /// <summary>
        /// Prefers the rigidbody position, which matches where MovePosition moves the body.
        /// </summary>
        private Vector2 CurrentPosition => body != null ? body.position : (Vector2)transform.position;

        /// <summary>
        /// Only assigns fields that are still null, so references set in the inspector are kept.
        /// The sprite animator is searched in children, including inactive ones.
        /// </summary>
        private void ResolveComponents()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }

            if (bodyCollider == null)
            {
                bodyCollider = GetComponent<Collider2D>();
            }

            if (spriteAnimator == null)
            {
                spriteAnimator = GetComponentInChildren<FarmEnemySpriteAnimator>(true);
            }

            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            if (_healthBar == null)
            {
                _healthBar = GetComponent<MMHealthBar>();
            }

            if (_blobShadow == null)
            {
                _blobShadow = GetComponent<BlobShadow>();
            }
        }

        private void OnDrawGizmos()
        {
            if (alwaysDrawSceneGizmos)
            {
                DrawSceneGizmos();
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (!alwaysDrawSceneGizmos)
            {
                DrawSceneGizmos();
            }
        }

        /// <summary>
        /// Draws the detection and disengage circles and the charge trigger box (2 × trigger
        /// distance by 2 × lane tolerance). The charge line is speed × duration long, 8.5 × 0.9 =
        /// 7.65 by default, which ignores the ramp.
        /// </summary>
        private void DrawSceneGizmos()
        {
            if (!drawSceneGizmos)
            {
                return;
            }

            Vector3 center = transform.position;
            Gizmos.color = new Color(0.15f, 0.8f, 1f, 0.9f);
            Gizmos.DrawWireSphere(center, Mathf.Max(0f, detectionRadius));

            Gizmos.color = new Color(0.45f, 0.55f, 0.65f, 0.65f);
            Gizmos.DrawWireSphere(center, Mathf.Max(0f, disengageRadius));

            Gizmos.color = new Color(1f, 0.8f, 0.1f, 0.95f);
            Vector3 triggerBox = new Vector3(
                Mathf.Max(0f, chargeTriggerDistance) * 2f,
                Mathf.Max(0.05f, horizontalChargeLaneTolerance) * 2f,
                0f);
            Gizmos.DrawWireCube(center, triggerBox);

            // Outside play mode, the object's right axis stands in for the charge direction.
            Vector2 direction = Application.isPlaying && _chargeDirection.sqrMagnitude > 0.001f
                ? _chargeDirection.normalized
                : (Vector2)transform.right;
            float chargeDistance = Mathf.Max(0f, chargeSpeed) * Mathf.Max(0f, chargeDuration);
            Vector3 chargeTo = center + (Vector3)(direction * chargeDistance);

            Gizmos.color = _state == FieldBoarState.Charging
                ? new Color(1f, 0.05f, 0.02f, 1f)
                : new Color(1f, 0.3f, 0.05f, 0.9f);
            Gizmos.DrawLine(center, chargeTo);
            DrawArrowHead(chargeTo, direction, Mathf.Min(0.35f, chargeDistance * 0.15f));

            if (Application.isPlaying && _target != null)
            {
                Gizmos.color = new Color(1f, 1f, 1f, 0.45f);
                Gizmos.DrawLine(center, _target.position);
            }

            // Skipped when the spawn is at the origin, since that matches the field's default
            // value.
            if (Application.isPlaying && _spawnPosition != Vector2.zero)
            {
                Gizmos.color = new Color(0.2f, 1f, 0.35f, 0.4f);
                Gizmos.DrawLine(center, (Vector3)_spawnPosition);
                Gizmos.DrawWireSphere(_spawnPosition, 0.12f);
            }
        }

        /// <summary>
        /// Draws two short lines back from the tip, offset along the perpendicular by 0.55 × size
        /// on each side.
        /// </summary>
        private static void DrawArrowHead(Vector3 tip, Vector2 direction, float size)
        {
            if (size <= 0f || direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            Vector2 normal = new Vector2(-direction.y, direction.x);
            Vector3 back = tip - (Vector3)(direction.normalized * size);
            Gizmos.DrawLine(tip, back + (Vector3)(normal * size * 0.55f));
            Gizmos.DrawLine(tip, back - (Vector3)(normal * size * 0.55f));
        }
    }

    /// <summary>
    /// Shows boss cues driven by Health and AIBrain. Smoke starts once health drops to the overheat
    /// fraction. A pulsing ring is shown while the brain is in Vulnerable_Down. Warning sounds play
    /// at overheat and late in the recovery state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FirstBossCombatPresentation : MonoBehaviour
    {
        [SerializeField] private MoreMountains.TopDownEngine.Health health;
        [SerializeField] private MoreMountains.Tools.AIBrain brain;
        [SerializeField] private Transform visualRoot;
        [SerializeField] private ParticleSystem smokePrefab;
        [SerializeField] private Material cueMaterial;
        [SerializeField] private AudioClip warningSfx;
        /// <summary>
        /// Fraction of maximum health. With 0.5 and a maximum of 200, overheat starts at 100 or
        /// below.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float overheatThreshold = 0.5f;
        [Tooltip("Begin the recovery warning before the earliest possible 5-second exit.")]
        [SerializeField] private float recoveryWarningTime = 4.4f;
        private ParticleSystem _smoke;
        private LineRenderer _core;
        /// <summary>
        /// Latched true once per phase and cleared only by ResetPhase.
        /// </summary>
        private bool _overheated;
        private bool _recoveryWarningPlayed;
        /// <summary>
        /// Previous frame's recovery flag, used to detect entry into Vulnerable_Down.
        /// </summary>
        private bool _wasRecovering;

        public bool IsOverheated => _overheated;

        /// <summary>
        /// True only while this component and the brain are active, the boss is alive and the
        /// brain's current state is named Patrolling_Up.
        /// </summary>
        public bool CanFire =>
            isActiveAndEnabled &&
            health != null &&
            health.CurrentHealth > 0f &&
            brain != null &&
            brain.isActiveAndEnabled &&
            brain.BrainActive &&
            brain.CurrentState != null &&
            brain.CurrentState.StateName == "Patrolling_Up";

        private void Awake()
        {
            if (health == null)
            {
                health = GetComponent<MoreMountains.TopDownEngine.Health>();
            }

            if (brain == null)
            {
                brain = GetComponent<MoreMountains.Tools.AIBrain>();
            }

            // Without a visual root, neither the ring nor the smoke is created. Update then skips
            // the ring and the smoke checks.
            if (visualRoot == null)
            {
                return;
            }

            UnityEngine.Rendering.SortingGroup sorting = GetComponent<UnityEngine.Rendering.SortingGroup>();
            _core = BossCombatCueVisuals.CreateLine("Exposed core", visualRoot, cueMaterial, sorting);
            // Local space makes the ring follow visualRoot as the boss moves.
            _core.useWorldSpace = false;
            _core.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            BossCombatCueVisuals.SetRing(_core, Vector3.zero, 0.22f);
            _core.enabled = false;

            if (smokePrefab != null)
            {
                _smoke = Instantiate(smokePrefab, visualRoot);
                _smoke.transform.localPosition = new Vector3(0f, 0.65f, 0f);
                _smoke.transform.localScale = Vector3.one * 0.65f;
                ParticleSystem.MainModule main = _smoke.main;
                main.playOnAwake = false;
                main.loop = true;
                // World simulation lets released particles stay behind as the boss moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystem.EmissionModule emission = _smoke.emission;
                emission.rateOverTime = 5f;
                ParticleSystemRenderer renderer = _smoke.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.sortingOrder = 2;
                }
                // Cleared right away so smoke only appears once overheat starts.
                _smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private void OnEnable()
        {
            health.OnDeath += ClearCues;
            health.OnRevive += ResetPhase;
            // Every enable starts a fresh phase, with no overheat and no warning played.
            ResetPhase();
        }

        private void OnDisable()
        {
            health.OnDeath -= ClearCues;
            health.OnRevive -= ResetPhase;
            ClearCues();
        }

        private void ResetPhase()
        {
            _overheated = false;
            _wasRecovering = false;
            _recoveryWarningPlayed = false;
            ClearCues();
        }

        private void ClearCues()
        {
            if (_core != null)
            {
                _core.enabled = false;
            }

            if (_smoke != null)
            {
                _smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private void Update()
        {
            // The cues are hidden whenever the boss is dead or the brain is inactive or has no
            // state.
            if (health.CurrentHealth <= 0f || brain.CurrentState == null || !brain.BrainActive)
            {
                ClearCues();
                return;
            }

            // Fires once per phase: it starts the smoke and plays the louder warning.
            if (!_overheated &&
                health.CurrentHealth <= health.MaximumHealth * overheatThreshold)
            {
                _overheated = true;
                if (_smoke != null)
                {
                    _smoke.Play(true);
                }

                GallaTix.GarsaTo.Audio.GameplaySfx.PlayAt(warningSfx, transform.position, 0.6f);
            }

            // Restarts the smoke if something stopped it, for example ClearCues during a brain
            // pause.
            if (_overheated && _smoke != null && !_smoke.isPlaying)
            {
                _smoke.Play(true);
            }

            bool recovering = brain.CurrentState.StateName == "Vulnerable_Down";
            // On entering Vulnerable_Down, the late warning is re-armed so each recovery plays it
            // once.
            if (recovering && !_wasRecovering)
            {
                _recoveryWarningPlayed = false;
            }

            // Critical once the brain has spent recoveryWarningTime in the state, for example from
            // 4.4 s on.
            bool criticalWarning = recovering && brain.TimeInThisState >= recoveryWarningTime;
            if (criticalWarning && !_recoveryWarningPlayed)
            {
                _recoveryWarningPlayed = true;
                GallaTix.GarsaTo.Audio.GameplaySfx.PlayAt(warningSfx, transform.position, 0.4f);
            }

            _wasRecovering = recovering;

            if (_core == null)
            {
                return;
            }

            // The ring is visible only while recovering.
            _core.enabled = recovering;
            if (!recovering)
            {
                return;
            }

            // The pulse runs from 0 to 1, at 8 radians per second normally and 24 when critical.
            // At a pulse of 0.5, alpha is 0.725 and width is 0.05.
            float pulse = 0.5f + 0.5f * Mathf.Sin(brain.TimeInThisState * (criticalWarning ? 24f : 8f));
            Color coreColor = criticalWarning
                ? new Color(1f, 0.55f, 0.08f)
                : new Color(0.2f, 1f, 1f);
            coreColor.a = Mathf.Lerp(0.45f, 1f, pulse);
            _core.startColor = _core.endColor = coreColor;
            _core.widthMultiplier = Mathf.Lerp(0.035f, 0.065f, pulse);
        }
    }
}
