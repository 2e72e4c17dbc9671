/*
 * Serializable save record with one flag marking a destructible as destroyed.
 */
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct DestructibleData
    {
        public bool isDestroyed;
    }
}
