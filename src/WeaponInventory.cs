using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using System;
using UnityEngine;
using UnityEngine.Serialization;
using GallaTix.GarsaTo.Gameplay;

/// <summary>
/// A TopDownEngine inventory weapon that, on equip/use, writes this weapon's stats into whichever
/// combat backend the character is using, so the equipped weapon drives damage and attack cadence:
///
///  - PlayerStats characters: pushes the full profile (strength + damageVariance + critChance +
///    critMultiplier + attackSpeedMultiplier + combatAttackDelayMultiplier) onto PlayerStats.
///  - CharacterBattle characters: pushes damage + crit onto
///    CharacterBattle.ApplyWeaponCombatStats, attack availability spacing onto
///    CharacterBattle.SetCombatAttackAvailabilityDelayMultiplier, the damage range onto the
///    current weapon's melee weapons and (when available) attackSpeedMultiplier onto the
///    current weapon's TimeBetweenUses.
///
/// `strength` keeps the serialized data of the former `weaponDamage` field; the old name stays
/// as an [Obsolete] alias.
/// </summary>
public class WeaponInventory : InventoryWeapon
{
	[Header("Weapon Stats")]
	// Keeps asset values serialized under the old `weaponDamage` name.
	[FormerlySerializedAs("weaponDamage")]
	public float strength;

	[Min(0.01f)]
	public float attackSpeedMultiplier = 1f;

	[Tooltip("Scales CharacterBattle's minimum attack availability delay. A value of 0.45 turns a 1s base gate into 0.45s.")]
	[Min(0.01f)]
	public float combatAttackDelayMultiplier = 1f;

	[Header("Critical & Variance")]
	[Tooltip("Random damage spread around this weapon's strength (0.15 = +/-15%).")]
	[Range(0f, 1f)]
	public float damageVariance = 0.15f;

	[Tooltip("Chance for a hit with this weapon to be a critical strike.")]
	[Range(0f, 1f)]
	public float critChance = 0.15f;

	[Tooltip("Damage multiplier applied on a critical strike with this weapon.")]
	[Min(1f)]
	public float critMultiplier = 2f;

	/// <summary>
	/// The old `weaponDamage` name, kept as an alias for old callers only.
	/// Set / Get both forward to `strength`.
	/// </summary>
	[Obsolete("Use strength instead.")]
	public float weaponDamage { get { return strength; } set { strength = value; } }

	/// <summary>
	/// Using the item and equipping it both push the same stats, so either path leaves the
	/// character in a consistent state.
	/// </summary>
	public override bool Use(string playerID)
	{
		base.Use(playerID);
		return ApplyWeaponStats(playerID);
	}

	public override bool Equip(string playerID)
	{
		// Stats are applied even when the base equip fails, but the result reports success only if
		// both succeeded.
		var equipped = base.Equip(playerID);
		var applied = ApplyWeaponStats(playerID);
		return equipped && applied;
	}

	private bool ApplyWeaponStats(string playerID)
	{
		var owner = ResolveOwner(playerID);
		if (owner == null)
			return false;

		// PlayerStats takes priority: when present it receives the whole profile and
		// CharacterBattle is not touched.
		if (owner.TryGetComponent<PlayerStats>(out var playerStats))
		{
			playerStats.SetWeaponCombatProfile(
				strength,
				damageVariance,
				critChance,
				critMultiplier,
				attackSpeedMultiplier,
				combatAttackDelayMultiplier
			);
			return true;
		}

		// Without either combat backend nothing is written and the call reports failure.
		if (!owner.TryGetComponent<CharacterBattle>(out var characterBattle))
			return false;

		characterBattle.ApplyWeaponCombatStats(strength, damageVariance, critChance, critMultiplier);
		characterBattle.SetCombatAttackAvailabilityDelayMultiplier(combatAttackDelayMultiplier);
		ApplyDamageProfile(owner);
		ApplyAttackSpeed(owner);
		return true;
	}

