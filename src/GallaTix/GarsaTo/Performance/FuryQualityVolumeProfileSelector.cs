/*
 * Keeps a Volume and a TimeOfDayHandler on the volume profile of the active quality preset. While
 * enabled it listens to the manager's static OnPresetApplied event. It can also apply the current
 * static preset on enable, so a preset applied earlier still takes effect.
 */
using UnityEngine;
using UnityEngine.Rendering;
using GallaTix.GarsaTo.Handlers;

namespace GallaTix.GarsaTo.Performance
{
    /// <summary>
    /// Applies the global volume profile that belongs to the active quality preset.
    /// </summary>
    public sealed class FuryQualityVolumeProfileSelector : MonoBehaviour
    {
        [SerializeField] private Volume targetVolume;
        [SerializeField] private TimeOfDayHandler timeOfDayHandler;
        [SerializeField] private bool applyOnEnable = true;

        private void OnEnable()
        {
            FuryQualitySettingsManager.OnPresetApplied += ApplyPreset;
            if (applyOnEnable)
                ApplyPreset(FuryQualitySettingsManager.CurrentPreset);
        }

        private void OnDisable()
        {
            // The event is static, so unsubscribing here stops it from calling a disabled
            // selector. The override registered under this component is cleared too.
            FuryQualitySettingsManager.OnPresetApplied -= ApplyPreset;
            if (timeOfDayHandler != null)
                timeOfDayHandler.ClearVolumeOverride(this);
        }

        private void ApplyPreset(FuryQualityPreset preset)
        {
            VolumeProfile profile = preset != null ? preset.VolumeProfile : null;
            // If there is no preset, or the preset has no profile, both targets are left
            // unchanged.
            if (profile == null)
                return;

            if (targetVolume != null)
                targetVolume.profile = profile;

            // Feed the same profile into TimeOfDayHandler as well.
            if (timeOfDayHandler != null)
                timeOfDayHandler.SetVolumeOverride(this, profile);
        }
    }
}
