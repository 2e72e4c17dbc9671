/*
 * Tints the scene's global 2D light while a player is inside this trigger and puts it back when
 * the last player collider leaves or the component is disabled. Enter and exit events keep a count
 * of overlapping player colliders, so only the first entry applies the override and only the final
 * exit clears it. When a TimeOfDayHandler is present, the override is registered with it, keyed by
 * this component. The Light2D is written directly only when the handler does not report control of
 * that light. Before the override is applied, the light's color and intensity are cached so
 * ClearOverride can restore them.
 */
using GallaTix.GarsaTo.Handlers;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering.Universal;

[RequireComponent(typeof(Collider2D))]
public class Level3GlobalLightOverrideTrigger : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private bool autoFindHandler = true;
    [SerializeField] private TimeOfDayHandler timeOfDayHandler;
    [SerializeField] private Light2D globalLight;

    [Header("Override")]
    [SerializeField] private Color overrideColor = Color.white;
    [SerializeField] private bool overrideIntensity = true;
    [SerializeField] private float intensity = 1f;

    [Header("Detection")]
    [SerializeField] private string playerTag = "Player";

    /// <summary>
    /// Counts overlapping player colliders. For example, a player with a body and a feet collider
    /// gives 2, and the override stays on until both have left.
    /// </summary>
    private int _playerOverlapCount;
    private bool _hasCachedLightState;
    private Color _cachedLightColor;
    private float _cachedLightIntensity;

    /// <summary>
    /// Reset runs in the editor when the component is added. It forces the collider to be a trigger
    /// so the OnTrigger callbacks fire instead of physical contact.
    /// </summary>
    private void Reset()
    {
        Collider2D ownCollider = GetComponent<Collider2D>();
        if (ownCollider != null)
        {
            ownCollider.isTrigger = true;
        }
    }

    private void Awake()
    {
        Collider2D ownCollider = GetComponent<Collider2D>();
        if (ownCollider != null)
        {
            ownCollider.isTrigger = true;
        }

        // The search runs only when no handler was assigned in the inspector. If none is found,
        // the field stays null and ApplyOverride writes the light directly.
        if (autoFindHandler && timeOfDayHandler == null)
        {
            timeOfDayHandler = FindObjectOfType<TimeOfDayHandler>();
        }
    }

    private void OnDisable()
    {
        // The light is restored only if an override is active. The count is then zeroed so a later
        // enable starts with no overlaps.
        if (_playerOverlapCount > 0)
        {
            ClearOverride();
            _playerOverlapCount = 0;
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsPlayer(other))
        {
            return;
        }

        _playerOverlapCount++;
        if (_playerOverlapCount == 1)
        {
            ApplyOverride();
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!IsPlayer(other))
        {
            return;
        }

        // The count is clamped at zero so an exit without a counted entry cannot go negative. Such
        // an exit still reaches ClearOverride.
        _playerOverlapCount = Mathf.Max(0, _playerOverlapCount - 1);
        if (_playerOverlapCount == 0)
        {
            ClearOverride();
        }
    }

    /// <summary>
    /// Three checks run in order: the collider's own tag, then the tag on its attached rigidbody
    /// (covering child colliders), then a Character on the collider or a parent whose type is
    /// Player.
    /// </summary>
    private bool IsPlayer(Collider2D other)
    {
        if (other.CompareTag(playerTag))
        {
            return true;
        }

        if (other.attachedRigidbody != null && other.attachedRigidbody.CompareTag(playerTag))
        {
            return true;
        }

        Character character = other.GetComponentInParent<Character>();
        return character != null && character.CharacterType == Character.CharacterTypes.Player;
    }

    private void ApplyOverride()
    {
        // The snapshot is taken before any write, so ClearOverride has the pre-override values to
        // return to.
        CacheLightState();

        // Route the override through the TimeOfDayHandler when available;
        // otherwise fall back to writing the Light2D directly.
        if (timeOfDayHandler != null && overrideIntensity)
        {
            timeOfDayHandler.SetAmbientLightOverride(this, overrideColor, intensity);
        }
        else if (timeOfDayHandler != null)
        {
            // With overrideIntensity off, the color-only overload is used and the handler's
            // intensity is left alone.
            timeOfDayHandler.SetAmbientLightOverride(this, overrideColor);
        }

        if (globalLight == null)
        {
            return;
        }
        if (timeOfDayHandler != null && timeOfDayHandler.ControlsAmbientLight(globalLight))
        {
            // The handler already drives this Light2D; skip the direct write.
            return;
        }

        // This direct write is reached only when there is no handler or the handler does not
        // control this light.
        globalLight.color = overrideColor;
        if (overrideIntensity)
        {
            globalLight.intensity = intensity;
        }
    }

    private void ClearOverride()
    {
        if (timeOfDayHandler != null)
        {
            timeOfDayHandler.ClearAmbientLightOverride(this);
        }

        // The handler is asked after its override has been removed. The call passes globalLight
        // even when globalLight is null.
        bool handlerWasActive = timeOfDayHandler != null
            && timeOfDayHandler.ControlsAmbientLight(globalLight);

        if (handlerWasActive)
        {
            // The handler restores the light itself, so the cache is dropped.
            _hasCachedLightState = false;
            return;
        }

        // There is nothing to restore when no light is assigned or no snapshot was taken, for
        // example when the light was null at apply time.
        if (globalLight == null || !_hasCachedLightState)
        {
            return;
        }

        globalLight.color = _cachedLightColor;
        globalLight.intensity = _cachedLightIntensity;
        _hasCachedLightState = false;
    }

    /// <summary>
    /// Only the first snapshot is kept until a clear resets the flag. This stops a second apply
    /// from recording the override color as the original.
    /// </summary>
    private void CacheLightState()
    {
        if (_hasCachedLightState || globalLight == null)
        {
            return;
        }

        _cachedLightColor = globalLight.color;
        _cachedLightIntensity = globalLight.intensity;
        _hasCachedLightState = true;
    }
}
