using UnityEngine;
using System;

/// <summary>
/// Video data save.
/// </summary>
[Serializable]
public class VideoWatchedDataSave
{
    //video asset name
    public string videoName;
    //state video
    public bool videoWatched;
}
