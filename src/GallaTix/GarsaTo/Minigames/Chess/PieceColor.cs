/*
 * Side that owns a piece, with None as value 0 alongside White and Black.
 */
namespace GallaTix.GarsaTo.Minigames.Chess
{
    public enum PieceColor { None, White, Black }
}
