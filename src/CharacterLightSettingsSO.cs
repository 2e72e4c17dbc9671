/*
 * Keeps the oil lamp's tuning in one asset instead of on each character. It only holds values and
 * checks none of them, so keeping minLightValue below limitToRechargeFuel and maxLightValue is up
 * to whoever edits it.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;

/// <summary>
/// Oil lamp settings read by CharacterLighting: the lamp and oil items, the fuel range and rates,
/// and the light radius at full fuel.
/// </summary>
[CreateAssetMenu(fileName = "CharacterLightSettings", menuName = "ScriptableObjects/Character/Light Settings")]
public class CharacterLightSettingsSO : ScriptableObject
{
    [Header("Items")]
    [Tooltip("Lamp item; its equipment inventory is where an equipped lamp sits.")]
    public InventoryItem lightItem;
    [Tooltip("Oil item; one is consumed to equip or refill the lamp.")]
    public InventoryItem oilFuelItem;

    [Header("Fuel")]
    [Tooltip("Full fuel; fuel is also the light intensity, so it is on that scale.")]
    public float maxLightValue = 1f;
    /// <summary>
    /// Empty-tank fuel; with the defaults of 0 and 1, the recharge threshold of 0.25 sits a quarter
    /// of the way up the range.
    /// </summary>
    public float minLightValue = 0f;
    [Tooltip("Fuel at or below which a manual recharge is allowed.")]
    public float limitToRechargeFuel = 0.25f;
    [Tooltip("Fuel burnt per second while lit.")]
    public float dropValueMultiplier = 0.005f;
    [Tooltip("Fuel added per second while recharging.")]
    public float addValueMultiplier = 0.5f;
    [Tooltip("Seconds between equipping the lamp and its first fill.")]
    public float timeEquipingLight = 1f;

    [Header("Light")]
    [Tooltip("Inner radius of the lamp light at full fuel; it shrinks in proportion to the fuel.")]
    public float maxInnerRadius = 1f;
}
