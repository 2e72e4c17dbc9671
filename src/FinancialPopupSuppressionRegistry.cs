using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One source of truth for the Financial Education popup's eligibility.
///
/// The popup is suppressed while any activity is registered as active, while any
/// enemy is registered as engaged, and for a short grace period after an engaged
/// enemy unregisters.
/// </summary>
public static class FinancialPopupSuppressionRegistry
{
    /// <summary>
    /// How long the popup stays suppressed after an engaged enemy unregisters.
    /// </summary>
    private const float CombatDisengagementGraceSeconds = 0.75f;

    /// <summary>
    /// Sets keep registration idempotent: registering the same source twice still needs only one
    /// unregister.
    /// </summary>
    private static readonly HashSet<Object> EngagedEnemies = new HashSet<Object>(32);
    private static readonly HashSet<Object> ActiveActivities = new HashSet<Object>(8);
    private static float _suppressCombatUntilUnscaledTime = float.NegativeInfinity;

    /// <summary>
    /// Unscaled time keeps the grace period running while the game is paused or time-scaled.
    /// </summary>
    public static bool ShouldSuppressPopup =>
        ActiveActivities.Count > 0
        || EngagedEnemies.Count > 0
        || Time.unscaledTime < _suppressCombatUntilUnscaledTime;
    public static int EngagedEnemyCount => EngagedEnemies.Count;
    public static int ActiveActivityCount => ActiveActivities.Count;

    /// <summary>
    /// Clears static state at subsystem registration so it does not carry over when domain reload
    /// is off in the editor.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState()
    {
        EngagedEnemies.Clear();
        ActiveActivities.Clear();
        _suppressCombatUntilUnscaledTime = float.NegativeInfinity;
    }

    public static void RegisterEnemy(Object source)
    {
        if (source != null) EngagedEnemies.Add(source);
    }

    public static void UnregisterEnemy(Object source)
    {
        // Only an enemy that was actually registered starts the grace period; unknown or repeated
        // unregisters do nothing.
        if (source == null || !EngagedEnemies.Remove(source))
            return;

        // Further unregisters extend the grace rather than shortening it.
        _suppressCombatUntilUnscaledTime = Mathf.Max(
            _suppressCombatUntilUnscaledTime,
            Time.unscaledTime + CombatDisengagementGraceSeconds);
    }

    /// <summary>
    /// Activities have no grace period; unregistering takes effect immediately.
    /// </summary>
    public static void RegisterActivity(Object source)
    {
        if (source != null) ActiveActivities.Add(source);
    }

    public static void UnregisterActivity(Object source)
    {
        if (source != null) ActiveActivities.Remove(source);
    }
}
