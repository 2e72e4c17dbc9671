using MoreMountains.Tools;

/// <summary>
/// Raised by interactable UI elements; EventSender is the element that raised it, or null.
/// </summary>
public struct UIEvent
{
    public UIEventTypes EventType;
    public BaseElementInteractable EventSender;

    /// <summary>
    /// One shared instance is reused and overwritten by every Trigger call.
    /// </summary>
    static UIEvent e;

    public static void Trigger(UIEventTypes eventType, BaseElementInteractable eventSender)
    {
        e.EventType = eventType;
        e.EventSender = eventSender;
        MMEventManager.TriggerEvent(e);
    }
}
