/*
 * Chess game outcome: InProgress while the game continues, otherwise checkmate, stalemate or a
 * kind of draw.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public enum GameResult
    {
        InProgress,
        Checkmate,
        Stalemate,
        DrawFiftyMove,
        DrawInsufficientMaterial,
        DrawRepetition
    }
}
