/*
 * Plays a room's ash particles while the player is in that room and fades them out after the
 * player leaves. Room enter and exit events drive PlayAsh and BeginExitFade. A static slot names
 * the single controller whose ash is live, and a newly entering controller asks the previous owner
 * to hand off, which fades that owner out unless both share one particle root. While playing, the
 * particle root is parented under a player or camera anchor. Its original parent and local
 * transform come back once the fade ends or the component is disabled.
 */
using System.Collections;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
[RequireComponent(typeof(Room))]
public sealed class AshSnowfallRoomController : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance: the controller whose ash is currently playing. PlayAsh claims it,
    /// and only the owner clears it, either at the end of its own exit fade or in OnDisable.
    /// </summary>
    private static AshSnowfallRoomController _activeController;

    [Header("Particles")]
    [Tooltip("Root transform for the ash particle system. If unset, the first child ParticleSystem is used.")]
    [SerializeField] private Transform particleRoot;
    [Tooltip("Particle systems controlled by this room. If empty, child ParticleSystems are found automatically.")]
    [SerializeField] private ParticleSystem[] particleSystems;
    [Header("Room Intensity")]
    [Tooltip("Override Emission > Rate over Time as Random Between Two Constants while this room is active.")]
    [SerializeField] private bool overrideRateOverTimeRange;
    [Tooltip("Min/max Rate over Time values used when Override Rate Over Time Range is enabled. The ash prefab default is 10-70.")]
    [SerializeField] private Vector2 rateOverTimeRange = new Vector2(10f, 70f);

    [Header("Camera Attachment")]
    [Tooltip("Attach the ash VFX to this room's Cinemachine virtual camera while the room is active.")]
    [SerializeField] private bool attachToVirtualCamera = true;
    [Tooltip("Optional explicit camera anchor. If set, this is used instead of the Room VirtualCamera.")]
    [SerializeField] private Transform cameraAnchorOverride;
    [Tooltip("Local offset from the room virtual camera. Use positive Y to keep the emitter near the top of the camera view.")]
    [SerializeField] private Vector3 cameraLocalOffset = new Vector3(0f, 6f, 0f);

    [Header("Player Attachment")]
    [Tooltip("Attach the ash VFX to the player instead of the room virtual camera.")]
    [SerializeField] private bool attachToPlayer = true;
    [Tooltip("Optional explicit player anchor. If unset, the active TopDownEngine player Character is found automatically.")]
    [SerializeField] private Transform playerAnchorOverride;
    [Tooltip("Local offset from the player when Attach To Player is enabled.")]
    [SerializeField] private Vector3 playerLocalOffset = new Vector3(0f, 5f, 0f);
    [Tooltip("If camera attachment fails, attach to the player instead.")]
    [SerializeField] private bool fallbackToPlayerWhenCameraMissing = true;

    [Header("Exit")]
    [Tooltip("Small grace window so moving directly into another ash room can reattach without stopping.")]
    [SerializeField] private float handoffGraceDuration = 0.15f;
    [Tooltip("Fade emission down over this duration when leaving ash into a non-ash room.")]
    [SerializeField] private float exitFadeDuration = 0.8f;
    [Tooltip("Clear remaining live particles after the exit fade finishes.")]
    [SerializeField] private bool clearAfterFade = true;

    private Room _room;
    /// <summary>
    /// Where particleRoot sat before any attachment. It is captured in Awake, or on the first
    /// attach if the root was only found later, and RestoreOriginalTransform reapplies it.
    /// </summary>
    private Transform _originalParent;
    private Vector3 _originalLocalPosition;
    private Quaternion _originalLocalRotation;
    private Vector3 _originalLocalScale;
    /// <summary>
    /// Per-system emission settings, index-aligned with particleSystems and captured before any
    /// fade rewrites them. SetEmissionMultiplier scales from these values, so repeated fades never
    /// compound.
    /// </summary>
    private ParticleSystem.MinMaxCurve[] _baseRateOverTime;
    private float[] _baseEmissionOverTime;
    private float[] _baseEmissionOverDistance;
    /// <summary>
    /// The running exit or handoff fade, if any. StopStopCoroutine cancels it before a new one
    /// starts, so at most one runs.
    /// </summary>
    private Coroutine _stopCoroutine;
    private bool _hasOriginalTransform;
    private bool _listening;
    /// <summary>
    /// Limits the missing-anchor warning to one until an anchor is found again.
    /// </summary>
    private bool _warnedMissingAnchor;

    /// <summary>
    /// Captures the base rates and the original transform before anything plays, then stops and
    /// clears the systems so the ash starts off. The base rates must be captured before
    /// SetEmissionMultiplier ever changes them.
    /// </summary>
    private void Awake()
    {
        _room = GetComponent<Room>();
        ResolveParticleReferences();
        CacheBaseEmissionRates();
        CacheOriginalTransform();
        StopAsh(true);
    }

    private void OnEnable()
    {
        AddRoomListeners();

        // Covers a room that is already current when the component is enabled, so the ash starts
        // without waiting for an enter event.
        if (_room != null && _room.CurrentRoom)
        {
            PlayAsh();
        }
    }

    /// <summary>
    /// Undoes everything PlayAsh set up: listeners, any pending fade, emission, parenting and the
    /// static slot. The pending fade is cancelled so it cannot later stop or reparent the ash
    /// again.
    /// </summary>
    private void OnDisable()
    {
        RemoveRoomListeners();
        StopStopCoroutine();
        StopAsh(clearAfterFade);
        RestoreOriginalTransform();

        if (_activeController == this)
        {
            _activeController = null;
        }
    }

    /// <summary>
    /// Runs in the editor when the component is added or reset. It fills the particle list and base
    /// rates, but registers no listeners and caches no transform.
    /// </summary>
    private void Reset()
    {
        _room = GetComponent<Room>();
        ResolveParticleReferences();
        CacheBaseEmissionRates();
    }

    private void HandleRoomEntered()
    {
        PlayAsh();
    }

    private void HandleRoomExited()
    {
        BeginExitFade();
    }

    private void OnValidate()
    {
        handoffGraceDuration = Mathf.Max(0f, handoffGraceDuration);
        exitFadeDuration = Mathf.Max(0f, exitFadeDuration);
        rateOverTimeRange.x = Mathf.Max(0f, rateOverTimeRange.x);
        rateOverTimeRange.y = Mathf.Max(0f, rateOverTimeRange.y);
    }

    /// <summary>
    /// Can be called repeatedly. On the active controller it only cancels a pending fade,
    /// reattaches and restores full emission; systems that are already playing are not restarted.
    /// </summary>
    public void PlayAsh()
    {
        ResolveParticleReferences();
        CacheBaseEmissionRates();

        if (particleRoot == null || particleSystems == null || particleSystems.Length == 0)
        {
            Debug.LogWarning($"[{nameof(AshSnowfallRoomController)}] Room '{name}' has no ash ParticleSystem assigned.", this);
            return;
        }

        // The previous owner is released before this one claims the slot. It fades out on its own
        // unless both use the same particle root, which this call then reparents.
        if (_activeController != null && _activeController != this)
        {
            _activeController.ReleaseForHandoff(this);
        }

        _activeController = this;
        // Cancels this controller's own exit fade, for example when the player re-enters during
        // the grace window.
        StopStopCoroutine();
        AttachToAnchor();
        // Restores the base rates, or the override range, at full strength, undoing any partial
        // fade.
        SetEmissionMultiplier(1f);

        for (int i = 0; i < particleSystems.Length; i++)
        {
            if (particleSystems[i] == null)
            {
                continue;
            }

            ParticleSystem.EmissionModule emission = particleSystems[i].emission;
            emission.enabled = true;

            if (!particleSystems[i].isPlaying)
            {
                particleSystems[i].Play(true);
            }
        }
    }

    /// <summary>
    /// When clear is true, live particles are removed at once; when false, emission stops and
    /// existing particles finish. The emission module is also switched off until PlayAsh or
    /// SetEmissionMultiplier turns it on.
    /// </summary>
    public void StopAsh(bool clear)
    {
        if (particleSystems == null)
        {
            return;
        }

        ParticleSystemStopBehavior behavior = clear
            ? ParticleSystemStopBehavior.StopEmittingAndClear
            : ParticleSystemStopBehavior.StopEmitting;

        for (int i = 0; i < particleSystems.Length; i++)
        {
            if (particleSystems[i] == null)
            {
                continue;
            }

            ParticleSystem.EmissionModule emission = particleSystems[i].emission;
            emission.enabled = false;
            particleSystems[i].Stop(true, behavior);
        }
    }

    private void BeginExitFade()
    {
        // Only the owner fades on exit; a controller that has already handed off ignores its
        // room's exit event.
        if (_activeController != this)
        {
            return;
        }

        StopStopCoroutine();
        _stopCoroutine = StartCoroutine(ExitFadeRoutine(true));
    }

    /// <summary>
    /// Pass true for a normal exit: if another room claims the slot during the grace period or the
    /// fade, the routine ends and leaves the particles alone. Pass false for a handoff, where the
    /// slot already belongs to another controller and the fade must run regardless.
    /// </summary>
    private IEnumerator ExitFadeRoutine(bool cancelWhenAnotherAshRoomClaims)
    {
        float grace = Mathf.Max(0f, handoffGraceDuration);
        if (grace > 0f)
        {
            yield return new WaitForSecondsRealtime(grace);
        }

        // Ends without touching emission or parenting when the slot changed hands during the grace
        // window.
        if (cancelWhenAnotherAshRoomClaims && _activeController != this)
        {
            _stopCoroutine = null;
            yield break;
        }

        float fade = Mathf.Max(0f, exitFadeDuration);
        if (fade > 0f)
        {
            float elapsed = 0f;
            // The multiplier falls linearly with real time. With a 0.8 s fade, 0.2 s elapsed gives
            // 0.75 and 0.6 s gives 0.25; the last step reaches 0, which also disables emission.
            while (elapsed < fade)
            {
                if (cancelWhenAnotherAshRoomClaims && _activeController != this)
                {
                    _stopCoroutine = null;
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                SetEmissionMultiplier(1f - Mathf.Clamp01(elapsed / fade));
                yield return null;
            }
        }

        // Called only after the fade, so emission has already dropped to 0; clearAfterFade decides
        // whether the remaining particles vanish or finish.
        StopAsh(clearAfterFade);
        RestoreOriginalTransform();

        // A handoff fade runs after the slot has moved on, so it must not clear the new owner's
        // claim.
        if (_activeController == this)
        {
            _activeController = null;
        }

        _stopCoroutine = null;
    }

    /// <summary>
    /// With a shared particle root, a fade here would stop and reparent the same systems the new
    /// owner is taking over, so none is started. Any pending fade is still cancelled.
    /// </summary>
    private void ReleaseForHandoff(AshSnowfallRoomController nextController)
    {
        StopStopCoroutine();

        if (nextController != null && particleRoot != null && particleRoot == nextController.particleRoot)
        {
            return;
        }

        _stopCoroutine = StartCoroutine(ExitFadeRoutine(false));
    }

    private void StopStopCoroutine()
    {
        if (_stopCoroutine == null)
        {
            return;
        }

        StopCoroutine(_stopCoroutine);
        _stopCoroutine = null;
    }

    private void AttachToAnchor()
    {
        if (particleRoot == null)
        {
            return;
        }

        Vector3 localOffset = attachToPlayer ? playerLocalOffset : cameraLocalOffset;
        Transform anchor = attachToPlayer ? ResolvePlayerAnchor() : ResolveCameraAnchor();

        // The player fallback is tried only in camera mode; in player mode a missing player is not
        // retried with the camera.
        if (anchor == null && !attachToPlayer && fallbackToPlayerWhenCameraMissing)
        {
            anchor = ResolvePlayerAnchor();
            localOffset = playerLocalOffset;
        }

        if (anchor == null)
        {
            if (!_warnedMissingAnchor)
            {
                Debug.LogWarning(
                    $"[{nameof(AshSnowfallRoomController)}] Room '{name}' could not find an ash anchor. " +
                    "Assign Player Anchor Override, Camera Anchor Override, or confirm there is an active player Character.",
                    this);
                _warnedMissingAnchor = true;
            }

            return;
        }

        _warnedMissingAnchor = false;

        // The original transform is cached only once, so a second attach does not record the
        // anchor as the original parent.
        if (!_hasOriginalTransform)
        {
            CacheOriginalTransform();
        }

        // Passing false for worldPositionStays keeps the local values, which are then set relative
        // to the anchor. Local scale is left as it was.
        particleRoot.SetParent(anchor, false);
        particleRoot.localPosition = localOffset;
        particleRoot.localRotation = Quaternion.identity;
    }

    private Transform ResolveCameraAnchor()
    {
        // With camera attachment off this returns null, which leaves only the player fallback.
        if (!attachToVirtualCamera)
        {
            return null;
        }

        // The explicit override wins; otherwise the room virtual camera is used, and with neither
        // this returns null, so the player fallback decides.
        if (cameraAnchorOverride != null)
        {
            return cameraAnchorOverride;
        }

        if (_room != null && _room.VirtualCamera != null)
        {
            return _room.VirtualCamera.transform;
        }

        return null;
    }

    private Transform ResolvePlayerAnchor()
    {
        if (playerAnchorOverride != null)
        {
            return playerAnchorOverride;
        }

        // Scans the active Character objects on every call, which means on each PlayAsh unless an
        // override is set. It returns the first Player-type entry in the returned array.
        Character[] characters = FindObjectsOfType<Character>();
        for (int i = 0; i < characters.Length; i++)
        {
            Character c = characters[i];
            if (c != null && c.CharacterType == Character.CharacterTypes.Player)
            {
                return c.transform;
            }
        }

        return null;
    }

    private void RestoreOriginalTransform()
    {
        if (particleRoot == null || !_hasOriginalTransform)
        {
            return;
        }

        particleRoot.SetParent(_originalParent, false);
        particleRoot.localPosition = _originalLocalPosition;
        particleRoot.localRotation = _originalLocalRotation;
        // Scale is restored too, even though attaching leaves it unchanged.
        particleRoot.localScale = _originalLocalScale;
    }

    private void CacheOriginalTransform()
    {
        if (particleRoot == null)
        {
            return;
        }

        _originalParent = particleRoot.parent;
        _originalLocalPosition = particleRoot.localPosition;
        _originalLocalRotation = particleRoot.localRotation;
        _originalLocalScale = particleRoot.localScale;
        _hasOriginalTransform = true;
    }

    /// <summary>
    /// Captures only when the arrays are missing or their lengths differ from particleSystems.
    /// Calls from PlayAsh after a fade therefore keep the original values rather than the faded
    /// ones. A null list gets empty arrays.
    /// </summary>
    private void CacheBaseEmissionRates()
    {
        if (particleSystems == null)
        {
            _baseRateOverTime = System.Array.Empty<ParticleSystem.MinMaxCurve>();
            _baseEmissionOverTime = System.Array.Empty<float>();
            _baseEmissionOverDistance = System.Array.Empty<float>();
            return;
        }

        if (_baseRateOverTime != null && _baseRateOverTime.Length == particleSystems.Length &&
            _baseEmissionOverTime != null && _baseEmissionOverTime.Length == particleSystems.Length &&
            _baseEmissionOverDistance != null && _baseEmissionOverDistance.Length == particleSystems.Length)
        {
            return;
        }

        _baseRateOverTime = new ParticleSystem.MinMaxCurve[particleSystems.Length];
        _baseEmissionOverTime = new float[particleSystems.Length];
        _baseEmissionOverDistance = new float[particleSystems.Length];

        for (int i = 0; i < particleSystems.Length; i++)
        {
            if (particleSystems[i] == null)
            {
                continue;
            }

            ParticleSystem.EmissionModule emission = particleSystems[i].emission;
            _baseRateOverTime[i] = emission.rateOverTime;
            _baseEmissionOverTime[i] = emission.rateOverTimeMultiplier;
            _baseEmissionOverDistance[i] = emission.rateOverDistanceMultiplier;
        }
    }

    /// <summary>
    /// With the override on, rateOverTime becomes the configured range scaled, so 0.5 with 10–70
    /// gives 5–35. Otherwise the base curve is put back and its multiplier scaled, so base 40 at
    /// 0.5 gives 20. Rate over distance is scaled either way.
    /// </summary>
    private void SetEmissionMultiplier(float multiplier)
    {
        if (particleSystems == null || _baseRateOverTime == null || _baseEmissionOverTime == null || _baseEmissionOverDistance == null)
        {
            return;
        }

        multiplier = Mathf.Clamp01(multiplier);

        for (int i = 0; i < particleSystems.Length; i++)
        {
            // Skips any index the base arrays do not cover when their length no longer matches the
            // current list.
            if (particleSystems[i] == null || i >= _baseEmissionOverTime.Length || i >= _baseEmissionOverDistance.Length)
            {
                continue;
            }

            ParticleSystem.EmissionModule emission = particleSystems[i].emission;
            if (overrideRateOverTimeRange)
            {
                emission.rateOverTime = CreateRateOverTimeCurve(multiplier);
            }
            else if (i < _baseRateOverTime.Length)
            {
                emission.rateOverTime = _baseRateOverTime[i];
                emission.rateOverTimeMultiplier = _baseEmissionOverTime[i] * multiplier;
            }

            emission.rateOverDistanceMultiplier = _baseEmissionOverDistance[i] * multiplier;
            // Below 0.001 the emission module is switched off, so the final fade step leaves it
            // disabled.
            emission.enabled = multiplier > 0.001f;
        }
    }

    private ParticleSystem.MinMaxCurve CreateRateOverTimeCurve(float multiplier)
    {
        // Swapped x and y still give an ordered range: (70, 10) at a multiplier of 1 yields 10–70.
        float min = Mathf.Min(rateOverTimeRange.x, rateOverTimeRange.y) * multiplier;
        float max = Mathf.Max(rateOverTimeRange.x, rateOverTimeRange.y) * multiplier;
        return new ParticleSystem.MinMaxCurve(min, max);
    }

    /// <summary>
    /// A non-empty list is never replaced. An empty list is filled from particleRoot's children
    /// when a root is set, or otherwise from this object's children, inactive ones included.
    /// Without a root, the first system's transform becomes the root.
    /// </summary>
    private void ResolveParticleReferences()
    {
        if (particleRoot != null)
        {
            ParticleSystem[] children = particleRoot.GetComponentsInChildren<ParticleSystem>(true);
            // An empty list is filled from the root's children and drops the cached bases so they are
            // captured again.
            if (particleSystems == null || particleSystems.Length == 0)
            {
                particleSystems = children;
                _baseRateOverTime = null;
                _baseEmissionOverTime = null;
                _baseEmissionOverDistance = null;
            }

            return;
        }

        if (particleSystems == null || particleSystems.Length == 0)
        {
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);
            _baseRateOverTime = null;
            _baseEmissionOverTime = null;
            _baseEmissionOverDistance = null;
        }

        if (particleRoot == null && particleSystems != null && particleSystems.Length > 0 && particleSystems[0] != null)
        {
            particleRoot = particleSystems[0].transform;
        }
    }

    /// <summary>
    /// The _listening flag keeps the handlers from being registered twice across enable cycles.
    /// Both enter events route to HandleRoomEntered, and PlayAsh copes with being called more than
    /// once.
    /// </summary>
    private void AddRoomListeners()
    {
        if (_listening)
        {
            return;
        }

        if (_room == null)
        {
            _room = GetComponent<Room>();
        }

        if (_room == null)
        {
            return;
        }

        _room.OnPlayerEntersRoomForTheFirstTime.AddListener(HandleRoomEntered);
        _room.OnPlayerEntersRoom.AddListener(HandleRoomEntered);
        _room.OnPlayerExitsRoom.AddListener(HandleRoomExited);
        _listening = true;
    }

    /// <summary>
    /// Skipped when nothing was registered. Removal uses the same method groups that were added, so
    /// the handlers match.
    /// </summary>
    private void RemoveRoomListeners()
    {
        if (!_listening || _room == null)
        {
            return;
        }

        _room.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleRoomEntered);
        _room.OnPlayerEntersRoom.RemoveListener(HandleRoomEntered);
        _room.OnPlayerExitsRoom.RemoveListener(HandleRoomExited);
        _listening = false;
    }
}
