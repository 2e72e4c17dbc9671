/*
 * Tracks which HeightLayerZones a top-down controller is inside and applies the settings of the
 * highest-priority one: ground and obstacle masks, sprite sorting, and collision ignores against
 * world colliders on chosen layers. The controller's masks and every child SpriteRenderer's
 * sorting are captured once, on the first EnterZone, as the baseline that each change starts from
 * and returns to. Each EnterZone or ExitZone first undoes every recorded ignore and then reapplies
 * from scratch, so settings from an earlier top zone never stack. OnDisable undoes the ignores and
 * restores the baseline but keeps the zone list.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Applies zone-driven collision, sorting, and optional world-collider overrides.
/// Added automatically to top-down controllers when they enter a HeightLayerZone.
/// </summary>
public class HeightLayerStateController : MonoBehaviour
{
    private readonly List<HeightLayerZone> _activeZones = new List<HeightLayerZone>();
    private readonly List<IgnoredPair> _ignoredPairs = new List<IgnoredPair>();
    private readonly List<RendererState> _rendererStates = new List<RendererState>();

    private TopDownController2D _controller;
    /// <summary>
    /// Stays false until a controller is found. Until then ApplyTopZone does nothing, though
    /// entered zones are still recorded.
    /// </summary>
    private bool _hasBaseline;
    private LayerMask _defaultGroundMask;
    private LayerMask _defaultObstaclesMask;

    private void Awake()
    {
        _controller = GetComponent<TopDownController2D>();
    }

    public void EnterZone(HeightLayerZone zone)
    {
        if (zone == null)
            return;

        EnsureBaseline();

        // A zone is listed once even if it is entered again.
        if (!_activeZones.Contains(zone))
            _activeZones.Add(zone);

        ApplyTopZone();
    }

    public void ExitZone(HeightLayerZone zone)
    {
        if (zone == null)
            return;

        _activeZones.Remove(zone);
        ApplyTopZone();
    }

    private void EnsureBaseline()
    {
        if (_hasBaseline)
            return;

        if (_controller == null)
            _controller = GetComponent<TopDownController2D>();

        if (_controller == null)
            return;

        _defaultGroundMask = _controller.GroundLayerMask;
        _defaultObstaclesMask = _controller.ObstaclesLayerMask;
        CacheRendererStates();
        _hasBaseline = true;
    }

    private void ApplyTopZone()
    {
        if (_controller == null || !_hasBaseline)
            return;

        // The previous top zone's ignores are undone before a new zone is chosen, so leaving a
        // zone that ignored walls makes them solid again.
        RestoreIgnoredCollisions();

        HeightLayerZone topZone = GetHighestPriorityZone();
        if (topZone == null)
        {
            RestoreDefaults();
            return;
        }

        // A zone mask of 0 (Nothing) keeps the controller's baseline mask.
        _controller.GroundLayerMask = topZone.GroundMask.value != 0
            ? topZone.GroundMask
            : _defaultGroundMask;

        _controller.ObstaclesLayerMask = topZone.ObstaclesMask.value != 0
            ? topZone.ObstaclesMask
            : _defaultObstaclesMask;

        if (topZone.OverrideSorting)
            ApplySorting(topZone.SortingLayerName, topZone.SortingOrderOffset);
        else
            RestoreSorting();

        IgnoreColliders(topZone.IgnoreWhileInZoneMask);
    }

    private HeightLayerZone GetHighestPriorityZone()
    {
        HeightLayerZone topZone = null;

        for (int i = 0; i < _activeZones.Count; i++)
        {
            if (_activeZones[i] == null)
                continue;

            // Using >= lets later entries win ties. Zones are appended on entry, so among zones of
            // equal priority the most recently entered one is chosen. Destroyed zones left in the
            // list are skipped.
            if (topZone == null || _activeZones[i].Priority >= topZone.Priority)
                topZone = _activeZones[i];
        }

        return topZone;
    }

    private void RestoreDefaults()
    {
        _controller.GroundLayerMask = _defaultGroundMask;
        _controller.ObstaclesLayerMask = _defaultObstaclesMask;
        RestoreSorting();
    }

    private void CacheRendererStates()
    {
        _rendererStates.Clear();

        // Includes inactive children. Renderers added after the baseline is taken are never sorted
        // or restored.
        SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
            _rendererStates.Add(new RendererState(renderers[i]));
    }

    private void ApplySorting(string sortingLayerName, int orderOffset)
    {
        for (int i = 0; i < _rendererStates.Count; i++)
        {
            SpriteRenderer renderer = _rendererStates[i].Renderer;
            if (renderer == null)
                continue;

            // A blank layer name keeps each renderer's current sorting layer but still applies the
            // order offset.
            if (!string.IsNullOrWhiteSpace(sortingLayerName))
                renderer.sortingLayerName = sortingLayerName;

            // The offset is added to the cached order, not the current one, so reapplying never
            // compounds: a base of 3 with an offset of 10 is always 13.
            renderer.sortingOrder = _rendererStates[i].SortingOrder + orderOffset;
        }
    }

    private void RestoreSorting()
    {
        for (int i = 0; i < _rendererStates.Count; i++)
            _rendererStates[i].Restore();
    }

    private void IgnoreColliders(LayerMask ignoreMask)
    {
        if (ignoreMask.value == 0)
            return;

        // Searches every loaded Collider2D, so each zone change costs player colliders × scene
        // colliders checks. Player triggers are skipped, and the controller's own colliders are
        // left out of the candidates.
        Collider2D[] playerColliders = GetComponentsInChildren<Collider2D>();
        Collider2D[] candidates = FindObjectsByType<Collider2D>(FindObjectsSortMode.None);

        for (int i = 0; i < playerColliders.Length; i++)
        {
            Collider2D playerCollider = playerColliders[i];
            if (playerCollider == null || playerCollider.isTrigger)
                continue;

            for (int j = 0; j < candidates.Length; j++)
            {
                Collider2D candidate = candidates[j];
                // Keeps only colliders whose layer bit is set in the mask; for example, a
                // candidate on layer 8 passes when bit 1 << 8 = 256 is set.
                if (candidate == null
                    || candidate.transform.IsChildOf(transform)
                    || (ignoreMask.value & (1 << candidate.gameObject.layer)) == 0)
                {
                    continue;
                }

                Physics2D.IgnoreCollision(playerCollider, candidate, true);
                // Each pair is recorded so that RestoreIgnoredCollisions can turn collision back
                // on for it.
                _ignoredPairs.Add(new IgnoredPair(playerCollider, candidate));
            }
        }
    }

    private void RestoreIgnoredCollisions()
    {
        for (int i = 0; i < _ignoredPairs.Count; i++)
        {
            // Pairs whose colliders have been destroyed are simply dropped.
            if (_ignoredPairs[i].PlayerCollider != null && _ignoredPairs[i].WorldCollider != null)
                Physics2D.IgnoreCollision(_ignoredPairs[i].PlayerCollider, _ignoredPairs[i].WorldCollider, false);
        }

        _ignoredPairs.Clear();
    }

    private void OnDisable()
    {
        if (!_hasBaseline || _controller == null)
            return;

        RestoreIgnoredCollisions();
        RestoreDefaults();
    }

    /// <summary>
    /// Holds the sorting layer and order as they were when the baseline was taken.
    /// </summary>
    private readonly struct RendererState
    {
        public readonly SpriteRenderer Renderer;
        public readonly string SortingLayerName;
        public readonly int SortingOrder;

        public RendererState(SpriteRenderer renderer)
        {
            Renderer = renderer;
            SortingLayerName = renderer != null ? renderer.sortingLayerName : string.Empty;
            SortingOrder = renderer != null ? renderer.sortingOrder : 0;
        }

        public void Restore()
        {
            if (Renderer == null)
                return;

            Renderer.sortingLayerName = SortingLayerName;
            Renderer.sortingOrder = SortingOrder;
        }
    }

    private readonly struct IgnoredPair
    {
        public readonly Collider2D PlayerCollider;
        public readonly Collider2D WorldCollider;

        public IgnoredPair(Collider2D playerCollider, Collider2D worldCollider)
        {
            PlayerCollider = playerCollider;
            WorldCollider = worldCollider;
        }
    }
}
