/*
 * Hands out the tier-0 reward of a special weapon quest and keeps saved quest state in line with
 * what the player holds. TryAcquire refreshes automatic objectives and treats any held item of the
 * same tier family as an earlier acquisition. Otherwise it checks the phase, key inventory space,
 * money and turn-in items, then adds the reward, removes the turn-in items and charges the price.
 * If a removal fails, it undoes the add and the earlier removals. ReconcileOwnedReward, called by
 * the monitor on each tick, marks a quest acquired once a family item turns up in the key or main
 * inventory. Both paths end in MarkAcquired, which saves, and in the optional ash-route side
 * effect.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay.Level4;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    public static class SpecialWeaponQuestRewardService
    {
        private const string KeyInventoryName = "KoalaKeyInventory";
        private const string MainInventoryName = "KoalaMainInventory";

        /// <summary>
        /// Returns true with an empty message on success. On failure it returns false with a
        /// player-facing message from the settings or a fixed Spanish string, and no inventory or
        /// money change persists.
        /// </summary>
        public static bool TryAcquire(SpecialWeaponQuestSettingsSO settings, out string failureMessage)
        {
            failureMessage = string.Empty;
            if (settings == null || settings.tier0RewardItem == null)
            {
                failureMessage = "La recompensa no está configurada.";
                return false;
            }

            // The evaluation commits its own changes, and the save is loaded only afterwards, so
            // the phase checked below already includes objectives met since the last monitor tick.
            SpecialWeaponQuestRuntime.EvaluateAutomaticObjectives(settings);
            SpecialWeaponQuestCollectionSave collection = SpecialWeaponQuestStateStore.Load();
            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestStateStore.FindOrCreate(collection, settings.questId);
            // Holding any item of the family, such as a higher tier, counts as success without the
            // objectives. The record is then stamped with the held item's ID rather than the
            // tier-0 ID.
            if (progress.phase == SpecialWeaponQuestPhase.Acquired || OwnsAnyFamilyTier(settings))
            {
                if (progress.phase != SpecialWeaponQuestPhase.Acquired)
                {
                    SpecialWeaponQuestRuntime.MarkAcquired(
                        settings,
                        collection,
                        progress,
                        FindOwnedFamilyItemId(settings));
                    ApplyAcquisitionSideEffects(settings);
                }

                return true;
            }

            // Only RewardAvailable continues past this point. Active and NotStarted quests are
            // refused here.
            if (progress.phase != SpecialWeaponQuestPhase.RewardAvailable)
            {
                failureMessage = "Aún no has completado todos los objetivos.";
                return false;
            }

            Inventory keyInventory = SpecialWeaponQuestRuntime.FindPlayerInventory(KeyInventoryName);
            if (keyInventory == null)
            {
                failureMessage = "El inventario de objetos clave no está disponible.";
                return false;
            }

            // A free slot is needed only when no reward stack is already held. With a stack
            // present, the check lets the add proceed without a free slot.
            if (keyInventory.GetQuantity(settings.tier0RewardItem.ItemID) <= 0 &&
                keyInventory.NumberOfFreeSlots <= 0)
            {
                failureMessage = settings.keyInventoryFullMessage;
                return false;
            }

            if (!HasEnoughMoney(settings))
            {
                failureMessage = settings.notEnoughMoneyMessage;
                return false;
            }

            // All turn-in quantities are checked before anything is changed, so most shortfalls
            // fail without touching inventories.
            if (!TryBuildTurnInRequirements(settings, out List<TurnInRequirement> requirements, out failureMessage))
                return false;

            // The reward is added before the turn-in items are removed, so a failed removal can be
            // reversed. Money is taken only after every removal has succeeded.
            if (!keyInventory.AddItem(settings.tier0RewardItem, 1))
            {
                failureMessage = settings.keyInventoryFullMessage;
                return false;
            }

            // Records each requirement whose removal succeeded, so a rollback returns exactly
            // those items.
            var removed = new List<TurnInRequirement>();
            for (int i = 0; i < requirements.Count; i++)
            {
                TurnInRequirement requirement = requirements[i];
                if (requirement.inventory.RemoveItemByID(requirement.item.ItemID, requirement.quantity))
                {
                    removed.Add(requirement);
                    continue;
                }

                RollbackReward(keyInventory, settings.tier0RewardItem, removed);
                failureMessage = settings.missingTurnInItemMessage;
                return false;
            }

            // Money is charged last because it has no rollback path here.
            TakeMoney(settings);
            SpecialWeaponQuestRuntime.MarkAcquired(
                settings,
                collection,
                progress,
                settings.tier0RewardItem.ItemID);
            ApplyAcquisitionSideEffects(settings);
            return true;
        }

        /// <summary>
        /// True when any key or main inventory slot holds an item ID starting with the reward's
        /// family prefix.
        /// </summary>
        public static bool OwnsAnyFamilyTier(SpecialWeaponQuestSettingsSO settings)
        {
            return !string.IsNullOrEmpty(FindOwnedFamilyItemId(settings));
        }

        /// <summary>
        /// Returns true only when this call moves the phase to Acquired. For a quest already
        /// Acquired it still reapplies the side effect and returns false, which, from the monitor,
        /// happens on every tick while the item is held.
        /// </summary>
        public static bool ReconcileOwnedReward(SpecialWeaponQuestSettingsSO settings)
        {
            if (settings == null || string.IsNullOrWhiteSpace(settings.questId))
                return false;

            string ownedItemId = FindOwnedFamilyItemId(settings);
            if (string.IsNullOrEmpty(ownedItemId))
                return false;

            SpecialWeaponQuestCollectionSave collection = SpecialWeaponQuestStateStore.Load();
            SpecialWeaponQuestProgressSave progress =
                SpecialWeaponQuestStateStore.FindOrCreate(collection, settings.questId);

            if (progress.phase == SpecialWeaponQuestPhase.Acquired)
            {
                ApplyAcquisitionSideEffects(settings);
                return false;
            }

            SpecialWeaponQuestRuntime.MarkAcquired(
                settings,
                collection,
                progress,
                ownedItemId);
            ApplyAcquisitionSideEffects(settings);
            return true;
        }

        /// <summary>
        /// Returns the ID of the first matching item, or an empty string when there is no reward
        /// configured or no match.
        /// </summary>
        private static string FindOwnedFamilyItemId(SpecialWeaponQuestSettingsSO settings)
        {
            if (settings?.tier0RewardItem == null)
                return string.Empty;

            string itemId = settings.tier0RewardItem.ItemID;
            // For a made-up ID Blade_Tier0 the prefix is Blade_Tier, so Blade_Tier2 also matches.
            // An ID without _Tier serves as its own prefix. LastIndexOf uses the final occurrence,
            // and the match ignores case.
            int tierIndex = itemId.LastIndexOf("_Tier", StringComparison.OrdinalIgnoreCase);
            string prefix = tierIndex >= 0
                ? itemId.Substring(0, tierIndex + "_Tier".Length)
                : itemId;

            Inventory keyInventory = SpecialWeaponQuestRuntime.FindPlayerInventory(KeyInventoryName);
            Inventory mainInventory = SpecialWeaponQuestRuntime.FindPlayerInventory(MainInventoryName);
            // The key inventory is searched first. The main inventory is searched only when the
            // key inventory holds no match.
            string ownedItemId = FindMatchingItemId(keyInventory, prefix);
            return string.IsNullOrEmpty(ownedItemId)
                ? FindMatchingItemId(mainInventory, prefix)
                : ownedItemId;
        }

        /// <summary>
        /// A linear scan over the slots that skips empty slots and blank IDs. The first slot in
        /// order wins.
        /// </summary>
        private static string FindMatchingItemId(Inventory inventory, string prefix)
        {
            if (inventory?.Content == null)
                return string.Empty;

            for (int i = 0; i < inventory.Content.Length; i++)
            {
                InventoryItem item = inventory.Content[i];
                if (item != null &&
                    !string.IsNullOrWhiteSpace(item.ItemID) &&
                    item.ItemID.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return item.ItemID;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the items to remove from TurnIn inventory-item objectives. Objectives in other
        /// modes, of other types or without an item add nothing, so a quest with none yields an
        /// empty list and succeeds.
        /// </summary>
        private static bool TryBuildTurnInRequirements(
            SpecialWeaponQuestSettingsSO settings,
            out List<TurnInRequirement> requirements,
            out string failureMessage)
        {
            requirements = new List<TurnInRequirement>();
            failureMessage = string.Empty;
            if (settings.objectives == null) return true;

            // Keys are item IDs compared without case. Two TurnIn objectives for the same item
            // needing 2 and 3 merge into one requirement of 5, drawn from the inventory found for
            // the first of them.
            var grouped = new Dictionary<string, TurnInRequirement>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < settings.objectives.Count; i++)
            {
                SpecialWeaponQuestObjectiveSO objective = settings.objectives[i];
                if (objective == null ||
                    objective.objectiveType != SpecialWeaponQuestObjectiveType.InventoryItem ||
                    objective.itemRequirementMode != SpecialWeaponQuestItemRequirementMode.TurnIn ||
                    objective.requiredItem == null)
                {
                    continue;
                }

                Inventory inventory = SpecialWeaponQuestRuntime.FindPlayerInventory(
                    objective.requiredItem.TargetInventoryName);
                if (inventory == null)
                {
                    failureMessage = settings.missingTurnInItemMessage;
                    return false;
                }

                // A missing target inventory fails the whole build with the turn-in message, even
                // when other objectives could be met.
                if (!grouped.TryGetValue(objective.requiredItem.ItemID, out TurnInRequirement requirement))
                {
                    requirement = new TurnInRequirement
                    {
                        inventory = inventory,
                        item = objective.requiredItem
                    };
                    grouped.Add(objective.requiredItem.ItemID, requirement);
                }

                // A required quantity of zero or less still counts as one item.
                requirement.quantity += Mathf.Max(1, objective.requiredQuantity);
            }

            // Each merged total must be available in full. Holding 4 against a total of 5 fails
            // the build with the turn-in message.
            foreach (TurnInRequirement requirement in grouped.Values)
            {
                if (requirement.inventory.GetQuantity(requirement.item.ItemID) < requirement.quantity)
                {
                    failureMessage = settings.missingTurnInItemMessage;
                    return false;
                }

                requirements.Add(requirement);
            }

            return true;
        }

        /// <summary>
        /// Removes one unit of the reward and adds back each requirement removed so far, using its
        /// full merged quantity.
        /// </summary>
        private static void RollbackReward(
            Inventory keyInventory,
            InventoryItem reward,
            List<TurnInRequirement> removed)
        {
            keyInventory.RemoveItemByID(reward.ItemID, 1);
            for (int i = 0; i < removed.Count; i++)
                removed[i].inventory.AddItem(removed[i].item, removed[i].quantity);
        }

        /// <summary>
        /// A price of zero or less is free. A positive price with no MoneyHandler instance cannot
        /// be paid. Orc coins are checked for the Orc currency, and regular coins for every other
        /// currency.
        /// </summary>
        private static bool HasEnoughMoney(SpecialWeaponQuestSettingsSO settings)
        {
            int price = settings.ResolveRewardPrice();
            if (price <= 0) return true;
            if (MoneyHandler.instance == null) return false;
            return settings.rewardCurrency == MoneyType.Orc
                ? MoneyHandler.instance.OrcCoinsQuantity >= price
                : MoneyHandler.instance.CoinsQuantity >= price;
        }

        /// <summary>
        /// Computes the price again and takes it from the same currency that HasEnoughMoney
        /// checked.
        /// </summary>
        private static void TakeMoney(SpecialWeaponQuestSettingsSO settings)
        {
            int price = settings.ResolveRewardPrice();
            if (price <= 0) return;

            if (settings.rewardCurrency == MoneyType.Orc)
                MoneyHandler.instance?.LessOrcMoney(price, ItemSourceType.None);
            else
                MoneyHandler.LessMoneyToPlayer(price, ItemSourceType.None);
        }

        /// <summary>
        /// The only side effect: the ash-route bridge runs when the quest's
        /// disableAshRouteHeatOnAcquisition flag is set.
        /// </summary>
        private static void ApplyAcquisitionSideEffects(SpecialWeaponQuestSettingsSO settings)
        {
            if (settings.disableAshRouteHeatOnAcquisition)
                SpecialWeaponAshRouteBridge.ApplyAcquisitionForQuest(settings);
        }

        /// <summary>
        /// A mutable holder whose quantity is summed across grouped objectives.
        /// </summary>
        private sealed class TurnInRequirement
        {
            public Inventory inventory;
            public InventoryItem item;
            public int quantity;
        }
    }
}
