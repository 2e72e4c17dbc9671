/*
 * Layout numbers for mission entries; heightScaler turns description length into expanded height.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "MissionTemplateSettings", menuName = "ScriptableObjects/Minimap/MissionTemplate")]
public class MinimapMissionTemplateSettingsSO : ScriptableObject
{
    public float minHeight;
    public float heightScaler;
}
