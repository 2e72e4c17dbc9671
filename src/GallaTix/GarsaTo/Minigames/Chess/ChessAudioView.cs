/*
 * Plays one-shot audio cues for the chess minigame through two sources. UI cues go to the UI
 * source, and board cues go to the SFX source, falling back to the UI source when no SFX source is
 * set. The close and piece-select cues reuse the button click when their own clip is empty. A call
 * with no usable source or clip plays nothing.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public sealed class ChessAudioView : MonoBehaviour
    {
        [Header("Sources")]
        [SerializeField] private AudioSource uiAudioSource;
        [SerializeField] private AudioSource sfxAudioSource;

        [Header("UI Clips")]
        [SerializeField] private AudioClip panelShowClip;
        [SerializeField] private AudioClip buttonClickClip;
        [SerializeField] private AudioClip closeClip;

        [Header("Chess Clips")]
        [SerializeField] private AudioClip pieceSelectClip;
        [SerializeField] private AudioClip pieceMoveClip;
        [SerializeField] private AudioClip invalidMoveClip;
        [SerializeField] private AudioClip winClip;
        [SerializeField] private AudioClip loseClip;

        public void Configure(AudioSource uiSource, AudioSource sfxSource)
        {
            // A null argument keeps the current serialized source, so Configure(null, s) replaces
            // only the SFX source.
            uiAudioSource = uiSource != null ? uiSource : uiAudioSource;
            sfxAudioSource = sfxSource != null ? sfxSource : sfxAudioSource;
        }

        public void PlayPanelShow()
        {
            PlayUi(panelShowClip);
        }

        public void PlayButtonClick()
        {
            PlayUi(buttonClickClip);
        }

        public void PlayClose()
        {
            PlayUi(closeClip != null ? closeClip : buttonClickClip);
        }

        public void PlayPieceSelect()
        {
            PlaySfx(pieceSelectClip != null ? pieceSelectClip : buttonClickClip);
        }

        public void PlayPieceMove()
        {
            PlaySfx(pieceMoveClip);
        }

        public void PlayInvalidMove()
        {
            PlaySfx(invalidMoveClip);
        }

        public void PlayWin()
        {
            PlaySfx(winClip);
        }

        public void PlayLose()
        {
            PlaySfx(loseClip);
        }

        private void PlayUi(AudioClip clip)
        {
            PlayOneShot(uiAudioSource, clip);
        }

        private void PlaySfx(AudioClip clip)
        {
            // Without an SFX source, board sounds still play through the UI source rather than
            // going silent.
            PlayOneShot(sfxAudioSource != null ? sfxAudioSource : uiAudioSource, clip);
        }

        private static void PlayOneShot(AudioSource source, AudioClip clip)
        {
            // A missing source or clip makes every Play method a silent no-op instead of an error.
            if (source != null && clip != null)
            {
                source.PlayOneShot(clip);
            }
        }
    }
}
