/*
 * Animates the alpha, and optionally the color, of a set of sprite renderers to make a flickering
 * or strobing mask light, and passes matching values to their shader through a property block.
 * Awake gathers the renderers, fixes a per-instance seed and speed, and sets the starting timing.
 * Each Update runs Tick: UpdateTargetIntensity picks a target for the chosen mode, the shown
 * intensity eases toward it, and ApplyVisual and ApplyShaderProperties write the results.
 * Random-step and strobe modes act only once the time passes _nextFlickerTime, while wave and
 * noise modes recompute the target every frame. Public setters change color, range, speed or an
 * outside multiplier and show the result at once.
 */
using UnityEngine;

public class BrokenMaskLight2D : MonoBehaviour
{
    /// <summary>
    /// Unity stores enum fields as their numbers, so the explicit values keep saved Inspector
    /// choices tied to the same mode.
    /// </summary>
    public enum FlickerMode
    {
        RandomStep = 0,
        Noise = 1,
        ScrollingNoiseMask = 2,
        Sine = 3,
        Cosine = 4,
        Strobe = 5
    }

    /// <summary>
    /// AlphaOnly keeps each renderer's own RGB and writes only alpha; FullColor replaces the whole
    /// color with glowColor.
    /// </summary>
    public enum VisualColorMode
    {
        FullColor = 0,
        AlphaOnly = 1
    }

    [Header("Targets")]
    [SerializeField] private SpriteRenderer[] maskRenderers = null;
    [SerializeField] private VisualColorMode visualColorMode = VisualColorMode.FullColor;

    [Header("Intensity")]
    [SerializeField] private Color glowColor = new Color(1f, 0.85f, 0.4f, 1f);
    [SerializeField] private float minIntensity = 0f;
    [SerializeField] private float maxIntensity = 1f;

    [Header("Mode")]
    [SerializeField] private FlickerMode flickerMode = FlickerMode.RandomStep;

    [Header("Timing")]
    [Tooltip("Base flickers per second for random mode, or oscillations per second for wave modes")]
    [SerializeField] private float flickerSpeed = 8f;
    [Tooltip("Adds randomness to timing so each flicker isn't uniform")]
    [SerializeField, Range(0f, 1f)] private float randomness = 0.5f;
    [Tooltip("Time offset so multiple lights don't flicker in sync")]
    [SerializeField] private float phaseOffset = 0f;

    [Header("Behavior")]
    [Tooltip("Chance the mask stays OFF on any given flicker (0 = always on, 1 = always off)")]
    [SerializeField, Range(0f, 1f)] private float offChance = 0.3f;
    [Tooltip("How quickly intensity transitions between states")]
    [SerializeField] private float smoothing = 30f;
    [Tooltip("Keeps the wave from reaching fully dark when using sine or cosine")]
    [SerializeField, Range(0f, 1f)] private float waveFloor = 0f;
    [Tooltip("Keeps the noise mode from reaching fully dark")]
    [SerializeField, Range(0f, 1f)] private float noiseFloor = 0f;
    [Tooltip("Offsets the noise sample so similar lights don't move together")]
    [SerializeField] private float noiseSeed = 0f;
    [Tooltip("Assigns a different noise seed to each runtime instance")]
    [SerializeField] private bool randomizeNoiseSeedPerInstance = true;
    [Tooltip("Applies a per-instance speed multiplier so prefab copies don't animate at the same rate")]
    [SerializeField] private bool randomizeSpeedPerInstance = false;
    [Tooltip("Min and max multiplier applied to flicker speed when per-instance speed randomization is enabled")]
    [SerializeField] private Vector2 instanceSpeedMultiplierRange = new Vector2(0.85f, 1.15f);

