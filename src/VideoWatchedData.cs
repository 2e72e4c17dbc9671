/// <summary>
/// Save wrapper holding watched-video entries in a SerializableList field.
/// </summary>
public struct VideoWatchedData
{
    public SerializableList<VideoWatchedDataSave> videoDataList;
}
