/*
 * Shows a modal error panel with a title and message and hides it when its close button is
 * clicked; it starts hidden.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ErrorController : MonoBehaviour
{
    [Header("UI Elements")]
    [SerializeField] private GameObject errorPanel;
    [SerializeField] private TextMeshProUGUI errorTitle;
    [SerializeField] private TextMeshProUGUI errorMessage;
    [SerializeField] private Button closeButton;

    private void Awake() {
        closeButton.onClick.AddListener(HideError);
        
        errorPanel.SetActive(false);
    }

    /// <summary>
    /// The text is written before the panel is shown, so calling this while the panel is open
    /// simply replaces the message.
    /// </summary>
    public void ShowError(string title, string message) {

        errorTitle.text = title;
        errorMessage.text = message;
        
        if (errorPanel != null)
        {
            errorPanel.SetActive(true);
        }
    }

    private void HideError() {
        if (errorPanel != null)
        {
            errorPanel.SetActive(false);
        }
    }
}
