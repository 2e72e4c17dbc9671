/*
 * Carries out player actions on the level 1 side quests and exposes their unlock state, journal
 * and wallet checks. TryAct is the one method here that changes state. It gates locked actions and
 * has TryPlanAction apply the rules to a copy of the saved state and check money and item space.
 * It then grants items, moves coins, saves the new state and raises Changed. Inventory and wallet
 * changes are compared with what was expected and undone when they differ, so quest state is saved
 * only after both succeed. Unlock checks read quest states from the dialogue system's QuestLog.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public static class Level1SideQuestService
    {
        public const string BreadResource = "Items/Cash_Bakery_LV1_CornBread";
        public const string MealPrerequisiteQuest = "SlimCows";
        public const string ToolsPrerequisiteQuest = "SlimCows";

        /// <summary>
        /// Raised by NotifyReloaded after every successful action, so listeners can refresh from
        /// the saved state.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Both errands open once the prerequisite quest has ended, in the Success or the Failure
        /// state.
        /// </summary>
        public static bool IsMealUnlocked => QuestLog.GetQuestState(MealPrerequisiteQuest) is QuestState.Success or QuestState.Failure;
        public static bool IsToolsUnlocked => QuestLog.GetQuestState(ToolsPrerequisiteQuest) is QuestState.Success or QuestState.Failure;
        /// <summary>
        /// An errand that has already been accepted stays available even when the prerequisite
        /// check would now report it as locked.
        /// </summary>
        public static bool IsToolsAvailable(Level1SideQuestState s) => s.toolsAccepted || IsToolsUnlocked;

        public static int? WalletBalance()
        {
            MoneyHandler wallet = MoneyHandler.instance;
            // Null means the wallet is missing or its coin count could not be read, not a zero
            // balance.
            return wallet != null && wallet.TryGetCoinsQuantity(out int coins) ? coins : (int?)null;
        }

        /// <summary>Wallet readable → the rules decide. Wallet unreadable → estimate from the
        /// saved state, so a broken query can never hide the work choice.</summary>
        public static bool IsWorkOptionOpen(Level1SideQuestState s)
        {
            int? balance = WalletBalance();
            // Fallback: the option is open when the case has been sold, the tools errand is
            // unfinished and sortedScrapMask is non-zero.
            return balance.HasValue
                ? Level1SideQuestRules.WorkOptionOpen(s, balance.Value)
                : s.caseSold && !s.toolsCompleted && s.sortedScrapMask != 0;
        }

        public static Level1SideQuestState Load() => SideQuestStateStore.Load().level1;

        public static List<Level1SideQuestJournalEntry> GetJournalEntries()
        {
            // Builds every entry from the saved state, then removes the meal and tools entries
            // while they are locked. Entries with any other quest id are kept.
            var entries = Level1SideQuestRules.Journal(Load());
            if (!IsMealUnlocked)
            {
                entries.RemoveAll(entry => entry.QuestId == "sq_l1_oma_meal");
            }
            if (!IsToolsAvailable(Load()))
            {
                entries.RemoveAll(entry => entry.QuestId == "sq_l1_tool_case");
            }
            return entries;
        }

        public static void NotifyReloaded()
        {
            Changed?.Invoke();
            SideQuestManager.Instance?.NotifyReloaded();
        }

        public static bool TryAct(Level1SideQuestAction action, out string message)
        {
            // Scrap sorting is refused here with a pointer to Roque's repair bench, so those
            // actions cannot change state through this path.
            if (action == Level1SideQuestAction.SortScrapOne ||
                action == Level1SideQuestAction.SortScrapTwo)
            {
                message = "Completa el pedido en el banco de reparaciones de Roque.";
                return false;
            }
            // `is` binds tighter than `&&`, so the three meal actions are grouped first and the
            // unlock check applies to all of them.
            if (action is Level1SideQuestAction.AcceptMeal or
                Level1SideQuestAction.DeliverMeal or Level1SideQuestAction.ClaimMealReward && !IsMealUnlocked)
            {
                message = "Primero termina el encargo del azadón y devuélveselo a Opa.";
                return false;
            }
            if (action == Level1SideQuestAction.AcceptTools && !IsToolsUnlocked)
            {
                message = "Tomás todavía está ocupado. Vuelve cuando hayas terminado el encargo del azadón.";
                return false;
            }

            SideQuestsSaveData save = SideQuestStateStore.Load();
            int walletDelta = Level1SideQuestRules.WalletDelta(action);
            bool gainsItems = Level1SideQuestRules.IsReward(action);
            Level1SideQuestReward reward = Level1SideQuestRules.RewardFor(action);

            MoneyHandler wallet = MoneyHandler.instance;
            int beforeCoins = 0;
            // The wallet counts as ready only when its coins can be read and a coin item reference
            // exists, because MaximumStack below comes from that reference.
            bool walletReady = wallet != null && wallet.TryGetCoinsQuantity(out beforeCoins) &&
                               wallet.CoinReference != null;
            // This is zero when the wallet is not ready. TryPlanAction rejects any money action in
            // that case before the limit is used.
            int maxStack = walletReady ? wallet.CoinReference.MaximumStack : 0;

            InventoryItem item = null;
            Inventory inventory = null;
            if (gainsItems)
            {
                item = Resources.Load<InventoryItem>(reward.ItemResource);
                // Inventory stays null when the reward item cannot be loaded. HasSpace then
                // reports no space and the plan fails before any inventory call below.
                inventory = item != null ? Inventory.FindInventory(item.TargetInventoryName, "Player1") : null;
            }

            // For actions without items, the space check is passed as true.
            if (!TryPlanAction(save.level1, action, walletReady, beforeCoins, maxStack,
                    !gainsItems || HasSpace(inventory, item, reward.ItemQuantity),
                    out Level1SideQuestState next, out message))
            {
                return false;
            }

            // The planned state is set on the in-memory save now, but it is written only by
            // SideQuestStateStore.Save once items and coins have succeeded.
            save.level1 = next;
            // Groups this action's save writes. EndBatch runs in finally, so the batch closes even
            // on an early return or an exception.
            MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                if (gainsItems)
                {
                    // Measures the real quantity change instead of trusting AddItem's result
                    // alone. Any partial gain is removed again before failing, and the quest state
                    // stays unsaved.
                    int before = inventory.GetQuantity(item.ItemID);
                    bool added = inventory.AddItem(item, reward.ItemQuantity);
                    int delta = inventory.GetQuantity(item.ItemID) - before;
                    if (!added || delta != reward.ItemQuantity)
                    {
                        if (delta > 0)
                        {
                            inventory.RemoveItemByID(item.ItemID, delta);
                        }
                        LevelTransitionPersistenceRoutine.CommitGameplayInventories();
                        message = "No se pudieron guardar todos los objetos. La recompensa sigue pendiente.";
                        return false;
                    }
                }

                if (walletDelta > 0)
                {
                    wallet.AddCommonMoney(walletDelta, ItemSourceType.Expenses);
                }
                else if (walletDelta < 0)
                {
                    wallet.LessMoney(-walletDelta, ItemSourceType.Expenses);
                }

                // Checks the final balance against the expected one. Example: 25 coins with a
                // delta of -10 must end at 15. Ending at 20 gives drift -5, so 5 coins are added
                // back to return to 25, and the reward items are removed.
                if (walletDelta != 0 && wallet.CoinsQuantity != beforeCoins + walletDelta)
                {
                    int drift = wallet.CoinsQuantity - beforeCoins;
                    if (drift > 0)
                    {
                        wallet.LessMoney(drift, ItemSourceType.Expenses);
                    }
                    else if (drift < 0)
                    {
                        wallet.AddCommonMoney(-drift, ItemSourceType.Expenses);
                    }
                    if (gainsItems)
                    {
                        inventory.RemoveItemByID(item.ItemID, reward.ItemQuantity);
                    }
                    LevelTransitionPersistenceRoutine.CommitGameplayInventories();
                    message = "No se pudo completar el pago. No cambió el estado de la misión.";
                    return false;
                }

                // Reached only when items and coins match. Inventories are committed only when the
                // wallet or an item changed.
                SideQuestStateStore.Save(save);
                if (walletDelta != 0 || gainsItems)
                {
                    LevelTransitionPersistenceRoutine.CommitGameplayInventories();
                }
            }
            finally
            {
                MMSaveLoadManagerMethodJson.EndBatch();
            }
            // Flushes PlayerPrefs after the batch has ended.
            PlayerPrefs.Save();

            NotifyReloaded();
            return true;
        }


        /// <summary>
        /// Decides whether an action can run without touching the live state or the wallet. The
        /// JSON round trip makes a deep copy, so Level1SideQuestRules.Apply changes only the
        /// candidate and the original is left as it was on any failure. Checks run in this order:
        /// quest rules, wallet readiness, enough coins for a cost, wallet room for a gain, then
        /// room for reward items. The first failure sets message and leaves next null.
        /// </summary>
        public static bool TryPlanAction(Level1SideQuestState original,
            Level1SideQuestAction action, bool walletReady, int balance,
            int walletLimit, bool foodFits, out Level1SideQuestState next, out string message)
        {
            next = null;
            Level1SideQuestState candidate = JsonUtility.FromJson<Level1SideQuestState>(
                JsonUtility.ToJson(original));
            if (!Level1SideQuestRules.Apply(candidate, action, out message)) return false;

            int walletDelta = Level1SideQuestRules.WalletDelta(action);
            if (walletDelta != 0 && !walletReady)
            {
                message = "El monedero todavía no está disponible. Vuelve a intentarlo.";
                return false;
            }
            // Example: a balance of 7 with a delta of -10 fails, because 7 < 10.
            if (walletDelta < 0 && balance < -walletDelta)
            {
                message = "No tienes $10. Roque también devuelve la caja si clasificas "
                    + "su chatarra; no necesitas pedir un préstamo.";
                return false;
            }
            // The sum is taken as long so a balance near int.MaxValue cannot wrap. Example:
            // balance 95, delta +10 and limit 100 give 105, which is refused.
            if (walletDelta > 0 && (long)balance + walletDelta > walletLimit)
            {
                message = "El monedero está lleno. La recompensa queda pendiente; " +
                    "vuelve cuando tengas espacio.";
                return false;
            }
            if (Level1SideQuestRules.IsReward(action) && !foodFits)
            {
                Level1SideQuestReward reward = Level1SideQuestRules.RewardFor(action);
                message = $"Necesitas espacio para {reward.ItemQuantity} {reward.ItemLabel}. " +
                    "La recompensa queda guardada hasta que vuelvas.";
                return false;
            }
            next = candidate;
            return true;
        }

        /// <summary>
        /// Counts how many units of the item fit. Each free slot holds a full stack, plus whatever
        /// headroom is left in stored stacks with the same ItemID. Example: 2 free slots,
        /// MaximumStack 5 and one stored stack of 3 give 10 + 2 = 12. A missing inventory, item or
        /// content, or a stack size of zero or less, means no space.
        /// </summary>
        private static bool HasSpace(Inventory inventory, InventoryItem item, int quantity)
        {
            if (inventory == null || item == null || inventory.Content == null || item.MaximumStack <= 0)
            {
                return false;
            }

            long available = (long)inventory.NumberOfFreeSlots * item.MaximumStack;
            foreach (InventoryItem stored in inventory.Content)
            {
                if (!InventoryItem.IsNull(stored) && stored.ItemID == item.ItemID)
                {
                    // Math.Max keeps an overfilled stack from lowering the total.
                    available += Math.Max(0, item.MaximumStack - stored.Quantity);
                }
            }
            return available >= quantity;
        }
    }
}
