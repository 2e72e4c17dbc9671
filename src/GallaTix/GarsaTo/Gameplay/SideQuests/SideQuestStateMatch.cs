using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// A designer-authored predicate over (state, stage). Reused by binding
    /// behaviours and the NPC dialogue selector.
    /// </summary>
    [Serializable]
    public class SideQuestStateMatch
    {
        public SideQuestState state = SideQuestState.Active;
        [Tooltip("When matching Active, optionally require a specific stage index.")]
        public bool requireSpecificStage;
        public int stage;

        public bool Matches(SideQuestState currentState, int currentStage)
        {
            // The stage is tested for every state, not only Active.
            if (currentState != state) return false;
            if (requireSpecificStage && currentStage != stage) return false;
            return true;
        }
    }
}
