using System;
using System.Collections;
using System.Threading.Tasks;
using GallaTix.GarsaTo.Minigames.Chess.AI;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// Scene coordinator for the chess minigame. Owns the <see cref="ChessMatch"/>, wires the
    /// chosen AI opponent to it, and exposes events (<see cref="MoveMade"/>, <see cref="GameEnded"/>,
    /// <see cref="AiThinkingChanged"/>) that the UI / piece view layer subscribes to.
    ///
    /// Place this on a GameObject in your chess scene and point it at a
    /// <see cref="ChessDifficultyProfile"/> asset, then call <see cref="StartNewMatch"/> from your
    /// challenge / UI flow. The AI search runs on a background thread on desktop builds so the
    /// UI stays at full framerate; it is forced synchronous on WebGL.
    /// </summary>
    public sealed class ChessMinigameController : MonoBehaviour
    {
        // -------------------------------------------------------- inspector --

        [Header("Setup")]
        [Tooltip("Colour the human player controls. The AI plays the other side.")]
        [SerializeField] private PieceColor playerColor = PieceColor.White;

        [Header("Opponent")]
        [Tooltip("Difficulty profile for the computer opponent.")]
        [SerializeField] private ChessDifficultyProfile difficultyProfile;

        [Tooltip("Run the AI search on a worker thread to avoid frame hitches. Automatically disabled on WebGL.")]
        [SerializeField] private bool runAiOnBackgroundThread = true;

        [Tooltip("Minimum seconds the AI appears to 'think', so easy opponents don't move instantly.")]
        [SerializeField] private float minThinkSeconds = 1.1f;

        [Tooltip("Start a match automatically on Start().")]
        [SerializeField] private bool autoStart;

        // ------------------------------------------------------------ state --

        private ChessMatch _match;
        private IChessOpponent _opponent;
        private bool _aiThinking;

        // ----------------------------------------------------------- events --

        public event Action MatchStarted;
        public event Action<Move> MoveMade;
        public event Action<GameResult> GameEnded;
        public event Action<bool> AiThinkingChanged; // true when the AI starts/stops thinking

        // ------------------------------------------------------- accessors --

        public ChessMatch Match => _match;
        public PieceColor PlayerColor => playerColor;
        public bool IsAiThinking => _aiThinking;
        public bool IsPlayerTurn => _match != null && !_match.IsOver && _match.SideToMove == playerColor && !_aiThinking;

        // -------------------------------------------------------- lifecycle --

        private void Start()
        {
            if (autoStart)
                StartNewMatch();
        }

        /// <summary>Sets the AI difficulty profile for future matches.</summary>
        public void SetDifficultyProfile(ChessDifficultyProfile profile)
        {
            difficultyProfile = profile;
        }

        /// <summary>Sets the colour the human player controls.</summary>
        public void SetPlayerColor(PieceColor color)
        {
            // Any value other than Black is treated as White.
            playerColor = color == PieceColor.Black ? PieceColor.Black : PieceColor.White;
        }

        /// <summary>Starts (or restarts) a match. Call this from your challenge / UI flow.</summary>
        public void StartNewMatch(string fen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1")
        {
            if (difficultyProfile == null)
                Debug.LogWarning("[ChessMinigameController] No ChessDifficultyProfile assigned. Using intermediate default opponent.", this);

            _aiThinking = false;
            // Without a profile the opponent is an intermediate AlphaBetaOpponent.
            _opponent = difficultyProfile != null ? difficultyProfile.CreateOpponent() : new AlphaBetaOpponent(OpponentSettings.Intermediate, "Chess AI");
            // A fresh match object is created each time; listeners from the previous match are not
            // removed, so it can still raise events if something else drives it.
            _match = new ChessMatch(fen);
            _match.MoveMade += HandleMoveMade;
            _match.GameEnded += HandleGameEnded;

            MatchStarted?.Invoke();

            // When the AI holds the side to move, for example the player is Black in the default
            // position, the AI moves first.
            if (!_match.IsOver && _match.SideToMove != playerColor)
                RequestAiMove();
        }

        /// <summary>
        /// Human player attempts a move. Returns true if the move was legal and accepted. The AI
        /// reply (if the game continues) is scheduled automatically.
        /// </summary>
        public bool TryPlayerMove(int from, int to, PieceType promotion = PieceType.Queen)
        {
            // Rejects moves while the AI is thinking, after the game ends, or before any match
            // exists.
            if (!IsPlayerTurn)
                return false;

            if (!_match.TryMakeMove(from, to, promotion))
                return false;

            if (!_match.IsOver && _match.SideToMove != playerColor)
                RequestAiMove();

            return true;
        }

        // -------------------------------------------------- match listeners --

        private void HandleMoveMade(Move move) => MoveMade?.Invoke(move);
        private void HandleGameEnded(GameResult result) => GameEnded?.Invoke(result);

        // -------------------------------------------------------- ai turn --

        private void RequestAiMove()
        {
            if (_aiThinking)
                return;

            SetAiThinking(true);
            StartCoroutine(AiMoveRoutine());
        }

        private IEnumerator AiMoveRoutine()
        {
            float startTime = Time.unscaledTime;
            ChessMatch match = _match;
            // The AI searches a cloned board so the worker thread never reads the live board while
            // the match changes it.
            Board snapshot = _match.Board.Clone();
            Move chosen = Move.None;

            bool useBackground = runAiOnBackgroundThread && Application.platform != RuntimePlatform.WebGLPlayer;
            if (useBackground)
            {
                var task = Task.Run(() => _opponent.ChooseMove(snapshot));
                while (!task.IsCompleted)
                    yield return null;

                // On a failed search the thinking flag is cleared and no move is made, so the turn
                // remains with the AI and no further request is issued.
                if (task.Exception != null)
                {
                    Debug.LogException(task.Exception, this);
                    SetAiThinking(false);
                    yield break;
                }
                chosen = task.Result;
            }
            else
            {
                // Yield a frame so the player-move animation isn't hidden behind the AI search.
                yield return null;
                chosen = _opponent.ChooseMove(snapshot);
            }

            // Enforce a minimum perceived "thinking" time for easier opponents.
            float elapsed = Time.unscaledTime - startTime;
            // For example, a search taking 0.3 seconds with the 1.1 second minimum waits another
            // 0.8 seconds; a search over 1.1 seconds adds no wait.
            if (elapsed < minThinkSeconds)
                yield return new WaitForSecondsRealtime(minThinkSeconds - elapsed);

            // A routine left from a match that was restarted meanwhile stops here, so it neither
            // clears the new match's thinking flag nor plays its move in it.
            if (_match != match)
                yield break;

            // Cleared before applying the move, so listeners of MoveMade and GameEnded see the AI
            // as no longer thinking.
            SetAiThinking(false);

            // Apply the move. The match may have ended in the meantime — guard it.
            if (chosen.IsValid && _match != null && !_match.IsOver)
                _match.TryMakeMove(chosen);
        }

        private void SetAiThinking(bool thinking)
        {
            // Events fire only on actual changes, so repeated calls with the same value raise
            // nothing.
            if (_aiThinking == thinking) return;
            _aiThinking = thinking;
            AiThinkingChanged?.Invoke(thinking);
        }
    }
}
