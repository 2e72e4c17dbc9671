/*
 * Binds the generic form activation handler to TextMeshPro input fields and adds no behaviour.
 */
using TMPro;

public class InputFieldActivatorHandler : FormElementActivatorHandler<TMP_InputField>
{
}
