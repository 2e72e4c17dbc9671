using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Store item that unlocks an outfit; OutfitId is the key kept in CharacterOutfitStateSO. An
    /// empty id unlocks nothing.
    /// </summary>
    [CreateAssetMenu(fileName = "OutfitItem", menuName = "MoreMountains/InventoryEngine/Outfit")]
    public class OutfitInventoryItem : InventoryItem
    {
        [Header("Outfit")]
        public string OutfitId;
    }
}
