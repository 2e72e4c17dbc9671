/*
 * Fades a set of sprites to a lower opacity while a player collider overlaps this object's
 * trigger, and fades them back when it leaves. Trigger callbacks only change an overlap count and
 * a target multiplier. Update eases the current multiplier toward that target each frame, and
 * ApplyFadeMultiplier scales the alphas captured in Awake. The renderer and alpha arrays are
 * matched by index, so renderers must be cached before their alphas.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider2D))]
public class OccludingSpriteAlphaFade : MonoBehaviour
{
    [Header("Renderers")]
    [SerializeField]
    private SpriteRenderer[] spriteRenderers;
    [SerializeField]
    private bool includeChildRenderers = true;

    [Header("Detection")]
    [SerializeField]
    private string playerTag = "Player";
    [Tooltip("Optional. Leave empty to use only the Player tag.")]
    [SerializeField]
    private LayerMask playerLayerMask;

    [Header("Fade")]
    [Range(0f, 1f)]
    [SerializeField]
    private float fadedAlpha = 0.1f;
    [SerializeField]
    private float fadeDuration = 0.12f;

    /// <summary>
    /// Captured once in Awake; every fade scales these, so alpha changes made elsewhere later are
    /// overwritten whenever a multiplier is applied.
    /// </summary>
    private float[] _originalAlphas;
    /// <summary>
    /// Entries minus exits of player colliders, so the fade holds while any one of several player
    /// colliders still overlaps.
    /// </summary>
    private int _playerOverlapCount;
    private float _targetFadeMultiplier = 1f;
    private float _currentFadeMultiplier = 1f;

    #region Unity

    /// <summary>
    /// Editor callback on adding or resetting the component: forces trigger mode and fills the
    /// renderer list for the inspector.
    /// </summary>
    private void Reset()
    {
        Collider2D collider = GetComponent<Collider2D>();
        if (collider != null)
        {
            collider.isTrigger = true;
        }

        CacheRenderers();
    }

    private void Awake()
    {
        Collider2D collider = GetComponent<Collider2D>();
        if (collider != null)
        {
            collider.isTrigger = true;
        }

        // A renderer list assigned in the inspector is kept; only a missing or empty one is filled
        // automatically.
        if (spriteRenderers == null || spriteRenderers.Length == 0)
        {
            CacheRenderers();
        }

        CacheOriginalAlphas();
        ApplyFadeMultiplier(1f);
    }

    private void OnDisable()
    {
        // Clearing the count and both multipliers makes a re-enabled object start fully visible,
        // with no leftover occlusion.
        _playerOverlapCount = 0;
        _targetFadeMultiplier = 1f;
        _currentFadeMultiplier = 1f;
        ApplyFadeMultiplier(1f);
    }

    private void Update()
    {
        if (Mathf.Approximately(_currentFadeMultiplier, _targetFadeMultiplier))
        {
            return;
        }

        if (fadeDuration <= 0f)
        {
            _currentFadeMultiplier = _targetFadeMultiplier;
        }
        else
        {
            // The multiplier moves 1/fadeDuration per second, so a full 0-to-1 change takes
            // fadeDuration seconds; with defaults, 1 to 0.1 takes 0.9 × 0.12 = 0.108 s.
            float step = 1f / fadeDuration;
            _currentFadeMultiplier = Mathf.MoveTowards(
                _currentFadeMultiplier,
                _targetFadeMultiplier,
                step * Time.deltaTime);
        }

        ApplyFadeMultiplier(_currentFadeMultiplier);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsPlayer(other))
        {
            return;
        }

        _playerOverlapCount++;
        SetOccluded(_playerOverlapCount > 0);
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!IsPlayer(other))
        {
            return;
        }

        // Clamped at zero so an exit without a counted entry cannot push the count negative.
        _playerOverlapCount = Mathf.Max(0, _playerOverlapCount - 1);
        SetOccluded(_playerOverlapCount > 0);
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        // Covers the case where the player is already inside this trigger.
        if (_playerOverlapCount > 0 || !IsPlayer(other))
        {
            return;
        }

        _playerOverlapCount = 1;
        SetOccluded(true);
    }

    #endregion

    #region Fade

    private void CacheRenderers()
    {
        spriteRenderers = includeChildRenderers
            ? GetComponentsInChildren<SpriteRenderer>(true)
            : GetComponents<SpriteRenderer>();
    }

    private void CacheOriginalAlphas()
    {
        if (spriteRenderers == null)
        {
            _originalAlphas = new float[0];
            return;
        }

        _originalAlphas = new float[spriteRenderers.Length];
        for (int i = 0; i < spriteRenderers.Length; i++)
        {
            _originalAlphas[i] = spriteRenderers[i] != null
                ? spriteRenderers[i].color.a
                : 1f;
        }
    }

    private void SetOccluded(bool isOccluded)
    {
        // The faded value multiplies each original alpha: an original 0.8 with fadedAlpha 0.1 ends
        // at 0.08.
        _targetFadeMultiplier = isOccluded ? fadedAlpha : 1f;
    }

    private void ApplyFadeMultiplier(float multiplier)
    {
        if (spriteRenderers == null || _originalAlphas == null)
        {
            return;
        }

        // The shorter length keeps a renderer array reassigned after Awake from indexing past the
        // cached alphas.
        int count = Mathf.Min(spriteRenderers.Length, _originalAlphas.Length);

        for (int i = 0; i < count; i++)
        {
            SpriteRenderer sr = spriteRenderers[i];
            if (sr == null)
            {
                continue;
            }

            Color color = sr.color;
            color.a = _originalAlphas[i] * multiplier;
            sr.color = color;
        }
    }

    #endregion

    #region Player Detection

    private bool IsPlayer(Collider2D other)
    {
        if (MatchesPlayer(other.gameObject))
        {
            return true;
        }

        // Falls back to the attached Rigidbody2D's object, so a child collider of the player
        // counts even without the tag or layer itself.
        return other.attachedRigidbody != null
            && MatchesPlayer(other.attachedRigidbody.gameObject);
    }

    private bool MatchesPlayer(GameObject candidate)
    {
        bool hasTag = !string.IsNullOrEmpty(playerTag) && candidate.CompareTag(playerTag);
        // A zero mask turns the layer test off; otherwise the candidate's layer bit must be set,
        // e.g. layer 8 tests bit 1 << 8 = 256.
        bool hasLayer = playerLayerMask.value != 0
            && ((playerLayerMask.value & (1 << candidate.layer)) != 0);

        return hasTag || hasLayer;
    }

    #endregion
}
