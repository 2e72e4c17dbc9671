/*
 * Runs a main menu screen: a timed loading bar, a chained intro animation that reveals the menu,
 * and menu buttons that raise events by index. Menu button listeners are attached only when
 * GameDataSaveLoaderController.OnLoadGame fires. Awake subscribes to that event and OnDestroy
 * unsubscribes. Level buttons are wired in Initialize and cleared in Disable, and each click
 * raises OnSelectLevel and swaps the level list for the start-level panel. The events are plain
 * Action fields, so a handler must attach before a press, or the ?.Invoke calls do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MainMenuView : ViewBase
{
    #region Events
    public Action OnLoadData;
    public Action OnNewGame;
    public Action<string> OnSelectLevel;
    public Action OnLoadingCompleted;
    public Action OnOpenCredits;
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
    [SerializeField]
    private RectTransform nalaImage;

    [Header("Menu Properties")]
    [SerializeField]
    private RectTransform[] mountainsImage;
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

    [Space]
    [SerializeField]
    private List<Levels> levels = new();

    [Header("Testing")]
    [SerializeField]
    private bool selectionLevelTesting;  // Usado para habilitar el botón de selección de nivel en testing
    [SerializeField]
    private bool selectionGenderTesting;  // Usado para habilitar el botón de selección de género en testing
    [SerializeField]
    private BaseElementInteractable selectGenderButton;

    #endregion

    #region Unity Lifecycle

    void Awake()
    {
        GameDataSaveLoaderController.OnLoadGame += OnLoadGame;
    }

    void OnDestroy()
    {
        GameDataSaveLoaderController.OnLoadGame -= OnLoadGame;
    }
    private void OnLoadGame()
    {
        // The loop copies i into copyIndex because every lambda would otherwise capture the same
        // loop variable. With three buttons, each would then report index 3, which
        // OnMenuButtonPressed ignores.
        for (int i = 0; i < menuButtons.Length; i++)
        {
            int copyIndex = i;
            menuButtons[i].onClick.AddListener(() => OnMenuButtonPressed(copyIndex));
        }
    }

    #endregion

    #region ViewBase Implementation

    /// <summary>
    /// Resets the panels to their starting state: the alert is hidden, the level list is visible
    /// and clickable, and the start-level panel is transparent and ignores clicks. The level
    /// buttons are then wired.
    /// </summary>
    public override void Initialize()
    {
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
        ActivateNalaImage();
        PositionMainMenuBackground();
        InitializeLoadingSlider();
        StartLoadingAnimation();
        // The background tween runs for loadingTime, the same duration as the slider tween, and
        // its completion ends loading and starts the menu animation.
        LeanTween.moveLocalX(mainMenuBg.gameObject, -470, loadingTime).setOnComplete(OnLoadingComplete);
    }

    private void ActivateNalaImage()
    {
        nalaImage.gameObject.SetActive(true);
    }

    private void PositionMainMenuBackground()
    {
        mainMenuBg.localPosition = new Vector2(470, mainMenuBg.localPosition.y);
    }

    private void InitializeLoadingSlider()
    {
        loadingSlider.gameObject.SetActive(true);
        loadingSlider.value = 0f;
    }

    private void StartLoadingAnimation()
    {
        // The dotted title runs as its own coroutine, one step per second, until OnLoadingComplete
        // stops it.
        StartCoroutine(UpdateLoadingText(1f));

        LeanTween.value(loadingSlider.gameObject, 0f, 1f, loadingTime)
            .setOnUpdate(UpdateLoadingSlider);
    }

    private void UpdateLoadingSlider(float value)
    {
        loadingSlider.value = value;
        UpdatePercentageText(value);
    }

    private void UpdatePercentageText(float value)
    {
        // Turns the 0–1 tween value into a whole percentage: 0.456 becomes 45.6 and rounds to
        // "46%".
        loadingValueTxt.text = $"{Mathf.RoundToInt(value * 100)}%";
    }

    private IEnumerator UpdateLoadingText(float interval)
    {
        string[] loadingTexts = { "Cargando.", "Cargando..", "Cargando..." };
        int index = 0;

        while (true)
        {
            loadingTitleTxt.text = loadingTexts[index];
            // The modulo wraps the index 0, 1, 2, 0, so the dots keep cycling for as long as the
            // coroutine runs.
            index = (index + 1) % loadingTexts.Length;
            yield return new WaitForSeconds(interval);
        }
    }

    private void OnLoadingComplete()
    {
        // StopAllCoroutines ends the endless text loop, together with any other coroutine running
        // on this component.
        StopAllCoroutines();
        OnLoadingCompleted?.Invoke();
        loadingSlider.gameObject.SetActive(false);
        EnableMenuAnim();
    }

    /// <summary>
    /// Both mountains move in parallel, but only the second one's completion continues the chain to
    /// the town fade and then the menu. With these values the town starts after about three
    /// seconds: a 1 s move, a 1 s delay, then another 1 s move.
    /// </summary>
    private void EnableMenuAnim()
    {
        AnimateMountains(mountainsImage[0].gameObject, -515f, -828f, 1f);
        AnimateMountains(mountainsImage[1].gameObject, 329f, 735f, 1f, () =>
        {
            AnimateTownImage(() =>
            {
                AnimateMenuAndGameName();
            });
        });
    }

    private void AnimateMountains(GameObject img, float startX, float endX, float duration, Action onComplete = null)
    {
        img.SetActive(true);

        // The first tween moves to startX over duration, and the second waits one more second
        // before moving to endX. Each call therefore takes about 2 × duration + 1 seconds.
        LeanTween.moveLocalX(img, startX, duration).setOnComplete(() =>
        {
            LeanTween.moveLocalX(img, endX, duration)
                .setDelay(1f)
                .setOnComplete(onComplete);
        });
    }

    private void AnimateTownImage(Action onComplete)
    {
        // A zero-duration tween makes the town fully transparent before it is activated, so it
        // fades in rather than appearing at full opacity.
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
                // The testing flags decide whether the level and gender selection buttons appear
                // once the title starts growing.
                selectionButton.gameObject.SetActive(selectionLevelTesting);
                selectGenderButton.gameObject.SetActive(selectionGenderTesting);
                selectGenderButton.SetActive(selectionGenderTesting);
            });
    }
    #endregion

    #region Menu Interactions
    /// <summary>
    /// Only the label whose index equals buttonIndex is bold. An index outside the array leaves
    /// every label normal.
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
        // Index 1 is the load entry, matching case 1 in OnMenuButtonPressed.
        menuButtons[1].gameObject.SetActive(isActive);
    }

    private void OnMenuButtonPressed(int buttonIndex)
    {
        // Index 0 starts a new game, 1 loads data and 2 opens the credits. Any other index does
        // nothing.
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
            // Each click raises OnSelectLevel with the paired scene name, then hides the list and
            // shows the start-level panel. blocksRaycasts changes together with alpha, so the
            // hidden panel stops receiving clicks.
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
            // RemoveAllListeners clears the listeners that SetLevelesButtons added in code, so a
            // later Initialize does not stack new ones on top of old ones.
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

    private void SetNewGame()
    {
        OnNewGame?.Invoke();
    }

    #endregion

    #region Alert System

    public void ShowAlert()
    {
        // The alert fades in over 0.5 s and stays fully visible until the one-second call fires.
        // It then fades out over 0.5 s and is hidden at about 1.5 s.
        LeanTween.alphaCanvas(alert, 1f, 0.5f);
        LeanTween.delayedCall(1f, () =>
        {
            // Unity's null check skips the fade-out if the alert was destroyed in the meantime.
            if (alert)
                LeanTween.alphaCanvas(alert, 0f, 0.5f);
        });
    }

    #endregion
    public override void Disable()
    {
        SetDisableLevelsButtons();
    }
}

[Serializable]
public class Levels
{
    /// <summary>
    /// Pairs a level button with the scene name that its click passes to OnSelectLevel.
    /// </summary>
    public Button LevelButton;
    public string SceneName;
}
