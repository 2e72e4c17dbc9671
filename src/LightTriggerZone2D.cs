/*
 * Turns a set of 2D lights on while a player overlaps this trigger and off otherwise. Each light's
 * cached base intensity is scaled by an optional LightTimeElement multiplier, and that element can
 * also forbid lighting altogether. Trigger callbacks and the public TurnOnLights/TurnOffLights
 * adjust a player overlap count and apply the result at once. LateUpdate reapplies only when the
 * on/off decision or the multiplier has changed since the last application, which is how
 * time-driven changes reach the lights.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using MoreMountains.TopDownEngine;

[RequireComponent(typeof(Collider2D))]
public class LightTriggerZone2D : MonoBehaviour
{
    [Header("Lights")]
    [SerializeField]
    private Light2D[] lights;

    [Header("Behavior")]
    [SerializeField] private bool turnOnOnStart;
    [SerializeField] private bool turnOffWhenPlayerExits = true;
    [SerializeField] private string playerTag = "Player";

    /// <summary>
    /// Resolves the lights from children first, so callers that read this before Awake still get
    /// the resolved array.
    /// </summary>
    public Light2D[] ManagedLights
    {
        get
        {
            EnsureLightsResolved();
            return lights;
        }
    }

    private Collider2D _trigger;
    private LightTimeElement _lightTimeElement;
    /// <summary>
    /// Entered minus exited player colliders; several colliders belonging to one player each add
    /// one.
    /// </summary>
    private int _playerOverlapCount;
    /// <summary>
    /// Starts at a value no real multiplier matches, so the first LateUpdate always applies the
    /// light state.
    /// </summary>
    private float _lastAppliedMultiplier = float.MinValue;
    private float[] _baseIntensities;
    private bool _initialized;
    private bool _lightsResolved;
    private bool _lastShouldBeOn;

    private void Reset()
    {
        _trigger = GetComponent<Collider2D>();
        if (_trigger != null)
        {
            _trigger.isTrigger = true;
        }
    }

    private void Awake()
    {
        _trigger = GetComponent<Collider2D>();
        if (_trigger != null)
        {
            _trigger.isTrigger = true;
        }

        EnsureLightsResolved();
        _lightTimeElement = GetComponent<LightTimeElement>();
        CacheBaseIntensities();
    }

    private void EnsureLightsResolved()
    {
        if (_lightsResolved) return;
        // Only an unassigned or empty list is filled, using children including inactive ones; this
        // happens once, because the flag blocks any later re-scan.
        if (lights == null || lights.Length == 0)
            lights = GetComponentsInChildren<Light2D>(true);
        _lightsResolved = true;
    }

    private void Start()
    {
        _initialized = true;
    }

    private void LateUpdate()
    {
        if (!_initialized) return;

        bool shouldBeOn = ShouldLightsBeOn();
        float currentMultiplier = _lightTimeElement != null ? _lightTimeElement.CurrentIntensityMultiplier : 1f;

        if (shouldBeOn == _lastShouldBeOn && Mathf.Approximately(currentMultiplier, _lastAppliedMultiplier))
            return;

        ApplyLightState();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsPlayer(other))
        {
            return;
        }

        _playerOverlapCount++;
        ApplyLightState();
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!IsPlayer(other))
        {
            return;
        }

        // Clamped so that an exit without a matching enter cannot drive the count negative.
        _playerOverlapCount = Mathf.Max(0, _playerOverlapCount - 1);
        ApplyLightState();
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        // The cheap count check runs before the tag checks. This path only catches a player who is
        // already overlapping while the count is zero, such as after TurnOffLights, and it sets
        // the count to one rather than incrementing it.
        if (_playerOverlapCount > 0)
        {
            return;
        }

        if (!IsPlayer(other))
        {
            return;
        }

        _playerOverlapCount = 1;
        ApplyLightState();
    }

    public void TurnOnLights()
    {
        // Forces at least one without discarding a higher real count, so later exits still
        // balance.
        _playerOverlapCount = Mathf.Max(_playerOverlapCount, 1);
        ApplyLightState();
    }
    
    public void TurnOffLights()
    {
        _playerOverlapCount = 0;
        ApplyLightState();
    }

    private void CacheBaseIntensities()
    {
        if (lights == null)
        {
            _baseIntensities = new float[0];
            return;
        }

        _baseIntensities = new float[lights.Length];

        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i] == null) continue;
            // A light authored at zero intensity is cached as 1, so it is still visible when
            // switched on.
            _baseIntensities[i] = lights[i].intensity > 0f ? lights[i].intensity : 1f;
        }
    }

    private void ApplyLightState()
    {
        // The intensity cache stays null until Awake, so public calls made earlier do nothing.
        if (lights == null || _baseIntensities == null)
            return;

        bool shouldBeOn = ShouldLightsBeOn();
        float intensityMultiplier = _lightTimeElement != null
            ? _lightTimeElement.CurrentIntensityMultiplier
            : 1f;

        _lastShouldBeOn = shouldBeOn;
        _lastAppliedMultiplier = intensityMultiplier;

        for (int i = 0; i < lights.Length; i++)
        {
            if (lights[i] == null) continue;

            if (lights[i].enabled != shouldBeOn)
                lights[i].enabled = shouldBeOn;

            // Example: a base of 2 and a multiplier of 0.5 give 1 while on, and off always writes
            // 0. Lights beyond the cached length only have their enabled flag toggled.
            if (i < _baseIntensities.Length)
                lights[i].intensity = shouldBeOn ? _baseIntensities[i] * intensityMultiplier : 0f;
        }
    }

    private bool ShouldLightsBeOn()
    {
        // A disallowing LightTimeElement overrides both player presence and TurnOnLights.
        if (_lightTimeElement != null && !_lightTimeElement.IsLightAllowed)
        {
            return false;
        }

        if (_playerOverlapCount > 0)
        {
            return true;
        }

        // With nobody inside, the lights stay on only when turnOnOnStart is set and
        // turnOffWhenPlayerExits is cleared.
        return turnOnOnStart && !turnOffWhenPlayerExits;
    }

    private bool IsPlayer(Collider2D other)
    {
        if (other.CompareTag(playerTag))
        {
            return true;
        }

        if (other.attachedRigidbody != null && other.attachedRigidbody.CompareTag(playerTag))
        {
            return true;
        }

        // Last check: a Character on this collider or its parents whose type is Player.
        Character character = other.GetComponentInParent<Character>();
        return character != null && character.CharacterType == Character.CharacterTypes.Player;
    }
}
