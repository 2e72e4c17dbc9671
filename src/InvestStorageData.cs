/// <summary>
/// Save wrapper holding a serializable list of InvestDataSave entries.
/// </summary>
public struct InvestStorageData
{
    public SerializableList<InvestDataSave> investData;
}
