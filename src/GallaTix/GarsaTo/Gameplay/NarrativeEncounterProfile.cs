/*
 * Asset holding one antagonist's cutscene speaker, audio clips, volume and ordered Animator
 * phases.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    // Per-antagonist configuration for a narrative cutscene: speaker,
    // soundtrack, SFX and Animator triggers.
    [CreateAssetMenu(fileName = "NewNarrativeEncounterProfile", menuName = "GarsaTo/Narrative/Encounter Profile")]
    public class NarrativeEncounterProfile : ScriptableObject
    {
        [Header("Speaker")]
        public string speakerName;
        public Sprite speakerPortrait;

        [Header("Music")]
        public AudioClip narrativeSoundtrack;

        [Header("SFX")]
        public AudioClip appearSFX;
        public AudioClip attackSFX;
        public AudioClip disappearSFX;

        [Header("Animator Triggers")]
        [Tooltip("Phases fired during the cutscene. Trigger names must match the antagonist's Animator Controller.")]
        public AnimatorPhase[] animatorPhases = new AnimatorPhase[]
        {
            new AnimatorPhase { name = "Appear", trigger = "Appear" },
            new AnimatorPhase { name = "Attack Pose", trigger = "Attack", transitionTrigger = "TransitionToAttack" },
            new AnimatorPhase { name = "Final Pose", trigger = "FinalPose", transitionTrigger = "TransitionToFinal" }
        };

        /// <summary>
        /// Range only limits the inspector slider to 0–1.
        /// </summary>
        [Range(0f, 1f)]
        public float soundtrackVolume = 0.8f;
    }
}
