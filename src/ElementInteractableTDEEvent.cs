using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Represents an interactable element that triggers a TopDownEngine event when activated.
/// </summary>
public class ElementInteractableTDEEvent : BaseElementInteractable
{
    [SerializeField] private TopDownEngineEventTypes eventType;

    /// <summary>
    /// Awake is called when the script instance is being loaded.
    /// </summary>
    private void Awake()
    {
        SetActive(true);
    }

    /// <summary>
    /// Triggers the TopDownEngine event when the button is pressed.
    /// </summary>
    protected override void ButtonPressedMethod()
    {
        // The event is sent with no originating character attached.
        TopDownEngineEvent.Trigger(eventType, null);
    }
}
