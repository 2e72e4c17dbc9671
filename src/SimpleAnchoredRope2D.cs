/*
 * Draws a sagging rope between an anchor transform and a boat transform with a LineRenderer,
 * simulating it as a chain of points with Verlet integration. Awake, OnEnable and OnValidate (in
 * play mode) rebuild the point arrays, and LateUpdate advances the simulation in fixed steps
 * before copying the points into the renderer. Each step pins the first point to the anchor, eases
 * the last point toward the boat, moves the inner points by their carried velocity plus gravity,
 * then repeatedly pulls neighbours back to one segment length. Rendering can round x and y to a
 * pixel grid.
 */
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class SimpleAnchoredRope2D : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Transform anchorPoint;
    [SerializeField] private Transform boatPoint;
    [SerializeField] private LineRenderer lineRenderer;

    [Header("Shape")]
    [SerializeField] private int segmentCount = 6;
    [SerializeField] private float ropeLength = 1.8f;
    [SerializeField] private float slack = 0.3f;
    [SerializeField] private float gravity = 12f;
    [SerializeField] private int solverIterations = 6;

    [Header("Motion")]
    [SerializeField] private float followStrength = 14f;
    [SerializeField] private float velocityDamping = 0.985f;
    [SerializeField] private float simulationRate = 30f;

    [Header("Pixel Snap")]
    [SerializeField] private bool snapToPixelGrid = true;
    [SerializeField] private float pixelsPerUnit = 16f;

    /// <summary>
    /// Current and previous position of each point; their difference is the implied velocity, so
    /// both arrays always have the same length and are replaced together.
    /// </summary>
    private Vector3[] _currentPositions;
    private Vector3[] _previousPositions;
    private float _segmentLength;
    /// <summary>
    /// Leftover time below one fixed step, carried from frame to frame.
    /// </summary>
    private float _simulationTimer;

    private void Awake()
    {
        if (lineRenderer == null)
        {
            lineRenderer = GetComponent<LineRenderer>();
        }

        InitializeRope();
    }

    private void OnEnable()
    {
        // Also runs right after Awake on the first enable, and resets the rope to its rest shape
        // on every re-enable.
        InitializeRope();
    }

    private void LateUpdate()
    {
        if (anchorPoint == null || boatPoint == null || lineRenderer == null)
        {
            return;
        }

        // The Max caps the step at one second; at the default 30 Hz the step is about 0.0333 s, so
        // a 0.05 s frame runs one step and carries 0.0167 s forward.
        var fixedStep = 1f / Mathf.Max(simulationRate, 1f);
        _simulationTimer += Time.deltaTime;

        while (_simulationTimer >= fixedStep)
        {
            Simulate(fixedStep);
            _simulationTimer -= fixedStep;
        }

        Render();
    }

    private void InitializeRope()
    {
        // At least two points, so the divisions by totalPoints - 1 below never divide by zero.
        var totalPoints = Mathf.Max(2, segmentCount + 1);
        _currentPositions = new Vector3[totalPoints];
        _previousPositions = new Vector3[totalPoints];

        var start = anchorPoint != null ? anchorPoint.position : transform.position;
        var end = boatPoint != null ? boatPoint.position : transform.position;
        // With defaults and endpoints 1.0 apart, max(1.0 + 0.3, 1.8) = 1.8 over 7 points gives
        // segments of 0.3; the rope is never shorter than ropeLength.
        var distance = Mathf.Max(Vector3.Distance(start, end) + slack, ropeLength);
        _segmentLength = distance / (totalPoints - 1);

        for (var i = 0; i < totalPoints; i++)
        {
            var normalized = i / (float)(totalPoints - 1);
            var point = Vector3.Lerp(start, end, normalized);
            // The sag is half a sine wave, zero at both ends and the full slack at the middle;
            // writing the same point to both arrays starts the rope at rest.
            point.y -= Mathf.Sin(normalized * Mathf.PI) * slack;

            _currentPositions[i] = point;
            _previousPositions[i] = point;
        }

        if (lineRenderer != null)
        {
            // Must match the array length because Render sets every index.
            lineRenderer.positionCount = totalPoints;
        }
    }

    private void Simulate(float deltaTime)
    {
        if (_currentPositions == null || _currentPositions.Length < 2)
        {
            return;
        }

        var anchor = anchorPoint.position;
        var boat = boatPoint.position;
        var lastIndex = _currentPositions.Length - 1;

        // Writing the pinned point to both arrays gives it zero velocity.
        _currentPositions[0] = anchor;
        _previousPositions[0] = anchor;

        // Frame-rate independent easing: with followStrength 14 and a 1/30 s step, follow is 1 -
        // e^-0.467, about 0.37 of the remaining gap per step.
        var follow = 1f - Mathf.Exp(-followStrength * deltaTime);
        var target = Vector3.Lerp(_currentPositions[lastIndex], boat, follow);
        _currentPositions[lastIndex] = target;
        _previousPositions[lastIndex] = target;

        // Verlet displacement from gravity, g times dt squared: 12 × (1/30)² ≈ 0.0133 units per
        // step.
        var gravityStep = Vector3.down * gravity * deltaTime * deltaTime;

        for (var i = 1; i < lastIndex; i++)
        {
            var current = _currentPositions[i];
            // The last move is the velocity, scaled by velocityDamping each step (0.985 keeps
            // 98.5%).
            var velocity = (current - _previousPositions[i]) * velocityDamping;
            var next = current + velocity + gravityStep;

            _previousPositions[i] = current;
            _currentPositions[i] = next;
        }

        for (var iteration = 0; iteration < solverIterations; iteration++)
        {
            // Endpoints are reset each iteration because the corrections below can move them.
            _currentPositions[0] = anchor;
            _currentPositions[lastIndex] = target;

            for (var i = 0; i < lastIndex; i++)
            {
                var point = _currentPositions[i];
                var next = _currentPositions[i + 1];
                var delta = next - point;
                var distance = delta.magnitude;

                // Coincident points have no direction and would divide by zero.
                if (distance <= 0.0001f)
                {
                    continue;
                }

                // Positive when the segment is stretched, pointing from point toward next, so
                // adding it to point and subtracting it from next pulls them together; a short
                // segment gets pushed apart.
                var correction = (distance - _segmentLength) * (delta / distance);

                // The anchor end takes no correction, so its neighbour moves the full amount; the
                // boat end is treated the same way below, and inner segments split the correction
                // evenly.
                if (i == 0)
                {
                    _currentPositions[i + 1] -= correction;
                    continue;
                }

                if (i + 1 == lastIndex)
                {
                    _currentPositions[i] += correction;
                    continue;
                }

                _currentPositions[i] += correction * 0.5f;
                _currentPositions[i + 1] -= correction * 0.5f;
            }
        }
    }

    private void Render()
    {
        if (_currentPositions == null || lineRenderer == null)
        {
            return;
        }

        for (var i = 0; i < _currentPositions.Length; i++)
        {
            var position = _currentPositions[i];

            // At 16 pixels per unit, x = 0.53 becomes round(8.48) / 16 = 0.5; z is left alone and
            // the simulation keeps the unsnapped values.
            if (snapToPixelGrid && pixelsPerUnit > 0f)
            {
                position.x = Mathf.Round(position.x * pixelsPerUnit) / pixelsPerUnit;
                position.y = Mathf.Round(position.y * pixelsPerUnit) / pixelsPerUnit;
            }

            lineRenderer.SetPosition(i, position);
        }
    }

    private void OnValidate()
    {
        // Keeps at least one segment, a rope length of at least 0.1 and a step rate of at least 1
        // Hz.
        segmentCount = Mathf.Max(1, segmentCount);
        ropeLength = Mathf.Max(0.1f, ropeLength);
        slack = Mathf.Max(0f, slack);
        solverIterations = Mathf.Max(1, solverIterations);
        simulationRate = Mathf.Max(1f, simulationRate);

        if (lineRenderer == null)
        {
            lineRenderer = GetComponent<LineRenderer>();
        }

        if (Application.isPlaying)
        {
            // Rebuilding in play mode resizes the arrays and renderer when the segment count
            // changes, and discards the current motion.
            InitializeRope();
        }
    }
}
