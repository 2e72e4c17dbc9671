using UnityEngine;
using MoreMountains.Tools;

namespace GallaTix.GarsaTo.Audio
{
    /// <summary>
    /// Thin helper for one-shot gameplay SFX triggered from gameplay scripts.
    /// Routes through MMSoundManager (SFX track) so it follows the user's SFX volume.
    /// </summary>
    public static class GameplaySfx
    {
        public static void PlayAt(AudioClip clip, Vector3 position, float volume = 1f)
        {
            // Null clips and zero or negative volume play nothing.
            if (clip == null || volume <= 0f) return;

            // When no sound manager exists, the clip still plays through a temporary source, but
            // then it ignores the SFX track volume.
            if (MMPersistentSingleton<MMSoundManager>.HasInstance)
            {
                MMSoundManagerPlayOptions options = MMSoundManagerPlayOptions.Default;
                options.MmSoundManagerTrack = MMSoundManager.MMSoundManagerTracks.Sfx;
                options.Location = position;
                options.Volume = volume;
                MMSoundManagerSoundPlayEvent.Trigger(clip, options);
            }
            else
            {
                AudioSource.PlayClipAtPoint(clip, position, volume);
            }
        }
    }
}
