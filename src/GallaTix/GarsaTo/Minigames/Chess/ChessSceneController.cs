/*
 * Runs the chess scene. Start resolves the views and takes the active challenge session, or a
 * fallback session in the editor. It then freezes the player, sets the player's colour and
 * difficulty, and starts a match from the standard starting position. Minigame events drive the
 * HUD turn and status text; at game end they mark a won challenge complete and show the result
 * view. QuitToSourceScene releases the freeze, passes the entry cost and any earned reward to
 * ChessReturnRuntime through the session's return context, clears the session and loads the source
 * scene. Only one controller per scene stays enabled.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public sealed class ChessSceneController : MonoBehaviour
    {
        [Header("Scene References")]
        [SerializeField] private ChessMinigameController minigameController;
        [SerializeField] private ChessBoardView boardView;
        [SerializeField] private ChessHudView hudView;
        [SerializeField] private ChessResultView resultView;
        [SerializeField] private ChessPlayerFreezeGuard freezeGuard;
        [Header("Fallbacks")]
        [SerializeField] private ChessChallengeProfile fallbackChallenge;
        [SerializeField] private string fallbackPlayerName = "Cash";
        [SerializeField] private string fallbackReturnSceneName;
        [Header("Turn Display")]
        [SerializeField, Min(0f)] private float opponentMoveDisplayHoldSeconds = 0.35f;
        ChessChallengeSession _session;
        /// <summary>
        /// Blocks repeated quit requests; it is reset only when the return finds no scene to go to.
        /// </summary>
        bool _quitting;
        Coroutine _turnDisplayRoutine;
        public void SetShowAvailableMoves(bool value)
        {
            if (boardView != null)
            {
                boardView.ShowAvailableMoves = value;
            }
        }
        /// <summary>
        /// Calls made while a return is already in progress are ignored.
        /// </summary>
        public void QuitToSourceScene()
        {
            if (_quitting)
            {
                return;
            }
            _quitting = true;
            StartCoroutine(ReturnToSourceSceneRoutine());
        }
        void Awake()
        {
            // A duplicate controller disables itself here, and a disabled behaviour's Start does
            // not run, so only the preferred controller sets up the match.
            if (!EnsureOnlySceneController())
            {
                return;
            }
            AutoResolveReferences();
        }
        void Start()
        {
            // Runs again in Start. Fields that are already set are left alone, so this only fills
            // the ones still missing.
            AutoResolveReferences();
            // Outside the editor, arriving without a session redirects away. In the editor, a
            // fallback session lets the scene be played directly, but with no source scene or
            // return context.
            if (ChessChallengeRuntime.Current == null && !Application.isEditor)
            {
                RedirectInvalidRuntimeEntry();
                return;
            }
            _session = ChessChallengeRuntime.Current ?? new ChessChallengeSession
            {
                Challenge = fallbackChallenge,
                PlayerDisplayName = fallbackPlayerName
            };
            if (freezeGuard != null)
            {
                freezeGuard.Freeze();
            }
            // A missing minigame controller stops setup after the freeze, so the handlers are
            // never attached.
            if (minigameController == null)
            {
                Debug.LogWarning(name + ": No ChessMinigameController found.", this);
                return;
            }
            PieceColor playerColor = _session.Challenge != null ? _session.Challenge.PlayerColor : PieceColor.White;
            minigameController.SetDifficultyProfile(_session.Challenge != null ? _session.Challenge.DifficultyProfile : null);
            minigameController.SetPlayerColor(playerColor);
            if (boardView != null)
            {
                boardView.Bind(minigameController);
                boardView.SetWhiteAtBottom(playerColor == PieceColor.White);
            }
            if (hudView != null)
            {
                hudView.Bind(this, _session);
            }
            if (resultView != null)
            {
                resultView.Bind(_session, this);
            }
            // Handlers are attached before StartNewMatch, so events raised while the match starts
            // reach them.
            minigameController.MatchStarted += HandleMatchStarted;
            minigameController.MoveMade += HandleMoveMade;
            minigameController.GameEnded += HandleGameEnded;
            minigameController.AiThinkingChanged += HandleAiThinkingChanged;
            // Standard chess starting position in FEN, with White to move.
            minigameController.StartNewMatch("rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1");
            UpdateStatus();
        }
        void OnDestroy()
        {
            if (minigameController != null)
            {
                minigameController.MatchStarted -= HandleMatchStarted;
                minigameController.MoveMade -= HandleMoveMade;
                minigameController.GameEnded -= HandleGameEnded;
                minigameController.AiThinkingChanged -= HandleAiThinkingChanged;
            }
            if (freezeGuard != null)
            {
                freezeGuard.Release();
            }
            // Clears the global session only if it is still this scene's session, so a session set
            // meanwhile is kept.
            if (ChessChallengeRuntime.Current == _session)
            {
                ChessChallengeRuntime.Clear();
            }
        }
        void AutoResolveReferences()
        {
            if (minigameController == null)
            {
                minigameController = FindInScene<ChessMinigameController>();
            }
            if (boardView == null)
            {
                boardView = FindInScene<ChessBoardView>();
            }
            if (hudView == null)
            {
                hudView = FindInScene<ChessHudView>();
            }
            if (resultView == null)
            {
                resultView = FindInScene<ChessResultView>();
            }
            // The freeze guard is looked for only on this object and added if absent, so it is
            // never null after this runs.
            if (freezeGuard == null)
            {
                freezeGuard = GetComponent<ChessPlayerFreezeGuard>();
                if (freezeGuard == null)
                {
                    freezeGuard = gameObject.AddComponent<ChessPlayerFreezeGuard>();
                }
            }
        }
        void HandleMatchStarted()
        {
            UpdateStatus();
        }
        void HandleMoveMade(Move move)
        {
            // The side that just moved is the opposite of the new side to move. When that side is
            // the opponent and the game goes on, the opponent's turn label is held briefly before
            // the normal update. The player's own moves update at once.
            if (minigameController != null &&
                minigameController.Match != null &&
                minigameController.Match.Board.SideToMove.Opposite() != minigameController.PlayerColor &&
                !minigameController.Match.IsOver)
            {
                HoldOpponentTurnDisplay();
                return;
            }
            UpdateStatus();
        }
        void HandleAiThinkingChanged(bool thinking)
        {
            UpdateStatus();
        }
        void HoldOpponentTurnDisplay()
        {
            if (_turnDisplayRoutine != null)
            {
                StopCoroutine(_turnDisplayRoutine);
            }
            // Restarting the routine means each new opponent move restarts the hold timer.
            _turnDisplayRoutine = StartCoroutine(HoldOpponentTurnDisplayRoutine());
        }
        IEnumerator HoldOpponentTurnDisplayRoutine()
        {
            if (hudView != null)
            {
                hudView.SetCurrentTurn(false);
                hudView.SetStatus("Turno del oponente");
            }
            // A hold of 0 skips the wait and refreshes the status in the same frame.
            if (opponentMoveDisplayHoldSeconds > 0f)
            {
                yield return new WaitForSecondsRealtime(opponentMoveDisplayHoldSeconds);
            }
            _turnDisplayRoutine = null;
            UpdateStatus();
        }
        void HandleGameEnded(GameResult result)
        {
            // A win is checkmate where the side to move, which is the mated side, is not the
            // player. RewardEarned is set only when the win reward is greater than 0, and
            // PrepareReturnContext later reads it.
            if (_session.Challenge != null && result == GameResult.Checkmate && minigameController.Match != null && minigameController.Match.SideToMove != minigameController.PlayerColor)
            {
                _session.Challenge.MarkCompleted();
                _session.RewardEarned = _session.WinRewardAmount > 0;
            }
            if (resultView != null)
            {
                resultView.Show(result, minigameController);
            }
            UpdateStatus();
        }
        void UpdateStatus()
        {
            if (hudView == null || minigameController == null || minigameController.Match == null)
            {
                return;
            }
            // Game over takes priority over AI thinking, which takes priority over the normal turn
            // label.
            if (minigameController.Match.IsOver)
            {
                hudView.SetStatus(GetResultText(minigameController.Match.Result));
                return;
            }
            if (minigameController.IsAiThinking)
            {
                hudView.SetCurrentTurn(false);
                hudView.SetStatus("El oponente esta pensando...");
                return;
            }
            hudView.SetCurrentTurn(minigameController.IsPlayerTurn);
            hudView.SetStatus(minigameController.IsPlayerTurn ? "Tu turno" : "Turno del oponente");
        }
        string GetResultText(GameResult result)
        {
            switch (result)
            {
                case GameResult.Checkmate:
                    // Uses the same rule as the win check: the mated side is the side to move.
                    return minigameController.Match.SideToMove != minigameController.PlayerColor ? "Jaque mate. Ganaste." : "Jaque mate. Perdiste.";
                case GameResult.Stalemate:
                    return "Tablas por ahogado.";
                case GameResult.DrawFiftyMove:
                    return "Tablas por regla de cincuenta movimientos.";
                case GameResult.DrawInsufficientMaterial:
                    return "Tablas por material insuficiente.";
                case GameResult.DrawRepetition:
                    return "Tablas por repeticion.";
                default:
                    // Any other result shows an empty status.
                    return string.Empty;
            }
        }
        IEnumerator ReturnToSourceSceneRoutine()
        {
            if (freezeGuard != null)
            {
                freezeGuard.Release();
            }
            // The session's source scene is used first, and the fallback scene only when that is
            // missing or blank.
            string returnSceneName = !string.IsNullOrWhiteSpace(_session?.SourceSceneName)
                ? _session.SourceSceneName
                : fallbackReturnSceneName;
            // The return context is handed over before the session is cleared, because it reads
            // the session's entry cost and reward.
            PrepareReturnContext();
            ChessChallengeRuntime.Clear();
            yield return null;
            if (!string.IsNullOrWhiteSpace(returnSceneName))
            {
                ChessSceneLoader.Load(returnSceneName);
                yield break;
            }
            Scene currentScene = gameObject.scene;
            // With no scene name, an additively loaded chess scene is unloaded instead. If neither
            // is possible the quit fails, and _quitting resets so a later quit can try again.
            if (SceneManager.sceneCount > 1 && currentScene.IsValid() && currentScene.isLoaded)
            {
                SceneManager.UnloadSceneAsync(currentScene);
                yield break;
            }
            Debug.LogWarning(name + ": No source scene was captured and no fallback return scene is assigned.", this);
            _quitting = false;
        }
        void PrepareReturnContext()
        {
            // A session without a return context, such as the editor fallback, sets no pending
            // return, so no money changes are carried back.
            if (_session?.ReturnContext == null)
            {
                return;
            }
            if (_session.EntryCostAmount > 0)
            {
                _session.ReturnContext.PendingEntryCostAmount = _session.EntryCostAmount;
                _session.ReturnContext.PendingEntryCostCurrency = _session.EntryCostCurrency;
            }
            // The reward is carried only for a win that HandleGameEnded recorded.
            if (_session.RewardEarned)
            {
                _session.ReturnContext.PendingRewardAmount = _session.WinRewardAmount;
                _session.ReturnContext.PendingRewardCurrency = _session.WinRewardCurrency;
            }
            ChessReturnRuntime.SetPendingReturn(_session.ReturnContext);
        }
        void RedirectInvalidRuntimeEntry()
        {
            // Both runtimes are cleared so that stale session or return state cannot be applied by
            // a later load.
            ChessChallengeRuntime.Clear();
            ChessReturnRuntime.Clear();
            if (!string.IsNullOrWhiteSpace(fallbackReturnSceneName))
            {
                ChessSceneLoader.Load(fallbackReturnSceneName);
                return;
            }
            Debug.LogWarning(name + ": Chess scene was loaded without an active chess session. Assign fallbackReturnSceneName to redirect in builds.", this);
        }
        bool EnsureOnlySceneController()
        {
            // Inactive objects are included, and controllers in other loaded scenes are ignored.
            ChessSceneController[] controllers = FindObjectsOfType<ChessSceneController>(true);
            ChessSceneController preferred = null;
            for (int i = 0; i < controllers.Length; i++)
            {
                ChessSceneController candidate = controllers[i];
                if (candidate == null || candidate.gameObject.scene != gameObject.scene)
                {
                    continue;
                }
                if (preferred == null || IsPreferredController(candidate, preferred))
                {
                    preferred = candidate;
                }
            }
            // This controller stays enabled only when it is the preferred one or none was found;
            // the others disable themselves.
            if (preferred == null || preferred == this)
            {
                return true;
            }
            enabled = false;
            return false;
        }
        T FindInScene<T>() where T : Component
        {
            // Returns the first component in this scene in FindObjectsOfType order, inactive
            // objects included, or null if there is none.
            T[] components = FindObjectsOfType<T>(true);
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] != null && components[i].gameObject.scene == gameObject.scene)
                {
                    return components[i];
                }
            }
            return null;
        }
        static bool IsPreferredController(ChessSceneController candidate, ChessSceneController current)
        {
            // An object named ChessSceneRoot is preferred. Between two equally named ones, the
            // lower instance ID wins, so every controller picks the same survivor.
            bool candidateIsCanonical = candidate.name == "ChessSceneRoot";
            bool currentIsCanonical = current != null && current.name == "ChessSceneRoot";
            if (candidateIsCanonical != currentIsCanonical)
            {
                return candidateIsCanonical;
            }
            return current == null || candidate.GetInstanceID() < current.GetInstanceID();
        }
    }
}
