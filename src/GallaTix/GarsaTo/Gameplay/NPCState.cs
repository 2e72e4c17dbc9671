/*
 * NPC dialogue progress states; FirstDialoge is value 0, so it is the default.
 */
using UnityEngine;
using GallaTix.GarsaTo.Gameplay;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum NPCState
    {
        FirstDialoge,
        WaitingForItemsToComplete,
        StandBy
    }
}
