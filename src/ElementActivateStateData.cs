/// <summary>
/// A serializable list of bool states beside a list of string names.
/// </summary>
public struct ElementActivateStateData
{
    public SerializableList<bool> elementsStateList;
    public SerializableList<string> elementsStateNames;
}
