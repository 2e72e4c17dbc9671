/*
 * Listens to a touch joystick's press, magnitude and release events and keeps per-gesture state
 * that decides whether a joystick request reaches MobileHaptics. A press opens a gesture,
 * magnitude updates move it between engaged and released using two thresholds, and a release or
 * disabling closes it. A request goes out at most once per gesture, no sooner than minimumInterval
 * after the previous one, and only when CanPlay allows it.
 */
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Plays one bounded haptic when the dungeon joystick enters a fresh gesture.
/// Re-entry requires returning below release hysteresis, so edge jitter does not spam motors.
/// </summary>
[RequireComponent(typeof(MMTouchJoystick))]
public sealed class JoystickHapticFeedback : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private MMTouchJoystick joystick;

    [Header("Engagement")]
    [SerializeField, Range(0.05f, 0.95f)] private float engagementThreshold = 0.28f;
    [SerializeField, Range(0f, 0.5f)] private float releaseHysteresis = 0.08f;
    [SerializeField, Min(0f)] private float minimumInterval = 0.15f;

    [Header("Rules")]
    [SerializeField] private bool requireMobileInput = true;

    private bool _touchActive;
    private bool _engaged;
    private bool _playedThisGesture;
    /// <summary>
    /// Starts far in the past, so the first gesture is never blocked by minimumInterval.
    /// </summary>
    private float _lastFeedbackTime = -999f;

    private void Awake()
    {
        if (joystick == null)
        {
            joystick = GetComponent<MMTouchJoystick>();
        }
    }

    private void OnEnable()
    {
        MobileHaptics.EnsureInitialized();

        if (joystick == null)
        {
            return;
        }

        joystick.OnPointerDownEvent.AddListener(HandlePointerDown);
        joystick.JoystickMagnitudeValue.AddListener(HandleMagnitudeChanged);
        joystick.OnPointerUpEvent.AddListener(HandlePointerUp);
    }

    private void OnDisable()
    {
        if (joystick != null)
        {
            joystick.OnPointerDownEvent.RemoveListener(HandlePointerDown);
            joystick.JoystickMagnitudeValue.RemoveListener(HandleMagnitudeChanged);
            joystick.OnPointerUpEvent.RemoveListener(HandlePointerUp);
        }

        // Clears gesture state, so magnitude events that arrive before the next press are ignored.
        ResetGesture();
    }

    private void HandlePointerDown()
    {
        _touchActive = true;
        _engaged = false;
        _playedThisGesture = false;
    }

    private void HandleMagnitudeChanged(float magnitude)
    {
        if (!_touchActive)
        {
            return;
        }

        float engage = Mathf.Clamp01(engagementThreshold);
        // With the defaults 0.28 and 0.08, engaging needs a magnitude of 0.28 or more and
        // releasing needs 0.20 or less. Values in between keep the current state.
        float release = Mathf.Max(0f, engage - Mathf.Max(0f, releaseHysteresis));

        if (_engaged)
        {
            if (magnitude <= release)
            {
                _engaged = false;
            }
            return;
        }

        if (magnitude < engage)
        {
            return;
        }

        // Set even when the request below is skipped, so a skipped crossing still needs a drop to
        // the release level before it counts again.
        _engaged = true;

        if (_playedThisGesture ||
            Time.unscaledTime - _lastFeedbackTime < minimumInterval ||
            !CanPlay())
        {
            return;
        }

        MobileHaptics.PlayJoystickEngaged();
        _playedThisGesture = true;
        _lastFeedbackTime = Time.unscaledTime;
    }

    private void HandlePointerUp()
    {
        ResetGesture();
    }

    private void ResetGesture()
    {
        _touchActive = false;
        _engaged = false;
        _playedThisGesture = false;
    }

    private bool CanPlay()
    {
        if (!MobileHaptics.IsEnabled)
        {
            return false;
        }

        if (!requireMobileInput)
        {
            return true;
        }

        // When mobile input is required, either a mobile runtime or an InputManager reporting
        // mobile mode is enough.
        return Application.isMobilePlatform ||
               (MMSingleton<InputManager>.HasInstance && MMSingleton<InputManager>.Instance.IsMobile);
    }
}
