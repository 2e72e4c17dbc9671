/*
 * Makes equipping this item set the owner character's walk speed to movingSpeed and, if
 * desactivateAbilities is set, block the listed abilities. Unequipping restores the original speed
 * and permits the abilities again.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class MountsInventory : InventoryItem
{
    #region Variables
    
    [Header("Settings")]
    [SerializeField] private float movingSpeed;
    [SerializeField] private MountsAbilitiesDataSO characterAbilities;
    [SerializeField] private bool desactivateAbilities;
    /// <summary>
    /// -1 means no speed has been captured yet. The first EquipMount stores the character's walk
    /// speed here for later restoring.
    /// </summary>
    [SerializeField, HideInInspector] private float _initialSpeed = -1;
    
    #endregion
    
    #region Private Variables
    private Character _character;
    
    #endregion
    
    
    #region Public Methods

    public override bool Equip(string playerID) {
        EquipMount(movingSpeed, playerID);
        // Must follow EquipMount, which fills _character. HandlingAbilities does nothing while
        // _character is null.
        HandlingAbilities(false);
        return true;
    }

    public override bool UnEquip(string playerID) {
        if (TargetEquipmentInventory(playerID) == null) return false;
        
        // Speed is restored only while the equipment inventory still holds this item. Abilities
        // are re-permitted in every case.
        if (TargetEquipmentInventory(playerID).InventoryContains(this.ItemID).Count > 0) {
            EquipMount(_initialSpeed, playerID);
        }
        
        HandlingAbilities(true);
        return true;
    }
   
    #endregion

    #region Private Methods

    protected virtual void EquipMount(float speed, string playerID) {
        if (TargetInventory(playerID).Owner == null) return;
        
        if (_character == null) {
            // Cached after the first lookup, so later calls keep acting on the same character even
            // if the owner changes.
            _character = TargetInventory(playerID).Owner.GetComponentInParent<Character>();
        }
        
        var characterMovement = _character.FindAbility<CharacterMovement>();
        if (characterMovement == null) return;
        
        
        if (_initialSpeed < 0) {
            _initialSpeed = characterMovement.WalkSpeed;
        }
        
        characterMovement.WalkSpeed = speed;
        // ResetSpeed is called right after the change so the new WalkSpeed takes effect
        // immediately.
        characterMovement.ResetSpeed();
    }

    private void HandlingAbilities(bool isActive) {
        if (!desactivateAbilities || _character == null) return;
        foreach (var ability in characterAbilities.abilitiesData) {
            var characterAbility = _character.FindAbilityByString(ability.ability);
            
            if (characterAbility != null) {
                characterAbility.PermitAbility(isActive);
            }
        }
    }
    
    #endregion
}
