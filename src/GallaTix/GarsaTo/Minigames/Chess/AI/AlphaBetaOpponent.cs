using System;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Minigames.Chess.AI
{
    /// <summary>
    /// Negamax search with alpha-beta pruning, configurable so the same class drives every
    /// bot difficulty. The expert preset is the strongest.
    /// </summary>
    public sealed class AlphaBetaOpponent : IChessOpponent
    {
        private const int Infinity = 1000000;

        private readonly OpponentSettings _settings;
        private readonly System.Random _random;

        public string Name { get; }

        public AlphaBetaOpponent(OpponentSettings settings, string name = "Chess AI")
        {
            _settings = settings.Sanitized();
            _random = _settings.Seed == 0 ? new System.Random() : new System.Random(_settings.Seed);
            Name = name;
        }

        public Move ChooseMove(Board board)
        {
            List<Move> legalMoves = MoveGenerator.GenerateLegalMoves(board);

            if (legalMoves.Count == 0)
            {
                return Move.None;
            }

            if (legalMoves.Count == 1)
            {
                return legalMoves[0];
            }

            // A blunder skips the search entirely and picks uniformly among all legal moves,
            // including obviously losing ones.
            if (_settings.BlunderChance > 0f && _random.NextDouble() < _settings.BlunderChance)
            {
                return legalMoves[_random.Next(legalMoves.Count)];
            }

            OrderMoves(board, legalMoves);

            // Only moves with a score at or above best minus the margin become candidates, so best
            // always qualifies and the candidate list is never empty.
            int best = -Infinity;
            int[] scores = new int[legalMoves.Count];

            for (int i = 0; i < legalMoves.Count; i++)
            {
                // Once a best score exists, later moves are searched with a narrow window that
                // only has to tell whether they reach the candidate band (best - margin).
                // Moves that cannot reach it then fail low almost immediately, which prunes far
                // more than a full-window search of every root move.
                int childWindow = i == 0
                    ? -Infinity
                    : (int)Math.Max(-Infinity,
                        (long)best - _settings.CandidateMarginCentipawns - 1L);

                Board.Undo undo = board.MakeMove(legalMoves[i]);
                // The root searches only at SearchDepth - 1 because the root move itself already
                // used one ply; scores are negated back to the root side's point of view.
                scores[i] = -Negamax(board, _settings.SearchDepth - 1, -Infinity, -childWindow, 1);
                board.UnmakeMove(legalMoves[i], undo);

                if (scores[i] > best)
                {
                    best = scores[i];
                }
            }

            List<Move> candidates = new List<Move>();

            for (int i = 0; i < legalMoves.Count; i++)
            {
                // Moves that failed low against the narrow window hold an upper bound, not an
                // exact score, but that bound already lies below the band, so leaving them out is
                // still correct.
                if (scores[i] >= (long)best - _settings.CandidateMarginCentipawns)
                {
                    candidates.Add(legalMoves[i]);
                }
            }

            // With margin 0 this picks only among moves that are exactly tied for best.
            return candidates[_random.Next(candidates.Count)];
        }

        private int Negamax(Board board, int depth, int alpha, int beta, int ply)
        {
            List<Move> legalMoves = MoveGenerator.GenerateLegalMoves(board);

            // Terminal positions are checked before the depth test so a mate or stalemate at the
            // horizon is never scored by the static evaluation.
            if (legalMoves.Count == 0)
            {
                // Mate scores -30000 plus ply, so a nearer mate scores worse for the side being
                // mated; this makes the search prefer faster mates and slower losses. A stalemate
                // scores 0.
                return board.IsInCheck(board.SideToMove) ? -30000 + ply : 0;
            }

            if (depth <= 0)
            {
                return EvaluateLeaf(board);
            }

            OrderMoves(board, legalMoves);

            int best = -Infinity;

            for (int i = 0; i < legalMoves.Count; i++)
            {
                Board.Undo undo = board.MakeMove(legalMoves[i]);
                int score = -Negamax(board, depth - 1, -beta, -alpha, ply + 1);
                board.UnmakeMove(legalMoves[i], undo);

                if (score > best)
                {
                    best = score;
                }

                if (best > alpha)
                {
                    alpha = best;
                }

                // Fail-soft cutoff: best can be returned even when it lies outside the alpha-beta
                // window.
                if (alpha >= beta)
                {
                    break;
                }
            }

            return best;
        }

        /// <summary>
        /// Adds uniformly random noise to every leaf evaluation. Small noise makes the bot
        /// prefer roughly equal moves and stop playing a single memorised line; large noise on
        /// the easier presets is what produces the occasional mistakes.
        /// </summary>
        private int EvaluateLeaf(Board board)
        {
            int score = Evaluation.Evaluate(board);

            if (_settings.EvalNoiseCentipawns > 0)
            {
                int noise = _settings.EvalNoiseCentipawns;
                // Random.Next has an exclusive upper bound, hence noise + 1; a noise of 120 gives
                // values from -120 to 120 inclusive.
                score += _random.Next(-noise, noise + 1);
            }

            return score;
        }

        private static void OrderMoves(Board board, List<Move> moves)
        {
            // Sorts in descending order of score. Capture scores start at 1000, so every capture
            // comes before any quiet move.
            moves.Sort((a, b) => MoveOrderScore(board, b).CompareTo(MoveOrderScore(board, a)));
        }

        /// <summary>
        /// MVV-LVA: winning captures (big victim, small attacker) are searched first, then
        /// promotions. Strong ordering is what lets alpha-beta cut off more subtrees.
        /// </summary>
        private static int MoveOrderScore(Board board, Move move)
        {
            int score = 0;
            // En passant lands on an empty square, so the victim pawn is implied by the flag
            // rather than read from the destination.
            PieceType victim = move.Flag == MoveFlag.EnPassant
                ? PieceType.Pawn
                : board.TypeAt(move.To);

            if (victim != PieceType.None)
            {
                PieceType attacker = board.TypeAt(move.From);
                // Example, assuming a pawn value of 100 and a queen value of 900: pawn takes queen
                // scores 1000 + 9000 - 100 = 9900.
                score += 1000 + Evaluation.PieceValue(victim) * 10 - Evaluation.PieceValue(attacker);
            }

            if (move.Flag == MoveFlag.Promotion)
            {
                score += Evaluation.PieceValue(move.Promotion);
            }

            return score;
        }
    }

    /// <summary>
    /// Difficulty knobs for AlphaBetaOpponent.
    /// </summary>
    public struct OpponentSettings
    {
        /// <summary>Negamax depth in plies. One ply is one half-move.</summary>
        public int SearchDepth;

        /// <summary>Chance (0..1) of playing a uniformly random legal move.</summary>
        public float BlunderChance;

        /// <summary>
        /// Half-width of the uniform noise added to each leaf evaluation, in centipawns; 0 disables
        /// it.
        /// </summary>
        public int EvalNoiseCentipawns;

        /// <summary>Moves within this many centipawns of the best are chosen between at random.</summary>
        public int CandidateMarginCentipawns;

        /// <summary>0 seeds from the system clock, otherwise the bot is reproducible.</summary>
        public int Seed;

        /// <summary>Easiest preset: shallow search, frequent blunders, noisy eval.</summary>
        public static OpponentSettings Beginner => new OpponentSettings
        {
            SearchDepth = 1,
            BlunderChance = 0.35f,
            EvalNoiseCentipawns = 120,
            CandidateMarginCentipawns = 150,
            Seed = 0
        };

        /// <summary>Occasional small mistakes with a moderate search depth.</summary>
        public static OpponentSettings Intermediate => new OpponentSettings
        {
            SearchDepth = 3,
            BlunderChance = 0.08f,
            EvalNoiseCentipawns = 40,
            CandidateMarginCentipawns = 40,
            Seed = 0
        };

        /// <summary>Strongest preset: no blunders, deep search, no evaluation noise.</summary>
        public static OpponentSettings Expert => new OpponentSettings
        {
            SearchDepth = 5,
            BlunderChance = 0f,
            EvalNoiseCentipawns = 0,
            CandidateMarginCentipawns = 0,
            Seed = 0
        };

        /// <summary>
        /// Clamps depth to 1..6 and BlunderChance to 0..1, and raises negative noise and margin to
        /// 0. Seed is left unchanged.
        /// </summary>
        public OpponentSettings Sanitized()
        {
            OpponentSettings result = this;

            if (result.SearchDepth < 1)
            {
                result.SearchDepth = 1;
            }
            if (result.SearchDepth > 6)
            {
                result.SearchDepth = 6;
            }

            if (result.BlunderChance < 0f)
            {
                result.BlunderChance = 0f;
            }
            if (result.BlunderChance > 1f)
            {
                result.BlunderChance = 1f;
            }

            if (result.EvalNoiseCentipawns < 0)
            {
                result.EvalNoiseCentipawns = 0;
            }
            if (result.CandidateMarginCentipawns < 0)
            {
                result.CandidateMarginCentipawns = 0;
            }

            return result;
        }
    }
}
