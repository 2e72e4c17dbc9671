/*
 * Animates a prop's visual root with idle bobbing and rocking that grows, sways and tilts as a
 * sampled transform moves faster. LateUpdate measures speed from the sample's displacement between
 * frames and smooths it every frame, including while motion is paused. When animateOnlyWhenVisible
 * is set and no renderer under the root is visible, it stops writing the pose and accumulates the
 * hidden time. That time is subtracted from the animation clock, so the curves continue from where
 * they paused. On the first visible frame it blends from the last written pose over 0.2 seconds.
 * Awake resolves the transforms and records the base pose that every frame offsets from.
 */
using UnityEngine;

public class BoatPropMotion : MonoBehaviour
{
    private const float VisibilityResumeDuration = 0.2f;

    [Header("Visibility")]
    [Tooltip("Pause bobbing and attached collider motion while no renderer under the visual root is visible to any camera. Colliders and gameplay components stay enabled.")]
    [SerializeField]
    private bool animateOnlyWhenVisible = true;

    [Header("References")]
    [SerializeField]
    private Transform visualRoot;

    [SerializeField]
    private Transform movementSample;

    [Header("Idle Motion")]
    [SerializeField]
    private float bobAmplitude = 0.04f;

    [SerializeField]
    private float bobFrequency = 1.15f;

    [SerializeField]
    private float rockAngle = 3f;

    [SerializeField]
    private float rockFrequency = 0.9f;

    [Header("Movement Response")]
    [SerializeField]
    private float movementAmplitudeMultiplier = 0.45f;

    [SerializeField]
    private float movementTiltMultiplier = 7f;

    [SerializeField]
    private float swayAmplitude = 0.02f;

    [SerializeField]
    private float swayFrequency = 1.7f;

    [SerializeField]
    private float speedForMaxEffect = 1.5f;

    [Header("Pixel Snap")]
    [SerializeField]
    private bool snapToPixelGrid = true;

    [SerializeField]
    private float pixelsPerUnit = 16f;

    [Header("Variation")]
    [SerializeField]
    private bool randomizeOnAwake = true;

    [SerializeField]
    private Vector2 bobFrequencyRange = new Vector2(0.9f, 1.35f);

    [SerializeField]
    private Vector2 rockFrequencyRange = new Vector2(0.75f, 1.15f);

    [SerializeField]
    private Vector2 phaseOffsetRange = new Vector2(0f, Mathf.PI * 2f);

    private Transform _visualRoot;
    private Transform _movementSample;
    private Vector3 _baseLocalPosition;
    private Quaternion _baseLocalRotation;
    private Vector3 _lastWorldPosition;
    private float _phase;
    private float _smoothedSpeed;
    private Renderer[] _motionRenderers;
    private bool _refreshMotionRenderers = true;
    private bool _motionWasSkipped;
    /// <summary>
    /// Total seconds spent paused; subtracting it keeps the animation clock still while the prop is
    /// hidden.
    /// </summary>
    private double _hiddenAnimationDuration;
    /// <summary>
    /// A value of 1 means no blend is in progress; it is set to 0 on the first frame after a pause.
    /// </summary>
    private float _resumeProgress = 1f;
    private Vector3 _resumeFromPosition;
    private Quaternion _resumeFromRotation;

    private void Awake()
    {
        _visualRoot = visualRoot != null ? visualRoot : transform;
        _movementSample = movementSample != null ? movementSample : transform;
        // The base pose is captured only once, so later edits to the root's local pose are
        // overwritten by the next frame's offsets.
        _baseLocalPosition = _visualRoot.localPosition;
        _baseLocalRotation = _visualRoot.localRotation;
        _lastWorldPosition = _movementSample.position;

        if (randomizeOnAwake)
        {
            // The range is a multiplier, not an absolute value: 1.15 with a factor of 0.9 gives
            // 1.035.
            bobFrequency *= Random.Range(bobFrequencyRange.x, bobFrequencyRange.y);
            rockFrequency *= Random.Range(rockFrequencyRange.x, rockFrequencyRange.y);
        }

        _phase = randomizeOnAwake ? Random.Range(phaseOffsetRange.x, phaseOffsetRange.y) : 0f;
    }

    private void OnEnable()
    {
        _refreshMotionRenderers = true;
    }

    private void OnTransformChildrenChanged()
    {
        _refreshMotionRenderers = true;
    }

