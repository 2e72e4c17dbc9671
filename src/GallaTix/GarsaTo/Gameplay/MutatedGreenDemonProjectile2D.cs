/*
 * Moves a launched projectile in a straight line at a fixed speed while it spins, and removes it
 * when it strikes something that counts or when its lifetime runs out. Nothing happens until
 * Launch is called: before that, FixedUpdate and every impact handler return early. All trigger
 * and collision callbacks go to HandleImpact. HandleImpact first checks whether a player attack
 * broke the projectile, then damages one target or everything inside the splash radius. Both the
 * impact path and the break path set _spent, so the projectile resolves at most once before
 * Destroy takes effect.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// A collider is required so the trigger and collision callbacks can reach HandleImpact; a
    /// Rigidbody2D is optional and is looked up in Awake.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    [DisallowMultipleComponent]
    public sealed class MutatedGreenDemonProjectile2D : MonoBehaviour
    {
        /// <summary>
        /// Callers read this through ProjectileKind; movement and impact handling in this class are
        /// the same for every kind.
        /// </summary>
        public enum Kind
        {
            Boulder,
            ToxicBarrel,
            Scrap
        }

        [Header("Flight")]
        [SerializeField] private Kind projectileKind = Kind.Boulder;
        /// <summary>
        /// Units per second before the launch multiplier; e.g. speed 6 with multiplier 1.5 gives 9
        /// units per second, or 0.18 units per 0.02 s physics step.
        /// </summary>
        [SerializeField, Min(0.1f)] private float speed = 6f;
        /// <summary>
        /// Degrees per second about Z, applied each physics step; the default negative value spins
        /// clockwise.
        /// </summary>
        [SerializeField] private float spinDegreesPerSecond = -320f;
        /// <summary>
        /// Counted from Launch rather than from spawn, because Launch resets _age.
        /// </summary>
        [SerializeField, Min(0.1f)] private float lifetime = 5f;

        [Header("Impact")]
        [SerializeField, Min(0f)] private float damage = 10f;
        [SerializeField, Min(0f)] private float knockback = 3f;
        /// <summary>
        /// Zero damages only the Health that was hit directly; above zero, each damageable Health
        /// overlapping this circle is hit once.
        /// </summary>
        [SerializeField, Min(0f)] private float splashRadius;
        /// <summary>
        /// A Health on these layers, or one tagged Player, takes damage; see IsDamageTarget.
        /// </summary>
        [SerializeField] private LayerMask damageLayerMask = 1 << 10;
        /// <summary>
        /// Layers that stop the projectile even when nothing there can be damaged; it flies through
        /// colliders on other layers that have no damageable Health.
        /// </summary>
        [SerializeField] private LayerMask collisionLayerMask = (1 << 8) | (1 << 10);
        [SerializeField] private ParticleSystem breakParticlesPrefab;

        [Header("Player Attack Break")]
        [SerializeField] private bool canBeBrokenByPlayerAttack = true;
        /// <summary>
        /// Multiplies the spawned effect's own scale; the count below is the number of particles in
        /// the single burst.
        /// </summary>
        [SerializeField, Min(0.01f)] private float breakParticleScale = 0.55f;
        [SerializeField, Min(1)] private int breakParticleCount = 8;

        [Header("Audio")]
        [SerializeField] private AudioClip flightClip;
        [SerializeField] private AudioClip impactClip;
        [SerializeField, Range(0f, 1f)] private float flightVolume = 0.45f;
        [SerializeField, Range(0f, 1f)] private float impactVolume = 0.8f;

        private Rigidbody2D _body;
        private GameObject _owner;
        /// <summary>
        /// A unit-length travel direction, which also sets the knockback direction.
        /// </summary>
        private Vector2 _direction;
        private float _age;
        /// <summary>
        /// Launch clamps this to at least 1, so a launch can only speed the projectile up.
        /// </summary>
        private float _speedMultiplier = 1f;
        private bool _launched;
        /// <summary>
        /// Set once the projectile has hit or been broken; it blocks a second resolution in
        /// callbacks that arrive before Destroy completes.
        /// </summary>
        private bool _spent;
        private AudioSource _audioSource;

        public Kind ProjectileKind => projectileKind;

        /// <summary>
        /// Reuses an existing AudioSource or adds one, and makes it fully 3D so its volume falls
        /// linearly between 1.5 and 12 units.
        /// </summary>
        private void Awake()
        {
            // May be null; FixedUpdate then moves the transform directly.
            _body = GetComponent<Rigidbody2D>();
            _audioSource = GetComponent<AudioSource>();
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
            }

            _audioSource.playOnAwake = false;
            _audioSource.spatialBlend = 1f;
            _audioSource.rolloffMode = AudioRolloffMode.Linear;
            _audioSource.minDistance = 1.5f;
            _audioSource.maxDistance = 12f;
        }

        public void Launch(GameObject owner, Vector2 direction)
        {
            Launch(owner, direction, 1f);
        }

        /// <summary>
        /// Resets the per-flight state and starts the looping flight clip when one is set.
        /// </summary>
        public void Launch(GameObject owner, Vector2 direction, float speedMultiplier)
        {
            _owner = owner;
            // A near-zero direction falls back to +X; otherwise it is normalized, e.g. (3, 4)
            // becomes (0.6, 0.8).
            _direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector2.right;
            // E.g. 0.5 becomes 1, and 1.5 stays 1.5.
            _speedMultiplier = Mathf.Max(1f, speedMultiplier);
            _age = 0f;
            _spent = false;
            _launched = true;

            if (flightClip != null)
            {
                _audioSource.clip = flightClip;
                _audioSource.loop = true;
                _audioSource.volume = flightVolume;
                _audioSource.Play();
            }
        }

        private void FixedUpdate()
        {
            if (!_launched || _spent)
            {
                return;
            }

            Vector2 nextPosition = (Vector2)transform.position + _direction * speed * _speedMultiplier * Time.fixedDeltaTime;
            if (_body != null)
            {
                _body.MovePosition(nextPosition);
            }
            else
            {
                transform.position = nextPosition;
            }

            transform.Rotate(0f, 0f, spinDegreesPerSecond * Time.fixedDeltaTime);
            _age += Time.fixedDeltaTime;
            // Expiry only destroys the object: it plays no impact sound, spawns no particles and
            // deals no damage.
            if (_age >= lifetime)
            {
                Destroy(gameObject);
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            HandleImpact(other);
        }

        /// <summary>
        /// Also catches overlaps that began before Launch, because the Enter callback for those
        /// came while _launched was false.
        /// </summary>
        private void OnTriggerStay2D(Collider2D other)
        {
            HandleImpact(other);
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            HandleImpact(collision?.collider);
        }

        /// <summary>
        /// The order matters: the owner is skipped first so the thrower never hits itself, then a
        /// player attack collider breaks the projectile, and only after that is the target
        /// classified.
        /// </summary>
        private void HandleImpact(Collider2D other)
        {
            if (!_launched || _spent || other == null || IsOwner(other.transform))
            {
                return;
            }

            if (TryBreakFromPlayerAttackCollider(other))
            {
                return;
            }

            var otherBit = 1 << other.gameObject.layer;
            // The search goes up the parent chain, so a hit on a child collider still finds the
            // character's Health.
            Health targetHealth = other.GetComponentInParent<Health>();
            bool canDamageTarget = IsDamageTarget(targetHealth);
            // A collider that is neither damageable nor on a collision layer is ignored, and the
            // projectile keeps flying.
            if (!canDamageTarget && (collisionLayerMask.value & otherBit) == 0)
            {
                return;
            }

            if (canDamageTarget)
            {
                ApplyDamage(other, targetHealth);
            }

            // Marked spent before Destroy, because destruction only completes at the end of the
            // frame and further callbacks must return early.
            _spent = true;
            PlayImpactSound();
            Destroy(gameObject);
        }

        /// <summary>
        /// Breaks only when the attacker or one of its parents has both a CharacterBattle and a
        /// Player-type Character; returns whether it broke.
        /// </summary>
        public bool TryBreakFromPlayerAttack(GameObject attacker)
        {
            if (!CanBreak() || attacker == null)
            {
                return false;
            }

            var battle = attacker.GetComponentInParent<CharacterBattle>();
            var character = attacker.GetComponentInParent<Character>();
            if (battle == null || character == null || character.CharacterType != Character.CharacterTypes.Player)
            {
                return false;
            }

            BreakProjectile();
            return true;
        }

        private bool TryBreakFromPlayerAttackCollider(Collider2D attackCollider)
        {
            if (!CanBreak() || attackCollider == null)
            {
                return false;
            }

            // The DamageOnTouch must be on the collider's own GameObject; its Owner then decides
            // whether this is a player attack.
            var attackTouch = attackCollider.GetComponent<DamageOnTouch>();
            if (attackTouch == null || attackTouch.Owner == null)
            {
                return false;
            }

            var character = attackTouch.Owner.GetComponentInParent<Character>();
            if (character == null || character.CharacterType != Character.CharacterTypes.Player)
            {
                return false;
            }

            BreakProjectile();
            return true;
        }

        private bool CanBreak()
        {
            return canBeBrokenByPlayerAttack && _launched && !_spent;
        }

        /// <summary>
        /// Unlike an impact, a break deals no damage and spawns particles; clearing _launched also
        /// stops movement in FixedUpdate.
        /// </summary>
        private void BreakProjectile()
        {
            _spent = true;
            _launched = false;
            SpawnBreakParticles();
            PlayImpactSound();
            Destroy(gameObject);
        }

        private void SpawnBreakParticles()
        {
            if (breakParticlesPrefab == null)
            {
                return;
            }

            ParticleSystem particles = Instantiate(breakParticlesPrefab, transform.position, Quaternion.identity);
            particles.transform.localScale *= Mathf.Max(0.01f, breakParticleScale);
            // The prefab may loop or prewarm, so it is stopped and cleared, made one-shot and
            // self-destroying, and then fired as one burst.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = particles.main;
            main.loop = false;
            main.prewarm = false;
            main.stopAction = ParticleSystemStopAction.Destroy;

            particles.Play(true);
            particles.Emit(Mathf.Max(1, breakParticleCount));
        }

        private void ApplyDamage(Collider2D directHit, Health directHealth)
        {
            if (splashRadius <= 0f)
            {
                DamageTarget(directHealth);
                return;
            }

            // The overlap checks every layer; IsDamageTarget does the filtering for each Health.
            Collider2D[] hits = Physics2D.OverlapCircleAll(transform.position, splashRadius);
            // A character with several colliders shows up several times in hits, and the set
            // limits each Health to one hit. The direct target is added first, so it is damaged
            // even when its collider lies outside the circle.
            var damaged = new System.Collections.Generic.HashSet<Health>();

            if (IsDamageTarget(directHealth) && damaged.Add(directHealth))
            {
                DamageTarget(directHealth);
            }

            foreach (Collider2D hit in hits)
            {
                Health targetHealth = hit.GetComponentInParent<Health>();
                if (!IsDamageTarget(targetHealth) || !damaged.Add(targetHealth))
                {
                    continue;
                }

                DamageTarget(targetHealth);
            }
        }

        /// <summary>
        /// Credits the owner, or the projectile itself when no owner is set or the owner was
        /// destroyed, then pushes the nearest Rigidbody2D up the target's parent chain along the
        /// flight direction.
        /// </summary>
        private void DamageTarget(Health targetHealth)
        {
            if (targetHealth == null)
            {
                return;
            }

            Vector3 hitPoint = _direction;
            targetHealth.Damage(damage, _owner != null ? _owner : gameObject, 0f, 0.2f, hitPoint);

            var targetBody = targetHealth.GetComponentInParent<Rigidbody2D>();
            if (targetBody != null && knockback > 0f)
            {
                // E.g. knockback 3 along (0.6, 0.8) gives an impulse of (1.8, 2.4).
                targetBody.AddForce(_direction * knockback, ForceMode2D.Impulse);
            }
        }

        /// <summary>
        /// A missing or dead Health is never a target. The layer and tag are read from the Health's
        /// own GameObject, not from the collider that was hit.
        /// </summary>
        private bool IsDamageTarget(Health targetHealth)
        {
            if (targetHealth == null || targetHealth.CurrentHealth <= 0f)
            {
                return false;
            }

            GameObject target = targetHealth.gameObject;
            var targetBit = 1 << target.layer;
            return (damageLayerMask.value & targetBit) != 0 || target.CompareTag("Player");
        }

        /// <summary>
        /// Stops the flight loop first; PlayClipAtPoint plays through its own temporary source, so
        /// the impact clip outlives the projectile.
        /// </summary>
        private void PlayImpactSound()
        {
            if (_audioSource != null)
            {
                _audioSource.Stop();
            }

            if (impactClip != null)
            {
                AudioSource.PlayClipAtPoint(impactClip, transform.position, impactVolume);
            }
        }

        /// <summary>
        /// Also matches any descendant of the owner, so colliders on the thrower's child objects
        /// are skipped.
        /// </summary>
        private bool IsOwner(Transform candidate)
        {
            return _owner != null && (candidate.gameObject == _owner || candidate.IsChildOf(_owner.transform));
        }

        /// <summary>
        /// Draws the splash circle only when splash damage is enabled.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (splashRadius <= 0f)
            {
                return;
            }

            Gizmos.color = new Color(0.45f, 1f, 0.1f, 1f);
            Gizmos.DrawWireSphere(transform.position, splashRadius);
        }
    }
}