    [Header("Scrolling Noise Mask")]
    [Tooltip("Optional noise texture for per-pixel scrolling mask patterns. Requires a material using CashRPG/Sprite Scrolling Noise Mask.")]
    [SerializeField] private Texture2D scrollingNoiseTexture = null;
    [Tooltip("Larger values make the noise pattern evolve faster")]
    [SerializeField] private float scrollingNoiseScale = 1f;
    [Tooltip("Speed and direction of the scrolling noise sample")]
    [SerializeField] private Vector2 scrollingNoiseScrollSpeed = new Vector2(1f, 0.35f);
    [Tooltip("Above this value the mask shows, below it the mask hides")]
    [SerializeField, Range(0f, 1f)] private float scrollingNoiseThreshold = 0.5f;
    [Tooltip("Softens the edge between dark and bright areas in the shader pattern")]
    [SerializeField, Range(0.001f, 1f)] private float scrollingNoiseSoftness = 0.15f;
    [Tooltip("How strongly the scrolling noise texture affects the sprite alpha")]
    [SerializeField, Range(0f, 1f)] private float scrollingNoiseStrength = 1f;
    [Tooltip("Inverts the on/off result from the scrolling noise threshold")]
    [SerializeField] private bool invertScrollingNoiseMask = false;
    [Header("Emission")]
    [Tooltip("Uses the underlying sprite RGB as the emission source, useful for colored RGB mask textures.")]
    [SerializeField] private bool scrollingNoiseEmissionUsesSpriteColor = true;
    [Tooltip("HDR emission color. When sprite RGB emission is enabled, this tints/multiplies the mask colors.")]
    [SerializeField, ColorUsage(false, true)] private Color scrollingNoiseEmissionColor = Color.white;
    [Tooltip("Strength of the scrolling noise shader emission. Leave at 0 to disable bloom.")]
    [SerializeField, Range(0f, 10f)] private float scrollingNoiseEmissionStrength = 0f;

    [Header("Strobe")]
    [Tooltip("Number of flashes per burst (e.g. 2 for a double-flash like airplane strobes)")]
    [SerializeField] private int burstCount = 2;
    [Tooltip("How long each flash stays ON, in seconds")]
    [SerializeField] private float flashOnDuration = 0.06f;
    [Tooltip("Gap between flashes within a burst, in seconds")]
    [SerializeField] private float flashOffDuration = 0.06f;
    [Tooltip("Pause between burst end and next burst start, in seconds")]
    [SerializeField] private float cycleInterval = 2f;

    /// <summary>
    /// _targetIntensity is where the mode wants to be and _currentIntensity is the value shown.
    /// After the first Tick, _currentIntensity already includes the external multiplier.
    /// </summary>
    private float _targetIntensity;
    private float _currentIntensity;
    /// <summary>
    /// Time at which RandomStep picks a new target or Strobe changes state; the other modes do not
    /// read it.
    /// </summary>
    private float _nextFlickerTime;
    private float _runtimeNoiseSeed;
    private float _runtimeFlickerSpeed;
    /// <summary>
    /// Kept between 0 and 1 by SetExternalIntensityMultiplier and multiplied into each frame's
    /// target.
    /// </summary>
    private float _externalIntensityMultiplier = 1f;
    /// <summary>
    /// Flashes still to fire in the current strobe burst; the flag below says whether a flash is
    /// lit right now.
    /// </summary>
    private int _strobeFlashesRemaining;
    private bool _strobeIsOn;
    /// <summary>
    /// Created on first use and reused for every renderer each frame.
    /// </summary>
    private MaterialPropertyBlock _propertyBlock;

    /// <summary>
    /// The property IDs are looked up once, so per-frame updates don't hash the names.
    /// </summary>
    private static readonly int NoiseTexId        = Shader.PropertyToID("_NoiseTex");
    private static readonly int NoiseScaleId      = Shader.PropertyToID("_NoiseScale");
    private static readonly int NoiseOffsetId     = Shader.PropertyToID("_NoiseOffset");
    private static readonly int NoiseThresholdId  = Shader.PropertyToID("_NoiseThreshold");
    private static readonly int NoiseSoftnessId   = Shader.PropertyToID("_NoiseSoftness");
    private static readonly int NoiseStrengthId   = Shader.PropertyToID("_NoiseStrength");
    private static readonly int MaskIntensityId   = Shader.PropertyToID("_MaskIntensity");
    private static readonly int InvertNoiseId     = Shader.PropertyToID("_InvertNoise");
    private static readonly int EmissionColorId   = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmissionStrengthId = Shader.PropertyToID("_EmissionStrength");
    private static readonly int EmissionUseSpriteColorId = Shader.PropertyToID("_EmissionUseSpriteColor");

