/*
 * Holds the editor-authored settings for one farm property as a Unity ScriptableObject asset:
 * identity, acquisition, tasks, visuals, base yield, currency rules and physical production data.
 * It has no methods or logic of its own, so other code reads its public fields directly. The
 * attributes only change how the Unity editor creates the asset and presents and limits its
 * fields.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

/// <summary>
/// CreateAssetMenu adds this path to the editor's Create menu, and new assets get the default file
/// name FarmSettings.
/// </summary>
[CreateAssetMenu(
    fileName = "FarmSettings",
    menuName = "ScriptableObjects/Investment/Farm/FarmSettings")]
public class FarmSettingsSO : ScriptableObject
{
    /// <summary>
    /// Header attributes only group fields visually in the inspector; they do not change
    /// serialization or any runtime behavior.
    /// </summary>
    [Header("Farm Identity")]

    [Tooltip("Stable save key for this property. Leave empty to use farmName.")]
    public string propertyId;
    public string farmName;

    /// <summary>
    /// TextArea makes the inspector show a multi-line text box instead of a single-line field.
    /// </summary>
    [TextArea]
    public string farmDescription;

    [Tooltip("Icon used in inventory/menu property cards. Falls back to the current farm level sprite if empty.")]
    public Sprite propertyIcon;

    [Tooltip("Legacy investment key. Property yield no longer depends on InvestmentsStorage.")]
    public string farmNpcName;

    [Header("Acquisition")]
    [Tooltip("If true, the property starts owned without needing a purchase offer.")]
    public bool ownedByDefault;
    [Tooltip("Stable Common-money base value. Orc-denominated properties convert this through the live Level 3 exchange rate when purchased.")]
    public int acquisitionCost;

    [Header("Tasks")]

    public List<FarmTaskSO> allTasks;

    [Tooltip("Market and trade catalog used to value automatic commodity sales.")]
    public RegionalMarketProfileSO productionMarketProfile;

    [Header("Production Management")]
    [Tooltip("Use for a property whose existing NPC already acts as manager.")]
    public bool productionManagementAvailableByDefault;
    public Sprite productionManagerPortrait;

    [Header("Processing and Customer Orders")]
    public bool singleProductionLine;

    [Header("Visual Progression")]

    [Tooltip("Sprites representing the farm at different upgrade levels")]
    public Sprite[] farmLevelSprites;

    [Tooltip("Live camera feed texture used by farm investment UI. Assign the RenderTexture produced by this property's camera.")]
    public RenderTexture farmLiveViewTexture;

    [Header("Base Values")]

    [Tooltip("Base nightly property yield before any task upgrades. Can be negative for upkeep costs.")]
    public int baseDailyEarned;

    [Tooltip("Legacy improved baseline. Kept for existing assets that still reference it.")]
    public int improvedBaseDailyEarned;

    [Header("Currency")]
    [Tooltip("Native currency for this property's yield, acquisition, and task costs. Existing properties default to Common.")]
    public MoneyType payoutCurrency;

    [Tooltip("If true, Orc-denominated property income and costs scale with the Level 3 inflation curve.")]
    public bool applyLevel3Inflation;

    [Tooltip("If true, Orc-denominated cashflows are tracked as nominal Orc value with Common-equivalent settlement outside Orc contexts.")]
    public bool applyCurrencyDevaluation;

    [Header("Physical Production")]
    [Tooltip("Goods produced by this property. Their local stock is represented by collectables in walkable areas.")]
    public List<PropertyProductionRecipe> productionRecipes = new List<PropertyProductionRecipe>();

    [Tooltip("All listed tasks must be completed to unlock the Buen Ojo production instructions. The tasks may be any ordinary farm tasks.")]
    public List<FarmTaskSO> productionManagementUnlockTasks = new List<FarmTaskSO>();

    public List<PropertySupplyContractOffer> supplyContractOffers = new List<PropertySupplyContractOffer>();

    /// <summary>
    /// Min(1) makes the inspector clamp entered values below 1 up to 1, so typing 0 stores 1;
    /// assignments made from code are not clamped. New assets start at 12.
    /// </summary>
    [Min(1)]
    public int ingredientCapacity = 12;

    public List<PropertyIngredientRoute> ingredientRoutes = new List<PropertyIngredientRoute>();

    public List<PropertyCustomerOrder> customerOrders = new List<PropertyCustomerOrder>();

    /// <summary>
    /// Range(0, 200) shows a slider that limits inspector input to 0 through 200, and new assets
    /// start at 100.
    /// </summary>
    [Range(0, 200)]
    [Tooltip("How much this property's nominal Orc cashflows keep up with inflation. 100 keeps pace; below 100 loses; above 100 overperforms.")]
    public int inflationPassThroughPercent = 100;
}
