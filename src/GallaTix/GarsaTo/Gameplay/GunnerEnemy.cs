/*
 * Runs a shooting enemy. While a player is detected, or always when detection is not required, a
 * coroutine loops through a sequence of fire windows. Each window fires pooled GunnerProjectile2D
 * instances at the target's aim point or along a fallback direction. GunnerDetectionZone2D calls
 * PlayerEntered and PlayerExited, which keep a count of player colliders inside and start or stop
 * that routine. Hit and death events from the Health component drive hurt and death feedback.
 * Death sets _dead, which ShouldFire reads to end the loop, and the animator bools and crossfades
 * follow the _isAttacking flag.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public class GunnerEnemy : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private Animator animator;
        [SerializeField] private Transform projectileOrigin;
        [SerializeField] private GunnerProjectile2D projectilePrefab;
        [SerializeField] private Collider2D projectileBounds;

        [Header("Detection")]
        [SerializeField] private bool requirePlayerDetection = true;
        [SerializeField] private string playerTag = "Player";

        [Header("Aiming")]
        [SerializeField] private bool aimAtPlayer = true;
        [SerializeField] private bool aimVertically = true;
        [SerializeField] private Vector2 aimOffset = Vector2.zero;
        [SerializeField] private Vector2 fallbackDirection = Vector2.left;

        /// <summary>
        /// By default the sequence holds one window with the FireWindow default timings.
        /// </summary>
        [Header("Pattern")]
        [SerializeField] private FireWindow[] sequence = { new() };
        [SerializeField] private float loopCooldown = 0.4f;

        [Header("Projectile")]
        [SerializeField] private float projectileSpeed = 8f;
        [SerializeField] private float projectileDamage = 1f;
        [SerializeField] private float projectileInvincibilityDuration = 0.5f;
        [SerializeField] private float projectileLifetime = 4f;

        [Header("Shot Feedback")]
        [SerializeField] private BrokenLight2D[] shootingLights;
        [SerializeField] private GameObject deathParticlesPrefab;
        [SerializeField] private Vector3 deathParticlesOffset = Vector3.zero;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip shootSfx;
        [SerializeField] private AudioClip hurtSfx;
        [SerializeField] private AudioClip deathSfx;

        [SerializeField] private Transform projectilePoolParent;
        [Header("Pooling")]
        [SerializeField] private int prewarmCount = 8;

        [Header("Animator Parameters")]
        [SerializeField] private string idleBoolParameter = "Idle";
        [SerializeField] private string attackBoolParameter = "Attacking";
        [SerializeField] private string hurtTriggerParameter = "Hurt";
        [Header("Animator States")]
        [SerializeField] private string idleStateName;
        [SerializeField] private string attackStateName;
        [SerializeField] private string hurtStateName;
        [SerializeField] private float hurtStateDuration = 0.45f;
        [SerializeField] private float animationCrossFadeDuration = 0.05f;

        /// <summary>
        /// The pool holds every projectile this gunner has created. An inactive entry is free to be
        /// fired again.
        /// </summary>
        private readonly List<GunnerProjectile2D> _pool = new();
        private Coroutine _fireRoutine;
        private Coroutine _hurtRoutine;
        private Collider2D _target;
        /// <summary>
        /// Counts player colliders currently inside the zone. A player with several tagged
        /// colliders counts once for each collider.
        /// </summary>
        private int _detectedPlayers;
        private bool _dead;
        private bool _isAttacking;

        /// <summary>
        /// Both coroutines re-check ShouldFire at each step, so a death or the last player leaving
        /// ends firing at the next check.
        /// </summary>
        private bool ShouldFire => !_dead && (!requirePlayerDetection || _detectedPlayers > 0);

        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            if (animator == null) animator = GetComponentInChildren<Animator>();
            if (audioSource == null) audioSource = GetComponent<AudioSource>();
            if (projectileOrigin == null) projectileOrigin = transform;

            // _isAttacking starts false, so the idle bool and idle state are set before any shot.
            PrewarmPool();
            SetIdleAnimation(true);
        }

        private void OnEnable()
        {
            if (health != null)
            {
                health.OnHit += HandleHit;
                // OnDisable removes both handlers, so disabling and re-enabling the gunner does
                // not subscribe them twice.
                if (health.OnDead != null) health.OnDead.AddListener(HandleDead);
            }

            // With detection off, no zone will call PlayerEntered, so firing starts as soon as the
            // gunner is enabled.
            if (!requirePlayerDetection) StartFiring();
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                if (health.OnDead != null) health.OnDead.RemoveListener(HandleDead);
            }

            StopFiring();
        }

        public void PlayerEntered(Collider2D playerCollider)
        {
            if (_dead || !IsPlayer(playerCollider)) return;
            _detectedPlayers++;
            // The most recent entrant becomes the target. When one of several players leaves, the
            // target stays unchanged until the count reaches zero.
            _target = playerCollider;
            StartFiring();
        }

        public void PlayerExited(Collider2D playerCollider)
        {
            if (!IsPlayer(playerCollider)) return;
            // The clamp stops an exit without a matching enter from driving the count below zero.
            // Exits are still counted after death, which keeps the count consistent.
            _detectedPlayers = Mathf.Max(0, _detectedPlayers - 1);
            // With detection off, players leaving never stop the firing.
            if (_detectedPlayers == 0 && requirePlayerDetection)
            {
                _target = null;
                StopFiring();
            }
        }

        /// <summary>
        /// Applies damage through the owner health and plays the hurt feedback.
        /// </summary>
        public void GetDamaged(float damage)
        {
            if (_dead || health == null) return;
            var impactDirection = Vector3.up;
            // This gunner is passed as the instigator, with a fixed upward impact direction.
            health.Damage(damage, gameObject, 0f, 1f, impactDirection);
            PlayHurtAnimation();
        }

        private void StartFiring()
        {
            // The guard keeps at most one fire coroutine running.
            if (_fireRoutine != null || !ShouldFire) return;
            _fireRoutine = StartCoroutine(FireSequence());
        }

        private void StopFiring()
        {
            if (_fireRoutine != null)
            {
                StopCoroutine(_fireRoutine);
                _fireRoutine = null;
            }

            SetAttackAnimation(false);
        }

        private IEnumerator FireSequence()
        {
            while (ShouldFire)
            {
                // With an empty sequence, the gunner fires single shots every loopCooldown, never
                // more often than every 0.01 s.
                if (sequence == null || sequence.Length == 0)
                {
                    Shoot();
                    yield return new WaitForSeconds(Mathf.Max(0.01f, loopCooldown));
                    continue;
                }

                // Null windows are skipped, and ShouldFire is re-checked between windows.
                for (var i = 0; i < sequence.Length && ShouldFire; i++)
                {
                    var window = sequence[i];
                    if (window == null) continue;

                    yield return RunFireWindow(window);
                }

                // During the cooldown the attack animation is switched off. The next window
                // switches it back on.
                if (loopCooldown > 0f && ShouldFire)
                {
                    SetAttackAnimation(false);
                    yield return new WaitForSeconds(loopCooldown);
                }
            }

            // This is reached only when ShouldFire turns false inside the loop. Clearing the
            // handle lets StartFiring begin a new routine later.
            _fireRoutine = null;
            SetAttackAnimation(false);
        }

        private IEnumerator RunFireWindow(FireWindow window)
        {
            var elapsed = 0f;
            // A floor of 0.01 s keeps a zero interval from firing every frame without end.
            var interval = Mathf.Max(0.01f, window.shotInterval);
            SetAttackAnimation(true);

            // elapsed grows by whole intervals and the first shot is immediate. Example:
            // onDuration 0.25 with interval 0.1 fires at elapsed 0, 0.1 and 0.2, then stops at
            // 0.3, giving three shots. An onDuration of 0 fires none.
            while (elapsed < window.onDuration && ShouldFire)
            {
                Shoot();
                yield return new WaitForSeconds(interval);
                elapsed += interval;
            }

            if (window.offDuration > 0f && ShouldFire)
            {
                SetAttackAnimation(false);
                yield return new WaitForSeconds(window.offDuration);
            }
        }

        private void Shoot()
        {
            if (projectilePrefab == null || projectileOrigin == null) return;

            var direction = ResolveFireDirection();
            if (direction.sqrMagnitude <= Mathf.Epsilon) direction = Vector2.left;

            var projectile = GetProjectile();
            // Rotation is reset here because Launch may rotate the projectile to face its
            // direction.
            projectile.transform.SetPositionAndRotation(projectileOrigin.position, Quaternion.identity);
            // Activation comes before Launch, so the projectile's OnEnable runs first and Launch
            // then sets its real values.
            projectile.gameObject.SetActive(true);
            projectile.Launch(this, direction.normalized, projectileSpeed, projectileDamage,
                projectileInvincibilityDuration, projectileLifetime, projectileBounds);
            TriggerShotFeedback();
            PlaySfx(shootSfx);
        }

        private void TriggerShotFeedback()
        {
            if (shootingLights == null) return;
            for (var i = 0; i < shootingLights.Length; i++)
            {
                if (shootingLights[i] != null) shootingLights[i].TriggerStrobeBurst();
            }
        }

        private Vector2 ResolveFireDirection()
        {
            if (aimAtPlayer && _target != null)
            {
                // The body collider is the gameplay aim point.
                var targetPosition = ResolveAimPoint();
                var toTarget = targetPosition - (Vector2)projectileOrigin.position;
                // Flattening to the horizontal makes a target straight above or below give a zero
                // vector, which falls through to the fallback direction.
                if (!aimVertically) toTarget.y = 0f;
                if (toTarget.sqrMagnitude > Mathf.Epsilon) return toTarget.normalized;
            }

            return fallbackDirection.sqrMagnitude > Mathf.Epsilon ? fallbackDirection.normalized : Vector2.left;
        }

        private Vector2 ResolveAimPoint()
        {
            var aimCollider = _target;
            var targetBody = _target.attachedRigidbody;
            if (targetBody != null)
            {
                // A collider on the rigidbody's own object is preferred over the detected
                // collider. This lets a child or trigger collider resolve to the player's body.
                var bodyCollider = targetBody.GetComponent<Collider2D>();
                if (bodyCollider != null && bodyCollider.enabled) aimCollider = bodyCollider;
            }

            return (Vector2)aimCollider.bounds.center + aimOffset;
        }

        private GunnerProjectile2D GetProjectile()
        {
            for (var i = 0; i < _pool.Count; i++)
            {
                // The first inactive, non-destroyed projectile is reused. Destroyed entries stay
                // in the list but are skipped.
                if (_pool[i] != null && !_pool[i].gameObject.activeSelf) return _pool[i];
            }

            // When every pooled projectile is in flight, the pool grows by one. The new projectile
            // is returned inactive, and Shoot activates it.
            var projectile = Instantiate(projectilePrefab, projectilePoolParent);
            projectile.gameObject.SetActive(false);
            _pool.Add(projectile);
            return projectile;
        }

        private void PrewarmPool()
        {
            if (projectilePrefab == null || prewarmCount <= 0) return;
            for (var i = 0; i < prewarmCount; i++)
            {
                var projectile = Instantiate(projectilePrefab, projectilePoolParent);
                projectile.gameObject.SetActive(false);
                _pool.Add(projectile);
            }
        }

        private bool IsPlayer(Collider2D playerCollider)
        {
            if (playerCollider == null) return false;
            // The player tag may sit on the collider itself or on its attached rigidbody's object.
            if (playerCollider.CompareTag(playerTag)) return true;
            return playerCollider.attachedRigidbody != null &&
                   playerCollider.attachedRigidbody.CompareTag(playerTag);
        }

        private void HandleHit()
        {
            if (animator != null && !string.IsNullOrEmpty(hurtTriggerParameter))
                animator.SetTrigger(hurtTriggerParameter);

            PlayHurtAnimation();
        }

        private void PlayHurtAnimation()
        {
            PlaySfx(hurtSfx);
            PlayAnimatorState(hurtStateName);

            // Restarting the return coroutine means repeated hits keep the hurt state until
            // hurtStateDuration after the latest hit.
            if (!string.IsNullOrEmpty(hurtStateName) && hurtStateDuration > 0f)
            {
                if (_hurtRoutine != null) StopCoroutine(_hurtRoutine);
                _hurtRoutine = StartCoroutine(ReturnFromHurt());
            }
        }

        private IEnumerator ReturnFromHurt()
        {
            yield return new WaitForSeconds(hurtStateDuration);
            // The animator returns to whichever state matches the current attacking flag.
            PlayAnimatorState(_isAttacking ? attackStateName : idleStateName);
            _hurtRoutine = null;
        }

        private void HandleDead()
        {
            _dead = true;
            StopFiring();
            PlaySfx(deathSfx);
            // This runs after StopFiring, whose idle crossfade it replaces with the hurt state.
            PlayAnimatorState(hurtStateName);
            SpawnDeathParticles();
        }

        private void PlaySfx(AudioClip clip)
        {
            if (audioSource == null || clip == null) return;
            audioSource.PlayOneShot(clip);
        }

        private void SpawnDeathParticles()
        {
            if (deathParticlesPrefab == null) return;
            Instantiate(deathParticlesPrefab, transform.position + deathParticlesOffset, Quaternion.identity);
        }

        private void SetAttackAnimation(bool attacking)
        {
            // The early return stops each fire window from re-sending the same bool and crossfade.
            if (_isAttacking == attacking) return;
            _isAttacking = attacking;

            if (animator != null && !string.IsNullOrEmpty(attackBoolParameter))
                animator.SetBool(attackBoolParameter, attacking);

            PlayAnimatorState(attacking ? attackStateName : idleStateName);
            SetIdleAnimation(!attacking);
        }

        private void SetIdleAnimation(bool idle)
        {
            if (animator != null && !string.IsNullOrEmpty(idleBoolParameter))
                animator.SetBool(idleBoolParameter, idle);

            if (idle) PlayAnimatorState(idleStateName);
        }

        private void PlayAnimatorState(string stateName)
        {
            if (animator == null || string.IsNullOrEmpty(stateName)) return;
            animator.CrossFade(stateName, animationCrossFadeDuration);
        }

        /// <summary>
        /// Holds the timings of one burst, in seconds: how long shots keep firing, the gap between
        /// shots, and the pause that follows.
        /// </summary>
        [System.Serializable]
        public class FireWindow
        {
            [Min(0f)] public float onDuration = 0.5f;
            [Min(0.01f)] public float shotInterval = 0.1f;
            [Min(0f)] public float offDuration = 0.2f;
        }
    }
}
