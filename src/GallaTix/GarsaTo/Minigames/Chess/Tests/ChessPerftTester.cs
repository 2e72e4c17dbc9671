/*
 * Checks the chess move generator by counting the nodes of its legal-move tree with Perft.Count
 * from fixed positions, and compares each count with an expected value. For each case, depths run
 * from 1 up to the smaller of maxDepth and the number of expected counts. Each depth starts from a
 * newly parsed Board and is timed on its own. A PASS or FAIL line is logged per depth, then one
 * summary line at the end.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess.Tests
{
    /// <summary>
    /// Self test that runs perft on the five classic verification positions.
    ///
    /// Attach it to any GameObject and call "Run Perft Suite" from the context menu.
    /// Every node count must match the published value exactly - a single missing move,
    /// a mis-generated castling right, or a broken en passant capture will produce a
    /// different number at the first depth where the bug appears.
    /// </summary>
    public sealed class ChessPerftTester : MonoBehaviour
    {
        private struct PerftCase
        {
            public string Name;
            public string Fen;
            /// <summary>
            /// Expected[d - 1] is the node count at depth d. The arrays hold either four or five
            /// entries.
            /// </summary>
            public long[] Expected;

            public PerftCase(string name, string fen, long[] expected)
            {
                Name = name;
                Fen = fen;
                Expected = expected;
            }
        }

        private static readonly PerftCase[] Cases =
        {
            new PerftCase("Start position",
                "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1",
                new long[] { 20L, 400L, 8902L, 197281L, 4865609L }),

            new PerftCase("Kiwipete",
                "r3k2r/p1ppqpb1/bn2pnp1/3PN3/1p2P3/2N2Q1p/PPPBBPPP/R3K2R w KQkq - 0 1",
                new long[] { 48L, 2039L, 97862L, 4085603L }),

            new PerftCase("Position 3",
                "8/2p5/3p4/KP5r/1R3p1k/8/4P1P1/8 w - - 0 1",
                new long[] { 14L, 191L, 2812L, 43238L, 674624L }),

            new PerftCase("Position 4",
                "r3k2r/Pppp1ppp/1b3nbN/nP6/BBP1P3/q4N2/Pp1P2PP/R2Q1RK1 w kq - 0 1",
                new long[] { 6L, 264L, 9467L, 422333L }),

            new PerftCase("Position 5",
                "rnbq1k1r/pp1Pbppp/2p5/8/2B5/8/PPP1NnPP/RNBQK2R w KQ - 1 8",
                new long[] { 44L, 1486L, 62379L, 2103487L })
        };

        /// <summary>
        /// With the Range of 1 to 5, a maxDepth of 5 still tests only depths 1 to 4 on the
        /// four-entry cases, because of the Mathf.Min at the next step.
        /// </summary>
        [Tooltip("Maximum depth to test per position. Lower it if the editor test feels slow.")]
        [SerializeField, Range(1, 5)] private int maxDepth = 4;

        [ContextMenu("Run Perft Suite")]
        public void RunSuite()
        {
            // A mismatch does not stop the loop. Every case and depth still runs, and this flag
            // records whether any of them failed.
            bool allPassed = true;
            Stopwatch totalTime = Stopwatch.StartNew();

            foreach (PerftCase perftCase in Cases)
            {
                int depthLimit = Mathf.Min(maxDepth, perftCase.Expected.Length);

                for (int depth = 1; depth <= depthLimit; depth++)
                {
                    Board board = new Board(perftCase.Fen);
                    // This stopwatch covers only Perft.Count, not the FEN parsing done just before
                    // it.
                    Stopwatch watch = Stopwatch.StartNew();
                    long actual = Perft.Count(board, depth);
                    watch.Stop();

                    long expected = perftCase.Expected[depth - 1];

                    if (actual == expected)
                    {
                        UnityEngine.Debug.Log(string.Format(
                            "[Perft] PASS  {0} depth {1}: {2} nodes ({3} ms)",
                            perftCase.Name, depth, actual, watch.ElapsedMilliseconds));
                    }
                    else
                    {
                        allPassed = false;
                        UnityEngine.Debug.LogError(string.Format(
                            "[Perft] FAIL  {0} depth {1}: got {2}, expected {3}",
                            perftCase.Name, depth, actual, expected));
                    }
                }
            }

            totalTime.Stop();

            // A pass here covers only the depths tested under the current maxDepth.
            if (allPassed)
            {
                UnityEngine.Debug.Log(string.Format(
                    "[Perft] All positions passed in {0} ms. Move generator is correct.",
                    totalTime.ElapsedMilliseconds));
            }
            else
            {
                UnityEngine.Debug.LogError(
                    "[Perft] One or more positions failed. Use Perft.Divide to localise the bad subtree.");
            }
        }
    }
}
