/*
 * Asset type, created from the editor's create menu, that holds one string: the name of the next
 * level.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "FinisherLevel", menuName = "ScriptableObjects/Teleporter/LevelFinisher")]
public class LevelFinisherSettingsSO : ScriptableObject
{
    public string nextLevelName;
}
