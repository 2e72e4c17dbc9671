/*
 * Fades the glow of mask sprite renderers by in-game hour, using the same 18:00 fade-in and 05:00
 * fade-out schedule as LightTimeElement. It polls a TimeOfDayHandler in its own Update, looking it
 * up in Start and again each frame until one is found. Renderers under a BrokenMaskLight2D get a
 * base color and a multiplier through that component; all other renderers get their color or alpha
 * set directly.
 */
using UnityEngine;
using GallaTix.GarsaTo.Handlers;

public class MaskLightTimeElement : MonoBehaviour
{
    [Header("Mask Renderers")]
    [SerializeField] SpriteRenderer[] maskRenderers;

    [Header("Glow Settings")]
    [Tooltip("When disabled, the time element only drives opacity/intensity and keeps each mask's existing color.")]
    [SerializeField] bool applyGlowColor = true;
    [SerializeField] Color nightGlowColor = new Color(1f, 0.85f, 0.4f, 1f);
    [SerializeField][Range(0f, 1f)] float maxOpacity = 1f;
    [SerializeField] float fadeDurationInGameMinutes = 30f;

    TimeOfDayHandler handler;
    BrokenMaskLight2D[] brokenMaskLights;

    const float FADE_IN_START  = 18f;
    const float FADE_OUT_START = 5f;

    void Awake()
    {
        CacheMaskRenderers();
    }

    void Start()
    {
        TryResolveHandler();
    }

    void Update()
    {
        // Until a handler is found, each frame retries the lookup, which also refreshes the
        // renderer and broken-mask caches.
        if (handler == null && !TryResolveHandler()) return;

        float currentHour = handler.ElapsedTime / 60f;
        ApplyIntensity(GetIntensityForHour(currentHour));
    }

    bool TryResolveHandler()
    {
        CacheMaskRenderers();
        CacheBrokenMaskLights();

        handler = FindObjectOfType<TimeOfDayHandler>();
        if (handler == null) return false;

        // Syncs at once, so the masks are right on the frame the handler is found.
        SyncToCurrentTime();
        return true;
    }

    float GetIntensityForHour(float hour)
    {
        hour = Mathf.Repeat(hour, 24f);
        // The duration is floored at 0.001 h, so a zero setting gives a near-instant fade.
        float fadeDurationInHours = Mathf.Max(0.001f, fadeDurationInGameMinutes / 60f);
        float fadeInEnd = FADE_IN_START + fadeDurationInHours;
        float fadeOutEnd = FADE_OUT_START + fadeDurationInHours;

        if (hour >= fadeInEnd || hour < FADE_OUT_START) return 1f;
        if (hour >= FADE_IN_START && hour < fadeInEnd) return (hour - FADE_IN_START) / fadeDurationInHours;
        if (hour >= FADE_OUT_START && hour < fadeOutEnd) return 1f - (hour - FADE_OUT_START) / fadeDurationInHours;
        return 0f;
    }

    void SyncToCurrentTime()
    {
        if (handler == null) return;

        float currentHour = handler.ElapsedTime / 60f;
        ApplyIntensity(GetIntensityForHour(currentHour));
    }

    void ApplyIntensity(float intensity)
    {
        if (maskRenderers == null) return;

        // Alpha is glow alpha × maxOpacity × intensity, so 1 × 0.8 × 0.5 gives 0.4.
        Color emissionColor = new Color(
            nightGlowColor.r,
            nightGlowColor.g,
            nightGlowColor.b,
            nightGlowColor.a * maxOpacity * intensity
        );
        float multiplier = Mathf.Clamp01(intensity);

        if (brokenMaskLights != null)
        {
            foreach (var brokenMask in brokenMaskLights)
            {
                if (brokenMask == null) continue;
                // Broken masks get the base color without intensity; intensity reaches them
                // separately through the multiplier, so their own logic can combine the two.
                if (applyGlowColor)
                    brokenMask.SetBaseColor(new Color(
                        nightGlowColor.r, nightGlowColor.g,
                        nightGlowColor.b, nightGlowColor.a * maxOpacity
                    ));
                brokenMask.SetExternalIntensityMultiplier(multiplier);
            }
        }

        // fallback: aplica direto nos sprite renderers sem BrokenMaskLight2D
        foreach (var sr in maskRenderers)
        {
            if (sr == null) continue;
            // Renderers under a BrokenMaskLight2D were handled above and are skipped, so their
            // color is not written twice.
            if (sr.GetComponentInParent<BrokenMaskLight2D>() != null) continue;

            if (applyGlowColor)
            {
                sr.color = emissionColor;
            }
            else
            {
                // Only alpha changes here; the mask keeps its own RGB.
                var c = sr.color;
                c.a = nightGlowColor.a * maxOpacity * multiplier;
                sr.color = c;
            }
        }
    }

    void CacheMaskRenderers()
    {
        // Child renderers are only collected when no non-null renderer is assigned, so an array
        // holding only nulls is replaced as well.
        if (HasAssignedMaskRenderers())
        {
            return;
        }

        maskRenderers = GetComponentsInChildren<SpriteRenderer>(true);
    }

    bool HasAssignedMaskRenderers()
    {
        if (maskRenderers == null || maskRenderers.Length == 0)
        {
            return false;
        }

        foreach (var renderer in maskRenderers)
        {
            if (renderer != null)
            {
                return true;
            }
        }

        return false;
    }

    void CacheBrokenMaskLights()
    {
        CacheMaskRenderers();

        if (maskRenderers == null || maskRenderers.Length == 0)
        {
            brokenMaskLights = System.Array.Empty<BrokenMaskLight2D>();
            return;
        }

        // The HashSet removes duplicates when several renderers share one BrokenMaskLight2D
        // parent, so each is updated once per frame.
        System.Collections.Generic.HashSet<BrokenMaskLight2D> uniqueBrokenMaskLights = new System.Collections.Generic.HashSet<BrokenMaskLight2D>();
        foreach (var maskRenderer in maskRenderers)
        {
            if (maskRenderer == null) continue;

            BrokenMaskLight2D brokenMaskLight = maskRenderer.GetComponentInParent<BrokenMaskLight2D>();
            if (brokenMaskLight != null)
            {
                uniqueBrokenMaskLights.Add(brokenMaskLight);
            }
        }

        brokenMaskLights = new BrokenMaskLight2D[uniqueBrokenMaskLights.Count];
        uniqueBrokenMaskLights.CopyTo(brokenMaskLights);
    }
}
