using UnityEngine;

namespace GallaTix.GarsaTo.Performance
{
    /// <summary>
    /// Scene-level component that holds a FurySceneBloomOverrideSet.
    /// </summary>
    public sealed class FurySceneBloomOverrideSource : MonoBehaviour
    {
        /// <summary>
        /// The set that scene code reads through OverrideSet; it may be left unassigned.
        /// </summary>
        [SerializeField] private FurySceneBloomOverrideSet overrideSet;

        public FurySceneBloomOverrideSet OverrideSet => overrideSet;
    }
}
