using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Immutable one-slot key item. It is only displayed in the key inventory instead of being
    /// used or removed like a consumable.
    /// </summary>
    [CreateAssetMenu(menuName = "GarsaTo/Inventory/Carriel", fileName = "Cash_Carriel")]
    public sealed class CarrielInventoryItem : BaseItem
    {
        /// <summary>
        /// Forces the key-item settings every time the asset is validated, so Inspector edits
        /// cannot make the Carriel usable, movable, droppable, or stackable.
        /// </summary>
        private void OnValidate()
        {
            categoryName = CategoryItem.Revelado;
            Usable = false;
            Consumable = false;
            Equippable = false;
            Droppable = false;
            CanMoveObject = false;
            CanSwapObject = false;
            MaximumStack = 1;
            Quantity = 1;
        }
    }
}
