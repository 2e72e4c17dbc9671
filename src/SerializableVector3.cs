/*
 * A Vector3 is stored as three public floats so it can be saved. SetVector3 copies the components
 * in, and GetVector3 builds a new vector from them.
 */
using System;
using UnityEngine;

[Serializable]
public class SerializableVector3
{
    public float x;
    public float y;
    public float z;

    public void SetVector3(Vector3 vector)
    {
        x = vector.x;
        y = vector.y;
        z = vector.z;
    }

    public Vector3 GetVector3()
    {
        return new Vector3(x, y, z);
    }
}
