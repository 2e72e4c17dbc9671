/*
 * Defines the data for the level 1 side quests. It holds the serializable progress record that is
 * saved and the plain view objects that the journal is built from. Level1SideQuestState is copied
 * and stored through JsonUtility, so only its public fields take part. The other classes carry
 * computed values for display.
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
    /// <summary>
    /// Serializable so JsonUtility can write it into the side quest save and deep-copy it during
    /// planning. A new state starts with mealBudget at 30 and every flag false.
    /// </summary>
    [Serializable]
    public sealed class Level1SideQuestState
    {
        public int schemaVersion = 1;

        // Encargo de la comida: harina, frijoles, agua y hierbas.
        public bool mealAccepted;
        public bool mealCompleted;
        public bool mealRewardClaimed;
        public bool smallFlour;
        public bool bulkFlour;
        public bool beans;
        public bool water;
        public bool herbs;
        public int mealBudget = 30;

        // Encargo de herramientas.
        public bool toolsAccepted;
        public bool toolsCompleted;
        public bool toolsRewardClaimed;
        public int cluesMask;
        public bool caseRetrieved;
        public bool caseSold;
        public bool caseEverSold;
        public bool caseRecoveredByWork;
        /// <summary>
        /// The service tests this only as zero or non-zero, to tell whether any scrap has been
        /// sorted.
        /// </summary>
        public int sortedScrapMask;

        // Encargo de la despensa.
        public bool pantryAccepted;
        public bool pantryInspected;
        public bool pantryCompleted;
        public bool pantryRewardClaimed;
        public int repairMask;
        public bool foodCollected;
        public bool pantryRepaired;
        public bool pantryFilledEarly;

        public bool foodRecovered;
    }

    public sealed class Level1SideQuestRequirement
    {
        public string Id;
        public string Name;
        public string IconKey;
        public string AlternativeIconKey;
        public int Current;
        public int Required;
        public bool Alternative;
        public string Label => Name;
        /// <summary>
        /// Met once Current reaches Required. A Required of zero or less is met from the start.
        /// </summary>
        public bool Met => Current >= Required;
    }

    public sealed class Level1SideQuestStep
    {
        public string Label;
        public string Hint;
        public Level1SideQuestStepState State;
    }

    public sealed class Level1SideQuestNextStep
    {
        public string Text;
        public string IconKey;
        public string Location;
    }

    public sealed class Level1SideQuestBudget
    {
        public string Owner;
        public int Advance;
        public int Available;
        public int Reserve;

        /// <summary>
        /// Example: Advance 30, Available 22 and Reserve 5 give Spent 8 and Spendable 17. With
        /// Available 3, Spendable is 0 and ReserveBroken is true.
        /// </summary>
        public int Spent => Math.Max(0, Advance - Available);
        public int Spendable => Math.Max(0, Available - Reserve);
        public bool ReserveBroken => Available < Reserve;
    }

    public sealed class Level1SideQuestJournalEntry
    {
        public string QuestId;
        public string Title;
        public string Objective;
        public string RewardText;
        public SideQuestState State;
        public bool RewardClaimed;
        public int CompletedSteps;
        public int TotalSteps;
        public string BudgetText;
        public Level1SideQuestNextStep NextStep;
        public string Tip;
        public Level1SideQuestBudget Budget;
        public Level1SideQuestReward Reward;
        public List<Level1SideQuestRequirement> Requirements = new List<Level1SideQuestRequirement>();
        public List<Level1SideQuestStep> Steps = new List<Level1SideQuestStep>();
    }

    /// <summary>
    /// Its fields are readonly, so a reward cannot change once built. Example: cash 10 and quantity
    /// 3 make Text "$10 + 3 " followed by ItemLabel.
    /// </summary>
    public sealed class Level1SideQuestReward
    {
        public readonly int Cash;
        public readonly int ItemQuantity;
        public readonly string ItemResource;
        public readonly string ItemLabel;
        public string Text => $"${Cash} + {ItemQuantity} {ItemLabel}";

        public Level1SideQuestReward(int cash, string resource, int quantity, string label)
        {
            Cash = cash;
            ItemResource = resource;
            ItemQuantity = quantity;
            ItemLabel = label;
        }
    }
}
