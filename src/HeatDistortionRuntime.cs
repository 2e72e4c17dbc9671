using UnityEngine;

namespace CashRPG.Rendering
{
    /// <summary>
    /// The scene-wide heat distortion strength that the distortion shader reads as a global. Room
    /// triggers claim ownership on entry; only the current owner may set or clear the override, so
    /// a room fading out cannot undo the room the player just entered.
    /// </summary>
    public static class HeatDistortionRuntime
    {
        private static readonly int IntensityId = Shader.PropertyToID("_HeatDistortionIntensity");

        private static int _ownerId;
        private static bool _hasOwner;

        public static bool HasIntensityOverride { get; private set; }
        public static float Intensity { get; private set; }

        public static void ClaimOwner(int ownerId)
        {
            _ownerId = ownerId;
            _hasOwner = true;
        }

        public static void SetIntensity(float intensity, int ownerId)
        {
            if (!IsOwner(ownerId))
            {
                return;
            }

            Intensity = Mathf.Clamp01(intensity);
            HasIntensityOverride = true;
            Shader.SetGlobalFloat(IntensityId, Intensity);
        }

        public static void ClearIntensityOverride(int ownerId)
        {
            if (!IsOwner(ownerId))
            {
                return;
            }

            Intensity = 0f;
            HasIntensityOverride = false;
            Shader.SetGlobalFloat(IntensityId, 0f);
        }

        private static bool IsOwner(int ownerId)
        {
            return !_hasOwner || _ownerId == ownerId;
        }
    }
}
