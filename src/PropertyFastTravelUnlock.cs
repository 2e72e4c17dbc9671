/*
 * Shows or hides a fast-travel portal by whether a property is owned, and mirrors that state into
 * TeleportManager. Ownership comes from a scene FarmUpgradeManager whose Settings match the
 * assigned asset, else from the PropertiesStorage saved state, else from the asset's
 * ownedByDefault. Awake and Start force a refresh; Update polls on unscaled time and applies only
 * when ownership differs from the last applied value.
 */
using UnityEngine;

[DefaultExecutionOrder(100)]
public class PropertyFastTravelUnlock : MonoBehaviour
{
    [Header("Property")]
    [SerializeField]
    private FarmSettingsSO propertySettings;

    [Header("Fast Travel")]
    [Tooltip("The TeleporterBase child that becomes available after this property is purchased.")]
    [SerializeField]
    private GameObject portalRoot;
    [SerializeField]
    [Min(0.1f)]
    private float ownershipRefreshInterval = 0.25f;

    private FarmUpgradeManager _propertyManager;
    private TeleporterOnLevelsExtended _teleporter;
    private TeleportManager _teleportManager;
    /// <summary>
    /// Null means nothing has been applied yet, so the first non-forced refresh still applies.
    /// </summary>
    private bool? _lastAppliedOwnership;
    private float _nextOwnershipRefreshTime;

    public FarmSettingsSO PropertySettings
    {
        get { return propertySettings; }
    }

    public GameObject PortalRoot
    {
        get { return portalRoot; }
    }

    private void Awake()
    {
        ResolveReferences();
        RefreshOwnership(true);
    }

    private void Start()
    {
        ResolveReferences();
        RefreshOwnership(true);
    }

    private void Update()
    {
        // Unscaled time keeps polling while timeScale is 0; a refresh at 5.0 s with the default
        // interval schedules the next at 5.25 s.
        if (Time.unscaledTime < _nextOwnershipRefreshTime)
        {
            return;
        }

        _nextOwnershipRefreshTime = Time.unscaledTime + ownershipRefreshInterval;
        RefreshOwnership(false);
    }

    /// <summary>
    /// Clears cached references and the last applied state so the next refresh re-resolves against
    /// the new settings; it does not refresh by itself.
    /// </summary>
    public void Configure(FarmSettingsSO settings, GameObject teleporterRoot)
    {
        propertySettings = settings;
        portalRoot = teleporterRoot;

        _propertyManager = null;
        _teleporter = null;
        _teleportManager = null;
        _lastAppliedOwnership = null;
    }

    public void RefreshOwnership(bool force)
    {
        ResolveReferences();

        bool isOwned = ResolveOwnership();
        if (!force && _lastAppliedOwnership.HasValue && _lastAppliedOwnership.Value == isOwned)
        {
            return;
        }

        _lastAppliedOwnership = isOwned;

        // Only the portal object is toggled here; TeleportManager is told separately so its own
        // active state matches.
        if (portalRoot != null && portalRoot.activeSelf != isOwned)
        {
            portalRoot.SetActive(isOwned);
        }

        if (_teleportManager != null && _teleporter != null && _teleporter.TeleportReference != null)
        {
            _teleportManager.SetTeleportActive(_teleporter.TeleportReference, isOwned);
        }
    }

    private bool ResolveOwnership()
    {
        if (_propertyManager != null)
        {
            // Ownership held by a live manager takes precedence over saved data.
            return _propertyManager.IsOwned;
        }

        PropertiesStorage storage = PropertiesStorage.Instance;
        if (storage != null && propertySettings != null
            && storage.TryGetState(propertySettings, out FarmDataSave savedState, true)
            && savedState != null)
        {
            return savedState.isOwned;
        }

        return propertySettings != null && propertySettings.ownedByDefault;
    }

    private void ResolveReferences()
    {
        if (portalRoot == null)
        {
            TeleporterOnLevelsExtended localPortal = GetComponentInChildren<TeleporterOnLevelsExtended>(true);
            portalRoot = localPortal != null ? localPortal.gameObject : null;
        }

        if (_teleporter == null && portalRoot != null)
        {
            _teleporter = portalRoot.GetComponent<TeleporterOnLevelsExtended>();
            if (_teleporter == null)
            {
                _teleporter = portalRoot.GetComponentInChildren<TeleporterOnLevelsExtended>(true);
            }
        }

        if (_propertyManager == null && propertySettings != null)
        {
            // Matched by reference to the same settings asset, inactive managers included; while
            // no match exists, this scene-wide search repeats on every refresh.
            FarmUpgradeManager[] managers = Object.FindObjectsByType<FarmUpgradeManager>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < managers.Length; i++)
            {
                if (managers[i] != null && managers[i].Settings == propertySettings)
                {
                    _propertyManager = managers[i];
                    break;
                }
            }
        }

        if (_teleportManager == null)
        {
            _teleportManager = Object.FindFirstObjectByType<TeleportManager>(FindObjectsInactive.Include);
        }
    }
}
