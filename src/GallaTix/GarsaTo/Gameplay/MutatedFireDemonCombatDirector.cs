/*
 * Runs a miniboss's combat each frame: it picks between calling in reinforcements, a melee swing
 * and a sustained fire breath, based on the AI brain's target, its distance and several cooldowns.
 * Below a health threshold a timed inferno phase can start, which changes that choice and boosts
 * the attacks. Update ticks the inferno and cooldown timers and then starts at most one attack
 * coroutine. Each attack coroutine calls BeginAttack first and EndAttack last, which lock and
 * restore movement and set the shared cooldown. Summoned enemies are kept in a list that is pruned
 * every frame and can be destroyed when the owner dies.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class MutatedFireDemonCombatDirector : MonoBehaviour
    {
        [Header("Range Selection")]
        [SerializeField, Min(0.1f)] private float meleeRange = 1.5f;
        /// <summary>
        /// Only decides whether a breath may start. The reach of the stream itself comes from
        /// flameRange in the flame data.
        /// </summary>
        [SerializeField, Min(0.1f)] private float maximumFlameRange = 4.5f;
        /// <summary>
        /// Base delay after every attack. A breath that ends while inferno is active multiplies it,
        /// e.g. 2.1 * 0.55 = 1.155 seconds.
        /// </summary>
        [SerializeField, Min(0f)] private float attackCooldown = 2.1f;

        [Header("Melee")]
        [SerializeField, Min(0f)] private float meleeDamage = 18f;
        [SerializeField, Min(0f)] private float meleeWindup = 0.25f;
        [SerializeField, Min(0f)] private float meleeRecovery = 0.42f;
        /// <summary>
        /// X is mirrored by which side the target is on, not by the orientation ability. With the
        /// target to the left, the center is position + (-0.64, 0.35).
        /// </summary>
        [SerializeField] private Vector2 meleeCenterOffset = new Vector2(0.64f, 0.35f);
        [SerializeField, Min(0.1f)] private float meleeHitRadius = 1f;
        /// <summary>
        /// Bit for layer 10. Melee uses it to filter hits, and the flame gets it through its data.
        /// </summary>
        [SerializeField] private LayerMask playerLayerMask = 1 << 10;
        [SerializeField, Min(0f)] private float meleeKnockback = 5.5f;

        [Header("Fire Breath")]
        [SerializeField, Min(0f)] private float flameWindup = 0.52f;
        /// <summary>
        /// Scaled by infernoDurationMultiplier when inferno is active at the moment the stream
        /// starts, e.g. 1.65 * 1.25 = 2.0625 seconds.
        /// </summary>
        [SerializeField, Min(0.1f)] private float flameDuration = 1.65f;
        [SerializeField, Min(0f)] private float flameRecovery = 0.55f;
        [SerializeField] private Vector2 flameOriginOffset = new Vector2(0.46f, 0.82f);
        [SerializeField] private Transform flameOrigin;
        [SerializeField] private MutatedFireDemonFlameStream flameStreamPrefab;
        [SerializeField] private Material flameMaterial;
        /// <summary>
        /// Both damage bounds are scaled by infernoDamageMultiplier when the flame data is built.
        /// With inferno the 9..13 range becomes 11.7..16.9.
        /// </summary>
        [SerializeField, Min(0f)] private float flameMinDamage = 9f;
        [SerializeField, Min(0f)] private float flameMaxDamage = 13f;
        [SerializeField, Min(0.5f)] private float flameRange = 4.4f;
        [SerializeField, Min(0.05f)] private float flameNozzleWidth = 0.24f;
        [SerializeField, Min(0.05f)] private float flameTipWidth = 1.45f;
        [SerializeField, Min(0.05f)] private float flameDamageInterval = 0.45f;
        [SerializeField, Min(0f)] private float flameInvincibilityDuration = 0.12f;
        [SerializeField, Min(0f)] private float flameFlickerDuration = 0.15f;
        [SerializeField, Min(0.01f)] private float flameExtendDuration = 0.12f;
        [SerializeField, Min(0.01f)] private float flameRetractDuration = 0.22f;
        [SerializeField] private LayerMask flameObstacleMask;
        [SerializeField] private AudioClip flameLoopClip;
        [SerializeField, Min(0f)] private float flameLightIntensity = 1.4f;
        [SerializeField, Min(0f)] private float flameLightRadius = 4.4f;

        [Header("Inferno State")]
        [SerializeField] private bool infernoEnabled = true;
        /// <summary>
        /// Inferno can only start while the health ratio is strictly below this value.
        /// </summary>
        [SerializeField, Range(0.01f, 0.99f)] private float infernoHealthThreshold = 0.5f;
        /// <summary>
        /// Rolled once on each frame where inferno is eligible. A failed roll blocks further rolls
        /// for infernoRetryDelay.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float infernoActivationChance = 0.7f;
        [SerializeField, Min(0.1f)] private float infernoDuration = 4.5f;
        /// <summary>
        /// Starts counting when an inferno ends, by timeout or by death.
        /// </summary>
        [SerializeField, Min(0f)] private float infernoCooldown = 12f;
        [SerializeField, Min(0.1f)] private float infernoRetryDelay = 4f;
        [SerializeField, Min(1f)] private float infernoDamageMultiplier = 1.3f;
        [SerializeField, Min(1f)] private float infernoDurationMultiplier = 1.25f;
        [SerializeField, Range(0.1f, 1f)] private float infernoCooldownMultiplier = 0.55f;

        [Header("Reinforcements")]
        [Tooltip("Three enemy types this miniboss can call into the fight.")]
        [SerializeField] private GameObject[] reinforcementPrefabs;
        [SerializeField, Min(0f)] private float initialSummonDelay = 7.5f;
        /// <summary>
        /// X is the minimum, clamped to at least 0.1. Y is raised to at least x. (14, 19) gives a
        /// random delay between 14 and 19 seconds after each summon cast.
        /// </summary>
        [SerializeField] private Vector2 summonCooldownRange = new Vector2(14f, 19f);
        [SerializeField, Range(0f, 1f)] private float summonChance = 0.7f;
        [SerializeField, Min(0.1f)] private float failedSummonRetryDelay = 3.5f;
        /// <summary>
        /// Counts only tracked summons that still exist and are alive, since PruneActiveSummons
        /// runs before each decision.
        /// </summary>
        [SerializeField, Min(1)] private int maxActiveSummons = 4;
        [SerializeField, Min(1)] private int summonsPerCast = 1;
        [SerializeField, Min(1)] private int infernoSummonsPerCast = 2;
        [SerializeField, Min(0f)] private float summonWindup = 0.8f;
        [SerializeField, Min(0f)] private float delayBetweenSummons = 0.18f;
        [SerializeField, Min(0f)] private float summonRecovery = 0.45f;
        [SerializeField, Min(0.1f)] private float minimumSummonRadius = 2f;
        [SerializeField, Min(0.1f)] private float maximumSummonRadius = 3.6f;
        [SerializeField, Min(0.1f)] private float summonClearanceRadius = 0.55f;
        [SerializeField, Min(1)] private int summonPositionAttempts = 14;
        /// <summary>
        /// Any collider on these layers within summonClearanceRadius of a candidate point rejects
        /// that point.
        /// </summary>
        [SerializeField] private LayerMask summonBlockingMask = 48384;
        [SerializeField] private bool despawnSummonsOnBossDeath = true;
        [SerializeField] private bool summonedEnemiesDropLoot;

        [Header("References")]
        [SerializeField] private AIBrain brain;
        [SerializeField] private CharacterMovement movement;
        [SerializeField] private CharacterOrientation2D orientation;
        [SerializeField] private Health health;
        [SerializeField] private MutatedGreenDemonSpriteAnimator spriteAnimator;
        [SerializeField] private MutatedGreenDemonAudioController audioController;

        /// <summary>
        /// One cooldown shared by all three attack kinds. EndAttack sets it, and the start of an
        /// inferno clears it.
        /// </summary>
        private float _cooldownRemaining;
        private bool _attacking;
        /// <summary>
        /// Holds the movement lock state from before an attack, so releasing restores it instead of
        /// forcing movement back on.
        /// </summary>
        private bool _movementWasForbidden;
        private bool _infernoActive;
        private float _infernoTimeRemaining;
        private float _infernoCooldownRemaining;
        private float _infernoRetryRemaining;
        /// <summary>
        /// Counts down only while the owner is alive, has a target and is not attacking.
        /// </summary>
        private float _summonCooldownRemaining;
        /// <summary>
        /// -1 means no prefab has been picked yet, so the first pick has nothing to avoid.
        /// </summary>
        private int _lastReinforcementIndex = -1;
        private MutatedFireDemonFlameStream _activeFlame;
        /// <summary>
        /// May hold destroyed objects until the next prune.
        /// </summary>
        private readonly List<GameObject> _activeSummons = new List<GameObject>();
        public bool IsInfernoActive { get { return _infernoActive; } }

        /// <summary>
        /// Fills any reference not set in the inspector from this GameObject. Movement and
        /// orientation are abilities looked up on the Character.
        /// </summary>
        private void Awake()
        {
            if (brain == null)
            {
                brain = GetComponent<AIBrain>();
            }

            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (spriteAnimator == null)
            {
                spriteAnimator = GetComponent<MutatedGreenDemonSpriteAnimator>();
            }

            if (audioController == null)
            {
                audioController = GetComponent<MutatedGreenDemonAudioController>();
            }

            Character owner = GetComponent<Character>();
            if (owner != null)
            {
                if (movement == null)
                {
                    movement = owner.FindAbility<CharacterMovement>();
                }

                if (orientation == null)
                {
                    orientation = owner.FindAbility<CharacterOrientation2D>();
                }
            }
        }

        private void OnEnable()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (health != null)
            {
                // The handlers are added here and removed in OnDisable, so they only run while
                // this component is enabled.
                health.OnDead?.AddListener(HandleOwnerDeath);
                health.OnRevive += HandleOwnerRevive;
            }

            // Every enable restarts the delay before the first summon.
            _summonCooldownRemaining = Mathf.Max(0f, initialSummonDelay);
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnDead?.RemoveListener(HandleOwnerDeath);
                health.OnRevive -= HandleOwnerRevive;
            }

            // Stopping coroutines cuts an attack short before EndAttack runs. The flame, the
            // movement lock and the attacking flag are therefore cleaned up here by hand.
            StopAllCoroutines();
            StopFlame();
            ReleaseMovement();
            _attacking = false;
            _infernoActive = false;
        }

        private void Update()
        {
            // Ticks before the death check, so an active inferno still sees the death and ends.
            UpdateInfernoState();
            _cooldownRemaining = Mathf.Max(0f, _cooldownRemaining - Time.deltaTime);
            if (IsDead())
            {
                return;
            }

            PruneActiveSummons();
            Transform target = ResolveTarget();
            if (target == null)
            {
                return;
            }

            // The summon timer pauses during any attack, so recovery time doesn't shorten it.
            if (!_attacking)
            {
                _summonCooldownRemaining = Mathf.Max(0f, _summonCooldownRemaining - Time.deltaTime);
            }

            if (_attacking || _cooldownRemaining > 0f)
            {
                return;
            }

            // A ready summon takes priority over melee and flame. A failed chance roll still uses
            // up this frame and waits at least 0.1 seconds before the next roll.
            if (CanAttemptSummon())
            {
                if (Random.value <= summonChance)
                {
                    StartCoroutine(PerformSummon(target));
                }
                else
                {
                    _summonCooldownRemaining = Mathf.Max(0.1f, failedSummonRetryDelay);
                }

                return;
            }

            // Measured between transform positions in 2D, ignoring colliders.
            float distance = Vector2.Distance(transform.position, target.position);
            if (distance <= meleeRange && !_infernoActive)
            {
                StartCoroutine(PerformMelee(target));
            }
            else if (distance <= maximumFlameRange && flameStreamPrefab != null)
            {
                StartCoroutine(PerformFlameBreath(target));
            }
            else if (distance <= meleeRange)
            {
                StartCoroutine(PerformMelee(target));
            }
        }

        /// <summary>
        /// True only when the summon cooldown has run out, fewer than max(1, maxActiveSummons) live
        /// summons exist, and at least one prefab entry is non-null.
        /// </summary>
        private bool CanAttemptSummon()
        {
            if (_summonCooldownRemaining > 0f || _activeSummons.Count >= Mathf.Max(1, maxActiveSummons))
            {
                return false;
            }

            if (reinforcementPrefabs == null || reinforcementPrefabs.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < reinforcementPrefabs.Length; i++)
            {
                if (reinforcementPrefabs[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        private IEnumerator PerformSummon(Transform target)
        {
            BeginAttack(target);
            spriteAnimator?.Play(MutatedGreenDemonSpriteAnimator.AnimationState.Hurl, true);
            audioController?.PlayBerserk();
            yield return new WaitForSeconds(summonWindup);

            // Free slots are counted after the windup, so deaths or spawns during it are included.
            // With max 4, 3 active and inferno casting 2: min(2, 1) = 1 spawn. With no free slots
            // the count is 0, but the cooldown still resets.
            int availableSlots = Mathf.Max(1, maxActiveSummons) - _activeSummons.Count;
            int configuredCount = _infernoActive ? infernoSummonsPerCast : summonsPerCast;
            int summonCount = Mathf.Min(Mathf.Max(1, configuredCount), Mathf.Max(0, availableSlots));
            // A spawn that finds no prefab or no clear position still counts as one iteration.
            for (int i = 0; i < summonCount && !IsDead(); i++)
            {
                SpawnReinforcement(target);
                // The delay falls only between spawns, never after the last one.
                if (i < summonCount - 1 && delayBetweenSummons > 0f)
                {
                    yield return new WaitForSeconds(delayBetweenSummons);
                }
            }

            ResetSummonCooldown();
            yield return new WaitForSeconds(summonRecovery);
            spriteAnimator?.Play(MutatedGreenDemonSpriteAnimator.AnimationState.Idle, false);
            EndAttack();
        }

        /// <summary>
        /// Spawns one enemy at a clear spot near the boss and tracks it. Returns false without
        /// spawning when no prefab is picked or no clear position is found.
        /// </summary>
        private bool SpawnReinforcement(Transform target)
        {
            GameObject prefab = GetNextReinforcementPrefab();
            if (prefab == null || !TryGetSummonPosition(out Vector3 position))
            {
                return false;
            }

            GameObject spawn = Instantiate(prefab, position, Quaternion.identity);
            _activeSummons.Add(spawn);
            if (!summonedEnemiesDropLoot)
            {
                // The true argument includes inactive children, so loot components that are
                // disabled now stay off if they are later activated.
                EnemyDeathLoot[] lootComponents = spawn.GetComponentsInChildren<EnemyDeathLoot>(true);
                for (int i = 0; i < lootComponents.Length; i++)
                {
                    lootComponents[i].enabled = false;
                }
            }

            AIBrain spawnedBrain = spawn.GetComponentInChildren<AIBrain>(true);
            if (spawnedBrain != null && target != null)
            {
                // The new enemy's brain starts with the boss's current target and its position
                // instead of having to find it.
                spawnedBrain.Target = target;
                spawnedBrain._lastKnownTargetPosition = target.position;
            }

            return true;
        }

        /// <summary>
        /// Walks the array in a circle from a random start. The first pass skips null entries and
        /// the index used last time. The second pass accepts that index too. With 3 prefabs, last =
        /// 1 and start = 1, index 1 is skipped and index 2 is returned.
        /// </summary>
        private GameObject GetNextReinforcementPrefab()
        {
            if (reinforcementPrefabs == null || reinforcementPrefabs.Length == 0)
            {
                return null;
            }

            int start = Random.Range(0, reinforcementPrefabs.Length);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int offset = 0; offset < reinforcementPrefabs.Length; offset++)
                {
                    int index = (start + offset) % reinforcementPrefabs.Length;
                    if (reinforcementPrefabs[index] == null)
                    {
                        continue;
                    }

                    // First prefer a different enemy, then fall back to whatever is available.
                    if (pass == 0 && index == _lastReinforcementIndex)
                    {
                        continue;
                    }

                    _lastReinforcementIndex = index;
                    return reinforcementPrefabs[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Tries up to summonPositionAttempts random points in a ring around the boss. The angle
        /// and radius are each uniform, so points cluster toward the inner edge. On failure it
        /// returns the boss position together with false.
        /// </summary>
        private bool TryGetSummonPosition(out Vector3 position)
        {
            float innerRadius = Mathf.Max(0.1f, minimumSummonRadius);
            // The outer radius is raised to at least the inner one, so Random.Range never gets
            // reversed bounds.
            float outerRadius = Mathf.Max(innerRadius, maximumSummonRadius);
            int attempts = Mathf.Max(1, summonPositionAttempts);

            for (int i = 0; i < attempts; i++)
            {
                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float distance = Random.Range(innerRadius, outerRadius);
                Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                Vector2 candidate = (Vector2)transform.position + offset;
                if (Physics2D.OverlapCircle(candidate, Mathf.Max(0.1f, summonClearanceRadius), summonBlockingMask) != null)
                {
                    continue;
                }

                // Keeps the boss's z, so the summon sits on the same depth plane.
                position = new Vector3(candidate.x, candidate.y, transform.position.z);
                return true;
            }

            position = transform.position;
            return false;
        }

        private void ResetSummonCooldown()
        {
            float min = Mathf.Max(0.1f, summonCooldownRange.x);
            float max = Mathf.Max(min, summonCooldownRange.y);
            _summonCooldownRemaining = Random.Range(min, max);
        }

        private void PruneActiveSummons()
        {
            // Runs backwards so RemoveAt doesn't shift entries that haven't been checked yet. An
            // entry goes when its object is destroyed, it has no Health in itself or its children,
            // or its health is zero or below.
            for (int i = _activeSummons.Count - 1; i >= 0; i--)
            {
                GameObject summon = _activeSummons[i];
                Health summonHealth = summon != null ? summon.GetComponentInChildren<Health>() : null;
                if (summon == null || summonHealth == null || summonHealth.CurrentHealth <= 0f)
                {
                    _activeSummons.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Destroys every tracked summon that still exists, then empties the list.
        /// </summary>
        private void DespawnActiveSummons()
        {
            for (int i = _activeSummons.Count - 1; i >= 0; i--)
            {
                if (_activeSummons[i] != null)
                {
                    Destroy(_activeSummons[i]);
                }
            }

            _activeSummons.Clear();
        }

        /// <summary>
        /// Damage is applied only if the owner is still alive after the windup. The recovery wait
        /// and EndAttack run either way.
        /// </summary>
        private IEnumerator PerformMelee(Transform target)
        {
            BeginAttack(target);
            spriteAnimator?.PlayMelee();
            audioController?.PlayMeleeWindup();
            yield return new WaitForSeconds(meleeWindup);

            if (!IsDead())
            {
                audioController?.PlayMeleeSwing();
                bool hit = ApplyMeleeDamage(target);
                audioController?.PlayMeleeResult(hit);
            }

            yield return new WaitForSeconds(meleeRecovery);
            EndAttack();
        }

        /// <summary>
        /// After the windup it spawns a flame stream. Every frame it moves the stream to the
        /// current origin and re-aims it at the target until the duration passes or the owner dies.
        /// It then stops the stream and waits out the recovery.
        /// </summary>
        private IEnumerator PerformFlameBreath(Transform target)
        {
            BeginAttack(target);
            spriteAnimator?.Play(MutatedGreenDemonSpriteAnimator.AnimationState.Hurl, true);
            yield return new WaitForSeconds(flameWindup);

            // Dying during the windup ends the attack with the normal cooldown and never spawns a
            // flame.
            if (IsDead())
            {
                EndAttack();
                yield break;
            }

            audioController?.PlayHurlRelease();
            // The direction is taken from the flame origin, not the body center, so the stream
            // points straight at the target from where it appears.
            Vector2 direction = DirectionTo(target, ResolveFlameOrigin(target));
            _activeFlame = Instantiate(flameStreamPrefab, ResolveFlameOrigin(target), Quaternion.identity);
            _activeFlame.Initialize(BuildFlameData(), gameObject, direction);

            float duration = flameDuration * (_infernoActive ? infernoDurationMultiplier : 1f);
            float elapsed = 0f;
            while (elapsed < duration && !IsDead())
            {
                Vector3 origin = ResolveFlameOrigin(target);
                direction = DirectionTo(target, origin);
                if (_activeFlame != null)
                {
                    _activeFlame.transform.position = origin;
                    _activeFlame.SetDirection(direction);
                }

                FaceTarget(target);
                elapsed += Time.deltaTime;
                yield return null;
            }

            StopFlame();
            yield return new WaitForSeconds(flameRecovery);
            spriteAnimator?.Play(MutatedGreenDemonSpriteAnimator.AnimationState.Idle, false);
            // Uses the inferno state at the end of the breath. An inferno that expired during the
            // breath gives the full cooldown.
            EndAttack(_infernoActive ? infernoCooldownMultiplier : 1f);
        }

        /// <summary>
        /// Makes a snapshot when the stream starts. An inferno that begins mid-breath doesn't
        /// change that stream's damage.
        /// </summary>
        private MutatedFireDemonFlameData BuildFlameData()
        {
            float multiplier = _infernoActive ? infernoDamageMultiplier : 1f;
            return new MutatedFireDemonFlameData
            {
                MinDamage = flameMinDamage * multiplier,
                MaxDamage = Mathf.Max(flameMinDamage, flameMaxDamage) * multiplier,
                Range = flameRange,
                NozzleWidth = flameNozzleWidth,
                TipWidth = flameTipWidth,
                DamageInterval = flameDamageInterval,
                InvincibilityDuration = flameInvincibilityDuration,
                FlickerDuration = flameFlickerDuration,
                ExtendDuration = flameExtendDuration,
                RetractDuration = flameRetractDuration,
                LightIntensity = flameLightIntensity,
                LightRadius = flameLightRadius,
                FlameMaterial = flameMaterial,
                LoopClip = flameLoopClip,
                PlayerLayerMask = playerLayerMask,
                ObstacleLayerMask = flameObstacleMask
            };
        }

        /// <summary>
        /// Clears the reference after stopping, so a second call does nothing.
        /// </summary>
        private void StopFlame()
        {
            if (_activeFlame != null)
            {
                _activeFlame.Stop();
                _activeFlame = null;
            }
        }

        /// <summary>
        /// An assigned flameOrigin transform wins. Otherwise the offset is mirrored by the target's
        /// side: with the target to the left it is (-0.46, 0.82) from the boss.
        /// </summary>
        private Vector3 ResolveFlameOrigin(Transform target)
        {
            if (flameOrigin != null)
            {
                return flameOrigin.position;
            }

            float direction = target != null && target.position.x < transform.position.x ? -1f : 1f;
            return transform.position + new Vector3(flameOriginOffset.x * direction, flameOriginOffset.y, 0f);
        }

        /// <summary>
        /// Returns a unit vector. It falls back to right when there is no target or the target is
        /// within 0.01 units of the origin, where normalizing would be unstable.
        /// </summary>
        private static Vector2 DirectionTo(Transform target, Vector3 origin)
        {
            if (target == null)
            {
                return Vector2.right;
            }

            Vector2 direction = target.position - origin;
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right;
        }

        /// <summary>
        /// Saves the old lock state before forcing the lock on. Update starts attacks only while
        /// none is running, so the saved state isn't overwritten mid-attack.
        /// </summary>
        private void BeginAttack(Transform target)
        {
            _attacking = true;
            FaceTarget(target);
            if (movement != null)
            {
                _movementWasForbidden = movement.MovementForbidden;
                movement.MovementForbidden = true;
                movement.SetMovement(Vector2.zero);
            }
        }

        /// <summary>
        /// The multiplier is clamped to at least 0.1, so the cooldown never drops below a tenth of
        /// attackCooldown.
        /// </summary>
        private void EndAttack(float cooldownMultiplier = 1f)
        {
            ReleaseMovement();
            _attacking = false;
            _cooldownRemaining = attackCooldown * Mathf.Max(0.1f, cooldownMultiplier);
        }

        private void ReleaseMovement()
        {
            if (movement != null)
            {
                movement.MovementForbidden = _movementWasForbidden;
            }
        }

        /// <summary>
        /// When both x values are equal it faces East.
        /// </summary>
        private void FaceTarget(Transform target)
        {
            if (orientation != null && target != null)
            {
                orientation.Face(target.position.x >= transform.position.x
                    ? Character.FacingDirections.East
                    : Character.FacingDirections.West);
            }
        }

        /// <summary>
        /// Damages each distinct living player Health whose collider overlaps the hit circle, on
        /// any layer. The HashSet stops several colliders of one character from hitting it twice.
        /// If nothing was hit, the target's own Health still takes damage when it is within
        /// meleeHitRadius + 0.6 of the center, e.g. 1.6 units with the default radius. Returns
        /// whether anything was damaged.
        /// </summary>
        private bool ApplyMeleeDamage(Transform target)
        {
            float facing = target != null && target.position.x < transform.position.x ? -1f : 1f;
            Vector2 center = (Vector2)transform.position + new Vector2(
                meleeCenterOffset.x * facing,
                meleeCenterOffset.y);
            Collider2D[] hits = Physics2D.OverlapCircleAll(center, meleeHitRadius);
            HashSet<Health> damaged = new HashSet<Health>();

            foreach (Collider2D hit in hits)
            {
                Health targetHealth = hit.GetComponentInParent<Health>();
                if (IsPlayerHealth(targetHealth) && damaged.Add(targetHealth))
                {
                    DamageMeleeTarget(targetHealth);
                }
            }

            Health fallback = target != null ? target.GetComponentInParent<Health>() : null;
            if (damaged.Count == 0 && IsPlayerHealth(fallback))
            {
                float distanceToFallback = Vector2.Distance(center, fallback.transform.position);
                if (distanceToFallback <= meleeHitRadius + 0.6f)
                {
                    DamageMeleeTarget(fallback);
                    damaged.Add(fallback);
                }
            }

            return damaged.Count > 0;
        }

        private void DamageMeleeTarget(Health targetHealth)
        {
            Vector3 direction = (targetHealth.transform.position - transform.position).normalized;
            // Passes the boss as instigator, no flicker, a 0.25-second invincibility window and
            // the direction from the boss to the target.
            targetHealth.Damage(
                meleeDamage,
                gameObject,
                0f,
                0.25f,
                direction);

            // The impulse goes to the first Rigidbody2D on the Health object or its parents, along
            // the same normalized direction, so its strength is exactly meleeKnockback.
            Rigidbody2D body = targetHealth.GetComponentInParent<Rigidbody2D>();
            if (body != null && meleeKnockback > 0f)
            {
                body.AddForce(direction * meleeKnockback, ForceMode2D.Impulse);
            }
        }

        /// <summary>
        /// A candidate counts when it is alive and either sits on a layer in playerLayerMask or
        /// carries the Player tag.
        /// </summary>
        private bool IsPlayerHealth(Health candidate)
        {
            if (candidate == null || candidate.CurrentHealth <= 0f)
            {
                return false;
            }

            int layerBit = 1 << candidate.gameObject.layer;
            return (playerLayerMask.value & layerBit) != 0 || candidate.CompareTag("Player");
        }

        /// <summary>
        /// While inferno is active, counts its time down and ends it on timeout or death, starting
        /// its cooldown. While inactive, ticks the cooldown and retry timers. It then rolls only
        /// when enabled, idle, alive, targeting, off both timers and below the health threshold,
        /// e.g. at 40/100 health with threshold 0.5.
        /// </summary>
        private void UpdateInfernoState()
        {
            if (_infernoActive)
            {
                _infernoTimeRemaining -= Time.deltaTime;
                if (_infernoTimeRemaining <= 0f || IsDead())
                {
                    _infernoActive = false;
                    _infernoCooldownRemaining = infernoCooldown;
                }

                return;
            }

            _infernoCooldownRemaining = Mathf.Max(0f, _infernoCooldownRemaining - Time.deltaTime);
            _infernoRetryRemaining = Mathf.Max(0f, _infernoRetryRemaining - Time.deltaTime);
            if (!infernoEnabled || _attacking || IsDead() || ResolveTarget() == null
                || _infernoCooldownRemaining > 0f || _infernoRetryRemaining > 0f
                || GetHealthRatio() >= infernoHealthThreshold)
            {
                return;
            }

            if (Random.value <= infernoActivationChance)
            {
                _infernoActive = true;
                _infernoTimeRemaining = infernoDuration;
                audioController?.PlayBerserk();
                // Clears the attack cooldown so the boosted behaviour begins on the next Update.
                _cooldownRemaining = 0f;
            }
            else
            {
                _infernoRetryRemaining = infernoRetryDelay;
            }
        }

        private float GetHealthRatio()
        {
            // Without usable health data the ratio is 1, which can never pass a threshold of at
            // most 0.99.
            if (health == null || health.MaximumHealth <= 0f)
            {
                return 1f;
            }

            return Mathf.Clamp01(health.CurrentHealth / health.MaximumHealth);
        }

        /// <summary>
        /// Leaves _infernoActive set. UpdateInfernoState ends the inferno on the next frame through
        /// its death check and starts its cooldown.
        /// </summary>
        private void HandleOwnerDeath()
        {
            StopAllCoroutines();
            StopFlame();
            ReleaseMovement();
            _attacking = false;
            if (despawnSummonsOnBossDeath)
            {
                DespawnActiveSummons();
            }
        }

        /// <summary>
        /// Restores the opening summon delay, allows an attack at once and drops any inferno. The
        /// inferno cooldown and retry timers keep their values.
        /// </summary>
        private void HandleOwnerRevive()
        {
            _summonCooldownRemaining = Mathf.Max(0f, initialSummonDelay);
            _cooldownRemaining = 0f;
            _infernoActive = false;
        }

        /// <summary>
        /// With no Health reference the owner is never treated as dead.
        /// </summary>
        private bool IsDead()
        {
            return health != null && health.CurrentHealth <= 0f;
        }

        /// <summary>
        /// Without a brain there is no target, so Update does nothing after pruning summons and
        /// inferno can never start.
        /// </summary>
        private Transform ResolveTarget()
        {
            return brain != null ? brain.Target : null;
        }
    }
}
