/*
 * Extends weapon handling so CharacterBattle is the only gate for starting attacks and the only
 * path for enemy damage. With input authority on, shoot presses are not forwarded. ShootStart
 * proceeds only on the frame that ShootStartFromCharacterBattle stamped, and only when the weapon
 * is idle or stopped; input buffering is also skipped. With damage authority on, every weapon
 * change strips the configured layers from each MeleeWeapon and DamageOnTouch mask under the new
 * weapon. Reload, release and delay-between-uses handling still run from input.
 */
using MoreMountains.Tools;
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Weapon handling ability that lets CharacterBattle own melee weapon starts and enemy damage.
/// </summary>
public class CharacterHandleWeaponExtended : CharacterHandleWeapon
{
    [Tooltip("if this is true, the current weapon handled will be unequipped")]
    public bool AutoUnequipWeapon;

    [Header("Damage Authority")]
    [Tooltip("When enabled, equipped melee weapons keep their animations and feedbacks, but enemy damage is handled only by CharacterBattle.")]
    [SerializeField] private bool characterBattleControlsEnemyDamage = true;
    [Tooltip("Layers removed from equipped melee weapon damage masks so CharacterBattle remains the only enemy damage path.")]
    [SerializeField] private LayerMask weaponDamageLayersHandledByCharacterBattle = 8192;

    [Header("Input Authority")]
    [Tooltip("When enabled, CharacterBattle starts melee weapon use so visuals, cooldown and hitboxes share one gate.")]
    [SerializeField] private bool characterBattleControlsShootInput = true;

    /// <summary>
    /// Frame on which CharacterBattle last accepted a weapon start request.
    /// </summary>
    public int LastAcceptedShootStartFrame { get; private set; } = -1;

    /// <summary>
    /// Frame stamp checked against Time.frameCount, so an authorization is valid only during the
    /// frame it was set. The initial -1 never matches.
    /// </summary>
    private int _characterBattleShootStartFrame = -1;

    /// <summary>
    /// True when CharacterBattle owns weapon start authorization.
    /// </summary>
    public bool CharacterBattleControlsShootInput
    {
        get { return characterBattleControlsShootInput; }
    }

    public override void ChangeWeapon(Weapon newWeapon, string weaponID, bool combo = false)
    {
        base.ChangeWeapon(newWeapon, weaponID, combo);
        // Runs after the base change so it works on the newly equipped weapon.
        ApplyCharacterBattleDamageAuthority();
    }

    protected override void HandleInput()
    {
        if (!characterBattleControlsShootInput)
        {
            base.HandleInput();
            return;
        }

        // Replaces base input handling, so shoot presses never reach ShootStart from here.
        HandleNonShootInput();
    }

    public override void ShootStart()
    {
        // The stamp is not cleared. With a stamp of 120, any ShootStart call on frame 120 passes
        // this check, while a call on frame 121 is rejected.
        bool authorizedByCharacterBattle = _characterBattleShootStartFrame == Time.frameCount;
        if (characterBattleControlsShootInput && !authorizedByCharacterBattle)
        {
            Debug.Log($"[CharacterBattleCombat] External weapon start rejected; CharacterBattle owns attack starts. weaponState={CurrentWeapon?.WeaponState.CurrentState}, weapon='{CurrentWeapon?.name}'.", this);
            return;
        }

        if (!CanStartWeaponUse())
        {
            Debug.Log($"[CharacterBattleCombat] Weapon start rejected by CharacterHandleWeaponExtended. weaponState={CurrentWeapon?.WeaponState.CurrentState}, weapon='{CurrentWeapon?.name}'.", this);
            // Buffering is extended only when CharacterBattle does not own input.
            if (BufferInput && !characterBattleControlsShootInput)
            {
                ExtendBuffer();
            }
            return;
        }

        // Recorded only after both the authority check and the weapon-state check pass.
        LastAcceptedShootStartFrame = Time.frameCount;
        Debug.Log($"[CharacterBattleCombat] Weapon start accepted by CharacterHandleWeaponExtended. frame={LastAcceptedShootStartFrame}, weaponState={CurrentWeapon.WeaponState.CurrentState}, weapon='{CurrentWeapon.name}'.", this);
        base.ShootStart();
    }

    public void ShootStartFromCharacterBattle()
    {
        // The stamp must be set before ShootStart, or the authority check rejects the call.
        _characterBattleShootStartFrame = Time.frameCount;
        ShootStart();
    }

