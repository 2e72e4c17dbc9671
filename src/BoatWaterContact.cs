using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Samples the outline of the boat's hull (an ellipse fitted to the hull sprite) every
/// OutlineSampleSpacing units and reports, in order around the outline, the points that lie on
/// water; the ripple field draws its contour along them.
/// </summary>
public class BoatWaterContact : MonoBehaviour
{
    [SerializeField] private SpriteRenderer hullSprite;
    [Tooltip("Layers of the water colliders. Nothing counts every outline point as in the water.")]
    [SerializeField] private LayerMask waterLayerMask;
    [SerializeField, Min(0.05f)] private float outlineSampleSpacing = 0.2f;

    public float OutlineSampleSpacing => outlineSampleSpacing;

    public void CollectContactPoints(List<Vector3> results)
    {
        results.Clear();
        if (hullSprite == null)
            hullSprite = GetComponent<SpriteRenderer>();
        if (hullSprite == null)
            return;

        Bounds bounds = hullSprite.bounds;
        float radiusX = bounds.size.x * 0.5f;
        float radiusY = bounds.size.y * 0.5f;
        // Ramanujan's approximation of the ellipse perimeter.
        float perimeter = Mathf.PI * (3f * (radiusX + radiusY) - Mathf.Sqrt((3f * radiusX + radiusY) * (radiusX + 3f * radiusY)));
        int samples = Mathf.Max(4, Mathf.CeilToInt(perimeter / Mathf.Max(0.05f, outlineSampleSpacing)));

        for (int i = 0; i < samples; i++)
        {
            float angle = i * 2f * Mathf.PI / samples;
            Vector3 point = bounds.center + new Vector3(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY, 0f);
            if (waterLayerMask.value == 0 || Physics2D.OverlapPoint(point, waterLayerMask) != null)
                results.Add(point);
        }
    }
}
