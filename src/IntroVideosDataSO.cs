/*
 * ScriptableObject asset holding a list of video references, each with a watched flag. Lookups
 * copy the list to an array and use Array.Find, which returns the first matching entry. The
 * setters do nothing when no entry matches, and GetVideoWatched reports false for a null or
 * unknown reference. RestartVideoData clears every flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "VideoStorage", menuName = "ScriptableObjects/Video/Settings")]
public class IntroVideosDataSO : ScriptableObject
{
    public List<IntroVideoStoraged> videoReferences;
    
    public void SetVideoWatched(VideoReferenceSO videoReferenceSO, bool isWatched)
    {
        IntroVideoStoraged foundVideo = Array.Find(videoReferences.ToArray(), obj => obj.videoReference == videoReferenceSO);
        if (foundVideo != null)
        {
            foundVideo.videoWatched = isWatched;
        }
    }
    
    public void SetVideoWatched(string videoReferenceSO, bool isWatched)
    {
        // Matches on the referenced asset's videoName rather than on object identity.
        IntroVideoStoraged foundVideo = Array.Find(videoReferences.ToArray(), obj => obj.videoReference.videoName == videoReferenceSO);
        if (foundVideo != null)
        {
            foundVideo.videoWatched = isWatched;
        }
    }
    public bool GetVideoWatched(VideoReferenceSO videoReferenceSO)
    {
        bool stateWatched = false;
        if (videoReferenceSO != null)
        {
            IntroVideoStoraged foundVideo = Array.Find(videoReferences.ToArray(), obj => obj.videoReference == videoReferenceSO);
            if (foundVideo != null)
            {
                stateWatched = foundVideo.videoWatched;
            }
        }
        return stateWatched;
    }

    public void RestartVideoData()
    {
        foreach (var item in videoReferences)
        {
            item.videoWatched = false;
        }
    }
}

[Serializable]
public class IntroVideoStoraged
{
    public VideoReferenceSO videoReference;
    public bool videoWatched;
}
