/*
 * Asset holding a stair movement speed and a vertical offset.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "StairsSurfaceSettings", menuName = "ScriptableObjects/Surface/Stairs")]
public class StairsSurfaceSettingsSO : ScriptableObject
{
    public float speed;
    public float verticalOffset;
}
