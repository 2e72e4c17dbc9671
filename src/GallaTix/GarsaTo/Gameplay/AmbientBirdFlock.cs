/*
 * Spawns a random number of birds at spaced positions inside a rectangle centered on this object,
 * parents them here, and initializes each one with its spawn point as home. The flock keeps a list
 * of its birds, so one call to Scare sends every surviving member off. Each bird that takes off
 * calls back for its own loot roll against the profile resolved in Start. Birds destroy themselves
 * after flying away, leaving null entries that are pruned before the list is read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
	/// <summary>
	/// Spawns a small random pigeon group inside a level-authored rectangle.
	/// Coming near any pigeon makes the whole flock take off.
	/// </summary>
	[DisallowMultipleComponent]
	[AddComponentMenu("CashRPG/Ambient/Ambient Bird Flock")]
	public sealed class AmbientBirdFlock : MonoBehaviour
	{
		[Header("Flock")]
		[SerializeField] private AmbientBird birdPrefab;
		[SerializeField, Min(1)] private int minimumBirds = 2;
		[SerializeField, Min(1)] private int maximumBirds = 6;
		[SerializeField] private Vector2 flockArea = new(3.5f, 2.25f);
		[SerializeField, Min(0.05f)] private float minimumSpacing = 0.45f;
		[SerializeField, Min(0.1f)] private float individualRoamRadius = 1.35f;
		[SerializeField] private Vector2 scaleRange = new(0.88f, 1.08f);

		[Header("Loot")]
		[SerializeField] private AmbientBirdLootProfileSO lootProfileOverride;
		[SerializeField] private AmbientBirdLootProfileSetSO levelLootProfiles;
		[SerializeField, Range(0f, 1f)] private float itemDropChancePerBird = 0.08f;

		/// <summary>
		/// Resolved once in Start, before spawning. The per-level set is consulted only when no
		/// override is assigned.
		/// </summary>
		private AmbientBirdLootProfileSO _resolvedLootProfile;
		private readonly List<AmbientBird> _birds = new();
		private readonly List<Vector2> _spawnOffsets = new();
		private bool _scared;

		/// <summary>
		/// Prunes first because birds destroy themselves after flying away.
		/// </summary>
		public int ActiveBirdCount { get { PruneBirds(); return _birds.Count; } }

		private void Start()
		{
			_resolvedLootProfile = lootProfileOverride != null
				? lootProfileOverride
				: levelLootProfiles?.ResolveForActiveScene();

			SpawnFlock();
		}

		public void Scare(Vector3 playerPosition)
		{
			// A flock can be scared only once, because the flag is never reset.
			if (_scared)
			{
				return;
			}

			_scared = true;
			PruneBirds();
			for (int i = 0; i < _birds.Count; i++)
			{
				_birds[i].FlyAwayFrom(playerPosition);
			}
		}

		public void TryDropItem(Vector3 origin)
		{
			// Each bird rolls separately, so five birds at 0.08 drop 0.4 items on average.
			if (_resolvedLootProfile == null || Random.value >= itemDropChancePerBird)
			{
				return;
			}

			_resolvedLootProfile.DropRandomItem(origin);
		}

		private void SpawnFlock()
		{
			if (birdPrefab == null)
			{
				Debug.LogWarning($"[{nameof(AmbientBirdFlock)}] No bird prefab is assigned on '{name}'.", this);
				return;
			}

			// Out-of-order bounds are accepted: min 6 and max 2 behave like 2 to 6. The integer
			// Random.Range excludes its upper bound, hence the +1.
			int minimum = Mathf.Max(1, Mathf.Min(minimumBirds, maximumBirds));
			int maximum = Mathf.Max(minimum, Mathf.Max(minimumBirds, maximumBirds));
			int count = Random.Range(minimum, maximum + 1);

			_spawnOffsets.Clear();
			for (int i = 0; i < count; i++)
			{
				Vector2 localOffset = ChooseSpawnOffset();
				_spawnOffsets.Add(localOffset);

				// Home is stored as this world position, so the roam circle stays where the bird
				// spawned.
				Vector3 spawnPosition = transform.position + (Vector3)localOffset;
				AmbientBird bird = Instantiate(birdPrefab, spawnPosition, Quaternion.identity, transform);
				bird.name = $"Pigeon_{i + 1:00}";

				float scale = Random.Range(Mathf.Min(scaleRange.x, scaleRange.y), Mathf.Max(scaleRange.x, scaleRange.y));
				// The random size variation multiplies the prefab's own scale.
				bird.transform.localScale = birdPrefab.transform.localScale * Mathf.Max(0.1f, scale);
				bird.Initialize(this, spawnPosition, individualRoamRadius);
				_birds.Add(bird);
			}
		}

		private Vector2 ChooseSpawnOffset()
		{
			Vector2 half = new Vector2(Mathf.Abs(flockArea.x), Mathf.Abs(flockArea.y)) * 0.5f;
			Vector2 candidate = Vector2.zero;
			float minimumSpacingSquared = minimumSpacing * minimumSpacing;

			// Rejection sampling with 16 tries per bird. Candidates are checked only against birds
			// already placed in this spawn.
			for (int attempt = 0; attempt < 16; attempt++)
			{
				candidate = new Vector2(Random.Range(-half.x, half.x), Random.Range(-half.y, half.y));
				bool tooClose = false;
				for (int i = 0; i < _spawnOffsets.Count; i++)
				{
					if ((_spawnOffsets[i] - candidate).sqrMagnitude < minimumSpacingSquared)
					{
						tooClose = true;
						break;
					}
				}

				if (!tooClose)
				{
					return candidate;
				}
			}

			// After the attempt budget, retain a valid in-bounds position. Small
			// authored areas can make perfect spacing impossible without failing.
			return candidate;
		}

		private void PruneBirds()
		{
			// Iterates backwards so RemoveAt does not skip entries. Unity's null check also
			// catches destroyed birds.
			for (int i = _birds.Count - 1; i >= 0; i--)
			{
				if (_birds[i] == null)
				{
					_birds.RemoveAt(i);
				}
			}
		}

		private void OnDrawGizmosSelected()
		{
			Gizmos.color = new Color(0.85f, 0.85f, 0.25f, 0.65f);
			// Draws the same centered rectangle that ChooseSpawnOffset samples from.
			Gizmos.DrawWireCube(transform.position, new Vector3(Mathf.Abs(flockArea.x), Mathf.Abs(flockArea.y), 0f));
		}
	}
}
