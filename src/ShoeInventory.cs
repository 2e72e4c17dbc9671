/*
 * Shoe inventory item whose Use applies its run speed, run permission and run animation speed to a
 * player. Use finds the target inventory and takes its owner. Failing that, it takes the player
 * whose ID matches, or else the first player. ApplyTo then writes the values onto that player's
 * CharacterRun ability and onto its PlayerRunAnimationSpeedController, if it has one.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;
using MoreMountains.InventoryEngine;

[CreateAssetMenu(fileName = "ShoeInventory", menuName = "MoreMountains/InventoryEngine/Shoes", order = 6)]
public class ShoeInventory : InventoryItem
{
	[Header("Running")]
	[Min(1)]
	public int shoeLevel = 1;

	[Min(0)]
	public float runSpeed = 10f;

	[Min(0)]
	public float runAnimationSpeedMultiplier = 1f;

	public override bool Use(string playerID)
	{
		// The base result is ignored; success depends only on finding the inventory and a run
		// ability.
		base.Use(playerID);

		Inventory playerInventory = TargetInventory(playerID);
		if (playerInventory == null)
		{
			return false;
		}

		GameObject resolvedPlayer = playerInventory.Owner != null ? playerInventory.Owner : ResolvePlayer(playerID);
		if (resolvedPlayer != null)
		{
			// The inventory may not have its owner wired yet, so bind it to the resolved player.
			playerInventory.SetOwner(resolvedPlayer);
		}
		return ApplyTo(resolvedPlayer);
	}

	public bool ApplyTo(GameObject player)
	{
		if (player == null)
		{
			return false;
		}

		CharacterRun characterRun = player.GetComponent<CharacterRun>();
		if (characterRun == null)
		{
			Character character = player.GetComponent<Character>();
			// Falls back to the Character's ability lookup when CharacterRun is not on the root
			// object.
			characterRun = character != null ? character.FindAbility<CharacterRun>() : null;
		}

		if (characterRun == null)
		{
			return false;
		}

		characterRun.RunSpeed = runSpeed;
		// The run ability is only permitted for a positive shoe level.
		characterRun.AbilityPermitted = shoeLevel > 0;

		PlayerRunAnimationSpeedController animationSpeed = player.GetComponent<PlayerRunAnimationSpeedController>();
		if (animationSpeed != null)
		{
			animationSpeed.SetRunAnimationSpeed(runAnimationSpeedMultiplier);
		}

		return true;
	}

	private GameObject ResolvePlayer(string playerID)
	{
		if (LevelManager.Instance == null || LevelManager.Instance.Players == null)
		{
			return null;
		}

		for (int i = 0; i < LevelManager.Instance.Players.Count; i++)
		{
			Character candidate = LevelManager.Instance.Players[i];
			if (candidate != null && candidate.PlayerID == playerID)
			{
				return candidate.gameObject;
			}
		}

		// With no ID match, the first player is used if it exists.
		return LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null
			? LevelManager.Instance.Players[0].gameObject
			: null;
	}
}
