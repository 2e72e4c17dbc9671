/*
 * Drives the chess minigame's HUD. Configure, SetAudioView and ConfigurePlayerPortraitResolver
 * only store references, so they must run before Bind for Bind to use them. Bind reads the
 * challenge session, fills in portraits and names, attaches each control's listener and starts the
 * subtitle loop. The show-available-moves state is one flag shared by the toggle, the button and
 * LateUpdate, and SetShowAvailableMoves passes it on to the scene controller. Quit opens a
 * confirmation panel when one is assigned, and a confirmed exit asks the scene controller to leave
 * via QuitToSourceScene.
 */
using System.Collections;
using GallaTix.GarsaTo.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// Top/side panels of the chess minigame:
    /// opponent portrait, player portrait, subtitles, turn text and simple overlay controls.
    /// </summary>
    public sealed class ChessHudView : MonoBehaviour
    {
        /// <summary>
        /// Every use of these serialized references in this class checks for null first, so any of
        /// them can be left unassigned and that part of the HUD is simply skipped.
        /// </summary>
        [Header("Portraits")]
        [SerializeField] private Image opponentPortrait;
        [SerializeField] private Image playerPortrait;
        [SerializeField] private TextMeshProUGUI opponentNameText;
        [SerializeField] private TextMeshProUGUI playerNameText;

        /// <summary>
        /// Bind passes these three values and the session's own portrait to
        /// CashGenderPortraitResolver.Resolve to pick the player sprite.
        /// </summary>
        [Header("Player Portrait Gender")]
        [SerializeField] private CharacterGenderSelectedSO genderSettings;
        [SerializeField] private Sprite malePlayerPortrait;
        [SerializeField] private Sprite femalePlayerPortrait;

        [Header("Status")]
        [SerializeField] private TextMeshProUGUI statusText;
        [SerializeField] private GameObject subtitleRoot;
        [SerializeField] private TextMeshProUGUI subtitleText;
        /// <summary>
        /// Measured with WaitForSecondsRealtime, so a changed Time.timeScale does not stretch or
        /// shorten it.
        /// </summary>
        [SerializeField] private float subtitleVisibleSeconds = 3.5f;

        [Header("Controls")]
        [SerializeField] private Toggle showAvailableMovesToggle;
        [SerializeField] private Button showAvailableMovesButton;
        [SerializeField] private Button quitButton;
        /// <summary>
        /// When this is null, quitting skips confirmation and exits at once.
        /// </summary>
        [SerializeField] private GameObject confirmExitPanel;
        [SerializeField] private Button confirmExitButton;
        [SerializeField] private Button cancelExitButton;
        [SerializeField] private Button closeConfirmExitButton;
        [SerializeField] private ChessAudioView audioView;

        private ChessSceneController _sceneController;
        private ChessChallengeProfile _challenge;
        /// <summary>
        /// The handle lets RestartSubtitles stop the previous loop, so a second Bind does not leave
        /// two loops writing subtitles.
        /// </summary>
        private Coroutine _subtitleRoutine;
        private bool _showAvailableMoves = true;
        /// <summary>
        /// Raised around changes the code makes itself, so the click sound plays only for user
        /// input.
        /// </summary>
        private bool _suppressControlAudio;
        /// <summary>
        /// These base sprites are kept because SetCurrentTurn swaps the player portrait between
        /// them.
        /// </summary>
        private Sprite _playerPortraitSprite;
        private Sprite _opponentPortraitSprite;
        /// <summary>
        /// Once set, this blocks a second exit request; only Bind clears it.
        /// </summary>
        private bool _exitConfirmed;
        /// <summary>
        /// Fallback names used before Bind and whenever the session supplies none.
        /// </summary>
        private string _playerDisplayName = "Cash";
        private string _opponentDisplayName = "Opponent";
        private Image _showAvailableMovesButtonImage;
        private Sprite _showAvailableMovesButtonSelectedSprite;

        /// <summary>
        /// Only assigns references for a HUD built in code; listeners are attached later, in Bind.
        /// </summary>
        public void Configure(Image opponentPortraitImage,
                              Image playerPortraitImage,
                              TextMeshProUGUI opponentName,
                              TextMeshProUGUI playerName,
                              TextMeshProUGUI status,
                              GameObject subtitlesRoot,
                              TextMeshProUGUI subtitles,
                              Toggle availableMovesToggle,
                              Button availableMovesButton,
                              Button quit,
                              GameObject exitConfirmationPanel,
                              Button confirmExit,
                              Button cancelExit,
                              Button closeConfirmExit)
        {
            opponentPortrait = opponentPortraitImage;
            playerPortrait = playerPortraitImage;
            opponentNameText = opponentName;
            playerNameText = playerName;
            statusText = status;
            subtitleRoot = subtitlesRoot;
            subtitleText = subtitles;
            showAvailableMovesToggle = availableMovesToggle;
            showAvailableMovesButton = availableMovesButton;
            quitButton = quit;
            confirmExitPanel = exitConfirmationPanel;
            confirmExitButton = confirmExit;
            cancelExitButton = cancelExit;
            closeConfirmExitButton = closeConfirmExit;
        }

        public void SetAudioView(ChessAudioView view) => audioView = view;

        public void ConfigurePlayerPortraitResolver(CharacterGenderSelectedSO settings, Sprite malePortrait, Sprite femalePortrait)
        {
            genderSettings = settings;
            malePlayerPortrait = malePortrait;
            femalePlayerPortrait = femalePortrait;
        }

        /// <summary>
        /// A null session gives the fallback names and no opponent portrait. Bind may run more than
        /// once: each listener is removed before it is added, so handlers do not pile up. Example:
        /// PlayerDisplayName "  " is whitespace, so the name becomes "Cash".
        /// </summary>
        public void Bind(ChessSceneController sceneController, ChessChallengeSession session)
        {
            _sceneController = sceneController;
            _challenge = session != null ? session.Challenge : null;
            _opponentDisplayName = _challenge != null ? _challenge.OpponentDisplayName : "Opponent";
            _playerDisplayName = string.IsNullOrWhiteSpace(session?.PlayerDisplayName)
                ? "Cash"
                : session.PlayerDisplayName;
            _opponentPortraitSprite = _challenge != null ? _challenge.OpponentPortrait : null;
            _playerPortraitSprite = CashGenderPortraitResolver.Resolve(
                genderSettings,
                malePlayerPortrait,
                femalePlayerPortrait,
                session?.PlayerPortrait);
            _exitConfirmed = false;

            if (opponentPortrait != null)
            {
                opponentPortrait.sprite = _opponentPortraitSprite;
                // Hide the Image when there is no sprite, since an Image without a sprite draws as
                // a plain white rectangle.
                opponentPortrait.enabled = opponentPortrait.sprite != null;
            }

            if (playerPortrait != null)
            {
                playerPortrait.sprite = _playerPortraitSprite;
                playerPortrait.enabled = playerPortrait.sprite != null;
            }

            if (opponentNameText != null)
                opponentNameText.text = _opponentDisplayName;

            if (playerNameText != null)
                playerNameText.text = _playerDisplayName;

            if (showAvailableMovesToggle != null)
            {
                showAvailableMovesToggle.onValueChanged.RemoveListener(HandleShowAvailableMovesChanged);
                showAvailableMovesToggle.onValueChanged.AddListener(HandleShowAvailableMovesChanged);
                // The toggle's current isOn is taken as the starting value and sent to the scene
                // controller without a click sound.
                _suppressControlAudio = true;
                SetShowAvailableMoves(showAvailableMovesToggle.isOn);
                _suppressControlAudio = false;
            }
            else
            {
                SetShowAvailableMoves(_showAvailableMoves);
            }

            if (showAvailableMovesButton != null)
            {
                showAvailableMovesButton.onClick.RemoveListener(HandleShowAvailableMovesButtonClicked);
                showAvailableMovesButton.onClick.AddListener(HandleShowAvailableMovesButtonClicked);
                // Cache the button's Image and selected sprite now, so that LateUpdate does not
                // have to look them up.
                CacheShowAvailableMovesButtonVisuals();
            }

            if (quitButton != null)
            {
                quitButton.onClick.RemoveListener(HandleQuitClicked);
                quitButton.onClick.AddListener(HandleQuitClicked);
            }

            if (confirmExitButton != null)
            {
                confirmExitButton.onClick.RemoveListener(HandleConfirmExitClicked);
                confirmExitButton.onClick.AddListener(HandleConfirmExitClicked);
            }

            if (cancelExitButton != null)
            {
                cancelExitButton.onClick.RemoveListener(HandleCancelExitClicked);
                cancelExitButton.onClick.AddListener(HandleCancelExitClicked);
            }

            if (closeConfirmExitButton != null)
            {
                closeConfirmExitButton.onClick.RemoveListener(HandleCancelExitClicked);
                closeConfirmExitButton.onClick.AddListener(HandleCancelExitClicked);
            }

            // Hide the panel and make the confirm button clickable again, undoing any earlier
            // confirmed exit.
            SetConfirmExitVisible(false);
            SetConfirmExitButtonEnabled(true);

            // Subtitles start hidden, and the first line appears only after the loop's first
            // random wait.
            SetSubtitleVisible(false);
            RestartSubtitles();
            audioView?.PlayPanelShow();
        }

        /// <summary>
        /// Uses the player portrait and player name slot as the current-mover slot: on the
        /// opponent's turn it shows the opponent's sprite and name there. opponentPortrait is not
        /// changed. Bind must have run first so the sprites are set.
        /// </summary>
        public void SetCurrentTurn(bool isPlayerTurn)
        {
            Sprite activeSprite = isPlayerTurn ? _playerPortraitSprite : _opponentPortraitSprite;
            if (playerPortrait != null)
            {
                playerPortrait.sprite = activeSprite;
                playerPortrait.enabled = activeSprite != null;
            }

            if (playerNameText != null)
                playerNameText.text = isPlayerTurn ? _playerDisplayName : _opponentDisplayName;
        }

        public void SetStatus(string status)
        {
            if (statusText != null)
                statusText.text = status;
        }

        /// <summary>
        /// Removes the same handlers Bind attached, because the controls may outlive this
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            if (showAvailableMovesToggle != null)
                showAvailableMovesToggle.onValueChanged.RemoveListener(HandleShowAvailableMovesChanged);

            if (showAvailableMovesButton != null)
                showAvailableMovesButton.onClick.RemoveListener(HandleShowAvailableMovesButtonClicked);

            if (quitButton != null)
                quitButton.onClick.RemoveListener(HandleQuitClicked);

            if (confirmExitButton != null)
                confirmExitButton.onClick.RemoveListener(HandleConfirmExitClicked);

            if (cancelExitButton != null)
                cancelExitButton.onClick.RemoveListener(HandleCancelExitClicked);

            if (closeConfirmExitButton != null)
                closeConfirmExitButton.onClick.RemoveListener(HandleCancelExitClicked);
        }

        /// <summary>
        /// While the flag is on, the override sprite is applied again every frame. When the flag is
        /// off, only the refresh inside SetShowAvailableMoves clears it.
        /// </summary>
        private void LateUpdate()
        {
            if (_showAvailableMoves)
                RefreshShowAvailableMovesButtonVisual();
        }

        private void RestartSubtitles()
        {
            if (_subtitleRoutine != null)
                StopCoroutine(_subtitleRoutine);

            _subtitleRoutine = StartCoroutine(SubtitleRoutine());
        }

        /// <summary>
        /// Runs until it is stopped, taking real-time waits. The range is read again on each pass
        /// and its ends are ordered, with a floor of 1 second. Example: (6, 2) gives a wait in
        /// Random.Range(2, 6); (0.5, 4) gives 1 to 4; (0, 0) gives exactly 1. Three lines show in
        /// the order 0, 1, 2, 0, and so on.
        /// </summary>
        private IEnumerator SubtitleRoutine()
        {
            string[] lines = _challenge != null ? _challenge.OpponentSubtitleLines : null;
            if (lines == null || lines.Length == 0)
                yield break;

            int index = 0;
            while (true)
            {
                Vector2 range = _challenge.SubtitleIntervalRange;
                float min = Mathf.Max(1f, Mathf.Min(range.x, range.y));
                float max = Mathf.Max(min, Mathf.Max(range.x, range.y));
                yield return new WaitForSecondsRealtime(Random.Range(min, max));

                if (subtitleText != null)
                    subtitleText.text = lines[index % lines.Length];

                SetSubtitleVisible(true);
                yield return new WaitForSecondsRealtime(subtitleVisibleSeconds);
                SetSubtitleVisible(false);
                index++;
            }
        }

        private void SetSubtitleVisible(bool visible)
        {
            if (subtitleRoot != null)
                subtitleRoot.SetActive(visible);
        }

        private void HandleShowAvailableMovesChanged(bool value)
        {
            SetShowAvailableMoves(value);
        }

        /// <summary>
        /// Flips the flag; SetShowAvailableMoves then copies the new value onto the toggle.
        /// </summary>
        private void HandleShowAvailableMovesButtonClicked()
        {
            SetShowAvailableMoves(!_showAvailableMoves);
        }

        /// <summary>
        /// Button example: a click sets false and plays one click sound. Setting toggle.isOn fires
        /// onValueChanged, which enters this method again with false. That inner call is silent and
        /// does not reset isOn, because it already matches. So the recursion stops after one level,
        /// and the scene controller is told twice.
        /// </summary>
        private void SetShowAvailableMoves(bool value)
        {
            _showAvailableMoves = value;
            if (!_suppressControlAudio)
                audioView?.PlayButtonClick();

            if (showAvailableMovesToggle != null && showAvailableMovesToggle.isOn != value)
            {
                _suppressControlAudio = true;
                showAvailableMovesToggle.isOn = value;
                _suppressControlAudio = false;
            }

            if (_sceneController != null)
                _sceneController.SetShowAvailableMoves(value);

            RefreshShowAvailableMovesButtonVisual();
        }

        /// <summary>
        /// Prefers the button's targetGraphic when it is an Image, and otherwise uses an Image on
        /// the same GameObject. If neither exists, the reference stays null and
        /// RefreshShowAvailableMovesButtonVisual tries again on each call.
        /// </summary>
        private void CacheShowAvailableMovesButtonVisuals()
        {
            if (showAvailableMovesButton == null)
            {
                _showAvailableMovesButtonImage = null;
                _showAvailableMovesButtonSelectedSprite = null;
                return;
            }

            _showAvailableMovesButtonImage = showAvailableMovesButton.targetGraphic as Image;
            if (_showAvailableMovesButtonImage == null)
                _showAvailableMovesButtonImage = showAvailableMovesButton.GetComponent<Image>();

            _showAvailableMovesButtonSelectedSprite = showAvailableMovesButton.spriteState.selectedSprite;
        }

        private void RefreshShowAvailableMovesButtonVisual()
        {
            if (_showAvailableMovesButtonImage == null)
                CacheShowAvailableMovesButtonVisuals();

            if (_showAvailableMovesButtonImage == null)
                return;

            // overrideSprite draws in place of sprite, and null brings the normal sprite back. The
            // selected look appears only when the flag is on and a selected sprite exists.
            _showAvailableMovesButtonImage.overrideSprite = _showAvailableMoves && _showAvailableMovesButtonSelectedSprite != null
                ? _showAvailableMovesButtonSelectedSprite
                : null;
        }

        /// <summary>
        /// With a panel assigned this only opens it; without one it exits at once. The close sound
        /// plays in both cases.
        /// </summary>
        private void HandleQuitClicked()
        {
            audioView?.PlayClose();
            if (confirmExitPanel != null)
            {
                SetConfirmExitVisible(true);
                return;
            }

            if (_sceneController != null)
                _sceneController.QuitToSourceScene();
        }

        /// <summary>
        /// The latch and the disabled button together stop repeated clicks from calling
        /// QuitToSourceScene more than once.
        /// </summary>
        private void HandleConfirmExitClicked()
        {
            if (_exitConfirmed)
                return;

            _exitConfirmed = true;
            SetConfirmExitButtonEnabled(false);
            audioView?.PlayClose();

            if (_sceneController != null)
                _sceneController.QuitToSourceScene();
        }

        /// <summary>
        /// Shared by the cancel and close buttons; it hides the panel and leaves the exit latch
        /// unchanged.
        /// </summary>
        private void HandleCancelExitClicked()
        {
            audioView?.PlayButtonClick();
            SetConfirmExitVisible(false);
        }

        private void SetConfirmExitVisible(bool visible)
        {
            if (confirmExitPanel != null)
                confirmExitPanel.SetActive(visible);
        }

        private void SetConfirmExitButtonEnabled(bool enabled)
        {
            if (confirmExitButton != null)
                confirmExitButton.interactable = enabled;
        }
    }
}