    private void Awake()
    {
        CacheRenderers();

        // With no usable renderer the component disables itself, so Update and Tick stop running.
        if (!HasAnyRenderer())
        {
            Debug.LogWarning(
                "[BrokenMaskLight2D] No SpriteRenderer found on '" + gameObject.name +
                "'. Disabling flicker.",
                this
            );
            enabled = false;
            return;
        }

        // Seed and speed have to be set before timing, because ScheduleNextFlicker reads the speed
        // to place the first random step.
        InitializeRuntimeVariation();
        _targetIntensity = maxIntensity;
        _currentIntensity = maxIntensity;
        InitializeTiming(Time.time);
        ApplyVisual(_currentIntensity * _externalIntensityMultiplier);
    }

    private void Update()
    {
        // Renderers can be destroyed after Awake; once none remain, frames are skipped instead of
        // writing to them.
        if (!HasAnyRenderer())
            return;

        Tick(Time.time, Time.deltaTime);
    }

    public void SetBaseColor(Color color)
    {
        glowColor = color;
        ApplyVisual(_currentIntensity * _externalIntensityMultiplier);
    }

    public void SetExternalIntensityMultiplier(float multiplier)
    {
        // Example: 1.5 becomes 1 and -0.2 becomes 0. The change shows at once instead of waiting
        // for the next Tick.
        _externalIntensityMultiplier = Mathf.Clamp01(multiplier);
        ApplyVisual(_currentIntensity * _externalIntensityMultiplier);
    }

    public void SetIntensityRange(float minValue, float maxValue)
    {
        // Orders and floors the pair: (0.8, 0.2) gives 0.2 to 0.8, (-1, 0.5) gives 0 to 0.5, and
        // (-2, -1) gives 0 to 0.
        float newMin = Mathf.Max(0f, Mathf.Min(minValue, maxValue));
        float newMax = Mathf.Max(newMin, Mathf.Max(minValue, maxValue));

        if (Mathf.Approximately(minIntensity, newMin) && Mathf.Approximately(maxIntensity, newMax))
            return;

        minIntensity = newMin;
        maxIntensity = newMax;
        // Pulls the current and target values inside the new range, so the light doesn't sit
        // outside it until the next target is picked.
        _targetIntensity = Mathf.Clamp(_targetIntensity, minIntensity, maxIntensity);
        _currentIntensity = Mathf.Clamp(_currentIntensity, minIntensity, maxIntensity);
        ApplyVisual(_currentIntensity * _externalIntensityMultiplier);
    }

    public void SetFlickerSpeed(float speed)
    {
        // Replaces _runtimeFlickerSpeed outright, so any per-instance multiplier chosen in Awake
        // is dropped. Timing and strobe state are reset as well.
        float newSpeed = Mathf.Max(0.01f, speed);
        if (Mathf.Approximately(flickerSpeed, newSpeed))
            return;

        flickerSpeed = newSpeed;
        _runtimeFlickerSpeed = flickerSpeed;
        InitializeTiming(Time.time + phaseOffset);
    }

    public void SetFlickerProfile(float minValue, float maxValue, float speed)
    {
        // Sets the range first, then the speed; each step returns early when nothing changes.
        SetIntensityRange(minValue, maxValue);
        SetFlickerSpeed(speed);
    }

