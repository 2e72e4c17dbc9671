/*
 * Asset holding the fade ID and the per-teleport data list, with lookups by name asset or by name
 * string. Each lookup builds its dictionary on the first call and reuses it afterwards, so entries
 * added to the list later fall back to the first entry.
 */
using System.Collections.Generic;
using UnityEngine;
[CreateAssetMenu(fileName = "TeleportSettings", menuName = "ScriptableObjects/Teleporter/Settings")]
public class TeleportSettingsSO : ScriptableObject
{
    public int fadeID;
    public List<TeleportData> teleportData;
    private Dictionary<TeleportNameSO, TeleportData> _teleportDataDictionary;
    private Dictionary<string, TeleportData> _teleportNameDataDictionary;
    /// <summary>
    /// Returns the entry for the name asset, or the first list entry when none matches. The list
    /// needs at least one entry, and each name asset must be distinct and non-null, because
    /// Dictionary.Add throws on a duplicate or null key.
    /// </summary>
    public TeleportData GetTeleportData(TeleportNameSO teleportName)
    {
        TeleportData unknowedData = teleportData[0];
        TeleportData returnData = new TeleportData();
        returnData = unknowedData;
        if (_teleportDataDictionary == null)
        {
            _teleportDataDictionary = new Dictionary<TeleportNameSO, TeleportData>();
            foreach (TeleportData data in teleportData)
            {
                _teleportDataDictionary.Add(data.teleportName, data);
            }
        }
        if (_teleportDataDictionary.TryGetValue(teleportName, out TeleportData teleportData1))
        {
            returnData = teleportData1;
        }
        return returnData;
    }

    /// <summary>
    /// Same lookup keyed by the name asset's string, so those strings must be distinct and non-null
    /// as well.
    /// </summary>
    public TeleportData GetTeleportData(string teleportName)
    {
        TeleportData unknowedData = teleportData[0];
        TeleportData returnData = new TeleportData();
        returnData = unknowedData;
        if (_teleportNameDataDictionary == null)
        {
            _teleportNameDataDictionary = new Dictionary<string, TeleportData>();
            foreach (TeleportData data in teleportData)
            {
                _teleportNameDataDictionary.Add(data.teleportName.teleportName, data);
            }
        }
        if (_teleportNameDataDictionary.TryGetValue(teleportName, out TeleportData teleportData1))
        {
            returnData = teleportData1;
        }
        return returnData;
    }
}
