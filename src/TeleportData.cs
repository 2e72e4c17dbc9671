/*
 * Runtime teleport entry that references its name asset, plus a save form that stores the name as
 * a string.
 */
using System;
using UnityEngine;

[Serializable]
public class TeleportData
{
    public int teleportID;

    public TeleportNameSO teleportName;

    public bool isActived;
}

[Serializable]
public class TeleportDataSave
{
    public int teleportID;

    public string teleportName;

    public bool isActived;
}
