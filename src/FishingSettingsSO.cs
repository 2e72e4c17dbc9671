using UnityEngine;

/// <summary>
/// Settings shared by every fishing point; the layers of the characters that can use one.
/// </summary>
[CreateAssetMenu(fileName = "FishingSettings", menuName = "ScriptableObjects/Fishing/FishingSettings")]
public class FishingSettingsSO : ScriptableObject
{
    public LayerMask characterLayerMask;
}
