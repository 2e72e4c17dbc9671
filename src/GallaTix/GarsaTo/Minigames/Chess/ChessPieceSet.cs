/*
 * Chess piece art set: Classic, which is value 0 and the default, or Orc.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public enum ChessPieceSet
    {
        Classic,
        Orc
    }
}
