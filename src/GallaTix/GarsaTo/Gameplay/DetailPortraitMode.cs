/*
 * Two portrait modes; Custom is value 0, so it is the default.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum DetailPortraitMode
    {
        Custom,
        CashGender
    }
}
