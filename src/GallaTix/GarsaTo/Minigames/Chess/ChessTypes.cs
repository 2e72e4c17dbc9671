/*
 * Defines the move value type, generates legal chess moves for a Board, judges game outcomes from
 * the position alone and counts move-tree nodes. Generation first collects pseudo-legal moves
 * piece by piece. It then plays each one with MakeMove, keeps it only if the mover's king is not
 * attacked, and undoes it, so the board is changed during the call and restored afterwards.
 * GetGameResult and Perft both build on that legal list, and Perft recurses with the same make and
 * unmake pairing.
 */
using System;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// An immutable value identified by origin, target, special-case flag and promotion type;
    /// equality compares all four, so moves with the same squares but different promotion pieces
    /// are distinct.
    /// </summary>
    [Serializable]
    public readonly struct Move : IEquatable<Move>
    {
        public readonly int From;
        public readonly int To;
        /// <summary>
        /// Tells MakeMove which extra work to do: capture beside the target, move a rook, promote,
        /// or set the en-passant square.
        /// </summary>
        public readonly MoveFlag Flag;
        /// <summary>
        /// Meaningful only with MoveFlag.Promotion; the generator gives every other move None.
        /// </summary>
        public readonly PieceType Promotion;

        public Move(int from, int to, MoveFlag flag = MoveFlag.Normal, PieceType promotion = PieceType.None)
        {
            From      = from;
            To        = to;
            Flag      = flag;
            Promotion = promotion;
        }

        /// <summary>A move is valid unless it is the null move.</summary>
        public bool IsValid => From != To || Flag != MoveFlag.Normal;

        /// <summary>The "no move" sentinel (a1 -> a1, normal).</summary>
        public static Move None => new(0, 0, MoveFlag.Normal, PieceType.None);

        public bool Equals(Move other)
            => From == other.From && To == other.To && Flag == other.Flag && Promotion == other.Promotion;

        public override bool Equals(object obj) => obj is Move m && Equals(m);

        /// <summary>
        /// Packs the fields into bit ranges: From in bits 0 to 5, To in 6 to 11, Flag from bit 12
        /// and Promotion from bit 16; e2e4 (12, 28) contributes 12 | 28&lt;&lt;6 = 1804 before the
        /// flag bits.
        /// </summary>
        public override int GetHashCode() => From | (To << 6) | ((int)Flag << 12) | ((int)Promotion << 16);

        /// <summary>Long-algebraic (UCI) string, e.g. "e2e4" or "e7e8q".</summary>
        public override string ToString()
        {
            // A normal move with equal squares, such as Move.None, prints as "0000".
            if (!IsValid) return "0000";

            string s = ChessNotation.SquareToString(From) + ChessNotation.SquareToString(To);
            // Only promotions get a suffix, so a pawn promoting to a knight on e8 prints e7e8n.
            if (Flag == MoveFlag.Promotion) s += ChessNotation.PromotionChar(Promotion);
            return s;
        }
    }

    public static class MoveGenerator
    {
        /// <summary>
        /// These are (file, rank) deltas: knights and kings jump once, while bishops and rooks
        /// repeat each delta until blocked.
        /// </summary>
        private static readonly int[,] KnightOffsets = { { 1, 2 }, { 2, 1 }, { 2, -1 }, { 1, -2 }, { -1, -2 }, { -2, -1 }, { -2, 1 }, { -1, 2 } };
        private static readonly int[,] KingOffsets   = { { 1, 0 }, { 1, 1 }, { 0, 1 }, { -1, 1 }, { -1, 0 }, { -1, -1 }, { 0, -1 }, { 1, -1 } };
        private static readonly int[,] BishopDirs    = { { 1, 1 }, { 1, -1 }, { -1, 1 }, { -1, -1 } };
        private static readonly int[,] RookDirs      = { { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 } };

        /// <summary>All legal moves for the side to move (allocating convenience overload).</summary>
        public static System.Collections.Generic.List<Move> GenerateLegalMoves(Board board)
        {
            // Allocates a new list on each call; the overload that takes an output list lets
            // callers reuse one.
            var list = new System.Collections.Generic.List<Move>(48);
            GenerateLegalMoves(board, list);
            return list;
        }

        /// <summary>Write all legal moves (cleared first) into <paramref name="output"/> to avoid per-frame allocation.</summary>
        public static void GenerateLegalMoves(Board board, System.Collections.Generic.List<Move> output)
        {
            // Old contents are discarded, so a reused list never mixes moves from two positions.
            output.Clear();

            // The pseudo-legal scratch list is allocated on every call, even when output is
            // reused.
            var pseudo = new System.Collections.Generic.List<Move>(48);
            GeneratePseudoLegal(board, pseudo);

            // Read before MakeMove, because MakeMove flips SideToMove and the check must apply to
            // the side that just moved.
            PieceColor mover = board.SideToMove;

            for (int i = 0; i < pseudo.Count; i++)
            {
                Move move = pseudo[i];

                // Pins, king steps into attack and en-passant discoveries are all caught by
                // testing the real resulting position, with no special rules.
                Board.Undo undo = board.MakeMove(move);
                int king = board.FindKing(mover);

                if (!board.IsSquareAttacked(king, mover.Opposite()))
                    output.Add(move);

                // Each MakeMove is paired with UnmakeMove, so the board is back in its input state
                // when the loop ends.
                board.UnmakeMove(move, undo);
            }
        }

        private static void GeneratePseudoLegal(Board board, System.Collections.Generic.List<Move> output)
        {
            PieceColor us = board.SideToMove;

            // Scanning squares from a1 to h8 fixes the order of the returned moves.
            for (int square = 0; square < 64; square++)
            {
                if (board.ColorAt(square) != us) continue;

                switch (board.TypeAt(square))
                {
                    case PieceType.Pawn: GeneratePawnMoves(board, square, us, output); break;
                    case PieceType.Knight: GenerateLeaperMoves(board, square, us, KnightOffsets, output); break;
                    case PieceType.Bishop: GenerateSliderMoves(board, square, us, BishopDirs, output); break;
                    case PieceType.Rook: GenerateSliderMoves(board, square, us, RookDirs, output); break;
                    case PieceType.Queen:
                        GenerateSliderMoves(board, square, us, BishopDirs, output);
                        GenerateSliderMoves(board, square, us, RookDirs, output);
                        break;
                    // Castling moves are produced only here, together with ordinary king steps.
                    case PieceType.King:
                        GenerateLeaperMoves(board, square, us, KingOffsets, output);
                        GenerateCastling(board, square, us, output);
                        break;
                }
            }
        }

        private static void GeneratePawnMoves(Board board, int from, PieceColor us, System.Collections.Generic.List<Move> output)
        {
            int file = ChessNotation.FileOf(from);
            int rank = ChessNotation.RankOf(from);

            // White pawns advance toward rank+1, black toward rank-1.
            int direction = us == PieceColor.White ? 1 : -1;
            // From rank 1 (white) or 6 (black) the two-step always stays on the board, so twoRank
            // needs no bounds check.
            int startRank = us == PieceColor.White ? 1 : 6;  // start rank for double-push eligibility
            int promoRank = us == PieceColor.White ? 7 : 0;  // rank that triggers promotion

            // ---- Forward push ----
            int oneRank = rank + direction;
            if (ChessNotation.InBounds(file, oneRank))
            {
                int oneSquare = ChessNotation.SquareOf(file, oneRank);
                if (board.IsEmpty(oneSquare))
                {
                    // A single push onto promoRank expands into four promotion moves in
                    // AddPawnMove.
                    AddPawnMove(from, oneSquare, oneRank == promoRank, MoveFlag.Normal, output);

                    // Double push from the starting rank (both one- and two-square squares empty)
                    int twoRank = rank + 2 * direction;
                    // The double push is tried only after the single step is found empty, which is
                    // how the square passed over is required to be clear.
                    if (rank == startRank)
                    {
                        int twoSquare = ChessNotation.SquareOf(file, twoRank);
                        if (board.IsEmpty(twoSquare))
                            output.Add(new Move(from, twoSquare, MoveFlag.DoublePawnPush));
                    }
                }
            }

            // ---- Diagonal captures (and en-passant) ----
            for (int df = -1; df <= 1; df += 2)
            {
                int f = file + df;
                // Captures use the same oneRank as pushes, and on the a or h file one diagonal
                // falls off the board and is skipped.
                if (!ChessNotation.InBounds(f, oneRank)) continue;
                int target = ChessNotation.SquareOf(f, oneRank);

                // Only enemy pieces can be captured, and a capture onto promoRank also becomes
                // four promotions.
                if (board.ColorAt(target) == us.Opposite()) {
                    AddPawnMove(from, target, oneRank == promoRank, MoveFlag.Normal, output);  // capture
                }
                else if (target == board.EnPassantSquare && board.EnPassantSquare >= 0) {
                    output.Add(new Move(from, target, MoveFlag.EnPassant));    // en passant
                }
            }
        }

        private static void AddPawnMove(int from, int to, bool isPromotion, MoveFlag normalFlag,
                                        System.Collections.Generic.List<Move> output)
        {
            if (isPromotion)
            {
                // Every promotion square yields queen, rook, bishop and knight, in that order.
                output.Add(new Move(from, to, MoveFlag.Promotion, PieceType.Queen));
                output.Add(new Move(from, to, MoveFlag.Promotion, PieceType.Rook));
                output.Add(new Move(from, to, MoveFlag.Promotion, PieceType.Bishop));
                output.Add(new Move(from, to, MoveFlag.Promotion, PieceType.Knight));
            }
            else
            {
                output.Add(new Move(from, to, normalFlag));
            }
        }

        private static void GenerateLeaperMoves(Board board, int from, PieceColor us, int[,] offsets,
                                                System.Collections.Generic.List<Move> output)
        {
            int file = ChessNotation.FileOf(from);
            int rank = ChessNotation.RankOf(from);
            int count = offsets.GetLength(0);

            for (int i = 0; i < count; i++)
            {
                int f = file + offsets[i, 0];
                int r = rank + offsets[i, 1];
                if (!ChessNotation.InBounds(f, r)) continue;

                int to = ChessNotation.SquareOf(f, r);
                // Empty squares and enemy pieces both accept the move; whether it captures depends
                // only on the target's occupant.
                if (board.ColorAt(to) == us) continue;  // can't land on own piece

                output.Add(new Move(from, to));
            }
        }

        private static void GenerateSliderMoves(Board board, int from, PieceColor us, int[,] dirs,
                                                System.Collections.Generic.List<Move> output)
        {
            int file = ChessNotation.FileOf(from);
            int rank = ChessNotation.RankOf(from);
            int count = dirs.GetLength(0);

            for (int i = 0; i < count; i++)
            {
                int f = file, r = rank;
                while (true)
                {
                    f += dirs[i, 0];
                    r += dirs[i, 1];
                    if (!ChessNotation.InBounds(f, r)) break;

                    int to = ChessNotation.SquareOf(f, r);
                    PieceColor occupant = board.ColorAt(to);

                    // An own piece ends the ray with no move, an enemy piece is added as a capture
                    // and then ends it, and empty squares let the slide continue.
                    if (occupant == us) break;                              // blocked by own piece

                    output.Add(new Move(from, to));

                    if (occupant != PieceColor.None) break;                 // captured enemy, stop sliding
                }
            }
        }

        private static void GenerateCastling(Board board, int kingSquare, PieceColor us,
                                             System.Collections.Generic.List<Move> output)
        {
            PieceColor enemy = us.Opposite();

            // Cannot castle while in check.
            if (board.IsSquareAttacked(kingSquare, enemy)) return;

            if (us == PieceColor.White)
            {
                // White king on e1 = square index 4.
                // Kingside: f1(5) and g1(6) must be empty and unattacked; king passes through f1, lands on g1.
                if ((board.CastlingRights & Board.CastleWhiteKing) != 0
                    && board.IsEmpty(5) && board.IsEmpty(6)
                    && !board.IsSquareAttacked(5, enemy) && !board.IsSquareAttacked(6, enemy))
                {
                    // Whether the rook is present is taken from the rights bits, which MakeMove
                    // clears when the king or a corner rook moves or a rook is captured on its
                    // corner.
                    output.Add(new Move(kingSquare, 6, MoveFlag.CastleKingSide));
                }

                // Queenside: d1(3), c1(2), b1(1) must be empty; d1 and c1 must be unattacked.
                // King passes: d1(3), c1(2). Lands: c1(2).
                if ((board.CastlingRights & Board.CastleWhiteQueen) != 0
                    && board.IsEmpty(3) && board.IsEmpty(2) && board.IsEmpty(1)
                    && !board.IsSquareAttacked(3, enemy) && !board.IsSquareAttacked(2, enemy))
                {
                    // b1 must be empty so the rook can pass, but it need not be unattacked because
                    // the king never crosses it.
                    output.Add(new Move(kingSquare, 2, MoveFlag.CastleQueenSide));
                }
            }
            else
            {
                // Black king on e8 = square index 60.
                // Kingside: f8(61) and g8(62); king passes through f8, lands on g8.
                if ((board.CastlingRights & Board.CastleBlackKing) != 0
                    && board.IsEmpty(61) && board.IsEmpty(62)
                    && !board.IsSquareAttacked(61, enemy) && !board.IsSquareAttacked(62, enemy))
                {
                    output.Add(new Move(kingSquare, 62, MoveFlag.CastleKingSide));
                }

                // Queenside: d8(59), c8(58), b8(57); king passes d8(59), c8(58); lands c8(58).
                if ((board.CastlingRights & Board.CastleBlackQueen) != 0
                    && board.IsEmpty(59) && board.IsEmpty(58) && board.IsEmpty(57)
                    && !board.IsSquareAttacked(59, enemy) && !board.IsSquareAttacked(58, enemy))
                {
                    // As on white's side, b8 (57) must be empty but may be attacked.
                    output.Add(new Move(kingSquare, 58, MoveFlag.CastleQueenSide));
                }
            }
        }

        /// <summary>
        /// Determine the outcome from the side to move's perspective.
        /// Repetition (needs history) and resign/timeout are tracked outside this method.
        /// </summary>
        public static GameResult GetGameResult(Board board)
        {
            // Full legal generation is needed because mate and stalemate both mean no legal moves,
            // and check decides which one applies.
            var moves = GenerateLegalMoves(board);

            if (moves.Count == 0)
            {
                return board.IsInCheck(board.SideToMove)
                    ? GameResult.Checkmate
                    : GameResult.Stalemate;
            }

            // 100 half-moves are fifty moves by each side with no capture or pawn move; checkmate
            // or stalemate wins over this because the no-moves test runs first.
            if (board.HalfmoveClock >= 100) return GameResult.DrawFiftyMove;
            if (HasInsufficientMaterial(board)) return GameResult.DrawInsufficientMaterial;

            return GameResult.InProgress;
        }

        private static bool HasInsufficientMaterial(Board board)
        {
            // Returns false at the first queen, rook or pawn; otherwise true when the kings have
            // at most one knight or bishop between them, so king and bishop against king is a
            // draw, but a knight on each side counts 2 and play continues.
            int minorPieces = 0;
            for (int s = 0; s < 64; s++)
            {
                var type = board.TypeAt(s);
                if (type == PieceType.None || type == PieceType.King) continue;
                if (type == PieceType.Knight || type == PieceType.Bishop) { minorPieces += 1; continue; }
                return false; // a queen, rook, or pawn is still on the board
            }
            return minorPieces <= 1; // at most one minor piece ends it
        }
    }

    public static class Perft
    {
        /// <summary>
        /// Counts leaf positions depth plies ahead; a depth of 0 or less counts the current
        /// position as one.
        /// </summary>
        public static long Count(Board board, int depth)
        {
            if (depth <= 0) return 1;

            var moves = MoveGenerator.GenerateLegalMoves(board);
            // At depth 1 the size of the legal list is the count, which saves a make and unmake
            // per move.
            if (depth == 1) return moves.Count;

            long nodes = 0;
            for (int i = 0; i < moves.Count; i++)
            {
                Board.Undo undo = board.MakeMove(moves[i]);
                nodes += Count(board, depth - 1);
                board.UnmakeMove(moves[i], undo);
            }
            return nodes;
        }

        /// <summary>
        /// Splits the total by root move, keyed by its UCI string; at depth 1 each value is 1
        /// because Count(board, 0) returns 1.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, long> Divide(Board board, int depth)
        {
            var results = new System.Collections.Generic.Dictionary<string, long>();
            var moves = MoveGenerator.GenerateLegalMoves(board);

            for (int i = 0; i < moves.Count; i++)
            {
                Board.Undo undo = board.MakeMove(moves[i]);
                results[moves[i].ToString()] = Count(board, depth - 1);
                board.UnmakeMove(moves[i], undo);
            }
            return results;
        }
    }
}
