using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Serializable state token for EntityBossState. The phase owns the trigger vocabulary;
    /// the boss controller still owns animation playback, duration, and transitions.
    /// </summary>
    [System.Serializable]
    public struct AnimatorPhase
    {
        /// <summary>
        /// name is editor only, so renaming a phase label leaves its triggers untouched.
        /// </summary>
        [Tooltip("Label for this phase (editor only)")]
        public string name;
        [Tooltip("The main animator trigger for this phase")]
        public string trigger;
        [Tooltip("Optional transition trigger fired before the main trigger")]
        public string transitionTrigger;
    }
}
