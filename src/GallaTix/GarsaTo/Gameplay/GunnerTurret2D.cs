/*
 * Drives a 2D turret that fires pooled projectiles in timed bursts while a player is detected, or
 * constantly when detection is switched off. PlayerEntered and PlayerExited keep a count of
 * players and the last target, and start or stop one firing coroutine. That coroutine walks the
 * FireWindow sequence, and each window calls Shoot at a fixed interval. Shoot picks a direction
 * from the aim mode, reuses an inactive projectile or creates one, launches it, and plays the
 * light and sound feedback. Animator booleans and cross-fades follow the attacking and idle
 * changes, guarded so a repeated state is not replayed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    public class GunnerTurret2D : MonoBehaviour
    {
        public enum AimMode
        {
            Track360,
            HorizontalLeftRight,
            VerticalUpDown,
        }

        public enum FixedDirection
        {
            Left,
            Right,
            Up,
            Down,
        }

        [System.Serializable]
        public class FireWindow
        {
            [Min(0f)] public float onDuration = 0.5f;
            [Min(0.01f)] public float shotInterval = 0.1f;
            [Min(0f)] public float offDuration = 0.2f;
        }

        [Header("Components")]
        [SerializeField] private Animator animator;
        [SerializeField] private Transform projectileOrigin;
        [SerializeField] private GunnerProjectile2D projectilePrefab;

        [Header("Detection")]
        [SerializeField] private bool requirePlayerDetection = true;
        /// <summary>
        /// Matched against the collider itself and against its attached Rigidbody2D, so a child
        /// collider of a tagged body also counts.
        /// </summary>
        [SerializeField] private string playerTag = "Player";

        [Header("Aiming")]
        [SerializeField] private AimMode aimMode = AimMode.Track360;
        [SerializeField] private FixedDirection fallbackDirection = FixedDirection.Left;
        /// <summary>
        /// Handed to each projectile on launch; this class does nothing else with it.
        /// </summary>
        [SerializeField] private Collider2D projectileBounds;

        [Header("Pattern")]
        [SerializeField] private FireWindow[] sequence = { new FireWindow() };
        /// <summary>
        /// Pause after the whole sequence. A value of zero or less skips it, except in the
        /// empty-sequence case where the 0.01 floor applies.
        /// </summary>
        [SerializeField] private float loopCooldown = 0.4f;

        [Header("Projectile")]
        [SerializeField] private float projectileSpeed = 8f;
        [SerializeField] private float projectileDamage = 1f;
        [SerializeField] private float projectileInvincibilityDuration = 0.5f;
        [SerializeField] private float projectileLifetime = 4f;

        [Header("Pooling")]
        [SerializeField] private int prewarmCount = 8;

        [Header("Shot Feedback")]
        [SerializeField] private BrokenLight2D[] shootingLights;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip shootSfx;
        [SerializeField] private Transform projectilePoolParent;

        [Header("Animator Parameters")]
        [SerializeField] private string idleBoolParameter = "Idle";
        [SerializeField] private string attackBoolParameter = "Attacking";
        [SerializeField] private float animationCrossFadeDuration = 0.05f;

        [Header("Animator States")]
        [SerializeField] private string idleStateName;
        [SerializeField] private string attackStateName;

        /// <summary>
        /// Every projectile this turret has created. A projectile counts as free whenever its
        /// GameObject is inactive, so it comes back to the pool by being deactivated.
        /// </summary>
        private readonly List<GunnerProjectile2D> _pool = new List<GunnerProjectile2D>();
        /// <summary>
        /// The running FireSequence, or null. It is kept so there is at most one firing loop and so
        /// StopFiring can end it.
        /// </summary>
        private Coroutine _fireRoutine;
        private Transform _target;
        /// <summary>
        /// Players currently inside the detection area. Each qualifying enter adds one and each
        /// exit removes one, with a floor of zero.
        /// </summary>
        private int _detectedPlayers;
        /// <summary>
        /// Last value passed to SetAttackAnimation; it lets repeated calls return early without
        /// touching the animator.
        /// </summary>
        private bool _isAttacking;

        /// <summary>
        /// With detection off, this is always true, so the firing loop never ends on its own.
        /// </summary>
        private bool ShouldFire => !requirePlayerDetection || _detectedPlayers > 0;

        private void Awake()
        {
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            // Without an origin, shots spawn at the turret's own position.
            if (projectileOrigin == null)
            {
                projectileOrigin = transform;
            }

            PrewarmPool();
            SetIdleAnimation(true);
        }

        private void OnEnable()
        {
            // With detection off, nothing calls StartFiring through PlayerEntered, so firing
            // starts as soon as the component is enabled.
            if (!requirePlayerDetection)
            {
                StartFiring();
            }
        }

        private void OnDisable()
        {
            StopFiring();
        }

        public void PlayerEntered(Collider2D playerCollider)
        {
            if (!IsPlayer(playerCollider))
            {
                return;
            }

            _detectedPlayers++;
            // The newest player to enter becomes the target, even if another player is still
            // inside.
            _target = playerCollider.transform;
            StartFiring();
        }

        public void PlayerExited(Collider2D playerCollider)
        {
            if (!IsPlayer(playerCollider))
            {
                return;
            }

            _detectedPlayers = Mathf.Max(0, _detectedPlayers - 1);

            // An exit never stops the turret while detection is off. The target is cleared only
            // when the last player leaves.
            if (_detectedPlayers == 0 && requirePlayerDetection)
            {
                _target = null;
                StopFiring();
            }
        }

        private void StartFiring()
        {
            // Prevents a second loop when a second player enters, and refuses to start when there
            // is nothing to fire at.
            if (_fireRoutine != null || !ShouldFire)
            {
                return;
            }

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
            // ShouldFire is checked again after each window, so leaving mid-pattern ends the loop
            // without waiting for the sequence to finish.
            while (ShouldFire)
            {
                if (sequence == null || sequence.Length == 0)
                {
                    Shoot();
                    yield return new WaitForSeconds(Mathf.Max(0.01f, loopCooldown));
                    continue;
                }

                for (var i = 0; i < sequence.Length && ShouldFire; i++)
                {
                    var window = sequence[i];
                    if (window == null)
                    {
                        continue;
                    }

                    yield return RunFireWindow(window);
                }

                if (loopCooldown > 0f && ShouldFire)
                {
                    SetAttackAnimation(false);
                    yield return new WaitForSeconds(loopCooldown);
                }
            }

            // Cleared when the loop ends on its own, so a later StartFiring can begin a new one.
            _fireRoutine = null;
            SetAttackAnimation(false);
        }

        /// <summary>
        /// Fires at most once per interval until the accumulated time reaches onDuration. For
        /// example, onDuration 0.5 and interval 0.25 gives shots at elapsed 0 and 0.25, then stops
        /// at 0.5. An onDuration of 0 fires nothing.
        /// </summary>
        private IEnumerator RunFireWindow(FireWindow window)
        {
            var elapsed = 0f;
            var interval = Mathf.Max(0.01f, window.shotInterval);
            SetAttackAnimation(true);

            while (elapsed < window.onDuration && ShouldFire)
            {
                Shoot();
                // Each shot is followed by its wait, so the last shot of a window comes one
                // interval before the off period or the next window.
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
            if (projectilePrefab == null || projectileOrigin == null)
            {
                return;
            }

            var fireDirection = ResolveFireDirection();
            if (fireDirection.sqrMagnitude <= Mathf.Epsilon)
            {
                fireDirection = ResolveFallbackDirection();
            }

            var projectile = GetProjectile();
            // Placed before activation, so the projectile appears at the muzzle and not at its old
            // pooled position.
            projectile.transform.SetPositionAndRotation(projectileOrigin.position, Quaternion.identity);
            projectile.gameObject.SetActive(true);
            projectile.Launch(
                gameObject,
                fireDirection.normalized,
                projectileSpeed,
                projectileDamage,
                projectileInvincibilityDuration,
                projectileLifetime,
                projectileBounds);

            TriggerShotFeedback();
            PlaySfx(shootSfx);
        }

        private Vector2 ResolveFireDirection()
        {
            // Without a target, for example when detection is off and no player has entered, every
            // shot goes in the fallback direction.
            if (_target == null)
            {
                return ResolveFallbackDirection();
            }

            // Only the XY difference is used. A target exactly at the muzzle has no usable
            // direction, so the fallback is used.
            var toTarget = (Vector2)(_target.position - projectileOrigin.position);
            if (toTarget.sqrMagnitude <= Mathf.Epsilon)
            {
                return ResolveFallbackDirection();
            }

            switch (aimMode)
            {
                case AimMode.Track360:
                    return toTarget.normalized;
                case AimMode.HorizontalLeftRight:
                    // A target exactly level with the muzzle (x equal to 0) is shot to the right.
                    // The vertical mode below resolves its tie the same way, upward.
                    return toTarget.x < 0f ? Vector2.left : Vector2.right;
                case AimMode.VerticalUpDown:
                    return toTarget.y < 0f ? Vector2.down : Vector2.up;
                default:
                    return ResolveFallbackDirection();
            }
        }

        private Vector2 ResolveFallbackDirection()
        {
            switch (fallbackDirection)
            {
                case FixedDirection.Right:
                    return Vector2.right;
                case FixedDirection.Up:
                    return Vector2.up;
                case FixedDirection.Down:
                    return Vector2.down;
                default:
                    return Vector2.left;
            }
        }

        private GunnerProjectile2D GetProjectile()
        {
            // Entries destroyed elsewhere read as null and are skipped, not removed.
            for (var i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null && !_pool[i].gameObject.activeSelf)
                {
                    return _pool[i];
                }
            }

            // No free projectile was found, so the pool grows by one. It is created inactive, and
            // Shoot activates it.
            var projectile = Instantiate(projectilePrefab, projectilePoolParent);
            projectile.gameObject.SetActive(false);
            _pool.Add(projectile);
            return projectile;
        }

        private void PrewarmPool()
        {
            if (projectilePrefab == null || prewarmCount <= 0)
            {
                return;
            }

            for (var i = 0; i < prewarmCount; i++)
            {
                var projectile = Instantiate(projectilePrefab, projectilePoolParent);
                projectile.gameObject.SetActive(false);
                _pool.Add(projectile);
            }
        }

        private void TriggerShotFeedback()
        {
            if (shootingLights == null)
            {
                return;
            }

            for (var i = 0; i < shootingLights.Length; i++)
            {
                if (shootingLights[i] != null)
                {
                    shootingLights[i].TriggerStrobeBurst();
                }
            }
        }

        private bool IsPlayer(Collider2D playerCollider)
        {
            if (playerCollider == null)
            {
                return false;
            }

            if (playerCollider.CompareTag(playerTag))
            {
                return true;
            }

            // The rigidbody check covers colliders on child objects of a tagged player body.
            return playerCollider.attachedRigidbody != null && playerCollider.attachedRigidbody.CompareTag(playerTag);
        }

        private void PlaySfx(AudioClip clip)
        {
            if (audioSource == null || clip == null)
            {
                return;
            }

            audioSource.PlayOneShot(clip);
        }

        private void SetAttackAnimation(bool attacking)
        {
            if (_isAttacking == attacking)
            {
                return;
            }

            _isAttacking = attacking;

            // An empty parameter name skips the boolean but still allows the state cross-fade
            // below.
            if (animator != null && string.IsNullOrEmpty(attackBoolParameter) == false)
            {
                animator.SetBool(attackBoolParameter, attacking);
            }

            PlayAnimatorState(attacking ? attackStateName : idleStateName);
            // The idle boolean is always kept as the inverse of the attack boolean.
            SetIdleAnimation(!attacking);
        }

        private void SetIdleAnimation(bool idle)
        {
            if (animator != null && string.IsNullOrEmpty(idleBoolParameter) == false)
            {
                animator.SetBool(idleBoolParameter, idle);
            }

            if (idle)
            {
                PlayAnimatorState(idleStateName);
            }
        }

        /// <summary>
        /// An empty state name means no forced cross-fade, and the animator's own transitions take
        /// over.
        /// </summary>
        private void PlayAnimatorState(string stateName)
        {
            if (animator == null || string.IsNullOrEmpty(stateName))
            {
                return;
            }

            animator.CrossFade(stateName, animationCrossFadeDuration);
        }
    }
}
