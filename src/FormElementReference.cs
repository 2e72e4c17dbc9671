/*
 * Base for one focusable form control. It caches the control component of type T from its own
 * object on the first activate or deactivate call. It also exposes the asset that identifies it
 * and the asset of the element that follows it.
 */
using UnityEngine;

public abstract class FormElementReference<T> : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] protected FormElementReferenceSO elementReference;
    [SerializeField] protected FormElementReferenceSO nextElementReference;

    protected T _formElement;

    public FormElementReferenceSO ElementReference => elementReference;
    public FormElementReferenceSO NextElementReference => nextElementReference;


    public virtual void ActivateFormElement()
    {
        GetFormElement();
    }

    public virtual void DesactivateFormElement()
    {
        GetFormElement();
    }

    protected virtual void GetFormElement()
    {
        if (_formElement == null)
        {
            _formElement = GetComponent<T>();
        }
    }
    
}
