/*
 * Holds a saved on/off setting and a shared gate for haptic requests from gameplay. Each public
 * Play method fixes a duration, an intensity and an event kind. PlayPulse then checks the setting
 * and play mode, clamps duration to 1–500 ms and intensity to 0–1, and asks the priority gate. The
 * gate stores the time and priority of the last accepted request, so within 0.09 seconds only a
 * strictly higher priority is accepted. The setting is read from PlayerPrefs lazily on first use.
 */
using UnityEngine;

/// <summary>
/// Small static haptics adapter.
///
/// Touch-screen polish that keeps the grip personality:
/// - fights and damage land heavier than collection pickups
/// - every pulse is short, and higher-priority events win inside a short window
/// - a saved setting can disable vibration
/// </summary>
public static class MobileHaptics
{
    public const string PlayerPrefsKey = "CashRPG.HapticsEnabled";

    private const int EnabledValue = 1;
    private const int DisabledValue = 0;
    private const float PriorityWindow = 0.09f;

    private static bool _initialized;
    private static bool _isEnabled = true;
    /// <summary>
    /// Both start values let the first request pass the gate whatever its priority.
    /// </summary>
    private static float _lastHapticTime = -999f;
    private static int _lastHapticPriority = -1;

    private enum HapticEvent
    {
        JoystickEngaged = 0,
        CombatAttack = 1,
        CombatHit = 2,
        CombatCriticalHit = 3,
        ItemUse = 4,
        ItemAcquired = 5,
        PlayerHit = 6,
        PermanentHealthUpgrade = 7
    }

    public static bool IsEnabled
    {
        get
        {
            EnsureInitialized();
            return _isEnabled;
        }
    }

    public static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // A missing key counts as enabled, and any stored value other than 1 counts as disabled.
        _isEnabled = PlayerPrefs.GetInt(PlayerPrefsKey, EnabledValue) == EnabledValue;
    }

    public static void SetEnabled(bool isEnabled, bool save = true)
    {
        EnsureInitialized();
        _isEnabled = isEnabled;

        // Without saving, the change lasts only in memory; the next session reads PlayerPrefs
        // again.
        if (!save)
        {
            return;
        }

        PlayerPrefs.SetInt(PlayerPrefsKey, isEnabled ? EnabledValue : DisabledValue);
        PlayerPrefs.Save();
    }

    public static void PlayCombatAttack()
    {
        PlayPulse(18, 0.34f, HapticEvent.CombatAttack);
    }

    public static void PlayJoystickEngaged()
    {
        PlayPulse(16, 0.26f, HapticEvent.JoystickEngaged);
    }

    public static void PlayCombatHit(float intensityMultiplier = 1f, bool isCritical = false)
    {
        HapticEvent hapticEvent = isCritical
            ? HapticEvent.CombatCriticalHit
            : HapticEvent.CombatHit;
        // Critical hits use full intensity and 70 ms. Normal hits scale 0.74 by a multiplier
        // clamped to 0.8–1.25, so a multiplier of 2 gives 0.925 and 0.5 gives 0.592.
        float intensity = isCritical
            ? 1f
            : 0.74f * Mathf.Clamp(intensityMultiplier, 0.8f, 1.25f);
        PlayPulse(isCritical ? 70 : 46, intensity, hapticEvent);
    }

    public static void PlayItemUse()
    {
        PlayPulse(24, 0.5f, HapticEvent.ItemUse);
    }

    public static void PlayItemAcquired()
    {
        PlayPulse(18, 0.38f, HapticEvent.ItemAcquired);
    }

    public static void PlayPlayerHit(float intensityMultiplier = 1f)
    {
        // The multiplier is not clamped here. PlayPulse clamps the product, so 0.78 times 1.35
        // gives 1.053, which becomes 1.
        PlayPulse(46, 0.78f * intensityMultiplier, HapticEvent.PlayerHit);
    }

    public static void PlayPermanentHealthUpgrade()
    {
        PlayPulse(70, 0.9f, HapticEvent.PermanentHealthUpgrade);
    }

    private static void PlayPulse(long durationMs, float intensity, HapticEvent hapticEvent)
    {
        EnsureInitialized();

        if (!_isEnabled || !Application.isPlaying)
        {
            return;
        }

        durationMs = Mathf.Clamp((int)durationMs, 1, 500);
        intensity = Mathf.Clamp01(intensity);

        CanPlayAtCurrentPriority(hapticEvent);
    }

    private static bool CanPlayAtCurrentPriority(HapticEvent hapticEvent)
    {
        float now = Time.unscaledTime;
        int priority = GetPriority(hapticEvent);

        // Example: a combat hit (60) accepted at 1.00 s blocks a combat attack (30) or another hit
        // (60) at 1.05 s. A player hit (90) at 1.05 s passes and becomes the new reference. From
        // 1.09 s on, anything passes. Rejected requests leave the stored time and priority
        // unchanged.
        if (now - _lastHapticTime < PriorityWindow && priority <= _lastHapticPriority)
        {
            return false;
        }

        _lastHapticTime = now;
        _lastHapticPriority = priority;
        return true;
    }

    private static int GetPriority(HapticEvent hapticEvent)
    {
        switch (hapticEvent)
        {
            case HapticEvent.JoystickEngaged:
                return 5;
            case HapticEvent.ItemAcquired:
                return 10;
            case HapticEvent.ItemUse:
                return 20;
            case HapticEvent.CombatAttack:
                return 30;
            case HapticEvent.CombatHit:
                return 60;
            case HapticEvent.CombatCriticalHit:
                return 80;
            case HapticEvent.PlayerHit:
                return 90;
            case HapticEvent.PermanentHealthUpgrade:
                return 100;
            default:
                return 0;
        }
    }
}
