using MoreMountains.Tools;

/// <summary>
/// Raised when an audio slider moves; Percentage is its value over the slider's maximum, 0 to 1.
/// </summary>
public struct SliderUIEvent
{
    public float Percentage;
    public AudioSliderHandlerInteractable EventSender;

    static SliderUIEvent e;

    public static void Trigger(float percentage, AudioSliderHandlerInteractable eventSender)
    {
        e.Percentage = percentage;
        e.EventSender = eventSender;
        MMEventManager.TriggerEvent(e);
    }
}
