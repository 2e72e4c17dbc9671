using MoreMountains.Tools;

/// <summary>
/// Raised by every TimerCounter with the seconds left; it carries no sender, so each listener
/// hears all running timers.
/// </summary>
public struct TimeCounterEvent
{
    public TimeCounterTypes EventType;
    public float CurrentTime;

    static TimeCounterEvent e;

    public static void Trigger(TimeCounterTypes eventType, float currentTime)
    {
        e.EventType = eventType;
        e.CurrentTime = currentTime;
        MMEventManager.TriggerEvent(e);
    }
}
