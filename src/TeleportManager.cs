/*
 * Runs the teleport flow between level teleporters and keeps each teleporter's active state for
 * saving. A TeleportEntered game event freezes the player and opens the selection canvas. A button
 * press from TeleporterUIController then picks the target, hides the canvas and starts a timer
 * that Update ticks. When that timer ends, the target is handed to TeleporterHandler. A fade-out
 * with the settings' fade ID, a TeleportExited event or closing the frame each end in
 * RestartTeleporter, which clears both teleports and gives control back. Active flags live in the
 * settings asset's TeleportData list, which OnSave and OnLoad convert to and from JSON.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;
using MoreMountains.InventoryEngine;

public class TeleportManager : MMPersistentBase, MMEventListener<MMGameEvent>, MMEventListener<MMFadeOutEvent>, MMEventListener<TimeCounterEvent>
{
    [Header("Dependencies")]
    [SerializeField] private TeleporterUIController teleporterUIController;
    [SerializeField] private InventoryInputManager inventoryInputManager;
    [Header("TeleportParent")]
    [SerializeField] private Transform teleporPointsParent;
    [Header("Settings")]
    [SerializeField] private TeleportSettingsSO settings;
    
    /// <summary>
    /// Used when no points parent is assigned: the first scene Transform with exactly this name
    /// becomes the parent.
    /// </summary>
    private const string TeleportPointsParentName = "TeleportPoints";

    public TeleportSettingsSO Settings => settings;

    private Character _character;
    private TeleporterHandler _teleportHandler;
    private Teleporter _currentTeleport;
    private Teleporter _targetTeleport;
    private TimerCounter _timerCounter;

    /// <summary>
    /// Maps each teleport name asset to the scene teleporter that refers to it;
    /// RefreshTeleportPoints rebuilds it.
    /// </summary>
    private Dictionary<TeleportNameSO, TeleporterOnLevelsExtended> _teleportersMap;
    /// <summary>
    /// After Awake this holds the same list object as settings.teleportData, so changes made
    /// through SetTeleportActive or OnLoad are what OnSave writes.
    /// </summary>
    private List<TeleportData> _teleportData;

    private TeleporterOnLevelsExtended[] _teleportPoints;
    /// <summary>
    /// True only from a button press until the timer ends, which is the span in which Update ticks
    /// the counter.
    /// </summary>
    private bool _isTeleporting;
    /// <summary>
    /// Makes SubscribeToUIController subscribe only once across Awake, OnEnable and Start;
    /// OnDisable clears it so a later enable subscribes again.
    /// </summary>
    private bool _subscribedToUIController;
    private void Awake()
    {
        ResolveDependencies();
        SubscribeToUIController();
        _teleportHandler = new TeleporterHandler();
        _timerCounter = new TimerCounter();
        _teleportersMap = new Dictionary<TeleportNameSO, TeleporterOnLevelsExtended>();
        _teleportData = new List<TeleportData>();
        RefreshTeleportPoints();
        _teleportData = settings != null ? settings.teleportData : new List<TeleportData>();

    }
    private void Start()
    {
        ResolveDependencies();
        SubscribeToUIController();
        RefreshTeleportPoints();

        // The UI is built from the full settings list, inactive entries included;
        // SetTeleportPoints runs again whenever an active flag changes.
        if (teleporterUIController != null && settings != null)
        {
            teleporterUIController.Initialize(settings.teleportData);
            teleporterUIController.SetTeleportPoints(settings.teleportData);
        }

    }

    private void Update()
    {
        if (_isTeleporting)
        {
            _timerCounter.UpdateTimer();
        }
    }
    void OnEnable()
    {
        ResolveDependencies();
        SubscribeToUIController();
        // Game events are heard for as long as the component is enabled, while timer and fade
        // events are only listened for during a teleport.
        EventRegister.MMEventStartListening<MMGameEvent>(this);

    }

    public void SetCurrentTeleport(Teleporter teleporter)
    {
        _currentTeleport = teleporter;
    }

    /// <summary>
    /// If the ID is not in the map, _targetTeleport keeps its previous value. RestartTeleporter
    /// sets it to null, so after a reset an unknown ID leaves no target and OnTimerEnded resets
    /// instead of teleporting.
    /// </summary>
    public void SetTargetTeleport(TeleportNameSO teleporterID)
    {
        if (_teleportersMap == null || teleporterID == null)
        {
            return;
        }

        // An empty map means no points were found earlier, so the scene is searched again before
        // the lookup.
        if (_teleportersMap.Count == 0)
        {
            RefreshTeleportPoints();
        }

        if (_teleportersMap.TryGetValue(teleporterID, out var targetTeleport))
        {
            _targetTeleport = targetTeleport;
        }
    }

    /// <summary>
    /// Several paths reach this, including the callback handed to TeleporterHandler, so it may run
    /// more than once per teleport. Each step just sets state again: it clears both teleports,
    /// restores the player, drops the fade listener and hides the canvas.
    /// </summary>
    public void RestartTeleporter()
    {
        _currentTeleport = null;
        _targetTeleport = null;
        _teleportHandler?.RestartTeleporter();

        SetActiveCharacter();
        EventRegister.MMEventStopListening<MMFadeOutEvent>(this);
        CloseTeleportFrame();
    }

    public void SetActiveTeleport(TeleportNameSO teleporterID)
    {
        SetTeleportActive(teleporterID, true);
    }

    /// <summary>
    /// Changes only the first entry whose name asset matches and then rebuilds the UI list. An ID
    /// with no match changes nothing.
    /// </summary>
    public void SetTeleportActive(TeleportNameSO teleporterID, bool isActive)
    {
        if (settings == null || settings.teleportData == null || teleporterID == null)
        {
            return;
        }

        foreach (TeleportData teleportData in settings.teleportData)
        {
            if (teleportData.teleportName != teleporterID)
            {
                continue;
            }

            // TeleportData is a class, so this writes into the settings asset's list entry, which
            // OnSave reads through _teleportData.
            teleportData.isActived = isActive;
            ResolveDependencies();

            if (teleporterUIController != null)
            {
                teleporterUIController.SetTeleportPoints(settings.teleportData);
            }

            break;
        }
    }

    /// <summary>
    /// Returns the first matching entry's flag. It returns false when settings, the list or the ID
    /// is missing, or when no entry matches.
    /// </summary>
    public bool IsTeleportActive(TeleportNameSO teleporterID)
    {
        if (settings == null || settings.teleportData == null || teleporterID == null)
        {
            return false;
        }

        foreach (TeleportData teleportData in settings.teleportData)
        {
            if (teleportData != null && teleportData.teleportName == teleporterID)
            {
                return teleportData.isActived;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts the delay before the jump. The target is resolved first, then the current teleport is
    /// given to the handler and the timer starts with 1f. OnMMEvent(TimeCounterEvent) reacts when
    /// the timer ends.
    /// </summary>
    void OnButtonPressed(TeleportNameSO buttonID)
    {
        ResolveDependencies();
        SubscribeToUIController();
        if (teleporterUIController == null || _teleportHandler == null || _timerCounter == null)
        {
            return;
        }

        SetTargetTeleport(buttonID);
        teleporterUIController.SetActiveTeleportCanvas(false);
        _teleportHandler.SetCurrentTeleport(_currentTeleport);
        EventRegister.MMEventStartListening<TimeCounterEvent>(this);
        _isTeleporting = true;
        _timerCounter.StartCounting(1f);

    }

    void OnTimerEnded()
    {
        // Without a resolved target, the teleporter is reset and control is given back to the
        // player.
        if (_teleportHandler == null || _targetTeleport == null)
        {
            _isTeleporting = false;
            RestartTeleporter();
            return;
        }

        _isTeleporting = false;
        // The fade listener is added before the jump so that the fade-out carrying the settings'
        // fade ID can reset the teleporter.
        EventRegister.MMEventStartListening<MMFadeOutEvent>(this);
        _teleportHandler.SetTeleportTarget(_targetTeleport, RestartTeleporter);
    }
    private void OpenTeleportFrame()
    {
        ResolveDependencies();
        if (teleporterUIController == null)
        {
            return;
        }

        // The player is frozen and inventory input is turned off before the canvas opens.
        DesactivateCharacter();
        teleporterUIController.SetActiveTeleportCanvas(true);
    }
    private void CloseTeleportFrame()
    {
        ResolveDependencies();
        if (teleporterUIController != null)
        {
            teleporterUIController.SetActiveTeleportCanvas(false);

        }
    }

    void OnTeleporFrameClosed()
    {
        SetActiveCharacter();
        RestartTeleporter();
    }

    /// <summary>
    /// Caches the first player from LevelManager and keeps it once found. With no level manager or
    /// no players, _character stays null and callers skip the character steps.
    /// </summary>
    private void GetCharacter()
    {
        if (_character == null)
        {
            if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
            {
                return;
            }

            _character = LevelManager.Instance.Players[0];
        }
    }

    private void SetActiveCharacter()
    {
        ResolveDependencies();
        GetCharacter();

        if (_character != null)
        {
            _character.UnFreeze();
            if (_character.LinkedInputManager != null)
            {
                // Stored movement input is cleared before input detection is turned back on.
                _character.LinkedInputManager.ResetMovementInputState();
                _character.LinkedInputManager.InputDetectionActive = true;
            }

        }
        if (inventoryInputManager != null)
        {
            inventoryInputManager.enabled = true;
        }

    }

    private void DesactivateCharacter()
    {
        ResolveDependencies();
        GetCharacter();

        if (_character != null)
        {
            _character.Freeze();
            if (_character.LinkedInputManager != null)
            {
                _character.LinkedInputManager.InputDetectionActive = false;
            }
        }

        if (inventoryInputManager != null)
        {
            inventoryInputManager.enabled = false;
        }

    }

     /// <summary>
     /// Catches global GameEvents to open or close the teleport pop-up frame
     /// </summary>
     /// <param name="gameEvent">the event type caught</param>
    public void OnMMEvent(MMGameEvent gameEvent)
    {
        // Any other event name is ignored.
        switch (gameEvent.EventName)
        {
            case "TeleportEntered":
                OpenTeleportFrame();
                break;
            case "TeleportExited":
                RestartTeleporter();
                break;
        }
    }

    /// <summary>
    /// Catch the event when fade is complete and restart the status of the portal to usage
    /// </summary>
    /// <param name="eventType">event that sends the ID of the fader</param>
    public void OnMMEvent(MMFadeOutEvent eventType)
    {
        // Fades with any other ID are ignored; RefreshTeleportPoints gives each teleport point
        // this ID.
        if (settings != null && eventType.ID == settings.fadeID)
        {
            RestartTeleporter();
        }
    }

    private void OnDisable()
    {
        EventRegister.MMEventStopListening<MMGameEvent>(this);
        EventRegister.MMEventStopListening<TimeCounterEvent>(this);
        EventRegister.MMEventStopListening<MMFadeOutEvent>(this);

        if (teleporterUIController != null)
        {
            teleporterUIController.ButtonPressed -= OnButtonPressed;
            teleporterUIController.TeleportFrameClosed -= OnTeleporFrameClosed;
        }

        // Reset here so the next OnEnable subscribes to the UI again.
        _subscribedToUIController = false;
    }

    // This method is called when the timer is completed to start the teleport to the target
    public void OnMMEvent(TimeCounterEvent eventType)
    {
        // Events from any other TimerCounter are ignored.
        if (eventType.EventSender != _timerCounter) return;
        if (eventType.EventType == TimeCounterTypes.TimerEnded)
        {
            OnTimerEnded();
        }
    }

    /// <summary>
    /// Each entry is saved as its name asset's string, its teleportID and its active flag. Entries
    /// with no data or no name asset are skipped, and a null list saves an empty wrapper.
    /// </summary>
    public override string OnSave()
    {
        SaveTeleportData saveData = new SaveTeleportData();
        saveData.saveTeleportData = new SerializableList<TeleportDataSave>();

        if (_teleportData == null)
        {
            return JsonUtility.ToJson(saveData);
        }

        for (int i = 0; i < _teleportData.Count; i++)
        {
            if (_teleportData[i] == null || _teleportData[i].teleportName == null)
            {
                continue;
            }

            TeleportDataSave teleportSave = new TeleportDataSave();
            teleportSave.teleportName = _teleportData[i].teleportName.teleportName;
            teleportSave.teleportID = _teleportData[i].teleportID;
            teleportSave.isActived = _teleportData[i].isActived;
            saveData.saveTeleportData.AddToList(teleportSave);
        }


        return JsonUtility.ToJson(saveData);
    }

    /// <summary>
    /// Each lookup runs only while its field is null. It checks this object's children first,
    /// inactive ones included, and then the whole scene, also including inactive objects. The
    /// points parent falls back to a search by name.
    /// </summary>
    private void ResolveDependencies()
    {
        if (teleporterUIController == null)
        {
            teleporterUIController = GetComponentInChildren<TeleporterUIController>(true);
            if (teleporterUIController == null)
            {
                teleporterUIController = UnityEngine.Object.FindFirstObjectByType<TeleporterUIController>(FindObjectsInactive.Include);
            }
        }

        if (inventoryInputManager == null)
        {
            inventoryInputManager = GetComponentInChildren<InventoryInputManager>(true);
            if (inventoryInputManager == null)
            {
                inventoryInputManager = UnityEngine.Object.FindFirstObjectByType<InventoryInputManager>(FindObjectsInactive.Include);
            }
        }

        if (teleporPointsParent == null)
        {
            teleporPointsParent = FindTeleportPointsParent();
        }
    }

    private void SubscribeToUIController()
    {
        if (_subscribedToUIController || teleporterUIController == null)
        {
            return;
        }

        // Removing each handler before adding it means it ends up attached exactly once, even if
        // it was attached before.
        teleporterUIController.ButtonPressed -= OnButtonPressed;
        teleporterUIController.TeleportFrameClosed -= OnTeleporFrameClosed;
        teleporterUIController.ButtonPressed += OnButtonPressed;
        teleporterUIController.TeleportFrameClosed += OnTeleporFrameClosed;
        _subscribedToUIController = true;
    }

    /// <summary>
    /// Rebuilds the map from scratch on each call. Each point first gets the settings' fade ID, so
    /// its fade-out matches the ID that OnMMEvent(MMFadeOutEvent) checks. Points with no
    /// TeleportReference are left out of the map, and when two points share one, the later one in
    /// the array wins.
    /// </summary>
    private void RefreshTeleportPoints()
    {
        if (_teleportersMap == null)
        {
            _teleportersMap = new Dictionary<TeleportNameSO, TeleporterOnLevelsExtended>();
        }
        else
        {
            _teleportersMap.Clear();
        }

        _teleportPoints = ResolveTeleportPoints();

        foreach (Teleporter teleportPoint in _teleportPoints)
        {
            if (teleportPoint != null && settings != null)
            {
                teleportPoint.FaderID = settings.fadeID;
            }
        }

        foreach (TeleporterOnLevelsExtended teleportPoint in _teleportPoints)
        {
            if (teleportPoint == null || teleportPoint.TeleportReference == null)
            {
                continue;
            }

            _teleportersMap[teleportPoint.TeleportReference] = teleportPoint;
        }
    }

    /// <summary>
    /// Prefers the children of the points parent, inactive ones included. Otherwise it takes every
    /// teleporter in the scene and logs a warning, or returns an empty array with a warning when
    /// there are none.
    /// </summary>
    private TeleporterOnLevelsExtended[] ResolveTeleportPoints()
    {
        if (teleporPointsParent != null)
        {
            return teleporPointsParent.GetComponentsInChildren<TeleporterOnLevelsExtended>(true);
        }

        TeleporterOnLevelsExtended[] fallbackTeleportPoints = UnityEngine.Object.FindObjectsByType<TeleporterOnLevelsExtended>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);

        if (fallbackTeleportPoints.Length > 0)
        {
            Debug.LogWarning(
                $"{nameof(TeleportManager)} on {name} is missing its {nameof(teleporPointsParent)} reference. " +
                "Falling back to all scene teleporters.",
                this);

            return fallbackTeleportPoints;
        }

        Debug.LogWarning(
            $"{nameof(TeleportManager)} on {name} couldn't resolve any level teleport points.",
            this);

        return Array.Empty<TeleporterOnLevelsExtended>();
    }

    private Transform FindTeleportPointsParent()
    {
        // Scans every Transform in the scene, inactive ones included. With
        // FindObjectsSortMode.None, which of several same-named objects gets picked follows no set
        // order.
        Transform[] sceneTransforms = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < sceneTransforms.Length; i++)
        {
            if (sceneTransforms[i] != null && sceneTransforms[i].name == TeleportPointsParentName)
            {
                return sceneTransforms[i];
            }
        }

        return null;
    }
    /// <summary>
    /// Matches saved entries to settings entries by name string and copies teleportID and the
    /// active flag onto them, then refreshes the UI list. Null data or a missing settings asset
    /// leaves everything unchanged.
    /// </summary>
    public override void OnLoad(string data)
    {
        if (data == null || settings == null)
        {
            return;
        }

        SaveTeleportData saveData = JsonUtility.FromJson<SaveTeleportData>(data);
        if (saveData.saveTeleportData == null)
        {
            return;
        }

        List<TeleportDataSave> saveList = saveData.saveTeleportData.GetList();
        foreach (var item in saveList)
        {
            // A name missing from the settings returns the first entry, so it is skipped.
            TeleportData teleportdata = settings.GetTeleportData(item.teleportName);
            if (teleportdata.teleportName == null || teleportdata.teleportName.teleportName != item.teleportName) continue;
            teleportdata.teleportID = item.teleportID;
            teleportdata.isActived = item.isActived;
        }

        ResolveDependencies();
        if (teleporterUIController != null)
        {
            teleporterUIController.SetTeleportPoints(settings.teleportData);
        }
    }

}
