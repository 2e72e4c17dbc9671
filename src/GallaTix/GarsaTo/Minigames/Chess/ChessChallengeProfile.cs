/*
 * Configuration asset for one chess challenge: the opponent's identity and portrait, prompt and
 * result text, difficulty, player colour, replay mode, piece set, subtitle lines, entry cost and
 * win reward. The getters adjust raw values. Blank ids and names fall back to the asset name, the
 * colour is limited to White or Black, amounts are clamped to zero or more, and money is formatted
 * as display text. Completion is stored in PlayerPrefs under a key built from ChallengeId and is
 * written only for OneTime challenges.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
[CreateAssetMenu(menuName = "ScriptableObjects/Chess/Challenge Profile", fileName = "ChessChallenge")]
public sealed class ChessChallengeProfile : ScriptableObject
{
    [Header("Identity")]
    [SerializeField] private string challengeId = "chess_challenge";
    [SerializeField] private string opponentDisplayName = "Chess Opponent";
    [SerializeField] private Sprite opponentPortrait;
    [SerializeField, TextArea] private string promptMessage = "Play a game of chess?";
    [SerializeField, TextArea] private string completedMessage = "You already played this match.";

    [Header("Rules")]
    [SerializeField] private ChessDifficultyProfile difficultyProfile;
    [SerializeField] private PieceColor playerColor = PieceColor.White;
    [SerializeField] private ChessChallengeReplayMode replayMode;
    [SerializeField] private ChessPieceSet pieceSet;

    [Header("Chess Scene Dialogue")]
    [SerializeField, TextArea] private string[] opponentSubtitleLines = System.Array.Empty<string>();
    [SerializeField] private Vector2 subtitleIntervalRange = new Vector2(8f, 16f);

    [SerializeField, HideInInspector] private string costLabel;

    [Header("Cost")]
    [SerializeField] private MoneyType entryCostCurrency;
    [SerializeField, Min(0)] private int entryCostAmount;

    [Header("Rewards")]
    [SerializeField, Min(0)] private int winRewardAmount;
    [SerializeField] private MoneyType winRewardCurrency;

    [Header("Result Messages")]
    [SerializeField, TextArea] private string opponentWinMessage = "Jaque mate. Intentalo de nuevo.";
    [SerializeField, TextArea] private string opponentLoseMessage = "Buen juego. Me ganaste esta vez.";

    /// <summary>
    /// A blank id falls back to the asset name. Changing either value changes the PlayerPrefs key,
    /// so a stored completion would no longer be found.
    /// </summary>
    public string ChallengeId => string.IsNullOrWhiteSpace(challengeId) ? name : challengeId;
    public string OpponentDisplayName => string.IsNullOrWhiteSpace(opponentDisplayName) ? name : opponentDisplayName;
    public Sprite OpponentPortrait => opponentPortrait;
    public string PromptMessage => promptMessage;
    public string CompletedMessage => completedMessage;
    public ChessDifficultyProfile DifficultyProfile => difficultyProfile;
    /// <summary>
    /// Any value other than Black, None included, is treated as White.
    /// </summary>
    public PieceColor PlayerColor => playerColor == PieceColor.Black ? PieceColor.Black : PieceColor.White;
    public ChessChallengeReplayMode ReplayMode => replayMode;
    public ChessPieceSet PieceSet => pieceSet;
    public string CostLabel => MatchCostValue;
    public string MatchCostValue => FormatMoneyValue(EntryCostAmount, EntryCostCurrency, true);
    public string WinRewardValue => FormatMoneyValue(WinRewardAmount, WinRewardCurrency, false);
    public MoneyType EntryCostCurrency => entryCostCurrency;
    public int EntryCostAmount => Mathf.Max(0, entryCostAmount);
    public int WinRewardAmount => Mathf.Max(0, winRewardAmount);
    public MoneyType WinRewardCurrency => winRewardCurrency;

    public string[] OpponentSubtitleLines => opponentSubtitleLines;
    public Vector2 SubtitleIntervalRange => subtitleIntervalRange;
    public string OpponentWinMessage => opponentWinMessage;
    public string OpponentLoseMessage => opponentLoseMessage;

    /// <summary>
    /// This reads the stored flag whatever the replay mode, but only OneTime challenges ever write
    /// it.
    /// </summary>
    public bool IsCompleted => PlayerPrefs.GetInt(CompletedKey, 0) == 1;

    public void MarkCompleted()
    {
        // Challenges that are not OneTime are never marked completed.
        if (replayMode != ChessChallengeReplayMode.OneTime)
        {
            return;
        }

        PlayerPrefs.SetInt(CompletedKey, 1);
        // Save writes the preferences to storage at once instead of waiting for the application to
        // quit.
        PlayerPrefs.Save();
    }

    private string CompletedKey => "ChessChallengeCompleted." + ChallengeId;

    /// <summary>
    /// Negative amounts count as zero. Zero becomes "Gratis" for costs and "0" for rewards. Orc
    /// amounts get a suffix (50 becomes "50 Orc"), and other currencies show only the number.
    /// </summary>
    private static string FormatMoneyValue(int amount, MoneyType currency, bool zeroAsFree)
    {
        int safeAmount = Mathf.Max(0, amount);
        if (safeAmount <= 0)
        {
            return zeroAsFree ? "Gratis" : "0";
        }

        return currency == MoneyType.Orc ? $"{safeAmount} Orc" : safeAmount.ToString();
    }
}
}
