/*
 * Drives an input field that has a dropdown on the same object. Activating it opens the dropdown's
 * option list, and deactivating it closes the list.
 */
using TMPro;

public class DropdownInInputfieldReference : FormElementReference<TMP_InputField>
{
    private TMP_Dropdown _dropDown;

    public override void ActivateFormElement()
    {
        // The base call runs the overridden GetFormElement, which caches _dropDown, so it must
        // come before Show is used.
        base.ActivateFormElement();
        _dropDown.Show();
    }

    public override void DesactivateFormElement()
    {
        base.DesactivateFormElement();
        _dropDown.Hide();
    }

    protected override void GetFormElement()
    {
        base.GetFormElement();

        if (_dropDown == null)
        {
            _dropDown = GetComponent<TMP_Dropdown>();
        }
    }
    
}
