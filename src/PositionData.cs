/*
 * Three float coordinates stored as separate fields rather than as a Vector3.
 */
using UnityEngine;

public struct PositionData
{
    public float x;
    public float y;
    public float z;
}
