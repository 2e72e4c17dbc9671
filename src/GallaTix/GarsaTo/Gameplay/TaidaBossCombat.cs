/*
 * Runs a three-phase boss fight as an AIAction by reading the AIBrain's current state name and
 * moving the brain from state to state by name, using per-state timers. Eyes spawned at the start
 * of each cycle act as a shield: the boss can only be damaged in Stun_ states, and it enters one
 * once every spawned eye is dead. Tentacle and meteor hazards are queued with timestamps against
 * an internal clock and created later under a shared summon root. TaidaPatternWeapon fires only
 * after TryConsumeShot hands it the direction and fan spread that LockLaser stored during the
 * HandRises state. Death fades the summons out over a coroutine, and disabling or reviving resets
 * the encounter.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Audio;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Health), typeof(AIBrain))]
    public sealed class TaidaBossCombat : AIAction
    {
        [SerializeField] private Health health;
        [SerializeField] private CharacterHandleWeapon weapons;
        /// <summary>
        /// Layer mask for every wall overlap test: tentacle cells and SafePosition both check
        /// against it.
        /// </summary>
        [SerializeField] private LayerMask walls = 1 << 8;
        [SerializeField] private Transform arenaCenter;
        /// <summary>
        /// Half extents of the box around arenaCenter that SafePosition clamps positions into.
        /// </summary>
        [SerializeField] private Vector2 arenaHalfSize = new Vector2(4f, 3.5f);
        [SerializeField] private Health eyePrefab;
        [SerializeField] private GameObject tentaclePrefab;
        [SerializeField] private GameObject meteorPrefab;
        /// <summary>
        /// x is the health threshold for phase 2 and y for phase 3. They are checked only when a
        /// stun ends: with 350/175, health 200 gives phase 2 and health 170 gives phase 3.
        /// </summary>
        [SerializeField] private Vector2 phaseHealth = new Vector2(350f, 175f);
        /// <summary>
        /// Indexed by Phase - 1, so x, y and z are the stun lengths in seconds for phases 1, 2 and
        /// 3.
        /// </summary>
        [SerializeField] private Vector3 stunDurations = new Vector3(4f, 3.5f, 3f);
        /// <summary>
        /// Telegraph time per phase, indexed by Phase - 1. It sets how long Laser_HandRises lasts
        /// and how fast the warning rays ramp their colour.
        /// </summary>
        [SerializeField] private Vector3 laserWarnings = new Vector3(1.2f, 1f, 0.85f);
        [SerializeField] private TaidaPhasePresentation presentation;
        [SerializeField] private Material cueMaterial;
        [SerializeField] private AudioClip warningSfx;

        private readonly List<Health> _eyes = new List<Health>(4);
        private readonly List<GameObject> _hazards = new List<GameObject>(6);
        /// <summary>
        /// Eyes and hazards that outlived the boss, kept only while DissolveSummons fades them out.
        /// </summary>
        private readonly List<GameObject> _retiring = new List<GameObject>();
        /// <summary>
        /// Three fixed warning lines: phase 1 uses one of them and later phases use all three.
        /// </summary>
        private readonly LineRenderer[] _rays = new LineRenderer[3];
        private readonly List<PendingHazard> _pending = new List<PendingHazard>(6);
        private Transform _summons;
        /// <summary>
        /// Advances only while Tick runs with a player present. Pending hazard times are absolute
        /// values on this clock.
        /// </summary>
        private float _clock;
        /// <summary>
        /// Seconds since the current brain state was entered; OnEnterState resets it.
        /// </summary>
        private float _stepTime;
        /// <summary>
        /// Counts completed patterns. Its parity picks the tentacle columns, the order of meteors
        /// in phase 3 and the sign of FanOffset.
        /// </summary>
        private int _cycle;
        private int _shot;
        /// <summary>
        /// Stops the zero-eyes stun check from firing before any eyes exist or again during a stun.
        /// </summary>
        private bool _eyesReady;
        /// <summary>
        /// Allows one volley per Laser_Shoot entry. ResetEncounter sets it to true, so no shot is
        /// granted until a Laser_Shoot state clears it.
        /// </summary>
        private bool _shotConsumed;
        private bool _recoveryWarned;
        private Vector2 _lockedDirection;
        private Vector3 _shotOrigin;

        public int Phase { get; private set; } = 1;
        /// <summary>
        /// Destroyed eyes compare equal to null through Unity's overloaded ==, so they drop out of
        /// the count along with inactive and dead ones.
        /// </summary>
        public int LivingEyes
        {
            get
            {
                var count = 0;
                foreach (var eye in _eyes)
                {
                    if (eye != null && eye.gameObject.activeInHierarchy && eye.CurrentHealth > 0f) count++;
                }
                return count;
            }
        }
        public int PendingHazards => _pending.Count;
        public bool CombatRunning => isActiveAndEnabled && health.CurrentHealth > 0f && _brain.BrainActive && State != "WaitPlayer_F1";

        private string State => _brain.CurrentState?.StateName ?? string.Empty;
        private TaidaPatternWeapon Gun => weapons.CurrentWeapon as TaidaPatternWeapon;
        /// <summary>
        /// State names carry prefixes, so these checks cover every phase suffix.
        /// </summary>
        private bool Stunned => State.StartsWith("Stun_");
        private bool Transitioning => State.StartsWith("WaitPlayer_") || State.StartsWith("Idle_") || State.StartsWith("Recover_");
        /// <summary>
        /// Phase 3 shifts every odd shot by ±10 degrees, and the sign alternates by cycle. Cycle 0
        /// shot 1 gives 10, cycle 1 shot 1 gives -10, and any shot 0 gives 0.
        /// </summary>
        private float FanOffset => Phase == 3 && _shot % 2 == 1 ? (_cycle % 2 == 0 ? 10f : -10f) : 0f;
        private string SpawnState => Phase == 1 ? "SpawnEyes_F1" : $"Spawn_Eyes_F{Phase}";
        private string TentacleState(string action) => Phase == 2 ? $"Tentacles_{action}_F2_2" : $"Tentacles_{action}_F3";

        /// <summary>
        /// Builds the three warning rays once, as world-space lines with two points that LockLaser
        /// later positions.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            var sortingGroup = GetComponent<SortingGroup>();
            for (var i = 0; i < _rays.Length; i++)
            {
                _rays[i] = BossCombatCueVisuals.CreateLine($"Taida laser warning {i}", transform, cueMaterial, sortingGroup);
                _rays[i].useWorldSpace = true;
                _rays[i].positionCount = 2;
            }
        }

        /// <summary>
        /// Subscribes before resetting so that a revive also runs ResetEncounter.
        /// </summary>
        private void OnEnable()
        {
            health.OnDeath += OnBossDeath;
            health.OnRevive += ResetEncounter;
            ResetEncounter();
        }

        private void OnDisable()
        {
            health.OnDeath -= OnBossDeath;
            health.OnRevive -= ResetEncounter;
            ResetEncounter();
        }

        /// <summary>
        /// Reacts once on each state entry. The rays are hidden on every entry, so only a fresh
        /// LockLaser shows them. The WaitPlayer_F1 check must come before the others because it
        /// wipes the whole encounter.
        /// </summary>
        public override void OnEnterState()
        {
            base.OnEnterState();
            _stepTime = 0f;
            HideLaserWarnings();
            if (health.CurrentHealth <= 0f) return;
            if (State == "WaitPlayer_F1")
            {
                ResetEncounter();
                return;
            }
            // Damage is enabled only in Stun_ states and blocked in all others.
            SetVulnerable(Stunned);
            if (State == SpawnState)
            {
                SpawnEyes();
                // Each spawn restarts the phase's pattern sequence from its first attack.
                _cycle = _shot = 0;
                presentation.Show(Phase, false);
                return;
            }
            if (State.StartsWith("WaitPlayer_"))
            {
                presentation.Show(Phase, false);
                Alarm(.7f);
                return;
            }
            if (State.StartsWith("Laser_HandRises"))
            {
                LockLaser();
                return;
            }
            if (State.StartsWith("Laser_Shoot"))
            {
                _shotConsumed = false;
                Gun?.WeaponUse();
                return;
            }
            if (State.StartsWith("Tentacles_HandRises"))
            {
                QueueTentacles();
                return;
            }
            if (State.StartsWith("Meteor_HandRises"))
            {
                QueueMeteors();
                return;
            }
            // Entering a stun removes all live attacks and disarms _eyesReady so the stun cannot
            // trigger again until new eyes spawn.
            if (Stunned)
            {
                ClearAttacks();
                _eyesReady = _recoveryWarned = false;
                presentation.Show(Phase, true);
                presentation.ShieldBreak();
            }
        }

        public override void PerformAction() => Tick(Time.deltaTime);

        /// <summary>
        /// Per-frame driver. It returns early while the boss is dead, the brain is inactive or the
        /// delta is negative.
        /// </summary>
        private void Tick(float delta)
        {
            if (health.CurrentHealth <= 0f || !_brain.BrainActive || delta < 0f) return;
            var player = FindPlayer();
            if (player == null)
            {
                // Losing the player restores full health and returns to WaitPlayer_F1, whose
                // OnEnterState resets the whole encounter.
                if (State != "WaitPlayer_F1")
                {
                    health.SetHealth(health.InitialHealth);
                    Go("WaitPlayer_F1");
                }
                return;
            }
            presentation.RefreshEyes();
            _clock += delta;
            _stepTime += delta;
            // Checked before the state timers so the loss of the last eye interrupts any attack.
            // Transition states are excluded so a new phase gets its eyes first.
            if (_eyesReady && !Stunned && !Transitioning && LivingEyes == 0)
            {
                Go($"Stun_F{Phase}");
                return;
            }
            if (State.StartsWith("Laser_HandRises"))
            {
                // With a 1s warning and _stepTime 0.5, progress is 0.5, which gives alpha 0.6 and
                // a width of 0.04.
                var progress = Mathf.Clamp01(_stepTime / laserWarnings[Phase - 1]);
                var color = Color.Lerp(TaidaPhasePresentation.PhaseColor(Phase), new Color(1f, .85f, .55f), progress);
                color.a = Mathf.Lerp(.3f, .9f, progress);
                foreach (var ray in _rays)
                {
                    ray.startColor = ray.endColor = color;
                    ray.widthMultiplier = Mathf.Lerp(.025f, .055f, progress);
                }
            }
            // Due hazards still spawn in every state, and finished ones are pruned.
            SpawnPending(player);
            // Iterates in reverse so RemoveAt does not skip the next entry.
            for (var i = _hazards.Count - 1; i >= 0; i--)
            {
                if (_hazards[i] == null || !_hazards[i].activeSelf)
                {
                    RemoveObject(_hazards[i]);
                    _hazards.RemoveAt(i);
                }
            }
            if (State == "WaitPlayer_F1")
            {
                // The first phase only starts once the player comes within 5 units. The return
                // skips all timers until then.
                if (Vector2.Distance(player.position, transform.position) <= 5f) Go("Idle_F1");
                return;
            }
            // Only the first matching branch runs each frame, so every state has exactly one timed
            // exit.
            if (State == "Idle_F1" && _stepTime >= 1.167f) Go(SpawnState);
            else if (State.StartsWith("WaitPlayer_") && _stepTime >= 1.4f) Go(SpawnState);
            else if (State == SpawnState && _stepTime >= 1.15f) BeginPattern();
            else if (State.StartsWith("Laser_HandRises") && _stepTime >= laserWarnings[Phase - 1]) Go($"Laser_Shoot_F{Phase}");
            else if (State.StartsWith("Laser_Shoot"))
            {
                // Volleys have 3, 1 and 2 shots in phases 1, 2 and 3. The last shot waits 1.6s and
                // earlier shots wait 0.45s. In phase 1, shots 0 and 1 re-aim after 0.45s and shot
                // 2 ends the volley after 1.6s.
                var delay = _shot + 1 == (Phase == 1 ? 3 : Phase == 2 ? 1 : 2) ? 1.6f : .45f;
                if (_stepTime >= delay)
                {
                    _shot++;
                    // In phase 3, an odd cycle ends with meteors after the laser. Otherwise the
                    // cycle counts up and the next pattern begins.
                    if (_shot < (Phase == 1 ? 3 : Phase == 2 ? 1 : 2)) Go($"Laser_HandRises_F{Phase}");
                    else if (Phase == 3 && _cycle % 2 == 1) Go("Meteor_HandRises_F3_2");
                    else { _cycle++; BeginPattern(); }
                }
            }
            else if (State.StartsWith("Tentacles_HandRises") && _stepTime >= 1.25f) Go(TentacleState("Shoot"));
            else if (State.StartsWith("Tentacles_Shoot"))
            {
                // Tentacles are always followed by a fresh laser volley, which is why _shot is
                // reset here.
                if (_stepTime >= (Phase == 2 ? 2.25f : .1f)) { _shot = 0; Go($"Laser_HandRises_F{Phase}"); }
            }
            else if (State.StartsWith("Meteor_HandRises") && _stepTime >= 1.2f) Go("Meteor_Shoot_F3_2");
            else if (State.StartsWith("Meteor_Shoot") && _stepTime >= 5.4f)
            {
                // In phase 3, cycle 0 runs meteors, tentacles and then lasers; cycle 1 runs
                // tentacles, lasers and then meteors; after that the pattern repeats.
                if (_cycle % 2 == 0) Go(TentacleState("HandRises"));
                else { _cycle++; BeginPattern(); }
            }
            else if (Stunned)
            {
                var duration = stunDurations[Phase - 1];
                // The recovery cue fires once, 0.6s before the stun ends.
                if (!_recoveryWarned && _stepTime >= duration - .6f)
                {
                    _recoveryWarned = true;
                    presentation.RecoveryWarning();
                }
                if (_stepTime >= duration)
                {
                    // Phase rises by at most one per stun. If health drops below both thresholds
                    // while in phase 1, the boss moves only to phase 2.
                    var desired = health.CurrentHealth <= phaseHealth.y ? 3 : health.CurrentHealth <= phaseHealth.x ? 2 : 1;
                    if (desired > Phase)
                    {
                        Phase++;
                        Go($"WaitPlayer_F{Phase}");
                    }
                    else Go($"Recover_F{Phase}");
                }
            }
            else if (State.StartsWith("Recover_") && _stepTime >= .6f) Go(SpawnState);
        }

        /// <summary>
        /// Clears leftovers, then picks the opening attack: lasers in phase 1, meteors in an even
        /// phase-3 cycle, and tentacles otherwise.
        /// </summary>
        private void BeginPattern()
        {
            ClearAttacks();
            _shot = 0;
            if (Phase == 1) Go("Laser_HandRises_F1");
            else if (Phase == 3 && _cycle % 2 == 0) Go("Meteor_HandRises_F3_2");
            else Go(TentacleState("HandRises"));
        }

        /// <summary>
        /// Fixes the aim when the hand rises, so the shot goes where the player stood then. The
        /// origin comes from the gun's spawn point when a gun is equipped.
        /// </summary>
        private void LockLaser()
        {
            var player = FindPlayer();
            _shotOrigin = transform.position;
            if (Gun != null)
            {
                Gun.DetermineSpawnPosition();
                _shotOrigin = Gun.SpawnPosition;
            }
            _lockedDirection = player != null ? ((Vector2)(player.position - _shotOrigin)).normalized : Vector2.down;
            // With no player, or with the player at the origin, the direction is zero or falls
            // back to down. Either way down is used.
            if (_lockedDirection.sqrMagnitude < .1f) _lockedDirection = Vector2.down;
            var rayCount = Phase == 1 ? 1 : 3;
            for (var i = 0; i < _rays.Length; i++)
            {
                _rays[i].enabled = i < rayCount;
                var direction = Quaternion.Euler(0f, 0f, TaidaPatternWeapon.FanAngle(i, rayCount, FanOffset)) * (Vector3)_lockedDirection;
                // Each ray is drawn from 0.5 to 12 units along its fanned direction, using the
                // same FanAngle that the weapon uses.
                _rays[i].SetPosition(0, _shotOrigin + direction * .5f);
                _rays[i].SetPosition(1, _shotOrigin + direction * 12f);
                _rays[i].startColor = _rays[i].endColor = TaidaPhasePresentation.PhaseColor(Phase);
            }
            Alarm(.3f);
        }

        /// <summary>
        /// The out values are always filled, but the method returns true only once per Laser_Shoot
        /// entry, and only while combat runs and a player exists.
        /// </summary>
        public bool TryConsumeShot(out Vector2 direction, out int count, out float offset)
        {
            direction = _lockedDirection;
            count = Phase == 1 ? 1 : 3;
            offset = FanOffset;
            if (!CombatRunning || !State.StartsWith("Laser_Shoot") || _shotConsumed || FindPlayer() == null) return false;
            _shotConsumed = true;
            return true;
        }

        /// <summary>
        /// Spawns three eyes in phase 1 and four in later phases, each with 40 health, and hands
        /// the list to the presentation.
        /// </summary>
        private void SpawnEyes()
        {
            ClearEyes();
            EnsureSummonRoot();
            var offsets = Phase == 1
                ? new[] { new Vector2(-2.8f, 1.5f), new Vector2(2.8f, 1.5f), new Vector2(0f, -2.6f) }
                : new[] { new Vector2(-2.8f, 2f), new Vector2(2.8f, 2f), new Vector2(-2.8f, -2f), new Vector2(2.8f, -2f) };
            foreach (var offset in offsets)
            {
                var position = SafePosition(arenaCenter.position + (Vector3)offset);
                var eye = Instantiate(eyePrefab, position, Quaternion.identity, _summons);
                eye.CurrentHealth = eye.InitialHealth = eye.MaximumHealth = 40f;
                _eyes.Add(eye);
            }
            _eyesReady = _eyes.Count > 0;
            presentation.TrackEyes(_eyes);
        }

        /// <summary>
        /// Queues up to six tentacles in two columns of three rows: left and centre on even cycles,
        /// centre and right on odd ones. Blocked cells are skipped without using a delay slot, so
        /// with six free cells they appear at 0, 0.22, ..., 1.1s.
        /// </summary>
        private void QueueTentacles()
        {
            ClearAttacks();
            var columns = _cycle % 2 == 0 ? new[] { -2.8f, 0f } : new[] { 0f, 2.8f };
            var order = 0;
            foreach (var column in columns)
            {
                for (var row = 0; row < 3; row++)
                {
                    var position = arenaCenter.position + new Vector3(column, -2.2f + row * 2.2f, 0f);
                    if (Physics2D.OverlapCircle(position, .5f, walls) != null) continue;
                    _pending.Add(new PendingHazard { Time = _clock + order++ * .22f, Position = position });
                }
            }
        }

        /// <summary>
        /// Three meteors are queued 0.8s apart. Their positions are chosen at spawn time, not when
        /// they are queued.
        /// </summary>
        private void QueueMeteors()
        {
            ClearAttacks();
            for (var i = 0; i < 3; i++) _pending.Add(new PendingHazard { Time = _clock + i * .8f, Meteor = true });
        }

        /// <summary>
        /// The index advances only past hazards that are not yet due; a spawned hazard is removed
        /// and its index is reused. Meteors land on the player's position at the moment they spawn.
        /// </summary>
        private void SpawnPending(Transform player)
        {
            for (var i = 0; i < _pending.Count;)
            {
                var hazard = _pending[i];
                if (hazard.Time > _clock)
                {
                    i++;
                    continue;
                }
                EnsureSummonRoot();
                var position = hazard.Meteor ? SafePosition(player.position) : hazard.Position;
                var instance = Instantiate(hazard.Meteor ? meteorPrefab : tentaclePrefab, position, Quaternion.identity, _summons);
                _hazards.Add(instance);
                presentation.WarnHazard(instance, hazard.Meteor);
                _pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Clamps the position into the arena box and flattens z to the centre's depth. If a wall
        /// overlaps, it moves 10% closer to the centre per step and falls back to the centre after
        /// ten blocked steps.
        /// </summary>
        private Vector3 SafePosition(Vector3 position)
        {
            var center = arenaCenter.position;
            position = new Vector3(Mathf.Clamp(position.x, center.x - arenaHalfSize.x, center.x + arenaHalfSize.x), Mathf.Clamp(position.y, center.y - arenaHalfSize.y, center.y + arenaHalfSize.y), center.z);
            if (Physics2D.OverlapCircle(position, .55f, walls) == null) return position;
            for (var step = 1; step <= 10; step++)
            {
                var candidate = Vector3.Lerp(position, center, step / 10f);
                if (Physics2D.OverlapCircle(candidate, .55f, walls) == null) return candidate;
            }
            return center;
        }

        /// <summary>
        /// The root is parented to the boss's parent rather than to the boss, so summons do not
        /// inherit the boss's movement.
        /// </summary>
        private void EnsureSummonRoot()
        {
            if (_summons != null) return;
            _summons = new GameObject("Taida encounter summons").transform;
            _summons.SetParent(transform.parent, false);
        }

        /// <summary>
        /// Returns the first active, living player after passing it through
        /// AITargetConcealment.Resolve. It returns null when there is no level manager or no such
        /// player.
        /// </summary>
        private static Transform FindPlayer()
        {
            if (!MMSingleton<LevelManager>.HasInstance || LevelManager.Instance.Players == null) return null;
            foreach (var player in LevelManager.Instance.Players)
            {
                if (player != null && player.isActiveAndEnabled && player.CharacterHealth != null && player.CharacterHealth.CurrentHealth > 0f)
                    return AITargetConcealment.Resolve(player.transform);
            }
            return null;
        }

        /// <summary>
        /// Sets the immunity flag and the damage toggle together so both stay in step.
        /// </summary>
        private void SetVulnerable(bool value)
        {
            health.ImmuneToDamage = !value;
            if (value) health.DamageEnabled();
            else health.DamageDisabled();
        }

        private void Go(string state) => _brain.TransitionToState(state);
        private void Alarm(float volume) { if (Application.isPlaying) GameplaySfx.PlayAt(warningSfx, transform.position, volume); }

        private void HideLaserWarnings()
        {
            foreach (var ray in _rays)
            {
                if (ray != null) ray.enabled = false;
            }
        }

        /// <summary>
        /// Deactivates the object first so it stops at once. Destruction is deferred in play mode
        /// and immediate in edit mode.
        /// </summary>
        private static void RemoveObject(GameObject obj)
        {
            if (obj == null) return;
            obj.SetActive(false);
            if (Application.isPlaying) Destroy(obj);
            else DestroyImmediate(obj);
        }

        /// <summary>
        /// Removes queued and live hazards, warning cues, rays and the gun's projectiles, but
        /// leaves the eyes alone.
        /// </summary>
        private void ClearAttacks()
        {
            _pending.Clear();
            presentation.ClearHazardCues();
            HideLaserWarnings();
            Gun?.TurnWeaponOff();
            Gun?.ClearProjectiles();
            foreach (var hazard in _hazards) RemoveObject(hazard);
            _hazards.Clear();
        }

        private void ClearEyes()
        {
            _eyesReady = false;
            foreach (var eye in _eyes)
            {
                if (eye != null) RemoveObject(eye.gameObject);
            }
            _eyes.Clear();
        }

        /// <summary>
        /// Stopping coroutines cancels any running dissolve, so the retiring objects are removed
        /// here instead.
        /// </summary>
        private void ResetEncounter()
        {
            StopAllCoroutines();
            foreach (var retiring in _retiring) RemoveObject(retiring);
            _retiring.Clear();
            ClearAttacks();
            ClearEyes();
            Phase = 1;
            _cycle = _shot = 0;
            _clock = _stepTime = 0f;
            _shotConsumed = true;
            SetVulnerable(false);
            presentation.ResetPresentation();
        }

        /// <summary>
        /// Stops the brain and hands the eyes and hazards over to _retiring. Their colliders, touch
        /// damage and brains are switched off so they cannot hurt the player while they fade.
        /// </summary>
        private void OnBossDeath()
        {
            _brain.BrainActive = false;
            _pending.Clear();
            HideLaserWarnings();
            Gun?.TurnWeaponOff();
            Gun?.ClearProjectiles();
            _eyesReady = false;
            foreach (var eye in _eyes)
            {
                if (eye != null) _retiring.Add(eye.gameObject);
            }
            _retiring.AddRange(_hazards);
            _eyes.Clear();
            _hazards.Clear();
            foreach (var retiring in _retiring)
            {
                if (retiring == null) continue;
                foreach (var collider in retiring.GetComponentsInChildren<Collider2D>(true)) collider.enabled = false;
                foreach (var damage in retiring.GetComponentsInChildren<DamageOnTouch>(true)) damage.enabled = false;
                foreach (var brain in retiring.GetComponentsInChildren<AIBrain>(true)) brain.BrainActive = false;
            }
            presentation.PlayDeath();
            if (Application.isPlaying) StartCoroutine(DissolveSummons());
            else
            {
                foreach (var retiring in _retiring) RemoveObject(retiring);
                _retiring.Clear();
            }
        }

        /// <summary>
        /// Over 0.6s it pulls each object toward the boss and fades its sprites linearly: alpha is
        /// 0.5 at 0.3s. The objects are then removed.
        /// </summary>
        private System.Collections.IEnumerator DissolveSummons()
        {
            var elapsed = 0f;
            while (elapsed < .6f)
            {
                elapsed += Time.deltaTime;
                foreach (var retiring in _retiring)
                {
                    if (retiring == null) continue;
                    retiring.transform.position = Vector3.Lerp(retiring.transform.position, transform.position, Time.deltaTime * 6f);
                    foreach (var renderer in retiring.GetComponentsInChildren<SpriteRenderer>(true))
                    {
                        var color = renderer.color;
                        color.a = Mathf.Clamp01(1f - elapsed / .6f);
                        renderer.color = color;
                    }
                }
                yield return null;
            }
            foreach (var retiring in _retiring) RemoveObject(retiring);
            _retiring.Clear();
        }

        /// <summary>
        /// Position is read only for tentacles, because meteors resolve their position when they
        /// spawn.
        /// </summary>
        private struct PendingHazard
        {
            public float Time;
            public Vector3 Position;
            public bool Meteor;
        }
    }

    /// <summary>
    /// Fires lasers aimed by TaidaBossCombat instead of by its own aim, and tracks what it spawned
    /// so the boss can clear it.
    /// </summary>
    public sealed class TaidaPatternWeapon : ProjectileWeapon
    {
        private readonly HashSet<Projectile> _projectiles = new HashSet<Projectile>();
        private Vector2 _direction;
        private float _offset;
        private TaidaBossCombat _combat;

        /// <summary>
        /// Finds the combat component lazily through Owner. The volley is skipped unless
        /// TryConsumeShot grants it, in which case it also sets the projectile count.
        /// </summary>
        public override void WeaponUse()
        {
            if (_combat == null && Owner != null) _combat = Owner.GetComponent<TaidaBossCombat>();
            if (_combat == null || !_combat.TryConsumeShot(out _direction, out var count, out _offset)) return;
            ProjectilesPerShot = count;
            base.WeaponUse();
        }

        public override GameObject SpawnProjectile(Vector3 position, int index, int count, bool triggerObjectActivation = true)
        {
            // Activation is suppressed during the base spawn so the direction is set before spawn
            // completion is triggered.
            var projectile = base.SpawnProjectile(position, index, count, false);
            if (projectile == null) return null;
            var component = projectile.GetComponent<Projectile>();
            if (component != null)
            {
                _projectiles.Add(component);
                var direction = Quaternion.Euler(0f, 0f, FanAngle(index, count, _offset)) * (Vector3)_direction;
                component.SetDirection(direction, Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg), true);
            }
            if (triggerObjectActivation) projectile.GetComponent<MMPoolableObject>()?.TriggerOnSpawnComplete();
            return projectile;
        }

        /// <summary>
        /// Spreads the shots 20 degrees apart around the centre. With count 3 and offset 10 the
        /// angles are -10, 10 and 30; with count 1 only the offset is used.
        /// </summary>
        public static float FanAngle(int index, int count, float offset) =>
            count == 1 ? offset : (index - (count - 1) * .5f) * 20f + offset;

        /// <summary>
        /// Deactivates every tracked projectile that still exists, so stray shots vanish when
        /// attacks are cleared.
        /// </summary>
        public void ClearProjectiles()
        {
            foreach (var projectile in _projectiles)
            {
                if (projectile != null) projectile.gameObject.SetActive(false);
            }
        }

        protected override void OnDisable()
        {
            ClearProjectiles();
            base.OnDisable();
        }
    }
}
