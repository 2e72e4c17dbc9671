using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Static, designer-authored description of one side quest. SideQuestData is
    /// the identity; SideQuestManager holds the per-save state.
    /// </summary>
    [CreateAssetMenu(fileName = "SideQuest", menuName = "CashRPG/SideQuests/Side Quest")]
    public class SideQuestData : ScriptableObject
    {
        /// <summary>
        /// Quests are matched by this string alone, so renaming it orphans saved progress and any
        /// NPC or binding state keyed to it.
        /// </summary>
        [Tooltip("Stable string id used by NPCs, bindings, and the save file. Must be unique.")]
        public string id;
        public string title;
        [TextArea] public string description;
        /// <summary>
        /// Each stage's position in this list is the stage number the manager saves.
        /// </summary>
        public List<SideQuestStage> stages = new List<SideQuestStage>();
    }
}
