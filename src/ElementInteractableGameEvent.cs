using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Represents an interactable element that triggers a game event (MMGameEvent by name) when activated.
/// </summary>
public class ElementInteractableGameEvent : BaseElementInteractable
{
    /// <summary>
    /// Awake is called when the script instance is being loaded.
    /// </summary>
    private void Awake()
    {
        // The element is enabled as soon as it loads, so the button works without any external
        // setup.
        SetActive(true);
    }

    /// <summary>
    /// Triggers the game event using the action's name when the button is pressed.
    /// </summary>
    protected override void ButtonPressedMethod()
    {
        // The event is identified only by the action's name string, so listeners must match that
        // name exactly.
        MMGameEvent.Trigger(buttonAction.actionName);
    }
}
