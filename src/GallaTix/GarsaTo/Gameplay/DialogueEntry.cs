/*
 * Serializable inspector record for one dialogue line, its timing around damage, and its on-screen
 * duration.
 */
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct DialogueEntry
    {
        [Tooltip("Label for this dialogue (editor only)")]
        public string label;

        [TextArea]
        public string text;

        /// <summary>
        /// Takes a DialoguePlacement value; BeforeDamage is value 0, so it is the default.
        /// </summary>
        public DialoguePlacement placement;

        [Tooltip("How long this dialogue stays on screen")]
        public float displayTime;
    }
}
