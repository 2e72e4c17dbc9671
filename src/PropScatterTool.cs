/*
 * Computes a repeatable set of candidate prop positions over a rectangle or a collider's bounds
 * and draws them as gizmos. RebuildPreview walks a grid of cells and takes each cell's jitter and
 * keep-or-skip roll from a hash of the seed and the cell indices. It then filters the point by
 * collider shape, by a Perlin noise band and by an optional downward raycast to the ground.
 * Accepted positions and their noise values go into two parallel serialized lists that
 * OnDrawGizmosSelected reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Herramienta de dispersión de props con preview en Scene.
/// Se encarga del muestreo y los filtros.
/// </summary>
[ExecuteAlways]
public class PropScatterTool : MonoBehaviour
{
    [Serializable]
    public class PropOption
    {
        /// <summary>
        /// An option takes part in weighted selection only when it has a prefab or a sprite.
        /// </summary>
        public GameObject prefab;
        public Sprite sprite;
        [Min(0f)] public float weight = 1f;
        public Vector3 baseScale = Vector3.one;
        public Vector2 uniformScaleRange = Vector2.one;
        public Vector2 zRotationRange = new Vector2(0f, 360f);
        public Color spriteColor = Color.white;
        public string sortingLayerName = "Default";
        public int orderInLayer = 0;
    }

    [Header("Area")]
    [Min(0.1f)] public float width = 20f;
    [Min(0.1f)] public float height = 20f;
    [Tooltip("Optional: assign any Collider2D to define the scatter area by shape. Leave empty to use width/height.")]
    public Collider2D areaCollider;

    [Header("Sampling")]
    [Min(0.1f)] public float cellSize = 1f;
    [Range(0f, 0.49f)] public float jitter = 0.25f;
    [Range(0f, 1f)] public float placementChance = 0.6f;
    public int seed = 1234;
    [Min(1)] public int maxPreviewPoints = 10000;

    [Header("Noise Filter")]
    public bool useNoise = false;
    [Min(0.001f)] public float noiseScale = 0.15f;
    [Range(0f, 1f)] public float noiseMin = 0.35f;
    [Range(0f, 1f)] public float noiseMax = 1f;
    public Vector2 noiseOffset = Vector2.zero;

    [Header("Ground Projection")]
    public bool projectToGround = true;
    public LayerMask groundMask = ~0;
    public float castHeight = 2f;
    [Min(0.1f)] public float castDistance = 8f;

    [Header("Placement")]
    public List<PropOption> props = new List<PropOption>();
    public Transform placedParent;
    public string parentName = "ScatteredProps";
    [Tooltip("-1 leaves current prefab layer unchanged")]
    public int forcedLayer = -1;

    /// <summary>
    /// Kept index-aligned with previewNoiseValues; RebuildPreview clears and refills both lists
    /// together.
    /// </summary>
    [SerializeField, HideInInspector]
    private List<Vector3> previewPositions = new List<Vector3>();

    [SerializeField, HideInInspector]
    private List<float> previewNoiseValues = new List<float>();

    public IReadOnlyList<Vector3> PreviewPositions => previewPositions;

    public void RebuildPreview()
    {
        previewPositions.Clear();
        previewNoiseValues.Clear();

        float minX;
        float maxX;
        float minY;
        float maxY;

        if (areaCollider != null)
        {
            Bounds b = areaCollider.bounds;
            minX = b.min.x;
            maxX = b.max.x;
            minY = b.min.y;
            maxY = b.max.y;
        }
        else
        {
            // Without a collider, the area is width by height centred on this object, so width 20
            // at x 0 spans -10 to 10.
            minX = transform.position.x - (width * 0.5f);
            maxX = transform.position.x + (width * 0.5f);
            minY = transform.position.y - (height * 0.5f);
            maxY = transform.position.y + (height * 0.5f);
        }

        int ix = 0;
        // Both bounds are inclusive, so a 20-unit span with cellSize 1 visits up to 21 columns. ix
        // and iy count cells, so each cell's hashes depend on its grid index rather than on float
        // positions.
        for (float x = minX; x <= maxX; x += cellSize)
        {
            int iy = 0;
            for (float y = minY; y <= maxY; y += cellSize)
            {
                // Stops the whole rebuild, not just this column, once maxPreviewPoints positions
                // are kept.
                if (previewPositions.Count >= maxPreviewPoints)
                {
                    return;
                }

                // The last argument gives each cell three separate values from one seed: the keep
                // roll and the two jitter offsets. The same seed always gives the same layout, and
                // a new seed reshuffles every cell.
                int hCell = Hash(seed, ix, iy, 0);
                int hJitterX = Hash(seed, ix, iy, 1);
                int hJitterY = Hash(seed, ix, iy, 2);

                float placement = Hash01(hCell);
                if (placement > placementChance)
                {
                    // Every skip path advances iy before continue, so later cells in the column
                    // keep their correct indices.
                    iy++;
                    continue;
                }

                // Maps the hash to the range -1 to 1 and scales it by jitter times cellSize. With
                // jitter 0.25 and cellSize 1, a hash value of 0.75 shifts the point by 0.125
                // units.
                float jitterX = (Hash01(hJitterX) * 2f - 1f) * jitter * cellSize;
                float jitterY = (Hash01(hJitterY) * 2f - 1f) * jitter * cellSize;

                Vector3 candidate = new Vector3(x + jitterX, y + jitterY, transform.position.z);

                if (areaCollider != null)
                {
                    // Bounds only give a box, so this test drops points that fall outside the
                    // collider's actual shape.
                    if (!areaCollider.OverlapPoint(new Vector2(candidate.x, candidate.y)))
                    {
                        iy++;
                        continue;
                    }
                }

                float noise = 1f;
                if (useNoise)
                {
                    float nx = (candidate.x + noiseOffset.x) * noiseScale;
                    float ny = (candidate.y + noiseOffset.y) * noiseScale;
                    noise = Mathf.PerlinNoise(nx, ny);
                    // Keeps only points whose noise lies within the noiseMin to noiseMax band. The
                    // value is also stored to colour the gizmo.
                    if (noise < noiseMin || noise > noiseMax)
                    {
                        iy++;
                        continue;
                    }
                }

                if (projectToGround)
                {
                    // The ray starts castHeight above the candidate and runs castDistance down.
                    // With no hit on groundMask the point is dropped; otherwise it snaps to the
                    // hit point at this object's z.
                    Vector2 origin = new Vector2(candidate.x, candidate.y + castHeight);
                    RaycastHit2D hit = Physics2D.Raycast(origin, Vector2.down, castDistance, groundMask);
                    if (hit.collider == null)
                    {
                        iy++;
                        continue;
                    }

                    candidate = new Vector3(hit.point.x, hit.point.y, transform.position.z);
                }

                previewPositions.Add(candidate);
                previewNoiseValues.Add(noise);
                iy++;
            }

            ix++;
        }
    }

    private float GetTotalWeight()
    {
        float total = 0f;
        for (int i = 0; i < props.Count; i++)
        {
            PropOption option = props[i];
            if (option == null)
            {
                continue;
            }

            bool hasVisual = option.prefab != null || option.sprite != null;
            if (!hasVisual)
            {
                continue;
            }

            total += Mathf.Max(0f, option.weight);
        }

        return total;
    }

    /// <summary>
    /// Adds up the weights of usable options until the running sum reaches pick, so with weights 1
    /// and 3 a pick of 2.5 selects the second. A pick beyond the total returns the last usable
    /// option, and the result is null only when no option is usable.
    /// </summary>
    private PropOption SelectByWeight(float pick)
    {
        float accum = 0f;
        PropOption fallback = null;
        for (int i = 0; i < props.Count; i++)
        {
            PropOption option = props[i];
            if (option == null)
            {
                continue;
            }

            bool hasVisual = option.prefab != null || option.sprite != null;
            if (!hasVisual)
            {
                continue;
            }

            fallback = option;
            accum += Mathf.Max(0f, option.weight);
            if (pick <= accum)
            {
                return option;
            }
        }

        return fallback;
    }

    private static float GetRandomScaleMultiplier(PropOption option, float t)
    {
        float min = option.uniformScaleRange.x;
        float max = option.uniformScaleRange.y;

        // A range left at 0,0 is treated as 1,1, a reversed range is swapped, and a result near
        // zero becomes 1. For example, a range of 2 to 0.5 with t 0.5 gives 1.25.
        if (Mathf.Approximately(min, 0f) && Mathf.Approximately(max, 0f))
        {
            min = 1f;
            max = 1f;
        }

        if (max < min)
        {
            float tmp = min;
            min = max;
            max = tmp;
        }

        float value = Mathf.Lerp(min, max, t);
        if (Mathf.Abs(value) < 0.001f)
        {
            value = 1f;
        }

        return value;
    }

    private static Vector3 GetSafeBaseScale(Vector3 baseScale)
    {
        // Each axis near zero is replaced by 1, so a base scale of (2, 0, 1) becomes (2, 1, 1).
        if (Mathf.Abs(baseScale.x) < 0.001f && Mathf.Abs(baseScale.y) < 0.001f && Mathf.Abs(baseScale.z) < 0.001f)
        {
            return Vector3.one;
        }

        return new Vector3(
            Mathf.Abs(baseScale.x) < 0.001f ? 1f : baseScale.x,
            Mathf.Abs(baseScale.y) < 0.001f ? 1f : baseScale.y,
            Mathf.Abs(baseScale.z) < 0.001f ? 1f : baseScale.z
        );
    }

    private static Color GetSafeSpriteColor(Color color)
    {
        // A colour with all four channels at zero becomes white, so the sprite is not drawn fully
        // transparent.
        if (Mathf.Approximately(color.r, 0f) && Mathf.Approximately(color.g, 0f) && Mathf.Approximately(color.b, 0f) && Mathf.Approximately(color.a, 0f))
        {
            return Color.white;
        }

        return color;
    }

    private static int Hash(int a, int b, int c, int d)
    {
        // Combines the four ints with multiply-and-xor steps, then shifts and multiplies to spread
        // the bits. unchecked lets the multiplications wrap around instead of throwing.
        unchecked
        {
            int h = a * 397 ^ b;
            h = h * 397 ^ c;
            h = h * 397 ^ d;
            h ^= (int)((uint)h >> 16);
            h *= unchecked((int)0x85EBCA6B);
            h ^= (int)((uint)h >> 13);
            h *= unchecked((int)0xC2B2AE35);
            h ^= (int)((uint)h >> 16);
            return h;
        }
    }

    private static float Hash01(int h)
    {
        uint x = (uint)h;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        // Mixes the hash further, then keeps the low 24 bits and divides by 16777215, giving a
        // value from 0 to 1 inclusive.
        return (x & 0x00FFFFFF) / 16777215f;
    }

    private static void SetLayerRecursively(GameObject go, int layer)
    {
        go.layer = layer;
        for (int i = 0; i < go.transform.childCount; i++)
        {
            SetLayerRecursively(go.transform.GetChild(i).gameObject, layer);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.2f, 1f, 0.3f, 0.9f);
        if (areaCollider != null)
        {
            Bounds b = areaCollider.bounds;
            Gizmos.DrawWireCube(b.center, new Vector3(b.size.x, b.size.y, 0f));
        }
        else
        {
            Gizmos.DrawWireCube(transform.position, new Vector3(width, height, 0f));
        }

        if (previewPositions == null || previewPositions.Count == 0)
        {
            return;
        }

        for (int i = 0; i < previewPositions.Count; i++)
        {
            // The colour shades from orange at noise 0 to light blue at noise 1. Points without a
            // stored noise value use 1.
            float n = i < previewNoiseValues.Count ? previewNoiseValues[i] : 1f;
            Gizmos.color = Color.Lerp(new Color(1f, 0.5f, 0.2f, 0.8f), new Color(0.2f, 0.8f, 1f, 0.8f), n);
            Gizmos.DrawSphere(previewPositions[i], Mathf.Max(0.03f, cellSize * 0.12f));
        }
    }
}
