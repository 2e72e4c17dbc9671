using MoreMountains.Tools;

/// <summary>
/// Raised by every TimerCounter with the seconds left and itself as the sender, so each listener
/// can tell its own timer from the others.
/// </summary>
public struct TimeCounterEvent
{
    public TimeCounterTypes EventType;
    public float CurrentTime;
    public TimerCounter EventSender;

    static TimeCounterEvent e;

    public static void Trigger(TimeCounterTypes eventType, float currentTime, TimerCounter sender)
    {
        e.EventType = eventType;
        e.CurrentTime = currentTime;
        e.EventSender = sender;
        MMEventManager.TriggerEvent(e);
    }
}
