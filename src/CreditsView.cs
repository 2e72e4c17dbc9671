/*
 * Plays a credits sequence. After a delay the cash icon and credits text slide to their targets;
 * after a further wait the canvas fades out, the view deactivates and OnComplete fires. While the
 * credits play, a looping clip runs on a temporary AudioSource, with the menu music paused and the
 * playlist manager disabled. RestoreMainMenuMusic undoes this when the credits end, are closed,
 * disabled or destroyed. The close button can stop the sequence at any point without firing
 * OnComplete. EnsureInitialized records the starting positions and wires the button once.
 */
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CreditsView : ViewBase
{
    [SerializeField]
    private RectTransform cashIcon;
    [SerializeField]
    private RectTransform credits;
    [SerializeField]
    private CanvasGroup canvasGroup;
    [SerializeField]
    private RectTransform closeButtonRoot;

    [Header("Music")]
    [SerializeField]
    private AudioSource mainMenuMusicSource;
    [SerializeField, Range(0f, 1f)]
    private float creditsMusicVolume = 0.5f;
    [SerializeField]
    private AudioClip creditsMusic;
    [SerializeField]
    private LeanTweenType leanTweenType;

    [Space]
    [SerializeField, Min(0f)]
    private float animationStartDelay = 3f;

    [SerializeField]
    private float cashMoveDuration = 1f;

    [SerializeField]
    private float creditsMoveDuration = 1f;

    [SerializeField]
    private float fadeDuration = 0.5f;

    [SerializeField]
    private float waitDuration = 2f;

    /// <summary>
    /// Anchored positions the two elements tween to.
    /// </summary>
    [SerializeField]
    private Vector2 cashTargetPosition = new Vector2(0, -500);

    [SerializeField]
    private Vector2 creditsTargetPosition = new Vector2(0, -500);

    [Space]
    public UnityEvent OnComplete;

    /// <summary>
    /// Captured once, so every run starts from the layout positions rather than from where the
    /// previous run ended.
    /// </summary>
    private Vector2 initialCashPosition;
    private Vector2 initialCreditsPosition;
    private Button _closeButton;
    private bool _isInitialized;
    private MMSMPlaylistManagerExtended _playlistManager;
    /// <summary>
    /// The fields down to _mainMenuMusicWasPlaying remember what StartCreditsMusic changed;
    /// RestoreMainMenuMusic undoes it and clears them.
    /// </summary>
    private AudioSource _mainMenuMusicSource;
    private AudioSource _creditsMusicSource;
    private bool _playlistManagerWasEnabled;
    private bool _mainMenuMusicWasPlaying;

    private void Awake()
    {
        EnsureInitialized();
        Initialize();
    }

    private void OnDestroy()
    {
        RestoreMainMenuMusic();

        if (_closeButton)
            _closeButton.onClick.RemoveListener(CloseCredits);
    }

    private void OnDisable()
    {
        RestoreMainMenuMusic();
    }

    public override void Initialize()
    {
        EnsureInitialized();

        canvasGroup.alpha = 0;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;
    }

    public override void Disable()
    {
        RestoreMainMenuMusic();
        canvasGroup.alpha = 0;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;
    }

    public void StartAnimation()
    {
        gameObject.SetActive(true);
        EnsureInitialized();
        // Removes a previous run's tweens and delayed calls so their completion callbacks can't
        // fire during this run.
        CancelAnimation();
        MinigameTutorialEvent.Trigger(MinigameTutorialType.HidePanel);

        cashIcon.anchoredPosition = initialCashPosition;
        credits.anchoredPosition = initialCreditsPosition;
        canvasGroup.gameObject.SetActive(true);
        canvasGroup.alpha = 1;
        canvasGroup.blocksRaycasts = true;
        canvasGroup.interactable = true;
        StartCreditsMusic();
        
        // Both tweens share the start delay, but only the credits tween chains onward; with the
        // defaults (delay 3, move 1, wait 2, fade 0.5) the view deactivates about 6.5 seconds
        // after starting.
        LeanTween.move(cashIcon, cashTargetPosition, cashMoveDuration)
            .setDelay(animationStartDelay)
            .setEase(leanTweenType);
        
        LeanTween.move(credits, creditsTargetPosition, creditsMoveDuration)
            .setDelay(animationStartDelay)
            .setEase(leanTweenType)
            .setOnComplete(WaitBeforeFadeOut);
    }

    private void WaitBeforeFadeOut()
    {
        // The delayed call is tied to this object, so CancelAnimation also removes it.
        LeanTween.delayedCall(gameObject, waitDuration, FadeOutCanvasGroup);
    }

    private void FadeOutCanvasGroup()
    {
        LeanTween.alphaCanvas(canvasGroup, 0, fadeDuration)
            .setEase(LeanTweenType.easeInOutQuad)
            .setOnComplete(OnFadeComplete);
    }

    private void OnFadeComplete()
    {
        // Disable restores the music before deactivation; the OnDisable call that follows then
        // finds nothing to restore.
        Disable();
        gameObject.SetActive(false);
        OnComplete?.Invoke();
    }

    private void EnsureInitialized()
    {
        if (_isInitialized)
            return;

        initialCashPosition = cashIcon.anchoredPosition;
        initialCreditsPosition = credits.anchoredPosition;
        // Without a Button an error is logged, but the credits still play and then end through the
        // fade.
        _closeButton = closeButtonRoot ? closeButtonRoot.GetComponent<Button>() : null;

        if (_closeButton)
            _closeButton.onClick.AddListener(CloseCredits);
        else
            Debug.LogError("[CreditsView] The credits close button is not assigned or has no Button component.");

        _isInitialized = true;
    }

    private void CloseCredits()
    {
        CancelAnimation();
        Disable();
        gameObject.SetActive(false);
    }

    private void CancelAnimation()
    {
        LeanTween.cancel(gameObject);
        LeanTween.cancel(cashIcon.gameObject);
        LeanTween.cancel(credits.gameObject);
        LeanTween.cancel(canvasGroup.gameObject);
    }

    private void StartCreditsMusic()
    {
        // Clears any earlier credits source first so repeated starts don't stack AudioSources.
        RestoreMainMenuMusic();

        if (!creditsMusic)
        {
            Debug.LogWarning("[CreditsView] No credits music clip is assigned.", this);
            return;
        }

        // A source assigned in the inspector is preferred; otherwise the playlist manager's
        // current source is used, and only in that case is the manager disabled.
        _mainMenuMusicSource = mainMenuMusicSource;
        if (!_mainMenuMusicSource)
        {
            _playlistManager = FindObjectOfType<MMSMPlaylistManagerExtended>();
            _playlistManagerWasEnabled = _playlistManager && _playlistManager.enabled;
            _mainMenuMusicSource = _playlistManager ? _playlistManager.CurrentAudioSource : null;
        }

        // Remembered so restoring only unpauses music that this view paused.
        _mainMenuMusicWasPlaying = _mainMenuMusicSource && _mainMenuMusicSource.isPlaying;
        if (_playlistManager)
            _playlistManager.enabled = false;

        if (_mainMenuMusicWasPlaying)
            _mainMenuMusicSource.Pause();

        // Added at runtime and destroyed in RestoreMainMenuMusic.
        _creditsMusicSource = gameObject.AddComponent<AudioSource>();
        _creditsMusicSource.playOnAwake = false;
        _creditsMusicSource.clip = creditsMusic;
        _creditsMusicSource.loop = true;
        _creditsMusicSource.volume = creditsMusicVolume;
        _creditsMusicSource.spatialBlend = 0f;
        // Sends the credits music through the same mixer group as the menu music.
        if (_mainMenuMusicSource)
            _creditsMusicSource.outputAudioMixerGroup = _mainMenuMusicSource.outputAudioMixerGroup;
        _creditsMusicSource.Play();
    }

    private void RestoreMainMenuMusic()
    {
        if (_creditsMusicSource)
        {
            _creditsMusicSource.Stop();
            Destroy(_creditsMusicSource);
            _creditsMusicSource = null;
        }

        if (_mainMenuMusicWasPlaying && _mainMenuMusicSource)
            _mainMenuMusicSource.UnPause();

        // Restores the manager's earlier enabled state rather than forcing it on.
        if (_playlistManager)
            _playlistManager.enabled = _playlistManagerWasEnabled;

        // Clearing makes a second call a no-op, since several paths (Disable, OnDisable,
        // OnDestroy, a new start) call this.
        _playlistManager = null;
        _mainMenuMusicSource = null;
        _playlistManagerWasEnabled = false;
        _mainMenuMusicWasPlaying = false;
    }
}
