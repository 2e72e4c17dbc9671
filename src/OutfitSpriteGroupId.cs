/*
 * Groups outfit sprites by animation: locomotion, attack, slide, damage or death, and jump.
 */
using UnityEngine;

public enum OutfitSpriteGroupId
{
	Locomotion,
	Attack,
	Slide,
	DamageDead,
	Jump
}
