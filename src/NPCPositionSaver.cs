/*
 * Saves this object's world position as a PositionData x, y, z JSON record and moves the object
 * back to it on load, ignoring null data; SetPosition is virtual so subclasses can change how the
 * position is applied.
 */
using UnityEngine;
using MoreMountains.Tools;

public class NPCPositionSaver : MMPersistentBase
{    
    protected virtual void SetPosition(Vector3 position)
    {
        transform.position = position;
    }

    public override string OnSave()
    {
        PositionData data = new PositionData
        {
            x = transform.position.x,
            y = transform.position.y,
            z = transform.position.z
        };
        return JsonUtility.ToJson(data);
    }
    public override void OnLoad(string data)
    {
        if (data == null)
        {
            return;
        }

        PositionData positionData = JsonUtility.FromJson<PositionData>(data);
        Vector3 position = new Vector3(positionData.x, positionData.y, positionData.z);

        SetPosition(position);
    }
}
