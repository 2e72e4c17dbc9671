/*
 * Positions Level 3 fast-travel buttons and minimap markers from a fixed table of source-image
 * pixels, and switches the minimap and fast-travel map between surface and underground sprites.
 * Awake matches table rows to scene teleporters by the name of their ancestor under
 * "TeleportPoints", clones extra buttons and markers when too few exist, links them to waypoints
 * and installs a button visibility filter. Start, the "MinimapOpened" and "TeleportEntered" game
 * events and the room-entry callback then reapply sprites, positions and the unlock, re-resolving
 * any scene reference that is still null. The shared _showingUnderground flag decides which
 * sprite, markers and buttons are shown, and it is forced back to surface whenever the unlock
 * lapses. The unlock combines the persisted room-entry flag with the Resistencia waypoint being
 * active, and is saved as JSON under a fixed key.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Applies the Level 3 reusable waypoint model to every minimap view.
///
/// The map table stores pixels in a 1254 px source rectangle. We never assume
/// Image.rectTransform maps directly to that rectangle when preserveAspect is on.
/// Points are converted through the visible Sprite rectangle.
///
/// Unlock state persists between scene loads. The minimap switch only shows
/// after the Resistance room is entered and the Resistance teleport is active.
/// </summary>
[DefaultExecutionOrder(-2000)]
public class Level3MinimapV3Layout : MMPersistentBase, MMEventListener<MMGameEvent>
{
    /// <summary>
    /// Every table coordinate is divided by this one value on both axes, so the source is treated
    /// as square: a pixel of 627 lands at 0.5, the middle of the visible sprite.
    /// </summary>
    const float SourcePixelSize = 1254f;
    /// <summary>
    /// Matched by exact GameObject name in ResolveSceneReferences, including the accented
    /// character.
    /// </summary>
    const string Room3Name = "ResistenciaSubterránea_Room3";
    const string SwitchButtonName = "Level3_MiniMapSwitch_Button";
    const string SurfaceTeleportMapName = "MinimapLevelImage";
    const string UndergroundTeleportMapName = "MinimapLevelImage_Underground";
    const string UndergroundButtonSuffix = "_Underground";
    /// <summary>
    /// Also returned by GetGuid, so every instance of this component reads and writes the same save
    /// entry.
    /// </summary>
    const string SaveKey = "Level3UndergroundMinimapUnlock";

    /// <summary>
    /// Serialized with JsonUtility, which writes only public or serialized fields, so the flag must
    /// stay public.
    /// </summary>
    [System.Serializable]
    struct UnlockSaveData
    {
        public bool enteredResistanceRoom3;
    }

    /// <summary>
    /// One table row: the authoring name of the teleporter, its pixel on the fast-travel map, its
    /// pixel on the minimap, and an underground flag used for markers that have no button entry.
    /// </summary>
    sealed class WaypointLayout
    {
        public readonly string TeleporterName;
        public readonly Vector2 FastTravelPixel;
        public readonly Vector2 MinimapPixel;
        public readonly bool IsUnderground;

        public WaypointLayout(
            string teleporterName,
            float fastTravelPixelX,
            float fastTravelPixelY,
            float minimapPixelX,
            float minimapPixelY,
            bool isUnderground = false)
        {
            TeleporterName = teleporterName;
            FastTravelPixel = new Vector2(fastTravelPixelX, fastTravelPixelY);
            MinimapPixel = new Vector2(minimapPixelX, minimapPixelY);
            IsUnderground = isUnderground;
        }
    }

    /// <summary>
    /// Row order is the order used to assign waypoints to buttons and markers; rows whose
    /// teleporter cannot be resolved are skipped, so later rows move up. Only the two underground
    /// rows use different pixels on the two maps.
    /// </summary>
    static readonly WaypointLayout[] WaypointLayouts =
    {
        new WaypointLayout("Resistencia", 310f, 1060f, 310f, 1060f),
        new WaypointLayout("OrcCity", 135f, 235f, 135f, 235f),
        new WaypointLayout("Generator", 1015f, 205f, 1015f, 205f),
        new WaypointLayout("SannaHouse", 525f, 315f, 525f, 315f),
        new WaypointLayout("LumixForest", 875f, 650f, 875f, 650f),
        new WaypointLayout("ResistenciaUnderground", 360f, 1010f, 355f, 85f, true),
        new WaypointLayout("PropertyFastTravel_MercadoSombraClara", 760f, 1100f, 760f, 1100f),
        new WaypointLayout("PropertyFastTravel_SubestacionSolarAntigua", 690f, 205f, 690f, 205f),
        new WaypointLayout("PropertyFastTravel_ViveroEnraizados", 865f, 755f, 865f, 755f),
        new WaypointLayout("PropertyFastTravel_TallerResinaFibra", 1010f, 850f, 1010f, 850f),
        new WaypointLayout("PropertyFastTravel_GaleriaMicelioLumix", 435f, 1060f, 760f, 1050f, true)
    };

    [Header("Level 3 V3 Maps")]
    [SerializeField] Sprite surfaceMapSprite;
    [SerializeField] Sprite undergroundMapSprite;

    [Header("Unlock")]
    [SerializeField] bool enteredResistanceRoom3;

    /// <summary>
    /// Keyed by the TeleportNameSO of each resolved teleporter; any button or marker whose
    /// reference is not a key here is left alone by the layout methods.
    /// </summary>
    readonly Dictionary<TeleportNameSO, WaypointLayout> _waypointLayouts =
        new Dictionary<TeleportNameSO, WaypointLayout>();
    /// <summary>
    /// Holds true for a waypoint whose button name ends in the underground suffix; in
    /// ApplyInterestLayout this value takes precedence over the table's IsUnderground flag.
    /// </summary>
    readonly Dictionary<TeleportNameSO, bool> _undergroundTeleportButtons =
        new Dictionary<TeleportNameSO, bool>();
    /// <summary>
    /// Table order minus unresolved rows, used for index-based assignment in
    /// WireLevel3WaypointReferences.
    /// </summary>
    readonly List<TeleportNameSO> _orderedWaypoints =
        new List<TeleportNameSO>();
    MinimapUIController _minimapUIController;
    TeleportManager _teleportManager;
    TeleporterUIController _teleporterUIController;
    Image _surfaceTeleportMapImage;
    Image _undergroundTeleportMapImage;
    TeleportNameSO _resistanceWaypoint;
    Room _resistanceRoom3;
    Button _switchButton;
    TextMeshProUGUI _switchLabel;
    /// <summary>
    /// Current selection, where false means surface; it starts false on each load and is not saved.
    /// </summary>
    bool _showingUnderground;

    /// <summary>
    /// The order matters: clones must exist before wiring so they receive references, and the
    /// filter reads button references that the wiring sets. The room subscription needs the room
    /// found in ResolveSceneReferences.
    /// </summary>
    void Awake()
    {
        ResolveSceneReferences();
        ResolveLevelWaypoints();
        EnsureWaypointUIEntries();
        WireLevel3WaypointReferences();
        ConfigureTeleportButtonFilter();
        SubscribeToResistanceRoom();
    }

    /// <summary>
    /// Runs after every Awake. A room that is already current when Start runs is treated as
    /// entered, so the unlock can apply without a new entry event.
    /// </summary>
    void Start()
    {
        ResolveSceneReferences();
        WireSwitchButton();
        ApplySurfaceMapToAllViews();
        ApplyTeleporterLayout();
        ApplySelectedTeleportMap();
        ApplyInterestLayout();

        if (_resistanceRoom3 != null && _resistanceRoom3.CurrentRoom)
        {
            HandleResistanceRoomEntered();
        }

        RefreshUnlockState();
    }

    /// <summary>
    /// Awake and OnEnable both subscribe; SubscribeToResistanceRoom removes before adding, so the
    /// handler stays registered once.
    /// </summary>
    void OnEnable()
    {
        ResolveSceneReferences();
        SubscribeToResistanceRoom();
        this.MMEventStartListening<MMGameEvent>();
    }

    /// <summary>
    /// Passes null in place of this component's filter delegate, so the teleporter UI holds no
    /// callback into a disabled object.
    /// </summary>
    void OnDisable()
    {
        this.MMEventStopListening<MMGameEvent>();
        UnsubscribeFromResistanceRoom();
        if (_switchButton != null)
        {
            _switchButton.onClick.RemoveListener(ToggleMap);
        }
        if (_teleporterUIController != null)
        {
            _teleporterUIController.SetButtonVisibilityFilter(null);
        }
    }

    /// <summary>
    /// A fixed key, not a per-object GUID, so the saved unlock is found again after scene loads;
    /// ValidateGuid therefore has nothing to check.
    /// </summary>
    public override string GetGuid() => SaveKey;

    public override void ValidateGuid()
    {
    }

    /// <summary>
    /// The struct has one field, so assigning it fully initializes the local before serialization.
    /// </summary>
    public override string OnSave()
    {
        UnlockSaveData data;
        data.enteredResistanceRoom3 = enteredResistanceRoom3;
        return JsonUtility.ToJson(data);
    }

    /// <summary>
    /// Null or empty data keeps the current flag. The refresh is deferred one frame, like the
    /// room-entry path.
    /// </summary>
    public override void OnLoad(string data)
    {
        if (!string.IsNullOrEmpty(data))
        {
            UnlockSaveData loadedData = JsonUtility.FromJson<UnlockSaveData>(data);
            enteredResistanceRoom3 = loadedData.enteredResistanceRoom3;
        }

        StartCoroutine(RefreshUnlockNextFrame());
    }

    /// <summary>
    /// Events are recognized only by these exact name strings; any other event is ignored.
    /// </summary>
    public void OnMMEvent(MMGameEvent gameEvent)
    {
        if (gameEvent.EventName == "MinimapOpened")
        {
            ResolveSceneReferences();
            WireSwitchButton();
            ApplySelectedMinimap();
            RefreshUnlockState();
        }
        else if (gameEvent.EventName == "TeleportEntered")
        {
            // If a previously-unlocked player teleports directly to the room-3
            // waypoint, keep the switch available without requiring the object
            // to remain active from the previous scene.
            ApplyTeleporterLayout();
            RefreshUnlockState();
            ApplySelectedTeleportMap();
        }
    }

    /// <summary>
    /// Each reference is searched only while it compares equal to null; Unity's equality also
    /// treats destroyed objects as null, so a reference lost on a scene change is looked up again.
    /// Inactive objects are included.
    /// </summary>
    void ResolveSceneReferences()
    {
        if (_minimapUIController == null)
        {
            _minimapUIController = FindFirstObjectByType<MinimapUIController>(FindObjectsInactive.Include);
        }

        if (_teleportManager == null)
        {
            _teleportManager = FindFirstObjectByType<TeleportManager>(FindObjectsInactive.Include);
        }

        if (_teleporterUIController == null)
        {
            _teleporterUIController = FindFirstObjectByType<TeleporterUIController>(FindObjectsInactive.Include);
        }

        if (_teleporterUIController != null
            && (_surfaceTeleportMapImage == null || _undergroundTeleportMapImage == null))
        {
            // Both images are searched under the teleporter UI, inactive children included; the
            // first image with a matching name wins.
            Image[] mapImages = _teleporterUIController.GetComponentsInChildren<Image>(true);
            if (_surfaceTeleportMapImage == null)
            {
                _surfaceTeleportMapImage = System.Linq.Enumerable.FirstOrDefault(
                    mapImages,
                    image => image.name == SurfaceTeleportMapName);
            }

            if (_undergroundTeleportMapImage == null)
            {
                _undergroundTeleportMapImage = System.Linq.Enumerable.FirstOrDefault(
                    mapImages,
                    image => image.name == UndergroundTeleportMapName);
            }
        }

        if (_resistanceRoom3 == null)
        {
            _resistanceRoom3 = System.Linq.Enumerable.FirstOrDefault(
                FindObjectsByType<Room>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                room => room.name == Room3Name);
        }
    }

    /// <summary>
    /// Builds a lookup from authoring name to teleporter. Teleporters with no ancestor under
    /// "TeleportPoints" get an empty name and are dropped. Duplicates keep the first found, and
    /// since the find is unsorted, which duplicate wins is not defined.
    /// </summary>
    void ResolveLevelWaypoints()
    {
        _waypointLayouts.Clear();
        _orderedWaypoints.Clear();

        Dictionary<string, TeleporterOnLevelsExtended> teleportersByAuthoringName =
            System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.GroupBy(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Select(
                            FindObjectsByType<TeleporterOnLevelsExtended>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                            teleporter => new { Teleporter = teleporter, AuthoringName = GetTeleportPointAuthoringName(teleporter.transform) }),
                        entry => !string.IsNullOrEmpty(entry.AuthoringName)),
                    entry => entry.AuthoringName),
                group => group.Key,
                group => System.Linq.Enumerable.First(group).Teleporter);

        foreach (WaypointLayout layout in WaypointLayouts)
        {
            TeleporterOnLevelsExtended teleporter;
            // An unresolved row gets no layout entry, so no button or marker is placed for it.
            if (!teleportersByAuthoringName.TryGetValue(layout.TeleporterName, out teleporter)
                || teleporter.TeleportReference == null)
            {
                Debug.LogWarning(
                    "Level3MinimapV3Layout couldn't resolve Level 3 waypoint '"
                    + layout.TeleporterName + "'.",
                    this);
                continue;
            }

            _waypointLayouts[teleporter.TeleportReference] = layout;
            _orderedWaypoints.Add(teleporter.TeleportReference);

            // This reference is what RefreshUnlockState asks the teleport manager about.
            if (layout.TeleporterName == "Resistencia")
            {
                _resistanceWaypoint = teleporter.TeleportReference;
            }
        }
    }

    void EnsureWaypointUIEntries()
    {
        // Add extra UI entries by cloning existing ones until every waypoint
        // has a button and a minimap marker.
        TeleportButton[] buttons = FindObjectsByType<TeleportButton>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Counts are compared with the table length, not with the resolved count, and nothing is
        // cloned when no button exists. Example: with 7 buttons, 4 clones named "Dynamic 8" to
        // "Dynamic 11" are added beside the lowest-sibling button.
        if (buttons.Length < WaypointLayouts.Length && buttons.Length > 0)
        {
            TeleportButton template = System.Linq.Enumerable.First(
                System.Linq.Enumerable.OrderBy(buttons, button => button.transform.GetSiblingIndex()));
            for (int i = buttons.Length; i < WaypointLayouts.Length; i++)
            {
                GameObject clone = Instantiate(template.gameObject, template.transform.parent);
                clone.name = $"TeleportButton (Level3 Dynamic {i + 1})";
            }
        }

        MinimapInterestLocation[] locations = FindObjectsByType<MinimapInterestLocation>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // The same top-up for markers; when a parent exists, the template is chosen by the
        // parent's sibling index, since the parent is the object that is moved.
        if (locations.Length < WaypointLayouts.Length && locations.Length > 0)
        {
            MinimapInterestLocation template = System.Linq.Enumerable.First(
                System.Linq.Enumerable.OrderBy(
                    locations,
                    location => location.transform.parent != null ? location.transform.parent.GetSiblingIndex() : location.transform.GetSiblingIndex()));
            // Clone the movable parent of the interest location, not its
            // container, so the container's RectTransform is never moved.
            GameObject templateParent = template.transform.parent != null
                ? template.transform.parent.gameObject
                : template.gameObject;
            Transform parent = templateParent.transform.parent;
            for (int i = locations.Length; i < WaypointLayouts.Length; i++)
            {
                GameObject clone = Instantiate(templateParent, parent);
                clone.name = $"InterestPoint (Level3 Dynamic {i + 1})";
            }
        }
    }

    void WireLevel3WaypointReferences()
    {
        // Preserve existing links and use remaining buttons for unassigned waypoints.
        TeleportButton[] buttons = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.OrderBy(
                FindObjectsByType<TeleportButton>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                button => button.transform.GetSiblingIndex()));
        // Markers are sorted the same way as in EnsureWaypointUIEntries, so clones come after the
        // originals.
        MinimapInterestLocation[] locations = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.OrderBy(
                FindObjectsByType<MinimapInterestLocation>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                location => location.transform.parent != null ? location.transform.parent.GetSiblingIndex() : location.transform.GetSiblingIndex()));

        // The first button linked to a known waypoint keeps its link; empty, foreign or repeated
        // buttons are reassigned, in sibling order, from the waypoints not yet linked.
        HashSet<TeleportNameSO> wiredButtonReferences = new HashSet<TeleportNameSO>(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(
                    buttons,
                    button => button.TeleportReference != null && _waypointLayouts.ContainsKey(button.TeleportReference)),
                button => button.TeleportReference));
        // Waypoints no button holds yet, in table order.
        Queue<TeleportNameSO> unusedReferences = new Queue<TeleportNameSO>(
            System.Linq.Enumerable.Where(
                _orderedWaypoints,
                reference => !wiredButtonReferences.Contains(reference)));

        HashSet<TeleportNameSO> keptReferences = new HashSet<TeleportNameSO>();
        foreach (TeleportButton button in buttons)
        {
            // Once every waypoint is linked, the remaining buttons keep their current reference.
            if (unusedReferences.Count == 0)
            {
                break;
            }

            // Example: buttons A(OrcCity), B(OrcCity), C(empty) in sibling order. A keeps OrcCity,
            // B is a repeat and gets Resistencia, the first unused waypoint, and C gets Generator.
            if (button.TeleportReference == null || !_waypointLayouts.ContainsKey(button.TeleportReference)
                || !keptReferences.Add(button.TeleportReference))
            {
                button.SetTeleportReference(unusedReferences.Dequeue());
            }
        }

        // Unlike buttons, markers are relinked by position with no regard to existing links: the
        // i-th marker gets the i-th waypoint, and markers beyond the count are untouched.
        int count = Mathf.Min(locations.Length, _orderedWaypoints.Count);
        for (int i = 0; i < count; i++)
        {
            locations[i].SetLocationSettings(_orderedWaypoints[i]);
        }
    }

    /// <summary>
    /// Runs from Awake and again from ApplyTeleporterLayout, rebuilding the underground map from
    /// current button names each time.
    /// </summary>
    void ConfigureTeleportButtonFilter()
    {
        ResolveSceneReferences();
        _undergroundTeleportButtons.Clear();

        if (_teleporterUIController == null)
        {
            return;
        }

        foreach (TeleportButton button in _teleporterUIController.GetComponentsInChildren<TeleportButton>(true))
        {
            if (button.TeleportReference == null
                || !_waypointLayouts.ContainsKey(button.TeleportReference))
            {
                continue;
            }

            // Teleport buttons do not have their own dimension field;
            // the "_Underground" object names mark underground buttons.
            _undergroundTeleportButtons[button.TeleportReference] =
                button.name.EndsWith(UndergroundButtonSuffix, System.StringComparison.OrdinalIgnoreCase);
        }

        // Installed unconditionally here; ApplySelectedTeleportMap later replaces it with null
        // when there is no separate underground image.
        _teleporterUIController.SetButtonVisibilityFilter(IsTeleportButtonVisibleOnSelectedMap);
    }

    /// <summary>
    /// A button with no entry counts as surface. Example: with underground selected, a surface
    /// button returns (false == true), so it is hidden, and an "_Underground" button returns (true
    /// == true).
    /// </summary>
    bool IsTeleportButtonVisibleOnSelectedMap(TeleportNameSO teleportReference)
    {
        bool isUnderground;
        return (_undergroundTeleportButtons.TryGetValue(teleportReference, out isUnderground) && isUnderground)
            == _showingUnderground;
    }

    /// <summary>
    /// Climbs to the ancestor whose parent is named "TeleportPoints" and returns that ancestor's
    /// name; the teleporter itself can be that ancestor. Example:
    /// TeleportPoints/OrcCity/Pad/Teleporter gives "OrcCity". If no such ancestor exists, the empty
    /// string is returned.
    /// </summary>
    static string GetTeleportPointAuthoringName(Transform teleporter)
    {
        Transform rootChild = teleporter;
        while (rootChild != null && rootChild.parent != null && rootChild.parent.name != "TeleportPoints")
        {
            rootChild = rootChild.parent;
        }

        return rootChild != null && rootChild.parent != null && rootChild.parent.name == "TeleportPoints"
            ? rootChild.name
            : string.Empty;
    }

    /// <summary>
    /// UnityEvent.AddListener does not skip duplicates, so each listener is removed first; any
    /// number of calls leaves exactly one of each.
    /// </summary>
    void SubscribeToResistanceRoom()
    {
        if (_resistanceRoom3 == null)
        {
            return;
        }

        _resistanceRoom3.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleResistanceRoomEntered);
        _resistanceRoom3.OnPlayerEntersRoom.RemoveListener(HandleResistanceRoomEntered);
        _resistanceRoom3.OnPlayerEntersRoomForTheFirstTime.AddListener(HandleResistanceRoomEntered);
        _resistanceRoom3.OnPlayerEntersRoom.AddListener(HandleResistanceRoomEntered);
    }

    void UnsubscribeFromResistanceRoom()
    {
        if (_resistanceRoom3 == null)
        {
            return;
        }

        _resistanceRoom3.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleResistanceRoomEntered);
        _resistanceRoom3.OnPlayerEntersRoom.RemoveListener(HandleResistanceRoomEntered);
    }

    /// <summary>
    /// The flag is set here and never cleared by this component, so once saved the room visit is
    /// remembered.
    /// </summary>
    void HandleResistanceRoomEntered()
    {
        enteredResistanceRoom3 = true;
        StartCoroutine(RefreshUnlockNextFrame());
    }

    /// <summary>
    /// Also called from OnLoad.
    /// </summary>
    IEnumerator RefreshUnlockNextFrame()
    {
        // Refresh one frame later so the teleport state has been set up.
        yield return null;
        ResolveSceneReferences();
        RefreshUnlockState();
    }

    /// <summary>
    /// Inactive objects are included because the switch stays hidden while locked. The listener is
    /// removed before it is added, because this runs on every "MinimapOpened".
    /// </summary>
    void WireSwitchButton()
    {
        if (_switchButton == null)
        {
            _switchButton = System.Linq.Enumerable.FirstOrDefault(
                FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                button => button.name == SwitchButtonName);
        }

        if (_switchButton == null)
        {
            Debug.LogWarning("Level3MinimapV3Layout couldn't find 'Level3_MiniMapSwitch_Button' in the minimap prefab.", this);
            return;
        }

        _switchButton.onClick.RemoveListener(ToggleMap);
        _switchButton.onClick.AddListener(ToggleMap);
        _switchLabel = _switchButton.GetComponentInChildren<TextMeshProUGUI>(true);
    }

    /// <summary>
    /// Both conditions are required. When the unlock fails while underground is shown, the view
    /// reverts to surface before the teleport map and label are refreshed.
    /// </summary>
    void RefreshUnlockState()
    {
        bool teleporterActive = _teleportManager != null
            && _teleportManager.IsTeleportActive(_resistanceWaypoint);
        bool undergroundAvailable = enteredResistanceRoom3 && teleporterActive;

        if (_switchButton != null)
        {
            _switchButton.gameObject.SetActive(undergroundAvailable);
        }

        if (!undergroundAvailable && _showingUnderground)
        {
            _showingUnderground = false;
            ApplySelectedMinimap();
        }

        ApplySelectedTeleportMap();
        UpdateSwitchLabel();
    }

    /// <summary>
    /// Uses activeSelf, the button's own flag as set by RefreshUnlockState, so calls are ignored
    /// while the switch is hidden.
    /// </summary>
    void ToggleMap()
    {
        if (_switchButton == null || !_switchButton.gameObject.activeSelf)
        {
            return;
        }

        _showingUnderground = !_showingUnderground;
        ApplySelectedMinimap();
        UpdateSwitchLabel();
    }

    /// <summary>
    /// Called only from Start and only when a surface sprite is assigned; later swaps go through
    /// ApplySelectedMinimap.
    /// </summary>
    void ApplySurfaceMapToAllViews()
    {
        if (_minimapUIController != null && surfaceMapSprite != null)
        {
            _minimapUIController.SetMapSprite(surfaceMapSprite);
        }
    }

    /// <summary>
    /// Markers are laid out again after the swap because GetVisibleSpriteRect depends on the
    /// sprite's aspect.
    /// </summary>
    void ApplySelectedMinimap()
    {
        if (_minimapUIController != null)
        {
            Sprite selectedSprite = _showingUnderground ? undergroundMapSprite : surfaceMapSprite;
            _minimapUIController.SetMinimapSprite(selectedSprite);
            ApplyInterestLayout();
        }
        ApplySelectedTeleportMap();
    }

    /// <summary>
    /// The label names the map a click switches to, not the one shown.
    /// </summary>
    void UpdateSwitchLabel()
    {
        if (_switchLabel != null)
        {
            _switchLabel.text = _showingUnderground ? "ver ciudad" : "ver subsuelo";
        }
    }

    /// <summary>
    /// There are two modes. When a separate underground image exists, only sprites, filter and
    /// visibility are set, and buttons are not moved. Otherwise the single map image is made square
    /// and each button is moved to its fast-travel pixel.
    /// </summary>
    void ApplyTeleporterLayout()
    {
        ResolveSceneReferences();
        Image teleportMapImage = _surfaceTeleportMapImage;
        if (teleportMapImage == null || surfaceMapSprite == null)
        {
            return;
        }

        teleportMapImage.sprite = surfaceMapSprite;
        teleportMapImage.preserveAspect = true;

        if (_undergroundTeleportMapImage != null)
        {
            if (undergroundMapSprite != null)
            {
                _undergroundTeleportMapImage.sprite = undergroundMapSprite;
            }

            _undergroundTeleportMapImage.preserveAspect = true;
            ConfigureTeleportButtonFilter();
            ApplySelectedTeleportMap();
            return;
        }

        RectTransform imageRect = teleportMapImage.rectTransform;
        RectTransform canvasRect = imageRect.parent as RectTransform;
        if (canvasRect != null)
        {
            // A square that fits the parent. Example: a 1920x1080 parent gives min(1497.6, 928.8)
            // = 928.8 on each side.
            float side = Mathf.Min(canvasRect.rect.width * 0.78f, canvasRect.rect.height * 0.86f);
            imageRect.anchorMin = new Vector2(0.5f, 0.5f);
            imageRect.anchorMax = new Vector2(0.5f, 0.5f);
            imageRect.pivot = new Vector2(0.5f, 0.5f);
            imageRect.anchoredPosition = Vector2.zero;
            imageRect.sizeDelta = new Vector2(side, side);
        }

        TeleportButton[] buttons = FindObjectsByType<TeleportButton>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (TeleportButton button in buttons)
        {
            if (button.TeleportReference == null || !_waypointLayouts.TryGetValue(button.TeleportReference, out WaypointLayout layout))
            {
                continue;
            }

            RectTransform buttonRect = button.transform as RectTransform;
            if (buttonRect != null)
            {
                // The pixel is converted through the resized image's visible sprite rectangle and
                // applied as a world position.
                buttonRect.position = MapPixelToWorld(teleportMapImage, layout.FastTravelPixel);
            }
        }
    }

    void ApplySelectedTeleportMap()
    {
        ResolveSceneReferences();
        bool hasSeparateUndergroundMap = _undergroundTeleportMapImage != null;
        if (_surfaceTeleportMapImage != null)
        {
            // The surface image is hidden only when a separate underground image exists and
            // underground is selected; with a single image it always stays on.
            _surfaceTeleportMapImage.gameObject.SetActive(!hasSeparateUndergroundMap || !_showingUnderground);
        }

        if (_undergroundTeleportMapImage != null)
        {
            _undergroundTeleportMapImage.gameObject.SetActive(_showingUnderground);
        }

        if (_teleporterUIController != null)
        {
            // With a single image, no filter is set, so surface and underground buttons share one
            // map.
            _teleporterUIController.SetButtonVisibilityFilter(
                hasSeparateUndergroundMap ? (System.Predicate<TeleportNameSO>)IsTeleportButtonVisibleOnSelectedMap : null);
        }
    }

    void ApplyInterestLayout()
    {
        // Without a minimap image, markers keep their current position and visibility.
        if (_minimapUIController == null || _minimapUIController.MinimapImage == null)
        {
            return;
        }

        Image mapImage = _minimapUIController.MinimapImage;
        MinimapInterestLocation[] locations = FindObjectsByType<MinimapInterestLocation>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (MinimapInterestLocation location in locations)
        {
            if (location.LocationSettings == null || !_waypointLayouts.TryGetValue(location.LocationSettings, out WaypointLayout layout))
            {
                continue;
            }

            // The marker's parent is moved and toggled, not the location object, matching how
            // EnsureWaypointUIEntries clones the parent.
            RectTransform markerRect = location.transform.parent as RectTransform;
            if (markerRect != null)
            {
                bool pointIsUnderground;
                bool pointVisibleOnSelectedMap =
                    (_undergroundTeleportButtons.TryGetValue(location.LocationSettings, out pointIsUnderground)
                        ? pointIsUnderground
                        : layout.IsUnderground)
                    == _showingUnderground;
                markerRect.gameObject.SetActive(pointVisibleOnSelectedMap);
                if (pointVisibleOnSelectedMap)
                {
                    // Hidden markers are not repositioned; they are placed again when the
                    // selection makes them visible.
                    markerRect.position = MapPixelToWorld(mapImage, layout.MinimapPixel);
                }
            }
        }
    }

    /// <summary>
    /// Source y counts down from the top while local rect y grows upward, so y is interpolated from
    /// yMax to yMin. Example: pixel (310, 1060) in a visible rect of -200..200 gives x = -200 +
    /// 400·0.2472 ≈ -101.1 and y = 200 − 400·0.8453 ≈ -138.1, then the result is transformed to
    /// world space.
    /// </summary>
    static Vector3 MapPixelToWorld(Image mapImage, Vector2 pixel)
    {
        RectTransform imageRect = mapImage.rectTransform;
        Rect visibleRect = GetVisibleSpriteRect(mapImage);
        Vector3 localPoint = new Vector3(
            Mathf.Lerp(visibleRect.xMin, visibleRect.xMax, pixel.x / SourcePixelSize),
            Mathf.Lerp(visibleRect.yMax, visibleRect.yMin, pixel.y / SourcePixelSize),
            0f);
        return imageRect.TransformPoint(localPoint);
    }

    /// <summary>
    /// Reproduces the letterboxing of preserveAspect, falling back to the full rect when it is off,
    /// there is no sprite or the rect has zero size. Example: an 800x400 rect with a square sprite
    /// is wider (2 &gt; 1), so the width becomes 400, centered horizontally at full height; a
    /// taller rect is narrowed vertically instead.
    /// </summary>
    static Rect GetVisibleSpriteRect(Image image)
    {
        Rect imageRect = image.rectTransform.rect;
        if (!image.preserveAspect || image.sprite == null || imageRect.width <= 0f || imageRect.height <= 0f)
        {
            return imageRect;
        }

        float spriteAspect = image.sprite.rect.width / image.sprite.rect.height;
        if (imageRect.width / imageRect.height > spriteAspect)
        {
            float width = imageRect.height * spriteAspect;
            return new Rect(imageRect.center.x - width * 0.5f, imageRect.yMin, width, imageRect.height);
        }

        float height = imageRect.width / spriteAspect;
        return new Rect(imageRect.xMin, imageRect.center.y - height * 0.5f, imageRect.width, height);
    }
}
