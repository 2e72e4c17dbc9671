/*
 * Drives a flying enemy that hovers near a target or an anchor point, fires a telegraphed laser
 * shot, and plays a scripted fall, bounce and explosion when it dies. It hooks onto a TopDown
 * Engine Health component instead of a character brain. FixedUpdate moves the body toward the
 * point from ResolveDesiredPosition, which blends an approach/retreat cycle, drone separation and
 * a zone clamp; Update handles facing, visual bob and the buzz sound; coroutines run the laser
 * cycle and the death sequence. A static list shared by all instances lets each drone push away
 * from active neighbours. The Health events OnHit, OnDeath and OnRevive, subscribed in OnEnable,
 * switch the drone between living, hit-reaction and dying states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Serialization;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Drone enemy that uses the existing TopDown Engine Health system without a Character or Brain.
    /// Add this to the drone root object.
    /// </summary>
    [DisallowMultipleComponent]
    public class StandaloneDroneEnemy : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance: OnEnable adds the drone once and OnDisable removes it, and
        /// ApplyDroneSeparation reads it to find neighbours.
        /// </summary>
        private static readonly List<StandaloneDroneEnemy> ActiveDrones = new List<StandaloneDroneEnemy>();

        /// <summary>
        /// Chooses how UpdateFacing turns facingRoot toward the target: mirror the x scale, rotate
        /// around z, or do both.
        /// </summary>
        private enum DroneFacingMode
        {
            FlipX,
            RotateZ,
            FlipXAndRotateZ
        }

        [Header("Components")]
        [SerializeField] private Health health;
        /// <summary>
        /// Awake makes this object the Owner and points DamageTakenHealth at the drone's health, so
        /// contact damage is routed into the same Health the handlers listen to.
        /// </summary>
        [SerializeField] private DamageOnTouch damageReceiver;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private Transform visualRoot;
        [SerializeField] private Animator animator;
        [SerializeField] private SpriteRenderer[] spriteRenderers;
        /// <summary>
        /// Toggled together by SetCollidersEnabled on death, enable, revive and spawn-entrance
        /// calls. When it is empty, Reset and Awake fill it with every child collider, inactive
        /// ones included.
        /// </summary>
        [SerializeField] private Collider2D[] collidersToDisableOnDeath;

        [Header("Propeller Visual States")]
        [SerializeField] private GameObject[] activePropellerVisuals;
        [SerializeField] private GameObject[] dyingPropellerVisuals;
        [SerializeField] private GameObject[] deadPropellerVisuals;
        [SerializeField] private bool showActivePropellersOnEnable = true;
        [SerializeField] private bool showDyingPropellersOnDeath = true;
        /// <summary>
        /// When true, the dead propellers appear after the explosion, and the sprite renderers are
        /// left on even if hideVisualsAfterExplosion is set.
        /// </summary>
        [SerializeField] private bool showDeadPropellersAfterExplosion;

        [Header("Facing")]
        [SerializeField] private Transform facingRoot;
        [SerializeField] private bool faceTarget = true;
        [SerializeField] private DroneFacingMode facingMode = DroneFacingMode.FlipX;
        /// <summary>
        /// Compared with the target side in UpdateFacing; with false, the x scale goes negative
        /// when the target is to the right.
        /// </summary>
        [SerializeField] private bool frontFacesRight = true;
        /// <summary>
        /// Subtracts 90 degrees from the aim angle so a sprite drawn pointing up aims at the target
        /// instead of a sprite drawn pointing right.
        /// </summary>
        [SerializeField] private bool rotateFrontFacesUp = true;
        [SerializeField] private float facingRotationOffset;
        /// <summary>
        /// Degrees per second for the z rotation; zero or a negative value snaps to the target
        /// angle at once.
        /// </summary>
        [SerializeField] private float facingTurnSpeed = 720f;

        [Header("Laser Attack")]
        [SerializeField] private bool useLaserAttack = true;
        [SerializeField] private LineRenderer laserLine;
        [SerializeField] private Transform laserOrigin;
        /// <summary>
        /// ~0 selects every layer; hits on the drone's own hierarchy are filtered out later in
        /// FindLaserHit.
        /// </summary>
        [SerializeField] private LayerMask laserHitMask = ~0;
        [SerializeField] private float laserMaxDistance = 8f;
        [SerializeField] private float laserCooldown = 1.4f;
        /// <summary>
        /// When false, nothing is drawn during the windup and the shot appears only when the
        /// travelling segment starts.
        /// </summary>
        [SerializeField] private bool showLaserWindupLine;
        [SerializeField] private float laserWindupDuration = 0.35f;
        /// <summary>
        /// Seconds the short segment takes to move from origin to endpoint. Damage is applied only
        /// after it arrives, at the point aimed at when the windup ended.
        /// </summary>
        [SerializeField] private float laserTravelDuration = 0.22f;
        /// <summary>
        /// Length of the visible segment trailing behind the head of the shot; near the origin it
        /// is shorter because its tail is clamped to the origin.
        /// </summary>
        [SerializeField] private float laserProjectileSegmentLength = 0.75f;
        [SerializeField] private bool laserGrowDuringWindup;
        /// <summary>
        /// Seconds the segment stays drawn at its end point after arriving, before the cooldown
        /// starts.
        /// </summary>
        [SerializeField] private float laserFireDuration = 0.04f;
        [SerializeField] private float laserDamage = 1f;
        /// <summary>
        /// Minimum gap between damage ticks in UpdateLaserRay when that method is allowed to deal
        /// damage; the per-shot hit in LaserAttackRoutine does not consult it.
        /// </summary>
        [SerializeField] private float laserDamageTickInterval = 0.25f;
        /// <summary>
        /// Passed to the player's Health.Damage with each laser hit.
        /// </summary>
        [SerializeField] private float laserInvincibilityDuration = 0.2f;
        /// <summary>
        /// On player exit the drone falls back to its activeOnStart state instead of staying
        /// engaged.
        /// </summary>
        [SerializeField] private bool deactivateWhenPlayerLeavesZone = true;
        /// <summary>
        /// Used both by IsPlayer (collider or attached rigidbody tag) and by the tag lookup in
        /// FindPlayerTarget.
        /// </summary>
        [SerializeField] private string playerTag = "Player";
        [SerializeField] private AudioClip laserSfx;

        [Header("Hover Movement")]
        [SerializeField] private float moveSpeed = 3.5f;
        [SerializeField] private float acceleration = 10f;
        /// <summary>
        /// approachDistance and retreatDistance are the two ends of the sine-driven hover distance
        /// from the target in ResolveDesiredPosition.
        /// </summary>
        [SerializeField] private float approachDistance = 1.35f;
        [SerializeField] private float retreatDistance = 3.2f;
        /// <summary>
        /// Period in seconds of the approach/retreat sine; values below 0.1 are treated as 0.1.
        /// </summary>
        [SerializeField] private float approachRetreatCycleDuration = 3.25f;
        /// <summary>
        /// Amplitude of the sideways sway, perpendicular to the line from the target to the drone.
        /// </summary>
        [SerializeField] private float lateralDrift = 0.8f;
        [SerializeField] private float lateralCycleDuration = 2.6f;
        /// <summary>
        /// Radius of the figure traced around _spawnPosition while there is no target.
        /// </summary>
        [SerializeField] private float idlePatrolRadius = 1.25f;
        [SerializeField] private float idlePatrolCycleDuration = 4f;
        [SerializeField] private float hoverBobHeight = 0.18f;
        [SerializeField] private float hoverBobFrequency = 2.4f;
        /// <summary>
        /// Kept between the desired position and each edge of the patrol zone bounds.
        /// </summary>
        [SerializeField] private float zoneEdgePadding = 0.25f;

        [Header("Activation")]
        [SerializeField] private bool activeOnStart;

        [Header("Drone Separation")]
        [SerializeField] private bool separateFromOtherDrones = true;
        /// <summary>
        /// Other active drones closer than this radius add to the push; the push weight falls
        /// linearly to zero at the radius.
        /// </summary>
        [SerializeField] private float droneSeparationRadius = 0.85f;
        /// <summary>
        /// Maximum distance the desired position is shifted away from nearby drones.
        /// </summary>
        [SerializeField] private float droneSeparationStrength = 0.75f;

        [Header("Death Sequence")]
        [SerializeField] private GameObject fallingParticlesPrefab;
        [SerializeField] private GameObject explosionParticlesPrefab;
        [SerializeField] private Vector3 particlesOffset = Vector3.zero;
        /// <summary>
        /// Total fall-plus-bounce time, used only when useDeathSequenceDurationOverride is on; the
        /// two phases are then scaled proportionally to fit it.
        /// </summary>
        [SerializeField] private float deathSequenceDuration = 0.77f;
        [SerializeField] private float fallDistance = 1.2f;
        [SerializeField] private float fallDuration = 0.45f;
        /// <summary>
        /// Number of bounce arches during bounceDuration; values below 1 are treated as 1.
        /// </summary>
        [SerializeField] private int bounceCount = 2;
        [SerializeField] private float bounceHeight = 0.35f;
        [SerializeField] private float bounceDuration = 0.32f;
        [SerializeField] private bool hideVisualsAfterExplosion = true;
        [SerializeField] private bool useDeathSequenceDurationOverride;
        /// <summary>
        /// When on, Awake raises Health.DelayBeforeDestruction to at least the death sequence
        /// length plus padding, so the object is not removed mid-fall.
        /// </summary>
        [SerializeField] private bool extendHealthDestructionDelay = true;
        [SerializeField] private float destructionDelayPadding = 0.2f;
        /// <summary>
        /// Seconds before spawned falling or explosion particle instances are stopped and
        /// destroyed; zero or less leaves them in the scene.
        /// </summary>
        [SerializeField] private float spawnedDeathParticlesLifetime = 2f;
        [SerializeField] private bool stopSpawnedDeathParticlesBeforeDestroy = true;

        [Header("Dying Smoke")]
        [SerializeField] private GameObject[] dyingSmokeObjects;
        /// <summary>
        /// Played with their children on death and stopped with clearing on the final explosion (if
        /// enabled) or on disable.
        /// </summary>
        [SerializeField] private ParticleSystem[] dyingSmokeParticles;
        [SerializeField] private bool stopDyingSmokeOnFinalExplosion = true;

        [Header("Dying Explosion Animation")]
        [FormerlySerializedAs("dyingBurstPrefab")]
        [SerializeField] private GameObject dyingExplosionAnimationPrefab;
        [FormerlySerializedAs("dyingBurstOrigin")]
        [SerializeField] private Transform dyingExplosionOrigin;
        [FormerlySerializedAs("dyingBurstInterval")]
        [SerializeField] private float dyingExplosionInterval = 0.12f;
        [FormerlySerializedAs("dyingBurstOffsetRange")]
        [SerializeField] private Vector2 dyingExplosionOffsetRange = new Vector2(0.35f, 0.2f);
        [FormerlySerializedAs("dyingBurstScaleRange")]
        [SerializeField] private Vector2 dyingExplosionScaleRange = new Vector2(0.75f, 1.25f);
        [FormerlySerializedAs("randomizeDyingBurstRotation")]
        [SerializeField] private bool randomizeDyingExplosionRotation = true;
        [FormerlySerializedAs("dyingBurstLifetime")]
        [SerializeField] private float dyingExplosionLifetime = 1.5f;
        [FormerlySerializedAs("dyingBurstAnimatorStateName")]
        [SerializeField] private string dyingExplosionAnimatorStateName;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip hurtSfx;
        [SerializeField] private AudioClip fallingSfx;
        [SerializeField] private AudioClip explosionSfx;

        [Header("Drone Buzz Loop")]
        [SerializeField] private AudioSource buzzAudioSource;
        [SerializeField] private AudioClip buzzLoopClip;
        /// <summary>
        /// When false, the buzz also plays at buzzIdleVolume while the drone is alive but inactive.
        /// </summary>
        [SerializeField] private bool playBuzzOnlyWhenActive = true;
        [SerializeField] private float buzzActiveVolume = 0.45f;
        [SerializeField] private float buzzIdleVolume = 0.2f;
        [SerializeField] private float buzzBasePitch = 1f;
        /// <summary>
        /// Pitch added at full movement speed and at full approach speed respectively, on top of
        /// buzzBasePitch and the wobble.
        /// </summary>
        [SerializeField] private float buzzMovementPitchBoost = 0.12f;
        [SerializeField] private float buzzApproachPitchBoost = 0.18f;
        [SerializeField] private float buzzHoverPitchWobble = 0.04f;
        [SerializeField] private float buzzHoverWobbleFrequency = 2.5f;
        [SerializeField] private float buzzPitchLerpSpeed = 8f;
        [SerializeField] private float buzzVolumeLerpSpeed = 6f;
        /// <summary>
        /// Speed in units per second at which both the movement and approach pitch boosts reach
        /// their full amount.
        /// </summary>
        [SerializeField] private float buzzSpeedForFullPitch = 3.5f;

        [Header("Animator Parameters")]
        [SerializeField] private string activeBoolParameter = "Active";
        [SerializeField] private string hurtTriggerParameter = "Hurt";
        [SerializeField] private string deathTriggerParameter = "Death";
        /// <summary>
        /// Raised once per death from HandleDeath, after the drone is marked dead and before the
        /// smoke, bursts and fall start.
        /// </summary>
        public event Action<StandaloneDroneEnemy> OnDefeated;
        public bool IsDefeated => _isDead;

        [Header("Hit Reaction")]
        [SerializeField] private bool interruptLaserOnHit = true;
        [SerializeField] private float hitLaserPauseDuration = 0.45f;
        [SerializeField] private float hitRetreatDuration = 0.45f;
        /// <summary>
        /// During a hit retreat the hover distance is at least retreatDistance plus this bonus.
        /// </summary>
        [SerializeField] private float hitRetreatDistanceBonus = 1.15f;
        [SerializeField] private float hitRetreatSpeedMultiplier = 1.25f;
        [SerializeField] private float hitDestabilizeDuration = 0.35f;
        /// <summary>
        /// Local x and y amplitude of the shake added to the visual root after a hit, fading to
        /// zero over hitDestabilizeDuration.
        /// </summary>
        [SerializeField] private Vector2 hitDestabilizeLocalJitter = new Vector2(0.08f, 0.06f);
        [SerializeField] private float hitDestabilizeFrequency = 22f;

        /// <summary>
        /// Set by SetPatrolZone; its axis-aligned bounds limit the desired position. Null means no
        /// limit.
        /// </summary>
        private Collider2D _zone;
        /// <summary>
        /// Passed through AITargetConcealment.Resolve every Update and FixedUpdate; refilled from
        /// the player tag when null.
        /// </summary>
        private Transform _target;
        private Vector2 _velocity;
        /// <summary>
        /// Centre of the idle patrol; starts at the Awake position and is replaced by
        /// SetPatrolAnchor.
        /// </summary>
        private Vector3 _spawnPosition;
        /// <summary>
        /// Cached in Awake before anything moves them, so bob, shake and facing changes can be
        /// undone by RestoreRuntimeState and DeathSequence.
        /// </summary>
        private Vector3 _visualInitialLocalPosition;
        private Vector3 _facingInitialLocalScale;
        private Quaternion _facingInitialRotation;
        /// <summary>
        /// Per-drone time offset from the spawn position so drones at different spots do not bob,
        /// orbit or wobble in sync; a drone at (1, 2) gets |0.37 + 1.22| = 1.59 seconds.
        /// </summary>
        private float _phaseOffset;
        private int _activeBoolHash;
        private int _hurtTriggerHash;
        private int _deathTriggerHash;
        private bool _isActive;
        private bool _isDead;
        /// <summary>
        /// True only when the controller has a parameter of that name and type; checked before
        /// every SetBool or SetTrigger.
        /// </summary>
        private bool _hasActiveBool;
        private bool _hasHurtTrigger;
        private bool _hasDeathTrigger;
        /// <summary>
        /// Non-null while the laser coroutine runs; StartLaserAttack refuses to start a second one
        /// while it is set.
        /// </summary>
        private Coroutine _laserRoutine;
        private Coroutine _dyingExplosionRoutine;
        /// <summary>
        /// Time.time values compared against Time.time: when the next shot may fire, the next
        /// damage tick, and the end of the hit retreat and shake.
        /// </summary>
        private float _nextLaserFireTime;
        private float _nextLaserDamageTime;
        private float _hitRetreatUntil;
        private float _hitDestabilizeUntil;
        /// <summary>
        /// Last frame's position and target distance for the buzz pitch; a distance of -1 means
        /// there was no target.
        /// </summary>
        private Vector3 _lastBuzzPosition;
        private float _previousBuzzTargetDistance = -1f;
        /// <summary>
        /// Reused raycast buffer; RaycastNonAlloc fills at most these 8 entries.
        /// </summary>
        private readonly RaycastHit2D[] _laserHits = new RaycastHit2D[8];

        /// <summary>
        /// Unity calls this when the component is added or reset in the editor; it fills references
        /// from this object and its children, using the first child as visual root when there is
        /// one.
        /// </summary>
        private void Reset()
        {
            health = GetComponent<Health>();
            damageReceiver = GetComponent<DamageOnTouch>();
            body = GetComponent<Rigidbody2D>();
            animator = GetComponentInChildren<Animator>(true);
            visualRoot = transform.childCount > 0 ? transform.GetChild(0) : transform;
            facingRoot = visualRoot;
            laserLine = GetComponentInChildren<LineRenderer>(true);
            buzzAudioSource = GetComponent<AudioSource>();
            spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            collidersToDisableOnDeath = GetComponentsInChildren<Collider2D>(true);
        }

        /// <summary>
        /// Fills any empty references with fallbacks, wires the contact damage to this drone, then
        /// caches initial transform values before the helpers that use them.
        /// CacheAnimatorParameters must run before the first SetAnimatorBool, because the
        /// has-parameter flags stay false until then.
        /// </summary>
        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            if (damageReceiver == null) damageReceiver = GetComponent<DamageOnTouch>();
            if (body == null) body = GetComponent<Rigidbody2D>();
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            if (visualRoot == null) visualRoot = transform;
            if (facingRoot == null) facingRoot = visualRoot;
            if (laserLine == null) laserLine = GetComponentInChildren<LineRenderer>(true);
            if (laserOrigin == null) laserOrigin = transform;
            if (audioSource == null) audioSource = GetComponent<AudioSource>();
            // The buzz gets a separate source only when there is a one-shot source to keep apart
            // from it or to copy settings from.
            if (audioSource != null && (buzzAudioSource == null || buzzAudioSource == audioSource)) buzzAudioSource = CreateBuzzAudioSource();
            if (spriteRenderers == null || spriteRenderers.Length == 0) spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            if (collidersToDisableOnDeath == null || collidersToDisableOnDeath.Length == 0) collidersToDisableOnDeath = GetComponentsInChildren<Collider2D>(true);

            if (damageReceiver != null)
            {
                damageReceiver.Owner = gameObject;
                damageReceiver.DamageTakenHealth = health;
            }

            _spawnPosition = transform.position;
            _visualInitialLocalPosition = visualRoot.localPosition;
            _facingInitialLocalScale = facingRoot != null ? facingRoot.localScale : Vector3.one;
            _facingInitialRotation = facingRoot != null ? facingRoot.rotation : Quaternion.identity;
            // Mixing x and y gives nearby drones different phases; Abs keeps the offset
            // non-negative.
            _phaseOffset = Mathf.Abs(transform.position.x * 0.37f + transform.position.y * 0.61f);
            CacheAnimatorParameters();
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, activeOnStart);
            SetPropellerVisualState(showActivePropellersOnEnable, false, false);
            InitializeLaser();
            InitializeBuzzLoop();
            // Runs after InitializeBuzzLoop and needs the death durations only, so its position in
            // Awake does not depend on runtime state.
            EnsureHealthWaitsForDeathSequence();
        }


        /// <summary>
        /// Runs on every enable, including re-enabling a pooled or previously killed drone, so it
        /// clears the dead flag and restores physics and visuals before joining the shared list and
        /// subscribing to Health.
        /// </summary>
        private void OnEnable()
        {
            _isDead = false;
            RestoreRuntimeState();

            // Guards against a duplicate entry that would make this drone count twice in
            // separation.
            if (!ActiveDrones.Contains(this))
            {
                ActiveDrones.Add(this);
            }

            if (health != null)
            {
                health.OnHit += HandleHit;
                health.OnDeath += HandleDeath;
                health.OnRevive += HandleRevive;
            }
        }

        /// <summary>
        /// Activation waits for Start so the player object can be found by tag after the scene's
        /// Awake and OnEnable calls.
        /// </summary>
        private void Start()
        {
            if (activeOnStart)
            {
                Activate(FindPlayerTarget());
            }
        }

        /// <summary>
        /// Unsubscribes from Health so a disabled drone ignores hits and deaths, stops all running
        /// effects and audio, and leaves the shared separation list.
        /// </summary>
        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDeath -= HandleDeath;
                health.OnRevive -= HandleRevive;
            }

            StopLaserAttack();
            StopDyingExplosionAnimations();
            StopDyingSmoke();
            StopBuzzLoop();
            ActiveDrones.Remove(this);
        }

        /// <summary>
        /// Visual-only work runs per frame; movement stays in FixedUpdate.
        /// </summary>
        private void Update()
        {
            _target = AITargetConcealment.Resolve(_target);
            UpdateFacing();
            UpdateHoverBob();
            UpdateBuzzLoop();
        }

        private void FixedUpdate()
        {
            _target = AITargetConcealment.Resolve(_target);

            // Clearing velocity means SmoothDamp restarts from rest when the drone is activated
            // again.
            if (_isDead || (!_isActive))
            {
                _velocity = Vector2.zero;
                return;
            }

            // Picks up the player by tag when the target was cleared, for example after
            // PlayerExited while activeOnStart is true.
            if (_target == null)
            {
                _target = FindPlayerTarget();
            }

            MoveTowardsDesiredPosition();
        }

        /// <summary>
        /// Passing null removes the clamp, so the drone can move anywhere.
        /// </summary>
        public void SetPatrolZone(Collider2D zone)
        {
            _zone = zone;
        }

        /// <summary>
        /// Also resyncs the buzz baselines to the current position and target distance, so the next
        /// UpdateBuzzLoop measures speed and approach from here.
        /// </summary>
        public void SetPatrolAnchor(Vector3 anchorPosition)
        {
            _spawnPosition = anchorPosition;
            _lastBuzzPosition = transform.position;
            _previousBuzzTargetDistance = GetTargetDistance();
        }

        /// <summary>
        /// Toggles the same collider list used on death, letting a spawner switch collisions off
        /// while the drone enters and back on afterwards.
        /// </summary>
        public void SetSpawnEntranceCollision(bool enabled)
        {
            SetCollidersEnabled(enabled);
        }

        /// <summary>
        /// Ignores non-player colliders; Activate itself ignores the call when the drone is dead.
        /// </summary>
        public void PlayerEntered(Collider2D playerCollider)
        {
            if (!IsPlayer(playerCollider)) return;
            Activate(playerCollider.transform);
        }

        /// <summary>
        /// With deactivateWhenPlayerLeavesZone, the target is cleared and the drone returns to its
        /// activeOnStart state. If that state is active, the laser keeps running (StartLaserAttack
        /// does nothing while a routine exists) and a new target is found by tag; otherwise the
        /// laser stops.
        /// </summary>
        public void PlayerExited(Collider2D playerCollider)
        {
            if (!IsPlayer(playerCollider)) return;

            if (deactivateWhenPlayerLeavesZone)
            {
                _target = null;
                _isActive = activeOnStart;
                SetAnimatorBool(_hasActiveBool, _activeBoolHash, _isActive);

                if (_isActive)
                {
                    StartLaserAttack(-1f);
                }
                else
                {
                    StopLaserAttack();
                }
            }
        }

        /// <summary>
        /// A null target falls back to the tag lookup. The laser starts with a random delay between
        /// 0 and the cooldown unless a routine is already running.
        /// </summary>
        public void Activate(Transform target)
        {
            if (_isDead) return;

            _target = target != null ? target : FindPlayerTarget();
            _isActive = true;
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, true);
            StartLaserAttack();
        }

        /// <summary>
        /// Clears velocity so a later activation starts from rest, and hides the laser as it stops
        /// the routine.
        /// </summary>
        public void Deactivate()
        {
            if (_isDead) return;

            _isActive = false;
            _velocity = Vector2.zero;
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, false);
            StopLaserAttack();
        }

        /// <summary>
        /// SmoothDamp with smoothing time 1 / acceleration and a speed cap: acceleration 10 gives
        /// 0.1 s, and during a hit retreat a moveSpeed of 3.5 with multiplier 1.25 caps at 4.375
        /// units per second. _velocity carries SmoothDamp's state between physics steps.
        /// </summary>
        private void MoveTowardsDesiredPosition()
        {
            Vector2 currentPosition = body != null ? body.position : (Vector2)transform.position;
            Vector2 desiredPosition = ResolveDesiredPosition(currentPosition);
            float currentMoveSpeed = moveSpeed;

            if (Time.time < _hitRetreatUntil)
            {
                currentMoveSpeed *= Mathf.Max(0.01f, hitRetreatSpeedMultiplier);
            }

            Vector2 nextPosition = Vector2.SmoothDamp(
                currentPosition,
                desiredPosition,
                ref _velocity,
                1f / Mathf.Max(0.01f, acceleration),
                currentMoveSpeed,
                Time.fixedDeltaTime);

            // MovePosition keeps the rigidbody interpolating and colliding; when the body is
            // missing or not simulated, the transform is moved directly and its z is kept.
            if (body != null && body.simulated)
            {
                body.MovePosition(nextPosition);
            }
            else
            {
                transform.position = new Vector3(nextPosition.x, nextPosition.y, transform.position.z);
            }
        }

        /// <summary>
        /// With a target, the point sits on the line from the target through the drone at a
        /// distance swinging between approachDistance and retreatDistance, plus a sideways sway.
        /// For example, sine 0 gives blend 0.5 and distance Lerp(1.35, 3.2, 0.5) = 2.275. Without a
        /// target it circles the anchor. Separation is added before the zone clamp, so the zone
        /// always wins.
        /// </summary>
        private Vector2 ResolveDesiredPosition(Vector2 currentPosition)
        {
            Vector2 desired;

            if (_target != null)
            {
                Vector2 targetPosition = _target.position;
                Vector2 awayFromTarget = currentPosition - targetPosition;

                // When drone and target overlap there is no direction to normalise, so straight up
                // is used.
                if (awayFromTarget.sqrMagnitude < 0.001f)
                {
                    awayFromTarget = Vector2.up;
                }

                awayFromTarget.Normalize();

                float cycleValue = Mathf.Sin((Time.time + _phaseOffset) * Mathf.PI * 2f / Mathf.Max(0.1f, approachRetreatCycleDuration));
                float approachBlend = Mathf.InverseLerp(-1f, 1f, cycleValue);
                float desiredDistance = Mathf.Lerp(approachDistance, retreatDistance, approachBlend);

                // During a hit retreat the distance is raised to at least 3.2 + 1.15 = 4.35 with
                // the default values.
                if (Time.time < _hitRetreatUntil)
                {
                    desiredDistance = Mathf.Max(desiredDistance, retreatDistance + Mathf.Max(0f, hitRetreatDistanceBonus));
                }

                // The away direction rotated 90 degrees counter-clockwise, so the sway moves the
                // drone around the target rather than toward or away from it.
                Vector2 lateralDirection = new Vector2(-awayFromTarget.y, awayFromTarget.x);
                float lateralValue = Mathf.Sin((Time.time + _phaseOffset) * Mathf.PI * 2f / Mathf.Max(0.1f, lateralCycleDuration)) * lateralDrift;

                desired = targetPosition
                          + awayFromTarget * desiredDistance
                          + lateralDirection * lateralValue;
            }
            else
            {
                // x uses cos(angle) and y uses sin(0.8 angle), so the idle path is a looping curve
                // that does not retrace the same circle each cycle.
                float angle = (Time.time + _phaseOffset) * Mathf.PI * 2f / Mathf.Max(0.1f, idlePatrolCycleDuration);
                desired = (Vector2)_spawnPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle * 0.8f)) * idlePatrolRadius;
            }

            desired = ApplyDroneSeparation(currentPosition, desired);
            return ClampToZone(desired);
        }

        /// <summary>
        /// Sums a push from every other live, active drone within the radius, weighted by
        /// closeness, then moves the desired point along that sum by up to droneSeparationStrength.
        /// For example, with radius 0.85 one neighbour at 0.425 gives weight 0.5 and an offset of
        /// 0.75 × 0.5 = 0.375 away from it. Neighbours are read at their transform position.
        /// </summary>
        private Vector2 ApplyDroneSeparation(Vector2 currentPosition, Vector2 desiredPosition)
        {
            if (!separateFromOtherDrones || ActiveDrones.Count <= 1)
            {
                return desiredPosition;
            }

            float radius = Mathf.Max(0.01f, droneSeparationRadius);
            float sqrRadius = radius * radius;
            Vector2 separation = Vector2.zero;

            for (int i = 0; i < ActiveDrones.Count; i++)
            {
                StandaloneDroneEnemy otherDrone = ActiveDrones[i];

                if (otherDrone == null || otherDrone == this || otherDrone._isDead || !otherDrone._isActive)
                {
                    continue;
                }

                Vector2 otherPosition = otherDrone.transform.position;
                Vector2 awayFromOtherDrone = currentPosition - otherPosition;
                float sqrDistance = awayFromOtherDrone.sqrMagnitude;

                if (sqrDistance > sqrRadius)
                {
                    continue;
                }

                // When two drones coincide there is no direction, so a fixed angle from this
                // drone's phase and the neighbour's list index is used. The two drones see each
                // other at different indices and therefore get different angles. The distance is
                // forced to the small threshold so the weight stays near 1.
                if (sqrDistance <= 0.001f)
                {
                    float deterministicAngle = (_phaseOffset + (i * 0.37f)) * Mathf.PI * 2f;
                    awayFromOtherDrone = new Vector2(Mathf.Cos(deterministicAngle), Mathf.Sin(deterministicAngle));
                    sqrDistance = 0.001f;
                }

                float distance = Mathf.Sqrt(sqrDistance);
                float separationWeight = 1f - Mathf.Clamp01(distance / radius);
                separation += (awayFromOtherDrone / Mathf.Max(0.01f, distance)) * separationWeight;
            }

            // A push too small to normalise reliably, including opposite pushes that cancel out,
            // leaves the target point unchanged.
            if (separation.sqrMagnitude <= 0.001f)
            {
                return desiredPosition;
            }

            Vector2 direction = separation.normalized;
            float strength = Mathf.Max(0f, droneSeparationStrength) * Mathf.Min(1f, separation.magnitude);
            return desiredPosition + direction * strength;
        }

        /// <summary>
        /// Clamps inside the zone's axis-aligned bounds shrunk by the padding. When the zone is no
        /// wider or taller than twice the padding (for example a 0.4-wide zone with padding 0.25),
        /// the clamp range would invert, so the centre is returned instead.
        /// </summary>
        private Vector2 ClampToZone(Vector2 position)
        {
            if (_zone == null) return position;

            Bounds bounds = _zone.bounds;
            float padding = Mathf.Max(0f, zoneEdgePadding);

            if (bounds.size.x <= padding * 2f || bounds.size.y <= padding * 2f)
            {
                return bounds.center;
            }

            return new Vector2(
                Mathf.Clamp(position.x, bounds.min.x + padding, bounds.max.x - padding),
                Mathf.Clamp(position.y, bounds.min.y + padding, bounds.max.y - padding));
        }

        /// <summary>
        /// Offsets only the visual child, never the physics root, so bobbing does not fight the
        /// movement; it is skipped when the visual root is the drone itself and while dead. After a
        /// hit, a fast jitter is added that fades linearly from full to zero over
        /// hitDestabilizeDuration.
        /// </summary>
        private void UpdateHoverBob()
        {
            if (visualRoot == null || visualRoot == transform || _isDead) return;

            float bob = Mathf.Sin((Time.time + _phaseOffset) * hoverBobFrequency * Mathf.PI * 2f) * hoverBobHeight;
            Vector3 destabilizeOffset = Vector3.zero;

            if (Time.time < _hitDestabilizeUntil)
            {
                float normalized = Mathf.InverseLerp(_hitDestabilizeUntil - Mathf.Max(0.01f, hitDestabilizeDuration), _hitDestabilizeUntil, Time.time);
                float fadeOut = 1f - Mathf.Clamp01(normalized);
                float wave = Time.time * Mathf.Max(0f, hitDestabilizeFrequency) * Mathf.PI * 2f;
                destabilizeOffset = new Vector3(
                    Mathf.Sin(wave + _phaseOffset) * hitDestabilizeLocalJitter.x,
                    Mathf.Cos((wave * 1.17f) + _phaseOffset) * hitDestabilizeLocalJitter.y,
                    0f) * fadeOut;
            }

            visualRoot.localPosition = _visualInitialLocalPosition + Vector3.up * bob + destabilizeOffset;
        }

        /// <summary>
        /// Mirroring keeps the current x magnitude and only sets its sign: with frontFacesRight
        /// true and the target to the left, useRight is false and x becomes negative. For rotation,
        /// atan2 gives 90 degrees for a target straight up, which becomes 0 when rotateFrontFacesUp
        /// is set.
        /// </summary>
        private void UpdateFacing()
        {
            if (!faceTarget || facingRoot == null || _target == null || _isDead) return;

            Vector2 direction = _target.position - facingRoot.position;
            if (direction.sqrMagnitude <= 0.001f) return;

            if (facingMode == DroneFacingMode.FlipX || facingMode == DroneFacingMode.FlipXAndRotateZ)
            {
                bool useRight = direction.x >= 0f == frontFacesRight;
                Vector3 nextScale = facingRoot.localScale;
                nextScale.x = Mathf.Abs(nextScale.x) * (useRight ? 1f : -1f);
                facingRoot.localScale = nextScale;
            }

            if (facingMode == DroneFacingMode.RotateZ || facingMode == DroneFacingMode.FlipXAndRotateZ)
            {
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                if (rotateFrontFacesUp) angle -= 90f;
                angle += facingRotationOffset;

                Quaternion target = Quaternion.Euler(0f, 0f, angle);
                if (facingTurnSpeed <= 0f)
                {
                    facingRoot.rotation = target;
                }
                else
                {
                    facingRoot.rotation = Quaternion.RotateTowards(facingRoot.rotation, target, facingTurnSpeed * Time.deltaTime);
                }
            }
        }

        /// <summary>
        /// Accepts the collider's own tag or the tag of its attached rigidbody, so child colliders
        /// of a tagged player count.
        /// </summary>
        private bool IsPlayer(Collider2D playerCollider)
        {
            if (playerCollider == null) return false;
            if (playerCollider.CompareTag(playerTag)) return true;
            return playerCollider.attachedRigidbody != null && playerCollider.attachedRigidbody.CompareTag(playerTag);
        }

        /// <summary>
        /// Takes the first object with the player tag and passes it through
        /// AITargetConcealment.Resolve; returns null when none exists.
        /// </summary>
        private Transform FindPlayerTarget()
        {
            GameObject player = GameObject.FindGameObjectWithTag(playerTag);
            return player != null ? AITargetConcealment.Resolve(player.transform) : null;
        }

        /// <summary>
        /// Two world-space points, hidden until a shot or windup draws it.
        /// </summary>
        private void InitializeLaser()
        {
            if (laserLine == null) return;

            laserLine.useWorldSpace = true;
            laserLine.positionCount = 2;
            laserLine.enabled = false;
        }

        /// <summary>
        /// Starts at volume 0 so UpdateBuzzLoop fades the loop in instead of starting at full
        /// volume.
        /// </summary>
        private void InitializeBuzzLoop()
        {
            _lastBuzzPosition = transform.position;
            _previousBuzzTargetDistance = GetTargetDistance();

            if (buzzAudioSource == null)
            {
                return;
            }

            if (buzzLoopClip != null)
            {
                buzzAudioSource.clip = buzzLoopClip;
            }

            buzzAudioSource.loop = true;
            buzzAudioSource.playOnAwake = false;
            buzzAudioSource.pitch = buzzBasePitch;
            buzzAudioSource.volume = 0f;
        }

        /// <summary>
        /// Moves the volume toward its target at buzzVolumeLerpSpeed per second, so with 6 it goes
        /// from 0 to 0.45 in 0.075 s. The source is started above 0.001 and stopped at or below it.
        /// Pitch then rises with movement speed and approach speed, plus a slow wobble.
        /// </summary>
        private void UpdateBuzzLoop()
        {
            if (buzzAudioSource == null)
            {
                return;
            }

            bool canPlayBuzz = buzzAudioSource.clip != null
                               && !_isDead
                               && (!playBuzzOnlyWhenActive || _isActive);
            float targetVolume = canPlayBuzz
                ? (_isActive ? buzzActiveVolume : buzzIdleVolume)
                : 0f;
            buzzAudioSource.volume = Mathf.MoveTowards(
                buzzAudioSource.volume,
                Mathf.Max(0f, targetVolume),
                Mathf.Max(0f, buzzVolumeLerpSpeed) * Time.deltaTime);

            if (buzzAudioSource.volume > 0.001f && !buzzAudioSource.isPlaying)
            {
                buzzAudioSource.Play();
            }
            else if (buzzAudioSource.volume <= 0.001f && buzzAudioSource.isPlaying)
            {
                buzzAudioSource.Stop();
            }

            // While silent, the baselines are still refreshed so the first audible frame does not
            // read the whole silent period's movement as speed.
            if (!canPlayBuzz)
            {
                _lastBuzzPosition = transform.position;
                _previousBuzzTargetDistance = GetTargetDistance();
                return;
            }

            // Speed comes from the transform's change since last frame, so teleports and the death
            // fall count too; a 1.75 units/s move with buzzSpeedForFullPitch 3.5 adds half the
            // movement boost.
            float movementSpeed = Time.deltaTime > 0f
                ? Vector3.Distance(transform.position, _lastBuzzPosition) / Time.deltaTime
                : 0f;
            float movementSpeed01 = Mathf.InverseLerp(0f, Mathf.Max(0.01f, buzzSpeedForFullPitch), movementSpeed);
            float approachSpeed01 = GetApproachAmount01();
            float wobble = Mathf.Sin((Time.time + _phaseOffset) * Mathf.PI * 2f * Mathf.Max(0f, buzzHoverWobbleFrequency))
                           * buzzHoverPitchWobble;
            float targetPitch = buzzBasePitch
                                + movementSpeed01 * buzzMovementPitchBoost
                                + approachSpeed01 * buzzApproachPitchBoost
                                + wobble;

            // Frame-rate independent smoothing: at 60 fps with speed 8 the pitch covers about 1 −
            // e^(−8/60) ≈ 12.5% of the gap each frame.
            buzzAudioSource.pitch = Mathf.Lerp(
                buzzAudioSource.pitch,
                Mathf.Max(0.01f, targetPitch),
                1f - Mathf.Exp(-Mathf.Max(0f, buzzPitchLerpSpeed) * Time.deltaTime));
            _lastBuzzPosition = transform.position;
            _previousBuzzTargetDistance = GetTargetDistance();
        }

        /// <summary>
        /// Closing speed toward the target mapped to 0–1; moving away clamps to 0. For example,
        /// distance going from 5 to 4.95 in 1/60 s is 3 units/s, which gives 3 / 3.5 ≈ 0.86. It
        /// returns 0 when either distance is the -1 no-target value.
        /// </summary>
        private float GetApproachAmount01()
        {
            float currentDistance = GetTargetDistance();

            if (currentDistance < 0f || _previousBuzzTargetDistance < 0f || Time.deltaTime <= 0f)
            {
                return 0f;
            }

            float approachSpeed = (_previousBuzzTargetDistance - currentDistance) / Time.deltaTime;
            return Mathf.InverseLerp(0f, Mathf.Max(0.01f, buzzSpeedForFullPitch), approachSpeed);
        }

        /// <summary>
        /// Returns -1 instead of a distance when there is no target; the buzz code treats any
        /// negative value as unknown.
        /// </summary>
        private float GetTargetDistance()
        {
            if (_target == null)
            {
                return -1f;
            }

            return Vector3.Distance(transform.position, _target.position);
        }
        /// <summary>
        /// Does nothing when the laser is off, the line is missing, the drone is dead or inactive,
        /// or a routine already runs. A negative delay picks a random first shot between 0 and the
        /// cooldown (0 to 1.4 s by default) so drones activated together do not fire in unison.
        /// </summary>
        private void StartLaserAttack(float initialDelay = -1f)
        {
            if (!useLaserAttack || laserLine == null || _isDead || !_isActive || _laserRoutine != null) return;

            _nextLaserFireTime = Time.time + (initialDelay >= 0f ? initialDelay : UnityEngine.Random.Range(0f, Mathf.Max(0.01f, laserCooldown)));
            _laserRoutine = StartCoroutine(LaserAttackRoutine());
        }

        /// <summary>
        /// Clearing the handle lets StartLaserAttack start a fresh cycle; the line is hidden even
        /// when no routine was running.
        /// </summary>
        private void StopLaserAttack()
        {
            if (_laserRoutine != null)
            {
                StopCoroutine(_laserRoutine);
                _laserRoutine = null;
            }

            SetLaserVisible(false);
        }

        /// <summary>
        /// Each loop waits for the fire time, runs the windup, fixes the aim, animates the segment
        /// out to the fixed end point, damages whatever was hit there, holds briefly and sets the
        /// next cooldown. Every inner wait also checks dead and active, so Deactivate or death ends
        /// the cycle within a frame. If the loop exits on its own, it clears its handle.
        /// </summary>
        private IEnumerator LaserAttackRoutine()
        {
            while (!_isDead && _isActive)
            {
                if (_target == null)
                {
                    _target = FindPlayerTarget();
                }

                if (_target == null || Time.time < _nextLaserFireTime)
                {
                    SetLaserVisible(false);
                    yield return null;
                    continue;
                }

                // Negative windup values are treated as no windup.
                float windupDuration = Mathf.Max(0f, laserWindupDuration);

                if (windupDuration > 0f)
                {
                    float windupStartTime = Time.time;

                    while (!_isDead && _isActive && Time.time < windupStartTime + windupDuration)
                    {
                        if (showLaserWindupLine)
                        {
                            float normalized = (Time.time - windupStartTime) / Mathf.Max(0.01f, windupDuration);
                            UpdateLaserRay(false, laserGrowDuringWindup ? normalized : 1f);
                        }
                        else
                        {
                            SetLaserVisible(false);
                        }

                        yield return null;
                    }
                }

                // The aim is taken once, after the windup, so a target that moves during the
                // travel does not change where the shot lands. Without a target or with the target
                // on the origin, the shot is skipped and the full cooldown applies.
                if (!TryBuildLaserShot(out Vector2 shotOrigin, out Vector2 shotEndPoint, out Vector2 shotDirection, out RaycastHit2D shotHit))
                {
                    SetLaserVisible(false);
                    _nextLaserFireTime = Time.time + Mathf.Max(0.01f, laserCooldown);
                    yield return null;
                    continue;
                }

                PlaySfx(laserSfx);

                float travelDuration = Mathf.Max(0f, laserTravelDuration);

                if (travelDuration > 0f)
                {
                    float travelStartTime = Time.time;

                    while (!_isDead && _isActive && Time.time < travelStartTime + travelDuration)
                    {
                        float normalized = (Time.time - travelStartTime) / Mathf.Max(0.01f, travelDuration);
                        UpdateLaserProjectileSegment(shotOrigin, shotEndPoint, normalized);
                        yield return null;
                    }
                }

                // Draws the final frame at full travel, since the timed loop may end before
                // reaching 1.
                UpdateLaserProjectileSegment(shotOrigin, shotEndPoint, 1f);

                // Damage uses the hit captured before the travel; TryDamageLaserHit still ignores
                // anything that is not the player.
                if (shotHit.collider != null)
                {
                    TryDamageLaserHit(shotHit, shotDirection);
                }

                // The segment stays at its end for laserFireDuration before being hidden; the
                // cooldown is counted from after this hold.
                float endTime = Time.time + Mathf.Max(0f, laserFireDuration);

                while (!_isDead && _isActive && Time.time < endTime)
                {
                    yield return null;
                }

                SetLaserVisible(false);
                _nextLaserFireTime = Time.time + Mathf.Max(0.01f, laserCooldown);
            }

            _laserRoutine = null;
            SetLaserVisible(false);
        }


        /// <summary>
        /// Draws a live ray from laserOrigin toward the current target, cut at the first hit or at
        /// laserMaxDistance, and shows only the fraction visualReach01 of it. The windup passes
        /// false, so windup lines never damage. With damage allowed, hits are rate-limited by
        /// _nextLaserDamageTime.
        /// </summary>
        private void UpdateLaserRay(bool canDamage, float visualReach01)
        {
            if (laserLine == null || laserOrigin == null || _target == null)
            {
                SetLaserVisible(false);
                return;
            }

            Vector2 origin = laserOrigin.position;
            Vector2 resolvedTargetPosition = (Vector2)_target.position;
            Vector2 toTarget = resolvedTargetPosition - origin;

            if (toTarget.sqrMagnitude <= 0.001f)
            {
                SetLaserVisible(false);
                return;
            }

            Vector2 direction = toTarget.normalized;
            RaycastHit2D hit = FindLaserHit(origin, direction);
            Vector2 hitPoint = hit.collider != null ? (Vector2)hit.point : origin + direction * Mathf.Max(0f, laserMaxDistance);
            Vector2 endPoint = Vector2.Lerp(origin, hitPoint, Mathf.Clamp01(visualReach01));

            laserLine.SetPosition(0, origin);
            laserLine.SetPosition(1, endPoint);
            SetLaserVisible(true);

            if (canDamage && hit.collider != null && Time.time >= _nextLaserDamageTime)
            {
                TryDamageLaserHit(hit, direction);
                _nextLaserDamageTime = Time.time + Mathf.Max(0.01f, laserDamageTickInterval);
            }
        }

        /// <summary>
        /// Computes origin, direction, end point and hit for one shot. It returns false when there
        /// is no origin or target, or when the target sits on the origin. The out values are given
        /// defaults first because every path must assign them.
        /// </summary>
        private bool TryBuildLaserShot(out Vector2 origin, out Vector2 endPoint, out Vector2 direction, out RaycastHit2D hit)
        {
            origin = Vector2.zero;
            endPoint = Vector2.zero;
            direction = Vector2.right;
            hit = default;

            if (laserOrigin == null || _target == null)
            {
                return false;
            }

            origin = laserOrigin.position;
            Vector2 resolvedTargetPosition = _target.position;
            Vector2 toTarget = resolvedTargetPosition - origin;

            if (toTarget.sqrMagnitude <= 0.001f)
            {
                return false;
            }

            direction = toTarget.normalized;
            hit = FindLaserHit(origin, direction);
            endPoint = hit.collider != null ? (Vector2)hit.point : origin + direction * Mathf.Max(0f, laserMaxDistance);
            return true;
        }

        /// <summary>
        /// Draws a short segment whose head is at travel01 of the way to the end point. For
        /// example, with a 6-unit path and travel 0.5 the head is at 3 and a 0.75 segment starts at
        /// 2.25; at travel 0.1 the head is at 0.6 and the tail clamps to the origin. On the first
        /// frame, with zero travel, the line stays hidden.
        /// </summary>
        private void UpdateLaserProjectileSegment(Vector2 origin, Vector2 endPoint, float travel01)
        {
            if (laserLine == null)
            {
                return;
            }

            Vector2 toEnd = endPoint - origin;
            float fullDistance = toEnd.magnitude;

            if (fullDistance <= 0.001f)
            {
                SetLaserVisible(false);
                return;
            }

            Vector2 direction = toEnd / fullDistance;
            float travelDistance = fullDistance * Mathf.Clamp01(travel01);
            float segmentLength = Mathf.Max(0.01f, laserProjectileSegmentLength);
            float segmentStartDistance = Mathf.Max(0f, travelDistance - segmentLength);
            Vector2 segmentStart = origin + direction * segmentStartDistance;
            Vector2 segmentEnd = origin + direction * travelDistance;

            laserLine.SetPosition(0, segmentStart);
            laserLine.SetPosition(1, segmentEnd);
            SetLaserVisible(travelDistance > 0.001f);
        }


        /// <summary>
        /// Returns the nearest hit that is not on this drone or its children, or a default hit with
        /// a null collider when nothing qualifies. Scanning all results is needed because the
        /// drone's own colliders can be returned first.
        /// </summary>
        private RaycastHit2D FindLaserHit(Vector2 origin, Vector2 direction)
        {
            int count = Physics2D.RaycastNonAlloc(origin, direction, _laserHits, Mathf.Max(0f, laserMaxDistance), laserHitMask);
            RaycastHit2D best = default;
            float bestDistance = float.PositiveInfinity;

            for (int i = 0; i < count; i++)
            {
                RaycastHit2D hit = _laserHits[i];
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    best = hit;
                }
            }

            return best;
        }

        /// <summary>
        /// Damages only colliders that pass the player tag check, using the first Health found
        /// upward from the hit collider, and skips a player already at zero health.
        /// </summary>
        private void TryDamageLaserHit(RaycastHit2D hit, Vector2 direction)
        {
            if (!IsPlayer(hit.collider)) return;

            Health playerHealth = hit.collider.GetComponentInParent<Health>();
            if (playerHealth == null || playerHealth.CurrentHealth <= 0f) return;

            playerHealth.Damage(laserDamage, gameObject, 0f, laserInvincibilityDuration, direction, null);
        }

        /// <summary>
        /// The laser line is shown or hidden only through this method.
        /// </summary>
        private void SetLaserVisible(bool visible)
        {
            if (laserLine != null) laserLine.enabled = visible;
        }

        /// <summary>
        /// Starts the retreat and shake windows from now. When the laser is interrupted, any windup
        /// or travelling shot is dropped and the next shot can come no earlier than
        /// hitLaserPauseDuration later. Ignored once dead, so hits during the fall do not restart
        /// anything.
        /// </summary>
        private void HandleHit()
        {
            if (_isDead) return;

            _hitRetreatUntil = Time.time + Mathf.Max(0f, hitRetreatDuration);
            _hitDestabilizeUntil = Time.time + Mathf.Max(0f, hitDestabilizeDuration);

            if (interruptLaserOnHit && _isActive)
            {
                StopLaserAttack();
                StartLaserAttack(Mathf.Max(0f, hitLaserPauseDuration));
            }
            SetAnimatorTrigger(_hasHurtTrigger, _hurtTriggerHash);
            PlaySfx(hurtSfx);
        }
        /// <summary>
        /// Brings a revived drone back to its activeOnStart state with physics, colliders, sprites
        /// and propellers restored; the laser restarts only if that state is active.
        /// </summary>
        private void HandleRevive()
        {
            _isDead = false;
            _isActive = activeOnStart;
            RestoreRuntimeState();
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, _isActive);

            if (_isActive)
            {
                StartLaserAttack();
            }
        }

        /// <summary>
        /// The dead flag guards against a second OnDeath. The order matters: the laser stops first,
        /// then colliders and rigidbody simulation are turned off so the scripted fall in
        /// DeathSequence moves the transform without physics interfering. OnDefeated fires before
        /// the smoke, bursts and fall coroutine start.
        /// </summary>
        private void HandleDeath()
        {
            if (_isDead) return;

            _isDead = true;
            _isActive = false;
            _velocity = Vector2.zero;
            _hitRetreatUntil = 0f;
            _hitDestabilizeUntil = 0f;
            StopLaserAttack();
            SetAnimatorBool(_hasActiveBool, _activeBoolHash, false);
            SetAnimatorTrigger(_hasDeathTrigger, _deathTriggerHash);
            SetCollidersEnabled(false);

            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
                body.simulated = false;
            }

            SetPropellerVisualState(false, showDyingPropellersOnDeath, false);
            SpawnPrefab(fallingParticlesPrefab);
            PlaySfx(fallingSfx);
            OnDefeated?.Invoke(this);
            StartDyingSmoke();
            StartDyingExplosionAnimations();
            StartCoroutine(DeathSequence());
        }

        private IEnumerator DeathSequence()
        {
            // Removes any leftover bob or shake offset, because UpdateHoverBob stops updating once
            // the drone is dead.
            if (visualRoot != null && visualRoot != transform)
            {
                visualRoot.localPosition = _visualInitialLocalPosition;
            }

            Vector3 startPosition = transform.position;
            Vector3 groundPosition = startPosition + Vector3.down * Mathf.Max(0f, fallDistance);
            // The fall eases out quadratically: halfway through time, 1 − 0.5² = 0.75 of the
            // distance is covered. Each loop snaps to its end position afterwards because the last
            // frame usually stops short.
            GetDeathPhaseDurations(out float effectiveFallDuration, out float effectiveBounceDuration);

            float elapsed = 0f;
            float duration = Mathf.Max(0.01f, effectiveFallDuration);

            while (elapsed < duration)
            {
                float normalized = elapsed / duration;
                float eased = 1f - Mathf.Pow(1f - normalized, 2f);
                transform.position = Vector3.Lerp(startPosition, groundPosition, eased);
                elapsed += Time.deltaTime;
                yield return null;
            }

            transform.position = groundPosition;
            elapsed = 0f;
            duration = Mathf.Max(0.01f, effectiveBounceDuration);
            // |sin(n × count × π)| makes count arches over the bounce phase while the height fades
            // linearly. With 2 bounces at normalized 0.25 the drone is at the peak of the first
            // arch: 0.35 × 0.75 ≈ 0.26 above ground.
            int safeBounceCount = Mathf.Max(1, bounceCount);

            while (elapsed < duration)
            {
                float normalized = elapsed / duration;
                float pulse = Mathf.Abs(Mathf.Sin(normalized * safeBounceCount * Mathf.PI));
                float fade = 1f - normalized;
                transform.position = groundPosition + Vector3.up * (pulse * bounceHeight * fade);
                elapsed += Time.deltaTime;
                yield return null;
            }

            transform.position = groundPosition;

            // The repeating bursts and, if enabled, the smoke stop just before the final explosion
            // replaces them.
            StopDyingExplosionAnimations();

            if (stopDyingSmokeOnFinalExplosion)
            {
                StopDyingSmoke();
            }

            SpawnExplosion();
            // Played from a separate object so the explosion sound is not cut off when Health
            // destroys the drone shortly after.
            PlayDetachedSfx(explosionSfx, transform.position);

            if (hideVisualsAfterExplosion && !showDeadPropellersAfterExplosion)
            {
                SetSpriteRenderersEnabled(false);
            }

            SetPropellerVisualState(false, false, showDeadPropellersAfterExplosion);
        }

        /// <summary>
        /// Returns the configured phase lengths unless the override is on with a positive total.
        /// With the override, both phases are scaled to fit: fall 0.45 and bounce 0.32 (0.77 total)
        /// with a 1.54 override scale by 2 to 0.9 and 0.64. When both configured phases are zero,
        /// the override is split in half.
        /// </summary>
        private void GetDeathPhaseDurations(out float effectiveFallDuration, out float effectiveBounceDuration)
        {
            float originalFallDuration = Mathf.Max(0f, fallDuration);
            float originalBounceDuration = Mathf.Max(0f, bounceDuration);

            if (!useDeathSequenceDurationOverride || deathSequenceDuration <= 0f)
            {
                effectiveFallDuration = originalFallDuration;
                effectiveBounceDuration = originalBounceDuration;
                return;
            }

            float originalTotal = originalFallDuration + originalBounceDuration;

            if (originalTotal <= 0f)
            {
                effectiveFallDuration = deathSequenceDuration * 0.5f;
                effectiveBounceDuration = deathSequenceDuration * 0.5f;
                return;
            }

            float scale = deathSequenceDuration / originalTotal;
            effectiveFallDuration = originalFallDuration * scale;
            effectiveBounceDuration = originalBounceDuration * scale;
        }

        /// <summary>
        /// Activates the smoke objects and plays each smoke particle system with its children,
        /// activating its object first in case it was disabled.
        /// </summary>
        private void StartDyingSmoke()
        {
            SetObjectsActive(dyingSmokeObjects, true);

            if (dyingSmokeParticles == null) return;

            for (int i = 0; i < dyingSmokeParticles.Length; i++)
            {
                if (dyingSmokeParticles[i] != null)
                {
                    dyingSmokeParticles[i].gameObject.SetActive(true);
                    dyingSmokeParticles[i].Play(true);
                }
            }
        }

        /// <summary>
        /// StopEmittingAndClear removes particles already in the air at once, rather than letting
        /// them drift after the explosion.
        /// </summary>
        private void StopDyingSmoke()
        {
            if (dyingSmokeParticles != null)
            {
                for (int i = 0; i < dyingSmokeParticles.Length; i++)
                {
                    if (dyingSmokeParticles[i] != null)
                    {
                        dyingSmokeParticles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }

            SetObjectsActive(dyingSmokeObjects, false);
        }

        /// <summary>
        /// Only one burst loop may run; it starts only when a burst prefab is assigned.
        /// </summary>
        private void StartDyingExplosionAnimations()
        {
            if (dyingExplosionAnimationPrefab == null || _dyingExplosionRoutine != null) return;

            _dyingExplosionRoutine = StartCoroutine(DyingExplosionAnimationRoutine());
        }

        private void StopDyingExplosionAnimations()
        {
            if (_dyingExplosionRoutine == null) return;

            StopCoroutine(_dyingExplosionRoutine);
            _dyingExplosionRoutine = null;
        }

        /// <summary>
        /// Spawns a burst every interval while the drone stays dead. DeathSequence or OnDisable
        /// stops it early; a revive ends it at its next wake-up, when the routine also clears its
        /// own handle.
        /// </summary>
        private IEnumerator DyingExplosionAnimationRoutine()
        {
            while (_isDead)
            {
                SpawnDyingExplosionAnimation();
                yield return new WaitForSeconds(Mathf.Max(0.01f, dyingExplosionInterval));
            }

            _dyingExplosionRoutine = null;
        }

        private void SpawnDyingExplosionAnimation()
        {
            if (dyingExplosionAnimationPrefab == null) return;

            // Bursts appear around dyingExplosionOrigin, else the visual root, else the drone
            // itself, with a random offset inside the configured half-extents.
            Transform origin = dyingExplosionOrigin != null ? dyingExplosionOrigin : visualRoot != null ? visualRoot : transform;
            Vector3 offset = new Vector3(
                UnityEngine.Random.Range(-Mathf.Abs(dyingExplosionOffsetRange.x), Mathf.Abs(dyingExplosionOffsetRange.x)),
                UnityEngine.Random.Range(-Mathf.Abs(dyingExplosionOffsetRange.y), Mathf.Abs(dyingExplosionOffsetRange.y)),
                0f);

            Quaternion rotation = randomizeDyingExplosionRotation
                ? Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f))
                : Quaternion.identity;

            GameObject dyingBurstInstance = Instantiate(dyingExplosionAnimationPrefab, origin.position + offset, rotation);
            float randomScale = UnityEngine.Random.Range(Mathf.Min(dyingExplosionScaleRange.x, dyingExplosionScaleRange.y), Mathf.Max(dyingExplosionScaleRange.x, dyingExplosionScaleRange.y));
            // Scaled relative to the prefab's own scale, so a 0.75–1.25 range keeps the prefab's
            // proportions; the multiplier is at least 0.01.
            dyingBurstInstance.transform.localScale = dyingExplosionAnimationPrefab.transform.localScale * Mathf.Max(0.01f, randomScale);
            dyingBurstInstance.SetActive(true);
            PlaySpawnedDyingExplosionAnimation(dyingBurstInstance);

            // A lifetime of zero or less leaves each burst in the scene.
            if (dyingExplosionLifetime > 0f)
            {
                Destroy(dyingBurstInstance, dyingExplosionLifetime);
            }
        }

        /// <summary>
        /// Activates and plays every particle system and animator under the instance, including
        /// inactive ones. When a state name is set, it restarts that state on layer 0 from the
        /// beginning.
        /// </summary>
        private void PlaySpawnedDyingExplosionAnimation(GameObject instance)
        {
            if (instance == null) return;

            ParticleSystem[] particleSystems = instance.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particleSystems.Length; i++)
            {
                if (particleSystems[i] != null)
                {
                    particleSystems[i].gameObject.SetActive(true);
                    particleSystems[i].Play(true);
                }
            }

            Animator[] animators = instance.GetComponentsInChildren<Animator>(true);

            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] != null)
                {
                    animators[i].gameObject.SetActive(true);
                    animators[i].enabled = true;
                    if (!string.IsNullOrEmpty(dyingExplosionAnimatorStateName))
                    {
                        animators[i].Play(dyingExplosionAnimatorStateName, 0, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Without a prefab, a simple built-in particle burst is created so the death always ends
        /// in a visible explosion.
        /// </summary>
        private void SpawnExplosion()
        {
            if (explosionParticlesPrefab != null)
            {
                SpawnPrefab(explosionParticlesPrefab);
            }
            else
            {
                CreateFallbackExplosionParticles();
            }
        }

        /// <summary>
        /// Spawns at the drone plus particlesOffset and plays its particles. Cleanup has two steps:
        /// the coroutine stops and destroys the instance at the lifetime, and a timed Destroy 0.1 s
        /// later still removes it if this component's coroutine never gets to run.
        /// </summary>
        private void SpawnPrefab(GameObject prefab)
        {
            if (prefab == null) return;

            GameObject instance = Instantiate(prefab, transform.position + particlesOffset, Quaternion.identity);
            instance.SetActive(true);
            PlaySpawnedParticleSystems(instance);

            if (spawnedDeathParticlesLifetime > 0f)
            {
                StartCoroutine(DestroySpawnedParticlesAfterDelay(instance, spawnedDeathParticlesLifetime));
                Destroy(instance, spawnedDeathParticlesLifetime + 0.1f);
            }
        }

        private void PlaySpawnedParticleSystems(GameObject instance)
        {
            if (instance == null) return;

            ParticleSystem[] particleSystems = instance.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particleSystems.Length; i++)
            {
                if (particleSystems[i] != null)
                {
                    particleSystems[i].gameObject.SetActive(true);
                    particleSystems[i].Play(true);
                }
            }
        }

        /// <summary>
        /// The null check covers an instance already destroyed by other code before the delay ends.
        /// </summary>
        private IEnumerator DestroySpawnedParticlesAfterDelay(GameObject instance, float delay)
        {
            yield return new WaitForSeconds(Mathf.Max(0.01f, delay));

            if (instance == null) yield break;

            if (stopSpawnedDeathParticlesBeforeDestroy)
            {
                ParticleSystem[] particleSystems = instance.GetComponentsInChildren<ParticleSystem>(true);

                for (int i = 0; i < particleSystems.Length; i++)
                {
                    if (particleSystems[i] != null)
                    {
                        particleSystems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }

            Destroy(instance);
        }

        /// <summary>
        /// Builds a one-shot particle object in code: a single burst of 22 particles from a small
        /// circle, with no continuous emission. It is destroyed after 1.25 s, which outlasts the
        /// 0.35 s duration plus 0.45 s particle lifetime.
        /// </summary>
        private void CreateFallbackExplosionParticles()
        {
            GameObject particles = new GameObject("DroneExplosionParticles");
            particles.transform.position = transform.position + particlesOffset;

            ParticleSystem ps = particles.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.35f;
            main.startLifetime = 0.45f;
            main.startSpeed = 3.5f;
            main.startSize = 0.18f;
            main.loop = false;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 22) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.12f;

            ps.Play();
            Destroy(particles, 1.25f);
        }

        /// <summary>
        /// Skips empty slots in the array; used for death, revive and the spawn entrance alike.
        /// </summary>
        private void SetCollidersEnabled(bool enabled)
        {
            if (collidersToDisableOnDeath == null) return;

            for (int i = 0; i < collidersToDisableOnDeath.Length; i++)
            {
                if (collidersToDisableOnDeath[i] != null)
                {
                    collidersToDisableOnDeath[i].enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Hides the sprites after the explosion and shows them again in RestoreRuntimeState.
        /// </summary>
        private void SetSpriteRenderersEnabled(bool enabled)
        {
            if (spriteRenderers == null) return;

            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                if (spriteRenderers[i] != null)
                {
                    spriteRenderers[i].enabled = enabled;
                }
            }
        }


        /// <summary>
        /// Undoes everything the death sequence changes: velocities, hit timers, rigidbody
        /// simulation, visual offset, facing scale and rotation, sprites, colliders and propellers.
        /// Buzz baselines are also reset so the first frame after a respawn does not register as
        /// fast movement.
        /// </summary>
        private void RestoreRuntimeState()
        {
            _velocity = Vector2.zero;
            _hitRetreatUntil = 0f;
            _hitDestabilizeUntil = 0f;
            _lastBuzzPosition = transform.position;
            _previousBuzzTargetDistance = GetTargetDistance();

            if (body != null)
            {
                body.simulated = true;
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
            }

            if (visualRoot != null && visualRoot != transform)
            {
                visualRoot.localPosition = _visualInitialLocalPosition;
            }

            if (facingRoot != null && facingRoot != transform)
            {
                facingRoot.localScale = _facingInitialLocalScale;
                facingRoot.rotation = _facingInitialRotation;
            }

            SetSpriteRenderersEnabled(true);
            SetCollidersEnabled(true);
            SetPropellerVisualState(showActivePropellersOnEnable, false, false);
        }

        /// <summary>
        /// The new source copies the clip, mixer group and 3D distance settings from the one-shot
        /// source, so both are heard from the same place and through the same mixer.
        /// </summary>
        private AudioSource CreateBuzzAudioSource()
        {
            // The buzz gets its own source, so fading and stopping it leaves one-shot sounds alone.
            AudioSource source = gameObject.AddComponent<AudioSource>();
            if (audioSource != null)
            {
                source.clip = audioSource.clip;
                source.outputAudioMixerGroup = audioSource.outputAudioMixerGroup;
                source.spatialBlend = audioSource.spatialBlend;
                source.minDistance = audioSource.minDistance;
                source.maxDistance = audioSource.maxDistance;
                source.rolloffMode = audioSource.rolloffMode;
                source.dopplerLevel = audioSource.dopplerLevel;
            }

            return source;
        }

        /// <summary>
        /// Silences the loop at once, without the fade UpdateBuzzLoop would apply.
        /// </summary>
        private void StopBuzzLoop()
        {
            if (buzzAudioSource == null)
            {
                return;
            }

            buzzAudioSource.volume = 0f;

            if (buzzAudioSource.isPlaying)
            {
                buzzAudioSource.Stop();
            }
        }

        /// <summary>
        /// All three groups are set on every call, so switching state also turns off whatever the
        /// previous state showed.
        /// </summary>
        private void SetPropellerVisualState(bool active, bool dying, bool dead)
        {
            SetObjectsActive(activePropellerVisuals, active);
            SetObjectsActive(dyingPropellerVisuals, dying);
            SetObjectsActive(deadPropellerVisuals, dead);
        }

        /// <summary>
        /// Null arrays and empty slots are skipped.
        /// </summary>
        private void SetObjectsActive(GameObject[] objects, bool active)
        {
            if (objects == null) return;

            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null)
                {
                    objects[i].SetActive(active);
                }
            }
        }

        /// <summary>
        /// One-shot sounds on the drone's own source; they stop if that object is disabled or
        /// destroyed.
        /// </summary>
        private void PlaySfx(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.PlayOneShot(clip);
            }
        }

        /// <summary>
        /// Plays on a new temporary object with the drone's mixer, volume, pitch and 3D settings,
        /// so the sound continues after the drone is gone. The object is destroyed when the clip
        /// ends at that pitch: a 1.2 s clip at pitch 1.5 lasts 0.8 s, plus 0.1 s.
        /// </summary>
        private void PlayDetachedSfx(AudioClip clip, Vector3 position)
        {
            if (clip == null) return;

            GameObject sfxInstance = new GameObject("DroneDetachedSfx");
            sfxInstance.transform.position = position;

            AudioSource detachedSource = sfxInstance.AddComponent<AudioSource>();
            if (audioSource != null)
            {
                detachedSource.outputAudioMixerGroup = audioSource.outputAudioMixerGroup;
                detachedSource.volume = audioSource.volume;
                detachedSource.pitch = audioSource.pitch;
                detachedSource.spatialBlend = audioSource.spatialBlend;
                detachedSource.minDistance = audioSource.minDistance;
                detachedSource.maxDistance = audioSource.maxDistance;
                detachedSource.rolloffMode = audioSource.rolloffMode;
                detachedSource.dopplerLevel = audioSource.dopplerLevel;
            }

            detachedSource.clip = clip;
            detachedSource.Play();
            Destroy(sfxInstance, clip.length / Mathf.Max(0.01f, Mathf.Abs(detachedSource.pitch)) + 0.1f);
        }

        /// <summary>
        /// Only raises the Health destruction delay, never lowers it. Turning off
        /// DisableModelOnDeath keeps the model visible while it falls and explodes.
        /// </summary>
        private void EnsureHealthWaitsForDeathSequence()
        {
            if (!extendHealthDestructionDelay || health == null) return;

            health.DelayBeforeDestruction = Mathf.Max(health.DelayBeforeDestruction, DeathSequenceDuration);
            health.DisableModelOnDeath = false;
        }

        /// <summary>
        /// Fall plus bounce plus padding; with the defaults and no override, 0.45 + 0.32 + 0.2 =
        /// 0.97 s.
        /// </summary>
        private float DeathSequenceDuration
        {
            get
            {
                GetDeathPhaseDurations(out float effectiveFallDuration, out float effectiveBounceDuration);
                return effectiveFallDuration + effectiveBounceDuration + Mathf.Max(0f, destructionDelayPadding);
            }
        }

        /// <summary>
        /// Hashes the three names and records which exist in the controller with the right type, a
        /// Bool for Active and Triggers for Hurt and Death. A name used with the wrong type is
        /// treated as missing.
        /// </summary>
        private void CacheAnimatorParameters()
        {
            if (animator == null) return;

            _activeBoolHash = Animator.StringToHash(activeBoolParameter);
            _hurtTriggerHash = Animator.StringToHash(hurtTriggerParameter);
            _deathTriggerHash = Animator.StringToHash(deathTriggerParameter);

            for (int i = 0; i < animator.parameters.Length; i++)
            {
                AnimatorControllerParameter parameter = animator.parameters[i];
                if (parameter.type == AnimatorControllerParameterType.Bool)
                {
                    _hasActiveBool |= parameter.nameHash == _activeBoolHash;
                }
                else if (parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasHurtTrigger |= parameter.nameHash == _hurtTriggerHash;
                    _hasDeathTrigger |= parameter.nameHash == _deathTriggerHash;
                }
            }
        }

        /// <summary>
        /// Both helpers do nothing without an animator or when the parameter was not found in
        /// CacheAnimatorParameters.
        /// </summary>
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
    }
}
