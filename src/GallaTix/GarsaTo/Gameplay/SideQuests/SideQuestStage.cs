using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// One designer-authored stage of a side quest. Stage index is the implicit
    /// position in SideQuestData.stages, so a saved integer keeps meaning the
    /// same stage as long as the asset is not reordered.
    /// </summary>
    [Serializable]
    public class SideQuestStage
    {
        /// <summary>
        /// Index, not this id, is what gets saved.
        /// </summary>
        public string id;
        [TextArea] public string objectiveText;
    }
}
