/*
 * Decides whether a defeated thing drops a power-up and which one. TrySpawnDrop first passes a
 * single baseDropChance gate, then picks one entry with a weighted roll in which each entry's
 * weight is scaled by its own chance. The chosen pickup is instantiated at the given position
 * under the given parent. The method returns true only when a pickup was actually spawned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [Serializable]
    public sealed class RoguelikeDropEntry
    {
        public RoguelikePowerupPickup pickupPrefab;
        [Range(0f, 1f)] public float chance = 0.10f;
        public int minWave = 1;
        public int weight = 1;
    }

    [CreateAssetMenu(fileName = "RoguelikeDropTable", menuName = "ScriptableObjects/Roguelike/Drop Table")]
    public sealed class RoguelikeDropTable : ScriptableObject
    {
        [SerializeField, Range(0f, 1f)] private float baseDropChance = 0.18f;
        [SerializeField] private List<RoguelikeDropEntry> entries = new List<RoguelikeDropEntry>();

        public bool TrySpawnDrop(Vector3 position, Transform parent, int wave)
        {
            // Random.value lies in [0, 1], so with 0.18 about 18% of calls continue past this
            // gate, and a chance of 1 always continues.
            if (UnityEngine.Random.value > baseDropChance)
            {
                return false;
            }

            RoguelikeDropEntry entry = PickEntry(wave);
            if (entry == null || entry.pickupPrefab == null)
            {
                return false;
            }

            Instantiate(entry.pickupPrefab, position, Quaternion.identity, parent);
            return true;
        }

        private RoguelikeDropEntry PickEntry(int wave)
        {
            int totalWeight = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                RoguelikeDropEntry entry = entries[i];
                if (IsAvailable(entry, wave))
                {
                    totalWeight += GetEffectiveWeight(entry);
                }
            }

            if (totalWeight <= 0)
            {
                return null;
            }

            // This is the same two-pass walk as the arena picks: rolls run 0..totalWeight-1 and
            // are consumed in list order by effective weight.
            int roll = UnityEngine.Random.Range(0, totalWeight);
            for (int i = 0; i < entries.Count; i++)
            {
                RoguelikeDropEntry entry = entries[i];
                if (!IsAvailable(entry, wave))
                {
                    continue;
                }

                roll -= GetEffectiveWeight(entry);
                if (roll < 0)
                {
                    return entry;
                }
            }

            return null;
        }

        private static bool IsAvailable(RoguelikeDropEntry entry, int wave)
        {
            // The check on effective weight drops entries whose chance is too small to round to a
            // positive weight.
            return entry != null
                && entry.pickupPrefab != null
                && entry.weight > 0
                && entry.minWave <= wave
                && GetEffectiveWeight(entry) > 0;
        }

        private static int GetEffectiveWeight(RoguelikeDropEntry entry)
        {
            // The per-entry chance is therefore a relative weight, not a separate roll: weight 2
            // with chance 0.1 gives 20, while weight 1 with chance 0.004 rounds to 0 and is
            // excluded.
            return Mathf.Max(0, Mathf.RoundToInt(entry.weight * Mathf.Clamp01(entry.chance) * 100f));
        }
    }
}
