using System;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// For one facing direction: where the weapon attachment goes, and the angle (degrees) and local
/// position of the weapon's particles.
/// </summary>
[Serializable]
public class WeaponPositionerData
{
    public Character.FacingDirections direction;
    public Transform position;
    public float particleAngle;
    public Vector3 particlePosition;
}
