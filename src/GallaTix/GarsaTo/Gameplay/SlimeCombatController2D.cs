/*
 * Changes a 2D enemy's requested movement for a single physics step so that it keeps apart from
 * other spacing-enabled enemies and stops short of the player. FixedUpdate first checks that
 * spacing applies and that the enemy is alive, has an active brain and is free to move. If not, it
 * runs the base step unchanged. Otherwise ResolveSpacedMovement gathers nearby Player and Enemies
 * bodies into fixed buffers, adds a push away from each one that is too close, and limits approach
 * speed toward the nearest player. _holdingPlayerDistance gives that limit a hysteresis band.
 * ApplyContactRecoil knocks the player back through FarmEnemyPlayerKnockback.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Keeps enemies spaced from each other and from the player by adjusting the requested
    /// movement for one physics step, then restores the original movement.
    /// </summary>
    [AddComponentMenu("GarsaTo/Enemies/Enemy Combat Controller 2D")]
    public sealed class SlimeCombatController2D : TopDownController2D
    {
        [Header("Combat Spacing")]
        [SerializeField] bool combatSpacingEnabled = true;
        [Tooltip("Empty enables spacing in every scene. A name restricts it to that scene.")]
        [SerializeField] string combatSceneName = "GarsaTo_Dev_Level1";
        [SerializeField, Min(0.01f)] float bodyRadius = 0.28f;
        [SerializeField, Min(0.01f)] float playerBodyRadius = 0.20f;
        [SerializeField, Min(0)] float stoppingBuffer = 0.08f;
        [SerializeField, Min(0)] float resumeBuffer = 0.08f;
        [SerializeField, Min(0)] float separationSpeed = 2.5f;
        [SerializeField, Min(0)] float separationResponsiveness = 8f;
        [SerializeField, Min(0)] float contactRecoilSpeed = 3f;
        [SerializeField, Min(0)] float contactRecoilDuration = 0.12f;

        [SerializeField] Collider2D footprint;

        [Tooltip("Optional short-range attack decision. Keeps spacing inside its authored detection reach.")]
        [SerializeField] AIDecisionDetectTargetRadius2D attackRange;

        Health _health;
        CharacterMovement _movement;
        Character _character;
        AIBrain _brain;
        EnemyGlobalEffectExemption _exemption;
        /// <summary>
        /// OverlapCircle fills at most 32 colliders, and any beyond that are ignored. Since
        /// uniqueCount never exceeds count, _seenBodies cannot overflow.
        /// </summary>
        readonly Collider2D[] _neighbors = new Collider2D[32];
        readonly Rigidbody2D[] _seenBodies = new Rigidbody2D[32];
        ContactFilter2D _neighborFilter;
        /// <summary>
        /// The flag is set once the enemy is within the stop gap. It is cleared only beyond the
        /// stop gap plus resumeBuffer, when no player is found, or when spacing is skipped.
        /// </summary>
        bool _holdingPlayerDistance;

        /// <summary>
        /// An EnemyGlobalEffectExemption on this object or any parent turns spacing off.
        /// </summary>
        public bool CombatSpacingActive =>
            combatSpacingEnabled && isActiveAndEnabled && _exemption == null &&
            (string.IsNullOrEmpty(combatSceneName) || gameObject.scene.name == combatSceneName);

        public bool CombatTrialActive => CombatSpacingActive;

        /// <summary>
        /// For example, bodyRadius 0.28 at lossyScale (2, -1.5) gives 0.28 * 2 = 0.56.
        /// </summary>
        float ScaledBodyRadius =>
            bodyRadius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y));

        protected override void Awake()
        {
            base.Awake();
            _health = GetComponent<Health>();
            _character = GetComponent<Character>();
            _movement = GetComponent<CharacterMovement>();
            _brain = GetComponentInChildren<AIBrain>();
            _exemption = GetComponentInParent<EnemyGlobalEffectExemption>(true);
            _neighborFilter = new ContactFilter2D
            {
                useTriggers = false,
                useLayerMask = true,
                layerMask = LayerMask.GetMask("Player", "Enemies")
            };
        }

        protected override void FixedUpdate()
        {
            if (!CombatSpacingActive || !FreeMovement || _health == null || _health.CurrentHealth <= 0f ||
                (_brain != null && !_brain.BrainActive) || footprint == null || !footprint.enabled ||
                _movement == null || _movement.MovementForbidden ||
                (_character != null && _character.ConditionState.CurrentState != CharacterStates.CharacterConditions.Normal))
            {
                _holdingPlayerDistance = false;
                base.FixedUpdate();
                return;
            }

            // The base step moves with the adjusted value, and restoring it afterward keeps the
            // change to one step rather than feeding it back in as a request.
            var requested = CurrentMovement;
            CurrentMovement = ResolveSpacedMovement(requested);
            base.FixedUpdate();
            CurrentMovement = requested;
        }

        Vector2 ResolveSpacedMovement(Vector2 requested)
        {
            var origin = (Vector2)footprint.bounds.center;
            var radius = ScaledBodyRadius;
            // With the defaults, 0.28 * 4 + 0.16 = 1.28, so the 1.5 floor sets the search radius.
            var searchRadius = Mathf.Max(1.5f, radius * 4f + stoppingBuffer + resumeBuffer);
            var count = gameObject.scene.GetPhysicsScene2D()
                .OverlapCircle(origin, searchRadius, _neighborFilter, _neighbors);
            var uniqueCount = 0;
            var separation = Vector2.zero;
            Collider2D player = null;
            var playerDistance = float.PositiveInfinity;

            for (var i = 0; i < count; i++)
            {
                var collider = _neighbors[i];
                var body = collider.attachedRigidbody;
                if (body == null || body == _rigidBody || !body.simulated) continue;

                var alreadySeen = false;
                // A body with several colliders counts only once.
                for (var s = 0; s < uniqueCount; s++) alreadySeen |= _seenBodies[s] == body;
                if (alreadySeen) continue;
                _seenBodies[uniqueCount++] = body;

                var health = body.GetComponent<Health>();
                if (health == null || health.CurrentHealth <= 0f) continue;

                var delta = origin - (Vector2)collider.bounds.center;
                var distance = delta.magnitude;
                float stopDistance;
                if (body.CompareTag("Player"))
                {
                    if (distance < playerDistance) { playerDistance = distance; player = collider; }
                    // With the defaults, 0.28 + 0.20 + 0.08 - 0.08 = 0.48, so the push starts just
                    // inside the point where the approach cap stops the enemy.
                    stopDistance = Mathf.Max(0.01f,
                        PlayerStopDistance(body.transform) - stoppingBuffer);
                }
                else
                {
                    var otherController = body.GetComponent<SlimeCombatController2D>();
                    // Enemies without active spacing are not pushed away from.
                    if (otherController == null || !otherController.CombatSpacingActive) continue;
                    stopDistance = radius + otherController.ScaledBodyRadius;
                }

                if (distance >= stopDistance) continue;
                var direction = distance > 0.001f ? delta / distance : CoincidentDirection(body);
                // For example, a stop distance of 0.56 at distance 0.46 gives 0.1 * 8 = 0.8, which
                // is under the 2.5 cap.
                separation += direction * Mathf.Min(separationSpeed, (stopDistance - distance) * separationResponsiveness);
            }

            // The summed push is capped too, so a crowd cannot push harder than separationSpeed.
            var adjusted = requested + Vector2.ClampMagnitude(separation, separationSpeed);
            if (player == null)
            {
                _holdingPlayerDistance = false;
                return adjusted;
            }

            var toPlayer = (Vector2)player.bounds.center - origin;
            var playerGap = toPlayer.magnitude;
            var stopGap = PlayerStopDistance(player.attachedRigidbody.transform);
            // With stopGap 0.56 and resumeBuffer 0.08, holding starts at 0.56 or closer and ends
            // only past 0.64, which stops jitter at the edge.
            if (playerGap <= stopGap) _holdingPlayerDistance = true;
            else if (playerGap > stopGap + resumeBuffer) _holdingPlayerDistance = false;

            if (playerGap > 0.001f)
            {
                var playerDirection = toPlayer / playerGap;
                // The limit is the speed that would close the remaining gap in one step: a gap of
                // 0.66, stopGap 0.56 and a 0.02 step give 5. Only the part of the movement toward
                // the player is trimmed, and sideways motion is kept.
                var maximumApproach = _holdingPlayerDistance
                    ? 0f
                    : Mathf.Max(0f, (playerGap - stopGap) / Time.fixedDeltaTime);
                var playerSpeed = Vector2.Dot(adjusted, playerDirection);
                if (playerSpeed > maximumApproach) adjusted -= playerDirection * (playerSpeed - maximumApproach);
            }
            else
            {
                // When sitting on the player's center there is no direction to measure, so the
                // request is replaced by a sideways push.
                adjusted = CoincidentDirection(player.attachedRigidbody) * separationSpeed;
            }

            return adjusted;
        }

        float PlayerRadius(Transform player) =>
            playerBodyRadius * Mathf.Max(Mathf.Abs(player.lossyScale.x), Mathf.Abs(player.lossyScale.y));

        float PlayerStopDistance(Transform player)
        {
            var naturalDistance = ScaledBodyRadius + PlayerRadius(player) + stoppingBuffer;
            if (attackRange == null || footprint == null) return naturalDistance;

            var anchorGap = Vector2.Distance(
                (Vector2)attackRange.transform.position + (Vector2)attackRange.DetectionOriginOffset,
                (Vector2)footprint.bounds.center);
            // Keeps the stop point inside the attack decision's reach, with a 0.03 margin. For
            // example, radius 0.6 and anchorGap 0.2 give 0.37, below a natural distance of 0.56.
            return Mathf.Min(naturalDistance, Mathf.Max(0.01f, attackRange.Radius - anchorGap - 0.03f));
        }

        /// <summary>
        /// Two spacing enemies on the same point compare instance IDs in opposite order, so one
        /// moves right and the other moves left.
        /// </summary>
        Vector2 CoincidentDirection(Rigidbody2D other) =>
            _rigidBody.GetInstanceID() >= other.GetInstanceID() ? Vector2.right : Vector2.left;

        /// <summary>Pushes a damageable player; no force or velocity is added to the slime.</summary>
        public void ApplyContactRecoil(Health playerHealth, Vector2 direction)
        {
            if (!CombatSpacingActive || playerHealth == null || playerHealth.CurrentHealth <= 0f) return;
            // A near-zero direction falls back to the opposite of this enemy's current facing.
            if (direction.sqrMagnitude < 0.0001f) direction = -(Vector2)CurrentDirection;
            FarmEnemyPlayerKnockback.Apply(playerHealth, direction, contactRecoilSpeed, contactRecoilDuration);
        }
    }
}
