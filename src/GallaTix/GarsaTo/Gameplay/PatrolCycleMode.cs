using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum PatrolCycleMode
    {
        /// <summary>
        /// Loop is zero, so an unset patrol reads as Loop.
        /// </summary>
        Loop,                 // Continuous cycle from start to end and back to start
        BackAndForth,         // Goes from start to end, then back to start  
        OnlyOnce              // Goes from start to end once
    }
}
