/*
 * Turns a bird takeoff into an item drop. A loot profile picks a rarity pool by weight, picks one
 * of its prefabs uniformly, and spawns it near the origin from an item pool or by instantiation.
 * It then sets its pickup quantity to one and starts a drop bounce. Profiles are chosen per scene
 * by a profile set that matches level keys against the active scene name and falls back to a
 * default.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay
{
	/// <summary>
	/// Weighted rarity pool for birds. Pool order in the asset decides roll priority.
	/// </summary>
	[Serializable]
	public sealed class AmbientBirdRarityPool
	{
		public ItemRarity rarity = ItemRarity.Epic;
		/// <summary>
		/// A weight of zero removes the pool from rolls. Pools with no non-null prefab are skipped
		/// whatever their weight.
		/// </summary>
		[Min(0)] public int weight = 1;
		public GameObject[] itemPrefabs;
	}

	[CreateAssetMenu(fileName = "AmbientBirdLootProfile", menuName = "CashRPG/Ambient/Bird Loot Profile")]
	public sealed class AmbientBirdLootProfileSO : ScriptableObject
	{
		[SerializeField, Min(0f)] private float spawnRadius = 0.12f;
		[SerializeField, Min(0f)] private float minimumDropRadius = 0.45f;
		/// <summary>
		/// Both drop radii are passed to the bounce component along with the spread direction.
		/// </summary>
		[SerializeField, Min(0f)] private float maximumDropRadius = 0.85f;
		[SerializeField] private AmbientBirdRarityPool[] rarityPools;

		public void DropRandomItem(Vector3 origin)
		{
			AmbientBirdRarityPool pool = RollRarityPool();
			if (pool == null)
			{
				return;
			}

			GameObject itemPrefab = RollPrefab(pool.itemPrefabs);
			if (itemPrefab == null)
			{
				return;
			}

			// One direction serves both the small spawn offset and the bounce.
			Vector2 spread = UnityEngine.Random.insideUnitCircle.normalized;
			if (spread == Vector2.zero)
			{
				spread = Vector2.right;
			}

			Vector3 position = origin + (Vector3)(spread * UnityEngine.Random.Range(0f, spawnRadius));
			GameObject instance;
			// Prefabs with a PickableItem go through the shared drop pool when one exists.
			// Otherwise a fresh instance is created and given the prefab's scale.
			if (itemPrefab.TryGetComponent<PickableItem>(out PickableItem pickable) && ItemDropPool.Instance != null)
			{
				instance = ItemDropPool.Instance.Get(
					pickable.gameObject,
					position,
					pickable.transform.rotation);
			}
			else
			{
				instance = Instantiate(
					itemPrefab,
					position,
					itemPrefab.transform.rotation);
				instance.transform.localScale = itemPrefab.transform.localScale;
			}

			// If no instance was obtained, nothing further is set up.
			if (instance == null)
			{
				return;
			}

			ItemPicker[] pickers = instance.GetComponents<ItemPicker>();
			for (int i = 0; i < pickers.Length; i++)
			{
				// Every picker on the item is set to hand out exactly one unit, whatever the
				// prefab holds.
				pickers[i].Quantity = 1;
				pickers[i].RemainingQuantity = 1;
			}

			LootDropBounce bounce = instance.GetComponent<LootDropBounce>();
			// The bounce component is added when missing, so prefabs without it still bounce.
			if (bounce == null)
			{
				bounce = instance.AddComponent<LootDropBounce>();
			}

			bounce.PlayDrop(spread, minimumDropRadius, maximumDropRadius);
		}

		private AmbientBirdRarityPool RollRarityPool()
		{
			if (rarityPools == null || rarityPools.Length == 0)
			{
				return null;
			}

			// Both passes apply the same skip rule, so the roll lines up with the summed weights.
			// Example: valid weights 5, 3 and 2 give a roll from 0 to 9. A roll of 6 leaves 1
			// after the first pool and -2 after the second, which selects the second.
			int totalWeight = 0;
			for (int i = 0; i < rarityPools.Length; i++)
			{
				if (rarityPools[i] != null && HasPrefab(rarityPools[i].itemPrefabs))
				{
					totalWeight += Mathf.Max(0, rarityPools[i].weight);
				}
			}

			if (totalWeight <= 0)
			{
				return null;
			}

			int roll = UnityEngine.Random.Range(0, totalWeight);
			for (int i = 0; i < rarityPools.Length; i++)
			{
				AmbientBirdRarityPool pool = rarityPools[i];
				if (pool == null || !HasPrefab(pool.itemPrefabs))
				{
					continue;
				}

				roll -= Mathf.Max(0, pool.weight);
				if (roll < 0)
				{
					return pool;
				}
			}

			return null;
		}

		private static GameObject RollPrefab(GameObject[] prefabs)
		{
			if (prefabs == null || prefabs.Length == 0)
			{
				return null;
			}

			// Counts non-null entries so the roll picks only among real prefabs. Example: with [A,
			// null, B] and a roll of 1, A is skipped (the roll becomes 0), null is skipped, and B
			// is returned.
			int validCount = 0;
			for (int i = 0; i < prefabs.Length; i++)
			{
				if (prefabs[i] != null) validCount++;
			}

			if (validCount == 0)
			{
				return null;
			}

			int roll = UnityEngine.Random.Range(0, validCount);
			for (int i = 0; i < prefabs.Length; i++)
			{
				if (prefabs[i] == null)
				{
					continue;
				}

				if (roll-- == 0)
				{
					return prefabs[i];
				}
			}

			return null;
		}

		private static bool HasPrefab(GameObject[] prefabs)
		{
			if (prefabs == null)
			{
				return false;
			}

			for (int i = 0; i < prefabs.Length; i++)
			{
				if (prefabs[i] != null)
				{
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Maps a level key, matched against the active scene name, to a loot profile.
	/// </summary>
	[Serializable]
	public sealed class AmbientBirdLevelLootEntry
	{
		public string levelKey;
		public AmbientBirdLootProfileSO profile;
	}

	[CreateAssetMenu(fileName = "AmbientBirdLootProfileSet", menuName = "CashRPG/Ambient/Bird Loot Profile Set")]
	public sealed class AmbientBirdLootProfileSetSO : ScriptableObject
	{
		[SerializeField] private AmbientBirdLootProfileSO fallbackProfile;
		[SerializeField] private AmbientBirdLevelLootEntry[] levelProfiles;

		public AmbientBirdLootProfileSO ResolveForActiveScene()
		{
			Scene scene = SceneManager.GetActiveScene();
			return Resolve(scene.name);
		}

		public AmbientBirdLootProfileSO Resolve(string sceneName)
		{
			// Matching is a case-insensitive substring test after removing spaces, underscores and
			// hyphens, and the first matching entry wins. Example: scene 'Level_02 Market' becomes
			// 'Level02Market', which contains key 'level-02' normalized to 'level02'.
			string normalizedScene = Normalize(sceneName);
			if (levelProfiles != null)
			{
				for (int i = 0; i < levelProfiles.Length; i++)
				{
					AmbientBirdLevelLootEntry entry = levelProfiles[i];
					// Entries without a profile or a key are ignored.
					if (entry == null || entry.profile == null || string.IsNullOrWhiteSpace(entry.levelKey))
					{
						continue;
					}

					if (normalizedScene.IndexOf(Normalize(entry.levelKey), StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return entry.profile;
					}
				}
			}

			// Also returned when no entries are set. It may itself be null, which leaves the flock
			// without loot.
			return fallbackProfile;
		}

		private static string Normalize(string value)
		{
			// Null or blank input becomes an empty string, so callers never get null.
			if (string.IsNullOrWhiteSpace(value))
			{
				return string.Empty;
			}

			return value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
		}
	}
}
