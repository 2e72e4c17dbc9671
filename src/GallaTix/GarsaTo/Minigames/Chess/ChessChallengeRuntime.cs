/*
 * ChessChallengeSession is a mutable record of one challenge run: the profile, names and
 * portraits, result messages, return context, cost, reward, piece set and whether the reward was
 * earned. ChessChallengeRuntime keeps one session in a static Current, so any scene can reach it
 * from Begin until Clear.
 */
namespace GallaTix.GarsaTo.Minigames.Chess
{
public sealed class ChessChallengeSession
{
    public ChessChallengeProfile Challenge;
    public string SourceSceneName;
    public string PlayerDisplayName = "Cash";
    public UnityEngine.Sprite PlayerPortrait;
    public string OpponentWinMessage;
    public string OpponentLoseMessage;
    public ChessReturnContext ReturnContext;
    public int EntryCostAmount;
    public MoneyType EntryCostCurrency;
    public int WinRewardAmount;
    public MoneyType WinRewardCurrency;
    public bool RewardEarned;
    public ChessPieceSet PieceSet;
}

public static class ChessChallengeRuntime
{
    public static ChessChallengeSession Current { get; private set; }
    /// <summary>
    /// Both the session and its Challenge must be non-null for a challenge to count as active.
    /// </summary>
    public static bool HasActiveChallenge => Current != null && Current.Challenge != null;

    public static void Begin(ChessChallengeSession session)
    {
        // Replaces any existing session without a check; the previous one is simply dropped.
        Current = session;
    }

    public static void Clear()
    {
        Current = null;
    }
}
}
