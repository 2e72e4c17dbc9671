/*
 * Serializable save record for a destructible: a destroyed flag plus its remaining health.
 */
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct HealthDestructibleData
    {
        public bool isDestroyed;
        public float currentHealth;
    }
}