    protected override void HandleBuffer()
    {
        // CharacterBattle owns attack starts, so buffered input is never replayed.
        if (characterBattleControlsShootInput)
        {
            return;
        }

        base.HandleBuffer();
    }

    private void HandleNonShootInput()
    {
        // No input is handled without authorization, outside the Normal condition, or with no
        // weapon equipped.
        if (!AbilityAuthorized
            || (_condition.CurrentState != CharacterStates.CharacterConditions.Normal)
            || (CurrentWeapon == null))
        {
            return;
        }

        if (_inputManager.ReloadButton.State.CurrentState == MMInput.ButtonStates.ButtonDown)
        {
            Reload();
        }

        // Releasing either the shoot button or the shoot axis stops shooting and tells the weapon
        // the input was released.
        if (_inputManager.ShootButton.State.CurrentState == MMInput.ButtonStates.ButtonUp
            || _inputManager.ShootAxis == MMInput.ButtonStates.ButtonUp)
        {
            ShootStop();
            CurrentWeapon.WeaponInputReleased();
        }

        // During delay-between-uses with no shoot input held, the weapon input is stopped. The
        // exception is when secondary-axis shooting is on and the secondary stick is past the
        // threshold.
        if (CurrentWeapon.WeaponState.CurrentState == Weapon.WeaponStates.WeaponDelayBetweenUses)
        {
            if (_inputManager.ShootAxis == MMInput.ButtonStates.Off
                && _inputManager.ShootButton.State.CurrentState == MMInput.ButtonStates.Off)
            {
                if (!UseSecondaryAxisThresholdToShoot || !(_inputManager.SecondaryMovement.magnitude > _inputManager.Threshold.magnitude))
                {
                    CurrentWeapon.WeaponInputStop();
                }
            }
        }
    }

    protected virtual void StopAbilitiesFeedbacks()
    {
        StopAbilityUsedSfx();
        StopStartFeedbacks();
        ShootStop();
    }

    protected override void OnDeath()
    {
        // Replaces the base OnDeath. Feedbacks and shooting stop first, then the weapon is
        // unequipped only if AutoUnequipWeapon is set.
        StopAbilitiesFeedbacks();

        if ((CurrentWeapon != null) && (AutoUnequipWeapon))
        {
            ChangeWeapon(null, "");
        }
    }

    private void ApplyCharacterBattleDamageAuthority()
    {
        if (!characterBattleControlsEnemyDamage || CurrentWeapon == null)
        {
            return;
        }

        int layersValue = weaponDamageLayersHandledByCharacterBattle.value;
        // An empty mask has nothing to remove, so the component scans are skipped.
        if (layersValue == 0)
        {
            return;
        }

        // Inactive children are included, so hitboxes that are switched off until an attack are
        // still covered.
        MeleeWeapon[] meleeWeapons = CurrentWeapon.GetComponentsInChildren<MeleeWeapon>(true);
        for (int i = 0; i < meleeWeapons.Length; i++)
        {
            MeleeWeapon meleeWeapon = meleeWeapons[i];
            if (meleeWeapon == null)
            {
                continue;
            }

            meleeWeapon.TargetLayerMask = RemoveLayers(meleeWeapon.TargetLayerMask, layersValue);
        }

        DamageOnTouch[] damageOnTouchZones = CurrentWeapon.GetComponentsInChildren<DamageOnTouch>(true);
        for (int i = 0; i < damageOnTouchZones.Length; i++)
        {
            DamageOnTouch damageOnTouch = damageOnTouchZones[i];
            if (damageOnTouch == null)
            {
                continue;
            }

            damageOnTouch.TargetLayerMask = RemoveLayers(damageOnTouch.TargetLayerMask, layersValue);
        }
    }

    private bool CanStartWeaponUse()
    {
        if (CurrentWeapon == null)
        {
            return false;
        }

        Weapon.WeaponStates currentState = CurrentWeapon.WeaponState.CurrentState;
        // Only Idle or Stop allow a start. Any other state, such as mid-use or delay-between-uses,
        // is rejected.
        return currentState == Weapon.WeaponStates.WeaponIdle
            || currentState == Weapon.WeaponStates.WeaponStop;
    }

    private static LayerMask RemoveLayers(LayerMask source, int layersToRemove)
    {
        // Clears only the listed bits. For example, 0b1110 with 0b0100 removed becomes 0b1010;
        // layers not in the mask are unaffected.
        source.value &= ~layersToRemove;
        return source;
    }
}
