/*
 * Holds the settings for painting background stamps onto a tilemap: target and collision tilemaps,
 * a stamp collection, an optional boundary collider, a placement mode, the fill rectangle, and
 * noise, scatter, subdivision, variation and preview options. The hidden lists at the end store
 * preview data with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// ExecuteAlways makes this component's Unity callbacks run in edit mode as well as in play mode.
/// </summary>
[ExecuteAlways]
public class BackgroundAreaPainter : MonoBehaviour
{
    /// <summary>
    /// Picks between filling the whole area and scattering stamps on a jittered grid, judging by
    /// the field groups below.
    /// </summary>
    public enum PlacementMode
    {
        FillArea,
        ScatterStamps
    }

    [Header("Tilemaps")]
    public Tilemap targetTilemap;
    public Tilemap collisionTilemap;
    public BackgroundStampCollection stampCollection;
    public Collider2D fillBoundaryCollider;

    [Header("Options")]
    public PlacementMode placementMode = PlacementMode.FillArea;

    [Header("Fill Area")]
    public Vector3Int areaOrigin = Vector3Int.zero;
    public Vector2Int areaSize = new Vector2Int(32, 32);
    [Tooltip("When enabled, only cells inside the explicit boundary collider are fillable. If no collider is assigned, the tool falls back to the collision tilemap enclosure test.")]
    public bool fillInsideCollisionArea = true;
    [Tooltip("If disabled, existing tiles on the target tilemap are preserved and treated as unavailable.")]
    public bool overwriteExistingTiles = true;
    [Tooltip("Clears target cells inside the selected area before placing new stamps.")]
    public bool clearAreaBeforeFill = true;

    /// <summary>
    /// Each size axis is clamped to at least 1 and depth is always 1, so areaSize (0, -5) at origin
    /// (3, 4, 0) gives bounds from (3, 4, 0) with size (1, 1, 1).
    /// </summary>
    public BoundsInt AreaBounds => new BoundsInt(areaOrigin, new Vector3Int(Mathf.Max(1, areaSize.x), Mathf.Max(1, areaSize.y), 1));

    [Header("Noise Filter")]
    public bool useNoise;
    [Tooltip("Use a fixed seed for deterministic fills.")]
    public bool useFixedSeed = true;
    public int seed = 12345;
    [Min(0.001f)] public float noiseScale = 0.15f;
    public Vector2 noiseOffset;
    [Range(0f, 1f)] public float noiseMin = 0f;
    [Range(0f, 1f)] public float noiseMax = 1f;
    [Min(0f)] public float noiseWeight = 2f;

    [Header("Scatter Mode")]
    [Min(0.1f)] public float scatterCellSize = 2f;
    [Range(0f, 0.49f)] public float scatterJitter = 0.2f;
    [Range(0f, 1f)] public float scatterPlacementChance = 0.45f;
    [Min(1f)] public int scatterMaxCandidates = 20000;

    [Header("Subdivision")]
    public bool enableSubdivision = true;
    [Range(0f, 1f)] public float subdivide8x8Chance = 0.35f;
    [Range(0f, 1f)] public float subdivide4x4Chance = 0.20f;
    [Range(0f, 1f)] public float subdivide2x2Chance = 0.05f;
    /// <summary>
    /// Unlike the three chances above, this range allows negative values.
    /// </summary>
    [Range(-1f, 1f)] public float subdivisionNoiseInfluence = 0.15f;

    [Header("Variation")]
    [Min(1f)] public int maxConsecutiveSameStamp = 3;

    [Header("Preview")]
    public bool drawPreviewGizmos = true;
    public bool drawNoiseHeatmap = true;
    [Range(0f, 1f)] public float heatmapOpacity = 0.22f;
    /// <summary>
    /// These lists are serialized so they persist with the component, but HideInInspector keeps
    /// them out of the Inspector.
    /// </summary>
    [SerializeField, HideInInspector] List<Vector3Int> previewOrigins = new List<Vector3Int>();
    [SerializeField, HideInInspector] List<Vector2Int> previewSizes = new List<Vector2Int>();
    [SerializeField, HideInInspector] List<float> previewNoiseValues = new List<float>();
    [SerializeField, HideInInspector] List<int> previewDepthScores = new List<int>();
    [SerializeField, HideInInspector] List<Vector3Int> previewFillableCells = new List<Vector3Int>();
    [SerializeField, HideInInspector] List<float> previewFillableNoiseValues = new List<float>();
}
