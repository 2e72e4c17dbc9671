/// <summary>
/// A serializable list of SerializableVector3 values beside a list of string names.
/// </summary>
public struct ElementPositionData
{
    public SerializableList<SerializableVector3> elementsStateList;
    public SerializableList<string> elementsStateNames;
}
