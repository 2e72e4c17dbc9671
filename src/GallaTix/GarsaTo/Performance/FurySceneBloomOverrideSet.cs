using System;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

namespace GallaTix.GarsaTo.Performance
{
    /// <summary>
    /// Per-quality bloom presets that a scene can pair with its own volume
    /// profiles.
    /// </summary>
    [CreateAssetMenu(
        fileName = "Fury Scene Bloom Override Set",
        menuName = "GarsaTo/Performance/Scene Bloom Override Set")]
    public sealed class FurySceneBloomOverrideSet : ScriptableObject
    {
        [SerializeField] private Entry[] entries;

        /// <summary>
        /// Finds the bloom preset matching the provided quality preset.
        /// Matching tries an object reference first, then the preset key.
        /// </summary>
        public bool TryGetBloomSettings(FuryQualityPreset preset, out TimeOfDayBloomSettings settings)
        {
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    Entry entry = entries[i];
                    // The first matching entry wins, so put more specific entries earlier when two
                    // could match the same preset.
                    if (entry != null && entry.Matches(preset))
                    {
                        settings = entry.BloomSettings;
                        return true;
                    }
                }
            }

            // On no match the settings are default and the caller should keep the scene's own
            // bloom.
            settings = default;
            return false;
        }

        [Serializable]
        private sealed class Entry
        {
            // Direct object reference to the quality preset.
            public FuryQualityPreset Preset;

            // Optional key fallback when the reference does not match.
            public string PresetKey;

            public TimeOfDayBloomSettings BloomSettings;

            public bool Matches(FuryQualityPreset preset)
            {
                if (preset == null)
                    return false;

                // The reference match is checked first; the key is only a fallback for entries
                // whose reference is unset or points at another asset.
                if (Preset != null && Preset == preset)
                    return true;

                // An empty key never matches, so an entry with neither a reference nor a key
                // matches nothing.
                return !string.IsNullOrEmpty(PresetKey)
                    && PresetKey == preset.PresetKey;
            }
        }
    }
}
