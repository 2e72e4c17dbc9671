/*
 * Shows the end-of-match win or lose panel for a chess challenge. Bind stores the session and
 * scene controller, sets the opponent portraits, wires the win exit button and hides both panels.
 * Show works out the outcome from the side to move at checkmate. It then fills the message and
 * reward text from the session, with fallback text, and plays one result sound. The win exit
 * button plays a close sound and asks the scene controller to return to the source scene.
 * Configure can replace the UI references, and it rebinds the button only once a scene controller
 * is known.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public sealed class ChessResultView : MonoBehaviour
    {
        [Header("Panels")]
        [SerializeField] private GameObject winPanel;
        [SerializeField] private GameObject losePanel;
        [Header("Win")]
        [SerializeField] private Image winOpponentPortrait;
        [SerializeField] private TextMeshProUGUI winOpponentMessageText;
        [SerializeField] private TextMeshProUGUI winRewardValueText;
        [SerializeField] private Button winExitButton;
        [Header("Lose")]
        [SerializeField] private Image loseOpponentPortrait;
        [SerializeField] private TextMeshProUGUI loseOpponentMessageText;
        [SerializeField] private ChessAudioView audioView;
        ChessChallengeSession _session;
        ChessSceneController _sceneController;
        /// <summary>
        /// Set by the first Show that produces a win or a loss and reset by Bind, so the result
        /// sound plays at most once per binding.
        /// </summary>
        bool _resultAudioPlayed;
        /// <summary>
        /// Unbinds the old exit button before replacing the references, so the handler is not left
        /// on a button this view no longer tracks. The new button is bound here only after Bind has
        /// supplied a scene controller.
        /// </summary>
        public void Configure(GameObject playerWonPanel, GameObject playerLostPanel, Image playerWonOpponentPortrait, TextMeshProUGUI playerWonOpponentMessage, TextMeshProUGUI playerWonRewardValue, Button playerWonExitButton, Image playerLostOpponentPortrait, TextMeshProUGUI playerLostOpponentMessage)
        {
            UnbindWinExitButton();
            winPanel = playerWonPanel;
            losePanel = playerLostPanel;
            winOpponentPortrait = playerWonOpponentPortrait;
            winOpponentMessageText = playerWonOpponentMessage;
            winRewardValueText = playerWonRewardValue;
            winExitButton = playerWonExitButton;
            loseOpponentPortrait = playerLostOpponentPortrait;
            loseOpponentMessageText = playerLostOpponentMessage;
            if (_sceneController != null)
            {
                BindWinExitButton();
            }
        }
        public void SetAudioView(ChessAudioView view)
        {
            audioView = view;
        }
        /// <summary>
        /// Order matters here. The old listener is removed first, the portraits are then read from
        /// the new session, and Hide runs last so each binding starts with both panels off.
        /// </summary>
        public void Bind(ChessChallengeSession session, ChessSceneController sceneController)
        {
            UnbindWinExitButton();
            _session = session;
            _sceneController = sceneController;
            _resultAudioPlayed = false;
            ApplyPortrait(winOpponentPortrait);
            ApplyPortrait(loseOpponentPortrait);
            BindWinExitButton();
            Hide();
        }
        void OnDestroy()
        {
            UnbindWinExitButton();
        }
        public void Hide()
        {
            if (winPanel != null)
            {
                winPanel.SetActive(false);
            }
            if (losePanel != null)
            {
                losePanel.SetActive(false);
            }
        }
        public void Show(GameResult result, ChessMinigameController controller)
        {
            if (controller == null || controller.Match == null)
            {
                Hide();
                return;
            }
            bool isMate = result == GameResult.Checkmate;
            // At checkmate the side to move is the mated side, so the player won when it is not
            // the player's colour. Stalemate and draws leave both flags false, which keeps both
            // panels hidden and plays no sound.
            bool playerWon = isMate && controller.Match.SideToMove != controller.PlayerColor;
            bool playerLost = isMate && controller.Match.SideToMove == controller.PlayerColor;
            SetActive(winPanel, playerWon);
            SetActive(losePanel, playerLost);
            PlayResultAudio(playerWon, playerLost);
            if (playerWon && winOpponentMessageText != null)
            {
                winOpponentMessageText.text = ResolveMessage(_session != null ? _session.OpponentLoseMessage : null, "Buen juego. Me ganaste esta vez.");
            }
            if (playerWon && winRewardValueText != null)
            {
                // Negative amounts clamp to 0. With the invariant culture and "N0", 1500 shows as
                // "1,500".
                int winReward = Mathf.Max(0, _session != null ? _session.WinRewardAmount : 0);
                winRewardValueText.text = winReward > 0 ? winReward.ToString("N0", CultureInfo.InvariantCulture) : "0";
            }
            if (playerLost && loseOpponentMessageText != null)
            {
                loseOpponentMessageText.text = ResolveMessage(_session != null ? _session.OpponentWinMessage : null, "Jaque mate. Intentalo de nuevo.");
            }
        }
        void PlayResultAudio(bool playerWon, bool playerLost)
        {
            // Results that are neither a win nor a loss play nothing, and after the first sound
            // later calls also play nothing.
            if (_resultAudioPlayed || (!playerWon && !playerLost))
            {
                return;
            }
            _resultAudioPlayed = true;
            if (playerWon)
            {
                audioView?.PlayWin();
            }
            else
            {
                audioView?.PlayLose();
            }
        }
        void BindWinExitButton()
        {
            if (winExitButton == null)
            {
                return;
            }
            // Removing the listener before adding it stops repeated binds from stacking
            // duplicates, which would otherwise play the close sound and quit more than once per
            // click.
            winExitButton.onClick.RemoveListener(HandleWinExitClicked);
            winExitButton.onClick.AddListener(HandleWinExitClicked);
        }
        void UnbindWinExitButton()
        {
            if (winExitButton != null)
            {
                winExitButton.onClick.RemoveListener(HandleWinExitClicked);
            }
        }
        void HandleWinExitClicked()
        {
            audioView?.PlayClose();
            _sceneController?.QuitToSourceScene();
        }
        void ApplyPortrait(Image image)
        {
            if (image == null)
            {
                return;
            }
            // With no session or challenge, the image is given a null sprite and disabled instead
            // of showing a blank image.
            Sprite sprite = _session != null && _session.Challenge != null ? _session.Challenge.OpponentPortrait : null;
            image.sprite = sprite;
            image.enabled = sprite != null;
        }
        static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }
        static string ResolveMessage(string value, string fallback)
        {
            // Null, empty and whitespace-only messages all fall back.
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
    }
}
