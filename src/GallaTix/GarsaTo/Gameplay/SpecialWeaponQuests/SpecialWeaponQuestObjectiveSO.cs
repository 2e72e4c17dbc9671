/*
 * Asset describing one quest objective. It holds its save key and display text, checklist and hint
 * graphics, prerequisites and required count, plus per-type settings for external signals,
 * inventory items, dialogue quests and shrine-style source groups. Its computed properties choose
 * display values through fallback chains.
 */
using MoreMountains.InventoryEngine;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    [CreateAssetMenu(fileName = "SpecialWeaponQuestObjective", menuName = "ScriptableObjects/Special Weapons/Quest Objective")]
    public class SpecialWeaponQuestObjectiveSO : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable save key. Never change after this objective ships.")]
        public string objectiveId;
        public string objectiveName = "Objetivo pendiente";
        [TextArea] public string description;
        public Sprite objectiveIcon;
        [Tooltip("Short item or action label for the visual checklist.")]
        public string checklistLabel;

        [Header("Selected Step Hint")]
        [Tooltip("Text shown on HintBoard when this quest step is selected. Falls back to Description, then Objective Name.")]
        [TextArea] public string hintText;
        [Tooltip("Graphic shown on HintBoard when this quest step is selected. Falls back to Objective Icon.")]
        public Sprite hintGraphic;

        [Header("Progression")]
        public SpecialWeaponQuestObjectiveType objectiveType;
        public List<SpecialWeaponQuestObjectiveSO> prerequisites = new();
        public bool hiddenUntilPrerequisitesComplete;
        /// <summary>
        /// The Min attribute limits this only in the inspector; code that reads it still sees
        /// whatever value is stored.
        /// </summary>
        [Min(1)] public int requiredQuantity = 1;

        [Header("External Signal")]
        [Tooltip("Optional authoring label used by world triggers and validation.")]
        public string externalSignalId;

        [Header("Inventory Requirement")]
        public InventoryItem requiredItem;
        public SpecialWeaponQuestItemRequirementMode itemRequirementMode;

        [Header("Dialogue Quest Requirement")]
        public string dialogueQuestName;

        [Header("Ash Shrine Group")]
        [Min(1)] public int expectedSourceCount = 8;
        [Tooltip("Optional stable shrine IDs. When empty, any unique shrine IDs count up to Expected Source Count.")]
        public List<string> expectedSourceIds = new();
        [Tooltip("Spanish format used while incomplete. {0}=activated and {1}=required.")]
        public string progressLabelFormat = "{0}/{1}";

        /// <summary>
        /// Uses checklistLabel if set, else the required item's name, else objectiveName.
        /// </summary>
        public string ResolvedChecklistLabel => string.IsNullOrWhiteSpace(checklistLabel)
                ? (requiredItem != null ? requiredItem.ItemName : objectiveName)
                : checklistLabel;

        /// <summary>
        /// Prefers the required item's icon when it has one; otherwise uses objectiveIcon, which
        /// may be null.
        /// </summary>
        public Sprite ResolvedChecklistIcon => requiredItem != null && requiredItem.Icon != null
                ? requiredItem.Icon
                : objectiveIcon;

        /// <summary>
        /// A non-empty id list wins even if it differs from expectedSourceCount. For example, 3 ids
        /// with a count of 8 gives 3, and no ids with a count of 0 gives 1.
        /// </summary>
        public int RequiredSourceCount => expectedSourceIds is { Count: > 0 }
                ? expectedSourceIds.Count
                : Mathf.Max(1, expectedSourceCount);

        public string ResolvedHintText => string.IsNullOrWhiteSpace(hintText)
                ? (string.IsNullOrWhiteSpace(description) ? objectiveName : description)
                : hintText;

        public Sprite ResolvedHintGraphic => hintGraphic != null ? hintGraphic : objectiveIcon;
    }
}
