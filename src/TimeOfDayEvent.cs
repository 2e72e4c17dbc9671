using MoreMountains.Tools;

/// <summary>
/// Raised by TimeOfDayHandler each time the clock enters a phase. The day number changes at
/// midnight, inside Night, so Dawn is the first event of every new day and carries its number.
/// </summary>
public struct TimeOfDayEvent
{
    public TimeOfDay EventType;
    public int CurrentDay;

    /// <summary>
    /// One shared instance is reused and overwritten by every Trigger call.
    /// </summary>
    static TimeOfDayEvent e;

    public static void Trigger(TimeOfDay eventType, int currentDay)
    {
        e.EventType = eventType;
        e.CurrentDay = currentDay;
        MMEventManager.TriggerEvent(e);
    }
}
