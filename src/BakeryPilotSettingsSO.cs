/*
 * Holds designer-set values for the bakery pilot as a ScriptableObject asset made from the
 * editor's asset menu. It stores data only, and the Min and Range attributes keep these inspector
 * values at or above one.
 */
using UnityEngine;
using MoreMountains.InventoryEngine;
using GallaTix.GarsaTo.Gameplay;

[CreateAssetMenu(fileName = "BakeryPilotSettings", menuName = "Cash RPG/Production/Bakery Pilot")]
public class BakeryPilotSettingsSO : ScriptableObject
{
    public FarmSettingsSO mill;
    public FarmTaskSO milestone;
    [Min(1)] public int openingFlour = 2;
    [Min(1)] public int ingredientCapacity = 12;
    [Min(1)] public int specialtyUnlockFlour = 6;
    public MoreMountains.InventoryEngine.InventoryItem flour;
    public MoreMountains.InventoryEngine.InventoryItem cheese;
    public GallaTix.GarsaTo.Gameplay.TradeGoodsCatalogSO tradeCatalog;
    public SupplyChainRecipe bread;
    public SupplyChainRecipe specialty;
    public Sprite portrait;
    [Range(1,100)] public int supplierSpotPercent = 80;
    [Min(1)] public int reservedFlourPerNight = 1;
}
