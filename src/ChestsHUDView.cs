/*
 * Drives a HUD element made of a chest counter text, a chest icon and a popup alert. Any reference
 * left empty in the inspector is looked up among the children, inactive ones included: the text
 * and icon by object name, the popup by type. Each setter resolves references again, so it works
 * even if it is called before Awake. Awake clears the counter and hides the popup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChestsHUDView : MonoBehaviour
{
    [Header("Text Box")]
    [SerializeField]
    protected TextMeshProUGUI chestsCounterText;

    [Header("Chest Icon")]
    [SerializeField]
    protected Image chestIconImage;

    [Header("PopUp")]
    [SerializeField]
    protected AlertUI chestPopup;
    [SerializeField]
    protected string chestMessage;
    [SerializeField]
    protected Sprite chestIcon;

    protected void Awake()
    {
        ResolveReferences();
        // Passing null leaves the counter empty until a value is set.
        SetChestCounterText(null);

        if (chestPopup != null)
            chestPopup.gameObject.SetActive(false);
    }

    public void SetChestIconImage(Sprite image)
    {
        ResolveReferences();
        if (chestIconImage == null)
            return;
        chestIconImage.sprite = image;
    }

    public void SetChestCounterText(string text)
    {
        ResolveReferences();
        if (chestsCounterText == null)
            return;
        chestsCounterText.text = text;
    }

    public void ShowChestPopUp()
    {
        if (chestPopup != null)
        {
            // The popup object is activated before the message and icon are set and the alert is
            // shown.
            chestPopup.gameObject.SetActive(true);
            chestPopup.SetAlert(chestMessage, chestIcon);
            chestPopup.ShowAlert();
        }
    }

    public void HideChestPopUp()
    {
        if (chestPopup != null)
            chestPopup.HideAlert();
    }

    /// <summary>
    /// Only empty fields are filled, so references assigned in the inspector take precedence.
    /// </summary>
    protected void ResolveReferences()
    {
        if (chestsCounterText == null)
            chestsCounterText = FindChildComponentByName<TextMeshProUGUI>("ChestCounterText");

        if (chestIconImage == null)
            chestIconImage = FindChildComponentByName<Image>("ChestIcon");

        if (chestPopup == null)
            chestPopup = GetComponentInChildren<AlertUI>(true);
    }

    protected T FindChildComponentByName<T>(string objectName) where T : Component
    {
        // Returns the first component whose object name matches exactly, searching this object and
        // its inactive children; returns null if none match.
        foreach (var component in GetComponentsInChildren<T>(true))
        {
            if (component != null && component.name == objectName)
                return component;
        }

        return null;
    }
}
