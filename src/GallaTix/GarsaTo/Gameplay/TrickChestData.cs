/*
 * Serializable save record with one flag marking a trick chest as used.
 */
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct TrickChestData
    {
        public bool isUsedSaved;
    }
}
