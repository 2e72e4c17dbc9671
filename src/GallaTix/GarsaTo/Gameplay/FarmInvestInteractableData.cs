/*
 * Serializable save record with one flag for whether the farm investment interactable is
 * activated.
 */
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct FarmInvestInteractableData
    {
        public bool isActivated;
    }
}