    private void CacheRenderers()
    {
        // An array set in the Inspector is kept as is, even if its entries are null.
        if (maskRenderers != null && maskRenderers.Length > 0)
            return;

        maskRenderers = GetComponentsInChildren<SpriteRenderer>(true);
    }

    private bool HasAnyRenderer()
    {
        if (maskRenderers == null || maskRenderers.Length == 0)
            return false;

        for (int i = 0; i < maskRenderers.Length; i++)
        {
            if (maskRenderers[i] != null)
                return true;
        }

        return false;
    }

    private void Tick(float currentTime, float deltaTime)
    {
        UpdateTargetIntensity(currentTime);

        // Both branches aim at the target already scaled by the external multiplier, so
        // _currentIntensity goes to ApplyVisual without being scaled again.
        float targetDisplayed = _targetIntensity * _externalIntensityMultiplier;

        if (flickerMode == FlickerMode.Strobe)
        {
            // Strobe snaps straight to the target so short flashes such as 0.06 s reach full
            // brightness. The other modes move at most smoothing × deltaTime per frame.
            _currentIntensity = targetDisplayed;
        }
        else
        {
            _currentIntensity = Mathf.MoveTowards(_currentIntensity, targetDisplayed, smoothing * deltaTime);
        }

        ApplyVisual(_currentIntensity);
        ApplyShaderProperties(currentTime, _currentIntensity);
    }

    private void UpdateTargetIntensity(float currentTime)
    {
        switch (flickerMode)
        {
            case FlickerMode.Noise:
                _targetIntensity = EvaluateNoise(currentTime);
                break;

            case FlickerMode.ScrollingNoiseMask:
                _targetIntensity = EvaluateScrollingNoiseMask(currentTime);
                break;

            case FlickerMode.Sine:
                _targetIntensity = EvaluateWave(currentTime, false);
                break;

            case FlickerMode.Cosine:
                _targetIntensity = EvaluateWave(currentTime, true);
                break;

            case FlickerMode.Strobe:
                if (currentTime >= _nextFlickerTime)
                    AdvanceStrobeState(currentTime);
                break;

            default:
                // The next time is counted from the current time, not from the missed one, so a
                // late frame shifts the schedule instead of causing catch-up steps.
                if (currentTime >= _nextFlickerTime)
                {
                    FlickerRandomStep();
                    ScheduleNextFlicker(currentTime);
                }
                break;
        }
    }

    /// <summary>
    /// Example with burstCount 2, on 0.06, off 0.06 and interval 2. From off with 0 left, it loads
    /// 2 and lights, leaving 1. After 0.06 s it goes dark with 1 left, so it waits 0.06 s. It
    /// lights again, leaving 0. After 0.06 s it goes dark with 0 left and waits 2 s before the next
    /// burst.
    /// </summary>
    private void AdvanceStrobeState(float currentTime)
    {
        if (_strobeIsOn)
        {
            _strobeIsOn = false;
            _targetIntensity = minIntensity;

            if (_strobeFlashesRemaining > 0)
                _nextFlickerTime = currentTime + Mathf.Max(flashOffDuration, 0.001f);
            else
                _nextFlickerTime = currentTime + Mathf.Max(cycleInterval, 0.01f);
        }
        else
        {
            if (_strobeFlashesRemaining <= 0)
                _strobeFlashesRemaining = Mathf.Max(1, burstCount);

            _strobeFlashesRemaining--;
            _strobeIsOn = true;
            _targetIntensity = maxIntensity;
            _nextFlickerTime = currentTime + Mathf.Max(flashOnDuration, 0.001f);
        }
    }

    private float EvaluateWave(float currentTime, bool useCosine)
    {
        float floor = Mathf.Clamp01(waveFloor);
        // Converts seconds to radians, so at speed 8 the wave completes 8 cycles per second.
        // Cosine starts at its peak at time zero, sine at its midpoint.
        float time = (currentTime + phaseOffset) * GetCurrentFlickerSpeed() * Mathf.PI * 2f;
        float raw = useCosine ? Mathf.Cos(time) : Mathf.Sin(time);
        float normalized = (raw + 1f) * 0.5f;
        // Example with waveFloor 0.2 and range 0 to 1: raw -1 gives normalized 0, shaped 0.2 and
        // intensity 0.2, while raw 1 gives 1.
        float shaped = Mathf.Lerp(floor, 1f, normalized);
        return Mathf.Lerp(minIntensity, maxIntensity, shaped);
    }

