/*
 * Chess piece kinds, with None as value 0, then Pawn through King.
 */
namespace GallaTix.GarsaTo.Minigames.Chess
{
    public enum PieceType { None, Pawn, Knight, Bishop, Rook, Queen, King }
}
