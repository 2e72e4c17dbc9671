/*
 * Each setter switches one piece of the window through WorldObjectActivation. The close button
 * does not hide anything itself: it only raises a game event, and whoever listens for that event
 * does the actual closing.
 */
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The minimap window: map panel, close button, pause panel and kingdom name.
/// </summary>
public class MinimapView : MonoBehaviour
{
    [SerializeField] private GameObject minimapPanel;
    [SerializeField] private GameObject closeButton;
    [SerializeField] private GameObject pausePanel;
    [SerializeField] private TMP_Text kingdomNameText;

    /// <summary>
    /// With no panel assigned, this falls back to this object's own state. activeInHierarchy is
    /// false whenever any parent is inactive.
    /// </summary>
    public bool IsActive => minimapPanel != null ? minimapPanel.activeInHierarchy : gameObject.activeInHierarchy;

    private void Awake()
    {
        // The listener is added once, in Awake. A close button without a Button component simply
        // does nothing on click.
        Button button = closeButton != null ? closeButton.GetComponent<Button>() : null;
        if (button != null)
        {
            button.onClick.AddListener(RequestClose);
        }
    }

    /// <summary>
    /// Closing goes through the manager's "MinimapClosing" request, like the toggle key.
    /// </summary>
    public void RequestClose()
    {
        MMGameEvent.Trigger("MinimapClosing");
    }

    public void SetActiveMinimapPanel(bool isActive)
    {
        WorldObjectActivation.SetActive(minimapPanel, isActive);
    }

    public void SetActiveCloseButton(bool isActive)
    {
        WorldObjectActivation.SetActive(closeButton, isActive);
    }

    public void SetActivePausePanel(bool isActive)
    {
        WorldObjectActivation.SetActive(pausePanel, isActive);
    }

    public void SetKingdomName(string kingdomName)
    {
        if (kingdomNameText != null)
        {
            // A null name clears the label rather than leaving the previous kingdom's name on
            // screen.
            kingdomNameText.text = kingdomName ?? string.Empty;
        }
    }
}
