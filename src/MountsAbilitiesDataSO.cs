/*
 * Defines an asset listing mount abilities, which is created from the Unity asset menu.
 */
using System;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

[CreateAssetMenu(fileName = "MountAbility", menuName = "ScriptableObjects/Mounts/Abilities")]
public class MountsAbilitiesDataSO : ScriptableObject {
    public List<MountsAbilitiesData> abilitiesData;
}

[Serializable]
public class MountsAbilitiesData {
    /// <summary>
    /// Name passed to Character.FindAbilityByString by MountsInventory to locate the ability.
    /// </summary>
    public string ability;
    public CharacterAbility characterAbility;
}
