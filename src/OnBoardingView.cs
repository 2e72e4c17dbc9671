/*
 * Drives the onboarding hint panel. It picks the desktop or mobile list of OnBoardingIndication
 * steps, starts the step whose ID matches and concludes the rest. It animates the panel in and out
 * with LeanTween on unscaled time. Showing fades and scales the panel up, then enables raycasts
 * and schedules an automatic hide after displayDuration. TransitionToStep hides the panel, swaps
 * the step while it is hidden, then shows it again. EnableIndication, TransitionToStep and
 * DownBackground each call CancelLeanTweens first, which cancels the tracked scale tween and the
 * pending auto-hide.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class OnBoardingView : ViewBase
{
    [Header("Configuration")]
    [SerializeField] private bool isOnboardingForMobile;
    [SerializeField] private bool isTesting;
    [SerializeField] private float displayDuration = 2.5f;

    [Space]
    [SerializeField] private float indicationTime;
    [SerializeField] private RectTransform indicationBg;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private OnBoardingIndication[] indicationItems;
    [SerializeField] private OnBoardingIndication[] indicationItemsForMobile;
    [SerializeField] private Button questionButton;
    
    [Space]
    [Header("Map Instructions")]
    [SerializeField] private SpriteRenderer levelMapImg;

    // Posiciones X e Y de la imagen que simula que llega el jefe
    private Vector2 initialPosition = new (-870,425);
    private Vector2 downPosition = new (-870,-376);

    private LTDescr currentTween;
    private int autoHideTweenId = -1;

    public bool IsOnboardingForMobile => isOnboardingForMobile;

    private void Awake()
    {
        // Unless testing, the Inspector platform flag is overwritten with false, so the desktop
        // list is used.
        if (!isTesting) SetOnboardingPlatform();
    }

    private void SetOnboardingPlatform()
    {
        isOnboardingForMobile = false;
    }

    public override void Initialize()
    {
        // Initializing shows the panel straight away with the pop-in animation.
        EnableIndication(true); 
    }

    public bool HasIndication(int value)
    {
        // Only the list for the current platform is searched, and null entries are skipped.
        var indications = GetActiveIndications();
        if (indications == null)
            return false;

        foreach (var indication in indications)
        {
            if (indication != null && indication.IndicationID == value)
                return true;
        }

        return false;
    }

    public void SetIndication(int value)
    {
        var indications = GetActiveIndications();
        if (indications == null)
            return;

        foreach (var indication in indications)
        {
            if (indication == null)
                continue;

            // Every other non-null step is concluded, so if no ID matches, all steps end up
            // concluded.
            if (indication.IndicationID == value)
            {
                indication.Initialize();
            }
            else
            {
                indication.Conclude();
            }
        }
    }

    private OnBoardingIndication[] GetActiveIndications() => isOnboardingForMobile ? indicationItemsForMobile : indicationItems;

    public void EnableQuestionButton(bool value)
    {
        questionButton.interactable = value;
        // The button's first child is toggled together with interactability, so the button needs
        // at least one child.
        questionButton.transform.GetChild(0).gameObject.SetActive(value);
    }

    public void EnableIndication(bool value)
    {
        // Cancelling first keeps a pending auto-hide from closing a panel that was just reopened,
        // and keeps an older scale tween from competing with the new one.
        CancelLeanTweens();

        if (value)
        {
            indicationBg.gameObject.SetActive(true);
            // Resetting to alpha 0 and scale 0.8 gives the pop-in a fixed start, wherever a
            // previous tween left off.
            canvasGroup.alpha = 0f;
            indicationBg.localScale = Vector3.one * 0.8f;

            LeanTween.alphaCanvas(canvasGroup, 1f, indicationTime)
                .setIgnoreTimeScale(true)
                .setEase(LeanTweenType.easeOutQuad);

            currentTween = LeanTween.scale(indicationBg, Vector3.one, indicationTime)
                .setIgnoreTimeScale(true)
                .setEase(LeanTweenType.easeOutBack)
                .setOnComplete(() =>
                {
                    // Raycasts are blocked only after the pop-in completes, so clicks during the
                    // animation pass through. The auto-hide id is stored so CancelLeanTweens can
                    // stop it.
                    canvasGroup.blocksRaycasts = true;
                    autoHideTweenId = LeanTween.delayedCall(displayDuration, () => EnableIndication(false)).setIgnoreTimeScale(true).id;
                });
        }
        else
        {
            // Input is disabled at once, before the fade, and the hide takes half the show time:
            // 0.4 s when indicationTime is 0.8.
            canvasGroup.blocksRaycasts = false;

            LeanTween.alphaCanvas(canvasGroup, 0f, indicationTime / 2f)
                .setIgnoreTimeScale(true)
                .setEase(LeanTweenType.easeInQuad);

            currentTween = LeanTween.scale(indicationBg, Vector3.one * 0.8f, indicationTime / 2f)
                .setIgnoreTimeScale(true)
                .setEase(LeanTweenType.easeInBack)
                .setOnComplete(() =>
                {
                    // The panel is deactivated only after it has shrunk, so the fade-out stays
                    // visible.
                    indicationBg.gameObject.SetActive(false);
                });
        }
    }

    public void TransitionToStep(int stepId, Action onTransitionComplete = null)
    {
        CancelLeanTweens();
        canvasGroup.blocksRaycasts = false;
        LeanTween.alphaCanvas(canvasGroup, 0f, indicationTime / 2f)
            .setIgnoreTimeScale(true)
            .setEase(LeanTweenType.easeInQuad);

        currentTween = LeanTween.scale(indicationBg, Vector3.one * 0.8f, indicationTime / 2f)
            .setIgnoreTimeScale(true)
            .setEase(LeanTweenType.easeInBack)
            .setOnComplete(() =>
            {
                // The step is swapped at the end of the half-length fade-out, while the panel is
                // invisible, and the callback runs before the fade-in starts.
                SetIndication(stepId);
                onTransitionComplete?.Invoke();

                indicationBg.gameObject.SetActive(true);

                canvasGroup.alpha = 0f;
                indicationBg.localScale = Vector3.one * 0.8f;

                LeanTween.alphaCanvas(canvasGroup, 1f, indicationTime)
                    .setIgnoreTimeScale(true)
                    .setEase(LeanTweenType.easeOutQuad);

                // This nested tween replaces currentTween, so a later cancel reaches the show
                // phase.
                currentTween = LeanTween.scale(indicationBg, Vector3.one, indicationTime)
                    .setIgnoreTimeScale(true)
                    .setEase(LeanTweenType.easeOutBack)
                    .setOnComplete(() =>
                    {
                        canvasGroup.blocksRaycasts = true;
                        autoHideTweenId = LeanTween.delayedCall(displayDuration, () => EnableIndication(false)).setIgnoreTimeScale(true).id;
                    });
            });
    }

    public void CloseScreen()
    {
        // Hides at once with no animation.
        indicationBg.gameObject.SetActive(false);
        canvasGroup.blocksRaycasts = false;
    }

    public void CancelLeanTweens()
    {
        if (currentTween != null)
        {
            LeanTween.cancel(currentTween.id);
            // Ids are cleared after cancelling, so repeated calls do nothing.
            currentTween = null;
        }

        if (autoHideTweenId != -1)
        {
            LeanTween.cancel(autoHideTweenId);
            autoHideTweenId = -1;
        }
    }

    public void ChangeMapColor(bool changeColor)
    {
        if (levelMapImg != null)
        {
            // Dims the map to a third of full brightness when asked, otherwise restores white.
            if (changeColor) levelMapImg.color = new Color(0.333f, 0.333f, 0.333f);
            else levelMapImg.color = Color.white;
        }
    }

    public void DownBackground(bool isDown)
    {
        // This cancels any auto-hide, but the 1.4 s position change below is not tracked, so it
        // still runs after later cancels.
        CancelLeanTweens();

        if (isDown)
        {
            LeanTween.delayedCall(1.4f, () =>
            {
                // Positions are local to the panel's parent and use the fixed coordinates stored
                // above.
                indicationBg.transform.localPosition = downPosition;
            }).setIgnoreTimeScale(true);

            return;
        }

        LeanTween.delayedCall(1.4f, () =>
        {
            indicationBg.transform.localPosition = initialPosition;
        }).setIgnoreTimeScale(true);
    }

    public override void Disable()
    {
        // Disabling the view animates the panel out instead of deactivating it at once.
        EnableIndication(false);
    }
}
