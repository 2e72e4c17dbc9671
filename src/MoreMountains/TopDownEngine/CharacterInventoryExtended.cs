/*
 * Replaces the inventory's death handling. It stops the ability sound effects and start feedbacks.
 * When AutoUnequipWeapon is set and a weapon inventory exists, it requests an unequip of slot 0
 * for this player. The base OnDeath is not called.
 */
using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.InventoryEngine;


namespace MoreMountains.TopDownEngine
{
    // Extended CharacterInventory to handle death event
    public class CharacterInventoryExtended : CharacterInventory
    {
        [Tooltip("if this is true, the current weapon handled will be unequipped")]
        public bool AutoUnequipWeapon = false;
        
        protected override void OnDeath()
        {
            StopAbilityUsedSfx();
            StopStartFeedbacks();   
            if (WeaponInventory != null && AutoUnequipWeapon)
            {
                // Sends the item in slot 0 of the weapon inventory, tagged with this PlayerID.
                MMInventoryEvent.Trigger(MMInventoryEventType.UnEquipRequest, null, WeaponInventoryName, WeaponInventory.Content[0], 0, 0, PlayerID);
            }
        }
    }
}
