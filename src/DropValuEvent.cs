using MoreMountains.Tools;

/// <summary>
/// Reports a value that drops over time (lamp fuel) or a progress percentage.
/// </summary>
public struct DropValuEvent
{
    public DropValueTypes EventType;
    public float CurrentValue;

    static DropValuEvent e;

    public static void Trigger(DropValueTypes eventType, float currentValue)
    {
        e.EventType = eventType;
        e.CurrentValue = currentValue;
        MMEventManager.TriggerEvent(e);
    }
}
