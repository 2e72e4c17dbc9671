/*
 * Runs a stationary enemy that, once activated, keeps a capped swarm of drones alive around itself
 * and tears the swarm down when its Health dies. Awake fills in any unassigned references from its
 * own hierarchy and caches which animator parameters exist. OnEnable and OnDisable hook Health's
 * hit and death events. Update resolves the target each frame and, while active and not defeated,
 * spawns one drone per interval until the cap is reached. Drones read IsDefeated and Target back
 * from this component, and death flips IsDefeated before shutting them down.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class DroneSwarmOperator : MonoBehaviour
    {
        /// <summary>
        /// Any reference left empty here is looked up on this object or its children in Awake.
        /// </summary>
        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private DamageOnTouch damageReceiver;
        [SerializeField] private Animator animator;
        [SerializeField] private Transform droneSpawnPoint;
        [SerializeField] private SpriteRenderer[] spriteRenderers;
        [SerializeField] private Collider2D[] collidersToDisableOnDeath;
        
        [Header("Swarm")]
        [SerializeField] private DroneSwarmUnit dronePrefab;
        /// <summary>
        /// Cap on live drones; also passed to each drone as the swarm size that spaces their orbit
        /// angles.
        /// </summary>
        [SerializeField] private int maxActiveDrones = 4;
        /// <summary>
        /// Seconds between spawns while below the cap.
        /// </summary>
        [SerializeField] private float spawnInterval = 1f;
        /// <summary>
        /// Distance from the spawn point, in a random direction, where each drone appears.
        /// </summary>
        [SerializeField] private float spawnRadius = 0.75f;
        [SerializeField] private float orbitRadius = 2f;
        
        [Header("Animation")]
        [SerializeField] private string idleBoolParameter = "Idle";
        [SerializeField] private string activeBoolParameter = "Active";
        [SerializeField] private string hurtTriggerParameter = "Hurt";
        [SerializeField] private string deathTriggerParameter = "Death";
        
        [Header("Feedbacks")]
        [SerializeField] private MMFeedbacks activationFeedback;
        [SerializeField] private MMFeedbacks deathFeedback;
        
        [Header("Death")]
        [SerializeField] private bool hideVisualsOnDeath;
        [SerializeField] private float hideVisualsDelay;
        
        [Header("Debug")]
        [SerializeField] private bool activateOnStart;
        /// <summary>
        /// Serialized so they can be watched in the Inspector; setting isDefeated here makes
        /// Activate do nothing.
        /// </summary>
        [SerializeField] private bool isActive;
        [SerializeField] private bool isDefeated;
        
        public bool IsDefeated => isDefeated;
        public Transform Target => _target;
        
        /// <summary>
        /// Destroyed drones compare equal to null in Unity, so entries go stale until
        /// PruneDroneList removes them.
        /// </summary>
        private readonly List<DroneSwarmUnit> _activeDrones = new List<DroneSwarmUnit>();
        private Transform _target;
        /// <summary>
        /// Game time at which the next spawn is allowed; Activate resets it to now so the first
        /// drone appears without waiting.
        /// </summary>
        private float _nextSpawnTime;
        private int _idleBoolHash;
        private int _activeBoolHash;
        private int _hurtTriggerHash;
        private int _deathTriggerHash;
        /// <summary>
        /// Each flag is true only if the controller has a parameter of that name and the matching
        /// type, so setters can skip ones that are absent.
        /// </summary>
        private bool _hasIdleBool;
        private bool _hasActiveBool;
        private bool _hasHurtTrigger;
        private bool _hasDeathTrigger;
        
        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            
            if (damageReceiver == null) damageReceiver = GetComponent<DamageOnTouch>();
            
            // Links the touch-damage component to this object and its Health so hits taken through
            // it are charged to this enemy.
            if (damageReceiver != null)
            {
                damageReceiver.Owner = gameObject;
                damageReceiver.DamageTakenHealth = health;
            }
            
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            
            if (droneSpawnPoint == null) droneSpawnPoint = transform;
            
            // An empty array counts as unassigned, so every renderer and collider in the children,
            // inactive ones included, is collected.
            if (spriteRenderers == null || spriteRenderers.Length == 0)
            {
                spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            }
            
            if (collidersToDisableOnDeath == null || collidersToDisableOnDeath.Length == 0)
            {
                collidersToDisableOnDeath = GetComponentsInChildren<Collider2D>(true);
            }
            
            activationFeedback?.Initialization(gameObject);
            deathFeedback?.Initialization(gameObject);
            // Parameters must be cached before the first SetAnimatorBool, or the flags are still
            // false and the idle state is never set.
            CacheAnimatorParameters();
            SetAnimatorBool(_hasIdleBool, _idleBoolHash, true);
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, false);
        }
        
        private void OnEnable()
        {
            // Health is resolved in Awake, which Unity runs before OnEnable on the same object, so
            // the subscription sees it.
            if (health != null)
            {
                health.OnHit += HandleHit;
                health.OnDeath += HandleDeath;
            }
        }
        
        private void Start()
        {
            if (activateOnStart) Activate(FindPlayerTarget());
        }
        
        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDeath -= HandleDeath;
            }
        }
        
        /// <summary>
        /// The target is passed through AITargetConcealment.Resolve every frame, even while
        /// inactive, so a stored target can change or become null between frames.
        /// </summary>
        private void Update()
        {
            _target = AITargetConcealment.Resolve(_target);
            
            if (!isActive || isDefeated) return;
            
            // Pruning comes before the cap check so drones destroyed since the last frame free
            // their slots.
            PruneDroneList();
            if (_target == null) _target = FindPlayerTarget();
            // Rate limit example: with interval 1 and cap 4, drones appear at t, t+1, t+2, t+3,
            // and a lost drone is replaced on the first frame at least one interval after the
            // previous spawn.
            if (dronePrefab == null || _activeDrones.Count >= maxActiveDrones || Time.time < _nextSpawnTime) return;
            
            SpawnDrone();
            _nextSpawnTime = Time.time + spawnInterval;
        }
        
        /// <summary>
        /// Can be called again while active to retarget only; the animator and feedback run just on
        /// the first activation.
        /// </summary>
        public void Activate(Transform target)
        {
            if (isDefeated) return;
            
            // A null argument falls back to the object tagged Player.
            _target = target != null ? target : FindPlayerTarget();
            if (isActive) return;
            
            isActive = true;
            _nextSpawnTime = Time.time;
            
            SetAnimatorBool(_hasIdleBool, _idleBoolHash, false);
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, true);
            activationFeedback?.PlayFeedbacks(transform.position);
        }
        
        private void SpawnDrone()
        {
            Vector2 spawnDirection = Random.insideUnitCircle;
            // insideUnitCircle can return the zero vector, which would normalize to zero and put
            // the drone on the spawn point, so up is used instead.
            if (spawnDirection == Vector2.zero) spawnDirection = Vector2.up;
            
            Vector3 position = droneSpawnPoint.position + (Vector3)(spawnDirection.normalized * spawnRadius);
            DroneSwarmUnit drone = Instantiate(dronePrefab, position, Quaternion.identity);
            
            // The slot index is the current live count, e.g. with two drones alive and a cap of 4
            // the new one starts at 2 × 90 = 180 degrees.
            drone.Initialize(this, _target, _activeDrones.Count, maxActiveDrones, orbitRadius);
            _activeDrones.Add(drone);
        }
        
        private void PruneDroneList()
        {
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for (int i = _activeDrones.Count - 1; i >= 0; i--)
            {
                if (_activeDrones[i] == null) _activeDrones.RemoveAt(i);
            }
        }
        
        private Transform FindPlayerTarget()
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            // The tagged player is passed through the same resolver as in Update.
            return player == null ? null : AITargetConcealment.Resolve(player.transform);
        }
        
        private void HandleHit()
        {
            if (isDefeated) return;
            
            SetAnimatorTrigger(_hasHurtTrigger, _hurtTriggerHash);
        }
        
        private void HandleDeath()
        {
            // Guards against a second death event replaying the teardown and feedback.
            if (isDefeated) return;
            
            isDefeated = true;
            isActive = false;
            SetAnimatorBool(_hasIdleBool, _idleBoolHash, false);
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, false);
            SetAnimatorTrigger(_hasDeathTrigger, _deathTriggerHash);
            deathFeedback?.PlayFeedbacks(transform.position);
            
            // Drones are destroyed directly here; any that survive the frame would also destroy
            // themselves on seeing IsDefeated.
            for (int i = _activeDrones.Count - 1; i >= 0; i--)
            {
                if (_activeDrones[i] != null) _activeDrones[i].Shutdown();
            }
            
            _activeDrones.Clear();
            
            for (int i = 0; i < collidersToDisableOnDeath.Length; i++)
            {
                if (collidersToDisableOnDeath[i] != null) collidersToDisableOnDeath[i].enabled = false;
            }
            
            // Without this option the sprites stay visible, leaving whatever the death animation
            // ends on.
            if (hideVisualsOnDeath) StartCoroutine(HideVisualsAfterDelay());
        }
        
        private void CacheAnimatorParameters()
        {
            // With no animator all flags stay false, so every later setter is a no-op.
            if (animator == null) return;
            
            _idleBoolHash = Animator.StringToHash(idleBoolParameter);
            _activeBoolHash = Animator.StringToHash(activeBoolParameter);
            _hurtTriggerHash = Animator.StringToHash(hurtTriggerParameter);
            _deathTriggerHash = Animator.StringToHash(deathTriggerParameter);
            
            for (int i = 0; i < animator.parameters.Length; i++)
            {
                AnimatorControllerParameter parameter = animator.parameters[i];
                if (parameter.type == AnimatorControllerParameterType.Bool)
                {
                    // A match on name but wrong type, such as a bool named Hurt, leaves the flag
                    // false.
                    _hasIdleBool |= parameter.nameHash == _idleBoolHash;
                    _hasActiveBool |= parameter.nameHash == _activeBoolHash;
                }
                else if (parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasHurtTrigger |= parameter.nameHash == _hurtTriggerHash;
                    _hasDeathTrigger |= parameter.nameHash == _deathTriggerHash;
                }
            }
        }
        
        private void SetAnimatorBool(bool hasParameter, int parameterHash, bool value)
        {
            if (animator != null && hasParameter) animator.SetBool(parameterHash, value);
        }
        
        private void SetAnimatorTrigger(bool hasParameter, int parameterHash)
        {
            if (animator != null && hasParameter) animator.SetTrigger(parameterHash);
        }
        
        private IEnumerator HideVisualsAfterDelay()
        {
            // A zero or negative delay skips the wait, so the sprites are hidden in the same frame
            // StartCoroutine is called.
            if (hideVisualsDelay > 0f) yield return new WaitForSeconds(hideVisualsDelay);
            
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                if (spriteRenderers[i] != null) spriteRenderers[i].enabled = false;
            }
        }
    }
}
