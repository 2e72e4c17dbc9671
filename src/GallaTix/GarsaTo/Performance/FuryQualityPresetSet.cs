using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Performance
{
    /// <summary>
    /// The ordered list of quality presets offered to the player. Presets can be referenced directly
    /// or by Resources path; "available" indexes count only presets for the current platform.
    /// </summary>
    [CreateAssetMenu(fileName = "Fury Quality Preset Set", menuName = "GarsaTo/Performance/Quality Preset Set")]
    public sealed class FuryQualityPresetSet : ScriptableObject
    {
        [SerializeField] private List<FuryQualityPreset> presets = new List<FuryQualityPreset>();
        [SerializeField] private string[] presetResourcePaths = Array.Empty<string>();
        [SerializeField] private string defaultMobilePresetKey;
        [SerializeField] private string defaultDesktopPresetKey;

        private bool _resourcesLoaded;

        private List<FuryQualityPreset> Presets
        {
            get
            {
                if (!_resourcesLoaded)
                {
                    _resourcesLoaded = true;
                    foreach (string path in presetResourcePaths ?? Array.Empty<string>())
                    {
                        FuryQualityPreset preset = Resources.Load<FuryQualityPreset>(path);
                        if (preset != null && !presets.Contains(preset)) presets.Add(preset);
                    }
                }

                return presets;
            }
        }

        public FuryQualityPreset GetPreset(int index)
        {
            return index >= 0 && index < Presets.Count ? Presets[index] : null;
        }

        public int GetAvailablePresetCount()
        {
            return Presets.FindAll(IsAvailable).Count;
        }

        public FuryQualityPreset GetAvailablePreset(int index)
        {
            List<FuryQualityPreset> available = Presets.FindAll(IsAvailable);
            return index >= 0 && index < available.Count ? available[index] : null;
        }

        public FuryQualityPreset FindByKey(string presetKey)
        {
            return string.IsNullOrEmpty(presetKey) ? null : Presets.Find(p => p != null && p.PresetKey == presetKey);
        }

        /// <summary>
        /// The platform's default key when that preset is available, otherwise the first available.
        /// </summary>
        public FuryQualityPreset GetDefaultPresetForCurrentPlatform()
        {
            FuryQualityPreset preset = FindByKey(Application.isMobilePlatform ? defaultMobilePresetKey : defaultDesktopPresetKey);
            return IsAvailable(preset) ? preset : GetAvailablePreset(0);
        }

        public int IndexOf(FuryQualityPreset preset)
        {
            return preset == null ? -1 : Presets.IndexOf(preset);
        }

        public int AvailableIndexOf(FuryQualityPreset preset)
        {
            return preset == null ? -1 : Presets.FindAll(IsAvailable).IndexOf(preset);
        }

        private static bool IsAvailable(FuryQualityPreset preset)
        {
            return preset != null && preset.IsAvailableForCurrentPlatform();
        }
    }
}
