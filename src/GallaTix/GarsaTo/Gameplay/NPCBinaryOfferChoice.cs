/*
 * Pick for a two-option NPC offer; None is value 0, so unset fields read as None.
 */
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum NPCBinaryOfferChoice
    {
        None,
        OptionA,
        OptionB
    }
}
