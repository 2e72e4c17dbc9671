/*
 * Holds the parts of one alert entry. SetAlert writes the message into whichever text components
 * are assigned and sets the icon. ShowAlert and HideAlert only fire animator triggers, and
 * OnHideAnimationEnd destroys the object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AlertUI : MonoBehaviour
{
    [SerializeField] private Text alertText;
    [SerializeField] private Image alertIcon;
    [SerializeField] private Animator animator;

    [SerializeField] private TextMeshProUGUI textMeshAlertText;
    [SerializeField] private bool usingTextMeshPro = false;

    public void SetAlert(string message, Sprite icon)
    {
        SelectingMessageText();

        if (alertText != null)
        {
            alertText.text = message;
        }

        if (textMeshAlertText != null)
        {
            textMeshAlertText.text = message;
        }

        alertIcon.sprite = icon;
    }

    public void ShowAlert()
    {
        animator.SetTrigger("Show");
    }

    public void HideAlert()
    {
        animator.SetTrigger("Hide");
    }

    public void OnHideAnimationEnd()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// usingTextMeshPro decides which of the two text components is visible, and either one may be
    /// unassigned.
    /// </summary>
    private void SelectingMessageText()
    {
        if (alertText != null)
        {
            alertText.gameObject.SetActive(!usingTextMeshPro);
        }

        if (textMeshAlertText != null)
        {
            textMeshAlertText.gameObject.SetActive(usingTextMeshPro);
        }
    }
}
