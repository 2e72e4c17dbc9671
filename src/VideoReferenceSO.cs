/*
 * Asset holding one video name string, creatable from the asset menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "VideoReference", menuName = "ScriptableObjects/Video/Video")]
public class VideoReferenceSO : ScriptableObject
{
    public string videoName;
}
