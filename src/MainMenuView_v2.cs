/*
 * Runs a main menu screen that starts loading in Awake: a parallax background plus a slider tween
 * over loadingTime, whose completion stops the dotted title and reveals the town, menu and title
 * in turn. Menu buttons raise events by index. The new-game entry only raises OnNewGameRequested,
 * and the host then calls ShowGameOverwriteWarning or StartNewGame, which plays a chime, fades the
 * canvas and raises OnNewGame. A help menu offers a safe-position reload through
 * OnSafePositionLoadRequested. Two flags keep the menu buttons locked once either transition has
 * begun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MainMenuView_v2 : ViewBase
{
    #region Events
    public Action OnLoadData;
    public Action OnNewGameRequested;
    public Action OnNewGame;
    public Action<string> OnSelectLevel;
    public Action OnLoadingCompleted;
    public Action OnOpenCredits;
    public Action OnSafePositionLoadRequested;
    #endregion

    #region Public Fields

    [Header("Loading Properties")]
    [SerializeField]
    private RectTransform mainMenuBg;
    [SerializeField]
    private Slider loadingSlider;
    [SerializeField]
    private TextMeshProUGUI loadingTitleTxt;
    [SerializeField]
    private TextMeshProUGUI loadingValueTxt;
    [SerializeField]
    private float loadingTime;

    [Header("Parallax")]
    [SerializeField]
    private ParallaxBackground parallaxBackground;

    [Header("Menu Properties")]
    [SerializeField]
    private RectTransform townImage;

    [SerializeField]
    private RectTransform menuImage;
    [SerializeField]
    private RectTransform gameNameImg;
    [SerializeField]
    private Button[] menuButtons;
    [SerializeField]
    private Button selectionButton;
    [Space(20)]
    [SerializeField]
    private CanvasGroup alert;
    [SerializeField]
    private CanvasGroup levelsContent;
    [SerializeField]
    private CanvasGroup startLevelContent;

    [Header("Audio")]
    [SerializeField]
    private AudioSource uiAudioSource;
    [SerializeField]
    private AudioClip newGameChime;

    [Header("Fade Out")]
    [SerializeField]
    private CanvasGroup mainCanvasGroup;

    [Header("Game Overwrite Warning")]
    [SerializeField]
    private GameObject gameOverwriteWarning;
    [SerializeField]
    private Button cancelOverwriteButton;
    [SerializeField]
    private Button confirmOverwriteButton;
    [SerializeField]
    private RectTransform closeOverwriteButtonRoot;

    [Header("Help Menu")]
    [SerializeField]
    private Button helpMenuButton;
    [SerializeField]
    private GameObject helpMenu;
    [SerializeField]
    private Button refreshPlayerPositionButton;
    [SerializeField]
    private Button helpMenuCloseButton;

    [Space]
    [SerializeField]
    private List<Levels_v2> levels = new();

    [Header("Testing")]
    [SerializeField]
    private bool selectionLevelTesting;  // Usado para habilitar el botón de selección de nivel en testing
    [SerializeField]
    private bool selectionGenderTesting;  // Usado para habilitar el botón de selección de género en testing
    [SerializeField]
    private BaseElementInteractable selectGenderButton;

    /// <summary>
    /// Set when StartNewGame runs and never cleared in this component. Later calls therefore return
    /// early, and CloseHelpMenu keeps the menu locked.
    /// </summary>
    private bool _newGameTransitionStarted;
    /// <summary>
    /// Set by RequestSafePositionLoad and cleared by Initialize or
    /// CancelSafePositionLoadTransition. While it is set, further requests are ignored and closing
    /// the help menu does not unlock the menu.
    /// </summary>
    private bool _safePositionLoadTransitionStarted;
    /// <summary>
    /// Cached from closeOverwriteButtonRoot so that OnDestroy removes the listener from the same
    /// Button it was added to.
    /// </summary>
    private Button _closeOverwriteButton;

    #endregion

    #region Unity Lifecycle

    void Awake()
    {
        // Falls back to a ParallaxBackground on the background object when none was assigned in
        // the inspector.
        if (!parallaxBackground && mainMenuBg)
        {
            parallaxBackground = mainMenuBg.GetComponent<ParallaxBackground>();
        }

        EnableLoading();
        InitializeGameOverwriteWarning();
        InitializeHelpMenu();

        // If the game data finished loading before this view woke, the event has already fired.
        // The listeners are therefore attached directly instead of waiting for it.
        if (GameDataSaveLoaderController.IsGameLoaded)
        {
            OnLoadGame();
        }
        else
        {
            GameDataSaveLoaderController.OnLoadGame += OnLoadGame;
        }
    }

    void OnDestroy()
    {
        // Removing a delegate that was never added has no effect, so this line works whichever
        // path Awake took.
        GameDataSaveLoaderController.OnLoadGame -= OnLoadGame;
        RemoveGameOverwriteWarningListeners();
        RemoveHelpMenuListeners();
    }
    private void OnLoadGame()
    {
        for (int i = 0; i < menuButtons.Length; i++)
        {
            int copyIndex = i;
            menuButtons[i].onClick.AddListener(() => OnMenuButtonPressed(copyIndex));
        }
    }

    #endregion

    #region ViewBase Implementation

    public override void Initialize()
    {
        // Clears only the safe-position flag, so the help menu can request a reload again. The
        // new-game flag keeps its value.
        _safePositionLoadTransitionStarted = false;
        SetHelpMenuActive(false);
        alert.alpha = 0f;
        levelsContent.alpha = 1f;
        levelsContent.blocksRaycasts = true;
        startLevelContent.alpha = 0f;
        startLevelContent.blocksRaycasts = false;
        SetLevelesButtons();
    }

    #endregion

    #region Loading Logic
    private void EnableLoading()
    {
        if (parallaxBackground)
        {
            parallaxBackground.gameObject.SetActive(true);
            parallaxBackground.StartParallax();
        }

        InitializeLoadingSlider();
        StartLoadingAnimation();
    }

    private void InitializeLoadingSlider()
    {
        loadingSlider.gameObject.SetActive(true);
        loadingSlider.value = 0f;
    }

    private void StartLoadingAnimation()
    {
        // The coroutine is started by name with its argument so that OnLoadingComplete can stop it
        // with StopCoroutine(nameof(...)). The string form of StopCoroutine only stops coroutines
        // started through the string form.
        StartCoroutine(nameof(UpdateLoadingText), 1f);

        // This tween's completion, after loadingTime, ends loading and starts the menu reveal.
        LeanTween.value(loadingSlider.gameObject, 0f, 1f, loadingTime)
            .setOnUpdate(UpdateLoadingSlider)
            .setOnComplete(OnLoadingComplete);
    }

    private void UpdateLoadingSlider(float value)
    {
        loadingSlider.value = value;
        UpdatePercentageText(value);
    }

    private void UpdatePercentageText(float value)
    {
        // Turns the 0–1 value into a whole percentage: 0.456 becomes "46%".
        loadingValueTxt.text = $"{Mathf.RoundToInt(value * 100)}%";
    }

    private IEnumerator UpdateLoadingText(float interval)
    {
        string[] loadingTexts = { "Cargando.", "Cargando..", "Cargando..." };
        int index = 0;

        while (true)
        {
            loadingTitleTxt.text = loadingTexts[index];
            // The index wraps 0, 1, 2, 0, so the dots cycle once per interval until the coroutine
            // is stopped.
            index = (index + 1) % loadingTexts.Length;
            yield return new WaitForSeconds(interval);
        }
    }

    private void OnLoadingComplete()
    {
        // Stops only the title coroutine and leaves any other coroutine on this component running.
        StopCoroutine(nameof(UpdateLoadingText));
        OnLoadingCompleted?.Invoke();
        loadingSlider.gameObject.SetActive(false);
        EnableMenuAnim();
    }

    private void EnableMenuAnim()
    {
        AnimateTownImage(() =>
        {
            AnimateMenuAndGameName();
        });
    }

    private void AnimateTownImage(Action onComplete)
    {
        if (parallaxBackground)
        {
            // The parallax stops scrolling as the town begins to fade in.
            parallaxBackground.StopParallax();
        }

        // A zero-duration tween makes the town transparent before activation, so it fades in
        // rather than popping up.
        LeanTween.alpha(townImage, 0f, 0f);
        townImage.gameObject.SetActive(true);
        LeanTween.alpha(townImage, 1f, 1f)
            .setDelay(0.5f)
            .setOnComplete(onComplete);
    }

    private void AnimateMenuAndGameName()
    {
        // Zero-duration tweens collapse the menu and the title before activation, so both grow in
        // from nothing.
        menuImage.LeanScaleY(0f, 0f);
        gameNameImg.LeanScale(Vector3.zero, 0f);

        menuImage.gameObject.SetActive(true);
        menuImage.LeanScaleY(1f, 0.5f)
            .setDelay(0.5f)
            .setOnComplete(() =>
            {
                gameNameImg.LeanScale(new Vector3(1, 1, 1), 0.25f);
                // Both testing buttons are optional references. Each is shown only when its
                // testing flag is set, and is skipped when unassigned.
                if (selectionButton)
                {
                    selectionButton.gameObject.SetActive(selectionLevelTesting);
                }
                if (selectGenderButton)
                {
                    selectGenderButton.gameObject.SetActive(selectionGenderTesting);
                    selectGenderButton.SetActive(selectionGenderTesting);
                }
            });
    }
    #endregion

    #region Menu Interactions
    /// <summary>
    /// Only the label at buttonIndex is bold. An index outside the array leaves every label normal.
    /// </summary>
    public void OnPointerEnter(int buttonIndex)
    {
        for (int i = 0; i < menuButtons.Length; i++)
        {
            menuButtons[i].GetComponentInChildren<TextMeshProUGUI>().fontStyle = (i == buttonIndex) ? FontStyles.Bold : FontStyles.Normal;
        }
    }

    public void OnPointerExit()
    {
        for (int i = 0; i < menuButtons.Length; i++)
        {
            menuButtons[i].GetComponentInChildren<TextMeshProUGUI>().fontStyle = FontStyles.Normal;
        }
    }

    public void SetActiveLoadButton(bool isActive)
    {
        // Index 1 is the load entry. Safe-position recovery in the help menu follows its
        // visibility, so recovery is offered only while loading is.
        menuButtons[1].gameObject.SetActive(isActive);
        SetSafePositionRecoveryAvailable(isActive);
    }

    public void SetSafePositionRecoveryAvailable(bool isAvailable)
    {
        // Resolves the help-menu references by name first, so this also works before
        // InitializeHelpMenu has run or when the fields were left empty.
        ResolveHelpMenuReferences();

        if (refreshPlayerPositionButton != null)
        {
            refreshPlayerPositionButton.interactable = isAvailable;
        }
    }

    private void OnMenuButtonPressed(int buttonIndex)
    {
        // Index 0 requests a new game, 1 loads data and 2 opens the credits. Any other index is
        // ignored.
        switch (buttonIndex)
        {
            case 0:
                SetNewGame();
                break;
            case 1:
                SetLoadData();
                break;
            case 2:
                OnOpenCredits?.Invoke();
                break;
        }
    }
    #endregion

    #region Level Selection Logic

    void SetLevelesButtons()
    {
        for (int i = 0; i < levels.Count; i++)
        {
            int copyIndex = i;
            // Each click raises OnSelectLevel with the paired scene name, then swaps the panels.
            // blocksRaycasts changes with alpha, so the hidden panel stops receiving clicks.
            levels[i].LevelButton.onClick.AddListener(() =>
            {
                OnSelectLevel?.Invoke(levels[copyIndex].SceneName);
                levelsContent.alpha = 0f;
                levelsContent.blocksRaycasts = false;
                startLevelContent.alpha = 1f;
                startLevelContent.blocksRaycasts = true;
            });
        }
    }
    void SetDisableLevelsButtons()
    {
        for (int i = 0; i < levels.Count; i++)
        {
            // Clears the listeners that SetLevelesButtons added, so a later Initialize does not
            // stack new ones on top of old ones.
            levels[i].LevelButton.onClick.RemoveAllListeners();
        }
    }
    void SetBack()
    {
        levelsContent.alpha = 1f;
        levelsContent.blocksRaycasts = true;
        startLevelContent.alpha = 0f;
        startLevelContent.blocksRaycasts = false;
    }

    #endregion

    #region Data / Game Management

    private void SetLoadData()
    {
        OnLoadData?.Invoke();
    }

    /// <summary>
    /// Undoes the lock set by RequestSafePositionLoad so the player can try again. It clears the
    /// flag and re-enables both the refresh button and the menu buttons.
    /// </summary>
    public void CancelSafePositionLoadTransition()
    {
        _safePositionLoadTransitionStarted = false;
        SetSafePositionRecoveryAvailable(true);
        SetMenuButtonsInteractable(true);
    }

    private void SetNewGame()
    {
        // Only raises the request. The new game itself begins when StartNewGame is called, either
        // directly or through the warning's confirm button.
        OnNewGameRequested?.Invoke();
    }

    public void ShowGameOverwriteWarning()
    {
        // Without a panel this logs an error and returns, leaving the menu buttons usable.
        if (!gameOverwriteWarning)
        {
            Debug.LogError("[MainMenuView_v2] Cannot confirm New Game because the overwrite warning panel is not assigned.");
            return;
        }

        SetMenuButtonsInteractable(false);
        gameOverwriteWarning.SetActive(true);

        if (confirmOverwriteButton)
        {
            // Selecting the confirm button gives it EventSystem focus, so keyboard or controller
            // input starts there.
            confirmOverwriteButton.Select();
        }
    }

    public void StartNewGame()
    {
        // Ignores any second call, for example from a double click on confirm.
        if (_newGameTransitionStarted)
        {
            return;
        }

        _newGameTransitionStarted = true;
        SetMenuButtonsInteractable(false);

        // The chime path needs both the audio source and the clip; otherwise OnNewGame is raised
        // at once. With a 2.5 s clip, the canvas fades to 0 over 2.5 s and OnNewGame fires at 2.5
        // s. Without mainCanvasGroup the delay still applies, but nothing fades.
        if (uiAudioSource && newGameChime)
        {
            float clipDuration = newGameChime.length;
            uiAudioSource.PlayOneShot(newGameChime);

            if (mainCanvasGroup)
            {
                LeanTween.alphaCanvas(mainCanvasGroup, 0f, clipDuration);
            }

            LeanTween.delayedCall(clipDuration, () => OnNewGame?.Invoke());
        }
        else
        {
            OnNewGame?.Invoke();
        }
    }

    private void InitializeGameOverwriteWarning()
    {
        if (gameOverwriteWarning)
        {
            gameOverwriteWarning.SetActive(false);
        }

        if (cancelOverwriteButton)
        {
            cancelOverwriteButton.onClick.AddListener(HideGameOverwriteWarning);
        }

        if (confirmOverwriteButton)
        {
            confirmOverwriteButton.onClick.AddListener(ConfirmOverwriteAndStartNewGame);
        }

        // The close button is taken from the root object. If that object has no Button, no close
        // listener is added.
        _closeOverwriteButton = closeOverwriteButtonRoot
            ? closeOverwriteButtonRoot.GetComponent<Button>()
            : null;

        if (_closeOverwriteButton)
        {
            _closeOverwriteButton.onClick.AddListener(HideGameOverwriteWarning);
        }
    }

    /// <summary>
    /// Each removal mirrors a registration made in InitializeGameOverwriteWarning.
    /// </summary>
    private void RemoveGameOverwriteWarningListeners()
    {
        if (cancelOverwriteButton)
        {
            cancelOverwriteButton.onClick.RemoveListener(HideGameOverwriteWarning);
        }

        if (confirmOverwriteButton)
        {
            confirmOverwriteButton.onClick.RemoveListener(ConfirmOverwriteAndStartNewGame);
        }

        if (_closeOverwriteButton)
        {
            _closeOverwriteButton.onClick.RemoveListener(HideGameOverwriteWarning);
        }
    }

    private void InitializeHelpMenu()
    {
        ResolveHelpMenuReferences();

        if (helpMenuButton != null)
        {
            // Removing each listener before adding it keeps exactly one listener, even if this
            // method runs more than once.
            helpMenuButton.onClick.RemoveListener(OpenHelpMenu);
            helpMenuButton.onClick.AddListener(OpenHelpMenu);
        }

        if (refreshPlayerPositionButton != null)
        {
            refreshPlayerPositionButton.onClick.RemoveListener(RequestSafePositionLoad);
            refreshPlayerPositionButton.onClick.AddListener(RequestSafePositionLoad);
            // Recovery starts unavailable until SetSafePositionRecoveryAvailable(true) enables it.
            refreshPlayerPositionButton.interactable = false;
        }

        if (helpMenuCloseButton != null)
        {
            helpMenuCloseButton.onClick.RemoveListener(CloseHelpMenu);
            helpMenuCloseButton.onClick.AddListener(CloseHelpMenu);
        }

        SetHelpMenuActive(false);
    }

    private void ResolveHelpMenuReferences()
    {
        // `is null` tests the plain C# reference. A search runs only for a field that holds no
        // reference, and it needs the child's name to match exactly.
        if (helpMenu is null)
        {
            helpMenu = FindDescendantGameObject("HelpMenu");
        }

        if (helpMenuButton is null)
        {
            helpMenuButton = FindDescendantButton("HelpMenu_Button");
        }

        if (refreshPlayerPositionButton is null)
        {
            refreshPlayerPositionButton = FindDescendantButton("RefreshPlayerPosition_Button");
        }

        if (helpMenuCloseButton is null)
        {
            helpMenuCloseButton = FindDescendantButton("HelpMenuCloseButton");
        }
    }

    private GameObject FindDescendantGameObject(string objectName)
    {
        // Passing true includes inactive children, so a hidden panel can still be found. The
        // result also holds this object's own Transform, and the first match in that order is
        // returned, or null if none matches.
        Transform[] transforms = GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != null && transforms[i].name == objectName)
            {
                return transforms[i].gameObject;
            }
        }

        return null;
    }

    private Button FindDescendantButton(string objectName)
    {
        GameObject foundObject = FindDescendantGameObject(objectName);
        // Returns null both when no object has the name and when the object found has no Button.
        return foundObject != null ? foundObject.GetComponent<Button>() : null;
    }

    public void OpenHelpMenu()
    {
        ResolveHelpMenuReferences();

        // If the panel is still missing after resolution, this logs an error and leaves the menu
        // buttons unchanged.
        if (helpMenu == null)
        {
            Debug.LogError("[MainMenuView_v2] Cannot open the Help Menu because its panel is not assigned or present in the menu hierarchy.");
            return;
        }

        // The menu buttons stay locked while the help menu is open, until CloseHelpMenu runs.
        SetMenuButtonsInteractable(false);
        SetHelpMenuActive(true);
    }

    public void CloseHelpMenu()
    {
        SetHelpMenuActive(false);

        // The buttons are re-enabled only if neither transition has started. A reload requested
        // from the help menu therefore keeps them locked.
        if (!_safePositionLoadTransitionStarted && !_newGameTransitionStarted)
        {
            SetMenuButtonsInteractable(true);
        }
    }

    public void RequestSafePositionLoad()
    {
        // Returns early when a request is already under way, when there is no refresh button, or
        // when the button is not interactable. SetSafePositionRecoveryAvailable controls that last
        // case.
        if (_safePositionLoadTransitionStarted || refreshPlayerPositionButton == null || !refreshPlayerPositionButton.interactable)
        {
            return;
        }

        // The state is locked before the event is raised, so handlers see the menu disabled and a
        // repeated request is ignored.
        _safePositionLoadTransitionStarted = true;
        SetMenuButtonsInteractable(false);
        refreshPlayerPositionButton.interactable = false;
        SetHelpMenuActive(false);

        OnSafePositionLoadRequested?.Invoke();
    }

    private void SetHelpMenuActive(bool active)
    {
        // A missing panel makes this do nothing.
        ResolveHelpMenuReferences();

        if (helpMenu != null)
        {
            helpMenu.SetActive(active);
        }
    }

    private void RemoveHelpMenuListeners()
    {
        if (helpMenuButton != null)
        {
            helpMenuButton.onClick.RemoveListener(OpenHelpMenu);
        }

        if (refreshPlayerPositionButton != null)
        {
            refreshPlayerPositionButton.onClick.RemoveListener(RequestSafePositionLoad);
        }

        if (helpMenuCloseButton != null)
        {
            helpMenuCloseButton.onClick.RemoveListener(CloseHelpMenu);
        }
    }

    private void HideGameOverwriteWarning()
    {
        if (gameOverwriteWarning)
        {
            gameOverwriteWarning.SetActive(false);
        }

        // Re-enables the menu buttons regardless of the transition flags.
        SetMenuButtonsInteractable(true);
    }

    private void ConfirmOverwriteAndStartNewGame()
    {
        // Hides the panel before StartNewGame, which locks the menu buttons again. If a new game
        // has already started, StartNewGame returns and the buttons stay as they were.
        if (gameOverwriteWarning)
        {
            gameOverwriteWarning.SetActive(false);
        }

        StartNewGame();
    }

    private void SetMenuButtonsInteractable(bool interactable)
    {
        foreach (Button button in menuButtons)
        {
            // Unity's null check skips unassigned or destroyed entries in the array.
            if (button)
            {
                button.interactable = interactable;
            }
        }
    }

    #endregion

    #region Alert System

    public void ShowAlert()
    {
        // Fades in over 0.5 s, then at the one-second mark fades out over 0.5 s, so the alert is
        // hidden at about 1.5 s.
        LeanTween.alphaCanvas(alert, 1f, 0.5f);
        LeanTween.delayedCall(1f, () =>
        {
            if (alert)
                LeanTween.alphaCanvas(alert, 0f, 0.5f);
        });
    }

    #endregion
    public override void Disable()
    {
        // Stops the parallax, hides the help menu and clears the level listeners. The menu,
        // overwrite and help listeners stay in place until OnDestroy.
        if (parallaxBackground)
        {
            parallaxBackground.StopParallax();
        }

        SetHelpMenuActive(false);
        SetDisableLevelsButtons();
    }
}

[Serializable]
public class Levels_v2
{
    /// <summary>
    /// Pairs a level button with the scene name that its click passes to OnSelectLevel.
    /// </summary>
    public Button LevelButton;
    public string SceneName;
}
