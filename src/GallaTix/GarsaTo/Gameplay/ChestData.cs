/*
 * Serializable save record with one flag marking a chest as used.
 */
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct ChestData
    {
        public bool isUsedSaved;
    }
}
