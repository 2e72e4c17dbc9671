/*
 * Tracks quests that are started by id when a dialogue finishes. Starting a quest subscribes to
 * each of its QuestItems and calls Setup, and each completed item advances the step counter of the
 * quest that owns it. Progress and completion messages go through UI_Quests, and OnQuestCompleted
 * is raised when the counter reaches the item count.
 */
using GallaTix.GarsaTo.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    [Serializable]
    public class QuestData
    {
        public string questId;
        [TextArea]
        public string description;
        public QuestType questType;
        public List<QuestItem> questItems;
        public bool InProgress { get; set; }

        /// <summary>
        /// A quest with no items counts as completed from the start, so TryFindQuest never starts
        /// it.
        /// </summary>
        public bool Completed => StepsCounter >= questItems.Count;
        public int StepsCounter { get; set; }
    }

    public class QuestsManager : MonoBehaviour
    {
        [SerializeField] private List<QuestData> quests;
        [SerializeField] private UI_Quests uiQuests;

        private QuestData currentQuest;

        public event Action<QuestData> OnQuestCompleted;

        public void OnDialogeDialogueFinished(string questId)
        {
            TryFindQuest(questId);
        }

        /// <summary>
        /// A quest is started only once. Unknown, in-progress or completed ids are ignored.
        /// Starting a new quest replaces currentQuest; steps from an earlier quest's items are
        /// still counted on the quest that owns them.
        /// </summary>
        private void TryFindQuest(string questId)
        {
            var candidateQuest = quests.Find(q => q.questId == questId);
            if (candidateQuest == null || candidateQuest.InProgress || candidateQuest.Completed)
            {
                return;
            }

            currentQuest = candidateQuest;
            ShowMessage(currentQuest.description, 3f);
            currentQuest.InProgress = true;
            foreach (var item in currentQuest.questItems)
            {
                item.OnCompletedStep += CompleteStepOfCurrentQuest;
                item.Setup();
            }
        }

        private void CompleteStepOfCurrentQuest(QuestItem item)
        {
            item.Clear();
            // Falls back to currentQuest when no in-progress quest lists the item.
            var quest = quests.Find(q => q.InProgress && q.questItems.Contains(item)) ?? currentQuest;
            quest.StepsCounter += 1;
            if (quest.Completed)
            {
                uiQuests.ShowQuestMessage("¡Mision Completada!", 3f);
                OnQuestCompleted?.Invoke(quest);
            }
            else
            {
                // Example: after the second of three items, this shows "Completado 2/3".
                uiQuests.ShowQuestMessage($"Completado {quest.StepsCounter}/{quest.questItems.Count}", 3);
            }
        }

        public void ShowMessage(string message, float duration)
        {
            uiQuests.ShowQuestMessage(message, duration);
        }
    }
}
