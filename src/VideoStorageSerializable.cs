using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class VideoStorageSerializable
{
    //Serializable list data
    [SerializeField]
    List<VideoWatchedDataSave> videoData = new List<VideoWatchedDataSave>();
    public List<VideoWatchedDataSave> VideoData => videoData;

    //Restart all lists without changing reference
    public void RestartData()
    {
        videoData.Clear();
    }

    //Iterate from list and add individually
    public void AddToData(List<VideoWatchedDataSave> data)
    {
        // Appends without checking for duplicates; a null list throws.
        videoData.AddRange(data);
    }

    //Wrapper for add a single element
    public void AddSingleData(VideoWatchedDataSave data)
    {
        videoData.Add(data);
    }
}
