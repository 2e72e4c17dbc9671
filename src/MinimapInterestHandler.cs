/*
 * Gathers the minimap interest markers under a parent, initializes each one with shared settings
 * and listens for their clicks. Initialize must run first, because it builds the map from each
 * marker's TeleportNameSO to the marker and then hides the parent. SetIsActive switches both click
 * handling and the parent's visibility. While it is active, a click hides every name label and
 * then shows only the label of the clicked marker.
 */
using System.Collections.Generic;
using UnityEngine;

public class MinimapInterestHandler : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] protected Transform interestLocationParent;
    protected MinimapInterestLocation[] _interestLocations;
    protected MinimapInterestSettingsSO _settings;

    protected Dictionary<TeleportNameSO, MinimapInterestLocation> _locationsMinimapMap;
    protected MinimapInterestLocation _locationSelected;
    protected bool _isActive;

    public virtual void Initialize(MinimapInterestSettingsSO settings)
    {
        _settings = settings;
        GetReferences();
        SetIsActive(false);
    }

    public virtual void SetIsActive(bool isActive)
    {
        _isActive = isActive;
        if(interestLocationParent == null)
        {
            return;
        }
        interestLocationParent.gameObject.SetActive(_isActive);
    }

    public void DesactivateLocations()
    {
        if(_interestLocations == null)
        {
            return;
        }
            
        foreach (var location in _interestLocations)
        {
            if (location != null)
            {
                location.ActivateLocationName(false);
            }
        }
    }

    protected virtual void GetReferences()
    {
        if (interestLocationParent == null)
        {
            interestLocationParent = transform;
        }

        // Passing true also finds markers on inactive objects, which matters because the parent
        // itself is hidden right after Initialize.
        _interestLocations = interestLocationParent.GetComponentsInChildren<MinimapInterestLocation>(true);
        _locationsMinimapMap = new();
        foreach (var location in _interestLocations)
        {
            // Markers without settings are neither initialized, subscribed nor mapped, yet they
            // still stay in _interestLocations.
            if (location == null || location.LocationSettings == null)
            {
                continue;
            }

            location.Initialize(_settings);
            location.ElementClicked += ElementInteractableClicked;
            // If two markers share the same settings asset, the later one overwrites the earlier
            // one in the map.
            _locationsMinimapMap[location.LocationSettings] = location;
        }
    }

    protected MinimapInterestLocation GetMinimapLocation(TeleportNameSO location)
    {
        // An unknown key falls back to the first marker found, and that marker can be one that was
        // skipped for having no settings.
        MinimapInterestLocation result = _interestLocations[0];
        if (_locationsMinimapMap.TryGetValue(location, out var value))
        {
            result = value;
        }
        return result;
    }

    protected virtual void ActivateLocation()
    {
        if(_locationSelected == null)
        {
            return;
        }
        _locationSelected.ActivateLocationName(true);
    }

    protected virtual void ElementInteractableClicked(TeleportNameSO locationSettings)
    {
        // Clicks are ignored while the minimap is hidden, so a label cannot be shown on a closed
        // map.
        if (!_isActive)
        {
            return;
        }
        // All labels are hidden first, which keeps at most one name visible at a time.
        DesactivateLocations();
        _locationSelected = GetMinimapLocation(locationSettings);
        ActivateLocation();
    }
}
