/*
 * Detail motion styles; None is value 0, so unset fields default to None.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum DetailAnimation
    {
        None,
        Rock,
        Jiggle,
        Bounce,
        Float,
        Pulse,
        Swing
    }
}
