/*
 * An inventory item asset that, when used, finds the owner's PlayerBoostController and asks it to
 * apply one boost with the configured type, magnitude, duration and tier. A use counts as
 * successful only when the controller reports the boost as applied, refreshed or upgraded.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [CreateAssetMenu(
        fileName = "PlayerBoostItem",
        menuName = "GarsaTo/Inventory/Player Boost Item")]
    public class PlayerBoostInventoryItem : InventoryItem
    {
        [Header("Boost")]
        public PlayerBoostType BoostType;

        [Tooltip("Speed uses a fractional bonus (0.15 = 15%). Defense and Attack use flat bonuses.")]
        [Min(0f)] public float Magnitude;
        [Min(0f)] public float Duration;
        [Range(1f, 5f)] public int StrengthTier = 1;

        public override bool IsUsable => true;

        /// <summary>
        /// Returns false when there is no target inventory, no owner or no controller, and also
        /// when the controller rejects the boost.
        /// </summary>
        public override bool Use(string playerID)
        {
            var inventory = TargetInventory(playerID);

            if (inventory == null || inventory.Owner == null)
            {
                return false;
            }

            var boostController = ResolveController(inventory.Owner);

            if (boostController == null)
            {
                Debug.LogWarning(
                    $"[PlayerBoostInventoryItem] No PlayerBoostController was found for player '{playerID}'.",
                    inventory.Owner);

                return false;
            }

            var result = boostController.TryApplyBoost(
                BoostType,
                Magnitude,
                Duration,
                StrengthTier);

            return PlayerBoostController.WasApplied(result);
        }

        /// <summary>
        /// Keeps the item usable and consumable with at least one unit consumed. Zero magnitude or
        /// duration passes these clamps, but TryApplyBoost rejects it as InvalidConfiguration.
        /// </summary>
        private void OnValidate()
        {
            Usable = true;
            Consumable = true;
            ConsumeQuantity = Mathf.Max(1, ConsumeQuantity);
            Magnitude = Mathf.Max(0f, Magnitude);
            Duration = Mathf.Max(0f, Duration);
            StrengthTier = Mathf.Clamp(StrengthTier, 1, 5);
        }

        /// <summary>
        /// Searches the owner first, then its parents, then its children including inactive ones.
        /// </summary>
        private static PlayerBoostController ResolveController(GameObject owner)
        {
            var controller = owner.GetComponent<PlayerBoostController>();

            if (controller == null)
            {
                controller = owner.GetComponentInParent<PlayerBoostController>();
            }

            if (controller == null)
            {
                controller = owner.GetComponentInChildren<PlayerBoostController>(true);
            }

            return controller;
        }
    }
}
