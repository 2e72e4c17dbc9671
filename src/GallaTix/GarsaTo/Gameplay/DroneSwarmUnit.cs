/*
 * Drives one drone of a swarm: it circles its operator with a small vertical bob and fires
 * projectiles at a target on a fixed interval. The operator calls Initialize right after
 * instantiation to pass itself, the target, the drone's slot and the orbit radius. Each Update
 * checks that the operator still exists and is not defeated, destroying the drone otherwise, then
 * moves and tries to fire.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class DroneSwarmUnit : MonoBehaviour
    {
        [Header("Movement")]
        [SerializeField] private float moveSpeed = 4f;
        [SerializeField] private float orbitSpeed = 75f;
        [SerializeField] private float hoverAmplitude = 0.15f;
        [SerializeField] private float hoverFrequency = 2f;
        
        [Header("Weapon")]
        [SerializeField] private Projectile projectilePrefab;
        [SerializeField] private Transform projectileSpawnPoint;
        [SerializeField] private float fireInterval = 1.25f;
        [SerializeField] private float projectileSpeed = 60f;
        [SerializeField] private float minDamage = 2f;
        [SerializeField] private float maxDamage = 2f;
        [SerializeField] private float projectileLifetime = 4f;
        
        private DroneSwarmOperator _operator;
        private Transform _target;
        private int _swarmIndex;
        /// <summary>
        /// Starts at 1 so the angle division in Initialize can never divide by zero.
        /// </summary>
        private int _swarmSize = 1;
        private float _orbitRadius;
        /// <summary>
        /// Orbit angle in degrees; it keeps increasing and only its sine and cosine are used.
        /// </summary>
        private float _angle;
        private float _nextFireTime;
        
        public void Initialize(
            DroneSwarmOperator owner,
            Transform target,
            int swarmIndex,
            int swarmSize,
            float orbitRadius)
        {
            _operator = owner;
            _target = target;
            _swarmIndex = swarmIndex;
            // A size below 1 is clamped to 1, so every drone then starts at angle 0.
            _swarmSize = Mathf.Max(1, swarmSize);
            _orbitRadius = orbitRadius;
            _angle = (360f / _swarmSize) * _swarmIndex;
            
            // A random first delay between zero and one interval staggers shots so drones spawned
            // together do not fire in unison.
            _nextFireTime = Time.time + Random.Range(0f, fireInterval);
        }
        
        private void Awake()
        {
            // Instantiate runs Awake before the operator calls Initialize, so the fallback is in
            // place before the first Update.
            if (projectileSpawnPoint == null) projectileSpawnPoint = transform;
        }
        
        private void Update()
        {
            if (_operator == null || _operator.IsDefeated)
            {
                Shutdown();
                return;
            }
            
            // A lost target is refilled from the operator, which itself falls back to the player.
            if (_target == null) _target = _operator.Target;
            
            Move();
            TryFire();
        }
        
        public void Shutdown()
        {
            Destroy(gameObject);
        }
        
        private void Move()
        {
            if (_operator == null) return;
            
            // At 75 degrees per second a full orbit takes 4.8 seconds.
            _angle += orbitSpeed * Time.deltaTime;
            float angleInRadians = _angle * Mathf.Deg2Rad;
            Vector3 orbitOffset = new Vector3(Mathf.Cos(angleInRadians), Mathf.Sin(angleInRadians), 0f) * _orbitRadius;
            // The swarm index shifts the phase of the bob so drones do not rise and fall together.
            Vector3 hoverOffset = Vector3.up * (Mathf.Sin(Time.time * hoverFrequency + _swarmIndex) * hoverAmplitude);
            Vector3 destination = _operator.transform.position + orbitOffset + hoverOffset;
            // MoveTowards limits each step to moveSpeed times the frame time, about 0.067 units
            // per frame at 4 units per second and 60 frames per second, so the drone trails the
            // orbit point rather than snapping to it.
            transform.position = Vector3.MoveTowards(transform.position, destination, moveSpeed * Time.deltaTime);
        }
        
        private void TryFire()
        {
            if (_target == null || projectilePrefab == null || Time.time < _nextFireTime) return;
            
            Vector3 projectileDirection = (_target.position - projectileSpawnPoint.position).normalized;
            // A target exactly at the muzzle gives a zero direction after normalizing, so the shot
            // is skipped and retried next frame.
            if (projectileDirection == Vector3.zero) return;
            
            Projectile projectile = Instantiate(projectilePrefab, projectileSpawnPoint.position, Quaternion.identity);
            projectile.Speed = projectileSpeed;
            projectile.SetOwner(gameObject);
            projectile.SetDamage(minDamage, maxDamage);
            projectile.SetDirection(
                projectileDirection,
                Quaternion.LookRotation(Vector3.forward, projectileDirection),
                true);
            Destroy(projectile.gameObject, projectileLifetime);
            
            _nextFireTime = Time.time + fireInterval;
        }
    }
}
