/*
 * Shows or hides a tutorial overlay made of a background frame, a desktop controls panel, a mobile
 * controls panel and a close button. Each CanvasGroup's alpha, raycast blocking and
 * interactability are set together. Only the panel for the current platform can be shown; the
 * other is always hidden. Initialize wires the close button to hide the overlay, and Disable
 * removes its listeners.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutorialView :  ViewBase
{
    [SerializeField] private CanvasGroup backgroundCanvasGroup;
    [SerializeField] private CanvasGroup platformCanvasGroup;
    [SerializeField] private CanvasGroup mobileCanvasGroup;
    [SerializeField] private Button closeBtn;

    private bool _isMobile;

    private void Awake()
    {
        // Hidden at Awake, before Initialize runs; _isMobile is still false, so the desktop branch
        // is taken.
        Show(false);
    }

    public override void Initialize()
    {
        // Each Initialize adds another listener unless Disable ran in between.
        closeBtn.onClick.AddListener(() => Show(false));
        // The platform is set to desktop here, so the mobile panel stays hidden.
        _isMobile = false;
    }

    public void Show(bool show)
    {
        if (_isMobile)
        {
            ShowMobileControls(show);
            ShowPlatformsControls(false);
        }
        else
        {
            ShowMobileControls(false);
            ShowPlatformsControls(show);
        }

        ShowBackgroundFrame(show);
        ShowCloseButton(show);
    }

    private void ShowPlatformsControls(bool show)
    {
        if (platformCanvasGroup != null)
        {
            platformCanvasGroup.alpha = show ? 1 : 0;
            platformCanvasGroup.blocksRaycasts = show;
            platformCanvasGroup.interactable = show;
        }
    }

    private void ShowBackgroundFrame(bool show)
    {
        if (backgroundCanvasGroup != null)
        {
            backgroundCanvasGroup.alpha = show ? 1 : 0;
            backgroundCanvasGroup.blocksRaycasts = show;
            backgroundCanvasGroup.interactable = show;
        }
    }

    private void ShowMobileControls(bool show)
    {
        if (mobileCanvasGroup != null)
        {
            mobileCanvasGroup.alpha = show ? 1 : 0;
            mobileCanvasGroup.blocksRaycasts = show;
            mobileCanvasGroup.interactable = show;
        }
    }

    private void ShowCloseButton(bool show)
    {
        if (closeBtn != null)
        {
            closeBtn.gameObject.SetActive(show);
        }
    }

    public override void Disable()
    {
        closeBtn.onClick.RemoveAllListeners();
    }
}
