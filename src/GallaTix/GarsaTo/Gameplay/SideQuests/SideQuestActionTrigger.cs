/*
 * Forwards calls, typically wired from scene UnityEvents, to the side-quest manager using the
 * assigned quest asset's id. Every method does nothing when no quest is assigned or no manager
 * instance exists.
 */
using UnityEngine;
using UnityEngine.Events;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Thin bridge that starts/advances/completes/fails a quest when a
    /// UnityEvent in the scene calls one of its methods.
    /// </summary>
    public class SideQuestActionTrigger : MonoBehaviour
    {
        [SerializeField] SideQuestData quest;

        public void StartQuest()
        {
            if (quest != null) SideQuestManager.Instance?.StartQuest(quest.id);
        }

        public void AdvanceStage()
        {
            if (quest != null) SideQuestManager.Instance?.AdvanceStage(quest.id);
        }

        /// <summary>
        /// The manager clamps negative stages to zero and ignores this call unless the quest is
        /// Active.
        /// </summary>
        public void SetStage(int stage)
        {
            if (quest != null) SideQuestManager.Instance?.SetStage(quest.id, stage);
        }

        public void CompleteQuest()
        {
            if (quest != null) SideQuestManager.Instance?.CompleteQuest(quest.id);
        }

        public void FailQuest()
        {
            if (quest != null) SideQuestManager.Instance?.FailQuest(quest.id);
        }
    }
}
