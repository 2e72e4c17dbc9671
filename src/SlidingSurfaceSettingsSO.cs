/*
 * Asset holding sliding speed, input thresholds and a list pairing direction assets with movement
 * vectors, looked up by direction asset.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "SurfaceSettings", menuName = "ScriptableObjects/Surface/Settings")]
public class SlidingSurfaceSettingsSO : ScriptableObject
{
    public float speed;
    public float minHorInputLimit;
    public float minVerInputLimit;
    public float horizontalInputLimit;
    public float verticalInputLimit;
    public float wallInputLimitVer;
    public float wallInputLimitHor;
    public List<SurfaceData> directions;

    private Dictionary<SurfaceDirectionSO, SurfaceData> _surfaceDataMap;


    public SurfaceData GetSurfaceDirection(SurfaceDirectionSO surfaceData)
    {
        SurfaceData surfaceDir = null;
        // The map is built once, on the first call, from directions, so later edits to the list
        // are not seen; Dictionary.Add throws if two entries share a direction.
        if (_surfaceDataMap == null)
        {
            _surfaceDataMap = new Dictionary<SurfaceDirectionSO, SurfaceData>();
            foreach (var dir in directions)
            {
                _surfaceDataMap.Add(dir.direction, dir);
            }
        }
        if (_surfaceDataMap.ContainsKey(surfaceData))
        {
            surfaceDir = _surfaceDataMap[surfaceData];
        }
        else
        {
            // A direction with no entry falls back to the first entry, which requires a non-empty
            // list.
            surfaceDir = directions[0];
        }
        return surfaceDir;
    }
}

[System.Serializable]
public class SurfaceData
{
    public SurfaceDirectionSO direction;
    public Vector2 movementDirection;
}
