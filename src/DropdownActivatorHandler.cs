/*
 * Binds the generic form activation handler to TextMeshPro dropdowns and adds no behaviour of its
 * own.
 */
using TMPro;

public class DropdownActivatorHandler : FormElementActivatorHandler<TMP_Dropdown>
{
}
