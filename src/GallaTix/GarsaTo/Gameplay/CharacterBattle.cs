/*
 * Runs the player's melee attack. It reads interaction and attack input, holds one early attack
 * press for a short time, starts the equipped weapon, and during a swing sweeps a box in front of
 * the character to find targets. Each target found goes down the first damage route that matches
 * it. Damage is rolled from _runtimeStats. Knockback, haptics, hit feedback and the damage popup
 * then run only when the target's tracked health actually dropped. StartCombatAttack resets the
 * swing state and ProcessAbility advances it each frame, choosing between animation-event,
 * WeaponUse-anchored and timed hit windows and deciding when the swing ends. Fade events turn
 * input detection off and back on.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay.SpecialWeapons;
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// As a CharacterAbility, its HandleInput, ProcessAbility and lifecycle overrides are driven by
    /// the owning Character. The two fade listeners are registered in OnEnable and removed in
    /// OnDisable.
    /// </summary>
    public class CharacterBattle : CharacterAbility, MMEventListener<MMFadeInEvent>, MMEventListener<MMFadeOutEvent>
    {
        const string DamagePopupDebugPrefix = "[DamagePopupTrace]";
        /// <summary>
        /// Gates DamagePopupDebugLog. While this is false, every popup trace call returns without
        /// logging.
        /// </summary>
        static readonly bool DamagePopupDebugLogging = false;

        [Header("Audio Effects")] [SerializeField]
        private AudioSource audioSource;

        [SerializeField] private AudioClip audioClip;

        [Header("Settings")] [SerializeField]
        private AnimationParameterSO _fightParameterName;

        /// <summary>
        /// Length of a swing in seconds for the animation-event and timed modes. It is also one of
        /// the floors for the lock before the next attack can start.
        /// </summary>
        [SerializeField] private float _attackDuration = 0.3f;
        /// <summary>
        /// Radius of the circle that TryHandleInteractionInput scans for interactables when no
        /// ItemPicker is remembered.
        /// </summary>
        [SerializeField] private float _radiusDetection;

        [Header("Attack Hitbox")]
        [SerializeField] private Vector2 horizontalAttackHitboxSize = new Vector2(0.72f, 0.55f);
        [SerializeField] private Vector2 verticalAttackHitboxSize = new Vector2(0.55f, 0.72f);
        /// <summary>
        /// The box centre is origin + up * attackOriginYOffset + direction * attackForwardOffset.
        /// Facing east from (0,0), that gives (0.42, 0.24), and the 0.72 x 0.55 box then spans x
        /// -0.06..0.78 and y -0.035..0.515.
        /// </summary>
        [SerializeField] private float attackForwardOffset = 0.42f;
        [SerializeField] private float attackOriginYOffset = 0.24f;
        /// <summary>
        /// In timed mode, hits are checked every frame while attackingTime is between start and
        /// end, both ends included. The end value is also a floor for the attack lock duration.
        /// </summary>
        [SerializeField] private float attackHitWindowStart = 0.08f;
        [SerializeField] private float attackHitWindowEnd = 0.22f;
        [SerializeField] private bool drawAttackHitboxDebug;
        [SerializeField] private Color attackHitboxPreviewColor = new Color(1f, 0.15f, 0f, 0.16f);
        [SerializeField] private Color attackHitboxActiveColor = new Color(1f, 0.15f, 0f, 0.45f);

        [Header("Enemy Hit Invincibility")]
        [Tooltip("Invincibility (seconds) applied to an enemy's Health after a melee hit. Kept low so consecutive swings " +
                 "land; per-swing dedup already prevents multiple hits within a single swing. The old value was 1s, which " +
                 "made enemies feel un-hittable.")]
        [SerializeField, Min(0f)] private float enemyHitInvincibilityDuration = 0.1f;

        [Header("Committed Swing")]
        [Tooltip("When true, the attack hitbox stays anchored to the position where the swing was launched, so knockback " +
                 "from getting hurt mid-swing can't drag the hitbox off the target. A launched attack still lands.")]
        [SerializeField] private bool anchorHitboxToSwingOrigin = true;

        [Header("Hit Feedback")] [SerializeField]
        private MMFeedbacks fallbackHitDamageableFeedback;
        [SerializeField] private bool playEquippedWeaponHitFeedback = true;

        [Header("Animation Event Timing")]
        [SerializeField] private bool useAnimationEventHitWindow;

        [Header("Weapon Feedback Timing")]
        [SerializeField] private bool anchorHitWindowToWeaponUseFeedback = true;
        [SerializeField] private int hitWindowFrameDelayAfterWeaponUse = 1;
        [SerializeField] private float weaponUseAnchoredHitWindowDuration = 0.14f;
        [SerializeField] private bool fallbackToTimedHitWindowIfWeaponUseIsMissing = true;
        /// <summary>
        /// In anchor mode, the swing ends once attackingTime reaches this value, whether or not a
        /// WeaponUse window ever opened.
        /// </summary>
        [SerializeField] private float weaponUseAnchorTimeout = 0.9f;
        /// <summary>
        /// Lets the timed window stand in while _attackHitboxOpen is false in animation-event mode.
        /// </summary>
        [SerializeField] private bool fallbackToTimedHitWindowIfAnimationEventIsMissing = true;

        [Header("Attack Start Gating")]
        [SerializeField] private bool requireEquippedWeaponReadyToStartAttack = true;
        [SerializeField] private bool allowAttackWithoutEquippedWeapon = true;
        [SerializeField] private bool startEquippedWeaponOnCombatAttack = true;
        /// <summary>
        /// The effective delay is minimum * multiplier, never below 0.01 s. For example, 1 * 0.5
        /// gives a 0.5 s floor in ResolveCombatAttackLockDuration.
        /// </summary>
        [SerializeField] private float minimumCombatAttackAvailabilityDelay = 1f;
        [SerializeField, Min(0.01f)] private float combatAttackAvailabilityDelayMultiplier = 1f;

        [Header("Attack Input Buffer")]
        [Tooltip("Keeps one early press briefly, without shortening the swing or weapon cooldown. Zero disables buffering.")]
        [SerializeField, Range(0f, 0.3f)] private float attackInputBufferDuration = 0.16f;

        [Header("Combat Debug")]
        [SerializeField] private bool combatDebugLogs;
        [SerializeField] private bool combatDebugTimingEveryFrame;
        [SerializeField] private bool combatDebugOverlapCandidates;

        /// <summary>
        /// This sensor's OnTrigger routes to TryDamageEnemy. It is set inactive in Awake and
        /// disabled at the start and end of every swing, so swing hits come from the OverlapBox
        /// sweep in TryDamageOverlappingTargets.
        /// </summary>
        [Header("Colliders")] [SerializeField] private PhysicsEventSensor2D damageCollider;
        [SerializeField] private PhysicsEventSensor2D objectInteractableCollider;
        [SerializeField] private Transform attackColliderAnchor;
        /// <summary>
        /// Own collider, passed to ItemPicker and PickableItem OnTriggerEnter2D as the contact when
        /// the interaction button is pressed.
        /// </summary>
        private Collider2D _collider;
        protected int _fightAnimationParameter;

        /// <summary>
        /// Seconds since the current swing started. ProcessAbility adds scaled Time.deltaTime to
        /// it, and the timed window and end-of-swing checks compare against it.
        /// </summary>
        private float attackingTime = 0;
        private bool _isAttacking = false;

        private ItemPicker _itemPicker;

        private bool _missingInputManagerWarningLogged;
        private CharacterOrientation2D _characterOrientation2D;
        private CharacterOrientation2DWeaponHandler _weaponOrientation2D;
        private CharacterHandleWeapon _characterHandleWeapon;
        /// <summary>
        /// Target from the last auto-face. FindAutoFaceTarget favours it by retainedTargetBias, and
        /// an input-driven facing clears it.
        /// </summary>
        private Transform _autoFaceTarget;
        private Character.FacingDirections _autoFaceDirection;
        /// <summary>
        /// While set, GetCurrentAttackDirection and ApplyLockedAutoFaceDirection use
        /// _autoFaceDirection for the whole swing. ProcessAbility clears it when the swing ends.
        /// </summary>
        private bool _hasAutoFaceDirection;
        /// <summary>
        /// Set by the Open/Close animation events and reset at the start and end of each swing.
        /// </summary>
        private bool _attackHitboxOpen;
        private Vector2 _swingOriginPosition;
        private bool _hasSwingOrigin;
        private bool _weaponUseAnchorCaptured;
        private bool _weaponUseAnchoredHitWindowOpen;
        /// <summary>
        /// Frame number at which the anchored window may open, or -1 before any anchor is captured.
        /// _weaponUseHitWindowClosesAt is a Time.time value, with -1 meaning not yet open.
        /// </summary>
        private int _weaponUseHitWindowOpensAtFrame;
        private float _weaponUseHitWindowClosesAt = -1f;
        private Weapon.WeaponStates _lastWeaponState;
        /// <summary>
        /// A scaled Time.time value, unlike the buffer expiry, which uses unscaledTime. An attack
        /// can start only once Time.time reaches it, except with no equipped weapon.
        /// </summary>
        private float _nextCombatAttackAllowedAt = -1f;
        private float _bufferedAttackExpiresAt = -1f;
        /// <summary>
        /// Weapon equipped when the press was buffered. TryConsumeBufferedAttack drops the press if
        /// the current weapon no longer matches.
        /// </summary>
        private Weapon _bufferedAttackWeapon;
        private bool _combatStatsInitialized;
        /// <summary>
        /// Per-swing sets of instance IDs, cleared in StartCombatAttack. The damage set is keyed by
        /// the resolved enemy transform, so an enemy with several colliders takes one hit per
        /// swing. The popup set is keyed by the target owner GameObject. The puzzle set is handed
        /// to the puzzle controller.
        /// </summary>
        private readonly HashSet<int> _popupTargetsThisSwing = new HashSet<int>();
        private readonly HashSet<int> _puzzleTargetsThisSwing = new HashSet<int>();
        private readonly HashSet<int> _damageTargetsThisSwing = new HashSet<int>();
        /// <summary>
        /// Reused buffer for the OverlapBox query. At most 24 colliders are returned and processed
        /// per evaluation.
        /// </summary>
        private readonly Collider2D[] _attackOverlapResults = new Collider2D[24];

        [Header("Auto Face Attack Target")]
        [SerializeField] private bool autoFaceEnemyOnAttack = true;
        [SerializeField] private float autoFaceEnemyRadius = 1.25f;
        /// <summary>
        /// Serves three purposes: the auto-face overlap mask, the layer test in IsInEnemyLayerMask,
        /// and half of the attack OverlapBox filter.
        /// </summary>
        [SerializeField] private LayerMask autoFaceEnemyMask = 8192;
        [Tooltip("Layers containing objects that the active melee hit window can break without treating them as enemies.")]
        [SerializeField] private LayerMask attackBreakableMask = 0x40000;
        /// <summary>
        /// Weights in FindAutoFaceTarget's score. Input bias applies when a stick direction is
        /// held, facing bias otherwise, and the retained bias is subtracted for the previously
        /// chosen target.
        /// </summary>
        [SerializeField] private float inputDirectionBias = 0.75f;
        [SerializeField] private float currentFacingBias = 0.25f;
        [SerializeField] private float retainedTargetBias = 0.35f;

        [Header("Critical & Variance (fallback when unarmed)")]
        [Tooltip("Default damage spread used when no weapon overrides it (0.15 = +/-15%).")]
        [SerializeField, Range(0f, 1f)] private float _damageVariance = 0.15f;
        [Tooltip("Default critical-strike chance used when no weapon overrides it.")]
        [SerializeField, Range(0f, 1f)] private float _critChance = 0.15f;
        [Tooltip("Default critical-strike damage multiplier used when no weapon overrides it.")]
        [SerializeField, Min(1f)] private float _critMultiplier = 2f;

        /// <summary>
        /// Holds base damage, crit profile and timed modifiers. It is filled lazily by
        /// EnsureCombatStatsInitialized and ticked every ProcessAbility.
        /// </summary>
        private readonly WeaponRuntimeStats _runtimeStats = new WeaponRuntimeStats();

        /// <summary>
        /// Reads base damage directly, without the lazy initialisation that the crit properties
        /// perform.
        /// </summary>
        public float DamageLevel => _runtimeStats.BaseDamage;
        public float CritChance
        {
            get
            {
                EnsureCombatStatsInitialized();
                // Clamped to 0..1, and CritMultiplier is floored at 1, so callers never see an
                // out-of-range probability or a damage-reducing crit.
                return Mathf.Clamp01(_runtimeStats.EffectiveCritChance);
            }
        }
        public float CritMultiplier
        {
            get
            {
                EnsureCombatStatsInitialized();
                return Mathf.Max(1f, _runtimeStats.EffectiveCritMultiplier);
            }
        }

        [Header("Enemy Knockback")]
        [SerializeField] private bool applyEnemyKnockbackOnHit = true;
        [SerializeField] private bool useEquippedMeleeWeaponKnockback = true;
        [SerializeField] private float fallbackEnemyKnockbackForce = 3.5f;
        [Tooltip("Scales old MeleeWeapon knockback values into CharacterBattle's direct TopDownController.Impact force.")]
        [SerializeField] private float weaponKnockbackForceScale = 0.035f;
        /// <summary>
        /// Rolled damage divided by this value is clamped to the min/max multipliers. With 5 as the
        /// reference, a 10-damage hit gives 2, which is clamped to 1.8.
        /// </summary>
        [SerializeField] private float referenceDamageForKnockback = 5f;
        [SerializeField] private float minDamageKnockbackMultiplier = 0.75f;
        [SerializeField] private float maxDamageKnockbackMultiplier = 1.8f;
        [SerializeField] private float critKnockbackMultiplier = 1.25f;
        [SerializeField] private bool applyTargetHealthKnockbackMultiplier;
        /// <summary>
        /// Final cap on the computed force after the damage, crit and optional target multipliers.
        /// </summary>
        [SerializeField] private float maxEnemyKnockbackForce = 8f;
        [SerializeField] private bool applyEnemyRigidbodyImpulse = true;
        /// <summary>
        /// Multiplies the Impact force to get the Rigidbody2D impulse, so a force of 3.5 becomes an
        /// impulse of 8.75.
        /// </summary>
        [SerializeField] private float enemyRigidbodyImpulseScale = 2.5f;

        public override void ForceInitialization()
        {
            base.ForceInitialization();
        }

        protected override void Awake()
        {
            base.Awake();
            // Installs the inspector crit profile before anything reads the stats, unless
            // ApplyWeaponCombatStats already ran.
            EnsureCombatStatsInitialized();

            // Both sensors are dereferenced here without a null check, so both must be assigned in
            // the inspector.
            damageCollider.OnTrigger += TryDamageEnemy;
            damageCollider.gameObject.SetActive(false);
            objectInteractableCollider.OnTrigger += InteractableObjectDetection;
            _collider = GetComponent<Collider2D>();
            // Each ability lookup may yield null here. The methods that need one re-run
            // FindAbility lazily later.
            _characterOrientation2D = _character?.FindAbility<CharacterOrientation2D>();
            _weaponOrientation2D = _character?.FindAbility<CharacterOrientation2DWeaponHandler>();
            _characterHandleWeapon = _character?.FindAbility<CharacterHandleWeapon>();
            // Animation events fire on the Animator's GameObject, so a relay bound to this
            // instance is added there if it is missing.
            EnsureAnimationEventRelay();
        }

        private void InteractableObjectDetection(bool isInside, GameObject interactable)
        {
            // Entering any interactable deactivates the damage sensor and remembers the object's
            // ItemPicker if it has one. On exit, the remembered picker is cleared regardless of
            // which object left.
            if (isInside)
            {
                damageCollider.gameObject.SetActive(false);
                if (interactable.TryGetComponent(out ItemPicker item))
                {
                    _itemPicker = item;
                }
            }
            else
            {
                if (_itemPicker != null)
                {
                    _itemPicker = null;
                }
            }
        }


        private void TryDamageEnemy(bool isInside, GameObject enemy)
        {
            // Entry point from the damage sensor and from DamageOverlaps, which always passes
            // true.
            if (!isInside || enemy == null)
            {
                DamagePopupDebugLog("CharacterBattle.TryDamageEnemy aborted: not inside or enemy null.");
                return;
            }

            // Collapses the touched collider to its owning enemy, so the per-swing dedup and the
            // routes below work on one object per enemy.
            Transform enemyTransform = GetEnemyTargetTransform(enemy);
            if (enemyTransform == null)
            {
                CombatDebugLog($"Damage route aborted: '{enemy.name}' has no enemy target. tag='{enemy.tag}', layer='{LayerMask.LayerToName(enemy.layer)}'.");
                return;
            }

            int enemyInstanceId = enemyTransform.GetInstanceID();
            if (!_damageTargetsThisSwing.Add(enemyInstanceId))
            {
                CombatDebugLog($"Damage route skipped duplicate target this swing: target='{enemyTransform.name}', sourceCollider='{enemy.name}'.");
                return;
            }

            DamagePopupDebugLog($"CharacterBattle.TryDamageEnemy. isInside={isInside}, enemy='{DamagePopupDebugName(enemy)}'.");
            CombatDebugLog($"Damage route started: source='{enemy.name}', target='{enemyTransform.name}', t={attackingTime:0.###}, frame={Time.frameCount}.");
            // Damage and the crit flag are rolled once per target and shared by knockback,
            // feedback and the popup. Rounding with a floor of 1 turns 4.3 into 4 and 0.4 into 1.
            float outgoingDamage = ComputeOutgoingDamage(out bool rolledCrit);
            outgoingDamage = Mathf.Max(1, Mathf.RoundToInt(outgoingDamage));

            // The routes are tried in order and the first match wins. Each one records the tracked
            // health before dealing damage, so the later steps can confirm that the hit landed.
            if (TryGetComponentInHierarchy(enemy, out IA_BasicEnemy basicEnemy))
            {
                DamagePopupDebugLog($"CharacterBattle route: IA_BasicEnemy '{basicEnemy.name}'.");
                Health targetHealth = ResolveHealth(basicEnemy.gameObject);
                float previousHealth = GetTrackedHealthValue(targetHealth);
                Vector3 popupPosition = GetDamagePopupPosition(basicEnemy.gameObject, enemy);
                basicEnemy.GetDamaged(outgoingDamage, _controller2D);
                CombatDebugLog($"Damage route IA_BasicEnemy applied. target='{basicEnemy.name}', damage={outgoingDamage}, healthBefore={previousHealth}, healthAfter={GetTrackedHealthValue(targetHealth)}.");
                TryApplyEnemyKnockback(basicEnemy.gameObject, targetHealth, previousHealth, enemy, outgoingDamage, rolledCrit);
                TryPlayHitDamageableFeedback(popupPosition, targetHealth, previousHealth, outgoingDamage, rolledCrit);
                TryShowDamagePopup(basicEnemy.gameObject, popupPosition, rolledCrit, targetHealth, previousHealth);
            }
            else if (TryGetDamageableGunnerEnemy(enemy, out GunnerEnemy gunnerEnemy))
            {
                DamagePopupDebugLog($"CharacterBattle route: GunnerEnemy '{gunnerEnemy.name}'.");
                Health targetHealth = ResolveHealth(gunnerEnemy.gameObject);
                float previousHealth = GetTrackedHealthValue(targetHealth);
                Vector3 popupPosition = GetDamagePopupPosition(gunnerEnemy.gameObject, enemy);
                gunnerEnemy.GetDamaged(outgoingDamage);
                CombatDebugLog($"Damage route GunnerEnemy applied. target='{gunnerEnemy.name}', damage={outgoingDamage}, healthBefore={previousHealth}, healthAfter={GetTrackedHealthValue(targetHealth)}.");
                TryApplyEnemyKnockback(gunnerEnemy.gameObject, targetHealth, previousHealth, enemy, outgoingDamage, rolledCrit);
                TryPlayHitDamageableFeedback(popupPosition, targetHealth, previousHealth, outgoingDamage, rolledCrit);
                TryShowDamagePopup(gunnerEnemy.gameObject, popupPosition, rolledCrit, targetHealth, previousHealth);
            }
            else if (TryGetDamageableHealthEnemy(enemy, out Health directHealth, out GameObject healthOwner))
            {
                DamagePopupDebugLog($"CharacterBattle route: Health enemy. health='{directHealth.name}', owner='{DamagePopupDebugName(healthOwner)}'.");
                float previousHealth = GetTrackedHealthValue(directHealth);
                Vector3 popupPosition = GetDamagePopupPosition(healthOwner, enemy);
                directHealth.Damage(
                    outgoingDamage,
                    gameObject,
                    0f,
                    enemyHitInvincibilityDuration,
                    Vector3.up,
                    null
                );
                CombatDebugLog($"Damage route Health applied. health='{directHealth.name}', owner='{healthOwner.name}', damage={outgoingDamage}, healthBefore={previousHealth}, healthAfter={GetTrackedHealthValue(directHealth)}, invulnerable={directHealth.Invulnerable}, immune={directHealth.ImmuneToDamage}.");
                TryApplyEnemyKnockback(healthOwner, directHealth, previousHealth, enemy, outgoingDamage, rolledCrit);
                TryPlayHitDamageableFeedback(popupPosition, directHealth, previousHealth, outgoingDamage, rolledCrit);
                TryShowDamagePopup(healthOwner, popupPosition, rolledCrit, directHealth, previousHealth);
            }
            else if (TryGetComponentInHierarchy(enemy, out DamageOnTouch damageOnTouch))
            {
                DamagePopupDebugLog($"CharacterBattle route: DamageOnTouch self-damage '{damageOnTouch.name}'.");
                // Prefers the Health that DamageOnTouch reports as damaged and falls back to any
                // Health in its hierarchy.
                Health targetHealth = damageOnTouch.DamageTakenHealth != null
                    ? damageOnTouch.DamageTakenHealth
                    : ResolveHealth(damageOnTouch.gameObject);
                float previousHealth = GetTrackedHealthValue(targetHealth);
                Vector3 popupPosition = GetDamagePopupPosition(damageOnTouch.gameObject, enemy);
                damageOnTouch.SelfDamage(outgoingDamage, _controller2D);
                CombatDebugLog($"Damage route DamageOnTouch self damage applied. source='{damageOnTouch.name}', damage={outgoingDamage}, healthBefore={previousHealth}, healthAfter={GetTrackedHealthValue(targetHealth)}.");
                TryApplyEnemyKnockback(damageOnTouch.gameObject, targetHealth, previousHealth, enemy, outgoingDamage, rolledCrit);
                TryPlayHitDamageableFeedback(popupPosition, targetHealth, previousHealth, outgoingDamage, rolledCrit);
                TryShowDamagePopup(damageOnTouch.gameObject, popupPosition, rolledCrit, targetHealth, previousHealth);
            }
            else
            {
                DamagePopupDebugLog($"CharacterBattle.TryDamageEnemy found no damage route for '{enemy.name}'. tag='{enemy.tag}', layer='{LayerMask.LayerToName(enemy.layer)}'.");
                CombatDebugLog($"Damage route failed: no supported component found for '{enemy.name}', target='{enemyTransform.name}'.");
            }
        }

        /// <summary>Rolls outgoing damage from the effective weapon stats: random spread plus an optional crit.</summary>
        private float ComputeOutgoingDamage(out bool isCrit)
        {
            // Example: effective damage 5 with variance 0.15 rolls between 4.25 and 5.75. A crit
            // at 2x gives 8.5 to 11.5. A crit chance of 0 skips the random draw entirely.
            EnsureCombatStatsInitialized();
            float variance = Mathf.Clamp01(_runtimeStats.EffectiveVariance);
            float rolled = _runtimeStats.EffectiveDamage * UnityEngine.Random.Range(1f - variance, 1f + variance);

            float critChance = _runtimeStats.EffectiveCritChance;
            isCrit = critChance > 0f && UnityEngine.Random.value < critChance;
            if (isCrit) rolled *= _runtimeStats.EffectiveCritMultiplier;

            return rolled;
        }

        private void EnsureCombatStatsInitialized()
        {
            // Runs once. Later calls to ApplyWeaponCombatStats or ResetCombatStatsToFallback set
            // the flag themselves, so this never overwrites a weapon profile.
            if (_combatStatsInitialized)
            {
                return;
            }

            _runtimeStats.SetCritProfile(
                _damageVariance,
                _critChance,
                _critMultiplier
            );
            _combatStatsInitialized = true;
        }

        private void TryShowDamagePopup(
            GameObject target,
            Vector3 worldPosition,
            bool isCrit,
            Health targetHealth,
            float previousHealth
        )
        {
            if (target == null)
            {
                DamagePopupDebugLog("CharacterBattle popup aborted: target null.");
                return;
            }

            // GetTrackedHealthValue returns -1 for a missing Health, so a negative previous value
            // means no health could be tracked.
            if (targetHealth == null || previousHealth < 0f)
            {
                DamagePopupDebugLog($"CharacterBattle popup aborted: invalid health. target='{target.name}', targetHealth='{DamagePopupDebugName(targetHealth)}', previousHealth={previousHealth}.");
                return;
            }

            // The popup shows the health actually lost rather than the rolled damage, so
            // invulnerability or immunity yields no popup. For example, 20 falling to 14.6 shows
            // 5.
            int actualDamage = Mathf.RoundToInt(previousHealth - GetTrackedHealthValue(targetHealth));
            if (actualDamage <= 0)
            {
                DamagePopupDebugLog($"CharacterBattle popup aborted: actualDamage <= 0. target='{target.name}', previousHealth={previousHealth}, currentHealth={GetTrackedHealthValue(targetHealth)}.");
                return;
            }

            // The dedup check comes after the damage check, so a target that took no damage can
            // still get a popup later in the same swing.
            if (!_popupTargetsThisSwing.Add(target.GetInstanceID()))
            {
                DamagePopupDebugLog($"CharacterBattle popup aborted: duplicate target this swing. target='{target.name}'.");
                return;
            }

            DamagePopupDebugLog($"CharacterBattle popup accepted. target='{target.name}', actualDamage={actualDamage}, isCrit={isCrit}, worldPosition={worldPosition}.");
            DamagePopupSpawner.Instance?.Play(worldPosition, actualDamage, isCrit);

            if (isCrit)
            {
                CritHitFeedbackSpawner.Instance?.Play(worldPosition);
            }
        }

        private static Health ResolveHealth(GameObject target)
        {
            return TryGetComponentInHierarchy(target, out Health health) ? health : null;
        }

        private static float GetTrackedHealthValue(Health health)
        {
            if (health == null)
            {
                return -1f;
            }

            // When a master Health exists, its value is the one tracked, so hitting a linked part
            // registers as damage on the master.
            return health.MasterHealth != null
                ? health.MasterHealth.CurrentHealth
                : health.CurrentHealth;
        }

        private static Vector3 GetDamagePopupPosition(GameObject target, GameObject contactObject)
        {
            // Positions are tried in order: the touched collider's centre, the first Collider2D in
            // the target's children, the target's position, then world zero.
            if (contactObject != null && contactObject.TryGetComponent(out Collider2D contactCollider))
            {
                return contactCollider.bounds.center;
            }

            Collider2D collider = target != null
                ? target.GetComponentInChildren<Collider2D>()
                : null;
            if (collider != null)
            {
                return collider.bounds.center;
            }

            return target != null ? target.transform.position : Vector3.zero;
        }

        private void TryPlayHitDamageableFeedback(
            Vector3 worldPosition,
            Health targetHealth,
            float previousHealth,
            float rolledDamage,
            bool isCrit
        )
        {
            if (!DidDamageLand(targetHealth, previousHealth))
            {
                return;
            }

            // Haptic magnitude tracks the rolled-damage / base-damage ratio (clamped).
            EnsureCombatStatsInitialized();
            // Base damage is floored at 1 to avoid dividing by zero. A rolled 10 against a base of
            // 5 gives 2, which is clamped to 1.25.
            float baseDamage = Mathf.Max(1f, _runtimeStats.EffectiveDamage);
            float intensity = Mathf.Clamp(rolledDamage / baseDamage, 0.8f, 1.25f);
            MobileHaptics.PlayCombatHit(intensity, isCrit);

            fallbackHitDamageableFeedback?.PlayFeedbacks(worldPosition);

            if (!playEquippedWeaponHitFeedback)
            {
                return;
            }

            if (_characterHandleWeapon == null)
            {
                _characterHandleWeapon = _character?.FindAbility<CharacterHandleWeapon>();
            }

            Weapon currentWeapon = _characterHandleWeapon != null ? _characterHandleWeapon.CurrentWeapon : null;
            if (currentWeapon == null)
            {
                return;
            }

            // Includes inactive children, and plays every MeleeWeapon child's feedback, not just
            // the first one found.
            MeleeWeapon[] meleeWeapons = currentWeapon.GetComponentsInChildren<MeleeWeapon>(true);
            foreach (MeleeWeapon meleeWeapon in meleeWeapons)
            {
                if (meleeWeapon == null || meleeWeapon.HitDamageableFeedback == null)
                {
                    continue;
                }

                meleeWeapon.HitDamageableFeedback.PlayFeedbacks(worldPosition);
            }
        }

        private static bool DidDamageLand(Health targetHealth, float previousHealth)
        {
            // The drop is rounded, so a loss under 0.5 health counts as no hit for both knockback
            // and feedback.
            return targetHealth != null
                   && previousHealth >= 0f
                   && Mathf.RoundToInt(previousHealth - GetTrackedHealthValue(targetHealth)) > 0;
        }

        private void TryApplyEnemyKnockback(
            GameObject targetOwner,
            Health targetHealth,
            float previousHealth,
            GameObject contactObject,
            float rolledDamage,
            bool isCrit
        )
        {
            if (!applyEnemyKnockbackOnHit)
            {
                return;
            }

            // Knockback requires confirmed damage, so invulnerable or immune targets are not
            // pushed.
            if (!DidDamageLand(targetHealth, previousHealth))
            {
                CombatDebugLog($"Knockback skipped: no confirmed damage. target='{DamagePopupDebugName(targetOwner)}'.");
                return;
            }

            if (!TryResolveTopDownController(targetOwner, out TopDownController targetController))
            {
                CombatDebugLog($"Knockback skipped: no TopDownController found. target='{DamagePopupDebugName(targetOwner)}'.");
                return;
            }

            Vector3 knockbackDirection = ResolveKnockbackDirection(targetOwner, contactObject);
            // When the contact point coincides with the attacker, the push falls back to the
            // attack direction.
            if (knockbackDirection.sqrMagnitude <= Mathf.Epsilon)
            {
                knockbackDirection = GetCurrentAttackDirection();
            }

            // Flattened to the XY plane before normalising, so depth offsets never weaken the
            // push.
            knockbackDirection.z = 0f;
            knockbackDirection.Normalize();

            float knockbackForce = ComputeEnemyKnockbackForce(rolledDamage, isCrit, targetHealth);
            if (knockbackForce <= 0f)
            {
                CombatDebugLog($"Knockback skipped: computed force <= 0. target='{DamagePopupDebugName(targetOwner)}'.");
                return;
            }

            // The TopDownController Impact is always applied. The Rigidbody2D impulse is an extra
            // push that runs only when enabled and a body is found.
            targetController.Impact(knockbackDirection, knockbackForce);
            bool didApplyRigidbodyImpulse = TryApplyEnemyRigidbodyImpulse(
                targetOwner,
                knockbackDirection,
                knockbackForce,
                out string rigidbodyDebug
            );
            CombatDebugLog($"Knockback applied. target='{targetController.name}', force={knockbackForce:0.###}, direction={knockbackDirection}, damage={rolledDamage:0.###}, crit={isCrit}, weaponBase={ResolveEquippedMeleeKnockbackForce():0.###}, rigidbodyImpulse={applyEnemyRigidbodyImpulse}.");
            if (!string.IsNullOrEmpty(rigidbodyDebug))
            {
                CombatDebugLog($"Knockback rigidbody {(didApplyRigidbodyImpulse ? "applied" : "skipped")}. {rigidbodyDebug}");
            }
        }

        private bool TryApplyEnemyRigidbodyImpulse(
            GameObject targetOwner,
            Vector3 direction,
            float force,
            out string debug
        )
        {
            debug = string.Empty;
            if (!applyEnemyRigidbodyImpulse || targetOwner == null || force <= 0f)
            {
                debug = $"enabled={applyEnemyRigidbodyImpulse}, target='{DamagePopupDebugName(targetOwner)}', force={force:0.###}.";
                return false;
            }

            // Searches for the Rigidbody2D on the owner first, then its ancestors, then its
            // descendants.
            Rigidbody2D targetRigidbody = targetOwner.GetComponent<Rigidbody2D>();
            if (targetRigidbody == null)
            {
                targetRigidbody = targetOwner.GetComponentInParent<Rigidbody2D>();
            }

            if (targetRigidbody == null)
            {
                targetRigidbody = targetOwner.GetComponentInChildren<Rigidbody2D>();
            }

            if (targetRigidbody == null)
            {
                debug = $"no Rigidbody2D found for target='{DamagePopupDebugName(targetOwner)}'.";
                return false;
            }

            // The impulse is force * scale along the normalised 2D direction. A negative scale is
            // treated as 0, giving no push.
            Vector2 impulse = new Vector2(direction.x, direction.y).normalized
                              * force
                              * Mathf.Max(0f, enemyRigidbodyImpulseScale);
            Vector2 velocityBefore = targetRigidbody.linearVelocity;
            targetRigidbody.AddForce(impulse, ForceMode2D.Impulse);
            debug = $"rb='{targetRigidbody.name}', mass={targetRigidbody.mass:0.###}, drag={targetRigidbody.linearDamping:0.###}, impulse={impulse}, velocityBefore={velocityBefore}, velocityAfter={targetRigidbody.linearVelocity}, scale={enemyRigidbodyImpulseScale:0.###}.";
            return true;
        }

        private static bool TryResolveTopDownController(GameObject targetOwner, out TopDownController controller)
        {
            controller = null;
            if (targetOwner == null)
            {
                return false;
            }

            // Uses the same search order as TryGetComponentInHierarchy: the object, then its
            // parents, then its children.
            if (targetOwner.TryGetComponent(out controller))
            {
                return true;
            }

            controller = targetOwner.GetComponentInParent<TopDownController>();
            if (controller != null)
            {
                return true;
            }

            controller = targetOwner.GetComponentInChildren<TopDownController>();
            return controller != null;
        }

        private Vector3 ResolveKnockbackDirection(GameObject targetOwner, GameObject contactObject)
        {
            Vector3 targetPosition = targetOwner != null ? targetOwner.transform.position : Vector3.zero;
            if (contactObject != null && contactObject.TryGetComponent(out Collider2D contactCollider))
            {
                targetPosition = contactCollider.bounds.center;
            }

            // Points from the attacker towards the target. It is not normalised here, because the
            // caller needs the zero-length case for its fallback.
            Vector3 direction = targetPosition - transform.position;
            direction.z = 0f;
            return direction;
        }

        private float ComputeEnemyKnockbackForce(float rolledDamage, bool isCrit, Health targetHealth)
        {
            float baseForce = ResolveEquippedMeleeKnockbackForce();
            // A non-positive reference falls back to the current effective damage, floored at 1.
            float referenceDamage = referenceDamageForKnockback > 0f
                ? referenceDamageForKnockback
                : Mathf.Max(1f, _runtimeStats.EffectiveDamage);
            float minMultiplier = Mathf.Max(0f, minDamageKnockbackMultiplier);
            // Max is raised to at least min, so a misordered inspector pair cannot invert the
            // clamp.
            float maxMultiplier = Mathf.Max(minMultiplier, maxDamageKnockbackMultiplier);
            float damageMultiplier = Mathf.Clamp(rolledDamage / referenceDamage, minMultiplier, maxMultiplier);

            // Example: base 3.5 with a 1.8 multiplier gives 6.3. A crit at 1.25 gives 7.875, which
            // stays under the 8 cap.
            float knockbackForce = baseForce * damageMultiplier;
            if (isCrit)
            {
                knockbackForce *= Mathf.Max(1f, critKnockbackMultiplier);
            }

            if (applyTargetHealthKnockbackMultiplier && targetHealth != null)
            {
                knockbackForce *= Mathf.Max(0f, targetHealth.KnockbackForceMultiplier);
            }

            return Mathf.Clamp(knockbackForce, 0f, Mathf.Max(0f, maxEnemyKnockbackForce));
        }

        private float ResolveEquippedMeleeKnockbackForce()
        {
            if (!useEquippedMeleeWeaponKnockback)
            {
                return Mathf.Max(0f, fallbackEnemyKnockbackForce);
            }

            if (_characterHandleWeapon == null)
            {
                _characterHandleWeapon = _character?.FindAbility<CharacterHandleWeapon>();
            }

            Weapon currentWeapon = _characterHandleWeapon != null ? _characterHandleWeapon.CurrentWeapon : null;
            if (currentWeapon == null)
            {
                return Mathf.Max(0f, fallbackEnemyKnockbackForce);
            }

            // Takes the strongest knockback magnitude among the equipped weapon's MeleeWeapon
            // children. If that is zero, the fallback force is used.
            float strongestMeleeKnockback = 0f;
            MeleeWeapon[] meleeWeapons = currentWeapon.GetComponentsInChildren<MeleeWeapon>(true);
            foreach (MeleeWeapon meleeWeapon in meleeWeapons)
            {
                if (meleeWeapon == null)
                {
                    continue;
                }

                strongestMeleeKnockback = Mathf.Max(strongestMeleeKnockback, meleeWeapon.KnockbackForce.magnitude);
            }

            if (strongestMeleeKnockback <= 0f)
            {
                return Mathf.Max(0f, fallbackEnemyKnockbackForce);
            }

            return Mathf.Max(0f, strongestMeleeKnockback * Mathf.Max(0f, weaponKnockbackForceScale));
        }

        private static void DamagePopupDebugLog(string message)
        {
            if (!DamagePopupDebugLogging)
            {
                return;
            }

        }

        private static string DamagePopupDebugName(UnityEngine.Object target)
        {
            return target != null ? target.name : "null";
        }

        protected override void InitializeAnimatorParameters()
        {
            base.InitializeAnimatorParameters();
        }

        protected override void HandleInput()
        {
            base.HandleInput();

            // Read before the gating check, so the interaction press is checked every frame even
            // while combat input is blocked.
            bool interactionInputDown = InteractionInputDown();
            if (!CanReceiveCombatInput())
            {
                ClearBufferedAttack();
                return;
            }

            bool attackInputDown = AttackInputDown();
            // Interaction takes priority and clears any buffered attack. During a swing it
            // swallows the press. If something was interacted with, a same-frame attack press is
            // dropped. Otherwise an attack pressed on the same frame falls through.
            if (interactionInputDown)
            {
                ClearBufferedAttack();
                if (_isAttacking)
                {
                    return;
                }

                if (TryHandleInteractionInput())
                {
                    return;
                }

                if (!attackInputDown)
                {
                    return;
                }
            }

            if (attackInputDown)
            {
                // Every press refreshes the buffer. A press at unscaled time 10.00 with a 0.16
                // buffer stays valid until 10.16 and fires the first frame before then that an
                // attack can start.
                _bufferedAttackExpiresAt = Time.unscaledTime + attackInputBufferDuration;
                _bufferedAttackWeapon = GetCurrentWeapon();
            }

            TryConsumeBufferedAttack();
        }

        private bool CanReceiveCombatInput()
        {
            // All of these must pass: ability authorised, input manager present and detecting,
            // Normal condition, health above zero, game not paused, and no active conversation
            // from either source.
            if (!AbilityAuthorized
                || _inputManager == null
                || !_inputManager.InputDetectionActive
                || _condition == null
                || _condition.CurrentState != CharacterStates.CharacterConditions.Normal)
            {
                return false;
            }

            if (_health != null && _health.CurrentHealth <= 0f)
            {
                return false;
            }

            return (!GameManager.HasInstance || !GameManager.Instance.Paused)
                   && !DialogueManager.isConversationActive
                   && (!ConversationRuntimeGuard.HasInstance
                       || !ConversationRuntimeGuard.Instance.IsConversationActive);
        }

        private void TryConsumeBufferedAttack()
        {
            if (_bufferedAttackExpiresAt < 0f)
            {
                return;
            }

            // The press is discarded on lost input, expiry, or a weapon change. If it merely
            // cannot start yet, it stays buffered and is retried each frame.
            if (!CanReceiveCombatInput()
                || Time.unscaledTime > _bufferedAttackExpiresAt
                || GetCurrentWeapon() != _bufferedAttackWeapon)
            {
                ClearBufferedAttack();
                return;
            }

            // Preserve the single accepted press. Release/late rejected frames are ignored.
            if (!_isAttacking && CanStartCombatAttack())
            {
                StartCombatAttack();
            }
        }

        private void ClearBufferedAttack()
        {
            _bufferedAttackExpiresAt = -1f;
            _bufferedAttackWeapon = null;
        }

        private bool TryHandleInteractionInput()
        {
            if (_itemPicker != null)
            {
                // A locked loot drop swallows the press without picking it up, and no attack
                // follows.
                if (_itemPicker.TryGetComponent(out LootDropBounce lootDrop) && !lootDrop.IsPickupUnlocked)
                {
                    return true;
                }

                // Simulates trigger contact with this character's collider so the picker, and a
                // PickableItem on the same object, run their pickup logic.
                _itemPicker.OnTriggerEnter2D(_collider);

                if (_itemPicker.TryGetComponent(out PickableItem treasure))
                {
                    treasure.OnTriggerEnter2D(_collider);
                }

                return true;
            }

            Collider2D[] colliders = Physics2D.OverlapCircleAll(transform.position, _radiusDetection);
            List<Collider2D> collidersList = new List<Collider2D>(colliders);

            // Candidates are handled in overlap order. A DialogueZone consumes the press without
            // this method calling anything on it. The first unused IInteractor is triggered.
            foreach (Collider2D target in collidersList)
            {
                if (target.TryGetComponent(out DialogueZone door))
                {
                    return true;
                }

                if (TryGetInteractor(target.gameObject, out IInteractor interactor) && !interactor.IsUsed)
                {
                    interactor.Interact();
                    return true;
                }
            }

            return false;
        }

        private void StartCombatAttack()
        {
            if (!CanStartCombatAttack())
            {
                CombatDebugLog($"Attack input ignored: weapon not ready. weaponState={GetCurrentWeaponState()}, weapon='{GetCurrentWeaponDebugName()}'.");
                return;
            }

            // Weapon start is attempted only after the readiness gate, and a rejected start leaves
            // the buffered press in place for a retry.
            if (!TryStartEquippedWeaponForCombatAttack())
            {
                CombatDebugLog($"Attack input ignored: equipped weapon rejected start. weaponState={GetCurrentWeaponState()}, weapon='{GetCurrentWeaponDebugName()}'.");
                return;
            }

            // Ends any BrumaSeedEffect on this object, but only once a swing is really starting.
            GetComponent<BrumaSeedEffect>()?.EndEffect();
            ClearBufferedAttack();

            // Facing is chosen before the collider is repositioned and before the swing origin is
            // captured, so the box and the origin follow the new direction.
            AutoFaceEnemyBeforeAttack();
            RefreshAttackColliderPosition();
            attackingTime = 0;
            _isAttacking = true;
            _swingOriginPosition = transform.position;
            _hasSwingOrigin = true;
            _popupTargetsThisSwing.Clear();
            _damageTargetsThisSwing.Clear();
            _puzzleTargetsThisSwing.Clear();
            _attackHitboxOpen = false;
            ResetWeaponUseHitWindowAnchor();
            damageCollider.SetEnabled(false);
            // The lock is at least max(_attackDuration, attackHitWindowEnd, minimum delay) and
            // also covers the weapon's DelayBeforeUse + TimeBetweenUses.
            _nextCombatAttackAllowedAt = Time.time + ResolveCombatAttackLockDuration();
            MobileHaptics.PlayCombatAttack();
            CombatDebugLog($"Attack started. mode={GetHitWindowModeName()}, weaponState={GetCurrentWeaponState()}, weapon='{GetCurrentWeaponDebugName()}', facing={GetCurrentAttackDirection()}, timedWindow={attackHitWindowStart:0.###}-{attackHitWindowEnd:0.###}, anchorFrameDelay={hitWindowFrameDelayAfterWeaponUse}, anchorDuration={weaponUseAnchoredHitWindowDuration:0.###}.");
        }

        private bool InteractionInputDown()
        {
            if (_inputManager == null)
            {
                return false;
            }

            // An extended input manager's consumed interaction press counts first. Otherwise only
            // the InteractButton's ButtonDown state counts.
            if (_inputManager is FuryInputSystemManagerExtended furyInputManager && furyInputManager.ConsumeInteractionPress())
            {
                return true;
            }

            return IsButtonDown(_inputManager.InteractButton);
        }

        private bool AttackInputDown()
        {
            if (_inputManager == null)
            {
                return false;
            }

            // Either the shoot button or the shoot axis reaching ButtonDown counts as a fresh
            // attack press. Holding the button does not repeat it.
            return IsButtonDown(_inputManager.ShootButton)
                   || _inputManager.ShootAxis == MMInput.ButtonStates.ButtonDown;
        }

        private bool CanStartCombatAttack()
        {
            if (!requireEquippedWeaponReadyToStartAttack)
            {
                return true;
            }

            Weapon currentWeapon = GetCurrentWeapon();
            // An unarmed attack returns before the availability-delay check, so
            // _nextCombatAttackAllowedAt does not throttle it.
            if (currentWeapon == null)
            {
                return allowAttackWithoutEquippedWeapon;
            }

            if (Time.time < _nextCombatAttackAllowedAt)
            {
                CombatDebugLog($"Attack input ignored: attack availability delay active. remaining={_nextCombatAttackAllowedAt - Time.time:0.###}, weaponState={GetCurrentWeaponState()}, weapon='{GetCurrentWeaponDebugName()}'.");
                return false;
            }

            // A weapon that accepted a shoot start this very frame is not yet idle, so that case
            // is allowed explicitly.
            if (DidWeaponAcceptUseThisFrame())
            {
                return true;
            }

            return currentWeapon.WeaponState.CurrentState == Weapon.WeaponStates.WeaponIdle;
        }

        private bool DidWeaponAcceptUseThisFrame()
        {
            // Only CharacterHandleWeaponExtended reports acceptance frames. Any other handler
            // always returns false here.
            return _characterHandleWeapon is CharacterHandleWeaponExtended handleWeaponExtended
                   && handleWeaponExtended.LastAcceptedShootStartFrame == Time.frameCount;
        }

        private bool TryStartEquippedWeaponForCombatAttack()
        {
            if (!startEquippedWeaponOnCombatAttack)
            {
                return true;
            }

            if (_characterHandleWeapon == null)
            {
                _characterHandleWeapon = _character?.FindAbility<CharacterHandleWeapon>();
            }

            if (_characterHandleWeapon == null || _characterHandleWeapon.CurrentWeapon == null)
            {
                return allowAttackWithoutEquippedWeapon;
            }

            // If the weapon already accepted a shoot start this frame, it is not started a second
            // time.
            if (_characterHandleWeapon is CharacterHandleWeaponExtended handleWeaponExtended
                && handleWeaponExtended.LastAcceptedShootStartFrame == Time.frameCount)
            {
                return true;
            }

            if (_characterHandleWeapon is CharacterHandleWeaponExtended combatHandleWeapon)
            {
                combatHandleWeapon.ShootStartFromCharacterBattle();
            }
            else
            {
                _characterHandleWeapon.ShootStart();
            }

            // An extended handler succeeds only if it recorded acceptance this frame. A base
            // handler's ShootStart is assumed to have succeeded.
            return DidWeaponAcceptUseThisFrame() || _characterHandleWeapon is not CharacterHandleWeaponExtended;
        }

        private float ResolveCombatAttackLockDuration()
        {
            float lockDuration = Mathf.Max(_attackDuration, attackHitWindowEnd, ResolveMinimumCombatAttackAvailabilityDelay());
            Weapon currentWeapon = GetCurrentWeapon();
            if (currentWeapon != null)
            {
                // Example: floors of 0.3, 0.22 and 1.0 give 1.0. A weapon with 0.2 + 1.2 raises
                // the lock to 1.4 s, while one with 0.1 + 0.5 leaves it at 1.0.
                lockDuration = Mathf.Max(lockDuration, currentWeapon.DelayBeforeUse + currentWeapon.TimeBetweenUses);
            }

            return Mathf.Max(0.01f, lockDuration);
        }

        private float ResolveMinimumCombatAttackAvailabilityDelay()
        {
            return Mathf.Max(0.01f, minimumCombatAttackAvailabilityDelay * combatAttackAvailabilityDelayMultiplier);
        }

        private static bool IsButtonDown(MMInput.IMButton button)
        {
            return button != null && button.State.CurrentState == MMInput.ButtonStates.ButtonDown;
        }

        /// <summary>
        /// GetComponentInParent also checks the object itself, so the order is: the object, its
        /// ancestors, then its descendants. The first match wins.
        /// </summary>
        private static bool TryGetComponentInHierarchy<T>(GameObject target, out T component) where T : Component
        {
            component = null;
            if (target == null)
            {
                return false;
            }

            if (target.TryGetComponent(out component))
            {
                return true;
            }

            component = target.GetComponentInParent<T>();
            if (component != null)
            {
                return true;
            }

            component = target.GetComponentInChildren<T>();
            return component != null;
        }

        private static bool TryGetInteractor(GameObject target, out IInteractor interactor)
        {
            interactor = null;
            if (target == null)
            {
                return false;
            }

            interactor = target.GetComponent<IInteractor>();
            if (interactor != null)
            {
                return true;
            }

            interactor = target.GetComponentInParent<IInteractor>();
            if (interactor != null)
            {
                return true;
            }

            interactor = target.GetComponentInChildren<IInteractor>();
            return interactor != null;
        }

        private void AutoFaceEnemyBeforeAttack()
        {
            if (!autoFaceEnemyOnAttack)
            {
                return;
            }

            if (_characterOrientation2D == null)
            {
                _characterOrientation2D = _character?.FindAbility<CharacterOrientation2D>();
            }

            if (_characterOrientation2D == null)
            {
                return;
            }

            // A held stick direction beats the enemy search and clears the remembered target, so
            // the player can attack a chosen side.
            if (TryGetInputDirection(out Vector2 inputDirection))
            {
                _autoFaceTarget = null;
                _autoFaceDirection = GetFacingDirection(inputDirection);
                _hasAutoFaceDirection = true;
                _characterOrientation2D.Face(_autoFaceDirection);
                RefreshAttackColliderPosition();
                return;
            }

            Transform target = FindAutoFaceTarget();
            // With no input and no target, facing is left as is and _hasAutoFaceDirection stays
            // false, so the attack follows the current orientation.
            if (target == null)
            {
                return;
            }

            Vector2 toTarget = target.position - transform.position;
            if (toTarget.sqrMagnitude <= Mathf.Epsilon)
            {
                return;
            }

            _autoFaceTarget = target;
            _autoFaceDirection = GetFacingDirection(toTarget);
            _hasAutoFaceDirection = true;
            _characterOrientation2D.Face(_autoFaceDirection);
            RefreshAttackColliderPosition();
        }

        private Transform FindAutoFaceTarget()
        {
            Collider2D[] candidates = Physics2D.OverlapCircleAll(
                transform.position,
                autoFaceEnemyRadius,
                autoFaceEnemyMask
            );

            Transform bestTarget = null;
            float bestScore = float.MaxValue;
            Vector2 preferredDirection = GetPreferredDirection(out bool hasInputDirection);

            foreach (Collider2D candidate in candidates)
            {
                if (candidate == null || !candidate.enabled || candidate.gameObject == gameObject)
                {
                    continue;
                }

                Transform candidateTransform = GetEnemyTargetTransform(candidate.gameObject);
                if (candidateTransform == null)
                {
                    continue;
                }

                Vector2 toCandidate = candidateTransform.position - transform.position;
                float distanceSqr = toCandidate.sqrMagnitude;
                if (distanceSqr <= Mathf.Epsilon)
                {
                    continue;
                }

                float distance = Mathf.Sqrt(distanceSqr);
                Vector2 candidateDirection = toCandidate / distance;
                float directionBias = hasInputDirection ? inputDirectionBias : currentFacingBias;
                // Score = distance + (1 - dot) * bias - retained bonus, and the lowest score wins.
                // With input bias 0.75, an enemy 1.0 ahead scores 1.0, while one 0.8 away directly
                // behind scores 0.8 + 1.5 = 2.3.
                float directionScore = (1f - Vector2.Dot(preferredDirection, candidateDirection)) * directionBias;
                float retainedTargetScore = candidateTransform == _autoFaceTarget ? retainedTargetBias : 0f;
                float score = distance + directionScore - retainedTargetScore;

                if (score < bestScore)
                {
                    bestScore = score;
                    bestTarget = candidateTransform;
                }
            }

            return bestTarget;
        }

        private Transform GetEnemyTargetTransform(GameObject candidate)
        {
            if (candidate == null)
            {
                return null;
            }

            // Any collider under a GunnerEnemy resolves only if the collider itself carries
            // GunnerEnemy and passes TryGetDamageableGunnerEnemy. Otherwise it returns null and
            // the fallbacks below are skipped.
            if (candidate.GetComponentInParent<GunnerEnemy>() != null)
            {
                return TryGetDamageableGunnerEnemy(candidate, out GunnerEnemy gunnerEnemy)
                    ? gunnerEnemy.transform
                    : null;
            }

            // After the gunner check, any collider tagged Enemy is a target, even without a
            // Health component. It resolves to its owning enemy when one exists.
            if (candidate.CompareTag("Enemy"))
            {
                IA_BasicEnemy taggedBasicEnemy = candidate.GetComponentInParent<IA_BasicEnemy>();
                if (taggedBasicEnemy != null)
                {
                    return taggedBasicEnemy.transform;
                }

                return TryGetDamageableHealthEnemy(candidate, out _, out GameObject taggedOwner)
                    ? taggedOwner.transform
                    : candidate.transform;
            }

            // For untagged colliders the checks run in order: a basic enemy owner, a living AI or
            // enemy-layer Health owner, an Enemy-tagged DamageOnTouch, then the nearest
            // Enemy-tagged ancestor.
            IA_BasicEnemy basicEnemy = candidate.GetComponentInParent<IA_BasicEnemy>();
            if (basicEnemy != null)
            {
                return basicEnemy.transform;
            }

            if (TryGetDamageableHealthEnemy(candidate, out _, out GameObject healthOwner))
            {
                return healthOwner.transform;
            }

            DamageOnTouch damageOnTouch = candidate.GetComponentInParent<DamageOnTouch>();
            if (damageOnTouch != null && damageOnTouch.CompareTag("Enemy"))
            {
                return damageOnTouch.transform;
            }

            Transform current = candidate.transform;
            while (current != null)
            {
                if (current.CompareTag("Enemy"))
                {
                    return current;
                }

                current = current.parent;
            }

            return null;
        }

        private bool TryGetDamageableGunnerEnemy(GameObject candidate, out GunnerEnemy gunnerEnemy)
        {
            gunnerEnemy = null;
            if (candidate == null)
            {
                return false;
            }

            // GunnerEnemy spawns an Enemy-tagged detection trigger as a child. Ignore it instead
            // of treating the detection range as the enemy's hurtbox.
            if (candidate.GetComponent<GunnerDetectionZone2D>() != null)
            {
                return false;
            }

            // The candidate must be tagged Enemy or carry its own Health, and GunnerEnemy must sit
            // on that same object.
            if (!candidate.CompareTag("Enemy") && candidate.GetComponent<Health>() == null)
            {
                return false;
            }

            gunnerEnemy = candidate.GetComponent<GunnerEnemy>();
            return gunnerEnemy != null;
        }

        private bool TryGetDamageableHealthEnemy(
            GameObject candidate,
            out Health health,
            out GameObject owner
        )
        {
            health = null;
            owner = null;

            if (candidate == null)
            {
                return false;
            }

            health = candidate.GetComponentInParent<Health>();
            if (health == null)
            {
                health = candidate.GetComponentInChildren<Health>();
            }
            if (health == null)
            {
                return false;
            }

            // The owner is the enclosing Character when there is one, so colliders anywhere in a
            // character's hierarchy resolve to one object.
            Character character = health.GetComponentInParent<Character>();
            owner = character != null
                ? character.gameObject
                : health.gameObject;

            if (!IsDamageableEnemyCandidate(candidate, owner, character))
            {
                return false;
            }

            // A target counts as dead only when its own health and its master's health (if any)
            // are both at or below zero. A part at 0 whose master still has 10 stays hittable.
            if (health.CurrentHealth <= 0f &&
                (health.MasterHealth == null || health.MasterHealth.CurrentHealth <= 0f))
            {
                return false;
            }

            return true;
        }

        private bool IsDamageableEnemyCandidate(
            GameObject candidate,
            GameObject owner,
            Character character
        )
        {
            if (owner == null)
            {
                return false;
            }

            if (character != null)
            {
                // When a Character exists, only AI characters qualify, which excludes the player
                // regardless of tag or layer.
                return character.CharacterType == Character.CharacterTypes.AI;
            }

            return owner.CompareTag("Enemy") ||
                   (candidate != null && IsInEnemyLayerMask(candidate.layer)) ||
                   IsInEnemyLayerMask(owner.layer);
        }

        private bool IsInEnemyLayerMask(int layer)
        {
            // Bit test against the mask. For example, layer 3 matches only when mask bit 8 is set.
            return (autoFaceEnemyMask.value & (1 << layer)) != 0;
        }

        private Vector2 GetPreferredDirection(out bool hasInputDirection)
        {
            hasInputDirection = false;
            if (TryGetInputDirection(out Vector2 inputDirection))
            {
                hasInputDirection = true;
                return inputDirection;
            }

            // Falls back to the current facing, and to east when no orientation ability is found.
            Character.FacingDirections facingDirection = _characterOrientation2D != null
                ? _characterOrientation2D.CurrentFacingDirection
                : Character.FacingDirections.East;
            return FacingDirectionToVector(facingDirection);
        }

        private bool TryGetInputDirection(out Vector2 inputDirection)
        {
            inputDirection = Vector2.zero;
            if (_inputManager == null)
            {
                return false;
            }

            Vector2 movement = _inputManager.PrimaryMovement;
            // Input within the input manager's threshold magnitude counts as no direction.
            if (movement.sqrMagnitude <= _inputManager.Threshold.sqrMagnitude)
            {
                return false;
            }

            inputDirection = movement.normalized;
            return true;
        }

        private static Character.FacingDirections GetFacingDirection(Vector2 direction)
        {
            // Ties go horizontal: (0.6, -0.6) faces east, while (0.3, -0.8) faces south.
            if (Mathf.Abs(direction.y) > Mathf.Abs(direction.x))
            {
                return direction.y > 0f
                    ? Character.FacingDirections.North
                    : Character.FacingDirections.South;
            }

            return direction.x > 0f
                ? Character.FacingDirections.East
                : Character.FacingDirections.West;
        }

        private static Vector2 FacingDirectionToVector(Character.FacingDirections facingDirection)
        {
            switch (facingDirection)
            {
                case Character.FacingDirections.North:
                    return Vector2.up;
                case Character.FacingDirections.South:
                    return Vector2.down;
                case Character.FacingDirections.West:
                    return Vector2.left;
                // East, and any other value, map to right.
                default:
                    return Vector2.right;
            }
        }

        private void TryDamageOverlappingTargets()
        {
            GetAttackHitbox(out Vector2 attackHitboxCenter, out Vector2 attackHitboxSize, out Vector2 attackDirection);
            ScrapYardPuzzleController puzzleController = ScrapYardPuzzleController.ActiveController;
            Weapon puzzleOwnerWeapon = GetCurrentWeapon();
            // The puzzle check needs an equipped weapon and a Player-type character. The pushables
            // hit are tracked in _puzzleTargetsThisSwing so each one is hit once per swing.
            if (puzzleController != null
                && puzzleOwnerWeapon != null
                && _character.CharacterType == Character.CharacterTypes.Player
                && puzzleController.TryHitPushables(
                    attackHitboxCenter,
                    attackHitboxSize,
                    attackDirection,
                    _puzzleTargetsThisSwing))
            {
                MobileHaptics.PlayCombatHit(0.8f);
                MeleeWeapon[] meleeWeapons = puzzleOwnerWeapon.GetComponentsInChildren<MeleeWeapon>(true);
                foreach (MeleeWeapon meleeWeapon in meleeWeapons)
                {
                    meleeWeapon.HitNonDamageableFeedback?.PlayFeedbacks(attackHitboxCenter);
                }
            }
            // Triggers are included so enemy hurtboxes built as trigger colliders are found. The
            // layer filter is the union of the enemy and breakable masks.
            ContactFilter2D damageFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = autoFaceEnemyMask.value | attackBreakableMask.value,
                useTriggers = true
            };
            int overlapCount = Physics2D.OverlapBox(
                attackHitboxCenter,
                attackHitboxSize,
                0f,
                damageFilter,
                _attackOverlapResults
            );
            DamagePopupDebugLog($"TryDamageOverlappingTargets found {overlapCount} overlaps. center={attackHitboxCenter}, size={attackHitboxSize}, direction={attackDirection}, mask={autoFaceEnemyMask.value}.");
            CombatDebugLog($"Hitbox evaluated. t={attackingTime:0.###}, frame={Time.frameCount}, overlaps={overlapCount}, center={attackHitboxCenter}, size={attackHitboxSize}, active={IsAttackHitboxActiveForDebug()}, weaponState={GetCurrentWeaponState()}, anchorCaptured={_weaponUseAnchorCaptured}, anchorOpen={_weaponUseAnchoredHitWindowOpen}, fallback={IsWeaponUseAnchorFallbackActive()}.");
            DamageOverlaps(_attackOverlapResults, overlapCount);
        }

        private void GetAttackHitbox(
            out Vector2 center,
            out Vector2 size,
            out Vector2 attackDirection
        )
        {
            attackDirection = GetCurrentAttackDirection();
            Vector2 origin = anchorHitboxToSwingOrigin && _hasSwingOrigin
                ? _swingOriginPosition
                : (Vector2)transform.position;
            center = origin
                     + Vector2.up * attackOriginYOffset
                     + attackDirection * attackForwardOffset;
            size = Mathf.Abs(attackDirection.x) > Mathf.Abs(attackDirection.y)
                ? horizontalAttackHitboxSize
                : verticalAttackHitboxSize;
        }

        private void DamageOverlaps(Collider2D[] overlapResults, int overlapCount)
        {
            for (int i = 0; i < overlapCount; i++)
            {
                Collider2D candidate = overlapResults[i];
                if (candidate == null)
                {
                    continue;
                }

                // Slots are nulled once handled, so the shared buffer never carries stale
                // colliders into the next evaluation.
                if (candidate.gameObject == gameObject)
                {
                    CombatDebugLog("Overlap skipped: self collider.");
                    continue;
                }

                // A projectile that breaks is consumed by the attack and is not also treated as a
                // damage target.
                MutatedGreenDemonProjectile2D projectile = candidate.GetComponentInParent<MutatedGreenDemonProjectile2D>();
                if (projectile != null && projectile.TryBreakFromPlayerAttack(gameObject))
                {
                    CombatDebugLog($"Player attack broke projectile '{projectile.name}'.");
                    overlapResults[i] = null;
                    continue;
                }

                Transform damageTarget = GetEnemyTargetTransform(candidate.gameObject);
                if (damageTarget == null)
                {
                    DamagePopupDebugLog($"TryDamageOverlappingTargets skipped non-enemy overlap '{candidate.name}'. tag='{candidate.tag}', layer='{LayerMask.LayerToName(candidate.gameObject.layer)}'.");
                    if (combatDebugOverlapCandidates)
                    {
                        CombatDebugLog($"Overlap skipped: '{candidate.name}' object='{candidate.gameObject.name}' tag='{candidate.tag}' layer='{LayerMask.LayerToName(candidate.gameObject.layer)}' has no enemy target.");
                    }
                    continue;
                }

                if (combatDebugOverlapCandidates)
                {
                    CombatDebugLog($"Overlap accepted: collider='{candidate.name}' object='{candidate.gameObject.name}' target='{damageTarget.name}' tag='{candidate.tag}' layer='{LayerMask.LayerToName(candidate.gameObject.layer)}'.");
                }

                // Routed through the same path as sensor contacts, so the per-swing dedup in
                // TryDamageEnemy still applies.
                TryDamageEnemy(true, candidate.gameObject);
                overlapResults[i] = null;
            }
        }

        private Vector2 GetCurrentAttackDirection()
        {
            // During a swing the locked auto-face direction wins, so the box stays on the chosen
            // side even if the orientation ability turns the sprite.
            if (_hasAutoFaceDirection)
            {
                return FacingDirectionToVector(_autoFaceDirection);
            }

            if (_characterOrientation2D == null)
            {
                _characterOrientation2D = _character?.FindAbility<CharacterOrientation2D>();
            }

            Character.FacingDirections facingDirection = _characterOrientation2D != null
                ? _characterOrientation2D.CurrentFacingDirection
                : Character.FacingDirections.East;
            return FacingDirectionToVector(facingDirection);
        }

        private void OnDrawGizmosSelected()
        {
            if (!drawAttackHitboxDebug)
            {
                return;
            }

            // Drawn only while the object is selected in the editor. The fill is translucent, the
            // outline opaque, and the previous gizmo colour is restored afterwards.
            GetAttackHitbox(out Vector2 center, out Vector2 size, out Vector2 attackDirection);
            bool isActive = IsAttackHitboxActiveForDebug();
            Color gizmoColor = isActive ? attackHitboxActiveColor : attackHitboxPreviewColor;

            Color previousColor = Gizmos.color;
            Gizmos.color = gizmoColor;
            Gizmos.DrawCube(center, size);
            Gizmos.color = new Color(gizmoColor.r, gizmoColor.g, gizmoColor.b, 1f);
            Gizmos.DrawWireCube(center, size);
            Gizmos.color = previousColor;
        }

        public void OpenAttackHitbox()
        {
            if (!_isAttacking)
            {
                return;
            }

            // Checks hits immediately on the event frame. ProcessAbility then keeps checking each
            // frame while the box stays open, and the per-swing sets keep each target to one hit.
            _attackHitboxOpen = true;
            TryDamageOverlappingTargets();
        }

        public void CloseAttackHitbox()
        {
            // Has no swing check, so a late close event is harmless.
            _attackHitboxOpen = false;
        }

        public void TriggerAttackHitbox()
        {
            if (!_isAttacking)
            {
                return;
            }

            // One check without opening the box, for single-frame hit events.
            TryDamageOverlappingTargets();
        }

        public void AnimationEvent_OpenAttackHitbox()
        {
            // Entry points called by the animation event relay on the Animator's object.
            OpenAttackHitbox();
        }

        public void AnimationEvent_CloseAttackHitbox()
        {
            CloseAttackHitbox();
        }

        public void AnimationEvent_TriggerAttackHitbox()
        {
            TriggerAttackHitbox();
        }

        private void EnsureAnimationEventRelay()
        {
            if (_animator == null)
            {
                return;
            }

            if (!_animator.TryGetComponent(out CharacterBattleAnimationEventRelay relay))
            {
                relay = _animator.gameObject.AddComponent<CharacterBattleAnimationEventRelay>();
            }

            relay.Bind(this);
        }

        private void UpdateWeaponUseHitWindowAnchor()
        {
            Weapon.WeaponStates currentWeaponState = GetCurrentWeaponState();
            if (combatDebugTimingEveryFrame)
            {
                CombatDebugLog($"Anchor tick. t={attackingTime:0.###}, frame={Time.frameCount}, state={currentWeaponState}, last={_lastWeaponState}, captured={_weaponUseAnchorCaptured}, open={_weaponUseAnchoredHitWindowOpen}, opensAt={_weaponUseHitWindowOpensAtFrame}, closesAt={_weaponUseHitWindowClosesAt:0.###}.");
            }

            // Fires only on the frame the weapon enters WeaponUse, once per swing. Because
            // _lastWeaponState is reset to idle at swing start, a weapon already in use on the
            // first tick counts as the entry.
            if (!_weaponUseAnchorCaptured
                && currentWeaponState == Weapon.WeaponStates.WeaponUse
                && _lastWeaponState != Weapon.WeaponStates.WeaponUse)
            {
                _weaponUseAnchorCaptured = true;
                _weaponUseAnchoredHitWindowOpen = false;
                _weaponUseHitWindowOpensAtFrame = Time.frameCount + Mathf.Max(0, hitWindowFrameDelayAfterWeaponUse);
                _weaponUseHitWindowClosesAt = -1f;
                CombatDebugLog($"WeaponUse anchor captured. frame={Time.frameCount}, opensAtFrame={_weaponUseHitWindowOpensAtFrame}, duration={weaponUseAnchoredHitWindowDuration:0.###}, weapon='{GetCurrentWeaponDebugName()}'.");
            }

            // Updated every tick so the next frame can detect the transition.
            _lastWeaponState = currentWeaponState;

            if (!_weaponUseAnchorCaptured )
            {
                return;
            }

            if (_weaponUseAnchoredHitWindowOpen )
            {
                return;
            }

            if (Time.frameCount < _weaponUseHitWindowOpensAtFrame)
            {
                return;
            }

            // The close time is taken when the window opens, not when the anchor is captured, and
            // is floored at 0.01 s.
            _weaponUseAnchoredHitWindowOpen = true;
            _weaponUseHitWindowClosesAt = Time.time
                                          + Mathf.Max(0.01f, weaponUseAnchoredHitWindowDuration);
            CombatDebugLog($"WeaponUse anchored hit window opened. frame={Time.frameCount}, t={attackingTime:0.###}, closesAtTime={_weaponUseHitWindowClosesAt:0.###}.");
        }

        private bool IsWeaponUseAnchoredHitWindowActive()
        {
            return _weaponUseAnchoredHitWindowOpen
                   && _weaponUseHitWindowClosesAt >= 0f
                   && Time.time <= _weaponUseHitWindowClosesAt;
        }

        private bool IsTimedHitWindowActive()
        {
            // Both ends are inclusive, so the frame where attackingTime equals the end still
            // checks for hits.
            return attackingTime >= attackHitWindowStart && attackingTime <= attackHitWindowEnd;
        }

        private bool IsAttackHitboxActiveForDebug()
        {
            if (!_isAttacking)
            {
                return false;
            }

            // Reads the same mode choice as ShouldEvaluateAttackHitboxThisFrame without advancing
            // the anchor, so gizmos and logs can call it freely.
            if (useAnimationEventHitWindow)
            {
                return _attackHitboxOpen;
            }

            if (anchorHitWindowToWeaponUseFeedback)
            {
                return IsWeaponUseAnchoredHitWindowActive() || IsWeaponUseAnchorFallbackActive();
            }

            return IsTimedHitWindowActive();
        }

        private Weapon.WeaponStates GetCurrentWeaponState()
        {
            Weapon weapon = GetCurrentWeapon();
            // With no weapon this reports idle, which keeps the anchor from ever being captured.
            return weapon != null ? weapon.WeaponState.CurrentState : Weapon.WeaponStates.WeaponIdle;
        }

        private Weapon GetCurrentWeapon()
        {
            if (_characterHandleWeapon == null)
            {
                _characterHandleWeapon = _character?.FindAbility<CharacterHandleWeapon>();
            }

            return _characterHandleWeapon != null ? _characterHandleWeapon.CurrentWeapon : null;
        }

        private void ResetWeaponUseHitWindowAnchor()
        {
            _weaponUseAnchorCaptured = false;
            _weaponUseAnchoredHitWindowOpen = false;
            _weaponUseHitWindowOpensAtFrame = -1;
            _weaponUseHitWindowClosesAt = -1f;
            // Idle here makes the first WeaponUse observation of a new swing count as an entry.
            _lastWeaponState = Weapon.WeaponStates.WeaponIdle;
        }

        public override void ProcessAbility()
        {
            base.ProcessAbility();
            // Ticks every frame, not just during swings, so timed modifiers run out on scaled time
            // even between attacks.
            _runtimeStats.Tick(Time.deltaTime);
            if (_isAttacking)
            {
                // Reapplied each frame so movement cannot turn the character away mid-swing.
                ApplyLockedAutoFaceDirection();
                attackingTime += Time.deltaTime;

                if (ShouldEvaluateAttackHitboxThisFrame())
                {
                    TryDamageOverlappingTargets();
                }

                if (ShouldFinishAttack())
                {
                    // Clears only the per-swing state. The next-attack time stays in force, and
                    // the per-swing target sets are cleared when the next swing starts.
                    _isAttacking = false;
                    _hasAutoFaceDirection = false;
                    _hasSwingOrigin = false;
                    _attackHitboxOpen = false;
                    _weaponUseAnchoredHitWindowOpen = false;
                    damageCollider.SetEnabled(false);
                }
            }
        }

        private bool ShouldEvaluateAttackHitboxThisFrame()
        {
            if (useAnimationEventHitWindow)
            {
                // The timed fallback applies only while no open event has arrived, so a real open
                // event takes over from it.
                bool hasTimedFallback = fallbackToTimedHitWindowIfAnimationEventIsMissing
                    && !_attackHitboxOpen
                    && IsTimedHitWindowActive();
                if (hasTimedFallback)
                {
                    CombatDebugLog($"AnimationEvent fallback active. t={attackingTime:0.###}, frame={Time.frameCount}, timedWindow={attackHitWindowStart:0.###}-{attackHitWindowEnd:0.###}.");
                }
                return _attackHitboxOpen || hasTimedFallback;
            }

            if (anchorHitWindowToWeaponUseFeedback)
            {
                // The anchor advances only here, once per swing frame, and only in anchor mode.
                UpdateWeaponUseHitWindowAnchor();
                bool anchoredWindowActive = IsWeaponUseAnchoredHitWindowActive();
                bool hasTimedFallback = IsWeaponUseAnchorFallbackActive();
                if (hasTimedFallback)
                {
                    CombatDebugLog($"Timed hit window active while waiting for WeaponUse anchor. t={attackingTime:0.###}, frame={Time.frameCount}, timedWindow={attackHitWindowStart:0.###}-{attackHitWindowEnd:0.###}, weaponState={GetCurrentWeaponState()}.");
                }
                return anchoredWindowActive || hasTimedFallback;
            }

            return IsTimedHitWindowActive();
        }

        private bool ShouldFinishAttack()
        {
            if (useAnimationEventHitWindow)
            {
                return attackingTime >= _attackDuration;
            }

            if (!anchorHitWindowToWeaponUseFeedback)
            {
                return attackingTime >= _attackDuration;
            }

            // The timeout comes first in anchor mode. With the fallback off and no WeaponUse seen,
            // it is the only way the swing ends.
            if (attackingTime >= weaponUseAnchorTimeout)
            {
                return true;
            }

            if (fallbackToTimedHitWindowIfWeaponUseIsMissing && !_weaponUseAnchorCaptured)
            {
                return attackingTime >= _attackDuration;
            }

            // Ends on the first frame after an opened window closes. For example, a window opened
            // at Time.time 5.00 with a 0.14 s duration ends the swing on the first frame after
            // 5.14.
            return _weaponUseAnchoredHitWindowOpen && !IsWeaponUseAnchoredHitWindowActive();
        }

        private bool IsWeaponUseAnchorFallbackActive()
        {
            // Active only before any anchor is captured. Once the weapon enters WeaponUse, the
            // anchored window replaces the timed one.
            return fallbackToTimedHitWindowIfWeaponUseIsMissing
                   && !_weaponUseAnchorCaptured
                   && IsTimedHitWindowActive();
        }

        private string GetHitWindowModeName()
        {
            if (useAnimationEventHitWindow)
            {
                return "AnimationEvent";
            }

            if (anchorHitWindowToWeaponUseFeedback)
            {
                return fallbackToTimedHitWindowIfWeaponUseIsMissing
                    ? "WeaponUseAnchorWithTimedFallback"
                    : "WeaponUseAnchor";
            }

            return "Timed";
        }

        private string GetCurrentWeaponDebugName()
        {
            Weapon weapon = GetCurrentWeapon();
            return weapon != null ? weapon.name : "none";
        }

        private void CombatDebugLog(string message)
        {
            if (!combatDebugLogs)
            {
                return;
            }

            UnityEngine.Debug.Log($"[CharacterBattleCombat] {message}", this);
        }

        private void ApplyLockedAutoFaceDirection()
        {
            if (!_hasAutoFaceDirection)
            {
                return;
            }

            if (_characterOrientation2D == null)
            {
                _characterOrientation2D = _character?.FindAbility<CharacterOrientation2D>();
            }

            if (_characterOrientation2D == null)
            {
                return;
            }

            // Also refreshes the weapon and collider position, so the sensor follows the locked
            // direction.
            _characterOrientation2D.Face(_autoFaceDirection);
            RefreshAttackColliderPosition();
        }

        private void RefreshAttackColliderPosition()
        {
            if (_weaponOrientation2D == null)
            {
                _weaponOrientation2D = _character?.FindAbility<CharacterOrientation2DWeaponHandler>();
            }

            _weaponOrientation2D?.RefreshWeaponPosition();

            if (damageCollider == null || attackColliderAnchor == null)
            {
                return;
            }

            damageCollider.transform.position = attackColliderAnchor.position;
        }

        public override void UpdateAnimator()
        {
            base.UpdateAnimator();
        }

        private int GetAnimationIndex(string animationName)
        {
            for (var i = 0; i < _animator.runtimeAnimatorController.animationClips.Length; i++)
            {
                if (_animator.runtimeAnimatorController.animationClips[i].name == animationName)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Sets the base weapon damage used for outgoing hits.</summary>
        public void ChangeDamageDoneByWeapon(float newDamage)
        {
            // Installs the fallback crit profile first, so setting damage alone still leaves a
            // valid crit setup.
            EnsureCombatStatsInitialized();
            _runtimeStats.SetBaseDamage(newDamage);
        }

        /// <summary>Applies the equipped weapon's combat stats.</summary>
        public void ApplyWeaponCombatStats(float newDamage, float variance, float critChance, float critMultiplier)
        {
            // Marks the stats initialised so the lazy fallback never replaces this weapon profile.
            _runtimeStats.SetFullProfile(
                newDamage,
                variance,
                critChance,
                critMultiplier
            );
            _combatStatsInitialized = true;
        }

        /// <summary>Multiplies how long the player waits before the next attack can start.</summary>
        public void SetCombatAttackAvailabilityDelayMultiplier(float multiplier)
        {
            // A value of 0.5 halves the minimum availability delay. The floor of 0.01 keeps it
            // positive.
            combatAttackAvailabilityDelayMultiplier = Mathf.Max(0.01f, multiplier);
        }

        /// <summary>Adds a named combat modifier to the runtime stats.</summary>
        public void AddCombatModifier(CombatModifier modifier)
        {
            // Ensures initialisation before adding, unlike AddAttackModifier and
            // AddTimedAttackModifier. If one of those runs first, the fallback crit profile is
            // installed afterwards, the first time EnsureCombatStatsInitialized runs.
            EnsureCombatStatsInitialized();
            _runtimeStats.AddModifier(modifier);
        }

        public void RemoveCombatModifier(string source)
        {
            // Removes modifiers by their Source string.
            _runtimeStats.RemoveModifier(source);
        }

        public void ClearCombatModifiers()
        {
            _runtimeStats.ClearModifiers();
        }

        /// <summary>Resets the stats back to the inspector fallback profile.</summary>
        public void ResetCombatStatsToFallback()
        {
            // Reapplies only the inspector crit profile and leaves base damage as it is.
            _runtimeStats.SetCritProfile(
                _damageVariance,
                _critChance,
                _critMultiplier
            );
            _combatStatsInitialized = true;
        }

        /// <summary>Adds a timed bonus to the effective weapon damage, then reverts once the duration elapses.</summary>
        public void AddTimedAttackModifier(string source, float flatDamageBonus, float duration)
        {
            // The duration counts down through _runtimeStats.Tick, which ProcessAbility drives
            // with scaled deltaTime.
            _runtimeStats.AddModifier(new CombatModifier
            {
                Source = source,
                DamageFlatBonus = flatDamageBonus,
                Duration = duration
            });
        }

        public void AddAttackModifier(CombatModifier modifier)
        {
            _runtimeStats.AddModifier(modifier);
        }

        public void RemoveAttackModifier(string source)
        {
            _runtimeStats.RemoveModifier(source);
        }

        public override void ResetInput()
        {
            base.ResetInput();
            // Each of these lifecycle and focus paths drops the buffered press, so it cannot fire
            // after a reset, death, focus loss, pause or re-enable.
            ClearBufferedAttack();
        }

        protected override void OnDeath()
        {
            ClearBufferedAttack();
            base.OnDeath();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
            {
                ClearBufferedAttack();
            }
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                ClearBufferedAttack();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            ClearBufferedAttack();
            this.MMEventStartListening<MMFadeInEvent>();
            this.MMEventStartListening<MMFadeOutEvent>();
        }

        protected override void OnDisable()
        {
            ClearBufferedAttack();
            base.OnDisable();
            this.MMEventStopListening<MMFadeInEvent>();
            this.MMEventStopListening<MMFadeOutEvent>();
        }

        public void OnMMEvent(MMFadeInEvent eventType)
        {
            ClearBufferedAttack();
            if (!TryResolveInputManager())
            {
                return;
            }

            // Turning detection off also makes CanReceiveCombatInput false, which blocks attacks
            // and interaction during the fade.
            _inputManager.InputDetectionActive = false;
        }

        public void OnMMEvent(MMFadeOutEvent eventType)
        {
            ClearBufferedAttack();
            if (!TryResolveInputManager())
            {
                return;
            }

            // Movement state is reset before detection is turned back on, so held input from
            // before the fade does not carry over.
            _inputManager.ResetMovementInputState();
            _inputManager.InputDetectionActive = true;
        }

        private bool TryResolveInputManager()
        {
            if (_inputManager != null)
            {
                return true;
            }

            if (_character == null)
            {
                // Resolves the input manager lazily, because a fade event can arrive before the
                // ability has been initialised.
                _character = GetComponentInParent<Character>();
            }

            if (_character != null)
            {
                _inputManager = _character.LinkedInputManager;
            }

            if (_inputManager != null)
            {
                return true;
            }

            // Warns once per instance to avoid repeating on every fade event.
            if (!_missingInputManagerWarningLogged)
            {
                Debug.LogWarning(
                    $"{nameof(CharacterBattle)} on {name} received a fade event before an input manager was assigned. The event was ignored.",
                    this
                );
                _missingInputManagerWarningLogged = true;
            }

            return false;
        }
    }
}
