/*
 * Consumable food item that, when used, heals the owner of the target inventory and tries to grant
 * timed Attack and Defense boosts through a PlayerBoostController found on or around that owner.
 * Use reports success only if a boost took effect or health actually rose, and OnValidate keeps
 * the item marked usable and consumable.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Restores health and applies strength-tier-scaled Attack/Defense boosts when consumed.
    /// Boost magnitudes and durations are data.
    /// </summary>
    [CreateAssetMenu(fileName = "FortifyingFood", menuName = "GarsaTo/Inventory/Fortifying Food")]
    public sealed class FortifyingFoodInventoryItem : InventoryItem
    {
        [Min(0f)] public float HealthBonus = 20f;
        [Min(0f)] public float AttackMagnitude = 2f;
        [Min(0f)] public float DefenseMagnitude = 1.5f;
        [Min(0f)] public float Duration = 30f;
        [Range(1, 5)] public int StrengthTier = 2;

        public override bool IsUsable => true;

        public override bool Use(string playerID)
        {
            Inventory inventory = TargetInventory(playerID);
            if (inventory == null || inventory.Owner == null) return false;

            GameObject owner = inventory.Owner;
            Character character = owner.GetComponentInParent<Character>();
            // Health comes from the Character first, then from parents, then from children
            // including inactive ones, and a MasterHealth takes precedence so healing lands on the
            // shared pool.
            Health health = character != null ? character.CharacterHealth : owner.GetComponentInParent<Health>();
            if (health == null) health = owner.GetComponentInChildren<Health>(true);
            if (health != null && health.MasterHealth != null) health = health.MasterHealth;
            // A missing or dead health component fails the use before any boost is tried.
            if (health == null || health.CurrentHealth <= 0f) return false;

            PlayerBoostController boosts = owner.GetComponentInParent<PlayerBoostController>();
            if (boosts == null) boosts = owner.GetComponentInChildren<PlayerBoostController>(true);

            bool boostApplied = false;
            if (boosts != null)
            {
                // The |= operator evaluates its right side every time, so the Defense boost is
                // still tried when Attack already applied.
                boostApplied |= PlayerBoostController.WasApplied(boosts.TryApplyBoost(
                    PlayerBoostType.Attack, AttackMagnitude, Duration, StrengthTier));
                boostApplied |= PlayerBoostController.WasApplied(boosts.TryApplyBoost(
                    PlayerBoostType.Defense, DefenseMagnitude, Duration, StrengthTier));
            }

            float healthBefore = health.CurrentHealth;
            // Healing is skipped at full health; at 100 of 100 the item succeeds only if a boost
            // applied.
            if (HealthBonus > 0f && healthBefore < health.MaximumHealth)
                health.ReceiveHealth(HealthBonus, owner);

            // Comparing with healthBefore counts only a real increase in health, not the
            // ReceiveHealth call itself.
            return boostApplied || health.CurrentHealth > healthBefore;
        }

        private void OnValidate()
        {
            Usable = true;
            Consumable = true;
            ConsumeQuantity = Mathf.Max(1, ConsumeQuantity);
        }
    }
}
