/*
 * Animates the intensity of a Light2D found on this object or its children so it looks faulty,
 * using random steps, Perlin noise, sine or cosine waves, or timed strobe bursts. While enabled in
 * play mode it registers with LightUpdateRunner, and RunnerTick advances it. Each tick a target
 * intensity is chosen for the current time, scaled by an external multiplier, then eased toward at
 * a fixed rate, except that strobe snaps to it. Random-step and strobe modes keep a next-event
 * time, while wave and noise modes derive the target directly from time. The per-instance noise
 * seed and speed are fixed once in Awake.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class BrokenLight2D : MonoBehaviour
{
    public enum FlickerMode
    {
        RandomStep,
        Noise,
        Sine,
        Cosine,
        Strobe
    }

    [Header("Intensity")]
    [SerializeField] private float maxIntensity = 1f;
    [SerializeField] private float minIntensity = 0f;
    [Header("Mode")]
    [SerializeField] private FlickerMode flickerMode = FlickerMode.RandomStep;

    [Header("Timing")]
    [Tooltip("Base flickers per second for random mode, or oscillations per second for wave modes")]
    [SerializeField] private float flickerSpeed = 8f;
    [Tooltip("Adds randomness to timing so each flicker isn't uniform")]
    [Range(0f, 1f)] [SerializeField] private float randomness = 0.5f;
    [Tooltip("Time offset so multiple lights don't flicker in sync")]
    [SerializeField] private float phaseOffset = 0f;
    [Tooltip("Keeps the wave from reaching fully dark when using sine or cosine")]
    [Range(0f, 1f)]
    [SerializeField] private float waveFloor = 0f;
    [Tooltip("Keeps the noise mode from reaching fully dark")]
    [Range(0f, 1f)]
    [SerializeField] private float noiseFloor = 0f;
    [Tooltip("Offsets the noise sample so similar lights don't move together")]
    [SerializeField] private float noiseSeed = 0f;
    [Tooltip("Assigns a different noise seed to each runtime instance")]
    [SerializeField] private bool randomizeNoiseSeedPerInstance = true;
    [Tooltip("Applies a per-instance speed multiplier so prefab copies don't animate at the same rate")]
    [SerializeField] private bool randomizeSpeedPerInstance = false;
    [Tooltip("Min and max multiplier applied to flicker speed when per-instance speed randomization is enabled")]
    [SerializeField] private Vector2 instanceSpeedMultiplierRange = new Vector2(0.85f, 1.15f);

    [Header("Behavior")]
    [Tooltip("Chance the light stays OFF on any given flicker (0 = always on, 1 = always off)")]
    [Range(0f, 1f)] [SerializeField] private float offChance = 0.3f;
    [Tooltip("How quickly intensity transitions between states")]
    [SerializeField] private float smoothing = 30f;
    [Tooltip("If enabled, strobe flashes only happen when TriggerStrobeBurst is called")]
    [SerializeField] private bool triggerStrobeManually = false;

    [Header("Strobe")]
    [Tooltip("Number of flashes per burst (e.g. 2 for a double-flash like airplane strobes)")]
    [SerializeField] private int burstCount = 2;
    [Tooltip("How long each flash stays ON, in seconds")]
    [SerializeField] private float flashOnDuration = 0.06f;
    [Tooltip("Gap between flashes within a burst, in seconds")]
    [SerializeField] private float flashOffDuration = 0.06f;
    [Tooltip("Pause between burst end and next burst start, in seconds")]
    [SerializeField] private float cycleInterval = 2f;

    private Light2D _light;
    /// <summary>
    /// Goal intensity before the external multiplier, written by the mode logic and approached in
    /// Tick.
    /// </summary>
    private float _targetIntensity;
    /// <summary>
    /// Time of the next random step or strobe transition; wave and noise modes ignore it.
    /// </summary>
    private float _nextFlickerTime;
    private float _runtimeNoiseSeed;
    private float _runtimeFlickerSpeed;
    /// <summary>
    /// Scale in 0..1 applied to every target, set from outside through
    /// SetExternalIntensityMultiplier; it starts at 1 so the light is unaffected.
    /// </summary>
    private float _externalIntensityMultiplier = 1f;
    /// <summary>
    /// Flashes still to fire in the current strobe burst, not counting one that is lit now.
    /// </summary>
    private int _strobeFlashesRemaining;
    private bool _strobeIsOn;
    /// <summary>
    /// Set by TriggerStrobeBurst and cleared at the end of the burst; in manual strobe mode the
    /// light stays at minimum while it is false.
    /// </summary>
    private bool _manualStrobeActive;

    private void Awake()
    {
        CacheLight();
        // Without a light there is nothing to drive, so the component switches itself off and
        // skips setup.
        if (_light == null)
        {
            Debug.LogWarning($"[BrokenLight2D] No Light2D found on '{gameObject.name}'. Disabling flicker.", this);
            enabled = false;
            return;
        }

        InitializeRuntimeVariation();
        _targetIntensity = maxIntensity;
        // Timing is reset again by OnEnable, shifted by phaseOffset, whenever the component is
        // enabled in play mode.
        InitializeTiming(Time.time);
    }

    public void RunnerTick(float currentTime, float deltaTime)
    {
        // A missing, inactive or disabled light is skipped and keeps its last intensity.
        if (_light == null || !_light.isActiveAndEnabled)
        {
            return;
        }

        Tick(currentTime, deltaTime);
    }

    public void SetExternalIntensityMultiplier(float multiplier)
    {
        // Values outside 0..1 are clamped, so 1.5 acts as 1 and -0.2 as 0.
        _externalIntensityMultiplier = Mathf.Clamp01(multiplier);
    }

    public void TriggerStrobeBurst()
    {
        CacheLight();
        if (_light == null)
        {
            return;
        }

        _manualStrobeActive = true;
        _strobeIsOn = true;
        // The first flash is lit right here, so it counts against the burst: burstCount 2 leaves 1
        // more flash, and a burstCount of 0 or less still yields this single flash.
        _strobeFlashesRemaining = Mathf.Max(1, burstCount) - 1;
        _targetIntensity = maxIntensity;
        // Writes the light directly instead of waiting for Tick, so the flash shows at once.
        _light.intensity = maxIntensity * _externalIntensityMultiplier;
        // The 0.001 s minimum keeps a zero or negative duration from ending the flash at the
        // instant it starts.
        _nextFlickerTime = Time.time + Mathf.Max(flashOnDuration, 0.001f);
    }

    private void CacheLight()
    {
        // GetComponentInChildren also checks this object itself, so the light may sit on the same
        // object or below it.
        _light = GetComponentInChildren<Light2D>();
    }

    private void Tick(float currentTime, float deltaTime)
    {
        UpdateTargetIntensity(currentTime);
        // Example: a target of 0.8 with a multiplier of 0.5 asks for 0.4.
        float desiredIntensity = _targetIntensity * _externalIntensityMultiplier;

        float currentIntensity = _light.intensity;
        // Strobe jumps straight to the target for crisp flashes; other modes move at most
        // smoothing × deltaTime per tick, e.g. 30 × 0.016 ≈ 0.48 intensity per frame.
        float smoothedIntensity = flickerMode == FlickerMode.Strobe
            ? desiredIntensity
            : Mathf.MoveTowards(currentIntensity, desiredIntensity, smoothing * deltaTime);

        // Writes the light only when the value actually changes.
        if (!Mathf.Approximately(smoothedIntensity, currentIntensity))
        {
            _light.intensity = smoothedIntensity;
        }
    }

    private void UpdateTargetIntensity(float currentTime)
    {
        switch (flickerMode)
        {
            case FlickerMode.Noise:
                _targetIntensity = EvaluateNoise(currentTime);
                break;
            case FlickerMode.Sine:
                _targetIntensity = EvaluateWave(currentTime, useCosine: false);
                break;
            case FlickerMode.Cosine:
                _targetIntensity = EvaluateWave(currentTime, useCosine: true);
                break;
            case FlickerMode.Strobe:
                // In manual strobe mode the light rests at minimum until a burst is triggered.
                if (triggerStrobeManually && !_manualStrobeActive)
                {
                    _targetIntensity = minIntensity;
                    break;
                }
                if (currentTime >= _nextFlickerTime)
                {
                    AdvanceStrobeState(currentTime);
                }
                break;
            default:
                // RandomStep, and any value not matched above, picks a new random target when due
                // and then schedules the next step.
                if (currentTime >= _nextFlickerTime)
                {
                    FlickerRandomStep();
                    ScheduleNextFlicker(currentTime);
                }
                break;
        }
    }

    private void AdvanceStrobeState(float currentTime)
    {
        // Strobe works as two states: an ending flash goes dark and waits either the short gap
        // when flashes remain or the long cycle interval when the burst is done.
        if (_strobeIsOn)
        {
            _strobeIsOn = false;
            _targetIntensity = minIntensity;

            if (_strobeFlashesRemaining > 0)
            {
                _nextFlickerTime = currentTime + Mathf.Max(flashOffDuration, 0.001f);
            }
            else
            {
                // Ends a manual burst; in automatic mode the flag is already false and the next
                // burst starts after the interval.
                _manualStrobeActive = false;
                _nextFlickerTime = currentTime + Mathf.Max(cycleInterval, 0.01f);
            }
        }
        else
        {
            // Manual mode without a pending trigger stays dark.
            if (triggerStrobeManually && !_manualStrobeActive)
            {
                return;
            }
            // A finished burst is refilled: burstCount 2 gives 2, the decrement leaves 1, so one
            // more flash follows this one.
            if (_strobeFlashesRemaining <= 0)
            {
                _strobeFlashesRemaining = Mathf.Max(1, burstCount);
            }

            _strobeFlashesRemaining--;
            _strobeIsOn = true;
            _targetIntensity = maxIntensity;
            _nextFlickerTime = currentTime + Mathf.Max(flashOnDuration, 0.001f);
        }
    }

    private float EvaluateWave(float currentTime, bool useCosine)
    {
        float floor = Mathf.Clamp01(waveFloor);
        // One full cycle every 1/speed seconds; phaseOffset shifts the wave by that many seconds.
        float angle = (currentTime + phaseOffset) * GetCurrentFlickerSpeed() * Mathf.PI * 2f;
        float raw = useCosine ? Mathf.Cos(angle) : Mathf.Sin(angle);
        // Maps -1..1 to 0..1 and then lifts it onto floor..1; e.g. floor 0.2 and raw 0 give 0.5,
        // then 0.6, which with min 0 and max 1 is intensity 0.6.
        float normalized = (raw + 1f) * 0.5f;
        float remapped = Mathf.Lerp(floor, 1f, normalized);
        return Mathf.Lerp(minIntensity, maxIntensity, remapped);
    }

    private float EvaluateNoise(float currentTime)
    {
        float floor = Mathf.Clamp01(noiseFloor);
        // The seed offsets the sample along x and fixes its y row, so lights with different seeds
        // trace different noise curves while time scrolls along x.
        float noiseValue = Mathf.PerlinNoise((currentTime + phaseOffset) * GetCurrentFlickerSpeed() + _runtimeNoiseSeed, _runtimeNoiseSeed);
        // Same floor lift as the wave modes, applied to the noise value.
        float remapped = Mathf.Lerp(floor, 1f, noiseValue);
        return Mathf.Lerp(minIntensity, maxIntensity, remapped);
    }

    private void FlickerRandomStep()
    {
        // With offChance 0.3, about 30% of steps drop to minimum and the rest pick uniformly
        // between min and max.
        if (Random.value < offChance)
        {
            _targetIntensity = minIntensity;
        }
        else
        {
            _targetIntensity = Random.Range(minIntensity, maxIntensity);
        }
    }

    private void InitializeTiming(float currentTime)
    {
        _strobeIsOn = false;
        _strobeFlashesRemaining = 0;
        _manualStrobeActive = false;
        // Random step waits a full interval before its first change; other modes set the next
        // event to now, so strobe advances on its first tick.
        if (flickerMode == FlickerMode.RandomStep)
        {
            ScheduleNextFlicker(currentTime);
            return;
        }

        _nextFlickerTime = currentTime;
    }

    private void ScheduleNextFlicker(float currentTime)
    {
        float baseInterval = 1f / GetCurrentFlickerSpeed();
        // The interval jitters by up to ±randomness of its base: speed 8 gives 0.125 s, and
        // randomness 0.5 puts the next step 0.0625 to 0.1875 s ahead.
        float randomOffset = baseInterval * randomness * Random.Range(-1f, 1f);
        _nextFlickerTime = currentTime + baseInterval + randomOffset;
    }

    private void InitializeRuntimeVariation()
    {
        // A random seed per instance keeps copies of one prefab from flickering together;
        // otherwise the serialized seed is used.
        _runtimeNoiseSeed = randomizeNoiseSeedPerInstance ? Random.Range(0f, 10000f) : noiseSeed;

        if (!randomizeSpeedPerInstance)
        {
            _runtimeFlickerSpeed = Mathf.Max(flickerSpeed, 0.01f);
            return;
        }

        // Ordering the range lets a reversed x/y pair still work; e.g. flickerSpeed 8 and a drawn
        // multiplier of 0.9 give 7.2.
        float minMultiplier = Mathf.Min(instanceSpeedMultiplierRange.x, instanceSpeedMultiplierRange.y);
        float maxMultiplier = Mathf.Max(instanceSpeedMultiplierRange.x, instanceSpeedMultiplierRange.y);
        float speedMultiplier = Random.Range(minMultiplier, maxMultiplier);
        _runtimeFlickerSpeed = Mathf.Max(flickerSpeed * speedMultiplier, 0.01f);
    }

    private float GetCurrentFlickerSpeed()
    {
        // The 0.01 floor keeps 1/speed in ScheduleNextFlicker finite even if flickerSpeed is zero
        // or negative.
        return Mathf.Max(_runtimeFlickerSpeed, 0.01f);
    }

    private void OnEnable()
    {
        if (Application.isPlaying)
        {
            // Restarts strobe and step timing each time the light is enabled, shifted by
            // phaseOffset.
            InitializeTiming(Time.time + phaseOffset);
            LightUpdateRunner.Register(this);
        }
    }

    private void OnDisable()
    {
        if (Application.isPlaying)
        {
            LightUpdateRunner.Unregister(this);
        }
    }
}