    private bool ShouldAnimateMotion()
    {
        if (!animateOnlyWhenVisible)
        {
            return true;
        }

        if (_refreshMotionRenderers)
        {
            // Inactive children are collected too; the loop below filters them by enabled and
            // activeInHierarchy.
            _motionRenderers = _visualRoot.GetComponentsInChildren<Renderer>(true);
            _refreshMotionRenderers = false;
        }

        // With no renderers to test, motion always runs.
        if (_motionRenderers.Length == 0)
        {
            return true;
        }

        foreach (var renderer in _motionRenderers)
        {
            if (renderer == null)
            {
                // A destroyed renderer triggers a re-scan on the next call, while the remaining
                // renderers are still checked.
                _refreshMotionRenderers = true;
                continue;
            }

            if (renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.isVisible)
            {
                return true;
            }
        }

        return false;
    }

    private void LateUpdate()
    {
        // The floor avoids dividing by zero on a frame with no elapsed time.
        float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 currentWorldPosition = _movementSample.position;
        Vector3 velocity = currentWorldPosition - _lastWorldPosition;
        float instantSpeed = velocity.magnitude / deltaTime;
        _lastWorldPosition = currentWorldPosition;

        // Smoothing that doesn't depend on frame rate: at 60 fps the blend factor is 1 − e^(−0.1)
        // ≈ 0.095 per frame. Speed is tracked before the visibility check so it is current when
        // motion resumes.
        _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, instantSpeed, 1f - Mathf.Exp(-6f * deltaTime));
        if (!ShouldAnimateMotion())
        {
            _hiddenAnimationDuration += Time.deltaTime;
            _motionWasSkipped = true;
            return;
        }

        // Example: a smoothed speed of 0.75 with speedForMaxEffect 1.5 gives 0.5, so the bob
        // amplitude is scaled by 1.225 and sway and tilt get half strength.
        float speedProgress = Mathf.Clamp01(_smoothedSpeed / Mathf.Max(speedForMaxEffect, 0.001f));
        float animationTime = (float)(Time.timeAsDouble - _hiddenAnimationDuration);

        float bobOffset = Mathf.Sin(animationTime * bobFrequency + _phase) * bobAmplitude;
        bobOffset *= 1f + (speedProgress * movementAmplitudeMultiplier);

        float swayOffset = Mathf.Cos(animationTime * swayFrequency + (_phase * 0.7f)) * swayAmplitude * speedProgress;
        float idleRock = Mathf.Sin(animationTime * rockFrequency + (_phase * 1.17f)) * rockAngle;
        // Horizontal speed is clamped to ±1 unit per second, so movement tilt reaches at most
        // ±movementTiltMultiplier degrees, ±7 by default.
        float movementTilt = Mathf.Clamp(velocity.x / deltaTime, -1f, 1f) * movementTiltMultiplier;
        float tiltOffset = idleRock + (movementTilt * speedProgress);

        Vector3 position = _baseLocalPosition + new Vector3(swayOffset, bobOffset, 0f);
        Quaternion rotation = _baseLocalRotation * Quaternion.Euler(0f, 0f, tiltOffset);

        if (_motionWasSkipped)
        {
            // The pose left on the root while paused becomes the starting point of the blend.
            _resumeFromPosition = _visualRoot.localPosition;
            _resumeFromRotation = _visualRoot.localRotation;
            _resumeProgress = 0f;
        }

        bool resuming = _resumeProgress < 1f;
        if (resuming)
        {
            // At 60 fps progress rises by about 0.083 per frame, so the blend finishes in 12
            // frames; SmoothStep eases both ends.
            _resumeProgress = Mathf.Min(1f, _resumeProgress + Time.deltaTime / VisibilityResumeDuration);
            float t = Mathf.SmoothStep(0f, 1f, _resumeProgress);
            position = Vector3.Lerp(_resumeFromPosition, position, t);
            rotation = Quaternion.Slerp(_resumeFromRotation, rotation, t);
        }

        if (snapToPixelGrid && pixelsPerUnit > 0f)
        {
            // Only position is snapped. At 16 pixels per unit, 0.04 becomes round(0.64)/16 =
            // 0.0625.
            position.x = Mathf.Round(position.x * pixelsPerUnit) / pixelsPerUnit;
            position.y = Mathf.Round(position.y * pixelsPerUnit) / pixelsPerUnit;
        }

        _visualRoot.localPosition = position;
        _visualRoot.localRotation = rotation;
        if (_motionWasSkipped || resuming)
        {
            // Re-reading the sample after the pose is written keeps the blend's jump out of the
            // next frame's velocity when the sample moves with the visual root.
            _lastWorldPosition = _movementSample.position;
        }
        _motionWasSkipped = false;
    }
}
