/*
 * Special-move marker on a chess move; Normal covers ordinary moves.
 */
namespace GallaTix.GarsaTo.Minigames.Chess
{
    public enum MoveFlag
    {
        Normal,
        DoublePawnPush,
        EnPassant,
        CastleKingSide,
        CastleQueenSide,
        Promotion
    }
}
