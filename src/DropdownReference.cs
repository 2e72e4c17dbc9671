/*
 * Activates a dropdown by selecting it and deactivates it by closing its option list. The base
 * call caches the component first.
 */
using TMPro;

public class DropdownReference : FormElementReference<TMP_Dropdown>
{
    public override void ActivateFormElement()
    {
        base.ActivateFormElement();
        _formElement.Select();
    }

    public override void DesactivateFormElement()
    {
        base.DesactivateFormElement();
        _formElement.Hide();
    }
}
