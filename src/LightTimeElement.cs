/*
 * Scales 2D lights and particle emission by in-game hour: full strength at night, a fade in from
 * 18:00, a fade out from 05:00, and off during the day. LightUpdateRunner is a static registry
 * with a lazily created play-mode instance. Each frame it reads the hour from a TimeOfDayHandler
 * and calls Tick on every enabled element, then advances the registered BrokenLight2D flicker
 * lights. While any source has called SetForcedOn, an element stays at full intensity until all
 * sources are cleared or destroyed.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class LightTimeElement : MonoBehaviour {
    [Header("Dependencies")]
    [Tooltip("When enabled, an empty Particle Systems list is populated from child objects at runtime. Disable this when child particles are one-shot gameplay effects owned by another component.")]
    [SerializeField] bool autoFindChildParticleSystems = true;
    [SerializeField] Light2D[] lights;
    [SerializeField] ParticleSystem[] particleSystems;
    [SerializeField] float fadeDurationInGameMinutes = 30f;

    /// <summary>
    /// These arrays are index-aligned with lights and particleSystems and are filled once in
    /// CacheDependencies.
    /// </summary>
    float[] maxIntensities;
    BrokenLight2D[] brokenLights;
    ParticleTriggerZone2D[] particleTriggerZones;
    float[] baseEmissionOverTime;
    float[] baseEmissionOverDistance;
    /// <summary>
    /// Sources that force full intensity; a set, so a source registering twice still needs only one
    /// ClearForcedOn.
    /// </summary>
    readonly HashSet<MonoBehaviour> _forcedOnSources = new HashSet<MonoBehaviour>();
    /// <summary>
    /// float.MinValue is a sentinel that no real intensity is within epsilon of, so the next Tick
    /// always applies.
    /// </summary>
    float _lastAppliedIntensity = float.MinValue;
    float _lastTickHour;
    /// <summary>
    /// Lets ClearForcedOn tell whether _lastTickHour holds a real hour yet.
    /// </summary>
    bool _hasTickHour;

    const float FADE_IN_START  = 18f;
    const float FADE_OUT_START = 5f;
    const float INTENSITY_CHANGE_EPSILON = 0.0005f;

    public float CurrentIntensityMultiplier { get; private set; } = 1f;

    public bool IsLightAllowed {
        get { return CurrentIntensityMultiplier > 0.001f; }
    }

    void Awake() {
        CacheDependencies();
    }

    void OnEnable() {
        _lastAppliedIntensity = float.MinValue;
        LightUpdateRunner.Register(this);
    }

    void OnDisable() {
        LightUpdateRunner.Unregister(this);
    }

    public void Tick(float hour) {
        _lastTickHour = hour;
        _hasTickHour = true;

        // Any forcing source overrides the schedule.
        float targetIntensity = _forcedOnSources.Count > 0 ? 1f : GetIntensityForHour(hour);
        // The scene is only touched when the target moves by at least INTENSITY_CHANGE_EPSILON,
        // which saves work on frames where the fade barely changes.
        if (Mathf.Abs(targetIntensity - _lastAppliedIntensity) < INTENSITY_CHANGE_EPSILON) {
            return;
        }

        ApplyIntensity(targetIntensity);
        _lastAppliedIntensity = targetIntensity;
    }

    public void SetForcedOn(MonoBehaviour source) {
        if (source == null) {
            return;
        }

        _forcedOnSources.Add(source);
        // Applying now needs an active object and cached arrays; otherwise the sentinel is reset
        // so the next Tick applies full intensity.
        if (!isActiveAndEnabled || maxIntensities == null) {
            _lastAppliedIntensity = float.MinValue;
            return;
        }

        ApplyIntensity(1f);
        _lastAppliedIntensity = 1f;
    }

    public void ClearForcedOn(MonoBehaviour source) {
        if (source != null) {
            _forcedOnSources.Remove(source);
        }

        // The Unity null check also catches destroyed sources, so they cannot keep the lights
        // forced on forever.
        RemoveDestroyedForcedOnSources();
        if (_forcedOnSources.Count > 0) {
            return;
        }

        if (!isActiveAndEnabled) {
            _lastAppliedIntensity = float.MinValue;
            return;
        }

        // Without a Tick seen or cached arrays, the schedule cannot be restored yet, so the next
        // Tick is left to apply it.
        if (_hasTickHour && maxIntensities != null) {
            float targetIntensity = GetIntensityForHour(_lastTickHour);
            ApplyIntensity(targetIntensity);
            _lastAppliedIntensity = targetIntensity;
        } else {
            _lastAppliedIntensity = float.MinValue;
        }
    }

    void RemoveDestroyedForcedOnSources() {
        _forcedOnSources.RemoveWhere(source => source == null);
    }

    void CacheDependencies() {
        // When no lights are assigned, child lights are collected, including those on inactive
        // objects.
        if (lights == null || lights.Length == 0) {
            lights = GetComponentsInChildren<Light2D>(true);
        }
        // This runs for assigned and auto-found lights alike, so lights owned by a
        // LightTriggerZone2D child are never driven here.
        ExcludeZoneManagedLights();

        // With the auto-find option off, an empty list stays empty and the particle loops do
        // nothing.
        if (particleSystems == null || particleSystems.Length == 0) {
            particleSystems = autoFindChildParticleSystems
                ? GetComponentsInChildren<ParticleSystem>(true)
                : new ParticleSystem[0];
        }

        maxIntensities = new float[lights.Length];
        brokenLights = new BrokenLight2D[lights.Length];
        for (int i = 0; i < lights.Length; i++) {
            if (lights[i] == null) continue;
            // A light whose intensity is zero or negative is given a maximum of 1, so it can still
            // reach full brightness at night.
            maxIntensities[i] = lights[i].intensity > 0f ? lights[i].intensity : 1f;
            // A BrokenLight2D is searched for on the light itself, then on its parents, then on
            // its children; the first one found takes over intensity for that light.
            brokenLights[i] = lights[i].GetComponent<BrokenLight2D>();
            if (brokenLights[i] == null) brokenLights[i] = lights[i].GetComponentInParent<BrokenLight2D>();
            if (brokenLights[i] == null) brokenLights[i] = lights[i].GetComponentInChildren<BrokenLight2D>();
        }

        baseEmissionOverTime = new float[particleSystems.Length];
        baseEmissionOverDistance = new float[particleSystems.Length];
        particleTriggerZones = new ParticleTriggerZone2D[particleSystems.Length];
        for (int i = 0; i < particleSystems.Length; i++) {
            if (particleSystems[i] == null) continue;
            // A ParticleTriggerZone2D on this system or a parent takes over its time-of-day
            // handling in ApplyIntensity.
            particleTriggerZones[i] = particleSystems[i].GetComponentInParent<ParticleTriggerZone2D>();
            var emission = particleSystems[i].emission;
            // The base rates are captured once, so repeated scaling does not compound.
            baseEmissionOverTime[i] = emission.rateOverTimeMultiplier;
            baseEmissionOverDistance[i] = emission.rateOverDistanceMultiplier;
        }
    }

    void ExcludeZoneManagedLights() {
        LightTriggerZone2D[] triggerZones = GetComponentsInChildren<LightTriggerZone2D>(true);
        // With no zones or no lights there is nothing to exclude.
        if (triggerZones == null || triggerZones.Length == 0 || lights == null || lights.Length == 0) {
            return;
        }

        HashSet<Light2D> exclusions = new HashSet<Light2D>();
        for (int i = 0; i < triggerZones.Length; i++) {
            Light2D[] managedLights = triggerZones[i] != null ? triggerZones[i].ManagedLights : null;
            if (managedLights == null) {
                continue;
            }

            for (int j = 0; j < managedLights.Length; j++) {
                if (managedLights[j] != null) {
                    exclusions.Add(managedLights[j]);
                }
            }
        }

        if (exclusions.Count == 0) {
            return;
        }

        List<Light2D> filteredLights = new List<Light2D>(lights.Length);
        for (int i = 0; i < lights.Length; i++) {
            if (lights[i] != null && !exclusions.Contains(lights[i])) {
                filteredLights.Add(lights[i]);
            }
        }

        // Once there is at least one exclusion, null entries are dropped from lights as well.
        lights = filteredLights.ToArray();
    }

    /// <summary>
    /// With the default 30 minutes the fade lasts 0.5 h, so fadeInEnd is 18.5 and fadeOutEnd is
    /// 5.5. Hour 18.25 gives 0.5, hour 5.25 gives 0.5, hour 2 gives 1 and hour 12 gives 0. Repeat
    /// wraps hours, so hour 25 is treated as 1.
    /// </summary>
    float GetIntensityForHour(float hour) {
        hour = Mathf.Repeat(hour, 24f);
        float fadeDurationInHours = fadeDurationInGameMinutes / 60f;
        float fadeInEnd = FADE_IN_START + fadeDurationInHours;
        float fadeOutEnd = FADE_OUT_START + fadeDurationInHours;

        // Night is checked first; a zero duration makes both fade ranges empty, so the light
        // switches hard at 18:00 and 05:00.
        if (hour >= fadeInEnd || hour < FADE_OUT_START) {
            return 1f;
        }
        if (hour >= FADE_IN_START && hour < fadeInEnd) {
            return (hour - FADE_IN_START) / fadeDurationInHours;
        }
        if (hour >= FADE_OUT_START && hour < fadeOutEnd) {
            return 1f - (hour - FADE_OUT_START) / fadeDurationInHours;
        }
        return 0f;
    }

    void ApplyIntensity(float targetIntensity) {
        CurrentIntensityMultiplier = Mathf.Clamp01(targetIntensity);
        // This uses the same 0.001 threshold as IsLightAllowed, so disabled lights match the
        // public flag.
        bool lightEnabled = CurrentIntensityMultiplier > 0.001f;

        for (int i = 0; i < lights.Length; i++) {
            if (lights[i] == null) continue;
            lights[i].enabled = lightEnabled;
            // Broken lights receive the multiplier instead of a direct intensity, so their flicker
            // logic keeps control of the final value.
            if (brokenLights[i] != null) {
                brokenLights[i].SetExternalIntensityMultiplier(
                    CurrentIntensityMultiplier);
            } else {
                lights[i].intensity = maxIntensities[i] * CurrentIntensityMultiplier;
            }
        }

        for (int i = 0; i < particleSystems.Length; i++) {
            if (particleSystems[i] == null) continue;
            // Zone-managed systems receive the on/off state and multiplier and handle emission
            // themselves.
            if (particleTriggerZones[i] != null) {
                particleTriggerZones[i].SetTimeOfDayState(
                    lightEnabled, CurrentIntensityMultiplier);
            } else {
                var emission = particleSystems[i].emission;
                emission.enabled = lightEnabled;
                emission.rateOverTimeMultiplier =
                    baseEmissionOverTime[i] * CurrentIntensityMultiplier;
                emission.rateOverDistanceMultiplier =
                    baseEmissionOverDistance[i] * CurrentIntensityMultiplier;
                if (lightEnabled) {
                    if (!particleSystems[i].isPlaying) {
                        // Play(true) also starts child systems; the isPlaying check avoids
                        // restarting one that is already running.
                        particleSystems[i].Play(true);
                    }
                } else if (particleSystems[i].isPlaying) {
                    // StopEmitting halts new particles but lets existing ones finish their
                    // lifetime instead of vanishing.
                    particleSystems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
    }
}


public class LightUpdateRunner : MonoBehaviour {
    /// <summary>
    /// The registries are static, so elements can register before the runner instance exists.
    /// </summary>
    static readonly List<LightTimeElement> TimeElements = new List<LightTimeElement>();
    static readonly List<BrokenLight2D> FlickerLights = new List<BrokenLight2D>();
    static LightUpdateRunner _instance;
    static bool _applicationQuitting;
    TimeOfDayHandler _timeOfDayHandler;
    float _lastHour;
    bool _hasHour;

    /// <summary>
    /// SubsystemRegistration runs at the start of each play session, so these statics start clean
    /// even when Unity does not reload the domain.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void InitializeStatics() {
        _instance = null;
        _applicationQuitting = false;
        TimeElements.Clear();
        FlickerLights.Clear();
    }

    public static void Register(LightTimeElement element) {
        if (element == null || _applicationQuitting) {
            return;
        }

        EnsureInstance();
        if (!TimeElements.Contains(element)) {
            TimeElements.Add(element);
        }

        // A newly registered element gets the last known hour at once instead of waiting for the
        // next Update.
        if (_instance != null && _instance._hasHour) {
            element.Tick(_instance._lastHour);
        }
    }

    public static void Unregister(LightTimeElement element) {
        TimeElements.Remove(element);
    }

    public static void Register(BrokenLight2D flickerLight) {
        if (flickerLight == null || _applicationQuitting) {
            return;
        }

        EnsureInstance();
        if (!FlickerLights.Contains(flickerLight)) {
            FlickerLights.Add(flickerLight);
        }
    }

    public static void Unregister(BrokenLight2D flickerLight) {
        FlickerLights.Remove(flickerLight);
    }

    static void EnsureInstance() {
        // The runner is only created in play mode and never during quit, so edit-mode
        // registrations only record the element.
        if (_instance != null || _applicationQuitting || !Application.isPlaying) {
            return;
        }

        GameObject runnerObject = new GameObject("[LightUpdateRunner]");
        // DontDestroyOnLoad keeps the runner and its registries alive across scene loads.
        DontDestroyOnLoad(runnerObject);
        _instance = runnerObject.AddComponent<LightUpdateRunner>();
    }

    void Update() {
        TickTimeElements();
        TickFlickerLights();
    }

    void TickTimeElements() {
        if (TimeElements.Count == 0) {
            return;
        }

        if (_timeOfDayHandler == null) {
            // The handler lookup is cached and retried every frame until one exists; until then no
            // element is ticked.
            _timeOfDayHandler = FindObjectOfType<TimeOfDayHandler>();
            if (_timeOfDayHandler == null) {
                return;
            }
        }

        // ElapsedTime is divided by 60 to get hours, so a value of 1110 becomes hour 18.5.
        _lastHour = _timeOfDayHandler.ElapsedTime / 60f;
        _hasHour = true;

        // The loop runs backwards so that removing a destroyed entry with RemoveAt does not skip
        // the next one.
        for (int i = TimeElements.Count - 1; i >= 0; i--) {
            LightTimeElement element = TimeElements[i];
            if (element == null) {
                TimeElements.RemoveAt(i);
                continue;
            }

            element.Tick(_lastHour);
        }
    }

    void TickFlickerLights() {
        if (FlickerLights.Count == 0) {
            return;
        }

        float unscaledNow = Time.time;
        float deltaTime = Time.deltaTime;
        // This also runs backwards, so destroyed flicker lights can be pruned in place.
        for (int i = FlickerLights.Count - 1; i >= 0; i--) {
            BrokenLight2D flickerLight = FlickerLights[i];
            if (flickerLight == null) {
                FlickerLights.RemoveAt(i);
                continue;
            }

            flickerLight.RunnerTick(unscaledNow, deltaTime);
        }
    }

    void OnApplicationQuit() {
        // The flag blocks new registrations during shutdown, which would otherwise create a runner
        // object while the scene is being torn down.
        _applicationQuitting = true;
    }
}
