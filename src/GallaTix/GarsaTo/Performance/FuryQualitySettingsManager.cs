using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Performance
{
    /// <summary>
    /// Small runtime surface for centralized graphics presets.
    /// Quality levels live in named preset assets instead of hardcoded tweaks.
    /// </summary>
    public sealed class FuryQualitySettingsManager : MonoBehaviour
    {
        private const string PlayerPrefsKeyPrefix = "FuryQualityPreset";

        [SerializeField] private FuryQualityPresetSet presetSet;
        [SerializeField] private bool applySavedPresetOnAwake = true;
        [SerializeField] private bool saveSelection = true;

        public static event Action<FuryQualityPreset> OnPresetApplied;
        public static FuryQualityPreset CurrentPreset { get; private set; }
        public static void ResetRuntimeState()
        {
            CurrentPreset = null;
        }

        public FuryQualityPresetSet PresetSet => presetSet;

        private void Awake()
        {
            if (applySavedPresetOnAwake)
                ApplySavedOrDefaultPreset();
        }

        public void ApplyPresetByIndex(int index)
        {
            if (presetSet == null)
                return;

            ApplyPreset(presetSet.GetPreset(index));
        }

        public void ApplyAvailablePresetByIndex(int index)
        {
            if (presetSet == null)
                return;

            ApplyPreset(presetSet.GetAvailablePreset(index));
        }

        public void ApplyPreset(FuryQualityPreset preset)
        {
            if (preset == null)
                return;

            if (!preset.IsAvailableForCurrentPlatform())
            {
                Debug.LogWarning($"Quality preset '{preset.DisplayName}' is not available on this platform.");
                return;
            }

            ApplyQualityLevel(preset);
            ApplyRenderPipeline(preset);
            ApplyFramePacing(preset);
            ApplyScreenResolution(preset);
            ApplyRenderScale(preset);
            CurrentPreset = preset;

            if (saveSelection)
            {
                PlayerPrefs.SetString(GetPlatformPlayerPrefsKey(), preset.PresetKey);
                PlayerPrefs.Save();
            }

            OnPresetApplied?.Invoke(preset);
        }

        public void ApplySavedOrDefaultPreset()
        {
            FuryQualityPreset preset = null;
            if (presetSet != null)
            {
                string savedKey = PlayerPrefs.GetString(GetPlatformPlayerPrefsKey(), string.Empty);
                preset = presetSet.FindByKey(savedKey);

                if (preset == null || !preset.IsAvailableForCurrentPlatform())
                    preset = presetSet.GetDefaultPresetForCurrentPlatform();
            }

            ApplyPreset(preset);
        }

        public int GetCurrentPresetIndex()
        {
            return presetSet != null ? presetSet.IndexOf(CurrentPreset) : -1;
        }

        public int GetCurrentAvailablePresetIndex()
        {
            return presetSet != null ? presetSet.AvailableIndexOf(CurrentPreset) : -1;
        }

        private static string GetPlatformPlayerPrefsKey()
        {
            // The saved slot is platform-specific.
            return PlayerPrefsKeyPrefix + "_" + GetPlatformKey();
        }

        private static string GetPlatformKey()
        {
#if UNITY_ANDROID
            return "Android";
#elif UNITY_IOS
            return "iOS";
#elif UNITY_STANDALONE
            return "StandaloneWindows";
#else
            return "Unknown";
#endif
        }

        private static void ApplyQualityLevel(FuryQualityPreset preset)
        {
            if (!preset.OverrideQualityLevel || string.IsNullOrEmpty(preset.QualityLevelName))
                return;

            string[] names = QualitySettings.names;
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] != preset.QualityLevelName)
                    continue;

                QualitySettings.SetQualityLevel(i, true);
                return;
            }

            Debug.LogWarning($"Quality level '{preset.QualityLevelName}' was not found.");
        }

        private static void ApplyRenderPipeline(FuryQualityPreset preset)
        {
            if (preset.RenderPipelineAsset == null)
                return;

            QualitySettings.renderPipeline = preset.RenderPipelineAsset;
        }

        private static void ApplyRenderScale(FuryQualityPreset preset)
        {
            if (!preset.OverrideRenderScale)
                return;

            UniversalRenderPipelineAsset urpAsset = preset.UniversalRenderPipelineAsset;
            if (urpAsset == null)
                urpAsset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

            if (urpAsset == null)
            {
                Debug.LogWarning("No UniversalRenderPipelineAsset is active for this quality preset.");
                return;
            }

            urpAsset.renderScale = Mathf.Clamp(preset.RenderScale, 0.1f, 2f);
        }

        private static void ApplyFramePacing(FuryQualityPreset preset)
        {
            if (!preset.OverrideFrameRate)
                return;

            QualitySettings.vSyncCount = Mathf.Max(0, preset.VSyncCount);
            Application.targetFrameRate = preset.TargetFrameRate;
        }

        private static void ApplyScreenResolution(FuryQualityPreset preset)
        {
            if (!preset.OverrideScreenResolution)
                return;

            int scaledWidth = Mathf.RoundToInt(Screen.currentResolution.width * preset.ScreenResolutionScale);
            int scaledHeight = Mathf.RoundToInt(Screen.currentResolution.height * preset.ScreenResolutionScale);

            int clampedWidth = Mathf.Clamp(scaledWidth, 1, preset.MaxScreenWidth);
            int clampedHeight = Mathf.Clamp(scaledHeight, 1, preset.MaxScreenHeight);

            Screen.SetResolution(clampedWidth, clampedHeight, true);
        }
    }
}
