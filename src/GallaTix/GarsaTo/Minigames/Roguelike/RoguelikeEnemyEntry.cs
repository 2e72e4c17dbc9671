/*
 * Serializable inspector rows for enemy spawns, destructible spawns and wave milestones. From
 * these rows the arena controller itself reads only prefab, budgetCost (charged as at least 1) and
 * the health and speed multipliers (each floored at 0.01).
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [System.Serializable]
    public sealed class RoguelikeEnemyEntry
    {
        public GameObject prefab;
        public int minWave = 1;
        public int weight = 1;
        public int budgetCost = 1;
        public int maxSimultaneous = 99;
        public float healthMultiplier = 1f;
        public float speedMultiplier = 1f;
    }

    [System.Serializable]
    public sealed class RoguelikeDestructibleEntry
    {
        public GameObject prefab;
        public int minWave = 1;
        public int weight = 1;
        public int maxPerWave = 2;
    }

    [System.Serializable]
    public sealed class RoguelikeWaveMilestone
    {
        public int wave = 1;
        public int additionalBudget = 0;
        public int additionalDestructibles = 0;
        public float budgetMultiplier = 1f;
        public float enemyHealthMultiplier = 1f;
        public float enemySpeedMultiplier = 1f;
    }
}
