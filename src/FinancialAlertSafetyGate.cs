/*
 * Answers whether opening the alert must wait, and caches the answer until NextCheckTime for the
 * same player. A new sample is taken on the first call, when forced, when the player changes, or
 * once the interval has passed. A blocked activity, a missing or inactive player, or a nearby
 * enemy defers the alert, restarts the wait and clears the safe timestamp. A player change also
 * restarts the wait. The first clear sample after that starts the clock, and deferral lasts until
 * safeDelay has passed since then. The delay is checked only when sampling, so with an interval of
 * 0.5 and a delay of 1, clear from 10, the alert opens at 11. Before any blocking, a clear sample
 * does not defer.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Decides whether the combat-neutral alert may open at this exact moment.
/// After the player changes, opening waits for a safe beat without resampling
/// every frame.
/// </summary>
public sealed class FinancialAlertSafetyGate
{
    private readonly float _radius;
    private readonly ContactFilter2D _filter;
    private readonly float _interval;
    private readonly float _safeDelay;
    /// <summary>
    /// Holds up to 32 hits; a full buffer counts as an enemy being near.
    /// </summary>
    private readonly Collider2D[] _hits = new Collider2D[32];
    private Transform _lastPlayer;
    private bool _hasSample, _suppressed, _waitingForSafety;
    private float _safeSince = float.NegativeInfinity;

    public float NextCheckTime { get; private set; } = float.NegativeInfinity;

    public FinancialAlertSafetyGate(float radius, LayerMask enemyMask, float interval, float safeDelay)
    {
        // The radius and delay are raised to at least zero and the interval to at least 0.1, so
        // sampling cannot run every call.
        _radius = Mathf.Max(0f, radius);
        _interval = Mathf.Max(.1f, interval);
        _safeDelay = Mathf.Max(0f, safeDelay);
        // Trigger colliders on the enemy layers count as well.
        _filter = new ContactFilter2D { useLayerMask = true, layerMask = enemyMask, useTriggers = true };
    }

    public bool ShouldDefer(Transform player, bool activityBlocked, float now, bool forceSample = false)
    {
        if (_hasSample && !forceSample && player == _lastPlayer && now < NextCheckTime)
            return _suppressed;
        if (_hasSample && player != _lastPlayer)
        {
            _waitingForSafety = true;
            _safeSince = float.NegativeInfinity;
        }
        _lastPlayer = player;
        _hasSample = true;
        NextCheckTime = now + _interval;
        if (activityBlocked || player == null || !player.gameObject.activeInHierarchy
            || HasNearbyEnemy(player))
        {
            _waitingForSafety = true;
            _safeSince = float.NegativeInfinity;
            _suppressed = true;
        }
        else
        {
            if (_waitingForSafety && float.IsNegativeInfinity(_safeSince))
                _safeSince = now;
            _suppressed = _waitingForSafety && now - _safeSince < _safeDelay;
            if (!_suppressed)
                _waitingForSafety = false;
        }
        return _suppressed;
    }

    private bool HasNearbyEnemy(Transform player)
    {
        if (_radius <= 0f)
            return false;
        var count = player.gameObject.scene.GetPhysicsScene2D().OverlapCircle(
            player.position, _radius, _filter, _hits);
        var result = false;
        for (int i = 0; i < count; i++)
        {
            var collider = _hits[i];
            // Each slot is cleared as it is read, so the buffer holds no colliders between calls.
            // That is also why the loop keeps going after a match instead of breaking.
            _hits[i] = null;
            // Skips inactive colliders and the player's own colliders.
            if (result || collider == null || !collider.enabled
                || !collider.gameObject.activeInHierarchy || collider.transform.IsChildOf(player))
                continue;
            var health = collider.GetComponentInParent<Health>();
            // Only a living Health owner counts; a boss counts only once it is engaged.
            if (health == null || !health.gameObject.activeInHierarchy || health.CurrentHealth <= 0f)
                continue;
            // A dormant boss may be a few metres away when the zone begins.
            // Do not let that future boss hold this calm prompt hostage.
            if (!BossBattleActivity.IsBossInstance(health) || BossBattleActivity.IsEngaged(health))
                result = true;
        }
        return result || count == _hits.Length;
    }
}
