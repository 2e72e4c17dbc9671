using System;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// The vision cone's euler angles for one facing direction.
/// </summary>
[Serializable]
public class LightPositionerData
{
    public Character.FacingDirections direction;
    public Vector3 angle;
}
