/*
 * Serializable entry pairing an enemy prefab with a non-negative weight.
 */
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [Serializable]
    public class TrickChestEnemyReward
    {
        public GameObject enemyPrefab;
        [Min(0)] public int weight = 1;
    }
}
