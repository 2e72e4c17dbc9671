/*
 * Turns an owned special weapon item into a cast on a button press, and keeps one MP pool shared
 * by every family except Bruma. Each frame ProcessAbility re-reads ownership on a timer, keeps a
 * live flame aimed and draining, then regenerates MP. HandleInput samples the press and the held
 * state, and calls TryUseSpecialWeapon, which routes by the current profile's family to the Bruma
 * effect, a hold-to-channel flame, an MP-costed bubble or drone cast, or a projectile fallback on
 * its own cooldown. Ownership is the higher tier found in the main and key inventories, narrowed
 * by a persisted family selection. The pool fills lazily on first read, and StateChanged tells
 * listeners whenever pool, profile or cast state moves.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [AddComponentMenu("CashRPG/Character/Abilities/Character Special Weapon Ability")]
    public class CharacterSpecialWeaponAbility : CharacterAbility
    {
        [Header("Special Weapon")]
        [SerializeField]
        private SpecialWeaponLoadoutSO loadout;
        [SerializeField]
        private string mainInventoryName = "KoalaMainInventory";
        [SerializeField]
        private string keyInventoryName = "KoalaKeyInventory";
        [SerializeField]
        private int activeLevel = 2;
        [Tooltip("When false the highest owned tier of any level is used, so an owned weapon works in every scene. Set to true to gate each special weapon to its own level again.")]
        [SerializeField]
        private bool restrictToActiveLevel;

        [Header("Input")]
        [Tooltip("ButtonY on the UICamera HUD drives InputManager.DashButton, so Dash is the mobile binding.")]
        [SerializeField]
        private SpecialWeaponInputButton inputButton = SpecialWeaponInputButton.Dash;
        [Tooltip("Desktop shortcut. Set to None to disable. C rather than S: WASD is movement again, so S is taken.")]
        [SerializeField]
        private KeyCode desktopKey = KeyCode.C;
        [SerializeField]
        private bool useSecondaryMovementForDirection = true;
        [SerializeField]
        private bool usePrimaryMovementForDirection = true;

        [SerializeField]
        private LayerMask defaultTargetLayerMask = 1 << 13;

        [Header("Spawn")]
        [SerializeField]
        private Transform spawnPoint;

        [Header("MP pool")]
        [Tooltip("Pool size before permanent upgrades. PermanentManaApplier reads this as the baseline and adds the Semilla Vital bonus on top; nothing mutates this field at runtime.")]
        [SerializeField]
        [Min(1f)]
        private float baseMaxMp = 100f;
        [Tooltip("MP regained per second. A PLAYER stat, never a weapon stat: permanent pickups raise max MP only, so regen stays the throughput limiter. 3.333 = 30s to refill the base pool.")]
        [SerializeField]
        [Min(0.01f)]
        private float mpRegenPerSecond = 10f / 3f;
        [Tooltip("Global lockout between casts. Stops a grown pool from dumping several banked casts in one burst.")]
        [SerializeField]
        [Min(0f)]
        private float castLockoutSeconds = 0.3f;

        [Header("Refresh")]
        [Tooltip("How often the owned tier is re-read from the inventory.")]
        [SerializeField]
        private float ownershipRefreshInterval = 0.25f;

        [Header("Debug")]
        [SerializeField]
        private bool logMissingProfile;
        [Tooltip("Logs the measured seconds between spending a charge and regaining one, against the expected value.")]
        [SerializeField]
        private bool logChargeTiming;

        // Floors a banked charge check against floating-point residue from regen and partial drains, so a pool that should hold exactly one charge is never 0.9999.
        private const float MpEpsilon = 0.01f;

        // Gland key-item id.
        private const string ArcaneGlandItemId = "Cash_LV1_GlandulaArcanaMutada";

        /// <summary>
        /// Applied to both the per-cast cost and the flame's per-second drain while the key item is
        /// owned, e.g. a 40 MP cast becomes 20.
        /// </summary>
        private const float ArcaneGlandCostMultiplier = 0.5f;

        private Inventory _mainInventory;
        private Inventory _keyInventory;
        /// <summary>
        /// Set before the migration loop and reset to false when a key-inventory add fails, so a
        /// later ResolveInventory retries.
        /// </summary>
        private bool _legacyInventoryMigrationComplete;
        private CharacterOrientation2D _orientation2D;
        private CharacterBattle _characterBattle;
        /// <summary>
        /// Null means locked: no charges, no cast, and regen does not run.
        /// </summary>
        private SpecialWeaponProfile _currentProfile;
        /// <summary>
        /// Set from ignition until the stream's finished callback clears it; while set, a new
        /// ignition is refused.
        /// </summary>
        private SpecialFlameStream _flameStream;
        /// <summary>
        /// Cooldown end for the projectile fallback only; the MP families ignore it.
        /// </summary>
        private float _nextUseTime;
        private float _nextOwnershipRefresh;
        /// <summary>
        /// Time of the last MP spend for the timing log; -1 means no measurement is pending.
        /// </summary>
        private float _lastSpendTime = -1f;
        private readonly List<SpecialDroneCompanion> _deployedDrones = new List<SpecialDroneCompanion>();
        /// <summary>
        /// One slot per enum value, indexed by the value cast to int; it is compared, not read for
        /// casting, and only tells RefreshOwnedProfile that some family's owned tier moved.
        /// </summary>
        private readonly SpecialWeaponProfile[] _ownedFamilyProfiles = new SpecialWeaponProfile[System.Enum.GetValues(typeof(SpecialWeaponFamily)).Length];

        // Charge pool.
        private bool _poolInitialized;
        private float _maxMp;
        private float _mp;
        private float _castLockoutUntil;
        /// <summary>
        /// The flame keeps burning until this time even if the button is released, unless MP runs
        /// out first.
        /// </summary>
        private float _minBurnUntil;
        /// <summary>
        /// Set after a drone cast whose profile holds recharge; cleared when the last drone
        /// finishes, is recalled, or is found gone in TickRegen.
        /// </summary>
        private bool _droneHoldsRegen;
        /// <summary>
        /// Sampled in HandleInput and read by TickFlame to end a channel on release; forced false
        /// whenever input is denied or cleared.
        /// </summary>
        private bool _specialButtonHeld;
        private SpecialWeaponFamily? _selectedFamily;
        /// <summary>
        /// The persisted selection is read at most once; SelectFamily also sets this so a later
        /// load cannot overwrite a fresh choice.
        /// </summary>
        private bool _selectionLoaded;
        private bool _arcaneGlandOwned;
        /// <summary>
        /// Found or added on the character in Initialization; its StateChanged is relayed through
        /// NotifyBrumaChanged.
        /// </summary>
        private BrumaSeedEffect _bruma;

        public bool IsBrumaSelected => _currentProfile != null && _currentProfile.Family == SpecialWeaponFamily.Bruma;
        public bool IsBrumaActive => _bruma != null && _bruma.IsActive;
        public event System.Action StateChanged;

        public int ActiveLevel
        {
            get => activeLevel;
            // Clamps to at least 1 and forces a refresh, so listeners hear StateChanged even when
            // nothing owned changed.
            set
            {
                activeLevel = Mathf.Max(1, value);
                RefreshOwnedProfile(true);
            }
        }

        public SpecialWeaponProfile CurrentProfile => _currentProfile;
        public bool IsUnlocked => _currentProfile != null;
        public int CurrentTier => _currentProfile == null ? -1 : _currentProfile.Tier;

        /// <summary>The inventory item whose ownership gates the current tier, for HUD icons and hints.</summary>
        public InventoryItem CurrentTierItem => _currentProfile == null ? null : _currentProfile.UnlockItem;

        /// <summary>The family the player chose on Pantalla3, or null when none has been chosen.</summary>
        public SpecialWeaponFamily? SelectedFamily => _selectedFamily;

        public float BaseMaxMp => Mathf.Max(1f, baseMaxMp);

        /// <summary>Current pool size, including permanent upgrades applied by PermanentManaApplier.</summary>
        public float MaxMp
        {
            get
            {
                EnsurePoolInitialized();
                return _maxMp;
            }
        }

        public float CurrentMp
        {
            get
            {
                EnsurePoolInitialized();
                return _mp;
            }
        }

        /// <summary>The player regen stat itself, never a function of weapon data.</summary>
        public float MpRegenPerSecond => Mathf.Max(MpEpsilon, mpRegenPerSecond);

        /// <summary>0..1 for the always-visible special gauge. Bruma reports its own timing window; every other family reports the MP pool.</summary>
        public float ChargeNormalized
        {
            // Bruma reports its own gauge only when the component exists. Otherwise _maxMp is
            // never below 1, so the ratio has a nonzero divisor: 40 MP of 100 gives 0.4.
            get
            {
                EnsurePoolInitialized();
                if (IsBrumaSelected && _bruma != null)
                {
                    return _bruma.GaugeNormalized;
                }
                return Mathf.Clamp01(_mp / _maxMp);
            }
        }

        /// <summary>The MP a cast currently costs, from the owned profile and the Gland discount.</summary>
        public float MpCostToCast
        {
            // With no profile the whole base pool is the cost. The result is floored at 1: a 40 MP
            // profile with the Gland costs 20, while a 1 MP profile with the Gland gives 0.5 and
            // is raised back to 1.
            get
            {
                float baseCost = _currentProfile == null ? BaseMaxMp : _currentProfile.MpCostPerCast;
                float cost = Mathf.Max(1f, baseCost * MpCostMultiplier);
                return cost;
            }
        }

        public float MpCostMultiplier => _arcaneGlandOwned ? ArcaneGlandCostMultiplier : 1f;

        /// <summary>How many casts are banked right now.</summary>
        public int ChargesAvailable
        {
            // Bruma banks one charge when ready and none otherwise. MP families floor MP over cost
            // after adding MpEpsilon: 59.995 MP at 20 per cast gives 60.005 / 20 = 3 charges,
            // where the raw value would give 2.
            get
            {
                if (_currentProfile == null)
                {
                    return 0;
                }
                EnsurePoolInitialized();
                if (IsBrumaSelected)
                {
                    if (_bruma == null)
                    {
                        return 0;
                    }
                    return _bruma.IsReady ? 1 : 0;
                }
                return Mathf.FloorToInt((_mp + MpEpsilon) / MpCostToCast);
            }
        }

        /// <summary>
        /// Excludes the cast lockout and the projectile cooldown; TryUseSpecialWeapon checks those
        /// itself.
        /// </summary>
        public bool CanCast => IsUnlocked && ChargesAvailable > 0 && !IsDroneDeployed && !IsFlameBurning;

        /// <summary>True while anything is holding MP generation back, so the gauge does not fill without a cast.</summary>
        public bool IsRegenFrozen => _droneHoldsRegen || IsFlameBurning;

        public bool IsFlameBurning => _flameStream != null && _flameStream.IsBurning;

        public bool IsDroneDeployed
        {
            // This getter also prunes destroyed entries, so reading it can shrink the list, and
            // TickRegen relies on that to release the regen hold.
            get
            {
                // Drones remove themselves through the finished callback; the pruning is a backstop for drones that vanish some other way, so the MP-hold flag cannot stay stuck true.
                for (int index = _deployedDrones.Count - 1; index >= 0; index--)
                {
                    if (_deployedDrones[index] == null)
                    {
                        _deployedDrones.RemoveAt(index);
                    }
                }
                return _deployedDrones.Count > 0;
            }
        }

        /// <summary>Seconds until the next charge banks, for the HUD ready prompt. 0 when full or locked.</summary>
        public float SecondsToNextCharge
        {
            // The target is the next whole charge, capped at the pool. With cost 20, MP 25 and
            // regen 3.333, one charge is banked, the target is 40 and the wait is 4.5 s. At MP 90
            // of 100 the next multiple, 100, is the cap, and the wait is 3 s to full.
            get
            {
                EnsurePoolInitialized();
                if (IsBrumaSelected && _bruma != null)
                {
                    // Bruma's readiness is its own cooldown, not an MP refill.
                    return _bruma.SecondsUntilReady;
                }
                if (_currentProfile == null || _mp >= _maxMp)
                {
                    return 0f;
                }
                float target = Mathf.Min(_maxMp, (ChargesAvailable + 1) * MpCostToCast);
                return Mathf.Max(0f, (target - _mp) / MpRegenPerSecond);
            }
        }

        /// <summary>
        /// A named handler so Initialization can remove it before adding it again without double
        /// subscription.
        /// </summary>
        private void NotifyBrumaChanged()
        {
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Many getters call this, so reads made before Initialization still see a full pool rather
        /// than zeros.
        /// </summary>
        private void EnsurePoolInitialized()
        {
            if (_poolInitialized)
            {
                return;
            }
            // Fill on first use, so a player never starts half-charged.
            _poolInitialized = true;
            _maxMp = BaseMaxMp;
            _mp = _maxMp;
        }

        /// <summary>Changes the pool size without touching regen speed, covering the added amount so a mid-level grant neither wastes nor withholds the bonus.</summary>
        public void SetMaxMp(float newMaxMp, float grantAmount)
        {
            EnsurePoolInitialized();
            newMaxMp = Mathf.Max(1f, newMaxMp);
            if (Mathf.Approximately(newMaxMp, _maxMp) && grantAmount <= 0f)
            {
                return;
            }
            _maxMp = newMaxMp;
            if (grantAmount > 0f)
            {
                _mp += grantAmount;
            }
            _mp = Mathf.Clamp(_mp, 0f, _maxMp);
            StateChanged?.Invoke();
        }

        protected override void Initialization()
        {
            // The pool is filled first. The Bruma component is reused if present, and inventories
            // are resolved before the family selection and the forced ownership refresh, which
            // both depend on them.
            base.Initialization();
            EnsurePoolInitialized();
            GameObject bruma = _character != null ? _character.gameObject : gameObject;
            _bruma = bruma.GetComponent<BrumaSeedEffect>();
            if (_bruma == null)
            {
                _bruma = bruma.AddComponent<BrumaSeedEffect>();
            }
            _bruma.StateChanged -= NotifyBrumaChanged;
            _bruma.StateChanged += NotifyBrumaChanged;
            _orientation2D = _character != null ? _character.FindAbility<CharacterOrientation2D>() : null;
            ResolveInventory();
            ResolveCombatStats();
            LoadSelectedFamily();
            RefreshOwnedProfile(true);
        }

        /// <summary>True when the requested family has an owned tier.</summary>
        public bool TryGetOwnedProfile(SpecialWeaponFamily family, out SpecialWeaponProfile profile)
        {
            profile = null;
            ResolveInventory();
            // -1 asks the loadout for any level, matching RefreshOwnedProfile's filter, so a
            // family counts as owned here exactly when it can become current.
            int level = restrictToActiveLevel ? activeLevel : -1;
            return TryGetHighestOwnedProfileAcrossInventories(level, family, out profile);
        }

        /// <summary>Chooses which family the player's press activates and persists the choice.</summary>
        public bool SelectFamily(SpecialWeaponFamily family)
        {
            return SelectFamily(family, true);
        }

        /// <summary>
        /// Refuses a family with no owned tier. familyChanged is measured against the current
        /// profile before the forced refresh swaps it, so deployed drones of the old family are
        /// recalled first.
        /// </summary>
        private bool SelectFamily(SpecialWeaponFamily family, bool persist)
        {
            if (!TryGetOwnedProfile(family, out _))
            {
                return false;
            }

            bool familyChanged = _currentProfile != null && _currentProfile.Family != family;
            _selectedFamily = family;
            _selectionLoaded = true;

            if (persist)
            {
                SpecialWeaponSelectionState.SetSelectedFamily(family);
            }

            // Drones belong to their family, so switching away takes them down rather than leaving bodies the player can no longer act on.
            if (familyChanged && IsDroneDeployed)
            {
                RecallDeployedDrones();
            }

            RefreshOwnedProfile(true);
            return true;
        }

        /// <summary>
        /// Ownership is re-read only when its timer expires. The flame is ticked before regen, so a
        /// frame that drains MP does not refill it, because regen is skipped while the flame burns.
        /// </summary>
        public override void ProcessAbility()
        {
            base.ProcessAbility();
            if (Time.time >= _nextOwnershipRefresh)
            {
                RefreshOwnedProfile(false);
            }
            TickFlame();
            TickRegen();
        }

        protected override void HandleInput()
        {
            // Sampled before the deny gate, so on the Dash path the consume call in
            // WasSpecialButtonPressed still runs on denied frames.
            bool pressed = WasSpecialButtonPressed();
            if (!AbilityAuthorized
                || _inputManager == null
                || !_inputManager.InputDetectionActive
                || Time.timeScale <= 0f
                || (_condition != null && _condition.CurrentState != CharacterStates.CharacterConditions.Normal))
            {
                // Released explicitly rather than letting the deny branch fall through: otherwise holding the button across a death or a pause would leave the flame latched on full.
                _specialButtonHeld = false;
                return;
            }

            _specialButtonHeld = IsSpecialButtonHeld();

            if (pressed)
            {
                TryUseSpecialWeapon();
            }
        }

        /// <summary>Regen is suspended while drones hold it or the flame burns.</summary>
        private void TickRegen()
        {
            // Releases a drone regen hold once no drone remains, even if no finished callback
            // arrived.
            if (_droneHoldsRegen && !IsDroneDeployed)
            {
                _droneHoldsRegen = false;
            }

            EnsurePoolInitialized();
            if (_currentProfile == null || _mp >= _maxMp || IsRegenFrozen)
            {
                return;
            }

            // Charges are compared before and after, so StateChanged fires when a charge completes
            // or the pool tops off, not on every frame. At 3.333 MP/s and 0.02 s frames each step
            // adds about 0.067 MP.
            int before = ChargesAvailable;
            _mp = Mathf.Min(_maxMp, _mp + MpRegenPerSecond * Time.deltaTime);
            int after = ChargesAvailable;
            if (after != before)
            {
                LogChargeRegained(after);
                StateChanged?.Invoke();
            }
            else if (_mp >= _maxMp)
            {
                // Filling the final fraction completes no new charge, but the HUD still needs to see the pool reach full.
                StateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Ownership is refreshed, without forcing, before each attempt, so a just-bought or
        /// just-lost item counts for this press.
        /// </summary>
        public bool TryUseSpecialWeapon()
        {
            if (loadout == null)
            {
                return false;
            }

            RefreshOwnedProfile(false);
            if (_currentProfile == null)
            {
                if (logMissingProfile)
                {
                    Debug.Log($"No special weapon profile owned for level {activeLevel}.", this);
                }
                return false;
            }

            // Bruma spends no MP; it has its own gate list, which alone among the families also
            // refuses during a dash, and the lockout starts only after the effect accepts
            // activation.
            if (_currentProfile.Family == SpecialWeaponFamily.Bruma)
            {
                // An effect on the player, not a prefab: same lockout and state gates as the other families.
                if (!AbilityAuthorized
                    || Time.timeScale <= 0f
                    || IsDroneDeployed
                    || IsFlameBurning
                    || Time.time < _castLockoutUntil
                    || (_condition != null && _condition.CurrentState != CharacterStates.CharacterConditions.Normal)
                    || (_character != null && _character.MovementState.CurrentState == CharacterStates.MovementStates.Dashing))
                {
                    return false;
                }
                if (_bruma == null || !_bruma.TryActivate())
                {
                    return false;
                }
                _castLockoutUntil = Time.time + castLockoutSeconds;
                StateChanged?.Invoke();
                return true;
            }

            // Every family except Bruma needs a prefab; a missing one logs and spends nothing.
            if (_currentProfile.Prefab == null)
            {
                Debug.LogWarning($"Special weapon profile '{_currentProfile.DisplayName}' has no prefab.", loadout);
                return false;
            }

            switch (_currentProfile.Family)
            {
                // Flame by explicit case: it is the only family whose held prefab is not a projectile.
                case SpecialWeaponFamily.Fire:
                    return TryIgniteFlame(_currentProfile);
                case SpecialWeaponFamily.Bubble:
                case SpecialWeaponFamily.Drone:
                    return TryCastCharged(_currentProfile);
                default:
                    return TryCastLegacy(_currentProfile);
            }
        }

        // ============================================================
        // Flame family (WPN-004)
        // ============================================================

        /// <summary>Hold-to-channel start: needs one cast's worth of MP, then hands the firing loop to a SpecialFlameStream. MP drains while it burns.</summary>
        private bool TryIgniteFlame(SpecialWeaponProfile profile)
        {
            EnsurePoolInitialized();
            if (_flameStream != null
                || Time.time < _castLockoutUntil
                || _mp + MpEpsilon < MpCostToCast)
            {
                return false;
            }

            Vector2 direction = ResolveAimDirection();
            Vector3 origin = ResolveFlameOrigin(profile, direction);
            GameObject instance = Instantiate(profile.Prefab, origin, Quaternion.identity);
            SpecialFlameStream stream = instance.GetComponentInChildren<SpecialFlameStream>(true);
            if (stream == null)
            {
                Debug.LogWarning($"Flame prefab '{instance.name}' has no SpecialFlameStream.", instance);
                Destroy(instance);
                return false;
            }

            _flameStream = stream;
            // The minimum burn window starts at ignition, so a tap still burns for
            // FireMinBurnSeconds.
            _minBurnUntil = Time.time + Mathf.Max(0f, profile.FireMinBurnSeconds);
            _bruma?.EndEffect();
            _castLockoutUntil = Time.time + Mathf.Max(0f, castLockoutSeconds);
            _lastSpendTime = Time.time;
            stream.Initialize(BuildFlameData(profile), _character != null ? _character.gameObject : gameObject, direction, HandleFlameFinished);

            PlayAbilityStartFeedbacks();
            StateChanged?.Invoke();
            return true;
        }

        /// <summary>Per-frame flame maintenance: tracks the aim source and drains MP while burning.</summary>
        private void TickFlame()
        {
            if (_flameStream == null)
            {
                return;
            }

            SpecialWeaponProfile profile = _currentProfile;
            Vector2 direction = ResolveAimDirection();
            _flameStream.transform.position = ResolveFlameOrigin(profile, direction);
            _flameStream.SetDirection(direction);

            if (!_flameStream.IsBurning || profile == null)
            {
                return;
            }
            // Drain uses the Gland multiplier and is floored at MpEpsilon: 20 MP/s with the Gland
            // becomes 10 MP/s, or 0.2 MP on a 0.02 s frame.
            float drain = Mathf.Max(MpEpsilon, profile.MpDrainPerSecond * MpCostMultiplier);
            _mp = Mathf.Max(0f, _mp - drain * Time.deltaTime);
            // Running dry ends the channel regardless of the minimum burn; release ends it only
            // after the minimum burn window.
            if (_mp <= 0f)
            {
                ExtinguishFlame();
            }
            else if (!_specialButtonHeld && Time.time >= _minBurnUntil)
            {
                ExtinguishFlame();
            }
        }

        private Vector3 ResolveFlameOrigin(SpecialWeaponProfile profile, Vector2 direction)
        {
            Transform anchor = spawnPoint != null ? spawnPoint : transform;
            if (profile == null)
            {
                return anchor.position;
            }
            return anchor.position
                + (Vector3)(direction * profile.SpawnDistance)
                + profile.SpawnOffset;
        }

        /// <summary>
        /// Only asks the stream to stop; _flameStream stays set until HandleFlameFinished, so
        /// re-ignition waits for the stream to report it has finished.
        /// </summary>
        private void ExtinguishFlame()
        {
            if (_flameStream == null)
            {
                return;
            }
            _flameStream.Stop();
            StateChanged?.Invoke();
        }

        private void HandleFlameFinished(SpecialFlameStream stream)
        {
            // Ignores callbacks from any stream that is no longer the current one.
            if (_flameStream != stream)
            {
                return;
            }
            _flameStream = null;
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Clamps keep the numbers usable: range at least 0.5, damage tick at least 0.05 s, tip
        /// never narrower than the nozzle, and max damage never below min damage.
        /// </summary>
        private FlameCastData BuildFlameData(SpecialWeaponProfile profile)
        {
            ResolveCombatStats();
            float critChance = ResolvedCritChance;
            float critMultiplier = ResolvedCritMultiplier;

            return new FlameCastData
            {
                MinDamage = profile.MinDamage,
                MaxDamage = Mathf.Max(profile.MinDamage, profile.MaxDamage),
                CritChance = critChance,
                CritMultiplier = critMultiplier,
                Range = Mathf.Max(0.5f, profile.FireRange),
                NozzleWidth = Mathf.Max(0.05f, profile.FireNozzleWidth),
                TipWidth = Mathf.Max(profile.FireNozzleWidth, profile.FireTipWidth),
                DamageInterval = Mathf.Max(0.05f, profile.FireDamageInterval),
                ExtendDuration = Mathf.Max(MpEpsilon, profile.FireExtendDuration),
                RetractDuration = Mathf.Max(MpEpsilon, profile.FireRetractDuration),
                LightIntensity = profile.FireLightIntensity,
                LightRadius = profile.FireLightRadius,
                FlameMaterial = profile.FireMaterial,
                LoopClip = profile.FireLoopClip,
                TargetLayerMask = profile.OverrideTargetLayerMask ? profile.TargetLayerMask : defaultTargetLayerMask,
                ObstacleLayerMask = profile.FireObstacleMask
            };
        }

        /// <summary>
        /// Checks run in order: one drone set at a time, then the lockout, then cost with the
        /// MpEpsilon allowance. 19.995 MP against a cost of 20 passes, and MP is floored at 0 after
        /// the spend.
        /// </summary>
        private bool TryCastCharged(SpecialWeaponProfile profile)
        {
            EnsurePoolInitialized();
            bool isDrone = profile.Family == SpecialWeaponFamily.Drone;
            if (isDrone && IsDroneDeployed)
            {
                return false;
            }
            if (Time.time < _castLockoutUntil)
            {
                return false;
            }

            float cost = MpCostToCast;
            if (_mp + MpEpsilon < cost)
            {
                return false;
            }

            _mp = Mathf.Max(0f, _mp - cost);
            _bruma?.EndEffect();
            _castLockoutUntil = Time.time + Mathf.Max(0f, castLockoutSeconds);
            _lastSpendTime = Time.time;

            if (isDrone)
            {
                SpawnDrones(profile);
                // The hold is set only when at least one drone actually spawned, so a prefab
                // without a companion leaves regen running.
                _droneHoldsRegen = profile.HoldRechargeWhileDeployed && IsDroneDeployed;
            }
            else
            {
                SpawnBubble(profile);
            }

            PlayAbilityStartFeedbacks();
            StateChanged?.Invoke();
            return true;
        }

        /// <summary>One-shot tuning log for the charge pipeline, so the refill budget can be confirmed in a play test without a debugger: seconds from spend to refill against the expected value.</summary>
        private void LogChargeRegained(int currentCharges)
        {
            if (!logChargeTiming || _lastSpendTime < 0f)
            {
                return;
            }
            float observed = Time.time - _lastSpendTime;
            float expected = MpCostToCast / MpRegenPerSecond;
            _lastSpendTime = -1f;
            Debug.Log(
                $"[SpecialWeapons] Cast regained in {observed:0.00}s (expected {expected:0.00}s at tier {_currentProfile.Tier}). " +
                $"MP now {_mp:0.#}/{_maxMp:0.#} ({currentCharges} casts banked at {MpCostToCast:0.#} MP each). " +
                "Time spent in paused UI and with regen frozen is excluded from the expected value.",
                this);
        }

        /// <summary>
        /// Spends no MP, sets no lockout and raises no StateChanged; only the profile cooldown
        /// gates it.
        /// </summary>
        private bool TryCastLegacy(SpecialWeaponProfile profile)
        {
            if (Time.time < _nextUseTime)
            {
                return false;
            }

            SpawnProfile(profile);
            _nextUseTime = Time.time + Mathf.Max(0f, profile.Cooldown);
            PlayAbilityStartFeedbacks();
            return true;
        }

        // ============================================================
        // Drone family (WPN-006): spawns drone companions around the player.
        // ============================================================

        private void SpawnDrones(SpecialWeaponProfile profile)
        {
            DroneCastData data = BuildDroneData(profile);
            GameObject owner = _character != null ? _character.gameObject : gameObject;
            Transform anchor = spawnPoint != null ? spawnPoint : transform;

            int count = Mathf.Max(1, profile.SpawnCount);
            for (int index = 0; index < count; index++)
            {
                // Evenly space drones around a full circle so they sit on opposite sides instead of stacking on top of each other.
                float angle = count > 1 ? index / (float)count * 360f : 0f;
                Vector2 offset = Quaternion.Euler(0f, 0f, angle) * (Vector3)(Vector2.up * profile.DroneOrbitRadius);
                Vector3 spawnPosition = anchor.position + (Vector3)offset + profile.SpawnOffset;

                GameObject instance = Instantiate(profile.Prefab, spawnPosition, Quaternion.identity);
                SpecialDroneCompanion drone = instance.GetComponentInChildren<SpecialDroneCompanion>(true);
                if (drone == null)
                {
                    Debug.LogWarning($"Drone prefab '{instance.name}' has no SpecialDroneCompanion.", instance);
                    Destroy(instance);
                    continue;
                }

                _deployedDrones.Add(drone);
                drone.Initialize(data, owner, HandleDroneFinished);
            }
        }

        /// <summary>
        /// The leash radius is never below the orbit radius, and each timing or distance gets a
        /// small positive floor.
        /// </summary>
        private DroneCastData BuildDroneData(SpecialWeaponProfile profile)
        {
            ResolveCombatStats();
            float critChance = ResolvedCritChance;
            float critMultiplier = ResolvedCritMultiplier;

            return new DroneCastData
            {
                MinDamage = profile.MinDamage,
                MaxDamage = Mathf.Max(profile.MinDamage, profile.MaxDamage),
                CritChance = critChance,
                CritMultiplier = critMultiplier,
                CritChainsShot = profile.DroneCritChainsShot,
                Lifetime = Mathf.Max(1f, profile.DroneLifetime),
                SelfDestructWarning = Mathf.Max(0f, profile.DroneSelfDestructWarning),
                MaxHealth = Mathf.Max(1f, profile.DroneMaxHealth),
                DetectionRadius = Mathf.Max(0.5f, profile.DroneDetectionRadius),
                OrbitRadius = Mathf.Max(0.1f, profile.DroneOrbitRadius),
                LeashRadius = Mathf.Max(profile.DroneOrbitRadius, profile.DroneLeashRadius),
                StandoffDistance = Mathf.Max(0.1f, profile.DroneStandoffDistance),
                FollowSpeed = Mathf.Max(0.1f, profile.DroneFollowSpeed),
                FireInterval = Mathf.Max(0.05f, profile.DroneFireCooldown),
                FirstShotDelay = Mathf.Max(0f, profile.DroneFirstShotDelay),
                WindupDuration = Mathf.Max(0f, profile.DroneShotWindup),
                ShotTravelDuration = Mathf.Max(MpEpsilon, profile.DroneShotTravelDuration),
                MaxShotDistance = Mathf.Max(0.5f, profile.DroneShotMaxDistance),
                TargetLayerMask = profile.OverrideTargetLayerMask ? profile.TargetLayerMask : ResolveDroneTargetMask(profile),
                ObstacleLayerMask = profile.DroneShotObstacleMask
            };
        }

        private LayerMask ResolveDroneTargetMask(SpecialWeaponProfile profile)
        {
            // An empty profile mask means the profile did not choose one, so the shared default is
            // used.
            if (profile.DroneTargetLayerMask.value == 0)
            {
                return defaultTargetLayerMask;
            }
            return profile.DroneTargetLayerMask;
        }

        private void HandleDroneFinished(SpecialDroneCompanion drone)
        {
            // Regen and state listeners are released only when the last drone is gone.
            _deployedDrones.Remove(drone);
            if (_deployedDrones.Count > 0)
            {
                return;
            }

            // Regen resumes when the last drone is gone.
            _droneHoldsRegen = false;
            StateChanged?.Invoke();
        }

        private void RecallDeployedDrones()
        {
            // The list is copied and cleared before the deferred destroys, so later finished
            // callbacks from these drones find nothing to remove.
            SpecialDroneCompanion[] drones = _deployedDrones.ToArray();
            _deployedDrones.Clear();
            _droneHoldsRegen = false;
            for (int index = 0; index < drones.Length; index++)
            {
                if (drones[index] != null)
                {
                    Destroy(drones[index].gameObject);
                }
            }
        }

        // ============================================================
        // Bubble family (WPN-005): a bubble that carries a limited number of hits before popping.
        // ============================================================

        /// <summary>Spawns one bubble along the aim direction.</summary>
        private void SpawnBubble(SpecialWeaponProfile profile)
        {
            _bruma?.EndEffect();
            Vector2 direction = ResolveAimDirection();
            Transform anchor = spawnPoint != null ? spawnPoint : transform;
            Vector3 spawnPosition = anchor.position
                + (Vector3)(direction * profile.SpawnDistance)
                + profile.SpawnOffset;

            GameObject instance = Instantiate(profile.Prefab, spawnPosition, Quaternion.identity);
            SpecialBubbleProjectile bubble = instance.GetComponentInChildren<SpecialBubbleProjectile>(true);
            if (bubble == null)
            {
                Debug.LogWarning($"Bubble prefab '{instance.name}' has no SpecialBubbleProjectile.", instance);
                Destroy(instance, Mathf.Max(0.1f, profile.Lifetime));
                return;
            }
            bubble.Initialize(BuildBubbleData(profile), _character != null ? _character.gameObject : gameObject, direction);
        }

        /// <summary>
        /// Max damage and max scale are kept at or above their minimums, and lifetime and seek
        /// radius are floored at 0.5.
        /// </summary>
        private BubbleCastData BuildBubbleData(SpecialWeaponProfile profile)
        {
            ResolveCombatStats();
            float critChance = ResolvedCritChance;
            float critMultiplier = ResolvedCritMultiplier;

            return new BubbleCastData
            {
                MinDamage = profile.MinDamage,
                MaxDamage = Mathf.Max(profile.MinDamage, profile.MaxDamage),
                CritChance = critChance,
                CritMultiplier = critMultiplier,
                MinHits = Mathf.Max(1, profile.MinHitsPerBubble),
                MaxHits = Mathf.Max(profile.MinHitsPerBubble, profile.MaxHitsPerBubble),
                MinScale = profile.BubbleMinScale,
                MaxScale = Mathf.Max(profile.BubbleMinScale, profile.BubbleMaxScale),
                Lifetime = Mathf.Max(0.5f, profile.Lifetime),
                SeekRadius = Mathf.Max(0.5f, profile.SeekRadius),
                TargetLayerMask = profile.OverrideTargetLayerMask ? profile.TargetLayerMask : defaultTargetLayerMask
            };
        }

        // ============================================================
        // Ownership
        // ============================================================

        private void RefreshOwnedProfile(bool force)
        {
            // The timer is rescheduled first, so even an early return waits a full interval before
            // the next periodic try.
            _nextOwnershipRefresh = Time.time + Mathf.Max(0.05f, ownershipRefreshInterval);
            if (loadout == null)
            {
                return;
            }

            ResolveInventory();
            if (_mainInventory == null && _keyInventory == null)
            {
                return;
            }

            // The Gland, the stored selection and the per-family cache are refreshed before
            // choosing, since each can change the outcome or force a notification.
            bool passiveChanged = RefreshPassiveKeyItemOwnership();
            LoadSelectedFamily();
            int level = restrictToActiveLevel ? activeLevel : -1;
            bool ownershipChanged = RefreshOwnedFamilyProfiles(level);
            SpecialWeaponProfile profile = null;
            // The selected family's tier is preferred; otherwise the highest tier of any family is
            // used. A selected Drone with no drone items left, while Fire tier 2 is owned, falls
            // back to Fire and clears the stored selection.
            if (!_selectedFamily.HasValue || !TryGetHighestOwnedProfileAcrossInventories(level, _selectedFamily.Value, out profile))
            {
                TryGetHighestOwnedProfileAcrossInventories(level, out profile);
                // A stale selection for a family whose items are not present must not keep serving a profile nobody can access: fall back to the ordinary highest-tier-with-no-selection state instead.
                if (_selectedFamily.HasValue && (profile != null || _currentProfile != null))
                {
                    _selectedFamily = null;
                    SpecialWeaponSelectionState.ClearSelection();
                }
            }

            // Unforced refreshes with nothing changed stop here, so the periodic poll fires
            // StateChanged only on real changes.
            if (!force && profile == _currentProfile && !ownershipChanged && !passiveChanged)
            {
                return;
            }

            bool wasUnlocked = _currentProfile != null;
            // A live flame is stopped when the profile changes, since TickFlame would otherwise
            // drain and aim using the new profile.
            if (profile != _currentProfile && _flameStream != null)
            {
                ExtinguishFlame();
            }
            _currentProfile = profile;

            // The pool itself is never reset: buying a higher tier keeps whatever was banked. The first unlock fills the pool.
            if (!wasUnlocked && _currentProfile != null)
            {
                EnsurePoolInitialized();
                _mp = _maxMp;
            }
            StateChanged?.Invoke();
        }

        /// <summary>Re-reads the Gland key item, so equipping/unequipping it takes effect without waiting for a level reload. Reports a change only when ownership flipped.</summary>
        private bool RefreshPassiveKeyItemOwnership()
        {
            bool owned = (_keyInventory != null) && _keyInventory.GetQuantity(ArcaneGlandItemId) > 0;
            if (owned == _arcaneGlandOwned)
            {
                return false;
            }
            _arcaneGlandOwned = owned;
            return true;
        }

        /// <summary>
        /// Compares object references per family slot; any slot that moves, including to null,
        /// reports a change.
        /// </summary>
        private bool RefreshOwnedFamilyProfiles(int level)
        {
            bool changed = false;
            foreach (SpecialWeaponFamily family in System.Enum.GetValues(typeof(SpecialWeaponFamily)))
            {
                TryGetHighestOwnedProfileAcrossInventories(level, family, out SpecialWeaponProfile profile);
                int familyIndex = (int)family;
                if (familyIndex >= 0 && familyIndex < _ownedFamilyProfiles.Length && _ownedFamilyProfiles[familyIndex] != profile)
                {
                    _ownedFamilyProfiles[familyIndex] = profile;
                    changed = true;
                }
            }
            return changed;
        }

        private void LoadSelectedFamily()
        {
            if (_selectionLoaded)
            {
                return;
            }
            _selectionLoaded = true;
            // With no stored choice the selection is null, and RefreshOwnedProfile uses the
            // highest tier of any family.
            _selectedFamily = SpecialWeaponSelectionState.TryGetSelectedFamily(out SpecialWeaponFamily family)
                ? family
                : (SpecialWeaponFamily?)null;
        }

        /// <summary>
        /// Ends Bruma and drops pending input before the flame, so a held button cannot reignite
        /// during death.
        /// </summary>
        protected override void OnDeath()
        {
            base.OnDeath();
            _bruma?.EndEffect();
            ClearPendingSpecialWeaponInput();
            // A death still releases the flame's light, loop and damage pass.
            ExtinguishFlame();
        }

        public override void ResetAbility()
        {
            base.ResetAbility();
            _bruma?.EndEffect();
            ClearPendingSpecialWeaponInput();
        }

        /// <summary>
        /// Besides clearing the held flag, the Dash path calls ConsumeSpecialWeaponPress so a press
        /// pending there is discarded.
        /// </summary>
        private void ClearPendingSpecialWeaponInput()
        {
            _specialButtonHeld = false;
            if (inputButton != SpecialWeaponInputButton.Dash)
            {
                return;
            }
            var manager = _inputManager as FuryInputSystemManagerExtended;
            manager?.ConsumeSpecialWeaponPress();
        }

        /// <summary>
        /// The flame object is destroyed outright rather than stopped, because a disabled ability
        /// no longer ticks and so would never see the finished callback.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            _bruma?.EndEffect();
            ClearPendingSpecialWeaponInput();
            // A live flame must not outlive the component: that would orphan its light, loop and damage pass.
            if (_flameStream != null)
            {
                Destroy(_flameStream.gameObject);
                _flameStream = null;
            }
            _specialButtonHeld = false;
        }

        /// <summary>
        /// Runs on many calls. Only missing inventories are looked up, the legacy migration is
        /// guarded by its flag, and the Bruma migration is invoked every time.
        /// </summary>
        private void ResolveInventory()
        {
            if (_character == null)
            {
                return;
            }

            if (_mainInventory == null)
            {
                _mainInventory = Inventory.FindInventory(mainInventoryName, _character.PlayerID);
            }
            if (_keyInventory == null)
            {
                _keyInventory = Inventory.FindInventory(keyInventoryName, _character.PlayerID);
            }
            MigrateLegacySpecialWeaponsToKeyInventory();
            BrumaSeedMigration.TryMigrate(_character, _mainInventory, _keyInventory);
        }

        /// <summary>
        /// Queries the main and the key inventory separately and keeps the higher tier, so either
        /// inventory can unlock a weapon.
        /// </summary>
        private bool TryGetHighestOwnedProfileAcrossInventories(int level, out SpecialWeaponProfile profile)
        {
            if (loadout == null)
            {
                profile = null;
                return false;
            }

            loadout.TryGetHighestOwnedProfile(_mainInventory, level, out SpecialWeaponProfile mainProfile);
            loadout.TryGetHighestOwnedProfile(_keyInventory, level, out SpecialWeaponProfile keyProfile);
            profile = ChooseHighestTier(mainProfile, keyProfile);
            return profile != null;
        }

        private bool TryGetHighestOwnedProfileAcrossInventories(int level, SpecialWeaponFamily family, out SpecialWeaponProfile profile)
        {
            if (loadout == null)
            {
                profile = null;
                return false;
            }

            loadout.TryGetHighestOwnedProfile(_mainInventory, level, family, out SpecialWeaponProfile mainProfile);
            loadout.TryGetHighestOwnedProfile(_keyInventory, level, family, out SpecialWeaponProfile keyProfile);
            profile = ChooseHighestTier(mainProfile, keyProfile);
            return profile != null;
        }

        /// <summary>
        /// Null loses to any profile, and on a tie the first (main) wins: main tier 2 against key
        /// tier 3 gives key.
        /// </summary>
        private static SpecialWeaponProfile ChooseHighestTier(SpecialWeaponProfile first, SpecialWeaponProfile second)
        {
            if (first == null)
            {
                return second;
            }
            if (second == null)
            {
                return first;
            }
            return second.Tier > first.Tier ? second : first;
        }

        /// <summary>
        /// Each owned unlock item is copied once into the key inventory if absent, then every copy
        /// is removed from main. Main holding 2 and key holding none ends as key 1 and main 0. A
        /// failed add leaves the item in main and clears the flag for a retry.
        /// </summary>
        private void MigrateLegacySpecialWeaponsToKeyInventory()
        {
            if (_legacyInventoryMigrationComplete || loadout == null || _mainInventory == null || _keyInventory == null)
            {
                return;
            }

            _legacyInventoryMigrationComplete = true;
            bool keyInventoryChanged = false;
            foreach (SpecialWeaponProfile profile in loadout.Profiles)
            {
                InventoryItem item = profile?.UnlockItem;
                if (item == null || _mainInventory.GetQuantity(item.ItemID) <= 0)
                {
                    continue;
                }

                bool alreadyInKeyInventory = _keyInventory.GetQuantity(item.ItemID) > 0;
                if (!alreadyInKeyInventory && !_keyInventory.AddItem(item, 1))
                {
                    _legacyInventoryMigrationComplete = false;
                    continue;
                }
                if (!alreadyInKeyInventory)
                {
                    keyInventoryChanged = true;
                }

                int ownedInMainInventory = _mainInventory.GetQuantity(item.ItemID);
                if (ownedInMainInventory > 0 && _mainInventory.RemoveItemByID(item.ItemID, ownedInMainInventory))
                {
                    keyInventoryChanged = true;
                }
            }
            if (keyInventoryChanged)
            {
                // Inventories are committed only when the key inventory gained an item or main
                // lost one.
                LevelTransitionPersistenceRoutine.CommitGameplayInventories();
            }
        }

        private void ResolveCombatStats()
        {
            // Cached once found; while no battle component exists the lookup runs again on each
            // cast.
            if (_characterBattle != null)
            {
                return;
            }

            _characterBattle = _character != null ? _character.FindAbility<CharacterBattle>() : null;
            if (_characterBattle == null)
            {
                GameObject target = _character != null ? _character.gameObject : gameObject;
                _characterBattle = target.GetComponentInChildren<CharacterBattle>(true);
            }
        }

        private float ResolvedCritChance => _characterBattle != null ? _characterBattle.CritChance : 0f;

        /// <summary>
        /// Without a battle component casts never crit: chance 0 and multiplier 1. The multiplier
        /// is floored at 1 so a crit never weakens a hit.
        /// </summary>
        private float ResolvedCritMultiplier => _characterBattle != null ? Mathf.Max(1f, _characterBattle.CritMultiplier) : 1f;

        // ============================================================
        // Input
        // ============================================================

        private bool WasSpecialButtonPressed()
        {
            // The consume call runs before the desktop key is checked, so a pending Dash press is
            // cleared even on a frame the key fires.
            bool usesDashAction = inputButton == SpecialWeaponInputButton.Dash && _inputManager is FuryInputSystemManagerExtended;
            bool consumedInputSystemPress = usesDashAction && ((FuryInputSystemManagerExtended)_inputManager).ConsumeSpecialWeaponPress();

            // Desktop shortcut.
            if (desktopKey != KeyCode.None && FuryInput.WasPressed(FuryInputAction.SpecialWeapon, desktopKey))
            {
                return true;
            }
            if (usesDashAction)
            {
                return consumedInputSystemPress;
            }

            // Other buttons count only on the frame the state is ButtonDown, so holding does not
            // repeat casts.
            MMInput.IMButton button = ResolveInputButton();
            return button != null && button.State.CurrentState == MMInput.ButtonStates.ButtonDown;
        }

        private bool IsSpecialButtonHeld()
        {
            if (desktopKey != KeyCode.None && FuryInput.IsHeld(FuryInputAction.SpecialWeapon, desktopKey))
            {
                return true;
            }
            // The held test reads the button state even on the Dash path, so the flame's hold uses
            // the same button as the press.
            MMInput.IMButton button = ResolveInputButton();
            if (button == null)
            {
                return false;
            }
            MMInput.ButtonStates state = button.State.CurrentState;
            return state == MMInput.ButtonStates.ButtonDown || state == MMInput.ButtonStates.ButtonPressed;
        }

        private MMInput.IMButton ResolveInputButton()
        {
            if (_inputManager == null)
            {
                return null;
            }

            // Any value not listed, Dash included, maps to the dash button.
            return inputButton switch
            {
                SpecialWeaponInputButton.Shoot => _inputManager.ShootButton,
                SpecialWeaponInputButton.SecondaryShoot => _inputManager.SecondaryShootButton,
                SpecialWeaponInputButton.Interact => _inputManager.InteractButton,
                SpecialWeaponInputButton.Reload => _inputManager.ReloadButton,
                _ => _inputManager.DashButton
            };
        }

        // ============================================================
        // Projectile family (legacy)
        // ============================================================

        /// <summary>Fallback for families without a dedicated model: spawns projectiles on the profile's own cooldown.</summary>
        private void SpawnProfile(SpecialWeaponProfile profile)
        {
            _bruma?.EndEffect();
            Vector2 direction = ResolveAimDirection();
            int count = Mathf.Max(1, profile.SpawnCount);
            float spread = count > 1 ? profile.SpreadAngle : 0f;

            for (int index = 0; index < count; index++)
            {
                float angle = count > 1
                    ? Mathf.Lerp(-spread * 0.5f, spread * 0.5f, index / (float)(count - 1))
                    : 0f;
                Vector2 projectileDirection = Quaternion.Euler(0f, 0f, angle) * direction;
                SpawnOne(profile, projectileDirection.normalized);
            }
        }

        private void SpawnOne(SpecialWeaponProfile profile, Vector2 direction)
        {
            Transform anchor = spawnPoint != null ? spawnPoint : transform;
            Vector3 spawnPosition = anchor.position
                + (Vector3)(direction * profile.SpawnDistance)
                + profile.SpawnOffset;
            // Rotates the prefab's right axis onto the aim direction.
            Quaternion rotation = Quaternion.FromToRotation(Vector3.right, (Vector3)direction);
            Transform parent = profile.ParentToCaster ? transform : null;
            GameObject instance = Instantiate(profile.Prefab, spawnPosition, rotation, parent);

            ConfigureDamage(instance, profile, direction);
            ConfigureProjectile(instance, direction, rotation);

            // A lifetime of zero or less leaves the instance alive and its removal up to the
            // prefab.
            if (profile.Lifetime > 0f)
            {
                Destroy(instance, profile.Lifetime);
            }
        }

        /// <summary>
        /// Every DamageOnTouch on the instance, inactive ones included, gets the caster as owner
        /// and the profile's damage and knockback direction; the target mask is changed only when
        /// the profile overrides it.
        /// </summary>
        private void ConfigureDamage(GameObject instance, SpecialWeaponProfile profile, Vector2 direction)
        {
            DamageOnTouch[] damageOnTouches = instance.GetComponentsInChildren<DamageOnTouch>(true);
            for (int index = 0; index < damageOnTouches.Length; index++)
            {
                DamageOnTouch damageOnTouch = damageOnTouches[index];
                if (damageOnTouch == null)
                {
                    continue;
                }
                damageOnTouch.Owner = _character != null ? _character.gameObject : gameObject;
                damageOnTouch.MinDamageCaused = profile.MinDamage;
                damageOnTouch.MaxDamageCaused = Mathf.Max(profile.MinDamage, profile.MaxDamage);
                damageOnTouch.InvincibilityDuration = Mathf.Max(0f, profile.InvincibilityDuration);
                damageOnTouch.RepeatDamageOverTime = profile.RepeatDamageOverTime;
                damageOnTouch.AmountOfRepeats = Mathf.Max(1, profile.AmountOfRepeats);
                damageOnTouch.DurationBetweenRepeats = Mathf.Max(0.01f, profile.DurationBetweenRepeats);
                damageOnTouch.DamageDirectionMode = DamageOnTouch.DamageDirections.BasedOnScriptDirection;
                damageOnTouch.SetKnockbackScriptDirection(direction);
                if (profile.OverrideTargetLayerMask)
                {
                    damageOnTouch.TargetLayerMask = profile.TargetLayerMask;
                }
            }

            // A radius of zero or less keeps the prefab's own circle collider sizes.
            if (profile.HitboxRadius <= 0f)
            {
                return;
            }
            CircleCollider2D[] circleColliders = instance.GetComponentsInChildren<CircleCollider2D>(true);
            for (int index = 0; index < circleColliders.Length; index++)
            {
                circleColliders[index].radius = profile.HitboxRadius;
            }
        }

        private void ConfigureProjectile(GameObject instance, Vector2 direction, Quaternion rotation)
        {
            Projectile[] projectiles = instance.GetComponentsInChildren<Projectile>(true);
            for (int index = 0; index < projectiles.Length; index++)
            {
                Projectile projectile = projectiles[index];
                if (projectile == null)
                {
                    continue;
                }
                projectile.SetOwner(_character != null ? _character.gameObject : gameObject);
                // The last argument is true when aiming right or straight up or down, since x >= 0
                // includes zero.
                projectile.SetDirection(direction, rotation, direction.x >= 0f);
            }
        }

        private Vector2 ResolveAimDirection()
        {
            if (_inputManager != null)
            {
                // sqrMagnitude over MpEpsilon means a stick length above 0.1 counts as aiming.
                if (useSecondaryMovementForDirection && _inputManager.SecondaryMovement.sqrMagnitude > MpEpsilon)
                {
                    return _inputManager.SecondaryMovement.normalized;
                }

                if (usePrimaryMovementForDirection && _inputManager.PrimaryMovement.sqrMagnitude > MpEpsilon)
                {
                    return _inputManager.PrimaryMovement.normalized;
                }

                if (_inputManager.LastNonNullPrimaryMovement.sqrMagnitude > MpEpsilon)
                {
                    return _inputManager.LastNonNullPrimaryMovement.normalized;
                }
            }

            // Facing East, or any facing not listed, falls through to right.
            if (_orientation2D != null)
            {
                switch (_orientation2D.CurrentFacingDirection)
                {
                    case Character.FacingDirections.North:
                        return Vector2.up;
                    case Character.FacingDirections.South:
                        return Vector2.down;
                    case Character.FacingDirections.West:
                        return Vector2.left;
                }
            }

            return Vector2.right;
        }

        /// <summary>
        /// Drives ResolveInputButton; Dash is the serialized default and also the fallback mapping.
        /// </summary>
        private enum SpecialWeaponInputButton
        {
            SecondaryShoot,
            Shoot,
            Dash,
            Interact,
            Reload
        }
    }
}
