/*
 * A trigger projectile moved by its rigidbody velocity. It damages a player it touches and
 * deactivates itself on player contact, on hitting a blocking layer, when its lifetime runs out,
 * or when it leaves a bounds collider. GunnerEnemy activates a pooled instance and calls Launch,
 * which stores the owner, damage and limits. StopProjectile then deactivates the projectile, so
 * the owner's pool can reuse it. The projectile ignores colliders of its owner or owning gunner,
 * the bounds collider itself, and any trigger that is not a player.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class GunnerProjectile2D : MonoBehaviour
    {
        [SerializeField] private string playerTag = "Player";
        [SerializeField] private bool rotateToDirection = true;
        [SerializeField] private LayerMask blockingLayers = ~0;

        private Rigidbody2D _rigidbody;
        private Collider2D _collider;
        private GameObject _owner;
        private GunnerEnemy _ownerGunner;
        private Collider2D _bounds;
        private Vector2 _direction;
        private float _damage;
        private float _invincibilityDuration;
        private float _spawnTime;
        private float _lifetime;

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody2D>();
            _collider = GetComponent<Collider2D>();
            // The collider is forced to be a trigger and gravity is zeroed, so the projectile
            // flies straight and receives trigger callbacks.
            _collider.isTrigger = true;
            _rigidbody.gravityScale = 0f;
        }

        private void OnEnable()
        {
            _spawnTime = Time.time;
        }

        private void Update()
        {
            // A lifetime of zero or less means the projectile never times out.
            if (_lifetime > 0f && Time.time >= _spawnTime + _lifetime)
            {
                StopProjectile();
                return;
            }

            // Only the projectile's pivot point is tested, so it stops once its centre leaves the
            // bounds.
            if (_bounds != null && !_bounds.OverlapPoint(transform.position))
            {
                StopProjectile();
            }
        }

        public void Launch(GunnerEnemy owner, Vector2 direction, float speed, float damage,
            float invincibilityDuration, float lifetime, Collider2D bounds)
        {
            _ownerGunner = owner;
            // The GameObject overload sets _ownerGunner again from the owner's GunnerEnemy
            // component.
            Launch(owner != null ? owner.gameObject : null, direction, speed, damage, invincibilityDuration, lifetime, bounds);
        }

        public void Launch(GameObject owner, Vector2 direction, float speed, float damage,
            float invincibilityDuration, float lifetime, Collider2D bounds)
        {
            _ownerGunner = owner != null ? owner.GetComponent<GunnerEnemy>() : null;
            _owner = owner;
            // A zero direction falls back to left, matching the gunner's own fallback.
            _direction = direction.sqrMagnitude > Mathf.Epsilon ? direction.normalized : Vector2.left;
            _damage = damage;
            _invincibilityDuration = invincibilityDuration;
            _lifetime = lifetime;
            _bounds = bounds;
            _spawnTime = Time.time;
            // The collider is re-enabled because StopProjectile disabled it on the previous use.
            _collider.enabled = true;

            _rigidbody.linearVelocity = _direction * speed;
            if (rotateToDirection)
            {
                // The z rotation points the object's x axis along the flight direction.
                var angle = Mathf.Atan2(_direction.y, _direction.x) * Mathf.Rad2Deg;
                transform.rotation = Quaternion.Euler(0f, 0f, angle);
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            HandleContact(other);
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            // Stay is handled too, so an overlap keeps being checked. The active check in
            // HandleContact stops a deactivated projectile from acting again.
            HandleContact(other);
        }

        private void HandleContact(Collider2D other)
        {
            // Any callback that arrives after StopProjectile in the same step is ignored.
            if (!gameObject.activeInHierarchy || ShouldIgnore(other)) return;

            // Players are checked before blocking layers, so a player on a blocking layer still
            // takes the damage.
            if (IsPlayer(other))
            {
                DamagePlayer(other);
                StopProjectile();
                return;
            }

            if (IsBlockingCollider(other))
            {
                StopProjectile();
            }
        }

        private void DamagePlayer(Collider2D other)
        {
            // Health may sit on the collider's object or on its attached rigidbody's object.
            var health = other.GetComponent<Health>();
            if (health == null && other.attachedRigidbody != null)
            {
                health = other.attachedRigidbody.GetComponent<Health>();
            }

            // A dead player takes no damage, but the projectile still stops on contact.
            if (health == null || health.CurrentHealth <= 0f) return;

            var impactDirection = (Vector3)_direction;
            // The owner is credited as the instigator, and the projectile itself is used when the
            // owner is gone.
            health.Damage(_damage, _owner != null ? _owner : gameObject, 0f,
                _invincibilityDuration, impactDirection);
        }

        private bool ShouldIgnore(Collider2D other)
        {
            // The bounds collider is skipped, so the area that contains the projectile never
            // counts as a hit.
            if (other == null || other == _bounds) return true;
            if (_owner != null && (other.gameObject == _owner || other.transform.IsChildOf(_owner.transform)))
                return true;
            // Any collider under the owning gunner's hierarchy is ignored, including its detection
            // zone.
            if (_ownerGunner != null && other.GetComponentInParent<GunnerEnemy>() == _ownerGunner)
                return true;
            // Non-player triggers are passed through, while solid colliders go on to the layer
            // check.
            return other.isTrigger && !IsPlayer(other);
        }

        private bool IsPlayer(Collider2D other)
        {
            if (other.CompareTag(playerTag)) return true;
            return other.attachedRigidbody != null && other.attachedRigidbody.CompareTag(playerTag);
        }

        private bool IsBlockingCollider(Collider2D other)
        {
            var layer = other.gameObject.layer;
            // This is a layer-mask bit test. The default of ~0 covers every layer, so any solid
            // non-player collider stops the projectile.
            return (blockingLayers.value & (1 << layer)) != 0;
        }

        private void StopProjectile()
        {
            _rigidbody.linearVelocity = Vector2.zero;
            // The collider is disabled and the object deactivated, which returns the projectile to
            // the owner's pool as a free entry.
            _collider.enabled = false;
            gameObject.SetActive(false);
        }
    }
}
