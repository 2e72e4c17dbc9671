using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Keeps the player's run on the best shoes owned (highest shoeLevel, earliest slot on a tie),
    /// at start and whenever the shoes inventory changes, so buying or picking lower shoes never
    /// downgrades movement.
    /// </summary>
    public class PlayerShoeProgressionApplier : MonoBehaviour, MMEventListener<MMInventoryEvent>
    {
        [SerializeField] private string shoesInventoryName = "KoalaKeyInventory";
        [SerializeField] private string playerID = "Player1";

        private void OnEnable()
        {
            this.MMEventStartListening<MMInventoryEvent>();
        }

        private void OnDisable()
        {
            this.MMEventStopListening<MMInventoryEvent>();
        }

        private void Start()
        {
            ApplyBestOwnedShoes();
        }

        public void OnMMEvent(MMInventoryEvent inventoryEvent)
        {
            if (inventoryEvent.TargetInventoryName != shoesInventoryName || inventoryEvent.PlayerID != ResolvePlayerID())
            {
                return;
            }

            if (inventoryEvent.InventoryEventType == MMInventoryEventType.ContentChanged
                || inventoryEvent.InventoryEventType == MMInventoryEventType.InventoryLoaded)
            {
                ApplyBestOwnedShoes();
            }
        }

        /// <summary>
        /// Without shoes, or before the inventory exists, the current run settings are kept.
        /// </summary>
        public void ApplyBestOwnedShoes()
        {
            Inventory inventory = Inventory.FindInventory(shoesInventoryName, ResolvePlayerID());
            if (inventory == null || inventory.Content == null)
            {
                return;
            }

            ShoeInventory best = null;
            foreach (InventoryItem item in inventory.Content)
            {
                if (item is ShoeInventory shoes && (best == null || shoes.shoeLevel > best.shoeLevel))
                {
                    best = shoes;
                }
            }

            if (best == null)
            {
                return;
            }

            // PlayerStats combines the shoes with the other speed bonuses; without it the shoes set
            // the run ability directly.
            PlayerStats stats = GetComponent<PlayerStats>();
            if (stats != null)
            {
                stats.SetShoeSpeed(best.runSpeed, best.runAnimationSpeedMultiplier, best.shoeLevel);
            }
            else
            {
                best.ApplyTo(gameObject);
            }
        }

        private string ResolvePlayerID()
        {
            Character character = GetComponent<Character>();
            return character != null && !string.IsNullOrEmpty(character.PlayerID) ? character.PlayerID : playerID;
        }
    }
}
