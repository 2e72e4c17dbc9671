using System;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// Drives a game of chess: holds the board, applies validated moves,
    /// and reports the running result.
    /// </summary>
    public sealed class ChessMatch
    {
        /// <summary>
        /// The match owns this board; every change goes through TryMakeMove so the legal moves and
        /// repetition counts stay in step with it.
        /// </summary>
        private readonly Board _board;

        public event Action<Move> MoveMade;
        public event Action<GameResult> GameEnded;

        /// <summary>
        /// Reused list refilled after every move, so LegalMoves always reflects the current
        /// position.
        /// </summary>
        private readonly List<Move> _legalMoves = new(48);
        private readonly List<Move> _history = new();
        /// <summary>
        /// Counts how often each position key has occurred, the starting position included.
        /// </summary>
        private readonly Dictionary<string, int> _repetition = new();

        public ChessMatch(string fen = Board.StartPositionFen)
        {
            _board = new Board(fen);
            RefreshLegalMoves();
            // The starting position counts as its first occurrence for repetition.
            RecordRepetition();
            Result = MoveGenerator.GetGameResult(_board);
        }

        public Board Board => _board;
        public PieceColor SideToMove => _board.SideToMove;

        public GameResult Result { get; private set; }
        public bool IsOver => Result != GameResult.InProgress;

        /// <summary>Moves played so far, in order.</summary>
        public IReadOnlyList<Move> History => _history;

        /// <summary>Every legal move available to the side to move.</summary>
        public IReadOnlyList<Move> LegalMoves => _legalMoves;

        /// <summary>Legal moves whose origin is <paramref name="square"/> (e.g. a highlighted piece).</summary>
        public IEnumerable<Move> LegalMovesFrom(int square)
        {
            for (int i = 0; i < _legalMoves.Count; i++)
                if (_legalMoves[i].From == square)
                    yield return _legalMoves[i];
        }

        /// <summary>
        /// Apply <paramref name="move"/> if it is legal; records it and raises
        /// events. Returns false (and changes nothing) otherwise.
        /// </summary>
        public bool TryMakeMove(Move move)
        {
            // Rejects moves that are not in the current legal list and any move once the game is
            // over, leaving the state unchanged.
            if (IsOver || !_legalMoves.Contains(move)) return false;

            _board.MakeMove(move);
            _history.Add(move);
            RefreshLegalMoves();

            // Counting the position must come before UpdateResult, which uses the new count.
            int repeats = RecordRepetition();
            UpdateResult(repeats);

            MoveMade?.Invoke(move);
            // GameEnded is raised after MoveMade, so listeners see the final move before the
            // result.
            if (IsOver) GameEnded?.Invoke(Result);
            return true;
        }

        /// <summary>Apply a player-chosen move from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public bool TryMakeMove(int from, int to, PieceType promotion = PieceType.Queen)
        {
            for (int i = 0; i < _legalMoves.Count; i++)
            {
                var m = _legalMoves[i];
                if (m.From == from && m.To == to &&
                    (m.Flag != MoveFlag.Promotion || m.Promotion == promotion))
                {
                    return TryMakeMove(m);
                }
            }
            return false;
        }

        private void RefreshLegalMoves() => MoveGenerator.GenerateLegalMoves(_board, _legalMoves);

        private void UpdateResult(int repeats)
        {
            // A third occurrence of a position decides the draw before the checkmate and stalemate
            // checks run.
            if (repeats >= 3) { Result = GameResult.DrawRepetition; return; }
            Result = MoveGenerator.GetGameResult(_board);
        }

        private int RecordRepetition()
        {
            string key = RepetitionKey();
            _repetition.TryGetValue(key, out int count);
            count++;
            _repetition[key] = count;
            return count;
        }

        /// <summary>
        /// The key keeps the first four FEN fields (placement, side, castling, en passant) and
        /// drops both clocks, so positions repeat whatever the move counters say.
        /// </summary>
        private string RepetitionKey()
        {
            string fen = _board.GetFen();
            int end = fen.Length;
            int spaces = 0;
            for (int i = 0; i < fen.Length; i++)
            {
                if (fen[i] != ' ') continue;
                // The fourth space starts the half-move clock field.
                if (++spaces == 4) { end = i; break; }
            }
            return fen.Substring(0, end);
        }
    }
}