    private float EvaluateNoise(float currentTime)
    {
        float floor = Mathf.Clamp01(noiseFloor);
        // X moves with time from the seed while Y stays fixed at the seed, so each instance walks
        // its own row of the noise field. Mathf.Lerp clamps its t, so Perlin values slightly
        // outside 0 to 1 still stay in range.
        float noise = Mathf.PerlinNoise((currentTime + phaseOffset) * GetCurrentFlickerSpeed() + _runtimeNoiseSeed, _runtimeNoiseSeed);
        float shaped = Mathf.Lerp(floor, 1f, noise);
        return Mathf.Lerp(minIntensity, maxIntensity, shaped);
    }

    private float EvaluateScrollingNoiseMask(float currentTime)
    {
        // With a texture assigned, the per-pixel pattern comes from the shader, so the CPU holds
        // the overall level at maximum.
        if (scrollingNoiseTexture != null)
            return maxIntensity;

        float time = (currentTime + phaseOffset) * GetCurrentFlickerSpeed();
        float scale = Mathf.Max(0.001f, scrollingNoiseScale);
        // Unlike the offset sent to the shader, this one is multiplied by the scale, so larger
        // scales move faster through the CPU noise.
        Vector2 offset = scrollingNoiseScrollSpeed * time * scale;
        float sampleX = _runtimeNoiseSeed + offset.x;
        // Y starts from a scaled copy of the seed, so the X and Y starting points differ.
        float sampleY = _runtimeNoiseSeed * 0.6180339f + offset.y;

        float noiseValue = Mathf.PerlinNoise(sampleX, sampleY);
        if (invertScrollingNoiseMask)
            noiseValue = 1f - noiseValue;

        return Mathf.Lerp(minIntensity, maxIntensity, noiseValue);
    }

    private void FlickerRandomStep()
    {
        // With offChance 0.3, about 30% of steps drop to minIntensity; the rest pick a uniform
        // value in the range.
        bool turnOff = Random.value < offChance;
        if (turnOff)
            _targetIntensity = minIntensity;
        else
            _targetIntensity = Random.Range(minIntensity, maxIntensity);
    }

    private void InitializeTiming(float currentTime)
    {
        _strobeIsOn = false;
        _strobeFlashesRemaining = 0;

        if (flickerMode == FlickerMode.RandomStep)
        {
            ScheduleNextFlicker(currentTime);
        }
        else
        {
            // The other modes act on their first Tick; for Strobe this lights the first flash at
            // once.
            _nextFlickerTime = currentTime;
        }
    }

    private void ScheduleNextFlicker(float currentTime)
    {
        // Example: speed 8 gives 0.125 s, and randomness 0.5 adds ±0.0625 s, so the next step
        // lands 0.0625 to 0.1875 s away. Randomness of at most 1 keeps the interval from going
        // negative.
        float baseInterval = 1f / GetCurrentFlickerSpeed();
        float randomOffset = baseInterval * randomness * Random.Range(-1f, 1f);
        _nextFlickerTime = currentTime + baseInterval + randomOffset;
    }

