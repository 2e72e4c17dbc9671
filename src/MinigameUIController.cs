/*
 * Drives a minigame's instruction panel and a CanvasGroup panel: it toggles the instruction
 * object, tweens the group's alpha and local Y, and raises a MinigameTutorialEvent for each show
 * or hide so other code can react. ShowPanel and ShowPanelAsPopup fade the group to full opacity
 * and slide it to Y 0 over animationDuration. The popup then waits displayDuration and reverses,
 * while HidePanelInstant snaps to the same hidden state with no tween.
 */
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MinigameUIController : MonoBehaviour
{
    [SerializeField] GameObject intructionPanel;
    [SerializeField] float animationDuration = 1.0f;
    /// <summary>
    /// Seconds the popup waits before hiding, counted from the call rather than from the end of the
    /// entry tween. With the defaults of 1 and 2, the entry ends at 1 s, the exit starts at 2 s and
    /// it ends at 3 s.
    /// </summary>
    [SerializeField] float displayDuration=2.0f;
    [SerializeField] CanvasGroup canvasPanel;

    public void HideInstructionPanel()
    {
        intructionPanel.gameObject.SetActive(false);
        MinigameTutorialEvent.Trigger(MinigameTutorialType.HideInstructions);
    }

    public void ShowInstructionPanel()
    {
        intructionPanel.gameObject.SetActive(true);
        MinigameTutorialEvent.Trigger(MinigameTutorialType.ShowInstructions);
    }

    /// <summary>
    /// Shows the panel with a fade-in and slide animation to its resting position
    /// </summary>
    public void ShowPanel()
    {
        // Set initial state
        canvasPanel.blocksRaycasts = true;
        canvasPanel.interactable = true;
        MinigameTutorialEvent.Trigger(MinigameTutorialType.ShowPanel);

        //for LeanTween
        LeanTween.alphaCanvas(canvasPanel, 1f, animationDuration)
           .setEase(LeanTweenType.easeInOutQuad);

        LeanTween.moveLocalY(canvasPanel.gameObject, 0f, animationDuration)
                 .setEase(LeanTweenType.easeInOutQuad);
    }

    public void ShowPanelAsPopup()
    {
        intructionPanel.SetActive(true);
        MinigameTutorialEvent.Trigger(MinigameTutorialType.ShowInstructions);

        //for LeanTween
        LeanTween.alphaCanvas(canvasPanel, 1f, animationDuration)
           .setEase(LeanTweenType.easeInOutQuad);

        LeanTween.moveLocalY(canvasPanel.gameObject, 0f, animationDuration)
                 .setEase(LeanTweenType.easeInOutQuad);

        // Hidden-state cleanup runs only in the fade's completion callback, so the panel keeps
        // blocking raycasts until alpha reaches 0.
        LeanTween.delayedCall(displayDuration, () =>
        {
            LeanTween.alphaCanvas(canvasPanel, 0f, animationDuration)
           .setEase(LeanTweenType.easeInOutQuad)
             .setOnComplete(() =>
             {
                intructionPanel.SetActive(false);
                MinigameTutorialEvent.Trigger(MinigameTutorialType.HideInstructions);
                canvasPanel.blocksRaycasts = false;
                canvasPanel.interactable = false;
             });

            // The exit target is one screen height below the parent origin, the same position
            // HidePanelInstant sets.
            LeanTween.moveLocalY(canvasPanel.gameObject, -Screen.height, animationDuration)
                     .setEase(LeanTweenType.easeInOutQuad);

        });
    }
    public void HidePanelInstant()
    {
        // Set final state
        canvasPanel.alpha = 0f;
        canvasPanel.blocksRaycasts = false;
        canvasPanel.interactable = false;

        // Set position
        canvasPanel.transform.localPosition = new Vector3(
            canvasPanel.transform.localPosition.x,
            -Screen.height, // Off-screen below
            canvasPanel.transform.localPosition.z
        );
        MinigameTutorialEvent.Trigger(MinigameTutorialType.HidePanel);
    }
}
