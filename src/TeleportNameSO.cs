/*
 * Asset holding one teleport's name string, used as a lookup key and as its save name.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TeleportName", menuName = "ScriptableObjects/Teleporter/Name")]
public class TeleportNameSO : ScriptableObject
{
    public string teleportName;
}
