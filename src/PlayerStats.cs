/*
 * Combines equipment stats (weapon, shoes, armor, attack speed) with permanent upgrade bonuses and
 * pushes the sums into the character's battle, run, health and weapon components. Awake resolves
 * the components, loads the serialized fallback values and reads the bonuses. Start records the
 * health baseline, applies everything and then reads the equipped weapon from the inventory. After
 * that, setters, inventory events, upgrade events and weapon-change callbacks each recompute the
 * affected effective value and reapply it. Health is always rebuilt from the captured baseline
 * plus the bonus. Weapon timing is always rebuilt from a stored base time, so repeated application
 * never compounds.
 */
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerStats : MonoBehaviour, MMEventListener<PermanentStatUpgradeEvent>, MMEventListener<MMInventoryEvent>
{
    [Header("Defaults")]
    [SerializeField] private float fallbackBaseStrength;
    [SerializeField] private float fallbackBaseRunSpeed;
    [SerializeField] private float fallbackBaseArmor;
    /// <summary>
    /// Used as the equipped multiplier until a weapon profile or setter replaces it.
    /// </summary>
    [SerializeField] private float fallbackBaseAttackSpeedMultiplier = 1f;
    /// <summary>
    /// When set, running is switched off while no shoes are equipped; see ApplySpeed.
    /// </summary>
    [SerializeField] private bool disableRunWhenNoShoes;

    private Character _character;
    private CharacterBattle _characterBattle;
    private CharacterHandleWeapon _characterHandleWeapon;
    private CharacterRun _characterRun;
    private Health _health;
    private CharacterHealth _characterHealth;
    private PlayerRunAnimationSpeedController _runAnimationSpeedController;

    /// <summary>
    /// Max and initial health read once before any bonus is applied, so bonuses are added to these
    /// numbers instead of stacking on already-boosted values.
    /// </summary>
    private bool _healthBaselineCaptured;
    /// <summary>
    /// Set once any weapon profile is applied; it switches strength to the full combat-stats path
    /// and enables the melee damage-range update.
    /// </summary>
    private bool _hasWeaponCombatProfile;
    private float _baseMaximumHealth;
    private float _baseInitialHealth;
    /// <summary>
    /// Bonus that ApplyMaxHealth last applied; the difference from the current bonus is the amount
    /// used to refill current health.
    /// </summary>
    private float _lastAppliedMaxHealthBonus;
    /// <summary>
    /// Blocks a nested RefreshEquippedWeaponProfile while one is already applying a profile.
    /// </summary>
    private bool _isRefreshingEquippedWeaponProfile;

    [Header("Inventory")]
    [SerializeField] private string weaponEquipmentInventoryName = "KoalaWeaponInventory";

    [Header("Health")]
    [SerializeField] private bool refillNewMaxHealthAmount = true;

    public float WeaponStrength { get; private set; }
    public float ShoeRunSpeed { get; private set; }
    public float ShoeRunAnimationSpeedMultiplier { get; private set; } = 1f;
    public int ShoeLevel { get; private set; }
    public float EquippedArmor { get; private set; }
    public float EquippedAttackSpeedMultiplier { get; private set; } = 1f;
    public float EquippedCombatAttackDelayMultiplier { get; private set; } = 1f;
    public float EquippedDamageVariance { get; private set; }
    public float EquippedCritChance { get; private set; }
    public float EquippedCritMultiplier { get; private set; } = 1f;
    public float PermanentStrengthBonus { get; private set; }
    public float PermanentSpeedBonus { get; private set; }
    public float PermanentMaxHealthBonus { get; private set; }
    public float PermanentArmorBonus { get; private set; }
    public float PermanentAttackSpeedBonus { get; private set; }
    public float EffectiveStrength => WeaponStrength + PermanentStrengthBonus;
    public float EffectiveRunSpeed => ShoeRunSpeed + PermanentSpeedBonus;
    public float EffectiveArmor => EquippedArmor + PermanentArmorBonus;
    /// <summary>
    /// Floored at 0.01 because ApplyAttackSpeed divides by it; for example equipped 1 with bonus
    /// -1.5 gives -0.5, which becomes 0.01 and makes uses 100 times slower instead of dividing by
    /// zero or a negative.
    /// </summary>
    public float EffectiveAttackSpeedMultiplier => Mathf.Max(0.01f, EquippedAttackSpeedMultiplier + PermanentAttackSpeedBonus);

    private void Awake()
    {
        ResolveComponents();
        // Unity also calls a method named Reset in the editor when the component is added or
        // reset.
        Reset();
        // Only reads the bonuses; Start's ApplyAll pushes them to the components.
        RefreshPermanentBonuses();
    }

    private void Start()
    {
        CaptureHealthBaseline();
        // ApplyAll runs after the baseline is captured, so the first ApplyMaxHealth adds the bonus
        // to unboosted values.
        ApplyAll();
        RefreshEquippedWeaponProfile();
    }

    private void OnEnable()
    {
        this.MMEventStartListening<PermanentStatUpgradeEvent>();
        this.MMEventStartListening<MMInventoryEvent>();
        // Awake has usually resolved these already; ResolveComponents fills only references that
        // are still null, so the weapon-change subscription below has a target.
        ResolveComponents();
        SubscribeWeaponChange();
    }

    private void OnDisable()
    {
        this.MMEventStopListening<PermanentStatUpgradeEvent>();
        this.MMEventStopListening<MMInventoryEvent>();
        UnsubscribeWeaponChange();
    }

    public void SetWeaponStrength(float strength)
    {
        WeaponStrength = strength;
        ApplyStrength();
    }

    public void SetWeaponCombatProfile(
        float strength,
        float damageVariance,
        float critChance,
        float critMultiplier,
        float attackSpeedMultiplier,
        float combatAttackDelayMultiplier = 1f)
    {
        WeaponStrength = strength;
        // Variance and crit chance are limited to 0..1, the crit multiplier to at least 1, and the
        // speed and delay multipliers to at least 0.01; for example critMultiplier 0.5 becomes 1.
        EquippedDamageVariance = Mathf.Clamp01(damageVariance);
        EquippedCritChance = Mathf.Clamp01(critChance);
        EquippedCritMultiplier = Mathf.Max(1f, critMultiplier);
        EquippedAttackSpeedMultiplier = Mathf.Max(0.01f, attackSpeedMultiplier);
        EquippedCombatAttackDelayMultiplier = Mathf.Max(0.01f, combatAttackDelayMultiplier);
        _hasWeaponCombatProfile = true;
        ApplyStrength();
        ApplyAttackSpeed();
    }

    public void SetShoeSpeed(float runSpeed, float runAnimationSpeedMultiplier, int shoeLevel)
    {
        // Negative inputs become zero.
        ShoeRunSpeed = Mathf.Max(0f, runSpeed);
        ShoeRunAnimationSpeedMultiplier = Mathf.Max(0f, runAnimationSpeedMultiplier);
        ShoeLevel = Mathf.Max(0, shoeLevel);
        ApplySpeed();
    }

    public void ClearShoeSpeed()
    {
        // Restores the serialized fallback speed rather than zero, so whether running stays
        // allowed depends on that value in ApplySpeed.
        ShoeRunSpeed = fallbackBaseRunSpeed;
        ShoeRunAnimationSpeedMultiplier = 1f;
        ShoeLevel = 0;
        ApplySpeed();
    }

    public void SetEquippedArmor(float armor)
    {
        EquippedArmor = armor;
        ApplyArmor();
    }

    public void SetEquippedAttackSpeedMultiplier(float attackSpeedMultiplier)
    {
        EquippedAttackSpeedMultiplier = Mathf.Max(0.01f, attackSpeedMultiplier);
        ApplyAttackSpeed();
    }

    /// <summary>
    /// Only updates the cached values; callers must run ApplyAll afterwards for components to
    /// change, as the upgrade event handler does.
    /// </summary>
    public void RefreshPermanentBonuses()
    {
        PermanentStrengthBonus = PermanentStatUpgradeState.GetBonus(PlayerStatType.Strength);
        PermanentSpeedBonus = PermanentStatUpgradeState.GetBonus(PlayerStatType.Speed);
        PermanentMaxHealthBonus = PermanentStatUpgradeState.GetBonus(PlayerStatType.MaxHealth);
        PermanentArmorBonus = PermanentStatUpgradeState.GetBonus(PlayerStatType.Armor);
        PermanentAttackSpeedBonus = PermanentStatUpgradeState.GetBonus(PlayerStatType.AttackSpeed);
    }

    public float GetPermanentBonus(PlayerStatType statType)
    {
        switch (statType)
        {
            case PlayerStatType.Strength:
                return PermanentStrengthBonus;

            case PlayerStatType.Speed:
                return PermanentSpeedBonus;

            case PlayerStatType.MaxHealth:
                return PermanentMaxHealthBonus;

            case PlayerStatType.Armor:
                return PermanentArmorBonus;

            case PlayerStatType.AttackSpeed:
                return PermanentAttackSpeedBonus;

            // Stat types with no cached field here, such as MaxMana, report zero.
            default:
                return 0f;
        }
    }

    public void ApplyAll()
    {
        ResolveComponents();
        ApplyStrength();
        ApplySpeed();
        ApplyArmor();
        ApplyAttackSpeed();
        ApplyMaxHealth();
    }

    public void OnMMEvent(PermanentStatUpgradeEvent upgradeEvent)
    {
        RefreshPermanentBonuses();
        ApplyAll();
    }

    public void OnMMEvent(MMInventoryEvent inventoryEvent)
    {
        // Only a loaded inventory or an equipped item can change the weapon; every other inventory
        // event is ignored.
        if (inventoryEvent.InventoryEventType != MMInventoryEventType.InventoryLoaded &&
            inventoryEvent.InventoryEventType != MMInventoryEventType.ItemEquipped)
        {
            return;
        }

        ResolveComponents();
        // Events with an empty PlayerID reach every listener. Events for another player are
        // dropped, but when no Character was found the ID check is skipped.
        if (_character != null &&
            !string.IsNullOrEmpty(inventoryEvent.PlayerID) &&
            inventoryEvent.PlayerID != _character.PlayerID)
        {
            return;
        }

        // An equipped weapon supplies its stats directly. Any other equip, or an inventory load,
        // rescans the weapon inventory for its first weapon.
        if (inventoryEvent.EventItem is WeaponInventory weapon)
        {
            SetWeaponCombatProfile(
                weapon.strength,
                weapon.damageVariance,
                weapon.critChance,
                weapon.critMultiplier,
                weapon.attackSpeedMultiplier,
                weapon.combatAttackDelayMultiplier);
            return;
        }

        RefreshEquippedWeaponProfile();
    }

    private void ResolveComponents()
    {
        // Each reference is looked up only while null. The Character goes first because the later
        // fallbacks use it.
        if (_character == null)
        {
            _character = GetComponent<Character>();
        }

        if (_characterBattle == null)
        {
            _characterBattle = GetComponent<CharacterBattle>();
        }

        if (_characterHandleWeapon == null)
        {
            _characterHandleWeapon = GetComponent<CharacterHandleWeapon>();
            if (_characterHandleWeapon == null && _character != null)
            {
                // When the ability is not on this GameObject, the Character's ability search is
                // used.
                _characterHandleWeapon = _character.FindAbility<CharacterHandleWeapon>();
            }
        }

        if (_characterRun == null)
        {
            _characterRun = GetComponent<CharacterRun>();
            if (_characterRun == null && _character != null)
            {
                _characterRun = _character.FindAbility<CharacterRun>();
            }
        }

        if (_health == null)
        {
            // Prefers the Character's own health reference and otherwise takes the first Health in
            // this object or its children.
            _health = _character != null && _character.CharacterHealth != null
                ? _character.CharacterHealth
                : GetComponentInChildren<Health>();
        }

        if (_characterHealth == null)
        {
            _characterHealth = GetComponent<CharacterHealth>();
        }

        if (_runAnimationSpeedController == null)
        {
            _runAnimationSpeedController = GetComponent<PlayerRunAnimationSpeedController>();
        }
    }

    private void CaptureHealthBaseline()
    {
        // Runs once. If no Health is found yet, the flag stays false and ApplyMaxHealth retries on
        // its next call.
        if (_healthBaselineCaptured)
        {
            return;
        }

        ResolveComponents();
        Health targetHealth = ResolveTargetHealth();
        if (targetHealth == null)
        {
            return;
        }

        _baseMaximumHealth = targetHealth.MaximumHealth;
        _baseInitialHealth = targetHealth.InitialHealth;
        _healthBaselineCaptured = true;
    }

    private Health ResolveTargetHealth()
    {
        if (_health == null)
        {
            return null;
        }

        // Health that delegates to a master Health is redirected there, so the baseline and
        // changes land on the component that holds the real values.
        return _health.MasterHealth != null
            ? _health.MasterHealth
            : _health;
    }

    private void ApplyStrength()
    {
        if (_characterBattle != null)
        {
            // With a weapon profile, variance and crit go to the battle component along with
            // strength; before any profile, only the damage amount is changed.
            if (_hasWeaponCombatProfile)
            {
                _characterBattle.ApplyWeaponCombatStats(
                    EffectiveStrength,
                    EquippedDamageVariance,
                    EquippedCritChance,
                    EquippedCritMultiplier);
            }
            else
            {
                _characterBattle.ChangeDamageDoneByWeapon(EffectiveStrength);
            }
        }

        // Called on both paths; it returns early when there is no weapon profile.
        ApplyWeaponDamageProfile();
    }

    private void ApplySpeed()
    {
        if (_characterRun == null)
        {
            return;
        }

        _characterRun.RunSpeed = EffectiveRunSpeed;

        // Running is blocked only when the option is set and no shoe is equipped. It checks shoe
        // speed rather than effective speed, so a permanent speed bonus alone does not unlock
        // running.
        if (disableRunWhenNoShoes && ShoeLevel <= 0 && Mathf.Approximately(ShoeRunSpeed, 0f))
        {
            _characterRun.AbilityPermitted = false;
        }
        else if (ShoeLevel > 0 || EffectiveRunSpeed > 0f)
        {
            _characterRun.AbilityPermitted = true;
        }

        if (_runAnimationSpeedController != null)
        {
            _runAnimationSpeedController.SetRunAnimationSpeed(ShoeRunAnimationSpeedMultiplier);
        }
    }

    private void ApplyArmor()
    {
        if (_characterHealth != null)
        {
            _characterHealth.ChangeArmorValue(EffectiveArmor);
        }
    }

    private void ApplyAttackSpeed()
    {
        if (_characterBattle != null)
        {
            // Uses the equipped delay multiplier as is; permanent attack-speed bonuses affect only
            // TimeBetweenUses below.
            _characterBattle.SetCombatAttackAvailabilityDelayMultiplier(
                EquippedCombatAttackDelayMultiplier);
        }

        Weapon weapon = ResolveCurrentWeapon();
        if (weapon == null)
        {
            return;
        }

        // Includes inactive children, so every weapon component under the current weapon is
        // retimed.
        Weapon[] weaponComponents = weapon.GetComponentsInChildren<Weapon>(true);
        for (int i = 0; i < weaponComponents.Length; i++)
        {
            Weapon currentWeaponComponent = weaponComponents[i];
            if (currentWeaponComponent == null)
            {
                continue;
            }

            WeaponAttackSpeedRuntimeStats stats =
                currentWeaponComponent.GetComponent<WeaponAttackSpeedRuntimeStats>();
            // On first sight of a weapon component, its original TimeBetweenUses is stored. Every
            // later call divides that stored base, so the effect does not compound; for example
            // base 0.5 with multiplier 1.25 gives 0.4 each time.
            if (stats == null)
            {
                stats = currentWeaponComponent.gameObject.AddComponent<WeaponAttackSpeedRuntimeStats>();
                stats.BaseTimeBetweenUses = currentWeaponComponent.TimeBetweenUses;
            }

            currentWeaponComponent.TimeBetweenUses =
                stats.BaseTimeBetweenUses / EffectiveAttackSpeedMultiplier;
        }
    }

    private void ApplyWeaponDamageProfile()
    {
        if (!_hasWeaponCombatProfile)
        {
            return;
        }

        Weapon weapon = ResolveCurrentWeapon();
        if (weapon == null)
        {
            return;
        }

        // Damage spreads evenly around strength. Strength 20 with variance 0.25 gives 15 to 25,
        // and strength -10 with variance 0.5 gives 0 to 0 because both ends are floored.
        float variance = Mathf.Clamp01(EquippedDamageVariance);
        float minimumDamage = Mathf.Max(0f, EffectiveStrength * (1f - variance));
        float maximumDamage = Mathf.Max(minimumDamage, EffectiveStrength * (1f + variance));
        MeleeWeapon[] meleeWeapons = weapon.GetComponentsInChildren<MeleeWeapon>(true);
        for (int i = 0; i < meleeWeapons.Length; i++)
        {
            MeleeWeapon meleeWeapon = meleeWeapons[i];
            if (meleeWeapon == null)
            {
                continue;
            }

            meleeWeapon.MinDamageCaused = minimumDamage;
            meleeWeapon.MaxDamageCaused = maximumDamage;
        }
    }

    private void RefreshEquippedWeaponProfile()
    {
        // Skips the call while an earlier call is still applying a profile.
        if (_isRefreshingEquippedWeaponProfile)
        {
            return;
        }

        ResolveComponents();
        if (_character == null || string.IsNullOrEmpty(weaponEquipmentInventoryName))
        {
            return;
        }

        Inventory inventory = Inventory.FindInventory(weaponEquipmentInventoryName, _character.PlayerID);
        if (inventory == null || inventory.Content == null)
        {
            return;
        }

        // The first weapon slot wins. With no weapon in the inventory, the previous profile stays
        // in place.
        for (int i = 0; i < inventory.Content.Length; i++)
        {
            if (inventory.Content[i] is WeaponInventory weapon)
            {
                _isRefreshingEquippedWeaponProfile = true;
                try
                {
                    SetWeaponCombatProfile(
                        weapon.strength,
                        weapon.damageVariance,
                        weapon.critChance,
                        weapon.critMultiplier,
                        weapon.attackSpeedMultiplier,
                        weapon.combatAttackDelayMultiplier);
                }
                finally
                {
                    _isRefreshingEquippedWeaponProfile = false;
                }
                return;
            }
        }
    }

    private Weapon ResolveCurrentWeapon()
    {
        ResolveComponents();
        return _characterHandleWeapon != null ? _characterHandleWeapon.CurrentWeapon : null;
    }

    private void SubscribeWeaponChange()
    {
        if (_characterHandleWeapon == null)
        {
            return;
        }

        // Removing before adding keeps a single registration when OnEnable runs more than once. If
        // the weapon handler was not found, nothing is subscribed.
        _characterHandleWeapon.OnWeaponChange -= HandleWeaponChanged;
        _characterHandleWeapon.OnWeaponChange += HandleWeaponChanged;
    }

    private void UnsubscribeWeaponChange()
    {
        if (_characterHandleWeapon != null)
        {
            _characterHandleWeapon.OnWeaponChange -= HandleWeaponChanged;
        }
    }

    private void HandleWeaponChanged()
    {
        // A new weapon object has its own damage range and timing, so both are applied again.
        ApplyWeaponDamageProfile();
        ApplyAttackSpeed();
    }

    private void ApplyMaxHealth()
    {
        CaptureHealthBaseline();

        Health targetHealth = ResolveTargetHealth();
        if (!_healthBaselineCaptured || targetHealth == null)
        {
            return;
        }

        float previousMaximumHealth = targetHealth.MaximumHealth;
        // New values are the baseline plus the bonus, with at least 1. For example, baseline 100
        // with bonus 25 gives a maximum of 125.
        float nextMaximumHealth = Mathf.Max(1f, _baseMaximumHealth + PermanentMaxHealthBonus);
        float nextInitialHealth = Mathf.Max(1f, _baseInitialHealth + PermanentMaxHealthBonus);
        targetHealth.MaximumHealth = nextMaximumHealth;
        targetHealth.InitialHealth = nextInitialHealth;

        // When the resolved Health delegates to a master, it gets the same values so the two do
        // not disagree.
        if (_health != null && _health != targetHealth)
        {
            _health.MaximumHealth = nextMaximumHealth;
            _health.InitialHealth = nextInitialHealth;
        }

        // Only the growth since the last application refills health. For example, bonus 10 to 25
        // with current 80 gives 95 against a new max of 125. A falling bonus adds nothing and only
        // the clamp lowers current health.
        float appliedIncreaseAmount = PermanentMaxHealthBonus - _lastAppliedMaxHealthBonus;
        float nextCurrentHealth = targetHealth.CurrentHealth;
        if (refillNewMaxHealthAmount && appliedIncreaseAmount > 0f)
        {
            nextCurrentHealth += appliedIncreaseAmount;
        }

        nextCurrentHealth = Mathf.Clamp(nextCurrentHealth, 0f, nextMaximumHealth);
        targetHealth.SetHealth(nextCurrentHealth);
        targetHealth.UpdateHealthBar(true);

        if (_health != null && _health != targetHealth)
        {
            _health.UpdateHealthBar(true);
        }

        _lastAppliedMaxHealthBonus = PermanentMaxHealthBonus;
        // The feedback plays only when the maximum actually changed, so reapplying an unchanged
        // bonus is silent.
        if (!Mathf.Approximately(previousMaximumHealth, nextMaximumHealth) && _character != null)
        {
            HealthUpgradeBarFeedback.PlayForPlayer(
                _character.PlayerID,
                previousMaximumHealth,
                nextMaximumHealth);
        }
    }

    private void Reset()
    {
        // Restores equipment values to the serialized defaults and clears the weapon-profile flag.
        // Permanent bonuses, shoe level and the run animation multiplier are left unchanged.
        WeaponStrength = fallbackBaseStrength;
        ShoeRunSpeed = fallbackBaseRunSpeed;
        EquippedArmor = fallbackBaseArmor;
        EquippedAttackSpeedMultiplier = fallbackBaseAttackSpeedMultiplier;
        EquippedCombatAttackDelayMultiplier = 1f;
        EquippedDamageVariance = 0f;
        EquippedCritChance = 0f;
        EquippedCritMultiplier = 1f;
        _hasWeaponCombatProfile = false;
    }
}
