/*
 * Picks a loot prefab at random with weighted odds, so weights 1 and 3 give 25% and 75%.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public class LootEntry
    {
        public GameObject itemPrefab;
        public int weight = 1;
    }

    [CreateAssetMenu(fileName = "LootTable", menuName = "ScriptableObjects/Gameplay/LootTable")]
    public class LootTableSO : ScriptableObject
    {
        public LootEntry[] entries;

        public GameObject GetRandomLoot()
        {
            if (entries == null || entries.Length == 0) return null;

            int totalWeight = 0;
            foreach (var entry in entries)
            {
                totalWeight += entry.weight;
            }

            // Entries that are missing, empty, or whose weights sum to zero or less give null,
            // meaning no drop.
            if (totalWeight <= 0) return null;

            // The roll is in [0, total). With weights 1 and 3, a roll of 0 picks the first entry
            // and rolls 1 to 3 pick the second.
            int randomWeight = Random.Range(0, totalWeight);
            int currentWeight = 0;

            foreach (var entry in entries)
            {
                currentWeight += entry.weight;
                if (randomWeight < currentWeight)
                {
                    return entry.itemPrefab;
                }
            }

            // Reached only when no running sum goes above the roll.
            return entries[entries.Length - 1].itemPrefab; // Fallback
        }
    }
}