	/// <summary>
	/// Owner lookup order: main inventory owner, equipment inventory owner, matching LevelManager
	/// player, then the first player.
	/// </summary>
	private GameObject ResolveOwner(string playerID)
	{
		var inventory = this.TargetInventory(playerID);
		if (inventory != null && inventory.Owner != null)
		{
			return inventory.Owner;
		}

		var equipmentInventory = this.TargetEquipmentInventory(playerID);
		if (equipmentInventory != null && equipmentInventory.Owner != null)
		{
			return equipmentInventory.Owner;
		}

		if (LevelManager.Instance == null || LevelManager.Instance.Players == null)
		{
			return null;
		}

		for (int i = 0; i < LevelManager.Instance.Players.Count; i++)
		{
			var candidate = LevelManager.Instance.Players[i];
			if (candidate != null && candidate.PlayerID == playerID)
			{
				return candidate.gameObject;
			}
		}

		return LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null
			? LevelManager.Instance.Players[0].gameObject
			: null;
	}

	private void ApplyAttackSpeed(GameObject owner)
	{
		// A non-positive multiplier is skipped, which keeps the division below from going by zero.
		if (owner == null || attackSpeedMultiplier <= 0f)
		{
			return;
		}

		var weapon = ResolveCurrentWeapon(owner);
		if (weapon == null)
		{
			return;
		}

		// Child weapons carry their own TimeBetweenUses, so every weapon under the
		// current one is scaled from its cached authored cadence.
		var weapons = weapon.GetComponentsInChildren<Weapon>(true);
		for (int i = 0; i < weapons.Length; i++)
		{
			if (weapons[i] == null)
			{
				continue;
			}

			// The first pass caches the authored cadence, so re-equipping or swapping weapons
			// scales from the original. Example: base 0.5s with multiplier 2 gives 0.25s every
			// time, not 0.125s on the second equip.
			var runtimeStats = weapons[i].GetComponent<WeaponAttackSpeedRuntimeStats>();
			if (runtimeStats == null)
			{
				runtimeStats = weapons[i].gameObject.AddComponent<WeaponAttackSpeedRuntimeStats>();
				runtimeStats.BaseTimeBetweenUses = weapons[i].TimeBetweenUses;
			}

			weapons[i].TimeBetweenUses = runtimeStats.BaseTimeBetweenUses / attackSpeedMultiplier;
		}
	}

	private void ApplyDamageProfile(GameObject owner)
	{
		var weapon = ResolveCurrentWeapon(owner);
		if (weapon == null)
		{
			return;
		}

		// Example: strength 10 and variance 0.15 give a range of 8.5 to 11.5. Min is floored at 0
		// and max never drops below min, so negative strength yields 0 to 0.
		var variance = Mathf.Clamp01(damageVariance);
		var minDamage = Mathf.Max(0f, strength * (1f - variance));
		var maxDamage = Mathf.Max(minDamage, strength * (1f + variance));
		// Includes inactive children so melee weapons that are switched off still get the range.
		var meleeWeapons = weapon.GetComponentsInChildren<MeleeWeapon>(true);
		for (int i = 0; i < meleeWeapons.Length; i++)
		{
			var meleeWeapon = meleeWeapons[i];
			if (meleeWeapon == null)
			{
				continue;
			}

			meleeWeapon.MinDamageCaused = minDamage;
			meleeWeapon.MaxDamageCaused = maxDamage;
		}
	}

	/// <summary>
	/// Returns null when there is no owner, no weapon handler, or no current weapon; callers then
	/// skip their step.
	/// </summary>
	private static Weapon ResolveCurrentWeapon(GameObject owner)
	{
		if (owner == null)
		{
			return null;
		}

		var weaponHandler = owner.GetComponent<CharacterHandleWeapon>();
		if (weaponHandler == null)
		{
			var character = owner.GetComponent<Character>();
			weaponHandler = character != null ? character.FindAbility<CharacterHandleWeapon>() : null;
		}

		return weaponHandler != null ? weaponHandler.CurrentWeapon : null;
	}
}
