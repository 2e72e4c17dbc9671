using System;
using UnityEngine;

/// <summary>
/// A room area of the level; when the player (a collider on the settings' character layers)
/// enters its trigger, the minimap moves the character icon to the matching marker.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class MinimapStage : MonoBehaviour
{
    public event Action<MinimapStage> CharacterEnteredStage;

    private MinimapStageData _stageData;

    public int RoomID => _stageData != null ? _stageData.RoomID : -1;

    public void SetMinimapRoomID(MinimapStageData stageData)
    {
        _stageData = stageData;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Until the manager registers the stage there is no layer mask, so nothing is reported.
        if (_stageData == null || other == null || (_stageData.CharacterLayerMask.value & (1 << other.gameObject.layer)) == 0)
        {
            return;
        }

        CharacterEnteredStage?.Invoke(this);
    }
}

/// <summary>
/// A stage paired with the transform of its marker on the minimap.
/// </summary>
[Serializable]
public class MinimapStageLocation
{
    public MinimapStage minimapStage;
    public Transform minimapLocation;
}

public class MinimapStageData
{
    public int RoomID { get; }
    public LayerMask CharacterLayerMask { get; }

    public MinimapStageData(int roomID, LayerMask characterLayerMask)
    {
        RoomID = roomID;
        CharacterLayerMask = characterLayerMask;
    }
}
