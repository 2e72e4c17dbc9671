using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// One fishing spot: its waves, played in order, the rod needed to start and the catch given when
/// every wave succeeds.
/// </summary>
[CreateAssetMenu(fileName = "FishingPointSettings", menuName = "ScriptableObjects/Fishing/FishingPointSettings")]
public class FishingPointSettingsSO : ScriptableObject
{
    public FishingData[] fishingData;
    public InventoryItem fishingRod;
    public InventoryItem givenItem;
    public int itemQuantity = 1;
}
