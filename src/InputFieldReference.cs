/*
 * Gives an input field focus when activated and removes it when deactivated, once the base call
 * has cached the field.
 */
using MoreMountains.Tools;
using TMPro;
using UnityEngine;

public class InputFieldReference : FormElementReference<TMP_InputField>
{
    public override void ActivateFormElement()
    {
        base.ActivateFormElement();
        _formElement.ActivateInputField();
    }

    public override void DesactivateFormElement()
    {
        base.DesactivateFormElement();
        _formElement.DeactivateInputField();
    }
}
