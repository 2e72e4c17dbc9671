using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The scene objects a completed task turns on and off.
/// </summary>
[Serializable]
public class FarmTaskWorldEffect
{
    public FarmTaskSO task;
    public List<GameObject> objectsToEnable = new List<GameObject>();
    public List<GameObject> objectsToDisable = new List<GameObject>();
}
