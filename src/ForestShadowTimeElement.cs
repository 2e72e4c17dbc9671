/*
 * Drives a forest shadow shader's day and night look from the game clock. Each frame
 * ApplyCurrentTime reads the clock from a TimeOfDayHandler and turns its minutes into an hour.
 * ApplyAtHour then blends each day value with its night counterpart by a weight from GetNightBlend
 * and writes the results into every target renderer through one shared MaterialPropertyBlock.
 * EnsureReferences fills in a missing handler or renderer list on each pass, so both can be left
 * empty in the Inspector.
 */
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

[DisallowMultipleComponent]
public class ForestShadowTimeElement : MonoBehaviour
{
    /// <summary>
    /// The day and night profiles pair up field by field: a field is used as is when the night
    /// weight is 0 or 1 and is mixed linearly in between.
    /// </summary>
    [Header("Day Profile")]
    [SerializeField, Range(0f, 1f)] private float dayEffectStrength = 1f;
    [SerializeField, Range(0f, 1f)] private float dayShadowFloor = 0.42f;
    [SerializeField] private float dayLightSpotStrength = 1.10f;
    [SerializeField, Range(0f, 1f)] private float daySunFleckStrength = 0.12f;
    [SerializeField] private Color dayShadowTint = Color.white;
    [SerializeField] private Color dayHighlightTint = Color.white;

    [Header("Night Profile")]
    [SerializeField, Range(0f, 1f)] private float nightEffectStrength = 0.12f;
    [SerializeField, Range(0f, 1f)] private float nightShadowFloor = 0.72f;
    [SerializeField] private float nightLightSpotStrength = 0.35f;
    [SerializeField, Range(0f, 1f)] private float nightSunFleckStrength = 0.02f;
    [SerializeField] private Color nightShadowTint = new Color(0.82f, 0.88f, 1f, 1f);
    [SerializeField] private Color nightHighlightTint = new Color(0.78f, 0.86f, 1f, 1f);

    [Header("Targets")]
    [SerializeField] private Renderer[] targetRenderers;
    [SerializeField] private TimeOfDayHandler handler;

    /// <summary>
    /// Reused for every renderer on every frame, so no block is allocated per call.
    /// </summary>
    private MaterialPropertyBlock _propertyBlock;
    /// <summary>
    /// Property IDs are hashed once for the type, so the per-frame Set calls skip string lookups.
    /// </summary>
    private static readonly int EffectStrengthId = Shader.PropertyToID("_EffectStrength");
    private static readonly int ShadowFloorId = Shader.PropertyToID("_ShadowFloor");
    private static readonly int LightSpotStrengthId = Shader.PropertyToID("_LightSpotStrength");
    private static readonly int SunFleckStrengthId = Shader.PropertyToID("_SunFleckStrength");
    private static readonly int ShadowTintId = Shader.PropertyToID("_ShadowTint");
    private static readonly int HighlightTintId = Shader.PropertyToID("_HighlightTint");

    void Awake()
    {
        EnsureReferences();
        _propertyBlock = new MaterialPropertyBlock();
    }

    void Start()
    {
        ApplyCurrentTime();
    }

    void Update()
    {
        // Keep LightSpot synced with the actual game clock so it never appears
        // as if it is running on a different time scale.
        ApplyCurrentTime();
    }

    private void ApplyCurrentTime()
    {
        EnsureReferences();
        if (handler == null || targetRenderers == null || targetRenderers.Length == 0)
        {
            return;
        }

        // ElapsedTime is divided by 60 to get hours, so a value of 330 gives hour 5.5.
        float currentDayMinutes = handler.ElapsedTime;
        float hour = currentDayMinutes / 60f;
        ApplyAtHour(hour);
    }

    private void ApplyAtHour(float hour)
    {
        EnsureReferences();
        if (targetRenderers == null || targetRenderers.Length == 0)
        {
            return;
        }

        if (_propertyBlock == null)
        {
            _propertyBlock = new MaterialPropertyBlock();
        }

        // At hour 5 the weight is 0.5, so with the defaults effect strength is Lerp(1, 0.12, 0.5)
        // = 0.56 and shadow floor is Lerp(0.42, 0.72, 0.5) = 0.57.
        float nightBlend = GetNightBlend(hour);
        float effectStrength = Mathf.Lerp(dayEffectStrength, nightEffectStrength, nightBlend);
        float shadowFloor = Mathf.Lerp(dayShadowFloor, nightShadowFloor, nightBlend);
        float lightSpotStrength = Mathf.Lerp(dayLightSpotStrength, nightLightSpotStrength, nightBlend);
        float sunFleckStrength = Mathf.Lerp(daySunFleckStrength, nightSunFleckStrength, nightBlend);
        Color shadowTint = Color.Lerp(dayShadowTint, nightShadowTint, nightBlend);
        Color highlightTint = Color.Lerp(dayHighlightTint, nightHighlightTint, nightBlend);

        for (int i = 0; i < targetRenderers.Length; i++)
        {
            Renderer targetRenderer = targetRenderers[i];
            if (targetRenderer == null)
            {
                continue;
            }

            // Reading the renderer's current block first keeps any other overrides on it, because
            // SetPropertyBlock replaces the renderer's whole block.
            targetRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetFloat(EffectStrengthId, effectStrength);
            _propertyBlock.SetFloat(ShadowFloorId, shadowFloor);
            _propertyBlock.SetFloat(LightSpotStrengthId, lightSpotStrength);
            _propertyBlock.SetFloat(SunFleckStrengthId, sunFleckStrength);
            _propertyBlock.SetColor(ShadowTintId, shadowTint);
            _propertyBlock.SetColor(HighlightTintId, highlightTint);
            targetRenderer.SetPropertyBlock(_propertyBlock);
        }
    }

    /// <summary>
    /// The scene search for a handler runs only while the field is null, so it repeats on every
    /// call until one is found. An empty renderer list falls back to this object's own Renderer and
    /// stays empty if there is none.
    /// </summary>
    private void EnsureReferences()
    {
        if (handler == null)
        {
            handler = FindObjectOfType<TimeOfDayHandler>();
        }

        if (targetRenderers == null || targetRenderers.Length == 0)
        {
            Renderer selfRenderer = GetComponent<Renderer>();
            if (selfRenderer != null)
            {
                targetRenderers = new[] { selfRenderer };
            }
        }
    }

    /// <summary>
    /// Maps an hour to a night weight. It is 1 before 4:00 and from 19:00 on, falls from 1 to 0
    /// between 4 and 6, is 0 through the day, and rises from 0 to 1 between 17 and 19. For example,
    /// hour 18 gives 0.5. Hours below 0 or at 24 and above fall through to 1.
    /// </summary>
    private static float GetNightBlend(float hour)
    {
        // Fade out before sunrise so the whole scene returns together at dawn.
        if (hour >= 4f && hour < 6f)
        {
            return 1f - ((hour - 4f) / 2f);
        }

        if (hour >= 6f && hour < 17f)
        {
            return 0f;
        }

        // Return slowly before late night so the change feels seamless.
        if (hour >= 17f && hour < 19f)
        {
            return (hour - 17f) / 2f;
        }

        return 1f;
    }
}
