/*
 * Runs a boss fight as an AIAction by reading the AIBrain's current state name. OnEnterState sets
 * up each state once: damage zones, immunity, aim, charge speed, mine launch and laser fire.
 * PerformAction then moves to the next state on timers or charge results. The cycle is ShootMines,
 * HandRises, AimingPlayer, Tackle (Stunned if an armed mine is struck), Waiting,
 * ReturningInitialPoint, then CoolDownLaser and ShootLaser in alternation before mines again.
 * Mines are pooled projectiles that arc to a landing point and arm on arrival. Charging into an
 * armed mine is the only way into Stunned, the one state where the boss can be damaged.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Audio;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Health), typeof(AIBrain))]
    public sealed class OrcBossRevengeCombat : AIAction
    {
        [SerializeField] private Health health;
        [SerializeField] private CharacterMovement movement;
        [SerializeField] private CharacterHandleWeapon weapons;
        [SerializeField] private Transform visualRoot;
        [SerializeField] private Transform home;
        [SerializeField] private DamageOnTouch chargeDamage;
        [SerializeField] private GameObject chargePlayerDamage;
        [SerializeField] private GameObject contactDamage;
        [SerializeField] private OrcBossRevengeMine minePrefab;
        [SerializeField] private Material cueMaterial;
        [SerializeField] private ParticleSystem sparksPrefab;
        [SerializeField] private AudioClip warningSfx;
        /// <summary>
        /// Layers treated as walls by the charge sweep, the charge-lane preview and mine placement.
        /// </summary>
        [SerializeField] private LayerMask walls = 1 << 8;
        /// <summary>
        /// Fraction of maximum health at or below which overload switches on; it is checked only
        /// when entering Waiting or ShootMines.
        /// </summary>
        [SerializeField, Range(0.1f, 0.9f)] private float phaseThreshold = 0.5f;
        /// <summary>
        /// The x value is used in the normal phase and the y value once overloaded; the same holds
        /// for the stun and mine-radius pairs below.
        /// </summary>
        [SerializeField] private Vector2 chargeSpeeds = new Vector2(12f, 15f);
        [SerializeField] private Vector2 stunDurations = new Vector2(5f, 4f);
        [SerializeField] private Vector2 mineRadii = new Vector2(2.8f, 4.2f);
        [SerializeField, Min(1f)] private float maxChargeDistance = 20f;
        [SerializeField, Min(0.5f)] private float clearStunRadius = 3.5f;

        private LineRenderer _lane;
        private LineRenderer _core;
        /// <summary>
        /// Mine pool, capped at six in DeployMines; when full, the oldest entry is reused.
        /// </summary>
        private readonly List<OrcBossRevengeMine> _mines = new List<OrcBossRevengeMine>(6);
        /// <summary>
        /// One warning ray per volley direction, spaced 45 degrees apart.
        /// </summary>
        private readonly LineRenderer[] _rays = new LineRenderer[8];
        private ParticleSystem _sparks;
        private Rigidbody2D _body;
        private TopDownController _controller;
        private Transform _mineRoot;
        private Vector2 _chargeDirection;
        private Vector2 _chargeStart;
        /// <summary>
        /// Boss position at the previous charge check, used as the start of each frame's swept box
        /// cast.
        /// </summary>
        private Vector2 _lastChargePosition;
        private float _stunTime;
        private float _preparationTime;
        /// <summary>
        /// Charges made in the current cycle; it is reset on ShootMines and set to the two-charge
        /// limit on stun.
        /// </summary>
        private int _chargeIndex;
        /// <summary>
        /// Volleys fired since returning home; its parity also selects the ray angle offset.
        /// </summary>
        private int _volleyIndex;
        /// <summary>
        /// Allows TryConsumeVolley to succeed at most once per entry into ShootLaser.
        /// </summary>
        private bool _volleyFired;
        private bool _mineHit;
        private bool _wallHit;
        /// <summary>
        /// Set once, shortly before a stun ends, to trigger the recovery alarm and the faster core
        /// pulse.
        /// </summary>
        private bool _recoveryCue;

        public bool IsOverloaded { get; private set; }
        /// <summary>
        /// Builds a new list with each call and counts the non-null, active mines in it.
        /// </summary>
        public int ActiveMineCount => _mines.FindAll(m => m != null && m.gameObject.activeSelf).Count;
        /// <summary>
        /// False while idle, dead or restarting; mines pause their flight and all cues hide while
        /// it is false.
        /// </summary>
        public bool CombatRunning => isActiveAndEnabled && health.CurrentHealth > 0f && _brain.BrainActive &&
                                     StateName != "WaitPlayer" && StateName != "CharacterDead" && StateName != "RestartingEnemy";
        private string StateName => _brain.CurrentState?.StateName;
        private OrcBossRevengeProjectileWeapon Gun => weapons.CurrentWeapon as OrcBossRevengeProjectileWeapon;
        /// <summary>
        /// Gives 0 degrees on even volleys and 22.5 degrees on odd ones, half the ray spacing, so
        /// each volley fills the gaps left by the previous one.
        /// </summary>
        private float VolleyAngle => _volleyIndex % 2 == 0 ? 0f : 22.5f;

        protected override void Awake()
        {
            base.Awake();
            _body = GetComponent<Rigidbody2D>();
            _controller = GetComponent<TopDownController>();
            // The cue line renderers and sparks are built once here and reused for the component's
            // lifetime.
            CreateCues();
        }

        /// <summary>
        /// Subscribes to health and charge-hit events, then resets so every enable starts from an
        /// unarmed, non-overloaded boss.
        /// </summary>
        private void OnEnable()
        {
            health.OnDeath += StopCombat;
            health.OnRevive += ResetCombat;
            chargeDamage.HitDamageableEvent.AddListener(OnChargeHit);
            chargeDamage.HitNonDamageableEvent.AddListener(OnWallHit);
            ResetCombat();
        }

        private void OnDisable()
        {
            health.OnDeath -= StopCombat;
            health.OnRevive -= ResetCombat;
            chargeDamage.HitDamageableEvent.RemoveListener(OnChargeHit);
            chargeDamage.HitNonDamageableEvent.RemoveListener(OnWallHit);
            // Resetting here also retires mines and clears projectiles, so none are left behind
            // while the component is off.
            ResetCombat();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            // Every state entry first stops movement and hides cues; the states that need them
            // turn them back on.
            StopMovement();
            HideWarnings();
            // A dead boss only gets the stop and hide above.
            if (health.CurrentHealth <= 0f) return;
            string state = StateName;
            if (state == "WaitPlayer" || state == "CharacterDead" || state == "RestartingEnemy") ResetCombat();
            // Overload can switch on only at these two entry points, never in the middle of a
            // charge or a stun.
            if (state == "Waiting" || state == "ShootMines") ActivateOverloadIfReady();
            // Charge damage is active only in Tackle. Contact damage is active in the remaining
            // states, and SetDamage also turns it off while charging.
            SetDamage(state == "Tackle", state != "Stunned" && state != "WaitPlayer" && state != "Appear" &&
                                         state != "CharacterDead" && state != "RestartingEnemy");
            // The boss is hittable only while Stunned; in every other state it is immune and its
            // damage is disabled.
            health.ImmuneToDamage = state != "Stunned";
            if (state == "Stunned") health.DamageEnabled();
            else health.DamageDisabled();
            switch (state)
            {
                case "ShootMines":
                    _chargeIndex = 0;
                    DeployMines();
                    break;
                case "AimingPlayer":
                    Transform player = FindPlayer();
                    _brain.Target = player;
                    // The charge direction is locked at aim time. It falls back to down when there
                    // is no player or the player sits on the boss, since a normalized zero vector
                    // has zero length.
                    _chargeDirection = player != null ? (Vector2)(player.position - transform.position).normalized : Vector2.down;
                    if (_chargeDirection.sqrMagnitude < .1f) _chargeDirection = Vector2.down;
                    // Overloaded charges wait 1 s for the first and 0.9 s for the second; the
                    // normal wait is 1.25 s.
                    _preparationTime = IsOverloaded ? (_chargeIndex == 0 ? 1f : .9f) : 1.25f;
                    Alarm(.4f);
                    break;
                case "Tackle":
                    // Clears hit flags so a previous charge's contact cannot end this one at once.
                    _mineHit = _wallHit = false;
                    _lastChargePosition = _chargeStart = transform.position;
                    movement.MovementSpeed = IsOverloaded ? chargeSpeeds.y : chargeSpeeds.x;
                    movement.SetMovement(_chargeDirection);
                    break;
                case "Stunned":
                    _chargeIndex = 2;
                    _stunTime = IsOverloaded ? stunDurations.y : stunDurations.x;
                    _recoveryCue = false;
                    // A stun clears only the mines within clearStunRadius of the boss; the rest
                    // stay armed.
                    Gun?.ClearProjectiles();
                    ClearMines(clearStunRadius);
                    break;
                case "ReturningInitialPoint":
                    _volleyIndex = 0;
                    movement.MovementSpeed = 3f;
                    break;
                case "CoolDownLaser":
                    Alarm(.3f);
                    break;
                case "ShootLaser":
                    // Re-arms the one-shot volley flag before the gun is used.
                    _volleyFired = false;
                    Gun?.WeaponUse();
                    break;
            }
            UpdateCues();
        }

        public override void PerformAction()
        {
            // Runs every frame. After death, no transitions happen until OnRevive resets the boss.
            if (health.CurrentHealth <= 0f) return;
            Transform player = FindPlayer();
            string state = StateName;
            // If no living player is found in an active state, the fight drops to CharacterDead,
            // which waits for a player and then restarts.
            if (player == null && state != "WaitPlayer" && state != "CharacterDead" && state != "RestartingEnemy")
            {
                Go("CharacterDead");
                return;
            }
            float elapsed = _brain.TimeInThisState;
            switch (state)
            {
                case "WaitPlayer":
                    if (player != null && Vector2.Distance(player.position, transform.position) <= 5f) Go("Appear");
                    break;
                case "Appear":
                    if (elapsed >= 2f) Go("ShootMines");
                    break;
                case "ShootMines":
                    if (elapsed >= 1.5f) Go("HandRises");
                    break;
                case "HandRises":
                    if (elapsed >= .35f) Go("AimingPlayer");
                    break;
                case "AimingPlayer":
                    if (elapsed >= _preparationTime) Go("Tackle");
                    break;
                case "Tackle":
                    CheckChargePath();
                    // A mine hit takes priority over a wall hit, the 2 s timeout and the distance
                    // limit.
                    if (_mineHit) Go("Stunned");
                    else if (_wallHit || elapsed >= 2f || Vector2.Distance(_chargeStart, transform.position) >= maxChargeDistance)
                    {
                        // Overloaded, the first charge leaves the index at 1 (below 2), so the
                        // boss aims again; the second reaches 2 and goes to Waiting. In the normal
                        // phase every charge goes straight to Waiting.
                        _chargeIndex++;
                        Go(IsOverloaded && _chargeIndex < 2 ? "AimingPlayer" : "Waiting");
                    }
                    else movement.SetMovement(_chargeDirection);
                    break;
                case "Stunned":
                    // With a 5 s stun, the recovery alarm sounds at 4.4 s.
                    if (!_recoveryCue && elapsed >= _stunTime - .6f)
                    {
                        _recoveryCue = true;
                        Alarm(.4f);
                    }
                    if (elapsed >= _stunTime) Go("Waiting");
                    break;
                case "Waiting":
                    if (elapsed >= 1f) Go("ReturningInitialPoint");
                    break;
                case "ReturningInitialPoint":
                    // The 5 s timeout moves on even if the boss is blocked short of home.
                    if (MoveHome() || elapsed >= 5f) Go("CoolDownLaser");
                    break;
                case "CoolDownLaser":
                    if (elapsed >= (IsOverloaded ? .85f : 1f)) Go("ShootLaser");
                    break;
                case "ShootLaser":
                    if (elapsed >= .6f)
                    {
                        _volleyIndex++;
                        // In the normal phase, the first ShootLaser makes the index 1 (below 2)
                        // and leads back to CoolDownLaser; the second makes it 2 and leads to
                        // ShootMines. Overloaded, the limit is three volleys.
                        Go(_volleyIndex < (IsOverloaded ? 3 : 2) ? "CoolDownLaser" : "ShootMines");
                    }
                    break;
                case "CharacterDead":
                    if (player != null) Go("RestartingEnemy");
                    break;
                case "RestartingEnemy":
                    if (MoveHome() || elapsed >= 6f) Go("WaitPlayer");
                    break;
            }
            UpdateCues();
        }

        /// <summary>
        /// Re-aims toward home every call at walking speed 3 and reports arrival within 0.5 units.
        /// </summary>
        private bool MoveHome()
        {
            Vector2 toHome = home.position - transform.position;
            movement.MovementSpeed = 3f;
            movement.SetMovement(toHome.normalized);
            return toHome.magnitude <= .5f;
        }

        /// <summary>
        /// Returns the first active, living player from the LevelManager, passed through
        /// AITargetConcealment.Resolve. It returns null when there is no LevelManager or player
        /// list.
        /// </summary>
        private static Transform FindPlayer()
        {
            if (!MMSingleton<LevelManager>.HasInstance || LevelManager.Instance.Players == null) return null;
            foreach (Character player in LevelManager.Instance.Players)
                if (player != null && player.isActiveAndEnabled && player.CharacterHealth != null && player.CharacterHealth.CurrentHealth > 0f)
                    return AITargetConcealment.Resolve(player.transform);
            return null;
        }
        private void Go(string state) => _brain.TransitionToState(state);
        /// <summary>
        /// One-way switch for the fight: only ResetCombat clears it. With 100 maximum health and a
        /// 0.5 threshold, it fires at 50 health or less.
        /// </summary>
        private void ActivateOverloadIfReady()
        {
            if (IsOverloaded || health.CurrentHealth > health.MaximumHealth * phaseThreshold) return;
            IsOverloaded = true;
            _sparks?.Play(true);
            Alarm(.65f);
        }
        /// <summary>
        /// The angle is always written, even when the call fails. The call returns true at most
        /// once per ShootLaser entry, and only while combat runs and a player exists.
        /// </summary>
        public bool TryConsumeVolley(out float angle)
        {
            angle = VolleyAngle;
            if (!CombatRunning || StateName != "ShootLaser" || _volleyFired || FindPlayer() == null) return false;
            _volleyFired = true;
            return true;
        }
        /// <summary>
        /// Only this boss's own armed mines, struck during Tackle, count as a stunning hit.
        /// </summary>
        private void OnChargeHit(Health hit)
        {
            OrcBossRevengeMine mine = hit != null ? hit.GetComponent<OrcBossRevengeMine>() : null;
            if (StateName == "Tackle" && mine != null && mine.CombatOwner == this && mine.Armed) _mineHit = true;
        }
        private void OnWallHit(GameObject hit)
        {
            // Compares the hit object's layer bit against the wall mask.
            if (StateName == "Tackle" && hit != null && (walls.value & (1 << hit.layer)) != 0) _wallHit = true;
        }
        /// <summary>
        /// Sweeps the charge hitbox from last frame's position to the current one, so a fast charge
        /// cannot pass through a thin wall or a mine between frames.
        /// </summary>
        private void CheckChargePath()
        {
            Vector2 current = transform.position, travelled = current - _lastChargePosition;
            float distance = travelled.magnitude;
            // If the boss barely moved, the sweep uses the locked charge direction.
            Vector2 direction = distance > .001f ? travelled / distance : _chargeDirection;
            BoxCollider2D box = chargeDamage.GetComponent<BoxCollider2D>();
            // Offset of the hitbox centre from the boss, so the sweep starts where the hitbox
            // actually is.
            Vector2 offset = box.transform.TransformPoint(box.offset) - transform.position;
            Vector2 size = Vector2.Scale(box.size, box.transform.lossyScale);
            RaycastHit2D[] hits = Physics2D.BoxCastAll(_lastChargePosition + offset, size, 0f, direction,
                distance + .05f, walls.value | (1 << minePrefab.gameObject.layer));
            float wallDistance = float.PositiveInfinity;
            // Finds the nearest solid wall on the swept path.
            foreach (RaycastHit2D hit in hits)
                if (!hit.collider.isTrigger && (walls.value & (1 << hit.collider.gameObject.layer)) != 0)
                    wallDistance = Mathf.Min(wallDistance, hit.distance);
            foreach (RaycastHit2D hit in hits)
            {
                OrcBossRevengeMine mine = hit.collider.GetComponent<OrcBossRevengeMine>();
                // Mines more than 0.05 units beyond that wall are ignored, so a mine behind a wall
                // cannot stun.
                if (hit.distance <= wallDistance + .05f && mine != null && mine.CombatOwner == this && mine.Armed)
                {
                    _mineHit = true;
                    mine.Retire();
                }
            }
            // Any solid wall on the path ends the charge in PerformAction.
            _wallHit |= !float.IsPositiveInfinity(wallDistance);
            _lastChargePosition = current;
        }
        /// <summary>
        /// Places three mines 120 degrees apart around the player, starting on the side facing the
        /// boss. A landing point is skipped if it is within 1.4 units of the player, within 2 units
        /// of the boss, or overlapping a wall.
        /// </summary>
        private void DeployMines()
        {
            Transform player = FindPlayer();
            if (player == null || minePrefab == null) return;
            if (_mineRoot == null)
            {
                // The root sits under the boss's parent, so launched mines do not move with the
                // boss.
                _mineRoot = new GameObject("ROBO-ORC II mines").transform;
                _mineRoot.SetParent(transform.parent, false);
            }
            Vector2 center = player.position;
            Vector2 awayFromBoss = ((Vector2)transform.position - center).normalized;
            if (awayFromBoss.sqrMagnitude < .1f) awayFromBoss = Vector2.up;
            float radius = IsOverloaded ? mineRadii.y : mineRadii.x;
            for (int i = 0; i < 3; i++)
            {
                Vector2 direction = (Vector2)(Quaternion.Euler(0f, 0f, i * 120f) * awayFromBoss);
                Vector2 landing = center + direction * radius;
                RaycastHit2D blocked = Physics2D.CircleCast(center, .5f, direction, radius, walls);
                // A blocked throw lands 0.25 short of the wall. With radius 2.8 and a hit at 2,
                // the landing is 1.75 from the player and kept; a hit at 1.5 gives 1.25, which is
                // then skipped.
                if (blocked.collider != null) landing = center + direction * Mathf.Max(0f, blocked.distance - .25f);
                if (Vector2.Distance(landing, center) < 1.4f || Vector2.Distance(landing, transform.position) < 2f ||
                    Physics2D.OverlapCircle(landing, .45f, walls) != null) continue;
                // An inactive pooled mine is reused first, then a new one is made while fewer than
                // six exist; otherwise the oldest is moved to the back and relaunched.
                OrcBossRevengeMine mine = _mines.Find(m => m != null && !m.gameObject.activeSelf);
                if (mine == null && _mines.Count < 6)
                {
                    mine = Instantiate(minePrefab, _mineRoot);
                    _mines.Add(mine);
                }
                if (mine == null)
                {
                    mine = _mines[0];
                    _mines.RemoveAt(0);
                    _mines.Add(mine);
                }
                // Toggling the object off and on runs the mine's OnDisable and OnEnable, resetting
                // it even if it was still active.
                mine.gameObject.SetActive(false);
                mine.gameObject.SetActive(true);
                mine.Launch(this, visualRoot.position, landing, cueMaterial);
            }
        }
        /// <summary>
        /// With the default radius, every pooled mine is retired.
        /// </summary>
        private void ClearMines(float radius = float.PositiveInfinity)
        {
            foreach (OrcBossRevengeMine mine in _mines)
                if (mine != null && Vector2.Distance(mine.transform.position, transform.position) <= radius) mine.Retire();
        }

        private void SetDamage(bool charging, bool contact)
        {
            chargeDamage.gameObject.SetActive(charging);
            chargePlayerDamage.SetActive(charging);
            // Contact damage stays off whenever charge damage is on, so the two never overlap.
            contactDamage.SetActive(contact && !charging);
        }
        /// <summary>
        /// Zeroes the movement ability, the controller and the rigidbody, so no leftover velocity
        /// keeps the boss sliding.
        /// </summary>
        private void StopMovement()
        {
            movement.SetMovement(Vector2.zero);
            if (_controller != null) _controller.SetMovement(Vector3.zero);
            if (_body != null) _body.linearVelocity = Vector2.zero;
        }
        private void StopCombat()
        {
            StopMovement();
            SetDamage(false, false);
            HideWarnings();
            _sparks?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Gun?.TurnWeaponOff();
            Gun?.ClearProjectiles();
            ClearMines();
        }
        /// <summary>
        /// Besides stopping combat, makes the boss immune again and clears overload, hit flags and
        /// counters.
        /// </summary>
        private void ResetCombat()
        {
            StopCombat();
            health.ImmuneToDamage = true;
            IsOverloaded = _mineHit = _wallHit = _volleyFired = false;
            _chargeIndex = _volleyIndex = 0;
            movement.MovementSpeed = movement.WalkSpeed;
        }
        private void Alarm(float volume)
        {
            // Sound is played only in play mode.
            if (Application.isPlaying) GameplaySfx.PlayAt(warningSfx, transform.position, volume);
        }

        private void CreateCues()
        {
            UnityEngine.Rendering.SortingGroup sorting = GetComponent<UnityEngine.Rendering.SortingGroup>();
            for (int i = 0; i < 8; i++)
            {
                _rays[i] = BossCombatCueVisuals.CreateLine("Volley warning " + i, transform, cueMaterial, sorting);
                _rays[i].useWorldSpace = true;
                _rays[i].positionCount = 2;
            }
            _lane = BossCombatCueVisuals.CreateLine("Charge lane", transform, cueMaterial, sorting);
            _lane.useWorldSpace = true;
            // Looping the four points draws a closed rectangle for the charge lane.
            _lane.loop = true;
            _lane.positionCount = 4;
            // The core ring uses local space under visualRoot, so it follows the boss's visuals.
            _core = BossCombatCueVisuals.CreateLine("Overloaded core", visualRoot, cueMaterial, sorting);
            _core.useWorldSpace = false;
            BossCombatCueVisuals.SetRing(_core, Vector3.up * .2f, .35f);
            // Without a sparks prefab, _sparks stays null; the callers use null-conditional
            // access.
            if (sparksPrefab == null) return;
            _sparks = Instantiate(sparksPrefab, visualRoot);
            _sparks.transform.localPosition = Vector3.up * .4f;
            _sparks.transform.localScale = Vector3.one * .35f;
            var main = _sparks.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startColor = new Color(1f, .4f, .05f);
            var emission = _sparks.emission;
            emission.rateOverTime = 7f;
            // Sparks stay stopped until overload starts them.
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        private void UpdateCues()
        {
            // Outside active combat, every cue is hidden and nothing else is updated.
            if (!CombatRunning)
            {
                HideWarnings();
                return;
            }
            Vector3 source = transform.position;
            if (Gun != null)
            {
                Gun.DetermineSpawnPosition();
                source = Gun.SpawnPosition;
            }
            for (int i = 0; i < 8; i++)
            {
                // Rays show only during CoolDownLaser, from 0.7 to 7 units out from the gun's
                // spawn point.
                _rays[i].enabled = StateName == "CoolDownLaser";
                Vector3 direction = Quaternion.Euler(0, 0, i * 45 + VolleyAngle) * Vector3.right;
                _rays[i].SetPosition(0, source + direction * .7f);
                _rays[i].SetPosition(1, source + direction * 7f);
            }
            _lane.enabled = StateName == "AimingPlayer";
            BoxCollider2D box = chargeDamage.GetComponent<BoxCollider2D>();
            Vector3 local = box.transform.TransformPoint(box.offset);
            Vector2 size = Vector2.Scale(box.size, box.transform.lossyScale);
            Vector2 side = new Vector2(-_chargeDirection.y, _chargeDirection.x);
            // Projects the hitbox size onto the side axis. A 2 by 1 box charging right gives side
            // (0, 1) and a half width of 0.5.
            float halfWidth = (Mathf.Abs(side.x * size.x) + Mathf.Abs(side.y * size.y)) * .5f;
            Vector3 sideOffset = (Vector3)side * halfWidth;
            float distance = maxChargeDistance;
            if (_lane.enabled)
                foreach (RaycastHit2D hit in Physics2D.BoxCastAll(local, size, 0f, _chargeDirection, distance, walls))
                    if (!hit.collider.isTrigger) distance = Mathf.Min(distance, hit.distance);
            Vector3 end = local + (Vector3)_chargeDirection * distance;
            _lane.SetPosition(0, local - sideOffset);
            _lane.SetPosition(1, local + sideOffset);
            _lane.SetPosition(2, end + sideOffset);
            _lane.SetPosition(3, end - sideOffset);
            _core.enabled = IsOverloaded || StateName == "Stunned";
            // The pulse runs at a rate of 24 instead of 8 once the recovery cue has fired during a
            // stun.
            float pulse = .5f + .5f * Mathf.Sin(Time.time * (_recoveryCue && StateName == "Stunned" ? 24f : 8f));
            // Cyan marks a stun that still has time left; orange marks overload or an imminent
            // recovery.
            Color color = StateName == "Stunned" && !_recoveryCue ? Color.cyan : new Color(1f, .4f, .05f);
            color.a = Mathf.Lerp(.45f, 1f, pulse);
            _core.startColor = _core.endColor = color;
        }
        private void HideWarnings()
        {
            // Each cue is null-checked, since HideWarnings can run while some cues do not exist.
            foreach (LineRenderer line in _rays) if (line != null) line.enabled = false;
            if (_lane != null) _lane.enabled = false;
            if (_core != null) _core.enabled = false;
        }
    }

    /// <summary>
    /// Mine projectile that flies in an arc to its landing point, then arms: it turns on its
    /// collider, touch damage and health, and retires itself after a fixed lifetime.
    /// </summary>
    public sealed class OrcBossRevengeMine : Projectile
    {
        public const float FlightDuration = 1.1f;
        public OrcBossRevengeCombat CombatOwner { get; private set; }
        public bool Armed { get; private set; }
        private Vector3 _start, _landing;
        private float _elapsed;
        private LineRenderer _marker;

        /// <summary>
        /// Each activation starts unarmed and harmless, with zero velocity.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            _elapsed = 0f;
            Armed = false;
            _collider2D.enabled = false;
            _damageOnTouch.enabled = false;
            _health.DamageDisabled();
            _rigidBody2D.linearVelocity = Vector2.zero;
        }
        public void Launch(OrcBossRevengeCombat owner, Vector3 start, Vector3 landing, Material material)
        {
            // Runs Awake when the components are not yet cached, so a freshly made mine can be
            // launched at once.
            if (_health == null) Awake();
            base.enabled = true;
            Armed = false;
            _elapsed = 0f;
            _collider2D.enabled = false;
            _damageOnTouch.enabled = false;
            _health.DamageDisabled();
            CombatOwner = owner;
            // The boss is set as owner, so hits are attributed to it.
            SetOwner(owner.gameObject);
            _start = start;
            _landing = landing;
            transform.position = start;
            // The landing marker is made once and reused across launches.
            if (_marker == null)
            {
                _marker = BossCombatCueVisuals.CreateLine("Mine landing", transform, material, null);
                _marker.useWorldSpace = true;
                _marker.sortingLayerID = SortingLayer.NameToID("Characters");
                _marker.sortingOrder = 20;
            }
            BossCombatCueVisuals.SetRing(_marker, landing, .65f);
            _marker.enabled = true;
        }
        /// <summary>
        /// Flight and lifetime freeze whenever the owner is missing or not in active combat.
        /// </summary>
        public override void Movement()
        {
            if (CombatOwner == null || !CombatOwner.CombatRunning) return;
            Advance(Time.deltaTime);
        }
        private void Advance(float delta)
        {
            _elapsed += delta;
            if (!Armed)
            {
                float t = Mathf.Clamp01(_elapsed / FlightDuration);
                // The arc is a straight lerp plus a sine lift peaking at 1.5 units halfway (t =
                // 0.5).
                transform.position = Vector3.Lerp(_start, _landing, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 1.5f);
                // At t = 1 the mine snaps to its landing point, arms, and the marker shrinks and
                // turns red.
                if (t < 1f) return;
                transform.position = _landing;
                Armed = true;
                _collider2D.enabled = _damageOnTouch.enabled = true;
                _health.DamageEnabled();
                _marker.startColor = _marker.endColor = new Color(1f, .15f, .05f, .9f);
                BossCombatCueVisuals.SetRing(_marker, _landing, .4f);
            }
            // The 26 s lifetime counts from launch, flight time included.
            if (_elapsed >= 26f) Retire();
        }
        /// <summary>
        /// Retiring only deactivates the mine, so it stays in the boss's pool for reuse.
        /// </summary>
        public void Retire()
        {
            Armed = false;
            gameObject.SetActive(false);
        }
        protected override void OnDisable()
        {
            Armed = false;
            // Hiding the marker on disable keeps retired mines from leaving landing rings.
            if (_marker != null) _marker.enabled = false;
            base.OnDisable();
        }
    }
}
