/*
 * Turns a UI element into a button that reacts to pointer click, enter and exit. _isActive starts
 * false, so the element stays inert until SetActive(true) is called, as the store controller does.
 * Clicks work only while it is active. Hover only raises the UIEvent sounds while active, but the
 * C# hover events fire either way.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class BaseElementInteractable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public delegate void ButtonClickedHandler(BaseElementInteractable sender);
    
    public event ButtonClickedHandler OnButtonClicked;

    public event ButtonClickedHandler OnButtonHoverEntered;

    public event ButtonClickedHandler OnButtonHoverExited;
    
    [Header("Settings")]
    [SerializeField] protected ButtonInteractableActionSO buttonAction;
    
    protected bool _isActive;
    
    public ButtonInteractableActionSO ButtonAction => buttonAction;
    public bool IsActive => _isActive;

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (_isActive)
        {
            ButtonPressedMethod();
            OnButtonClicked?.Invoke(this);
        }
    }

    /// <summary>
    /// Subscribers to OnButtonHoverEntered are notified even when the button is inactive; only the
    /// UIEvent.Trigger call is gated.
    /// </summary>
    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        if (_isActive)
        {
            ButtonHoverEnteredMethod();
        }
        OnButtonHoverEntered?.Invoke(this);
    } 

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        if (_isActive)
        {
            ButtonHoverExitedMethod();
        }
        OnButtonHoverExited?.Invoke(this);
    }

    public void SetButtonAction(ButtonInteractableActionSO _buttonAction) {
        buttonAction = _buttonAction;
    }

    public void SetActive(bool active) {
        _isActive = active;
    }

    protected virtual void ButtonHoverEnteredMethod() {
        UIEvent.Trigger(UIEventTypes.HoverIn, this);
    }

    protected virtual void ButtonHoverExitedMethod() {
        UIEvent.Trigger(UIEventTypes.HoverExit, this);
    }

    /// <summary>
    /// With no action asset, no UIEvent is raised, but OnPointerClick still invokes
    /// OnButtonClicked.
    /// </summary>
    protected virtual void ButtonPressedMethod() {
        if (buttonAction != null)
        {
            UIEvent.Trigger(buttonAction.buttonAction, this);
        }
    }
}
