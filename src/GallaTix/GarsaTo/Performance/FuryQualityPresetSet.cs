using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Performance
{
    /// <summary>
    /// The ordered list of quality presets offered to the player; "available" indexes count only
    /// presets for the current platform.
    /// </summary>
    [CreateAssetMenu(fileName = "Fury Quality Preset Set", menuName = "GarsaTo/Performance/Quality Preset Set")]
    public sealed class FuryQualityPresetSet : ScriptableObject
    {
        [SerializeField] private List<FuryQualityPreset> presets = new List<FuryQualityPreset>();
        [SerializeField] private string defaultMobilePresetKey;
        [SerializeField] private string defaultDesktopPresetKey;

        public FuryQualityPreset GetPreset(int index)
        {
            // Indexes the full list, including null entries and presets hidden on this platform.
            // These indexes are not interchangeable with the available indexes.
            return index >= 0 && index < presets.Count ? presets[index] : null;
        }

        public int GetAvailablePresetCount()
        {
            // The filtered list is rebuilt on every call.
            return presets.FindAll(IsAvailable).Count;
        }

        public FuryQualityPreset GetAvailablePreset(int index)
        {
            List<FuryQualityPreset> available = presets.FindAll(IsAvailable);
            return index >= 0 && index < available.Count ? available[index] : null;
        }

        public FuryQualityPreset FindByKey(string presetKey)
        {
            // An empty or null key never matches. With duplicate keys, the first in list order
            // wins.
            return string.IsNullOrEmpty(presetKey) ? null : presets.Find(p => p != null && p.PresetKey == presetKey);
        }

        /// <summary>
        /// The platform's default key when that preset is available, otherwise the first available.
        /// </summary>
        public FuryQualityPreset GetDefaultPresetForCurrentPlatform()
        {
            FuryQualityPreset preset = FindByKey(Application.isMobilePlatform ? defaultMobilePresetKey : defaultDesktopPresetKey);
            // Returns null when neither the default nor any other preset is available on this
            // platform.
            return IsAvailable(preset) ? preset : GetAvailablePreset(0);
        }

        public int IndexOf(FuryQualityPreset preset)
        {
            return preset == null ? -1 : presets.IndexOf(preset);
        }

        public int AvailableIndexOf(FuryQualityPreset preset)
        {
            // Also returns -1 when the preset is in the list but unavailable on this platform.
            return preset == null ? -1 : presets.FindAll(IsAvailable).IndexOf(preset);
        }

        private static bool IsAvailable(FuryQualityPreset preset)
        {
            return preset != null && preset.IsAvailableForCurrentPlatform();
        }
    }
}
