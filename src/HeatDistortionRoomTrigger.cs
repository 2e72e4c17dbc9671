/*
 * Drives a scene-wide heat distortion intensity from a Top Down Engine Room. Entering the room
 * claims ownership of the override under this component's instance ID and fades up to
 * targetIntensity; leaving fades back to zero. Only one fade coroutine runs at a time, restarted
 * on each event and starting from whatever intensity the runtime reports. Intensities at or below
 * 0.001 clear the override instead of setting it.
 */
using System.Collections;
using CashRPG.Rendering;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Fades the scene-level heat distortion when the player enters or leaves
/// the assigned Top Down Engine room.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Room))]
public sealed class HeatDistortionRoomTrigger : MonoBehaviour
{
    [Header("Heat")]
    [Range(0f, 1f)]
    [SerializeField] private float targetIntensity = 0.45f;
    [SerializeField] private float fadeInDuration = 0.75f;
    [SerializeField] private float fadeOutDuration = 0.5f;

    private Room _room;
    private Coroutine _fadeCoroutine;
    private bool _listening;
    /// <summary>
    /// Instance ID used as the owner key for every HeatDistortionRuntime call made here.
    /// </summary>
    private int _ownerId;

    private void Awake()
    {
        _room = GetComponent<Room>();
        _ownerId = GetInstanceID();
    }

    private void OnEnable()
    {
        AddRoomListeners();

        // Room events that fired while this component was disabled were not heard, so if the
        // player is already in the room the fade-in starts here.
        if (_room != null && _room.CurrentRoom)
        {
            HeatDistortionRuntime.ClaimOwner(_ownerId);
            FadeTo(targetIntensity, fadeInDuration);
        }
    }

    private void OnDisable()
    {
        RemoveRoomListeners();
        StopFade();

        // The stopped fade may have left a partial intensity, so the override is cleared here, but
        // only while the room is current.
        if (_room != null && _room.CurrentRoom)
            HeatDistortionRuntime.ClearIntensityOverride(_ownerId);
    }

    private void Reset()
    {
        _room = GetComponent<Room>();
    }

    private void OnValidate()
    {
        targetIntensity = Mathf.Clamp01(targetIntensity);
        fadeInDuration = Mathf.Max(0f, fadeInDuration);
        fadeOutDuration = Mathf.Max(0f, fadeOutDuration);
    }

    private void HandleRoomEntered()
    {
        HeatDistortionRuntime.ClaimOwner(_ownerId);
        FadeTo(targetIntensity, fadeInDuration);
    }

    /// <summary>
    /// Does not claim ownership again; the fade down writes under the same owner ID and ends by
    /// clearing the override.
    /// </summary>
    private void HandleRoomExited()
    {
        FadeTo(0f, fadeOutDuration);
    }

    private void FadeTo(float target, float duration)
    {
        StopFade();
        _fadeCoroutine = StartCoroutine(FadeRoutine(Mathf.Clamp01(target), Mathf.Max(0f, duration)));
    }

    private IEnumerator FadeRoutine(float target, float duration)
    {
        // Starting from the live intensity lets an interrupted fade carry on smoothly from where
        // it stopped; with no override active the start is 0.
        float start = HeatDistortionRuntime.HasIntensityOverride
            ? HeatDistortionRuntime.Intensity
            : 0f;

        if (duration <= 0f)
        {
            ApplyIntensity(target, _ownerId);
            _fadeCoroutine = null;
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            // Unscaled time keeps the fade at its set length when Time.timeScale is changed or set
            // to zero.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            ApplyIntensity(Mathf.Lerp(start, target, t), _ownerId);
            yield return null;
        }

        // The final write lands exactly on the target. For a fade-out that is 0, which clears the
        // override.
        ApplyIntensity(target, _ownerId);
        _fadeCoroutine = null;
    }

    private static void ApplyIntensity(float intensity, int ownerId)
    {
        if (intensity <= 0.001f)
        {
            HeatDistortionRuntime.ClearIntensityOverride(ownerId);
            return;
        }

        HeatDistortionRuntime.SetIntensity(intensity, ownerId);
    }

    private void StopFade()
    {
        if (_fadeCoroutine == null)
            return;

        StopCoroutine(_fadeCoroutine);
        _fadeCoroutine = null;
    }

    private void AddRoomListeners()
    {
        // _listening stops a second OnEnable from subscribing twice. Both the first-time and
        // repeat enter events use the same handler; if both fire for one entry, the second call
        // just restarts the fade.
        if (_listening)
            return;

        if (_room == null)
            _room = GetComponent<Room>();

        if (_room == null)
            return;

        _room.OnPlayerEntersRoomForTheFirstTime.AddListener(HandleRoomEntered);
        _room.OnPlayerEntersRoom.AddListener(HandleRoomEntered);
        _room.OnPlayerExitsRoom.AddListener(HandleRoomExited);
        _listening = true;
    }

    private void RemoveRoomListeners()
    {
        if (!_listening || _room == null)
            return;

        _room.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleRoomEntered);
        _room.OnPlayerEntersRoom.RemoveListener(HandleRoomEntered);
        _room.OnPlayerExitsRoom.RemoveListener(HandleRoomExited);
        _listening = false;
    }
}
