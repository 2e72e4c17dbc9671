/*
 * Serializable save record of one teleport's ID, name and activation flag.
 */
using UnityEngine;

[System.Serializable]
public class TeleportTrainData
{
    public int teleportID;
    public string teleportName;
    public bool isActived;
}
