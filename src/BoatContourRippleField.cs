/*
 * Keeps a child sprite renderer stretched over the boat hull and feeds a ripple shader the stretch
 * of outline the boat touches. Once on enable and then every LateUpdate, UpdateField resolves
 * references, makes sure a material, sprite and property block exist, and fits the renderer to the
 * hull bounds. It stops there if the renderer is not visible. Otherwise it asks the water contact
 * for ordered outline points and keeps the longest run without large gaps. That run is resampled
 * to at most 32 points and written with a per-instance time value into the renderer's property
 * block. The generated material and fallback sprite are destroyed on disable.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class BoatContourRippleField : MonoBehaviour
{
    /// <summary>
    /// Size of the shader point array; every inspector and runtime point limit is clamped to it.
    /// </summary>
    private const int MaxContourPoints = 32;
    /// <summary>
    /// Lite-mode caps on point count, refresh interval and padding; they take effect only when
    /// IsAndroidLiteMode returns true.
    /// </summary>
    private const int AndroidMaxContourPoints = 4;
    private const float AndroidContourUpdateInterval = 0.15f;
    private const float DesktopContourUpdateInterval = 0.1f;
    private const float AndroidMaxBoundsPadding = 1f;

    [Header("Field Layout")]
    [SerializeField]
    private bool autoFitToHull = true;

    [SerializeField]
    private float boundsPadding = 0.8f;

    [Header("References")]
    [SerializeField]
    private BoatWaterContact waterContact;

    [SerializeField]
    private SpriteRenderer rippleRenderer;

    [SerializeField]
    private SpriteRenderer hullSprite;

    [SerializeField]
    private Material rippleMaterialTemplate;

    [SerializeField]
    private float zOffset;

    [Header("Contour")]
    [SerializeField]
    [Min(2)]
    private int maxContourPoints = 16;

    [SerializeField]
    [Min(0.05f)]
    private float segmentBreakDistance = 0.45f;

    [Header("Animation")]
    [SerializeField]
    private bool desynchronizeRipples = true;

    /// <summary>
    /// A negative value requests a hashed per-instance offset, zero disables the offset, and a
    /// positive value is used directly; see RefreshPhaseOffset.
    /// </summary>
    [SerializeField]
    private float ripplePhaseOffsetSeconds = -1f;

    [SerializeField]
    [Min(0f)]
    private float maxAutoPhaseOffsetSeconds = 8f;

    private readonly List<Vector3> _contactPoints = new List<Vector3>();
    private readonly List<Vector3> _segmentPoints = new List<Vector3>();
    /// <summary>
    /// The array has a fixed length so the shader always receives a full-size array;
    /// DownsampleSegment zeroes the slots it doesn't use.
    /// </summary>
    private readonly Vector4[] _shaderPoints = new Vector4[MaxContourPoints];

    private MaterialPropertyBlock _propertyBlock;
    private Material _runtimeMaterial;
    private Sprite _fallbackSprite;
    private Material _lastMaterialTemplate;
    private int _cachedPointCount;
    private float _nextContourUpdateTime;
    private float _cachedPhaseOffsetSeconds;
    private bool _hasCachedContour;
    private Vector3 _lastContourPosition;
    private Quaternion _lastContourRotation;
    private Bounds _lastAppliedHullBounds;
    private float _lastAppliedPadding;
    private bool _hasCachedBounds;
    private bool _wasVisible;
    /// <summary>
    /// The z offset last added to the ripple renderer; it is subtracted before the current zOffset
    /// is applied, so repeated refits don't stack offsets.
    /// </summary>
    private float _appliedZOffset;

    private void OnEnable()
    {
        // Clearing the caches forces the first UpdateField after enabling to refit the bounds and
        // rebuild the contour.
        _hasCachedContour = false;
        _hasCachedBounds = false;
        _wasVisible = false;
        CacheReferences();
        EnsureRendererResources();
        RefreshPhaseOffset();
        UpdateField();
    }

    private void LateUpdate()
    {
        UpdateField();
    }

    private void OnDisable()
    {
        // The generated material and sprite are HideAndDontSave, so this component has to release
        // them itself.
        if (_runtimeMaterial != null)
        {
            DestroyGenerated(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        if (_fallbackSprite != null)
        {
            DestroyGenerated(_fallbackSprite);
            _fallbackSprite = null;
        }
    }

    private static void DestroyGenerated(Object obj)
    {
        // Destroy can't be used outside play mode, so edit-mode cleanup under ExecuteAlways needs
        // DestroyImmediate.
        if (Application.isPlaying)
        {
            Destroy(obj);
        }
        else
        {
            DestroyImmediate(obj);
        }
    }

    private void OnValidate()
    {
        // Keeps inspector values in the same ranges the getters enforce; the phase is recomputed
        // because the desynchronization settings may have changed.
        maxContourPoints = Mathf.Clamp(maxContourPoints, 2, MaxContourPoints);
        boundsPadding = Mathf.Max(0f, boundsPadding);
        segmentBreakDistance = Mathf.Max(0.05f, segmentBreakDistance);
        maxAutoPhaseOffsetSeconds = Mathf.Max(0f, maxAutoPhaseOffsetSeconds);
        RefreshPhaseOffset();
    }

    private void UpdateField()
    {
        CacheReferences();
        // Without a water contact there are no points, and without a renderer there is nothing to
        // draw, so the frame is skipped.
        if (waterContact == null || rippleRenderer == null)
        {
            return;
        }

        EnsureRendererResources();
        // Bounds are fitted before the visibility test, so the renderer's culling uses the hull's
        // current extent.
        UpdateRendererBounds();
        if (ShouldSkipForVisibility())
        {
            return;
        }

        UpdateContourProperties();
    }

    // Skip the contour collection, extraction, downsampling and property push while the
    // ripple renderer is not visible. The first frame it becomes visible again forces a
    // fresh contour refresh so the cache doesn't show a stale coastline shape.
    private bool ShouldSkipForVisibility()
    {
        bool nowVisible = rippleRenderer != null && rippleRenderer.isVisible;
        if (nowVisible && !_wasVisible)
        {
            _hasCachedContour = false;
        }

        _wasVisible = nowVisible;
        return !nowVisible;
    }

    /// <summary>
    /// Fills in only missing references. The hull sprite is resolved before the ripple renderer so
    /// that FindRippleRenderer can exclude it; by default the hull is this object's own
    /// SpriteRenderer.
    /// </summary>
    private void CacheReferences()
    {
        if (waterContact == null)
        {
            waterContact = GetComponent<BoatWaterContact>();
        }

        if (hullSprite == null)
        {
            hullSprite = GetComponent<SpriteRenderer>();
        }

        if (rippleRenderer == null)
        {
            rippleRenderer = FindRippleRenderer();
        }
    }

    private void EnsureRendererResources()
    {
        if (rippleRenderer == null)
        {
            return;
        }

        // A changed template invalidates the generated material; a new one is built below only if
        // the template is now null.
        if (_runtimeMaterial != null && _lastMaterialTemplate != rippleMaterialTemplate)
        {
            DestroyGenerated(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        var material = rippleMaterialTemplate;
        if (material == null)
        {
            // With no template, one material is generated from the ripple shader and reused until
            // the template changes or the component is disabled.
            if (_runtimeMaterial == null)
            {
                var shader = Shader.Find("ILS/BoatContourRipple");
                if (shader == null)
                {
                    return;
                }

                _runtimeMaterial = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            material = _runtimeMaterial;
        }

        _lastMaterialTemplate = rippleMaterialTemplate;

        if (rippleRenderer.sharedMaterial != material)
        {
            rippleRenderer.sharedMaterial = material;
        }

        // A sprite renderer draws nothing without a sprite. The white fallback gives the shader a
        // one-unit quad, which the bounds fitting then scales.
        if (rippleRenderer.sprite == null)
        {
            rippleRenderer.sprite = GetFallbackSprite();
        }

        if (_propertyBlock == null)
        {
            _propertyBlock = new MaterialPropertyBlock();
        }
    }

    private void UpdateRendererBounds()
    {
        if (!autoFitToHull || rippleRenderer == null || hullSprite == null)
        {
            return;
        }

        var hullBounds = hullSprite.bounds;
        var effectivePadding = GetEffectiveBoundsPadding();
        // Center and size are compared exactly: any hull movement refits the renderer, while an
        // unchanged hull and padding skip all transform writes.
        if (_hasCachedBounds &&
            hullBounds.center == _lastAppliedHullBounds.center &&
            hullBounds.size == _lastAppliedHullBounds.size &&
            Mathf.Approximately(effectivePadding, _lastAppliedPadding))
        {
            return;
        }

        Vector3 center = hullBounds.center;
        // Only z comes from the ripple renderer itself. Example: z 5 with 0 previously applied and
        // zOffset 0.1 becomes 5.1; the next refit computes 5.1 − 0.1 + 0.1 and stays at 5.1.
        center.z = rippleRenderer.transform.position.z - _appliedZOffset + zOffset;
        _appliedZOffset = zOffset;
        rippleRenderer.transform.position = center;
        rippleRenderer.transform.localRotation = Quaternion.identity;
        // With the fallback sprite's one-unit quad, the scale equals the world size: a 3 × 1.5
        // hull with 0.8 padding gives 4.6 × 3.1.
        rippleRenderer.transform.localScale = new Vector3(
            hullBounds.size.x + (effectivePadding * 2f),
            hullBounds.size.y + (effectivePadding * 2f),
            1f
        );
        _lastAppliedHullBounds = hullBounds;
        _lastAppliedPadding = effectivePadding;
        _hasCachedBounds = true;
    }

    private void UpdateContourProperties()
    {
        bool useAndroidLite = IsAndroidLiteMode();

        // Project the coastline outline around the boat when it moves or the update interval
        // elapses, and hand the resulting points to the shader as a ring contour segment.
        float updateInterval = useAndroidLite ? AndroidContourUpdateInterval : DesktopContourUpdateInterval;
        Vector3 currentPosition = transform.position;
        Quaternion currentRotation = transform.rotation;
        // Any change in this transform's pose refreshes the contour, so a moving boat refreshes
        // every frame and the interval matters only while it sits still. Unscaled time keeps the
        // interval running when the time scale is zero.
        bool positionChanged = _hasCachedContour &&
            (currentPosition != _lastContourPosition || currentRotation != _lastContourRotation);
        bool intervalElapsed = Time.unscaledTime >= _nextContourUpdateTime;
        bool refreshContour = !_hasCachedContour || positionChanged || intervalElapsed;

        if (refreshContour)
        {
            waterContact.CollectContactPoints(_contactPoints);
            float effectiveBreakDistance = GetEffectiveSegmentBreakDistance();
            ExtractLongestSegment(_contactPoints, _segmentPoints, effectiveBreakDistance);
            // The point count is cached so that later frames without a refresh can skip
            // recomputing the contour.
            DownsampleSegment(_segmentPoints, _shaderPoints, GetEffectiveMaxContourPoints(), out _cachedPointCount);
            _hasCachedContour = true;
            _nextContourUpdateTime = Time.unscaledTime + updateInterval;
            _lastContourPosition = currentPosition;
            _lastContourRotation = currentRotation;
        }

        // GetPropertyBlock copies in the renderer's current values. On frames without a refresh,
        // the contour arrays set earlier therefore stay in place while only the time and mode are
        // rewritten.
        rippleRenderer.GetPropertyBlock(_propertyBlock);
        if (refreshContour)
        {
            _propertyBlock.SetInt("_ContourPointCount", _cachedPointCount);
            _propertyBlock.SetVectorArray("_ContourPoints", _shaderPoints);
        }

        // Ripple time uses scaled Time.time, unlike the unscaled refresh clock, so the ripples
        // freeze when the time scale is zero.
        _propertyBlock.SetFloat("_RippleTime", GetRippleTime());
        _propertyBlock.SetFloat("_AndroidLite", useAndroidLite ? 1f : 0f);
        rippleRenderer.SetPropertyBlock(_propertyBlock);
    }

    private float GetRippleTime()
    {
        float phaseOffset = desynchronizeRipples ? _cachedPhaseOffsetSeconds : 0f;
        return GetPreviewTime() + phaseOffset;
    }

    /// <summary>
    /// Runs only on enable and validation, so a hashed offset uses the position at that moment and
    /// doesn't drift as the boat moves. A maxAutoPhaseOffsetSeconds of zero or less also zeroes an
    /// explicit positive offset.
    /// </summary>
    private void RefreshPhaseOffset()
    {
        if (!desynchronizeRipples || ripplePhaseOffsetSeconds == 0f || maxAutoPhaseOffsetSeconds <= 0f)
        {
            _cachedPhaseOffsetSeconds = 0f;
            return;
        }

        if (ripplePhaseOffsetSeconds > 0f)
        {
            _cachedPhaseOffsetSeconds = ripplePhaseOffsetSeconds;
            return;
        }

        _cachedPhaseOffsetSeconds = HashPhaseOffset() * maxAutoPhaseOffsetSeconds;
    }

    private float HashPhaseOffset()
    {
        // Keep the phase stable for this field but different across field instances.
        int hash = 17;
        Vector3 position = transform.position;
        hash = (hash * 31) + gameObject.GetInstanceID();
        hash = (hash * 31) + Mathf.RoundToInt(position.x * 1000f);
        hash = (hash * 31) + Mathf.RoundToInt(position.y * 1000f);
        hash = (hash * 31) + Mathf.RoundToInt(position.z * 1000f);
        if (rippleRenderer != null)
        {
            hash = (hash * 31) + rippleRenderer.GetInstanceID();
        }

        // Unchecked arithmetic lets the hash wrap instead of throwing; the shifts and multiplies
        // spread the input bits before the sample is taken.
        uint mixed = unchecked((uint)hash);
        mixed = unchecked((mixed ^ (mixed >> 16)) * 0x7feb352d);
        mixed = unchecked((mixed ^ (mixed >> 15)) * 0x846ca68b);
        mixed = unchecked(mixed ^ (mixed >> 16));
        // The low 24 bits divided by their maximum give a value from 0 to 1 inclusive. Integers of
        // 24 bits are exact in a float's significand, so no two steps collapse.
        return (mixed & 0x00FFFFFF) / (float)0x00FFFFFF;
    }

    private float GetPreviewTime()
    {
        return Time.time;
    }

    /// <summary>
    /// Splits the ordered points wherever consecutive points are farther apart than breakDistance,
    /// measured in x and y only, and copies the run with the greatest summed length. Example with
    /// break 0.45 and gaps 0.2, 0.2, 1.0, 0.1: points 0–2 (length 0.4) beat points 3–4 (length
    /// 0.1), so three points are returned.
    /// </summary>
    private void ExtractLongestSegment(List<Vector3> orderedPoints, List<Vector3> results, float breakDistance)
    {
        results.Clear();
        if (orderedPoints.Count == 0)
        {
            return;
        }

        int bestStart = 0;
        int bestEnd = 0;
        int currentStart = 0;
        // Starting below zero lets a first run of zero length, such as a single point, still be
        // chosen.
        float bestLength = -1f;
        float currentLength = 0f;

        for (int i = 1; i < orderedPoints.Count; i++)
        {
            float gap = Vector2.Distance(orderedPoints[i - 1], orderedPoints[i]);
            if (gap > breakDistance)
            {
                if (currentLength > bestLength)
                {
                    bestLength = currentLength;
                    bestStart = currentStart;
                    bestEnd = i - 1;
                }

                currentStart = i;
                currentLength = 0f;
            }
            else
            {
                currentLength += gap;
            }
        }

        // The final run is never closed by a gap, so it is compared here; on a tie the earlier run
        // wins.
        if (currentLength > bestLength)
        {
            bestStart = currentStart;
            bestEnd = orderedPoints.Count - 1;
        }

        for (int i = bestStart; i <= bestEnd; i++)
        {
            results.Add(orderedPoints[i]);
        }
    }

    /// <summary>
    /// Picks evenly spaced source indices, including the first and last point when two or more are
    /// kept. Example: 10 points with a limit of 4 give t = 0, 1/3, 2/3, 1 and indices 0, 3, 6, 9.
    /// </summary>
    private void DownsampleSegment(List<Vector3> source, Vector4[] target, int pointLimit, out int pointCount)
    {
        pointCount = Mathf.Min(source.Count, pointLimit, MaxContourPoints);
        // Zeroing every slot keeps points from an earlier, longer contour out of the array.
        for (int i = 0; i < MaxContourPoints; i++)
        {
            target[i] = Vector4.zero;
        }

        if (pointCount <= 0)
        {
            return;
        }

        if (pointCount == 1)
        {
            // The implicit Vector3-to-Vector4 conversion leaves w at zero.
            target[0] = source[0];
            return;
        }

        for (int i = 0; i < pointCount; i++)
        {
            float t = i / (float)(pointCount - 1);
            int sourceIndex = Mathf.RoundToInt(Mathf.Lerp(0f, source.Count - 1, t));
            target[i] = source[sourceIndex];
        }
    }

    private Sprite GetFallbackSprite()
    {
        if (_fallbackSprite != null)
        {
            return _fallbackSprite;
        }

        // Point filtering and clamping keep the single white texel uniform when it is stretched.
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();

        // At one pixel per unit the sprite is one world unit wide with a centred pivot, which
        // matches the scale set in UpdateRendererBounds.
        _fallbackSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        _fallbackSprite.hideFlags = HideFlags.HideAndDontSave;
        _fallbackSprite.name = "BoatContourRipple_White";
        return _fallbackSprite;
    }

    private float GetEffectiveSegmentBreakDistance()
    {
        float effectiveBreakDistance = Mathf.Max(0.05f, segmentBreakDistance);
        if (waterContact == null)
        {
            return effectiveBreakDistance;
        }

        // Stops adjacent outline samples from counting as gaps: with a spacing of 0.4 the break
        // becomes 0.6 instead of the default 0.45.
        float sampleSpacingAwareBreak = waterContact.OutlineSampleSpacing * 1.5f;
        return Mathf.Max(effectiveBreakDistance, sampleSpacingAwareBreak);
    }

    private int GetEffectiveMaxContourPoints()
    {
        int clampedPoints = Mathf.Clamp(maxContourPoints, 2, MaxContourPoints);
        if (!IsAndroidLiteMode())
        {
            return clampedPoints;
        }

        return Mathf.Min(clampedPoints, AndroidMaxContourPoints);
    }

    private float GetEffectiveBoundsPadding()
    {
        float clampedPadding = Mathf.Max(0f, boundsPadding);
        if (!IsAndroidLiteMode())
        {
            return clampedPadding;
        }

        return Mathf.Min(clampedPadding, AndroidMaxBoundsPadding);
    }

    /// <summary>
    /// As written this returns false, so the desktop interval, the inspector point limit and the
    /// full padding are used, and the shader receives 0 for _AndroidLite.
    /// </summary>
    private static bool IsAndroidLiteMode()
    {
        return false;
    }

    /// <summary>
    /// Searches this object and its children, inactive ones included. It first looks for a renderer
    /// already using the ripple shader, then takes any sprite renderer other than the hull, and
    /// returns null if neither exists.
    /// </summary>
    private SpriteRenderer FindRippleRenderer()
    {
        var renderers = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            var candidate = renderers[i];
            if (candidate == null || candidate == hullSprite)
            {
                continue;
            }

            if (candidate.sharedMaterial != null &&
                candidate.sharedMaterial.shader != null &&
                candidate.sharedMaterial.shader.name == "ILS/BoatContourRipple")
            {
                return candidate;
            }
        }

        for (int i = 0; i < renderers.Length; i++)
        {
            var candidate = renderers[i];
            if (candidate != null && candidate != hullSprite)
            {
                return candidate;
            }
        }

        return null;
    }
}
