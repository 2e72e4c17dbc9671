/*
 * A clickable minimap marker for one TeleportNameSO that shows a point sprite, a name-label sprite
 * and the location's name text. On Awake it hides its label and moves to the x and y of
 * interestTransform. Initialize then applies the sprites from the shared settings. A pointer click
 * raises ElementClicked with its settings, which MinimapInterestHandler subscribes to.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MinimapInterestLocation : MonoBehaviour, IPointerClickHandler
{
    public Action<TeleportNameSO> ElementClicked;
    public TeleportNameSO LocationSettings => locationSettings;

    [Header("Dependencies")]
    [SerializeField] protected Image interestLocationSprite;
    [SerializeField] protected Image interestLocationNameSprite;
    [SerializeField] protected TextMeshProUGUI interestName;
    [SerializeField] protected Transform interestTransform;

    [Header("Settings")]
    [SerializeField] protected TeleportNameSO locationSettings;

    /// <summary>
    /// The label text is refreshed right away, so settings assigned at runtime appear without
    /// calling Initialize again.
    /// </summary>
    public virtual void SetLocationSettings(TeleportNameSO settings)
    {
        locationSettings = settings;
        SetInterestLocationName();
    }

    protected virtual void Awake()
    {
        ActivateLocationName(false);
        SetMinimapLocation();
    }

    public virtual void Initialize(MinimapInterestSettingsSO settings)
    {
        SetLocationImage(settings.locationPointSprite);
        SetLocationNameImage(settings.locationNameSprite);
        SetInterestLocationName();
    }

    public virtual void ActivateLocationName(bool isActivate) 
    {
        if (interestLocationNameSprite != null)
        {
            interestLocationNameSprite.gameObject.SetActive(isActivate);
        }
    }

    protected virtual void SetLocationImage(Sprite sprite)
    {
        if (interestLocationSprite != null)
        {
            interestLocationSprite.sprite = sprite;
        }
    }

    protected virtual void SetLocationNameImage(Sprite sprite)
    {
        if (interestLocationNameSprite != null)
        {
            interestLocationNameSprite.sprite = sprite;
        }
    }

    protected virtual void SetInterestLocationName()
    {
        if (interestName != null)
        {
            // Missing settings give an empty label rather than an exception.
            interestName.text = locationSettings != null ? locationSettings.teleportName : string.Empty;
        }
    }

    protected virtual void SetMinimapLocation()
    {
        if(interestTransform == null)
        {
            return;
        }
        // Only x and y follow the tracked transform, and z is forced to 0 so the marker sits on
        // the minimap plane.
        transform.position = new Vector3(interestTransform.position.x,interestTransform.position.y,0);
    }

    /// <summary>
    /// Unity's EventSystem calls this through IPointerClickHandler, and the work is passed to a
    /// virtual method so subclasses can change what a click does.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        ElementClickedMethod();
    }

    protected virtual void ElementClickedMethod()
    {
        ElementClicked?.Invoke(locationSettings);
    }
}
