/*
 * Moves each plank and extra visual piece up and down in a travelling sine wave that tapers to
 * zero at both ends, and can add a slower whole-bridge bob with a matching roll around the local Z
 * axis. RefreshRestState captures rest poses on enable, and each frame's offset is applied on top
 * of them, so offsets never pile up; OnDisable writes the rest poses back. A flag set by
 * OnPlayerEnter and OnPlayerExit picks idle or player targets, and the live amplitudes and
 * frequencies ease toward them each frame. UpdateVisualSegments reuses the plank math but places
 * each piece by its stored normalized position rather than its array index.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Animates a hanging plank bridge so individual planks sway in a wave,
/// with the whole structure also rocking gently at times.
/// 
/// Attach to a hanging-bridge parent whose direct children are its planks.
/// </summary>
public class HangingBridgeSway : MonoBehaviour
{
    [Header("Segments")]
    [Tooltip("Plank transforms in order from start to end — populated automatically by HangingBridgeBuilder")]
    public Transform[] segments;

    [Tooltip("Additional visual segments such as rope pieces — populated automatically by HangingBridgeBuilder")]
    public SwaySegment[] visualSegments;

    /// <summary>
    /// Describes one extra piece. normalizedPosition places it along the bridge (0 at the start, 1
    /// at the end) for its phase and taper, and the two multipliers scale its height and roll. A
    /// multiplier of zero or less is read as 1, so a default entry sways like a plank at that spot.
    /// </summary>
    [System.Serializable]
    public struct SwaySegment
    {
        public Transform transform;
        [Range(0f, 1f)]
        public float normalizedPosition;
        public float amplitudeMultiplier;
        public float rotationMultiplier;
    }

    [Header("Sway")]
    public float idleAmplitude = 0.04f;
    public float playerAmplitude = 0.12f;
    /// <summary>
    /// The frequency is added to a phase that goes straight into Mathf.Sin, so it is in radians per
    /// second: 1.2 gives one full sway about every 5.2 seconds (2π / 1.2).
    /// </summary>
    [FormerlySerializedAs("swayFrequency")]
    public float idleFrequency = 1.2f;
    public float playerFrequency = 1.8f;
    /// <summary>
    /// At 1.5 cycles the first and last planks are 3π radians apart in phase, so one and a half
    /// crests show along the bridge.
    /// </summary>
    [Tooltip("How many full wave cycles run across the bridge length")]
    public float waveCycles = 1.5f;

    [Header("Whole Bridge Rock")]
    public bool wholeBridgeRock = true;
    public float idleRockAmplitude = 0.015f;
    public float playerRockAmplitude = 0.06f;
    public float idleRockFrequency = 0.7f;
    public float playerRockFrequency = 1.1f;
    /// <summary>
    /// The full value is reached only when the live rock amplitude equals the larger of the two
    /// rock amplitudes; see the scaling in Update.
    /// </summary>
    [Tooltip("Max plank rotation, in degrees, caused by the whole bridge rock.")]
    public float rockRotationDegrees = 1.5f;

    /// <summary>
    /// These are rates for the exponential easing in Update. swayInSpeed applies while the player
    /// is on the bridge and swayOutSpeed after they leave, so with the defaults the sway builds
    /// quickly and calms slowly.
    /// </summary>
    [Header("Damping")]
    public float swayInSpeed = 3f;
    public float swayOutSpeed = 0.8f;

    private Vector3[] _restPositions;
    private Quaternion[] _restRotations;
    private Vector3[] _visualRestPositions;
    private Quaternion[] _visualRestRotations;
    /// <summary>
    /// These live values ease toward the idle or player targets, and RefreshRestState snaps them
    /// back to idle.
    /// </summary>
    private float _currentAmplitude;
    private float _currentFrequency;
    private float _currentRockAmplitude;
    private float _currentRockFrequency;
    /// <summary>
    /// The phases are accumulated rather than computed as time × frequency, so a frequency that
    /// changes mid-blend does not make the wave jump.
    /// </summary>
    private float _wavePhase;
    private float _rockPhase;
    private bool _playerOnBridge;

    private void OnEnable()
    {
        RefreshRestState();
    }

    /// <summary>
    /// Puts every plank and visual piece back at its captured rest pose. Each loop is clamped to
    /// the shorter array in case the lists were resized after the last capture.
    /// </summary>
    private void OnDisable()
    {
        if (segments != null && _restPositions != null)
        {
            int count = Mathf.Min(segments.Length, _restPositions.Length);
            for (int i = 0; i < count; i++)
            {
                if (segments[i] == null) continue;
                segments[i].localPosition = _restPositions[i];
                segments[i].localRotation = _restRotations[i];
            }
        }

        if (visualSegments != null && _visualRestPositions != null)
        {
            int count = Mathf.Min(visualSegments.Length, _visualRestPositions.Length);
            for (int i = 0; i < count; i++)
            {
                if (visualSegments[i].transform == null) continue;
                visualSegments[i].transform.localPosition = _visualRestPositions[i];
                visualSegments[i].transform.localRotation = _visualRestRotations[i];
            }
        }
    }

    /// <summary>
    /// Recapture rest positions and rotations from plank transforms.
    /// Call this after procedural rebuilds or after moving planks in the editor.
    /// </summary>
    public void RefreshRestState()
    {
        // Returns before touching any array when there are no planks, which also leaves the visual
        // rest poses as they were. Null entries are skipped and keep default values in the new
        // rest arrays.
        if (segments == null || segments.Length == 0) return;

        _restPositions = new Vector3[segments.Length];
        _restRotations = new Quaternion[segments.Length];

        for (int i = 0; i < segments.Length; i++)
        {
            if (segments[i] == null) continue;
            _restPositions[i] = segments[i].localPosition;
            _restRotations[i] = segments[i].localRotation;
        }

        if (visualSegments != null)
        {
            _visualRestPositions = new Vector3[visualSegments.Length];
            _visualRestRotations = new Quaternion[visualSegments.Length];

            for (int i = 0; i < visualSegments.Length; i++)
            {
                if (visualSegments[i].transform == null) continue;
                _visualRestPositions[i] = visualSegments[i].transform.localPosition;
                _visualRestRotations[i] = visualSegments[i].transform.localRotation;
            }
        }

        // Resets the eased values to idle, so a refresh while the player is on the bridge makes
        // the sway build up again from idle.
        _currentAmplitude = idleAmplitude;
        _currentFrequency = idleFrequency;
        _currentRockAmplitude = idleRockAmplitude;
        _currentRockFrequency = idleRockFrequency;
    }

    private void Update()
    {
        if (segments == null || segments.Length == 0) return;

        float targetAmplitude = _playerOnBridge ? playerAmplitude : idleAmplitude;
        float targetFrequency = _playerOnBridge ? playerFrequency : idleFrequency;
        float targetRockAmplitude = _playerOnBridge ? playerRockAmplitude : idleRockAmplitude;
        float targetRockFrequency = _playerOnBridge ? playerRockFrequency : idleRockFrequency;
        float damper = _playerOnBridge ? swayInSpeed : swayOutSpeed;
        // This is frame-rate independent exponential easing. With damper 3 and a 1/60 s frame,
        // lerpT = 1 - e^-0.05 ≈ 0.049, so each frame closes about 5% of the gap and one second
        // closes about 95%.
        float lerpT = 1f - Mathf.Exp(-damper * Time.deltaTime);

        _currentAmplitude = Mathf.Lerp(_currentAmplitude, targetAmplitude, lerpT);
        _currentFrequency = Mathf.Lerp(_currentFrequency, targetFrequency, lerpT);
        _currentRockAmplitude = Mathf.Lerp(_currentRockAmplitude, targetRockAmplitude, lerpT);
        _currentRockFrequency = Mathf.Lerp(_currentRockFrequency, targetRockFrequency, lerpT);

        _wavePhase += _currentFrequency * Time.deltaTime;
        _rockPhase += _currentRockFrequency * Time.deltaTime;

        float wholeRockOffset = wholeBridgeRock
            ? Mathf.Sin(_rockPhase) * _currentRockAmplitude
            : 0f;

        // The roll scales with the live rock amplitude relative to the larger configured rock
        // amplitude, floored at 0.001 so the division never hits zero. With the defaults the
        // reference is 0.06, so idle rocking rolls up to 1.5 × 0.015 / 0.06 = 0.375 degrees and
        // full player rocking rolls the whole 1.5.
        float rockReferenceAmplitude = Mathf.Max(0.001f, idleRockAmplitude, playerRockAmplitude);
        // The π/2 shift puts the roll a quarter cycle ahead of the bob, so the tilt peaks as the
        // bridge passes its rest height.
        float wholeRockRotation = wholeBridgeRock
            ? Mathf.Sin(_rockPhase + (Mathf.PI * 0.5f)) * rockRotationDegrees * (_currentRockAmplitude / rockReferenceAmplitude)
            : 0f;

        // Planks keep their rest rotation except for the optional whole-bridge rock.
        // Their height still uses the wave + rock offset below.
        for (int i = 0; i < segments.Length; i++)
        {
            if (segments[i] == null) continue;

            // A lone plank is placed at 0.5 so its envelope is 1 and not 0. With five planks,
            // plank 2 gets segT 0.5, envelope 1 and a phase offset of 1.5π at 1.5 cycles.
            float segT = segments.Length > 1
                ? (float)i / (segments.Length - 1)
                : 0.5f;

            // Phase offset so middle segments lag/lead, creating a wave
            float segPhase = segT * Mathf.PI * 2f * waveCycles;

            // Envelope: 0 at ends, 1 at middle
            float envelope = Mathf.Sin(segT * Mathf.PI);

            float waveOffset = Mathf.Sin(_wavePhase + segPhase) * _currentAmplitude * envelope;
            float rockOffset = wholeRockOffset * envelope;
            float rockZ = wholeRockRotation * envelope;

            // The pose is always built from the rest pose, so each frame's offset replaces the
            // last one instead of adding to it.
            segments[i].localPosition = _restPositions[i] + Vector3.up * (waveOffset + rockOffset);
            segments[i].localRotation = _restRotations[i] * Quaternion.Euler(0f, 0f, rockZ);
        }

        UpdateVisualSegments(wholeRockOffset, wholeRockRotation);
    }

    /// <summary>
    /// Uses the same formula as the plank loop, driven by each entry's normalizedPosition (clamped
    /// to 0..1) and its multipliers. The loop runs to the shortest of the three arrays, so a visual
    /// list that grew after the last RefreshRestState is never indexed past its rest data.
    /// </summary>
    private void UpdateVisualSegments(float wholeRockOffset, float wholeRockRotation)
    {
        if (visualSegments == null || _visualRestPositions == null || _visualRestRotations == null) return;

        int count = Mathf.Min(
            visualSegments.Length,
            _visualRestPositions.Length,
            _visualRestRotations.Length);

        for (int i = 0; i < count; i++)
        {
            Transform visual = visualSegments[i].transform;
            if (visual == null) continue;

            float t = Mathf.Clamp01(visualSegments[i].normalizedPosition);
            float amplitudeMultiplier = visualSegments[i].amplitudeMultiplier;
            float rotationMultiplier = visualSegments[i].rotationMultiplier;

            if (amplitudeMultiplier <= 0f) amplitudeMultiplier = 1f;
            if (rotationMultiplier <= 0f) rotationMultiplier = 1f;

            float segPhase = t * Mathf.PI * 2f * waveCycles;
            float envelope = Mathf.Sin(t * Mathf.PI);

            float waveOffset = Mathf.Sin(_wavePhase + segPhase) * _currentAmplitude * envelope * amplitudeMultiplier;
            float rockOffset = wholeRockOffset * envelope * amplitudeMultiplier;
            float rockZ = wholeRockRotation * envelope * rotationMultiplier;

            visual.localPosition = _visualRestPositions[i] + Vector3.up * (waveOffset + rockOffset);
            visual.localRotation = _visualRestRotations[i] * Quaternion.Euler(0f, 0f, rockZ);
        }
    }

    // ── Height-layer / zone integration ────────────────────────────────────────

    public void OnPlayerEnter() => _playerOnBridge = true;
    /// <summary>
    /// HeightLayerZone drives both calls: enter on the first player collider in, exit on the last
    /// one out or when the zone is disabled. After an exit, the sway eases back to idle at
    /// swayOutSpeed.
    /// </summary>
    public void OnPlayerExit()  => _playerOnBridge = false;
}
