/*
 * Forwards the player's damage events to MobileHaptics as player-hit requests. It scales intensity
 * by the size of the last hit and spaces requests with a cooldown in unscaled time. Zero-damage
 * hits can be filtered out. When no health component is assigned, one is looked up on this object
 * or a parent.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Plays a strong but short touch haptic when the player takes damage.
/// </summary>
public class PlayerHitHapticFeedback : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private Health health;

    [Header("Settings")]
    [SerializeField] private float cooldown = 0.2f;
    [SerializeField] private float referenceDamage = 20f;
    [SerializeField, Range(0f, 2f)] private float minIntensity = 0.85f;
    [SerializeField, Range(0f, 2f)] private float maxIntensity = 1.35f;
    [SerializeField] private bool ignoreZeroDamageHits = true;

    private float _lastFeedbackTime = -999f;

    private void Awake()
    {
        if (health == null)
        {
            health = GetComponentInParent<Health>();
        }
    }

    private void OnEnable()
    {
        MobileHaptics.EnsureInitialized();

        if (health != null)
        {
            health.OnHit += HandleHit;
        }
    }

    private void OnDisable()
    {
        if (health != null)
        {
            health.OnHit -= HandleHit;
        }
    }

    private void HandleHit()
    {
        if (!MobileHaptics.IsEnabled)
        {
            return;
        }

        if (ignoreZeroDamageHits && health != null && health.LastDamage <= 0f)
        {
            return;
        }

        float now = Time.unscaledTime;
        if (now - _lastFeedbackTime < cooldown)
        {
            return;
        }

        float intensity = 1f;
        if (health != null && referenceDamage > 0f)
        {
            // Damage from 0 up to referenceDamage maps linearly onto the range minIntensity to
            // maxIntensity. With the defaults, 10 damage gives 1.10 and 40 damage gives 1.35,
            // which PlayPlayerHit then multiplies by 0.78.
            intensity = Mathf.Lerp(
                minIntensity,
                maxIntensity,
                Mathf.Clamp01(health.LastDamage / referenceDamage));
        }

        MobileHaptics.PlayPlayerHit(intensity);
        // The cooldown restarts even if MobileHaptics rejects the request at its priority gate.
        _lastFeedbackTime = now;
    }
}
