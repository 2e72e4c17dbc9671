/*
 * Turns off 2D light shadows, volumetric light and camera shadow rendering in the loaded scenes.
 * OnEnable applies the overrides at once, on every later scene load and then every two real-time
 * seconds until disabled, so lights that appear later are covered too. Each pass finds every
 * Light2D and UniversalAdditionalCameraData, inactive ones included, and writes the same fixed
 * values.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Performance
{
    public sealed class FuryAndroid2DLightRuntimeOptimizer : MonoBehaviour
    {
        /// <summary>
        /// Seconds between repeated passes, counted in unscaled time so a timeScale of 0 does not
        /// stop them.
        /// </summary>
        private const float ReapplyIntervalSeconds = 2f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            ApplyAndroidLightOverrides();
            StartCoroutine(ReapplyAndroidLightOverrides());
        }

        private void OnDisable()
        {
            // Removes the handler from the static sceneLoaded event so it no longer calls into
            // this component.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StopAllCoroutines();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyAndroidLightOverrides();
        }

        private IEnumerator ReapplyAndroidLightOverrides()
        {
            // One wait object is reused on every loop turn instead of allocating a new one.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(ReapplyIntervalSeconds);
            while (true)
            {
                yield return wait;
                ApplyAndroidLightOverrides();
            }
        }

        private static void ApplyAndroidLightOverrides()
        {
            Light2D[] lights = Object.FindObjectsByType<Light2D>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Light2D light in lights)
            {
                // Unity's overloaded == also treats destroyed objects as null, so these are
                // skipped.
                if (light == null)
                {
                    continue;
                }

                // Intensities are zeroed as well as the flags turned off.
                light.shadowsEnabled = false;
                light.shadowIntensity = 0f;
                light.volumetricShadowsEnabled = false;
                light.shadowVolumeIntensity = 0f;
                light.volumetricEnabled = false;
                light.volumeIntensity = 0f;
            }

            UniversalAdditionalCameraData[] cameraDataItems = Object.FindObjectsByType<UniversalAdditionalCameraData>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < cameraDataItems.Length; i++)
            {
                if (cameraDataItems[i] != null)
                {
                    cameraDataItems[i].renderShadows = false;
                }
            }
        }
    }
}
