/*
 * Draws a soft elliptical shadow under its object through a child sprite, in edit mode as well as
 * in play mode. OnEnable, Awake in play mode and EnsureShadowReady all go through
 * EnsureShadowExists. It reuses a child named BlobShadow or creates one, then assigns a sprite
 * from a static cache keyed by quantized softness, so every instance with the same softness shares
 * one generated texture and sprite. UpdateShadowTransform maps offset and size onto the child's
 * local position and scale, and UpdateShadowAppearance sets its tint, alpha and sorting. Both
 * return early until the child or renderer exists.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// BlobShadow - Simple Editor-Friendly Version
///
/// Directly exposes shadow size, position, and appearance in the Inspector.
/// Perfect for adjusting effects in the editor without complex calculations.
///
/// Setup:
/// 1. Add this script to your character/object
/// 2. In the Inspector, adjust:
///    - Shadow Size (width, height)
///    - Shadow Offset (x, y position)
///    - Shadow Softness (edge feathering)
///    - Shadow Color & Alpha
///    - Sorting Order & Layer
/// </summary>
[ExecuteAlways]
public class BlobShadow : MonoBehaviour
{
    [Header("Shadow Settings")]
    [SerializeField] protected Vector2 shadowSize = new Vector2(0.6f, 0.25f);
    /// <summary>
    /// Local position of the sprite's center relative to this object, since the sprite pivot is at
    /// its middle; z is always written as 0.
    /// </summary>
    [SerializeField] protected Vector2 shadowOffset = new Vector2(0, -0.35f);
    [SerializeField, Range(0f, 1f)] protected float shadowAlpha = 0.35f;
    [SerializeField] protected int sortingOrder = -1;
    /// <summary>
    /// When empty, UpdateShadowAppearance copies the layer from a SpriteRenderer found on this
    /// object or its children instead.
    /// </summary>
    [SerializeField] protected string sortingLayerOverride = "";

    [Tooltip("Higher = softer/more feathered edges. Lower = harder/sharper edges.")]
    [SerializeField, Range(0.5f, 5f)] protected float softness = 1.5f;

    [Tooltip("Base color of the shadow (alpha is controlled by shadowAlpha).")]
    [SerializeField] protected Color shadowColor = Color.black;

    [Header("Editor")]
    [Tooltip("In edit mode, moving or scaling the generated BlobShadow child updates these serialized values.")]
    [SerializeField] protected bool syncChildTransformEdits = true;

    protected SpriteRenderer _shadowRenderer;
    protected GameObject _shadowObject;
    /// <summary>
    /// Static, so every BlobShadow shares it. Keys run from 2 to 20 because GetSoftnessKey clamps
    /// softness to 0.5–5 and divides by 0.25. Entries are created lazily on first request.
    /// </summary>
    protected static readonly Dictionary<int, Sprite> SharedSpritesBySoftness = new Dictionary<int, Sprite>();
    /// <summary>
    /// Holds the texture behind each cached sprite under the same key.
    /// </summary>
    protected static readonly Dictionary<int, Texture2D> SharedTexturesBySoftness = new Dictionary<int, Texture2D>();
    /// <summary>
    /// Starts at 0, which no clamped softness can produce, so the first EnsureShadowExists call
    /// always assigns a sprite.
    /// </summary>
    protected int _lastSoftnessKey = 0;
    protected const string SharedSpriteName = "BlobShadow_Shared";
    protected const int TextureSize = 64;
    protected const float PixelsPerUnit = 100f;
    protected const float SoftnessStep = 0.25f;
    /// <summary>
    /// Set together with the two fields below each time UpdateShadowTransform writes the child's
    /// transform.
    /// </summary>
    protected bool _hasAppliedShadowTransform;
    protected Vector3 _lastAppliedLocalPosition;
    protected Vector3 _lastAppliedLocalScale;

    public SpriteRenderer ShadowRenderer => _shadowRenderer;
    public float CurrentAlpha => shadowAlpha;

    /// <summary>
    /// In play mode OnEnable runs right after this. That second call finds the stored child and
    /// only rechecks the sprite, so no duplicate is made.
    /// </summary>
    protected virtual void Awake()
    {
        if (Application.isPlaying)
        {
            EnsureShadowExists();
        }
    }

    protected virtual void Update()
    {
    }

    /// <summary>
    /// Runs in edit mode too because of ExecuteAlways, so the child appears as soon as the
    /// component is added or enabled.
    /// </summary>
    protected virtual void OnEnable()
    {
        EnsureShadowExists();
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void OnDestroy()
    {
        if (_shadowObject != null)
        {
            // Destroy is deferred and meant for play mode; in edit mode the child has to be
            // removed through DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(_shadowObject);
            }
            else
            {
                DestroyImmediate(_shadowObject);
            }
        }
    }

    /// <summary>
    /// Ensure the shadow is created and up to date. Call this after programmatically changing properties.
    /// </summary>
    public virtual void EnsureShadowReady()
    {
        // Order matters: the transform and appearance steps return early while the child or
        // renderer is missing, so the child must exist first.
        EnsureShadowExists();
        UpdateShadowTransform();
        UpdateShadowAppearance();
    }

    protected virtual void EnsureShadowExists()
    {
        // Recover an existing editor-created child after recompiles so we can preserve manual transform edits.
        if (_shadowObject == null)
        {
            // The reference fields are not serialized, so after a script reload they are null
            // while the child is still in the scene. Looking the child up by name keeps that one
            // child instead of adding a second.
            Transform existingShadow = transform.Find("BlobShadow");
            if (existingShadow != null)
            {
                _shadowObject = existingShadow.gameObject;
                _shadowRenderer = _shadowObject.GetComponent<SpriteRenderer>();
            }
        }

        if (_shadowObject == null)
        {
            CreateShadow();
        }

        // Example: softness 1.6 gives key round(6.4) = 6. So does anything from 1.375 to 1.625,
        // since RoundToInt rounds halves to even, and all of these share the sprite built for
        // softness 1.5.
        int softnessKey = GetSoftnessKey(softness);
        Sprite sharedSprite = GetSharedSprite(softnessKey);

        // Reassigns when the renderer has no sprite, holds a sprite other than the shared one for
        // this key, or softness has moved to a new key. Because && binds tighter than ||, each
        // null check guards only its own clause.
        if (_shadowRenderer != null && _shadowRenderer.sprite == null ||
            _shadowRenderer != null && _shadowRenderer.sprite != sharedSprite ||
            _lastSoftnessKey != softnessKey)
        {
            RegenerateSprite(softnessKey, sharedSprite);
        }
    }

    protected virtual void CreateShadow()
    {
        _shadowObject = new GameObject("BlobShadow");
        // SetParent keeps the world position by default; the transform update below then
        // overwrites the local position and scale.
        _shadowObject.transform.SetParent(transform);

        _shadowRenderer = _shadowObject.AddComponent<SpriteRenderer>();
        RegenerateSprite();

        UpdateShadowTransform();
        UpdateShadowAppearance();
    }

    protected virtual void RegenerateSprite()
    {
        int softnessKey = GetSoftnessKey(softness);
        RegenerateSprite(softnessKey, GetSharedSprite(softnessKey));
    }

    /// <summary>
    /// Only stores the sprite and the key; the texture itself is built in GetSharedSprite.
    /// </summary>
    protected virtual void RegenerateSprite(int softnessKey, Sprite sharedSprite)
    {
        if (_shadowRenderer != null)
        {
            _shadowRenderer.sprite = sharedSprite;
        }

        _lastSoftnessKey = softnessKey;
    }

    protected static Sprite GetSharedSprite(float softness)
    {
        return GetSharedSprite(GetSoftnessKey(softness));
    }

    protected static Sprite GetSharedSprite(int softnessKey)
    {
        // The != null test also catches a cached sprite that has been destroyed. In that case a
        // new one is built and replaces the entry.
        if (SharedSpritesBySoftness.TryGetValue(softnessKey, out Sprite cachedSprite) && cachedSprite != null)
        {
            return cachedSprite;
        }

        // Turns the key back into the falloff exponent, e.g. key 6 gives 1.5.
        float quantizedSoftness = softnessKey * SoftnessStep;
        Texture2D texture = GenerateEllipseTexture(TextureSize, TextureSize, quantizedSoftness);
        // A centered pivot makes shadowOffset place the middle of the ellipse.
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0, 0, TextureSize, TextureSize),
            new Vector2(0.5f, 0.5f),
            PixelsPerUnit
        );

        sprite.name = SharedSpriteName;
        // HideAndDontSave keeps the generated sprite out of the hierarchy and out of saved scenes,
        // and stops it being unloaded as an unused asset, so cache entries outlive scene changes.
        sprite.hideFlags = HideFlags.HideAndDontSave;
        SharedTexturesBySoftness[softnessKey] = texture;
        SharedSpritesBySoftness[softnessKey] = sprite;

        return sprite;
    }

    protected static int GetSoftnessKey(float softness)
    {
        // Clamping to the same range as the softness slider means a value set from code outside
        // 0.5–5 still maps to a key from 2 to 20.
        return Mathf.RoundToInt(Mathf.Clamp(softness, 0.5f, 5f) / SoftnessStep);
    }

    protected virtual void UpdateShadowTransform()
    {
        if (_shadowObject == null) return;

        // Position based on offset
        _shadowObject.transform.localPosition = new Vector3(shadowOffset.x, shadowOffset.y, 0f);

        // Scale based on size
        _shadowObject.transform.localScale = new Vector3(shadowSize.x, shadowSize.y, 1f);
        // Records exactly what was just written, so the stored position and scale match the child
        // at this moment.
        RememberAppliedShadowTransform();
    }

    protected virtual void RememberAppliedShadowTransform()
    {
        if (_shadowObject == null)
        {
            return;
        }

        _lastAppliedLocalPosition = _shadowObject.transform.localPosition;
        _lastAppliedLocalScale = _shadowObject.transform.localScale;
        _hasAppliedShadowTransform = true;
    }

    protected virtual bool SyncSerializedValuesFromShadowTransform()
    {
        return false;
    }

    protected static bool Approximately(Vector3 a, Vector3 b)
    {
        return (a - b).sqrMagnitude <= 0.000001f;
    }

    protected virtual void UpdateShadowAppearance()
    {
        // The texture is white, so the tint below sets the shadow's color directly and multiplies
        // each pixel's alpha. A center pixel with texture alpha near 1 shows at shadowAlpha, 0.35
        // by default.
        if (_shadowRenderer == null) return;

        // Set color with alpha
        _shadowRenderer.color = new Color(
            shadowColor.r,
            shadowColor.g,
            shadowColor.b,
            shadowAlpha
        );

        // Resolve the sorting layer once so the child sprite sits with the object's own sprite layer.
        string resolvedSortingLayer = sortingLayerOverride;
        if (string.IsNullOrEmpty(resolvedSortingLayer))
        {
            // GetComponentInChildren checks this object before its children, so with no renderer
            // of its own it can return the shadow child itself; that case falls back to Default.
            SpriteRenderer parentRenderer = GetComponentInChildren<SpriteRenderer>();
            resolvedSortingLayer = parentRenderer != null && parentRenderer != _shadowRenderer
                ? parentRenderer.sortingLayerName
                : "Default";
        }

        // Apply explicit sorting properties
        _shadowRenderer.sortingLayerName = resolvedSortingLayer;
        // Applied as is; the default -1 draws the shadow behind renderers at order 0 on the same
        // layer.
        _shadowRenderer.sortingOrder = sortingOrder;
    }

    public virtual void SetAlpha(float alpha)
    {
        // Stored as given, because the Range attribute limits only the Inspector slider. Only the
        // color is refreshed here, not sorting or transform.
        shadowAlpha = alpha;

        // Update renderer immediately for real-time preview
        if (_shadowRenderer != null)
        {
            _shadowRenderer.color = new Color(
                shadowColor.r,
                shadowColor.g,
                shadowColor.b,
                shadowAlpha
            );
        }
    }

    protected static Texture2D GenerateEllipseTexture(int width, int height, float softness)
    {
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.name = "BlobShadow_Shared_Texture";
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;

        // With a 64-pixel texture the center is 32, so dx and dy run from -1 at the first pixel to
        // 31/32 at the last. The ellipse fills the square and stretches with the child's scale.
        float centerX = width / 2f;
        float centerY = height / 2f;

        Color[] pixels = new Color[width * height];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = (x - centerX) / centerX;
                float dy = (y - centerY) / centerY;
                float distSq = dx * dx + dy * dy;

                if (distSq <= 1f)
                {
                    // Alpha is (1 - r)^softness: full at the center and 0 at the rim. At r = 0.5,
                    // softness 1.5 gives about 0.354 and softness 5 gives about 0.031, so higher
                    // values thin the shadow toward its edge.
                    float dist = 1f - Mathf.Sqrt(distSq);
                    float alpha = Mathf.Pow(dist, softness);
                    pixels[y * width + x] = new Color(1f, 1f, 1f, alpha);
                }
                else
                {
                    // Pixels outside the unit circle stay fully transparent. The Clamp wrap mode
                    // stops bilinear filtering from pulling in pixels from the opposite edge.
                    pixels[y * width + x] = Color.clear;
                }
            }
        }

        texture.SetPixels(pixels);
        // Apply uploads the pixel array to the GPU; until then the sprite would not show these
        // pixels.
        texture.Apply();

        return texture;
    }

    protected virtual void CleanupShadow()
    {
        if (_shadowObject != null)
        {
            // Always immediate. Both references are cleared so the next EnsureShadowExists
            // searches for or creates a child again.
            DestroyImmediate(_shadowObject);
            _shadowObject = null;
            _shadowRenderer = null;
        }
    }
}
