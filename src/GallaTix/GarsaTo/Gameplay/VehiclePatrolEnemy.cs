/*
 * Runs an enemy that drives along a list of waypoints in physics steps, deals contact damage and
 * knockback to player-tagged objects, and handles its own death. Awake fills any missing
 * references from this object and its children, can configure the Health, caches which animator
 * parameters exist, and picks a starting waypoint. FixedUpdate calls Patrol until the Health's
 * OnDeath event, subscribed only while enabled, triggers HandleDeath. HandleDeath sets isDefeated,
 * which stops both movement and damage. Every facing change goes through SetFacing, so at most one
 * direction bool is true at a time.
 */
using System;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class VehiclePatrolEnemy : MonoBehaviour
    {
        private enum FacingDirection
        {
            Idle = 0,
            Up = 1,
            Down = 2,
            Left = 3,
            Right = 4
        }

        private enum PatrolMode
        {
            Loop = 0,
            PingPong = 1
        }

        /// <summary>
        /// A waypoint entry. A SpeedOverride of zero falls back to patrolSpeed, and WaitTime is the
        /// pause in seconds after the point is reached. Entries with no Point are skipped when
        /// advancing.
        /// </summary>
        [Serializable]
        private struct PatrolPoint
        {
            public Transform Point;

            [Min(0f)]
            public float SpeedOverride;

            [Min(0f)]
            public float WaitTime;
        }

        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private DamageOnTouch damageReceiver;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private Animator animator;
        [SerializeField] private SpriteRenderer[] spriteRenderers;
        [SerializeField] private Collider2D[] collidersToDisableOnDeath;

        [Header("Health")]
        [SerializeField] private bool configureHealthOnAwake = true;
        [SerializeField] private float maxHealth = 250f;
        [SerializeField] private bool handleDeathInThisComponent = true;

        [Header("Patrol")]
        [SerializeField] private PatrolPoint[] patrolPoints;
        [SerializeField] private PatrolMode patrolMode = PatrolMode.Loop;
        [SerializeField] private bool startAtClosestPoint = true;
        [SerializeField] private float patrolSpeed = 2.5f;
        [SerializeField] private float acceleration = 16f;
        [SerializeField] private float waypointReachDistance = 0.05f;
        [SerializeField] private bool faceDirectionOfTravel = true;

        [Header("Contact Damage")]
        [SerializeField] private string playerTag = "Player";
        [SerializeField] private float contactDamage = 15f;
        [SerializeField] private float damageCooldown = 0.75f;
        [SerializeField] private float invincibilityDuration = 0.35f;
        [SerializeField] private Vector3 knockbackForce = new Vector3(12f, 12f, 0f);

        [Header("Animation")]
        [SerializeField] private string idleBoolParameter = "Idle";
        [SerializeField] private string upBoolParameter = "Up";
        [SerializeField] private string downBoolParameter = "Down";
        [SerializeField] private string leftBoolParameter = "Left";
        [SerializeField] private string rightBoolParameter = "Right";
        [SerializeField] private string deathTriggerParameter = "Death";

        [Header("Death")]
        [SerializeField] private ParticleSystem deathParticles;
        [SerializeField] private bool detachDeathParticles = true;
        [SerializeField] private bool hideVisualsOnDeath = true;
        [SerializeField] private float hideVisualsDelay = 0.1f;
        [SerializeField] private bool destroyAfterDeath = false;
        [SerializeField] private float destroyDelay = 2f;

        [Header("Debug")]
        [SerializeField] private bool isDefeated;
        /// <summary>
        /// Index of the waypoint being approached. When startAtClosestPoint is off, the inspector
        /// value is clamped into range and used as the start.
        /// </summary>
        [SerializeField] private int currentPatrolIndex;

        /// <summary>
        /// Either +1 or -1, and only PingPong mode flips it.
        /// </summary>
        private int _patrolDirection = 1;
        private float _currentSpeed;
        /// <summary>
        /// The Time.time value until which the enemy holds still at a reached waypoint.
        /// </summary>
        private float _waitUntil;
        /// <summary>
        /// Starting at negative infinity lets the very first contact deal damage without waiting
        /// out the cooldown.
        /// </summary>
        private float _lastDamageTime = float.NegativeInfinity;

        private int _idleBoolHash;
        private int _upBoolHash;
        private int _downBoolHash;
        private int _leftBoolHash;
        private int _rightBoolHash;
        private int _deathTriggerHash;

        /// <summary>
        /// These flags are filled by CacheAnimatorParameters, and each one gates its setter, so a
        /// parameter the controller lacks is never written.
        /// </summary>
        private bool _hasIdleBool;
        private bool _hasUpBool;
        private bool _hasDownBool;
        private bool _hasLeftBool;
        private bool _hasRightBool;
        private bool _hasDeathTrigger;

        /// <summary>
        /// -1 matches no enum member, so the first SetFacing call from Awake passes the
        /// unchanged-facing check and writes the animator.
        /// </summary>
        private FacingDirection _currentFacing = (FacingDirection)(-1);

        private void Awake()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (damageReceiver == null)
            {
                damageReceiver = GetComponent<DamageOnTouch>();
            }

            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }

            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>(true);
            }

            // An empty array falls back to every SpriteRenderer under this object, inactive ones
            // included.
            if (spriteRenderers == null || spriteRenderers.Length == 0)
            {
                spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            }

            if (collidersToDisableOnDeath == null || collidersToDisableOnDeath.Length == 0)
            {
                // The fallback collects every Collider2D in the hierarchy, triggers and this
                // object's own colliders included, so all of them are disabled on death.
                collidersToDisableOnDeath = GetComponentsInChildren<Collider2D>(true);
            }

            if (health != null && configureHealthOnAwake)
            {
                health.InitialHealth = maxHealth;
                health.MaximumHealth = maxHealth;
                health.SetHealth(maxHealth);
            }

            // Turning off the Health's own destroy and model-hiding on death leaves hiding and
            // destruction to HandleDeath's settings.
            if (health != null && handleDeathInThisComponent)
            {
                health.DestroyOnDeath = false;
                health.DisableModelOnDeath = false;
            }

            if (damageReceiver != null)
            {
                damageReceiver.Owner = gameObject;
                damageReceiver.DamageTakenHealth = health;
            }

            // Parameters must be cached before SetFacing; otherwise every has-flag is still false
            // and the Idle bool is never set.
            CacheAnimatorParameters();
            SetFacing(FacingDirection.Idle);
            InitializePatrolIndex();
        }

        private void OnEnable()
        {
            if (health != null)
            {
                // Subscribing in OnEnable and unsubscribing in OnDisable keeps the handler from
                // staying attached to the Health while this component is off.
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

        private void FixedUpdate()
        {
            if (isDefeated)
            {
                return;
            }

            Patrol();
        }

        /// <summary>
        /// Both trigger and solid contacts are checked on every physics step they persist. The
        /// cooldown in TryDamagePlayer limits how often damage actually lands.
        /// </summary>
        private void OnTriggerStay2D(Collider2D other)
        {
            TryDamagePlayer(other != null ? other.gameObject : null);
        }

        private void OnCollisionStay2D(Collision2D collision)
        {
            TryDamagePlayer(collision != null ? collision.gameObject : null);
        }

        private void Patrol()
        {
            // With no usable waypoint, speed drops to zero at once and the idle facing is shown.
            if (patrolPoints == null || patrolPoints.Length == 0 || !HasValidPatrolPoint())
            {
                _currentSpeed = 0f;
                SetFacing(FacingDirection.Idle);
                return;
            }

            // During a wait, the enemy does not move, but its speed still bleeds off at the
            // acceleration rate. With acceleration 16 and speed 2.5, a 0.1 s wait leaves 0.9, and
            // the next leg starts from that speed.
            if (Time.time < _waitUntil)
            {
                _currentSpeed = Mathf.MoveTowards(_currentSpeed, 0f, acceleration * Time.fixedDeltaTime);
                SetFacing(FacingDirection.Idle);
                return;
            }

            Transform targetPoint = patrolPoints[currentPatrolIndex].Point;

            // A waypoint whose Point is unassigned or destroyed is skipped, and the enemy does not
            // move on this step.
            if (targetPoint == null)
            {
                AdvancePatrolPoint();
                return;
            }

            Vector2 currentPosition = body != null ? body.position : (Vector2)transform.position;
            Vector2 targetPosition = targetPoint.position;
            Vector2 directionVector = targetPosition - currentPosition;

            // On arrival, the pause comes from the waypoint just reached. A zero WaitTime resumes
            // on the next step with speed unchanged.
            if (directionVector.magnitude <= waypointReachDistance)
            {
                _waitUntil = Time.time + patrolPoints[currentPatrolIndex].WaitTime;
                AdvancePatrolPoint();
                return;
            }

            // A positive override on the target waypoint replaces patrolSpeed for the leg toward
            // that waypoint.
            float targetSpeed = patrolPoints[currentPatrolIndex].SpeedOverride > 0f
                ? patrolPoints[currentPatrolIndex].SpeedOverride
                : patrolSpeed;

            // Speed ramps by acceleration per second. With 16 and a fixed step of 0.02, it gains
            // 0.32 per step and reaches 2.5 on the eighth step.
            _currentSpeed = Mathf.MoveTowards(
                _currentSpeed,
                targetSpeed,
                acceleration * Time.fixedDeltaTime
            );

            Vector2 normalizedDirection = directionVector.normalized;

            // MoveTowards does not overshoot, so a large step lands exactly on the waypoint, and
            // the next FixedUpdate detects the arrival.
            Vector2 nextPosition = Vector2.MoveTowards(
                currentPosition,
                targetPosition,
                _currentSpeed * Time.fixedDeltaTime
            );

            // With a Rigidbody2D, the move goes through the physics body; without one, the
            // transform is set directly.
            if (body != null)
            {
                body.MovePosition(nextPosition);
            }
            else
            {
                transform.position = nextPosition;
            }

            if (faceDirectionOfTravel)
            {
                SetFacing(GetFacingFromDirection(normalizedDirection));
            }
        }

        private void TryDamagePlayer(GameObject other)
        {
            if (isDefeated)
            {
                return;
            }

            if (other == null)
            {
                return;
            }

            // A single timestamp is shared by every contact, so one hit blocks all further hits,
            // on any target, for damageCooldown seconds.
            if (Time.time < _lastDamageTime + damageCooldown)
            {
                return;
            }

            if (!IsPlayerObject(other))
            {
                return;
            }

            // Health, and later the controller, are searched from the touched object upward, so
            // touching a child collider of the player still finds its components.
            Health playerHealth = other.GetComponentInParent<Health>();

            if (playerHealth == null || playerHealth.CurrentHealth <= 0f)
            {
                return;
            }

            // The direction points from this enemy toward the player and is passed to Damage.
            Vector3 direction = (other.transform.position - transform.position).normalized;

            playerHealth.Damage(
                contactDamage,
                gameObject,
                0f,
                invincibilityDuration,
                direction
            );

            TopDownController playerController = other.GetComponentInParent<TopDownController>();

            // Knockback uses knockbackForce's own direction, not the direction to the player. The
            // default (12, 12, 0) pushes up and right with a strength of about 16.97, wherever the
            // player stands.
            if (playerController != null && knockbackForce != Vector3.zero)
            {
                playerController.Impact(knockbackForce.normalized, knockbackForce.magnitude);
            }

            // The timestamp is set only after damage is applied, so rejected contacts do not
            // restart the cooldown.
            _lastDamageTime = Time.time;
        }

        /// <summary>
        /// Checks the object and then each ancestor for the player tag, so untagged child colliders
        /// of a tagged player still count.
        /// </summary>
        private bool IsPlayerObject(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            if (target.CompareTag(playerTag))
            {
                return true;
            }

            Transform current = target.transform.parent;

            while (current != null)
            {
                if (current.CompareTag(playerTag))
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// One non-null Point is enough; Patrol stops entirely only when every entry is empty.
        /// </summary>
        private bool HasValidPatrolPoint()
        {
            for (int i = 0; i < patrolPoints.Length; i++)
            {
                if (patrolPoints[i].Point != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the starting waypoint: the nearest non-null point, or the inspector index clamped
        /// into range. If every Point is null, the index stays 0.
        /// </summary>
        private void InitializePatrolIndex()
        {
            if (patrolPoints == null || patrolPoints.Length == 0)
            {
                currentPatrolIndex = 0;
                return;
            }

            if (!startAtClosestPoint)
            {
                currentPatrolIndex = Mathf.Clamp(currentPatrolIndex, 0, patrolPoints.Length - 1);
                return;
            }

            float closestDistance = float.PositiveInfinity;
            int closestIndex = 0;

            for (int i = 0; i < patrolPoints.Length; i++)
            {
                if (patrolPoints[i].Point == null)
                {
                    continue;
                }

                // The positions convert to Vector2, which drops z, so depth does not affect which
                // point is closest.
                float distance = Vector2.Distance(
                    transform.position,
                    patrolPoints[i].Point.position
                );

                // Strict less-than keeps the earliest index when two points are equally near.
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestIndex = i;
                }
            }

            currentPatrolIndex = closestIndex;
        }

        /// <summary>
        /// With a single waypoint, the index never changes. Once reached, each later step arrives
        /// again and restarts the wait.
        /// </summary>
        private void AdvancePatrolPoint()
        {
            if (patrolPoints == null || patrolPoints.Length <= 1)
            {
                return;
            }

            if (patrolMode == PatrolMode.Loop)
            {
                currentPatrolIndex = GetNextValidIndex(currentPatrolIndex + 1, 1);
                return;
            }

            // Example with four points: moving forward from index 3, candidate 4 is out of range,
            // so the direction flips to -1 and the candidate becomes 2. At index 0 moving back,
            // the direction flips to +1 and the candidate becomes 1.
            int candidateIndex = currentPatrolIndex + _patrolDirection;

            if (candidateIndex < 0 || candidateIndex >= patrolPoints.Length)
            {
                _patrolDirection *= -1;
                candidateIndex = currentPatrolIndex + _patrolDirection;
            }

            // Null points are skipped in the current direction, wrapping around the ends of the
            // array.
            currentPatrolIndex = GetNextValidIndex(candidateIndex, _patrolDirection);
        }

        /// <summary>
        /// Returns the first index with a non-null Point. The search starts at startIndex wrapped
        /// into range and steps by direction modulo the count; for example, with a count of 4, a
        /// start of -1 becomes 3. If nothing is found within count tries, the current index is
        /// kept.
        /// </summary>
        private int GetNextValidIndex(int startIndex, int direction)
        {
            int count = patrolPoints.Length;
            int safeStartIndex = ((startIndex % count) + count) % count;

            for (int i = 0; i < count; i++)
            {
                if (patrolPoints[safeStartIndex].Point != null)
                {
                    return safeStartIndex;
                }

                safeStartIndex = (safeStartIndex + direction + count) % count;
            }

            return currentPatrolIndex;
        }

        /// <summary>
        /// The dominant axis decides the facing. Equal magnitudes, such as an exact 45-degree
        /// diagonal, fall to the vertical branch and give Up or Down.
        /// </summary>
        private FacingDirection GetFacingFromDirection(Vector2 direction)
        {
            if (direction == Vector2.zero)
            {
                return FacingDirection.Idle;
            }

            if (Mathf.Abs(direction.x) > Mathf.Abs(direction.y))
            {
                return direction.x < 0f
                    ? FacingDirection.Left
                    : FacingDirection.Right;
            }

            return direction.y < 0f
                ? FacingDirection.Down
                : FacingDirection.Up;
        }

        /// <summary>
        /// The guard makes repeated OnDeath calls harmless. Setting isDefeated first stops
        /// FixedUpdate and contact damage from the next physics callback on.
        /// </summary>
        private void HandleDeath()
        {
            if (isDefeated)
            {
                return;
            }

            isDefeated = true;

            _currentSpeed = 0f;

            SetAllDirectionBools(false);
            SetAnimatorTrigger(_hasDeathTrigger, _deathTriggerHash);

            if (body != null)
            {
                // Clears any velocity the body still carries, so it comes to rest where it died.
                body.linearVelocity = Vector2.zero;
            }

            for (int i = 0; i < collidersToDisableOnDeath.Length; i++)
            {
                if (collidersToDisableOnDeath[i] != null)
                {
                    collidersToDisableOnDeath[i].enabled = false;
                }
            }

            PlayDeathParticles();

            // Sprites are hidden hideVisualsDelay seconds later through Invoke, while the
            // colliders are already off.
            if (hideVisualsOnDeath)
            {
                Invoke(nameof(HideVisuals), hideVisualsDelay);
            }

            if (destroyAfterDeath)
            {
                // Destroying this object after destroyDelay also removes the particles, unless
                // they were detached.
                Destroy(gameObject, destroyDelay);
            }
        }

        private void PlayDeathParticles()
        {
            if (deathParticles == null)
            {
                return;
            }

            // Detaching while keeping the world position leaves the effect where the enemy died
            // and lets it outlive this object's destruction.
            if (detachDeathParticles)
            {
                deathParticles.transform.SetParent(null, true);
            }

            // Stopping and clearing first makes the effect restart from scratch, even if it was
            // already playing.
            deathParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            deathParticles.Play(true);
        }

        private void HideVisuals()
        {
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                if (spriteRenderers[i] != null)
                {
                    spriteRenderers[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// A has-flag turns true only when the controller has a parameter with the matching name
        /// and type: a Bool for the directions and a Trigger for Death. The |= keeps a flag true
        /// once it has matched.
        /// </summary>
        private void CacheAnimatorParameters()
        {
            if (animator == null)
            {
                return;
            }

            _idleBoolHash = Animator.StringToHash(idleBoolParameter);
            _upBoolHash = Animator.StringToHash(upBoolParameter);
            _downBoolHash = Animator.StringToHash(downBoolParameter);
            _leftBoolHash = Animator.StringToHash(leftBoolParameter);
            _rightBoolHash = Animator.StringToHash(rightBoolParameter);
            _deathTriggerHash = Animator.StringToHash(deathTriggerParameter);

            AnimatorControllerParameter[] parameters = animator.parameters;

            for (int i = 0; i < parameters.Length; i++)
            {
                AnimatorControllerParameter parameter = parameters[i];

                if (parameter.type == AnimatorControllerParameterType.Bool)
                {
                    _hasIdleBool |= parameter.nameHash == _idleBoolHash;
                    _hasUpBool |= parameter.nameHash == _upBoolHash;
                    _hasDownBool |= parameter.nameHash == _downBoolHash;
                    _hasLeftBool |= parameter.nameHash == _leftBoolHash;
                    _hasRightBool |= parameter.nameHash == _rightBoolHash;
                }
                else if (parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasDeathTrigger |= parameter.nameHash == _deathTriggerHash;
                }
            }
        }

        /// <summary>
        /// The early return avoids rewriting the animator on every physics step while the facing is
        /// unchanged. On a change, all direction bools are cleared and then at most one is set.
        /// </summary>
        private void SetFacing(FacingDirection facing)
        {
            if (_currentFacing == facing)
            {
                return;
            }

            _currentFacing = facing;
            SetAllDirectionBools(false);

            switch (facing)
            {
                case FacingDirection.Idle:
                    SetAnimatorBool(_hasIdleBool, _idleBoolHash, true);
                    break;

                case FacingDirection.Up:
                    SetAnimatorBool(_hasUpBool, _upBoolHash, true);
                    break;

                case FacingDirection.Down:
                    SetAnimatorBool(_hasDownBool, _downBoolHash, true);
                    break;

                case FacingDirection.Left:
                    SetAnimatorBool(_hasLeftBool, _leftBoolHash, true);
                    break;

                case FacingDirection.Right:
                    SetAnimatorBool(_hasRightBool, _rightBoolHash, true);
                    break;
            }
        }

        private void SetAllDirectionBools(bool value)
        {
            SetAnimatorBool(_hasIdleBool, _idleBoolHash, value);
            SetAnimatorBool(_hasUpBool, _upBoolHash, value);
            SetAnimatorBool(_hasDownBool, _downBoolHash, value);
            SetAnimatorBool(_hasLeftBool, _leftBoolHash, value);
            SetAnimatorBool(_hasRightBool, _rightBoolHash, value);
        }

        private void SetAnimatorBool(bool hasParameter, int parameterHash, bool value)
        {
            if (animator != null && hasParameter)
            {
                animator.SetBool(parameterHash, value);
            }
        }

        private void SetAnimatorTrigger(bool hasParameter, int parameterHash)
        {
            if (animator != null && hasParameter)
            {
                animator.SetTrigger(parameterHash);
            }
        }

        /// <summary>
        /// Draws each waypoint and a line to the next one. In Loop mode the last point connects
        /// back to the first; in PingPong mode that closing line is left out, and lines are skipped
        /// wherever either end is null.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (patrolPoints == null || patrolPoints.Length == 0)
            {
                return;
            }

            Gizmos.color = Color.cyan;

            for (int i = 0; i < patrolPoints.Length; i++)
            {
                if (patrolPoints[i].Point == null)
                {
                    continue;
                }

                Gizmos.DrawWireSphere(patrolPoints[i].Point.position, 0.15f);

                int nextIndex = (i + 1) % patrolPoints.Length;

                if (patrolMode == PatrolMode.PingPong && i == patrolPoints.Length - 1)
                {
                    continue;
                }

                if (patrolPoints[nextIndex].Point != null)
                {
                    Gizmos.DrawLine(
                        patrolPoints[i].Point.position,
                        patrolPoints[nextIndex].Point.position
                    );
                }
            }
        }
    }
}