    private void InitializeRuntimeVariation()
    {
        // Adds 0 to 1000 to the configured seed, so copies of a prefab sample different parts of
        // the noise.
        _runtimeNoiseSeed = randomizeNoiseSeedPerInstance
            ? noiseSeed + (Random.value * 1000f)
            : noiseSeed;

        if (randomizeSpeedPerInstance)
        {
            // Sorts min and max first, so a range entered as (1.15, 0.85) behaves like (0.85,
            // 1.15).
            float minSpeedMultiplier = Mathf.Min(instanceSpeedMultiplierRange.x, instanceSpeedMultiplierRange.y);
            float maxSpeedMultiplier = Mathf.Max(instanceSpeedMultiplierRange.x, instanceSpeedMultiplierRange.y);
            _runtimeFlickerSpeed = flickerSpeed * Random.Range(minSpeedMultiplier, maxSpeedMultiplier);
        }
        else
        {
            _runtimeFlickerSpeed = flickerSpeed;
        }
    }

    private float GetCurrentFlickerSpeed()
    {
        // The 0.01 floor keeps ScheduleNextFlicker from dividing by zero and caps the base
        // interval at 100 s.
        return Mathf.Max(0.01f, _runtimeFlickerSpeed);
    }

    private void ApplyVisual(float intensity)
    {
        if (maskRenderers == null)
            return;

        Color color = glowColor;
        // Scales glowColor's own alpha: alpha 1 at intensity 0.4 gives 0.4. Intensity above 1 is
        // clamped.
        color.a *= Mathf.Clamp01(intensity);

        for (int i = 0; i < maskRenderers.Length; i++)
        {
            SpriteRenderer renderer = maskRenderers[i];

            if (renderer == null)
                continue;

            if (visualColorMode == VisualColorMode.AlphaOnly)
            {
                Color currentColor = renderer.color;
                currentColor.a = color.a;
                renderer.color = currentColor;
            }
            else
            {
                renderer.color = color;
            }
        }
    }

    private void ApplyShaderProperties(float currentTime, float intensity)
    {
        if (maskRenderers == null)
            return;

        if (_propertyBlock == null)
            _propertyBlock = new MaterialPropertyBlock();

        float time = (currentTime + phaseOffset) * GetCurrentFlickerSpeed();
        Vector2 offset = scrollingNoiseScrollSpeed * time;

        for (int i = 0; i < maskRenderers.Length; i++)
        {
            SpriteRenderer renderer = maskRenderers[i];
            if (renderer == null)
                continue;

            // Reading the renderer's current block first replaces whatever the shared block held
            // from the previous renderer, and keeps values other code set on this renderer.
            renderer.GetPropertyBlock(_propertyBlock);

            // Noise properties are written only in ScrollingNoiseMask mode. The texture is set
            // only when one is assigned; otherwise any texture already on the block is left alone.
            if (flickerMode == FlickerMode.ScrollingNoiseMask)
            {
                if (scrollingNoiseTexture != null)
                    _propertyBlock.SetTexture(NoiseTexId, scrollingNoiseTexture);

                _propertyBlock.SetFloat(NoiseScaleId, Mathf.Max(0.001f, scrollingNoiseScale));
                _propertyBlock.SetVector(NoiseOffsetId, new Vector4(offset.x, offset.y, 0f, 0f));
                _propertyBlock.SetFloat(NoiseThresholdId, scrollingNoiseThreshold);
                _propertyBlock.SetFloat(NoiseSoftnessId, Mathf.Max(0.001f, scrollingNoiseSoftness));
                _propertyBlock.SetFloat(NoiseStrengthId, scrollingNoiseStrength);
                // Booleans are sent as 1 or 0 because they are set as float properties.
                _propertyBlock.SetFloat(InvertNoiseId, invertScrollingNoiseMask ? 1f : 0f);
            }

            // Intensity, emission color, emission strength and the sprite-color flag go to every
            // renderer in every mode.
            _propertyBlock.SetFloat(MaskIntensityId, Mathf.Clamp01(intensity));
            _propertyBlock.SetColor(EmissionColorId, scrollingNoiseEmissionColor);
            _propertyBlock.SetFloat(EmissionStrengthId, scrollingNoiseEmissionStrength);
            _propertyBlock.SetFloat(EmissionUseSpriteColorId, scrollingNoiseEmissionUsesSpriteColor ? 1f : 0f);

            renderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
