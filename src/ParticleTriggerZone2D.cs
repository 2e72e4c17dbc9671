/*
 * Plays a set of particle systems while a player character is inside this 2D trigger, gated by a
 * time-of-day flag. Every change of state, including time-of-day updates, goes through
 * SetTimeOfDayState. It scales each system's emission from rates cached in Awake, then plays or
 * stops the systems depending on ShouldParticlesBePlaying.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class ParticleTriggerZone2D : MonoBehaviour
{
    [Header("Particles")]
    [SerializeField] private ParticleSystem[] particleSystems;

    [Header("Behavior")]
    [SerializeField] private bool playOnStart;
    [SerializeField] private bool stopWhenPlayerExits = true;
    [SerializeField] private bool clearOnStop;

    private Collider2D _trigger;
    /// <summary>
    /// Counts player collider overlaps, so a player with several colliders keeps the effect running
    /// until the last one leaves.
    /// </summary>
    private int _playerOverlapCount;
    private float[] _baseEmissionOverTime;
    private float[] _baseEmissionOverDistance;
    private bool _timeOfDayAllowed = true;
    private float _timeOfDayIntensityMultiplier = 1f;

    /// <summary>
    /// Editor callback on adding or resetting the component, so the collider is a trigger from the
    /// start.
    /// </summary>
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

        if (particleSystems == null || particleSystems.Length == 0)
        {
            // With none assigned, all child systems are used, inactive ones included.
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);
        }

        CacheBaseEmissionRates();
        ApplyParticleState();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsPlayer(other)) return;

        _playerOverlapCount++;
        ApplyParticleState();
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!IsPlayer(other)) return;

        // Clamped at zero so an exit without a matching enter cannot push the count negative.
        _playerOverlapCount = Mathf.Max(0, _playerOverlapCount - 1);
        ApplyParticleState();
    }

    public void PlayParticles()
    {
        // Forces at least one overlap, so the particles play until StopParticles or a real exit
        // brings the count back to zero.
        _playerOverlapCount = Mathf.Max(_playerOverlapCount, 1);
        ApplyParticleState();
    }

    public void StopParticles()
    {
        _playerOverlapCount = 0;
        ApplyParticleState();
    }

    public void SetTimeOfDayState(bool allowed, float intensityMultiplier)
    {
        _timeOfDayAllowed = allowed;
        _timeOfDayIntensityMultiplier = Mathf.Clamp01(intensityMultiplier);

        if (particleSystems == null) return;

        ParticleSystemStopBehavior stopBehavior = clearOnStop
            ? ParticleSystemStopBehavior.StopEmittingAndClear
            : ParticleSystemStopBehavior.StopEmitting;

        for (int i = 0; i < particleSystems.Length; i++)
        {
            if (particleSystems[i] == null) continue;

            var emission = particleSystems[i].emission;
            // Scaling from the cached base rather than the current rate keeps repeated calls from
            // compounding. For example, a base of 20 with multiplier 0.5 always gives 10.
            emission.rateOverTimeMultiplier = _baseEmissionOverTime[i] * _timeOfDayIntensityMultiplier;
            emission.rateOverDistanceMultiplier = _baseEmissionOverDistance[i] * _timeOfDayIntensityMultiplier;

            bool shouldPlay = ShouldParticlesBePlaying();
            emission.enabled = shouldPlay;

            if (shouldPlay)
            {
                if (!particleSystems[i].isPlaying)
                {
                    particleSystems[i].Play(true);
                }
            }
            else
            {
                // Stop is called on each update while not playing, with clearing controlled by
                // clearOnStop.
                particleSystems[i].Stop(true, stopBehavior);
            }
        }
    }

    private void CacheBaseEmissionRates()
    {
        // Both arrays are sized to match particleSystems, so the same index applies to each; null
        // entries keep a base of 0.
        _baseEmissionOverTime = new float[particleSystems.Length];
        _baseEmissionOverDistance = new float[particleSystems.Length];

        for (int i = 0; i < particleSystems.Length; i++)
        {
            if (particleSystems[i] == null) continue;

            var emission = particleSystems[i].emission;
            _baseEmissionOverTime[i] = emission.rateOverTimeMultiplier;
            _baseEmissionOverDistance[i] = emission.rateOverDistanceMultiplier;
        }
    }

    private void ApplyParticleState()
    {
        SetTimeOfDayState(_timeOfDayAllowed, _timeOfDayIntensityMultiplier);
    }

    private bool ShouldParticlesBePlaying()
    {
        if (!_timeOfDayAllowed) return false;
        if (_playerOverlapCount > 0) return true;
        // With no player inside, the effect plays only when playOnStart is on and
        // stopWhenPlayerExits is off. The time-of-day flag still overrides this.
        return playOnStart && !stopWhenPlayerExits;
    }

    private bool IsPlayer(Collider2D other)
    {
        var character = other.GetComponentInParent<Character>();
        return character != null && character.CharacterType == Character.CharacterTypes.Player;
    }
}
