/*
 * Shows a pop-up two seconds after Start with the game paused at Time.timeScale 0, then hides it
 * and resumes at timeScale 1 when the close button is clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class InstructionsPanel : MonoBehaviour
{
    [SerializeField] private Button closePopUp;
    [SerializeField] private CanvasGroup instructionsPopUp;

    private void Awake()
    {
        SetInstructionsVisible(false);
    }
    void Start()
    {
        closePopUp.onClick.AddListener(CloseIntructions);
        
        LeanTween.delayedCall(2f, () => 
                {
                    Time.timeScale = 0f;
                    SetInstructionsVisible(true);
                });
    }

    private void CloseIntructions()
    {
        SetInstructionsVisible(false);
        Time.timeScale = 1f;
    }

    /// <summary>
    /// Alpha, interactable and raycast blocking change together, so the hidden pop-up neither shows
    /// nor catches clicks.
    /// </summary>
    private void SetInstructionsVisible(bool visible)
    {
        if (instructionsPopUp == null)
        {
            return;
        }

        instructionsPopUp.alpha = visible ? 1f : 0f;
        instructionsPopUp.interactable = visible;
        instructionsPopUp.blocksRaycasts = visible;
    }
   
}
