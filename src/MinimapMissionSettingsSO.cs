/*
 * Maps quest states to the icons shown in the minimap's mission list, with a title and a
 * background sprite stored alongside.
 */
using PixelCrushers.DialogueSystem;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "MinimapMission", menuName = "ScriptableObjects/Minimap/MissionSettings")]
public class MinimapMissionSettingsSO : ScriptableObject
{
    public string missionTitle;
    public Sprite backgroundSprite;
    public MinimapMissionData[] missionsData;
    
    private Dictionary<QuestState, MinimapMissionData> _missionDataMap;

    public MinimapMissionData GetMinimapMissionData(QuestState state)
    {
        MinimapMissionData minimapMissionData = new MinimapMissionData();

        // The lookup is built on the first call and then reused; each questState may appear only
        // once, since Dictionary.Add throws on a duplicate key.
        if (_missionDataMap == null)
        {
            _missionDataMap = new Dictionary<QuestState, MinimapMissionData>();
            foreach (MinimapMissionData data in missionsData)
            {
                _missionDataMap.Add(data.questState, data);
            }
        }

        if (_missionDataMap.ContainsKey(state))
        {
            minimapMissionData = _missionDataMap[state];
        }
        else
        {
            // A state without an entry falls back to the first element, so missionsData must hold
            // at least one entry.
            minimapMissionData = missionsData[0];
        }

        return minimapMissionData;
    }
}

[System.Serializable]
public class MinimapMissionData
{
    public QuestState questState;
    public Sprite questStateIcon;
}
