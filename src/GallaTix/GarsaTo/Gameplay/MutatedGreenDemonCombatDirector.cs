/*
 * Chooses and runs the boss's attacks. Each frame, when no attack is running, the attack cooldown
 * has run out, the boss is alive and a target exists, it starts a hurl or a melee coroutine based
 * on distance. Each attack locks movement, waits a windup, deals the hit or spawns projectiles,
 * waits a recovery, then restores movement and sets the cooldown. On low health a berserk mode can
 * be rolled: hurls take priority over melee, fire a fanned volley at higher speed and shorten the
 * next cooldown. `_attacking` and `_cooldownRemaining` gate both attack selection and the berserk
 * roll, so a roll only happens between attacks.
 */
using UnityEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class MutatedGreenDemonCombatDirector : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private AIBrain brain;
        [SerializeField] private CharacterMovement movement;
        [SerializeField] private CharacterOrientation2D orientation;
        [SerializeField] private Health health;
        [SerializeField] private MutatedGreenDemonSpriteAnimator spriteAnimator;
        [SerializeField] private MutatedGreenDemonAudioController audioController;
        [SerializeField] private Transform projectileSpawn;
        /// <summary>
        /// An empty or null array disables hurls entirely. Null slots are skipped by
        /// GetRandomProjectilePrefab.
        /// </summary>
        [SerializeField] private MutatedGreenDemonProjectile2D[] projectilePrefabs;

        [Header("Range Selection")]
        [SerializeField, Min(0.1f)] private float meleeRange = 1.45f;
        [SerializeField, Min(0.1f)] private float maximumHurlRange = 7.5f;
        [SerializeField, Min(0f)] private float attackCooldown = 1.65f;

        [Header("Melee")]
        [SerializeField, Min(0f)] private float meleeDamage = 14f;
        [SerializeField, Min(0f)] private float meleeWindup = 0.28f;
        [SerializeField, Min(0f)] private float meleeRecovery = 0.48f;
        /// <summary>
        /// The x component is mirrored toward the target's side in ApplyMeleeDamage. The gizmo
        /// draws it unmirrored.
        /// </summary>
        [SerializeField] private Vector2 meleeCenterOffset = new Vector2(0.62f, 0.35f);
        [SerializeField, Min(0.1f)] private float meleeHitRadius = 0.95f;
        /// <summary>
        /// Default is layer 10. IsPlayerHealth also accepts anything tagged "Player", whatever its
        /// layer.
        /// </summary>
        [SerializeField] private LayerMask playerLayerMask = 1 << 10;
        [SerializeField, Min(0f)] private float meleeKnockback = 4.5f;

        [Header("Hurl")]
        [SerializeField, Min(0f)] private float hurlWindup = 0.52f;
        [SerializeField, Min(0f)] private float hurlRecovery = 0.42f;
        [SerializeField] private Vector2 projectileSpawnOffset = new Vector2(0.38f, 0.7f);
        /// <summary>
        /// A fresh random angle in ±this range is drawn for every projectile and added on top of
        /// any berserk spread.
        /// </summary>
        [SerializeField, Range(0f, 15f)] private float aimScatterDegrees = 3f;

        [Header("Berserk")]
        [SerializeField] private bool berserkEnabled = true;
        [SerializeField, Range(0.01f, 0.99f)] private float berserkHealthThreshold = 0.5f;
        /// <summary>
        /// This value is capped at berserkHealthThreshold when used, so the critical band can never
        /// start above the berserk band.
        /// </summary>
        [SerializeField, Range(0.01f, 0.99f)] private float criticalHealthThreshold = 0.2f;
        [SerializeField, Range(0f, 1f)] private float berserkChanceBelowHalfHealth = 0.5f;
        [SerializeField, Range(0f, 1f)] private float berserkChanceAtCriticalHealth = 0.8f;
        [SerializeField, Min(0.1f)] private float berserkDuration = 3.5f;
        [Tooltip("Minimum downtime after a berserk ends before another activation roll is allowed.")]
        [SerializeField, Min(0f)] private float berserkCooldown = 14f;
        [Tooltip("Delay before retrying when an eligible berserk probability roll fails.")]
        [SerializeField, Min(0.1f)] private float berserkFailedRollRetryDelay = 6f;
        /// <summary>
        /// SpawnProjectileVolley applies the same floor of 2, so a berserk hurl always fires at
        /// least two projectiles.
        /// </summary>
        [SerializeField, Min(2)] private int berserkProjectilesPerHurl = 3;
        [SerializeField, Min(1f)] private float berserkProjectileSpeedMultiplier = 1.55f;
        /// <summary>
        /// Multiplies attackCooldown after a berserk hurl. With the defaults, 1.65 × 0.6 gives a
        /// 0.99 s cooldown.
        /// </summary>
        [SerializeField, Range(0.1f, 1f)] private float berserkAttackCooldownMultiplier = 0.6f;
        [SerializeField, Range(0f, 30f)] private float berserkProjectileSpreadDegrees = 10f;

        private float _cooldownRemaining;
        private bool _attacking;
        /// <summary>
        /// Holds the lock state from before the current attack, so ReleaseMovement restores it. A
        /// movement lock set elsewhere therefore survives the attack.
        /// </summary>
        private bool _movementWasForbidden;
        private bool _berserkActive;
        private float _berserkTimeRemaining;
        private float _berserkCooldownRemaining;
        private float _berserkFailedRollDelayRemaining;

        public bool IsBerserkActive => _berserkActive;

        private void Awake()
        {
            if (brain == null) brain = GetComponent<AIBrain>();
            if (health == null) health = GetComponent<Health>();
            if (spriteAnimator == null) spriteAnimator = GetComponent<MutatedGreenDemonSpriteAnimator>();
            if (audioController == null) audioController = GetComponent<MutatedGreenDemonAudioController>();

            Character character = GetComponent<Character>();
            if (character != null)
            {
                if (movement == null) movement = character.FindAbility<CharacterMovement>();
                if (orientation == null) orientation = character.FindAbility<CharacterOrientation2D>();
            }
        }

        private void OnDisable()
        {
            // Stopping the coroutines means EndAttack never runs, so movement and the attack flag
            // are restored here. The attack cooldown is left unchanged. Berserk is cleared without
            // starting its cooldown.
            StopAllCoroutines();
            ReleaseMovement();
            _attacking = false;
            _berserkActive = false;
            _berserkTimeRemaining = 0f;
        }

        private void Update()
        {
            // Berserk is updated before the attack choice, so a berserk that starts this frame
            // already favours hurls.
            UpdateBerserkState();

            if (_cooldownRemaining > 0f)
                _cooldownRemaining -= Time.deltaTime;

            if (_attacking || _cooldownRemaining > 0f || IsDead()) return;

            Transform target = ResolveTarget();
            if (target == null) return;

            float distance = Vector2.Distance(transform.position, target.position);
            // Hurling also requires at least one prefab slot. When every slot is null, PerformHurl
            // exits without starting an attack and Update tries again on the next frame.
            bool canHurl = distance <= maximumHurlRange && projectilePrefabs != null && projectilePrefabs.Length > 0;
            // Berserk prefers a hurl even at melee distance. Outside berserk, melee wins whenever
            // the target is within meleeRange.
            if (_berserkActive && canHurl) StartCoroutine(PerformHurl(target));
            else if (distance <= meleeRange) StartCoroutine(PerformMelee(target));
            else if (canHurl) StartCoroutine(PerformHurl(target));
        }

        private System.Collections.IEnumerator PerformMelee(Transform target)
        {
            BeginAttack(target);
            spriteAnimator?.PlayMelee();
            audioController?.PlayMeleeWindup();
            yield return new WaitForSeconds(meleeWindup);
            // If the boss dies during the windup, no damage is dealt. The recovery wait and
            // EndAttack still run, so movement is restored.
            if (!IsDead())
            {
                audioController?.PlayMeleeSwing();
                bool connected = ApplyMeleeDamage(target);
                audioController?.PlayMeleeResult(connected);
            }
            yield return new WaitForSeconds(meleeRecovery);
            EndAttack();
        }

        private System.Collections.IEnumerator PerformHurl(Transform target)
        {
            MutatedGreenDemonProjectile2D projectilePrefab = GetRandomProjectilePrefab();
            // Exits before BeginAttack, so no lock or cooldown is applied.
            if (projectilePrefab == null) yield break;
            BeginAttack(target);
            // Captured at the start, so a berserk that expires during the windup still fires the
            // full volley and gets the shortened cooldown.
            bool berserkHurl = _berserkActive;
            spriteAnimator?.PlayHurl();
            audioController?.PlayHurlWindup(projectilePrefab.ProjectileKind);
            // Used as the aim point if the target is destroyed during the windup.
            Vector3 targetSnapshot = target.position;
            yield return new WaitForSeconds(hurlWindup);
            if (!IsDead())
            {
                audioController?.PlayHurlRelease();
                SpawnProjectileVolley(projectilePrefab, target != null ? target.position : targetSnapshot, berserkHurl);
            }
            yield return new WaitForSeconds(hurlRecovery);
            EndAttack(berserkHurl ? berserkAttackCooldownMultiplier : 1f);
        }

        private void BeginAttack(Transform target)
        {
            _attacking = true;
            FaceTarget(target);
            if (movement != null)
            {
                // Records the prior lock state, locks movement and zeroes any current movement so
                // the boss stands still for the whole attack.
                _movementWasForbidden = movement.MovementForbidden;
                movement.MovementForbidden = true;
                movement.SetMovement(Vector2.zero);
            }
        }

        private void EndAttack(float cooldownMultiplier = 1f)
        {
            ReleaseMovement();
            _attacking = false;
            // The multiplier is floored at 0.1, so the cooldown is never shorter than a tenth of
            // attackCooldown.
            _cooldownRemaining = attackCooldown * Mathf.Max(0.1f, cooldownMultiplier);
        }

        private void ReleaseMovement()
        {
            if (movement != null) movement.MovementForbidden = _movementWasForbidden;
        }

        private void FaceTarget(Transform target)
        {
            if (orientation == null || target == null) return;
            // A target at exactly the same x counts as East.
            orientation.Face(target.position.x >= transform.position.x
                ? Character.FacingDirections.East
                : Character.FacingDirections.West);
        }

        private bool ApplyMeleeDamage(Transform target)
        {
            // Mirrors the hit circle toward the target's side. With no target it defaults to the
            // right.
            float horizontalDirection = target != null && target.position.x < transform.position.x ? -1f : 1f;
            Vector2 center = (Vector2)transform.position + new Vector2(meleeCenterOffset.x * horizontalDirection, meleeCenterOffset.y);
            Collider2D[] hits = Physics2D.OverlapCircleAll(center, meleeHitRadius);
            // One Health reached through several colliders is damaged only once per swing.
            var damagedTargets = new System.Collections.Generic.HashSet<Health>();

            foreach (Collider2D hit in hits)
            {
                Health targetHealth = hit.GetComponentInParent<Health>();
                if (IsPlayerHealth(targetHealth) && damagedTargets.Add(targetHealth))
                    DamageMeleeTarget(targetHealth);
            }

            // If the attack is already committed in the player's direction, preserve the definitive hit
            // even when the narrow body collider falls just outside the tuned radius.
            Health directTarget = target != null ? target.GetComponentInParent<Health>() : null;
            // The fallback is measured from the circle centre to the target's pivot, with 0.6
            // added to the radius. With the defaults it connects within 0.95 + 0.6 = 1.55 units.
            // It only applies when the overlap found no player.
            if (damagedTargets.Count == 0 && IsPlayerHealth(directTarget) && Vector2.Distance(center, directTarget.transform.position) <= meleeHitRadius + 0.6f)
            {
                damagedTargets.Add(directTarget);
                DamageMeleeTarget(directTarget);
            }
            return damagedTargets.Count > 0;
        }

        private void DamageMeleeTarget(Health targetHealth)
        {
            // The direction from the boss to the target is used both for the damage direction and
            // the knockback impulse. The boss is passed as the instigator.
            Vector3 direction = (targetHealth.transform.position - transform.position).normalized;
            targetHealth.Damage(meleeDamage, gameObject, 0f, 0.25f, direction);
            Rigidbody2D targetRigidbody = targetHealth.GetComponentInParent<Rigidbody2D>();
            if (targetRigidbody != null && meleeKnockback > 0f)
                targetRigidbody.AddForce((Vector2)direction * meleeKnockback, ForceMode2D.Impulse);
        }

        private bool IsPlayerHealth(Health candidate)
        {
            // Health at zero or below is rejected, so dead players are neither hit again nor
            // knocked back.
            if (candidate == null || candidate.CurrentHealth <= 0f) return false;
            GameObject candidateObject = candidate.gameObject;
            int layerBit = 1 << candidateObject.layer;
            return (playerLayerMask.value & layerBit) != 0 || candidateObject.CompareTag("Player");
        }

        private MutatedGreenDemonProjectile2D GetRandomProjectilePrefab()
        {
            if (projectilePrefabs == null || projectilePrefabs.Length == 0) return null;
            // Starts at a random slot and wraps around until a non-null prefab is found. With
            // three slots and a start of 2, it checks 2, 0, then 1. A null slot passes its share
            // of picks to the next filled slot.
            int startIndex = Random.Range(0, projectilePrefabs.Length);
            for (int offset = 0; offset < projectilePrefabs.Length; offset++)
            {
                MutatedGreenDemonProjectile2D prefab = projectilePrefabs[(startIndex + offset) % projectilePrefabs.Length];
                if (prefab != null) return prefab;
            }
            return null;
        }

        private void SpawnProjectileVolley(MutatedGreenDemonProjectile2D prefab, Vector3 targetPosition, bool berserkHurl)
        {
            int projectileCount = berserkHurl ? Mathf.Max(2, berserkProjectilesPerHurl) : 1;
            float speedMultiplier = berserkHurl ? Mathf.Max(1f, berserkProjectileSpeedMultiplier) : 1f;
            float spread = berserkHurl ? Mathf.Max(0f, berserkProjectileSpreadDegrees) : 0f;

            for (int projectileIndex = 0; projectileIndex < projectileCount; projectileIndex++)
            {
                // Spreads the angles evenly from -spread to +spread. For three projectiles with a
                // 10° spread, the positions are 0, 0.5 and 1, giving -10°, 0° and +10°.
                float spreadPosition = projectileCount <= 1 ? 0.5f : projectileIndex / (float)(projectileCount - 1);
                float angleOffset = Mathf.Lerp(-spread, spread, spreadPosition);
                SpawnProjectile(prefab, targetPosition, angleOffset, speedMultiplier);
            }
        }

        private void SpawnProjectile(MutatedGreenDemonProjectile2D prefab, Vector3 targetPosition, float angleOffsetDegrees, float speedMultiplier)
        {
            if (prefab == null) return;
            // The facing side only moves the fallback spawn point. An assigned projectileSpawn
            // transform is used as is.
            float horizontalDirection = targetPosition.x < transform.position.x ? -1f : 1f;
            Vector3 fallbackSpawnPosition = transform.position + new Vector3(projectileSpawnOffset.x * horizontalDirection, projectileSpawnOffset.y, 0f);
            Vector3 spawnPosition = projectileSpawn != null ? projectileSpawn.position : fallbackSpawnPosition;
            Vector2 launchDirection = ((Vector2)targetPosition - (Vector2)spawnPosition).normalized;
            float randomVerticalAngle = angleOffsetDegrees + Random.Range(-aimScatterDegrees, aimScatterDegrees);
            // Rotates the aim direction around the z axis by the spread offset plus the random
            // scatter, then renormalises it.
            Vector3 launchDirection3D = Quaternion.Euler(0f, 0f, randomVerticalAngle) * new Vector3(launchDirection.x, launchDirection.y, 0f);
            launchDirection = new Vector2(launchDirection3D.x, launchDirection3D.y).normalized;

            MutatedGreenDemonProjectile2D projectileInstance = Instantiate(prefab, spawnPosition, Quaternion.identity);
            // The projectile gets the boss as its owner, plus the final direction and the speed
            // multiplier.
            projectileInstance.Launch(gameObject, launchDirection, speedMultiplier);
        }

        private void UpdateBerserkState()
        {
            // While berserk is active, no new roll happens. It ends when the duration runs out or
            // the boss dies.
            if (_berserkActive)
            {
                _berserkTimeRemaining -= Time.deltaTime;
                if (_berserkTimeRemaining <= 0f || IsDead()) EndBerserk();
                return;
            }

            // Both berserk timers only count down while berserk is inactive, so the cooldown
            // starts when berserk ends.
            if (_berserkCooldownRemaining > 0f) _berserkCooldownRemaining -= Time.deltaTime;
            if (_berserkFailedRollDelayRemaining > 0f) _berserkFailedRollDelayRemaining -= Time.deltaTime;
            if (!berserkEnabled || _attacking || _cooldownRemaining > 0f || IsDead() || ResolveTarget() == null || _berserkCooldownRemaining > 0f || _berserkFailedRollDelayRemaining > 0f) return;

            float healthRatio = GetHealthRatio();
            // At or above the threshold, no roll is made and no retry delay is set, so eligibility
            // is checked again on every frame.
            if (healthRatio >= Mathf.Clamp01(berserkHealthThreshold)) return;

            // With thresholds of 0.5 and 0.2, a health ratio of 0.3 rolls at 0.5 chance and a
            // ratio of 0.15 rolls at 0.8 chance.
            float normalizedCriticalThreshold = Mathf.Min(Mathf.Clamp01(criticalHealthThreshold), Mathf.Clamp01(berserkHealthThreshold));
            float activationChance = healthRatio <= normalizedCriticalThreshold
                ? berserkChanceAtCriticalHealth
                : berserkChanceBelowHalfHealth;
            // A failed roll blocks further rolls for the retry delay, which is floored at 0.1 s.
            if (Random.value < Mathf.Clamp01(activationChance)) StartBerserk();
            else _berserkFailedRollDelayRemaining = Mathf.Max(0.1f, berserkFailedRollRetryDelay);
        }

        private void StartBerserk()
        {
            _berserkActive = true;
            _berserkTimeRemaining = Mathf.Max(0.1f, berserkDuration);
            _berserkFailedRollDelayRemaining = 0f;
            audioController?.PlayBerserk();
        }

        private void EndBerserk()
        {
            // The guard keeps a repeated call from restarting the berserk cooldown.
            if (!_berserkActive) return;
            _berserkActive = false;
            _berserkTimeRemaining = 0f;
            _berserkCooldownRemaining = Mathf.Max(0f, berserkCooldown);
        }

        private float GetHealthRatio()
        {
            // Reads the MasterHealth when one is set, so the ratio reflects the shared health
            // pool.
            Health actualHealth = health != null && health.MasterHealth != null ? health.MasterHealth : health;
            if (actualHealth == null) return 1f;
            // The maximum is floored at 1 to avoid division by zero. For example, 30 / 100 gives
            // 0.3. With no Health at all, the ratio is 1, which never triggers berserk.
            return actualHealth.CurrentHealth / Mathf.Max(1f, actualHealth.MaximumHealth);
        }

        private Transform ResolveTarget()
        {
            // When a brain exists, its Target is returned even if null. The tag search is only
            // used when there is no brain.
            if (brain != null) return brain.Target;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            return player != null ? AITargetConcealment.Resolve(player.transform) : null;
        }

        private bool IsDead()
        {
            // The boss counts as dead if either the animator reports death or the health has
            // reached zero.
            return (spriteAnimator != null && spriteAnimator.IsDead) ||
                   (health != null && health.CurrentHealth <= 0f);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere((Vector2)transform.position + meleeCenterOffset, meleeHitRadius);
            Gizmos.color = new Color(1f, 0.65f, 0f, 1f);
            Gizmos.DrawWireSphere(transform.position, maximumHurlRange);
        }
    }
}
