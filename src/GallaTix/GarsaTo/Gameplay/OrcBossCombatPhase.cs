/*
 * Adds an overloaded second phase to a boss run by a TopDownEngine AI brain, and draws warning
 * cues for its attacks. OrcBossCombatPhase checks health every frame and on each state entry. When
 * health reaches the threshold it marks the phase change as pending. That change takes effect only
 * when the brain next enters "Restored" or "HandsRises". From then on, charge preparation and stun
 * times are shortened, tackle speed is raised, and the volley angle alternates.
 * OrcBossProjectileWeapon fires only when TryConsumeVolley allows it, which gives at most one
 * volley per HandsRises cycle, and it rotates each projectile by that volley's angle. Death,
 * disabling and the reset states restore normal tuning and clear cues and projectiles.
 */
using GallaTix.GarsaTo.Audio;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// `_brain` is the AIBrain field inherited from AIAction; every state check here compares its
    /// current state name as an exact string.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Health), typeof(AIBrain))]
    public sealed class OrcBossCombatPhase : AIAction
    {
        [SerializeField] private Health health;
        [SerializeField] private CharacterMovement movement;
        [SerializeField] private CharacterHandleWeapon weapons;
        [SerializeField] private Transform visualRoot;
        [SerializeField] private BoxCollider2D chargeHitbox;
        /// <summary>
        /// Its AfterTimeMin/Max time the charge wind-up; the overloaded phase overwrites both with
        /// one value, and ResetPhase restores the pair captured in Awake.
        /// </summary>
        [SerializeField] private AIDecisionTimeInState chargePreparation;
        /// <summary>
        /// Handled like chargePreparation, but for the stun length; its lower bound also sets when
        /// the recovery warning plays.
        /// </summary>
        [SerializeField] private AIDecisionTimeInState stunDuration;
        [SerializeField] private Material cueMaterial;
        [SerializeField] private ParticleSystem sparksPrefab;
        [SerializeField] private AudioClip warningSfx;

        /// <summary>
        /// Fraction of MaximumHealth at or below which the phase change is armed; with 200 maximum
        /// and 0.5, it arms at 100 health or less.
        /// </summary>
        [SerializeField, Range(0.1f, 0.9f)]
        private float phaseThreshold = 0.5f;
        [SerializeField, Min(0.1f)]
        private float overloadedChargePreparation = 1.1f;
        [SerializeField, Min(0.1f)]
        private float overloadedChargeSpeed = 15f;
        [SerializeField, Min(0.1f)]
        private float overloadedStunDuration = 4f;
        [SerializeField, Range(0f, 45f)]
        private float alternateVolleyAngle = 22.5f;
        /// <summary>
        /// Seconds before the stun ends at which the recovery sound plays and the core starts
        /// pulsing faster.
        /// </summary>
        [SerializeField, Min(0.1f)]
        private float recoveryWarningLead = 0.6f;
        [SerializeField, Min(1f)]
        private float shotWarningLength = 5f;

        /// <summary>
        /// Eight rays spaced 45 degrees apart cover the full circle of the volley.
        /// </summary>
        private readonly LineRenderer[] _shotRays = new LineRenderer[8];
        private LineRenderer _chargeLane;
        private LineRenderer _core;
        private ParticleSystem _sparks;

        /// <summary>
        /// Stored as (min, max) so ResetPhase can write back both bounds.
        /// </summary>
        private Vector2 _normalPreparation;
        private Vector2 _normalStun;
        /// <summary>
        /// Captured from WalkSpeed but written back to MovementSpeed in ResetPhase.
        /// </summary>
        private float _normalMovementSpeed;

        /// <summary>
        /// Taken from the stun decision's lower bound on entering Stun. In the normal phase this
        /// times the warning against the shortest possible stun.
        /// </summary>
        private float _currentStunDuration;
        /// <summary>
        /// Armed by ObserveHealth and consumed only on entering Restored or HandsRises, so the
        /// switch never happens in the middle of an attack.
        /// </summary>
        private bool _phasePending;
        private bool _volleyFired;
        private bool _recoveryWarningPlayed;
        /// <summary>
        /// Counts HandsRises entries since the last ReturningInitialPosition; its parity chooses
        /// the volley angle.
        /// </summary>
        private int _volleyInCycle;

        public bool IsOverloaded { get; private set; }
        /// <summary>
        /// Example while overloaded: the first HandsRises makes the count 1, which is odd, so the
        /// angle is 0. The second makes it 2, so the angle is alternateVolleyAngle (22.5). Outside
        /// the overloaded phase the angle is always 0.
        /// </summary>
        public float VolleyAngle
        {
            get
            {
                if (!IsOverloaded || _volleyInCycle % 2 != 0)
                {
                    return 0f;
                }

                return alternateVolleyAngle;
            }
        }

        private string StateName => _brain != null ? _brain.CurrentState?.StateName : null;
        private bool Alive => health != null && health.CurrentHealth > 0f;

        protected override void Awake()
        {
            base.Awake();

            if (health == null)
            {
                health = GetComponent<Health>();
            }

            // Awake runs before OnEnable, so the designer's values are captured before ResetPhase
            // first writes them back.
            _normalPreparation = new Vector2(chargePreparation.AfterTimeMin, chargePreparation.AfterTimeMax);
            _normalStun = new Vector2(stunDuration.AfterTimeMin, stunDuration.AfterTimeMax);
            _normalMovementSpeed = movement.WalkSpeed;
            // The cues must exist before OnEnable, because ResetPhase calls HideWarnings on them.
            CreateCues();
        }

        private void OnEnable()
        {
            health.OnDeath += StopCombat;
            health.OnRevive += ResetPhase;
            // Every enable starts in the normal phase with cues hidden and any live projectiles
            // cleared.
            ResetPhase();
        }

        private void OnDisable()
        {
            health.OnDeath -= StopCombat;
            health.OnRevive -= ResetPhase;
            ResetPhase();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            // Each state change starts with all cues hidden; LateUpdate turns back on only those
            // the new state needs.
            HideWarnings();

            if (!Alive)
            {
                return;
            }

            string state = StateName;
            // These states put the fight back into its normal phase, for example after the player
            // dies or the enemy restarts.
            if (state == "WaitingPlayer" || state == "CharacterDead" || state == "RestartingEnemy")
            {
                ResetPhase();
                return;
            }

            // Checked here as well as every frame, so a threshold crossed just before this
            // transition can still be applied below in the same call.
            ObserveHealth();

            if (_phasePending && (state == "Restored" || state == "HandsRises"))
            {
                IsOverloaded = true;
                _phasePending = false;
                // Min and max are set equal, so the overloaded wait is fixed rather than random.
                chargePreparation.AfterTimeMin =
                    chargePreparation.AfterTimeMax = overloadedChargePreparation;
                stunDuration.AfterTimeMin =
                    stunDuration.AfterTimeMax = overloadedStunDuration;
                _sparks?.Play(true);
                GameplaySfx.PlayAt(warningSfx, transform.position, 0.6f);
            }

            if (state == "ReturningInitialPosition")
            {
                _volleyInCycle = 0;
            }

            if (state == "HandsRises")
            {
                // Clearing the flag lets the next Shoot state fire exactly one volley.
                _volleyInCycle++;
                _volleyFired = false;
            }

            if (state == "Tackle" && IsOverloaded)
            {
                // The raised speed stays in place after Tackle until ResetPhase restores it.
                movement.MovementSpeed = overloadedChargeSpeed;
            }

            if (state == "Stun")
            {
                _currentStunDuration = stunDuration.AfterTimeMin;
                _recoveryWarningPlayed = false;
            }
        }

        public override void PerformAction()
        {
            ObserveHealth();
        }

        private void ObserveHealth()
        {
            if (Alive && !IsOverloaded && health.CurrentHealth <= health.MaximumHealth * phaseThreshold)
            {
                _phasePending = true;
            }
        }

        public bool TryConsumeVolley(out float angle)
        {
            angle = VolleyAngle;
            // angle is written before the checks, so it is set even when the method returns false.
            // The volley is granted only once per HandsRises cycle, only in Shoot, and only while
            // a player is alive.
            if (!Alive || !isActiveAndEnabled || !_brain.BrainActive ||
                StateName != "Shoot" || _volleyFired || !PlayerIsAlive())
            {
                return false;
            }

            _volleyFired = true;
            return true;
        }

        private static bool PlayerIsAlive()
        {
            // With no LevelManager or no player list, the boss acts as if no player is alive,
            // which blocks volleys and hides the cues.
            if (!MMSingleton<LevelManager>.HasInstance ||
                LevelManager.Instance.Players == null)
            {
                return false;
            }

            foreach (Character player in LevelManager.Instance.Players)
            {
                if (player != null && player.isActiveAndEnabled &&
                    player.CharacterHealth != null &&
                    player.CharacterHealth.CurrentHealth > 0f)
                {
                    return true;
                }
            }
            return false;
        }

        private void LateUpdate()
        {
            // Every frame without a live boss, an active brain or a live player, all cues and
            // sparks are turned off.
            if (!Alive || !_brain.BrainActive || !PlayerIsAlive())
            {
                HideWarnings();
                _sparks?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                return;
            }

            ObserveHealth();
            string state = StateName;
            // Rays show during HandsRises and during Shoot until the volley has been consumed.
            bool windup = state == "HandsRises" || (state == "Shoot" && !_volleyFired);
            Vector3 origin = transform.position;

            // Rays start from the weapon's computed spawn point when it is a ProjectileWeapon;
            // otherwise they start from the boss position.
            if (weapons.CurrentWeapon is ProjectileWeapon weapon)
            {
                weapon.DetermineSpawnPosition();
                origin = weapon.SpawnPosition;
            }

            for (int i = 0; i < _shotRays.Length; i++)
            {
                LineRenderer ray = _shotRays[i];
                ray.enabled = windup;
                if (!windup)
                {
                    continue;
                }

                // Example: ray 2 on an alternate overloaded volley points at 2*45+22.5 = 112.5
                // degrees. Each ray runs from 0.6 units out to shotWarningLength.
                Vector3 direction = Quaternion.Euler(0f, 0f, i * 45f + VolleyAngle) * Vector3.right;
                ray.SetPosition(0, origin + direction * 0.6f);
                ray.SetPosition(1, origin + direction * shotWarningLength);
            }

            _chargeLane.enabled = state == "PreparingTackle" && _brain.Target != null;
            if (_chargeLane.enabled)
            {
                // The lane is as wide as the hitbox is in world space: the local size is scaled by
                // the transform's absolute x scale.
                float halfWidth = Mathf.Abs(chargeHitbox.transform.lossyScale.x) * chargeHitbox.size.x * 0.5f;
                Vector3 start = chargeHitbox.transform.TransformPoint(chargeHitbox.offset);
                // The end keeps the hitbox x and shifts its y by the target's height relative to
                // the boss, giving a vertical lane. Example: start y 1.2, boss y 1, target y 5
                // gives end y 5.2.
                Vector3 end = new Vector3(
                    start.x,
                    _brain.Target.position.y + start.y - transform.position.y,
                    start.z);
                Vector3 offset = Vector3.right * halfWidth;
                _chargeLane.SetPosition(0, start - offset);
                _chargeLane.SetPosition(1, start + offset);
                _chargeLane.SetPosition(2, end + offset);
                _chargeLane.SetPosition(3, end - offset);
            }

            bool stunned = state == "Stun";
            // Example: a 4 second stun with a 0.6 lead becomes critical at 3.4 seconds in this
            // state.
            bool recoveryCritical = stunned && _brain.TimeInThisState >= _currentStunDuration - recoveryWarningLead;
            if (recoveryCritical && !_recoveryWarningPlayed)
            {
                _recoveryWarningPlayed = true;
                GameplaySfx.PlayAt(warningSfx, transform.position, 0.4f);
            }

            _core.enabled = IsOverloaded || stunned;
            // pulse swings between 0 and 1 at 8 radians per second, or 24 once recovery is near.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (recoveryCritical ? 24f : 8f));
            // Cyan while stunned with time left; orange when overloaded or when the stun is about
            // to end.
            Color core = stunned && !recoveryCritical
                ? new Color(0.2f, 1f, 1f)
                : new Color(1f, 0.45f, 0.05f);
            core.a = Mathf.Lerp(0.45f, 1f, pulse);
            _core.startColor = _core.endColor = core;
            _core.widthMultiplier = Mathf.Lerp(0.04f, 0.075f, pulse);

            // Restarts sparks after an early-exit frame or StopCombat has stopped them.
            if (IsOverloaded && _sparks != null && !_sparks.isPlaying)
            {
                _sparks.Play(true);
            }
        }

        private void CreateCues()
        {
            SortingGroup group = GetComponent<SortingGroup>();
            for (int i = 0; i < _shotRays.Length; i++)
            {
                _shotRays[i] = BossCombatCueVisuals.CreateLine(
                    "Volley warning " + i, transform, cueMaterial, group);
                _shotRays[i].useWorldSpace = true;
                _shotRays[i].positionCount = 2;
            }

            _chargeLane = BossCombatCueVisuals.CreateLine(
                "Charge lane", transform, cueMaterial, group);
            _chargeLane.useWorldSpace = true;
            // Looping closes the four points into the lane outline.
            _chargeLane.loop = true;
            _chargeLane.positionCount = 4;

            _core = BossCombatCueVisuals.CreateLine(
                "Overloaded core", visualRoot, cueMaterial, group);
            // Local space keeps the ring attached to visualRoot as the sprite moves.
            _core.useWorldSpace = false;
            _core.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            BossCombatCueVisuals.SetRing(_core, Vector3.zero, 0.3f);

            if (sparksPrefab == null)
            {
                return;
            }

            _sparks = Instantiate(sparksPrefab, visualRoot);
            _sparks.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            _sparks.transform.localScale = Vector3.one * 0.3f;
            var main = _sparks.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startColor = new Color(1f, 0.5f, 0.08f);
            var emission = _sparks.emission;
            emission.rateOverTime = 5f;
            // Sparks stay stopped until the phase change starts them.
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void StopCombat()
        {
            HideWarnings();
            _sparks?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (weapons != null && weapons.CurrentWeapon != null)
            {
                weapons.CurrentWeapon.TurnWeaponOff();
            }
            if (weapons != null && weapons.CurrentWeapon is OrcBossProjectileWeapon bossWeapon)
            {
                bossWeapon.ClearProjectiles();
            }
        }

        private void ResetPhase()
        {
            // Clears every phase flag, restores the captured tuning, then runs the same cleanup as
            // death.
            IsOverloaded = _phasePending = _volleyFired = _recoveryWarningPlayed = false;
            _volleyInCycle = 0;
            chargePreparation.AfterTimeMin = _normalPreparation.x;
            chargePreparation.AfterTimeMax = _normalPreparation.y;
            stunDuration.AfterTimeMin = _normalStun.x;
            stunDuration.AfterTimeMax = _normalStun.y;
            movement.MovementSpeed = _normalMovementSpeed;
            StopCombat();
        }

        private void HideWarnings()
        {
            foreach (LineRenderer ray in _shotRays)
            {
                if (ray != null)
                {
                    ray.enabled = false;
                }
            }
            if (_chargeLane != null) _chargeLane.enabled = false;
            if (_core != null) _core.enabled = false;
        }
    }

    /// <summary>
    /// A projectile weapon that fires only with the boss phase's permission and rotates each shot
    /// by that volley's angle.
    /// </summary>
    public sealed class OrcBossProjectileWeapon : ProjectileWeapon
    {
        /// <summary>
        /// Keyed by pooled projectile so its latest unrotated direction is kept; reused projectiles are
        /// rotated from that base, not from a previously rotated direction, so the angle never
        /// accumulates across volleys.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Projectile, Vector3> _originalDirections =
            new System.Collections.Generic.Dictionary<Projectile, Vector3>();
        private OrcBossCombatPhase _combat;
        private float _volleyAngle;

        /// <summary>
        /// The phase is looked up once on the owner. Without it, or without permission, WeaponUse
        /// returns before anything is fired.
        /// </summary>
        public override void WeaponUse()
        {
            if (_combat == null && Owner != null)
            {
                _combat = Owner.GetComponent<OrcBossCombatPhase>();
            }
            if (_combat == null || !_combat.TryConsumeVolley(out _volleyAngle))
            {
                return;
            }
            base.WeaponUse();
        }

        public override GameObject SpawnProjectile(Vector3 position, int index, int count, bool triggerObjectActivation = true)
        {
            // false is passed so the spawn-complete activation runs further below, only after the
            // direction has been rotated.
            GameObject projectile = base.SpawnProjectile(position, index, count, false);
            if (projectile == null)
            {
                return null;
            }

            Projectile component = projectile.GetComponent<Projectile>();
            if (component != null)
            {
                // The stored base direction is refreshed when none is stored yet or when the
                // spawner may change direction. Otherwise the stored one is reused, so the
                // rotation never stacks on a reused projectile.
                if (!_originalDirections.TryGetValue(component, out Vector3 direction) ||
                    component.DirectionCanBeChangedBySpawner)
                {
                    direction = component.Direction;
                    _originalDirections[component] = direction;
                }
                Vector3 angledDirection = Quaternion.Euler(0f, 0f, _volleyAngle) * direction;
                bool directionCanBeChanged = component.DirectionCanBeChangedBySpawner;
                // The flag is raised only for this call and then restored, so the projectile's own
                // setting is unchanged for the check above on later spawns.
                component.DirectionCanBeChangedBySpawner = true;
                component.SetDirection(
                    angledDirection,
                    Quaternion.Euler(0f, 0f, Mathf.Atan2(angledDirection.y, angledDirection.x) * Mathf.Rad2Deg),
                    true);
                component.DirectionCanBeChangedBySpawner = directionCanBeChanged;
            }

            if (triggerObjectActivation)
            {
                projectile.GetComponent<MMPoolableObject>()?.TriggerOnSpawnComplete();
            }
            return projectile;
        }

        /// <summary>
        /// Deactivates every projectile this weapon has tracked and puts back its unrotated
        /// direction.
        /// </summary>
        public void ClearProjectiles()
        {
            foreach (System.Collections.Generic.KeyValuePair<Projectile, Vector3> pair in _originalDirections)
            {
                if (pair.Key != null)
                {
                    pair.Key.gameObject.SetActive(false);
                    pair.Key.Direction = pair.Value;
                }
            }
        }

        protected override void OnDisable()
        {
            // Projectiles are cleared before the base teardown runs.
            ClearProjectiles();
            base.OnDisable();
        }
    }
}
