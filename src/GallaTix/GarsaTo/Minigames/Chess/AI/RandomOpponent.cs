using System;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Minigames.Chess.AI
{
    /// <summary>
    /// Plays a uniformly random legal move. Useful as a sanity check for the host plumbing and
    /// as the floor every other opponent should beat.
    /// </summary>
    public sealed class RandomOpponent : IChessOpponent
    {
        private readonly System.Random _random;

        public string Name { get; }

        public RandomOpponent(int seed = 0, string name = "Random")
        {
            _random = seed == 0 ? new System.Random() : new System.Random(seed);
            Name = name;
        }

        public Move ChooseMove(Board board)
        {
            List<Move> legalMoves = MoveGenerator.GenerateLegalMoves(board);

            // Returns Move.None when there are no legal moves, the same as AlphaBetaOpponent.
            return legalMoves.Count == 0 ? Move.None : legalMoves[_random.Next(legalMoves.Count)];
        }
    }
}
