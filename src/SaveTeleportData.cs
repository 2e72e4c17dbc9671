/// <summary>
/// Save wrapper holding teleport entries in a SerializableList field.
/// </summary>
public struct SaveTeleportData
{
    public SerializableList<TeleportDataSave> saveTeleportData;
}
