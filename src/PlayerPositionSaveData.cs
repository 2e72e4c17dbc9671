using UnityEngine;

/// <summary>
/// Saved data for player position
/// </summary>
[System.Serializable]
public struct PlayerPositionSaveData
{
    public bool hasSavedPosition; // Flag to indicate if there's a saved position
    /// <summary>
    /// Use x, y and z only when hasSavedPosition is true; default is origin.
    /// </summary>
    public float x, y, z; // Position data
}
