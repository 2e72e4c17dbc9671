/*
 * An inventory item asset that, when used, finds the owner's PlayerBoostController and asks it for
 * an overcharge. An overcharge is a speed boost plus an attack boost, paired with a temporary
 * armor penalty, all lasting the configured duration and using one tier. A use succeeds only if
 * the controller reports the overcharge as applied, refreshed or upgraded.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [CreateAssetMenu(
        fileName = "PlayerOverchargeItem",
        menuName = "GarsaTo/Inventory/Player Overcharge Item")]
    public class PlayerOverchargeInventoryItem : InventoryItem
    {
        [Header("Overcharge")]
        [Tooltip("Fractional speed bonus. 0.30 means +30%.")]
        [Min(0f)] public float SpeedMagnitude = 0.30f;

        [Tooltip("Flat attack bonus.")]
        [Min(0f)] public float AttackMagnitude = 4f;

        [Tooltip("Flat armor removed while the overcharge is active.")]
        [Min(0f)] public float DefensePenalty = 4f;

        /// <summary>
        /// Shared by the speed boost, the attack boost and the armor penalty timer.
        /// </summary>
        [Min(0f)] public float Duration = 10f;
        [Range(1f, 5f)] public int StrengthTier = 3;

        public override bool IsUsable => true;

        /// <summary>
        /// Returns false when there is no inventory, no owner or no controller, or when neither
        /// boost could be applied.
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
                    $"[PlayerOverchargeInventoryItem] No PlayerBoostController was found for player '{playerID}'.",
                    inventory.Owner);

                return false;
            }

            var result = boostController.TryApplyOvercharge(
                SpeedMagnitude,
                AttackMagnitude,
                DefensePenalty,
                Duration,
                StrengthTier);

            return PlayerBoostController.WasApplied(result);
        }

        /// <summary>
        /// Clamps editor values and forces the item usable and consumable. Any value left at zero
        /// passes here, but TryApplyOvercharge rejects it as InvalidConfiguration.
        /// </summary>
        private void OnValidate()
        {
            Usable = true;
            Consumable = true;
            ConsumeQuantity = Mathf.Max(1, ConsumeQuantity);
            SpeedMagnitude = Mathf.Max(0f, SpeedMagnitude);
            AttackMagnitude = Mathf.Max(0f, AttackMagnitude);
            DefensePenalty = Mathf.Max(0f, DefensePenalty);
            Duration = Mathf.Max(0f, Duration);
            StrengthTier = Mathf.Clamp(StrengthTier, 1, 5);
        }

        /// <summary>
        /// Lookup order is the owner, then its parents, then its children including inactive ones.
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
