using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the minimap UI pieces the manager and the level layouts drive: the view, the interest
/// points and the map images.
/// </summary>
public class MinimapUIController : MonoBehaviour
{
    [SerializeField] private MinimapView minimapView;
    [SerializeField] private MinimapInterestHandler minimapInterestHandler;
    [SerializeField] private MinimapInterestSettingsSO interestSettings;
    [SerializeField] private Image minimapImage;
    [Tooltip("Other images that show the whole level map, such as the pause menu map.")]
    [SerializeField] private Image[] otherMapImages = new Image[0];

    public MinimapView MinimapView => minimapView;
    public MinimapInterestHandler MinimapInterestHandler => minimapInterestHandler;
    public Image MinimapImage => minimapImage;

    private void Awake()
    {
        if (minimapView == null) minimapView = GetComponentInChildren<MinimapView>(true);
        if (minimapInterestHandler == null) minimapInterestHandler = GetComponentInChildren<MinimapInterestHandler>(true);
    }

    /// <summary>
    /// Level layouts wire the interest points in Awake, so they are collected here, in Start.
    /// </summary>
    private void Start()
    {
        if (minimapInterestHandler != null && interestSettings != null)
        {
            minimapInterestHandler.Initialize(interestSettings);
        }
    }

    /// <summary>
    /// Sets the map on every view; a null sprite leaves the current one.
    /// </summary>
    public void SetMapSprite(Sprite sprite)
    {
        SetMinimapSprite(sprite);
        if (sprite == null || otherMapImages == null) return;
        foreach (Image image in otherMapImages)
        {
            if (image != null) image.sprite = sprite;
        }
    }

    /// <summary>
    /// Sets only the minimap window's map (for example the underground layer of Level 3).
    /// </summary>
    public void SetMinimapSprite(Sprite sprite)
    {
        if (minimapImage != null && sprite != null)
        {
            minimapImage.sprite = sprite;
        }
    }
}
