/*
 * Asset that sets how strong a chess AI opponent is: search depth, blunder chance, evaluation
 * noise, candidate margin and random seed. BuildSettings copies these fields into an
 * OpponentSettings object. CreateOpponent passes that object and the display name to a new
 * AlphaBetaOpponent.
 */
using GallaTix.GarsaTo.Minigames.Chess.AI;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
[CreateAssetMenu(menuName = "ScriptableObjects/Chess/Difficulty Profile", fileName = "ChessOpponent")]
public sealed class ChessDifficultyProfile : ScriptableObject
{
    [Header("Identity")]
    [Tooltip("Display name for this opponent, e.g. the NPC's name.")]
    public string opponentName = "Chess Opponent";

    [TextArea]
    [Tooltip("Optional flavour/description shown in UI.")]
    public string description;

    [Header("Strength")]
    [Range(1, 6)]
    [Tooltip("Plies of look-ahead. 1 = beginner, 4-5 = solid, 6 = strong (and heaviest on mobile).")]
    public int searchDepth = 3;

    [Range(0f, 1f)]
    [Tooltip("Probability the opponent throws the turn away on a random legal move. Drives the 'very easy' end.")]
    public float blunderChance = 0.05f;

    [Range(0, 300)]
    [Tooltip("Random +/- centipawns added to leaf evaluations. Higher = more erratic, weaker judgement.")]
    public int evalNoiseCentipawns = 30;

    [Range(0, 400)]
    [Tooltip("Moves within this many centipawns of the best are treated as equal and one is chosen at random. 0 = always best move.")]
    public int candidateMarginCentipawns = 30;

    [Header("Determinism")]
    [Tooltip("Random seed. 0 = seed from the clock (different every game).")]
    public int seed;

    /// <summary>
    /// Values are copied as they are. The Range attributes limit only Inspector editing, so values
    /// set from code go through unclamped.
    /// </summary>
    public OpponentSettings BuildSettings()
    {
        return new OpponentSettings
        {
            SearchDepth = searchDepth,
            BlunderChance = blunderChance,
            EvalNoiseCentipawns = evalNoiseCentipawns,
            CandidateMarginCentipawns = candidateMarginCentipawns,
            Seed = seed
        };
    }

    public IChessOpponent CreateOpponent()
    {
        // A null or empty name becomes "Chess AI"; a name made only of whitespace is passed
        // through unchanged.
        return new AlphaBetaOpponent(BuildSettings(),
            string.IsNullOrEmpty(opponentName) ? "Chess AI" : opponentName);
    }
}
}
