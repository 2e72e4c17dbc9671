/// <summary>
/// Tile shapes for the pieces puzzle; Corner is value 0, so Empty is not the default.
/// </summary>
public enum PiecesPuzzleKind
{
    Corner,
    T_type,
    Line,
    Empty
}
