/*
 * Serializable save record holding one flag for whether this lockable interactable is unlocked.
 */
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public struct LockUnlockInteractableData
    {
        public bool isUnlocked;
    }
}
