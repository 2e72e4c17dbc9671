using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Performance
{
    /// <summary>
    /// One named graphics preset. Each group of settings is applied only when its override flag is
    /// set; the key is what the player's choice is saved under.
    /// </summary>
    [CreateAssetMenu(fileName = "Fury Quality Preset", menuName = "GarsaTo/Performance/Quality Preset")]
    public sealed class FuryQualityPreset : ScriptableObject
    {
        [SerializeField] private string displayName;
        /// <summary>
        /// FuryQualityPresetSet.FindByKey returns the first preset with an exact match, so keys
        /// should be unique within a set.
        /// </summary>
        [SerializeField] private string presetKey;
        [SerializeField] private bool availableOnMobile = true;
        [SerializeField] private bool availableOnDesktop = true;

        [Header("Quality Level")]
        [SerializeField] private bool overrideQualityLevel;
        [SerializeField] private string qualityLevelName;

        [Header("Render Pipeline")]
        [SerializeField] private RenderPipelineAsset renderPipelineAsset;
        [SerializeField] private bool overrideRenderScale;
        /// <summary>
        /// The Range attribute only bounds the Inspector slider. Nothing here clamps the value.
        /// </summary>
        [SerializeField, Range(0.1f, 2f)] private float renderScale = 1f;

        [Header("Frame Pacing")]
        [SerializeField] private bool overrideFrameRate;
        /// <summary>
        /// Unity ignores targetFrameRate on most platforms while vSyncCount is above 0.
        /// </summary>
        [SerializeField] private int vSyncCount;
        [SerializeField] private int targetFrameRate = 60;

        [Header("Screen Resolution")]
        [SerializeField] private bool overrideScreenResolution;
        /// <summary>
        /// The Range attribute only limits the Inspector, from 0.25 to 1.
        /// </summary>
        [SerializeField, Range(0.25f, 1f)] private float screenResolutionScale = 1f;
        [SerializeField] private int maxScreenWidth = 1920;
        [SerializeField] private int maxScreenHeight = 1080;

        [Header("Post Processing")]
        [SerializeField] private VolumeProfile volumeProfile;

        /// <summary>
        /// An empty display name falls back to the asset's name.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(displayName) ? name : displayName;
        public string PresetKey => presetKey;
        public bool OverrideQualityLevel => overrideQualityLevel;
        public string QualityLevelName => qualityLevelName;
        public RenderPipelineAsset RenderPipelineAsset => renderPipelineAsset;
        /// <summary>
        /// Null when no pipeline asset is set or when it isn't a Universal Render Pipeline asset.
        /// </summary>
        public UniversalRenderPipelineAsset UniversalRenderPipelineAsset => renderPipelineAsset as UniversalRenderPipelineAsset;
        public bool OverrideRenderScale => overrideRenderScale;
        public float RenderScale => renderScale;
        public bool OverrideFrameRate => overrideFrameRate;
        public int VSyncCount => vSyncCount;
        public int TargetFrameRate => targetFrameRate;
        public bool OverrideScreenResolution => overrideScreenResolution;
        public float ScreenResolutionScale => screenResolutionScale;
        public int MaxScreenWidth => maxScreenWidth;
        public int MaxScreenHeight => maxScreenHeight;
        public VolumeProfile VolumeProfile => volumeProfile;

        public bool IsAvailableForCurrentPlatform()
        {
            // Only mobile versus not-mobile is checked. Every non-mobile platform uses the desktop
            // flag.
            return Application.isMobilePlatform ? availableOnMobile : availableOnDesktop;
        }
    }
}
