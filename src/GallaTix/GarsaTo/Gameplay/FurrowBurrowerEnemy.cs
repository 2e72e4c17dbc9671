/*
 * Drives a burrowing enemy through a timed state machine ticked in FixedUpdate: Idle, BurrowStart,
 * Buried, EruptionWarning, Erupting, Exposed, then back to BurrowStart or Idle. Dead is entered
 * from the health death event and left only on revive. EnterState is the only place `_state`
 * changes: it stamps the start and end times, toggles invulnerability, collider, sprite, health
 * bar and warning ring, and starts that state's sound and particles. The per-tick switch only
 * checks timers and distances. While Buried the enemy moves toward the tagged player; when
 * Erupting it damages and knocks back each player Health inside the eruption circle once. Update
 * only animates the warning ring and ends the hurt flash.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Events;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Reusable Furrow Burrower: locomotion, buried targeting, eruption damage and warning FX.
    /// Animation clips and audio assets stay optional so missing art cannot block gameplay.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("GarsaTo/Enemies/Escarbador del Surco")]
    public sealed class FurrowBurrowerEnemy : MonoBehaviour
    {
        /// <summary>
        /// Health, body, collider, animator and audio source left empty here are filled from this
        /// GameObject by ResolveComponents (the animator may also come from an inactive child); the
        /// line renderer and particle systems are not, and every use of these references is
        /// null-checked.
        /// </summary>
        [Header("Components")]
        [SerializeField] private Health health;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private Collider2D bodyCollider;
        [SerializeField] private FarmEnemySpriteAnimator spriteAnimator;
        [SerializeField] private LineRenderer eruptionWarningLine;
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private ParticleSystem submergeParticles;
        [SerializeField] private ParticleSystem emergeParticles;
        /// <summary>
        /// Only colliders on these layers are considered by the eruption overlap; the enemy's own
        /// Health is skipped even if its layer matches.
        /// </summary>
        [SerializeField] private LayerMask playerLayer;

        [Header("Warning Visual")]
        [SerializeField] private bool showRuntimeEruptionWarning;

        [Header("Audio")]
        [SerializeField] private AudioClip burrowStartSfx;
        [SerializeField] private AudioClip undergroundSfx;
        [SerializeField] private AudioClip eruptionWarningSfx;
        [SerializeField] private AudioClip eruptionSfx;
        [SerializeField] private AudioClip hurtSfx;
        [SerializeField] private AudioClip deathSfx;

        [Header("Detection")]
        [SerializeField] private string playerTag = "Player";
        /// <summary>
        /// Idle starts a burrow only within detectionRadius, but Buried and Exposed test the larger
        /// disengageRadius; with the defaults, a player 5 units away keeps an engaged burrower
        /// cycling without waking an idle one.
        /// </summary>
        [SerializeField, Min(0.1f)] private float detectionRadius = 4.0f;
        [SerializeField, Min(0.1f)] private float disengageRadius = 6.0f;

        [Header("Burrow Cycle")]
        [SerializeField, Min(0.0f)] private float burrowStartDuration = 0.65f;
        [SerializeField, Min(0.1f)] private float burrowSpeed = 3.5f;
        /// <summary>
        /// Caps the buried chase; at the default 3.5 speed the burrower travels at most about 5.6
        /// units before erupting wherever it is, which is the purple gizmo circle.
        /// </summary>
        [SerializeField, Min(0.1f)] private float maximumBurrowDuration = 1.6f;
        /// <summary>
        /// Buried ends early once the target is this close (inclusive), so the eruption centres
        /// near the player.
        /// </summary>
        [SerializeField, Min(0.05f)] private float eruptionTriggerDistance = 0.35f;
        [SerializeField, Min(0.0f)] private float eruptionWarningDuration = 0.65f;
        [SerializeField, Min(0.0f)] private float eruptionAnimationDuration = 0.48f;
        [SerializeField, Min(0.0f)] private float exposedDuration = 1.2f;

        [Header("Eruption")]
        [SerializeField, Min(0.1f)] private float eruptionRadius = 0.8f;
        [SerializeField, Min(0.0f)] private float eruptionDamage = 5.0f;
        [SerializeField, Min(0.0f)] private float playerInvincibilityDuration = 0.5f;
        /// <summary>
        /// Knockback strength and duration are passed to FarmEnemyPlayerKnockback.Apply after the
        /// Damage call for each hit player.
        /// </summary>
        [SerializeField, Min(0.0f)] private float playerKnockback = 9.0f;
        [SerializeField, Min(0.02f), Tooltip("How long player movement is overridden by the eruption knockback.")]
        private float playerKnockbackDuration = 0.2f;
        /// <summary>
        /// The ring colour is lerped from start to end over the warning duration.
        /// </summary>
        [SerializeField] private Color warningStartColor = new(1.0f, 0.78f, 0.1f, 0.30f);
        [SerializeField] private Color warningEndColor = new(1.0f, 0.2f, 0.05f, 0.95f);
        /// <summary>
        /// Amplitude of the ring's scale pulse; 0.18 swings the scale between 0.82 and 1.18.
        /// </summary>
        [SerializeField, Min(0.0f)] private float warningPulseScale = 0.18f;

        [Header("Hit Reaction")]
        [SerializeField, Min(0.0f)] private float hurtVisualDuration = 0.16f;

        [Header("Scene Gizmos")]
        [SerializeField] private bool drawSceneGizmos = true;
        /// <summary>
        /// When true, gizmos draw whether or not the object is selected; when false, they draw only
        /// while it is selected.
        /// </summary>
        [SerializeField] private bool alwaysDrawSceneGizmos;
        [SerializeField] private bool drawGizmoLabels = true;

        /// <summary>
        /// OverlapCircleNonAlloc fills at most these 8 slots per eruption; overlaps beyond that are
        /// not reported.
        /// </summary>
        private readonly Collider2D[] _playerHits = new Collider2D[8];
        /// <summary>
        /// A player with several colliders resolves to one Health through GetComponentInParent;
        /// this set makes each Health take damage at most once per eruption.
        /// </summary>
        private readonly HashSet<Health> _damagedPlayers = new();
        /// <summary>
        /// Cached once found and searched for again only when it becomes null, or after
        /// HandleRevive clears it.
        /// </summary>
        private Transform _target;
        /// <summary>
        /// Set on every EnterState; UpdateWarningVisual measures warning progress from it.
        /// </summary>
        private float _stateStartedAt;
        /// <summary>
        /// Deadline for the current timed state; Idle and Dead leave it unchanged because they
        /// never read it.
        /// </summary>
        private float _stateUntil;
        /// <summary>
        /// Zero means no hurt flash is pending; otherwise it holds the time at which the state's
        /// clip is restored.
        /// </summary>
        private float _hurtVisualUntil;
        /// <summary>
        /// Reset by every EnterState, so Erupting applies damage exactly once per entry.
        /// </summary>
        private bool _eruptionDamageApplied;
        private FurrowBurrowerState _state;
        private MoreMountains.Tools.MMHealthBar _healthBar;
        private BlobShadow _blobShadow;

        public FurrowBurrowerState State => _state;

        private void Awake()
        {
            // References must be resolved first, because EnterState writes to health and the
            // collider and ConfigureWarningLine needs the line renderer.
            ResolveComponents();
            ConfigureWarningLine();
            EnterState(FurrowBurrowerState.Idle);
        }

        private void OnEnable()
        {
            // Resolving again is harmless because it only fills empty references, and the
            // subscriptions below need health.
            ResolveComponents();

            if (health != null)
            {
                // The same three handlers are removed in OnDisable, so repeated enable and disable
                // cycles do not stack subscriptions.
                health.OnHit += HandleHit;
                health.OnDead?.AddListener(HandleDead);
                health.OnRevive += HandleRevive;
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDead?.RemoveListener(HandleDead);
                health.OnRevive -= HandleRevive;
                // Clears invulnerability so that an enemy disabled while buried does not keep an
                // invulnerable Health.
                health.Invulnerable = false;
            }

            SetWarningVisible(false);

            // Dead enemies must stay invisible even after the object is disabled,
            // otherwise the corpse reappears.
            var diedAlive = health != null && health.CurrentHealth <= 0f;
            // A living enemy is made visible, so it reappears normally when re-enabled even if it
            // was disabled mid-burrow while hidden.
            SetEnemyVisible(!diedAlive);
            if (diedAlive)
            {
                // Dead enemies also keep their health bar hidden.
                _healthBar?.ShowBar(false);
            }

            // Both particle systems are stopped and cleared, so no burst lingers on a disabled
            // enemy.
            StopParticles(submergeParticles);
            StopParticles(emergeParticles);
        }

        private void Update()
        {
            if (_state == FurrowBurrowerState.EruptionWarning)
            {
                // The ring is animated every rendered frame, but only during EruptionWarning.
                UpdateWarningVisual();
            }

            // Ends the hurt flash by replaying the current state's clip; a hit at t=10 with the
            // default 0.16 sets 10.16, and the first frame at or after that restores, for example,
            // the Stunned loop while Exposed.
            if (_hurtVisualUntil > 0.0f && Time.time >= _hurtVisualUntil)
            {
                _hurtVisualUntil = 0.0f;
                PlayStateVisual();
            }
        }

        private void FixedUpdate()
        {
            // Dead skips both targeting and transitions; it only pins the body until HandleRevive
            // moves the enemy back to Idle.
            if (_state == FurrowBurrowerState.Dead)
            {
                StopBody();
                return;
            }

            // Cheap once a target is cached, because AcquireTarget returns early when _target is
            // set.
            AcquireTarget();

            switch (_state)
            {
                case FurrowBurrowerState.Idle:
                    StopBody();
                    // Uses the smaller detection radius, so an idle enemy is woken only by a
                    // player who is close.
                    if (HasTargetInRange(detectionRadius))
                    {
                        EnterState(FurrowBurrowerState.BurrowStart);
                    }
                    break;

                case FurrowBurrowerState.BurrowStart:
                    StopBody();
                    if (Time.time >= _stateUntil)
                    {
                        EnterState(FurrowBurrowerState.Buried);
                    }
                    break;

                case FurrowBurrowerState.Buried:
                    TickBuried();
                    break;

                case FurrowBurrowerState.EruptionWarning:
                    StopBody();
                    if (Time.time >= _stateUntil)
                    {
                        EnterState(FurrowBurrowerState.Erupting);
                    }
                    break;

                case FurrowBurrowerState.Erupting:
                    StopBody();
                    // The flag turns the first Erupting tick into the single damage pass, even
                    // though the state lasts several ticks.
                    if (!_eruptionDamageApplied)
                    {
                        _eruptionDamageApplied = true;
                        DamagePlayersInEruption();
                    }

                    if (Time.time >= _stateUntil)
                    {
                        EnterState(FurrowBurrowerState.Exposed);
                    }
                    break;

                case FurrowBurrowerState.Exposed:
                    StopBody();
                    if (Time.time >= _stateUntil)
                    {
                        // After the exposed window the burrower digs straight back in if the
                        // player is still within the disengage radius; otherwise it returns to
                        // Idle.
                        EnterState(HasTargetInRange(disengageRadius)
                            ? FurrowBurrowerState.BurrowStart
                            : FurrowBurrowerState.Idle);
                    }
                    break;
            }
        }

        private void TickBuried()
        {
            // Losing the target, or the target moving past disengageRadius, still ends in an
            // eruption at the current spot rather than a silent return to Idle.
            if (_target == null || !HasTargetInRange(disengageRadius))
            {
                EnterState(FurrowBurrowerState.EruptionWarning);
                return;
            }

            var toTarget = (Vector2)_target.position - CurrentPosition;
            // Erupts either on reaching the trigger distance (a player 0.3 away with the default
            // 0.35 triggers it) or when the maximum burrow time runs out.
            if (toTarget.magnitude <= eruptionTriggerDistance || Time.time >= _stateUntil)
            {
                EnterState(FurrowBurrowerState.EruptionWarning);
                return;
            }

            // Moves one fixed step toward the target each tick, so the burrower homes in on a
            // moving player.
            Move(toTarget.normalized, burrowSpeed);
        }

        private void DamagePlayersInEruption()
        {
            // Cleared per eruption, so a player hit by the previous eruption can be hit again.
            _damagedPlayers.Clear();

            var hitCount = Physics2D.OverlapCircleNonAlloc(
                CurrentPosition,
                eruptionRadius,
                _playerHits,
                playerLayer);

            for (var i = 0; i < hitCount; i++)
            {
                var collider = _playerHits[i];
                if (collider == null)
                {
                    continue;
                }

                var playerHealth = collider.GetComponentInParent<Health>();
                // Skips colliders without a Health, the burrower's own Health, and players who are
                // already dead.
                if (playerHealth == null || playerHealth == health || playerHealth.CurrentHealth <= 0.0f)
                {
                    continue;
                }

                if (!_damagedPlayers.Add(playerHealth))
                {
                    continue;
                }

                var direction = (Vector2)collider.transform.position - CurrentPosition;
                // A player exactly at the centre has no direction, so the knockback falls back to
                // pushing upward.
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = Vector2.up;
                }

                direction.Normalize();
                // Passes 0 as the third argument and the configured invincibility time and
                // direction, so the player briefly cannot be hit again by other damage.
                playerHealth.Damage(
                    eruptionDamage,
                    gameObject,
                    0.0f,
                    playerInvincibilityDuration,
                    direction);
                // Knockback is applied separately after damage, using the same normalised
                // direction.
                FarmEnemyPlayerKnockback.Apply(playerHealth, direction, playerKnockback, playerKnockbackDuration);
            }
        }

        private void HandleHit()
        {
            // The guard suppresses the hurt flash and sound once the enemy is dead, and while the
            // burrower is buried, because EnterState marks Health invulnerable during BurrowStart,
            // Buried and EruptionWarning.
            if (_state == FurrowBurrowerState.Dead || health == null || health.CurrentHealth <= 0.0f || health.Invulnerable)
            {
                return;
            }

            spriteAnimator?.Play(FarmEnemyVisualState.Hurt);
            // Update restores the state clip once this time passes.
            _hurtVisualUntil = Time.time + hurtVisualDuration;
            PlaySfx(hurtSfx);
        }

        private void HandleDead()
        {
            PlaySfx(deathSfx);
            // EnterState skips the collider for Dead, so the collider is switched off explicitly
            // below and stays off until revive.
            EnterState(FurrowBurrowerState.Dead);

            if (bodyCollider != null)
            {
                bodyCollider.enabled = false;
            }
        }

        private void HandleRevive()
        {
            // Clears the cached target and all timers and flags, so the next life starts with a
            // fresh player search and no pending flash or eruption.
            _target = null;
            _stateStartedAt = 0.0f;
            _stateUntil = 0.0f;
            _hurtVisualUntil = 0.0f;
            _eruptionDamageApplied = false;
            StopBody();
            StopParticles(submergeParticles);
            StopParticles(emergeParticles);
            SetWarningVisible(false);

            if (bodyCollider != null)
            {
                // Undoes the collider disable done by HandleDead.
                bodyCollider.enabled = true;
            }
            SetEnemyVisible(true);

            EnterState(FurrowBurrowerState.Idle);
            _healthBar?.ShowBar(true);
        }

        /// <summary>
        /// Shows or hides the visual (sprite hitbox) and the procedural shadow.
        /// </summary>
        private void SetEnemyVisible(bool visible)
        {
            spriteAnimator?.SetVisible(visible);

            if (_blobShadow != null)
            {
                // EnsureShadowReady is called before ShadowRenderer is read, so the renderer can
                // be toggled even if the shadow has not set itself up yet.
                _blobShadow.EnsureShadowReady();
                if (_blobShadow.ShadowRenderer != null)
                {
                    _blobShadow.ShadowRenderer.enabled = visible;
                }
            }
        }

        private void EnterState(FurrowBurrowerState state)
        {
            _state = state;
            _stateStartedAt = Time.time;
            // Resetting here is what lets each entry into Erupting deal damage again.
            _eruptionDamageApplied = false;

            // BurrowStart counts as buried for invulnerability and collision, so the enemy can't
            // be hit from the moment it starts digging until it erupts.
            var buried = state == FurrowBurrowerState.BurrowStart ||
                         state == FurrowBurrowerState.Buried ||
                         state == FurrowBurrowerState.EruptionWarning;

            if (health != null)
            {
                health.Invulnerable = buried;
            }

            // Dead is excluded so that this line neither re-enables nor touches the collider that
            // HandleDead disables.
            if (bodyCollider != null && state != FurrowBurrowerState.Dead)
            {
                bodyCollider.enabled = !buried;
            }

            // The visual disappears while buried and during the warning, and
            // returns for the eruption animation window.
            var hidden = state == FurrowBurrowerState.Buried ||
                         state == FurrowBurrowerState.EruptionWarning;
            spriteAnimator?.SetVisible(!hidden);
            _healthBar?.ShowBar(!hidden && state != FurrowBurrowerState.Dead);
            SetWarningVisible(showRuntimeEruptionWarning && state == FurrowBurrowerState.EruptionWarning);

            // Idle and Dead set no deadline; their FixedUpdate branches never compare against
            // _stateUntil.
            switch (state)
            {
                case FurrowBurrowerState.BurrowStart:
                    _stateUntil = Time.time + burrowStartDuration;
                    PlaySfx(burrowStartSfx);
                    break;

                case FurrowBurrowerState.Buried:
                    _stateUntil = Time.time + maximumBurrowDuration;
                    PlayParticles(submergeParticles);
                    PlaySfx(undergroundSfx);
                    break;

                case FurrowBurrowerState.EruptionWarning:
                    _stateUntil = Time.time + eruptionWarningDuration;
                    PlaySfx(eruptionWarningSfx);
                    break;

                case FurrowBurrowerState.Erupting:
                    _stateUntil = Time.time + eruptionAnimationDuration;
                    PlayParticles(emergeParticles);
                    PlaySfx(eruptionSfx);
                    break;

                case FurrowBurrowerState.Exposed:
                    _stateUntil = Time.time + exposedDuration;
                    break;
            }

            // Plays last, so the clip always matches the state just entered.
            PlayStateVisual();
        }

        private void PlayStateVisual()
        {
            if (spriteAnimator == null)
            {
                return;
            }

            switch (_state)
            {
                case FurrowBurrowerState.BurrowStart:
                    spriteAnimator.Play(FarmEnemyVisualState.BurrowStart);
                    break;
                case FurrowBurrowerState.Buried:
                // EruptionWarning reuses the Buried clip while the sprite stays hidden.
                case FurrowBurrowerState.EruptionWarning:
                    spriteAnimator.Play(FarmEnemyVisualState.Buried);
                    break;
                case FurrowBurrowerState.Erupting:
                    spriteAnimator.Play(FarmEnemyVisualState.Erupt);
                    break;
                case FurrowBurrowerState.Exposed:
                    // The burrower uses its wobbling exposed loop while dazed.
                    spriteAnimator.Play(FarmEnemyVisualState.Stunned);
                    break;
                case FurrowBurrowerState.Dead:
                    spriteAnimator.Play(FarmEnemyVisualState.Dead);
                    break;
                default:
                    spriteAnimator.Play(FarmEnemyVisualState.Idle);
                    break;
            }
        }

        private void UpdateWarningVisual()
        {
            // Also guards the division below when the warning duration is zero.
            if (eruptionWarningLine == null || eruptionWarningDuration <= 0.0f)
            {
                return;
            }

            // Warning progress runs from 0 to 1; with the default 0.65 s, 0.325 s in gives 0.5 and
            // a colour halfway between start and end.
            var progress = Mathf.Clamp01((Time.time - _stateStartedAt) / eruptionWarningDuration);
            var color = Color.Lerp(warningStartColor, warningEndColor, progress);
            eruptionWarningLine.startColor = color;
            eruptionWarningLine.endColor = color;

            // sin(progress·6π) makes three full pulses over the warning and returns to scale 1
            // when the warning ends.
            var pulse = 1.0f + Mathf.Sin(progress * Mathf.PI * 6.0f) * warningPulseScale;
            eruptionWarningLine.transform.localScale = Vector3.one * pulse;
        }

        private void SetWarningVisible(bool visible)
        {
            if (eruptionWarningLine != null)
            {
                eruptionWarningLine.gameObject.SetActive(visible);
                if (!visible)
                {
                    // Resets the pulse scale, so the next warning starts at its base size.
                    eruptionWarningLine.transform.localScale = Vector3.one;
                }
            }
        }

        private void ConfigureWarningLine()
        {
            if (eruptionWarningLine == null)
            {
                return;
            }

            // Builds a closed 32-point circle of radius eruptionRadius; for example, i=8 gives
            // angle π/2 and the point (0, r).
            const int segments = 32;
            eruptionWarningLine.loop = true;
            // Local-space points make the ring follow the enemy and scale with the pulse applied
            // to its transform.
            eruptionWarningLine.useWorldSpace = false;
            eruptionWarningLine.positionCount = segments;

            for (var i = 0; i < segments; i++)
            {
                var angle = (Mathf.PI * 2.0f * i) / segments;
                var point = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0.0f) * eruptionRadius;
                eruptionWarningLine.SetPosition(i, point);
            }
        }

        private void Move(Vector2 direction, float speed)
        {
            // A near-zero direction stops the body instead of normalising a zero vector.
            if (direction.sqrMagnitude <= 0.001f)
            {
                StopBody();
                return;
            }

            direction.Normalize();
            spriteAnimator?.SetFacing(direction);
            // Each fixed step covers speed × fixedDeltaTime; 3.5 × 0.02 moves 0.07 units per tick.
            var next = CurrentPosition + direction * Mathf.Max(0.0f, speed) * Time.fixedDeltaTime;

            if (body != null)
            {
                // MovePosition moves the Rigidbody2D through physics; the transform is set
                // directly only when there is no body.
                body.MovePosition(next);
            }
            else
            {
                transform.position = next;
            }
        }

        private void StopBody()
        {
            if (body != null)
            {
                // Zeroes linear and angular velocity, so non-moving states keep the body still
                // each tick.
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0.0f;
            }
        }

        private void PlaySfx(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                // PlayOneShot lets clips overlap on the one source instead of cutting each other
                // off.
                audioSource.PlayOneShot(clip);
            }
        }

        private static void PlayParticles(ParticleSystem particles)
        {
            if (particles == null)
            {
                return;
            }

            // Stopping and clearing first restarts the burst from the beginning, even if the
            // system is still playing.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particles.Play(true);
        }

        private static void StopParticles(ParticleSystem particles)
        {
            if (particles != null)
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private void AcquireTarget()
        {
            // Returns early while the reference is set; a destroyed target compares equal to null
            // in Unity, so a new search then runs.
            if (_target != null)
            {
                return;
            }

            var player = GameObject.FindGameObjectWithTag(playerTag);
            _target = player != null ? player.transform : null;
        }

        private bool HasTargetInRange(float radius)
        {
            // The range test is inclusive and returns false when there is no target.
            return _target != null &&
                   Vector2.Distance(CurrentPosition, _target.position) <= radius;
        }

        /// <summary>
        /// Prefers the Rigidbody2D position so distances agree with the physics movement done in
        /// Move.
        /// </summary>
        private Vector2 CurrentPosition => body != null ? body.position : (Vector2)transform.position;

        private void ResolveComponents()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }

            if (bodyCollider == null)
            {
                bodyCollider = GetComponent<Collider2D>();
            }

            if (spriteAnimator == null)
            {
                // Passing true includes inactive children, so an animator on a hidden child is
                // still found.
                spriteAnimator = GetComponentInChildren<FarmEnemySpriteAnimator>(true);
            }

            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            if (_healthBar == null)
            {
                _healthBar = GetComponent<MoreMountains.Tools.MMHealthBar>();
            }

            if (_blobShadow == null)
            {
                _blobShadow = GetComponent<BlobShadow>();
            }
        }

        private void OnValidate()
        {
            if (eruptionWarningLine != null)
            {
                // Rebuilds the ring in the editor, so changing eruptionRadius updates its shape
                // straight away.
                ConfigureWarningLine();
            }
        }

        private void OnDrawGizmos()
        {
            // Exactly one of the two gizmo callbacks draws, depending on alwaysDrawSceneGizmos, so
            // the circles are never drawn twice.
            if (alwaysDrawSceneGizmos)
            {
                DrawSceneGizmos();
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (!alwaysDrawSceneGizmos)
            {
                DrawSceneGizmos();
            }
        }

        private void DrawSceneGizmos()
        {
            if (!drawSceneGizmos)
            {
                return;
            }

            var center = transform.position;

            Gizmos.color = new Color(0.15f, 0.8f, 1f, 0.9f);
            Gizmos.DrawWireSphere(center, Mathf.Max(0f, detectionRadius));

            Gizmos.color = new Color(0.45f, 0.55f, 0.65f, 0.65f);
            Gizmos.DrawWireSphere(center, Mathf.Max(0f, disengageRadius));

            Gizmos.color = new Color(1f, 0.82f, 0.1f, 0.95f);
            Gizmos.DrawWireSphere(center, Mathf.Max(0f, eruptionTriggerDistance));

            Gizmos.color = new Color(1f, 0.22f, 0.04f, 0.95f);
            Gizmos.DrawWireSphere(center, Mathf.Max(0f, eruptionRadius));

            // Maximum burrow reach is speed × duration; the defaults give 3.5 × 1.6 = 5.6 units.
            var perimeter = Mathf.Max(0f, burrowSpeed) * Mathf.Max(0f, maximumBurrowDuration);
            Gizmos.color = new Color(0.72f, 0.25f, 1f, 0.55f);
            Gizmos.DrawWireSphere(center, perimeter);

            // The line to the target appears only in play mode and turns purple while the enemy is
            // buried.
            if (Application.isPlaying && _target != null)
            {
                Gizmos.color = _state == FurrowBurrowerState.Buried
                    ? new Color(0.85f, 0.25f, 1f, 0.95f)
                    : new Color(1f, 1f, 1f, 0.45f);
                Gizmos.DrawLine(center, _target.position);
            }
        }
    }
}
