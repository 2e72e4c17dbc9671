using System.Collections.Generic;
using UnityEngine;
using MoreMountains.TopDownEngine;

/// <summary>
/// Moves the weapon attachment and aims the equipped weapon's particles from a table indexed by
/// facing direction.
/// </summary>
public class CharacterOrientation2DWeaponHandler : CharacterOrientation2D
{
    [Header("WeaponPositions")]
    [SerializeField]
    protected WeaponPositionerData[] weaponPosition;

    [SerializeField] 
    protected Transform weaponAttachment;
    
    protected Dictionary<Character.FacingDirections, WeaponPositionerData> _positionData;
    protected Weapon _weaponEquiped;
    protected ParticleSystem _particleSystem;
    protected bool _weaponUsed;

    protected override void Initialization()
    {
        base.Initialization();
        if (_positionData == null)
        {
            _positionData = new Dictionary<Character.FacingDirections, WeaponPositionerData>();

            // Add throws on two entries for the same direction; any direction with no entry leaves
            // the attachment where it was.
            foreach (WeaponPositionerData data in weaponPosition)
            {
                _positionData.Add(data.direction, data);
            }
        }
        
        CurrentWeapon();
        // Unsubscribing first stops a second subscription when Initialization and ResetAbility
        // both run.
        _characterHandleWeapon.OnWeaponChange -= OnWeaponChange;
        _characterHandleWeapon.OnWeaponChange += OnWeaponChange;
        _weaponUsed = false;
    }

    public override void ProcessAbility()
    {
        base.ProcessAbility();
        SetWeaponPosition();
        SetParticleOrientation();
    }

    public override void ResetAbility()
    {
        base.ResetAbility();
        CurrentWeapon();
        _characterHandleWeapon.OnWeaponChange -= OnWeaponChange;
        _characterHandleWeapon.OnWeaponChange += OnWeaponChange;
        _weaponUsed = false;
   }

    /// <summary>
/// Set the weapon position based on the current facing direction.
/// </summary>
    protected virtual void SetWeaponPosition()
    {
        if (_positionData.ContainsKey(CurrentFacingDirection))
        {
            weaponAttachment.position = _positionData[CurrentFacingDirection].position.position;
        }
    }
    
    /// <summary>
    /// Refresh the weapon position based on the current facing direction.
    /// </summary>
    public virtual void RefreshWeaponPosition()
    {
        SetWeaponPosition();
    }
    
    /// <summary>
    /// Gets the current weapon equipped by the character.
    /// </summary>
    protected virtual void CurrentWeapon()
    {
        _weaponEquiped = _characterHandleWeapon.CurrentWeapon;

        // Only the first ParticleSystem under the weapon is used, and only when none is cached;
        // OnWeaponChange clears the cache so the new weapon's system is fetched.
        if (_weaponEquiped != null && _particleSystem == null)
        {
            _particleSystem = _weaponEquiped.GetComponentInChildren<ParticleSystem>();
        }
    }

/// <summary>
/// Adjusts particle system orientation and position based on weapon state and facing direction
/// </summary>
    protected virtual void SetParticleOrientation()
    {
        if (_weaponEquiped != null && _particleSystem != null)
        {
            // _weaponUsed makes the particles aim once per use, so the facing at the start of a
            // shot holds until the weapon goes back to Idle.
            if (_weaponEquiped.WeaponState.CurrentState == Weapon.WeaponStates.WeaponUse && !_weaponUsed
                && _positionData.ContainsKey(CurrentFacingDirection))
            {
                _weaponUsed = true;
                ParticleSystem.MainModule targetParticleModuleFeedback = _particleSystem.main;
                
                // As in SetWeaponPosition, the key is checked above, so facing a direction with
                // no entry leaves the particles as they were.
                float particleTargetRotation = _positionData[CurrentFacingDirection].particleAngle;
                Vector3 particleTargetPosition = _positionData[ CurrentFacingDirection].particlePosition;
                
                // The data is in degrees but the particle start rotation takes radians; 90 becomes
                // about 1.571.
                targetParticleModuleFeedback.startRotationZMultiplier = particleTargetRotation * Mathf.Deg2Rad;
                _particleSystem.transform.localPosition = particleTargetPosition;
            }

            if (_weaponEquiped.WeaponState.CurrentState == Weapon.WeaponStates.WeaponIdle && _weaponUsed)
            {
                _weaponUsed = false; 
            }
        }
    }
    
    /// <summary>
    /// Resets the particle system reference when the weapon changes.
    /// </summary>
    protected virtual void OnWeaponChange()
    {
        if (_particleSystem != null)
        {
            _particleSystem = null;
        }

        if (_weaponEquiped != null)
        {
            _weaponEquiped = null;
        }

        CurrentWeapon();
    }
}
