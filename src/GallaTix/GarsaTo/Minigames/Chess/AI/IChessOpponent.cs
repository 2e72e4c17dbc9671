namespace GallaTix.GarsaTo.Minigames.Chess.AI
{
    /// <summary>
    /// Pluggable opponent used by ChessManager - swap difficulty without changing the rules/UI.
    /// </summary>
    public interface IChessOpponent
    {
        string Name { get; }

        /// <summary>
        /// The board is passed on each call, so opponents need not keep their own.
        /// </summary>
        Move ChooseMove(Board board);
    }
}
