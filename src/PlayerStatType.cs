/*
 * Player stat kinds from Strength to DamageReduction; Strength is value 0.
 */
using UnityEngine;

public enum PlayerStatType
{
	Strength,
	Speed,
	MaxHealth,
	Armor,
	AttackSpeed,
	MaxMana,
	DamageReduction
}
