/*
 * Moves focus through a chain of form elements found under a parent transform. It steps to the
 * next element each time the switch-character button reads ButtonUp while the form is active.
 * Elements are gathered once into a dictionary keyed by their reference asset. Each element names
 * the asset of its successor, so those assets define the order, not the hierarchy. SetActiveForm
 * starts at the configured first element. DesactiveForm stops the stepping and deactivates every
 * gathered element.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using System.Collections.Generic;
using UnityEngine;

public abstract class FormElementActivatorHandler<T> : MonoBehaviour
{
    [Header("FirstElement")]
    [SerializeField] protected FormElementReferenceSO firstElementSelected;

    [Header("InputFieldParent")]
    [SerializeField] protected Transform inputFieldParent;

    protected InputManager _inputManager;
    protected Dictionary<FormElementReferenceSO, FormElementReference<T>> _formElementsMap;
    protected FormElementReference<T>[] _formElements;
    [MMReadOnly]
    [SerializeField] protected FormElementReference<T> _currentFormElement;
    [MMReadOnly]
    [SerializeField] protected bool _isActive;

    protected virtual void Awake()
    {
        _inputManager = MMSingleton<InputManager>.Instance;
    }
    protected virtual void Update()
    {
        if (_isActive && _inputManager.SwitchCharacterButton.State.CurrentState == MoreMountains.Tools.MMInput.ButtonStates.ButtonUp)
        {
            SetActiveNextElement();
        }
    }
    public void SetActiveForm()
    {
        SetActiveFirstElement();
        _isActive = true;
    }
    public void DesactiveForm()
    {
        _isActive = false;
        DesactiveFormElements();
    }
    protected void SetActiveElement(FormElementReferenceSO element)
    {
        // Cleared first, so a null or unmapped asset leaves no element current. That ends the
        // stepping until SetActiveForm runs again.
        _currentFormElement = null;

        CreateFormElementsMap();

        if (_formElementsMap == null || element == null) return;


        if (_formElementsMap.TryGetValue(element, out FormElementReference<T> formElement))
        { 
            _currentFormElement = formElement;
            _currentFormElement.ActivateFormElement();
        }
    }
    protected void SetActiveFirstElement()
    {
        SetActiveElement(firstElementSelected);
    }
    protected void SetActiveNextElement()
    {
        if (_currentFormElement != null)
        {
            _currentFormElement.DesactivateFormElement();
            SetActiveElement(_currentFormElement.NextElementReference);
        }
    }
    protected void DesactiveFormElements()
    {
        CreateFormElementsMap();
        foreach (var formElement in _formElementsMap.Values)
        {
            formElement.DesactivateFormElement();
        }
    }
    protected void CreateFormElementsMap()
    {
        if (_formElementsMap == null)
        {
            // Built only on the first call. GetComponentsInChildren skips inactive children by
            // default, so elements that are disabled at that moment are never mapped. Every
            // element starts deactivated. Dictionary.Add throws if two elements share the same
            // reference asset.
            _formElements = inputFieldParent.GetComponentsInChildren<FormElementReference<T>>();
            _formElementsMap = new Dictionary<FormElementReferenceSO, FormElementReference<T> >();
            foreach (var formElement in _formElements)
            {
                formElement.DesactivateFormElement();
                _formElementsMap.Add(formElement.ElementReference, formElement);
            }
        }
    }

}
