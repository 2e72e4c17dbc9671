/*
 * Drives a minimap overlay. A configured button toggles it, and each open or close is broadcast as
 * an MMGameEvent that this same component handles to show or hide the panels, camera and interest
 * markers. Each toggle starts a cooldown on a private TimerCounter, which is ticked in Update, and
 * input opens again only when that timer's TimerEnded event arrives. Stage triggers report which
 * room the character entered, and the character icon moves to that room's marker. UI references
 * left empty in the inspector are found at runtime, and pause, inventory, store and cinematic
 * events suspend input handling.
 */
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using QuestState = PixelCrushers.DialogueSystem.QuestState;

/// <summary>
/// Orchestrates the minimap system.
/// </summary>
public class MinimapManager : MonoBehaviour, MMEventListener<MMGameEvent>, MMEventListener<TimeCounterEvent>, MMEventListener<UIEvent>, MMEventListener<TopDownEngineEvent>
{
    [Header("Dependencies")]
    [SerializeField] private QuestManagerWithDialogueSystem questManager;
    [SerializeField] private MinimapUIController minimapUIcontroller;
    [SerializeField] private MinimapCameraController cameraController;
    [SerializeField] private MinimapMissionUIView missionUIview;
    /// <summary>
    /// Pairs each stage trigger with the transform the character icon moves to; entries missing
    /// either part are skipped wherever they are read.
    /// </summary>
    [SerializeField] private MinimapStageLocation[] minimapLocations;
    [SerializeField] private Transform minimapQuestLocationParent;
    [SerializeField] private SpriteRenderer minimapCharacterIcon;
    [SerializeField] private Transform minimapLevelIcon;
    [Header("Map Presentation")]
    [Tooltip("Optional direct-UI map sprite. When empty, the LevelMap SpriteRenderer is used.")]
    [SerializeField] private Sprite minimapMapSprite;
    [Header("Quest Filter")]
    [Tooltip("If empty, all trackable quests can appear. Add quest names here to limit this minimap to quests that belong to this level.")]
    [SerializeField] private List<string> levelQuestNames = new List<string>();

    [Header("Settings")]
    [SerializeField] private MinimapSettingsSO settings;
    [SerializeField] private CharacterGenderSelectedSO characterGenderSelected;
    [SerializeField] private KingdomName currentKingdom;
    
    /// <summary>
    /// Built lazily on the first SetCharacterIconPosition call and never rebuilt afterwards; maps
    /// each valid stage to its icon marker.
    /// </summary>
    private Dictionary<MinimapStage, Transform> _minimapStageMap;
    /// <summary>
    /// Filled in Start from every MinimapQuestLocationReference under minimapQuestLocationParent,
    /// and handed to the mission view on each open.
    /// </summary>
    private List<MinimapQuestLocationData> _questLocationData;
    
    /// <summary>
    /// Drives the toggle cooldown; it advances only while Update runs past the _isActive gate and
    /// _canOpenMinimap is false, so pausing also freezes the cooldown.
    /// </summary>
    private TimerCounter _timerCounter;

    private MinimapStage _currentStage;
    
    private string _kingdomName;
    /// <summary>
    /// Read once in Awake from the saved selection; 0 picks the male icon and any other value picks
    /// the female icon.
    /// </summary>
    private int _genderSelection;
    
    [Header("Debug")]
    [MMReadOnly] [SerializeField] private bool _isActive = false;
    [MMReadOnly] [SerializeField] private bool _canOpenMinimap = false;
    [MMReadOnly] [SerializeField] private bool _minimapOpened = false;
    
    private void Awake()
    {
        // References are resolved before the sprite is applied, because ApplyMinimapMapSprite
        // needs minimapUIcontroller.
        ResolveDependencies();
        ApplyMinimapMapSprite();
        _timerCounter = new TimerCounter();
        _questLocationData = new List<MinimapQuestLocationData>();

        // Without these assets, _isActive stays false so Update ignores input, and the stage map
        // is never built, so no stage subscriptions happen.
        if (settings == null || characterGenderSelected == null)
        {
            Debug.LogWarning(
                $"MinimapManager on {name} is missing required dependencies and will stay disabled.", this);
            SetMinimapCanvasControllerActive(false);
            return;
        }
        
        _kingdomName = settings.GetKingdomName(currentKingdom);
        _genderSelection = characterGenderSelected.LoadData();

        SetCanOpenMinimap(true);
        SetMinimapOpened(false);
        SetMinimapCanvasControllerActive(true);
        cameraController?.Initialize(settings);

        // Until a stage reports the character, the first valid location counts as the current
        // stage.
        MinimapStageLocation firstValidLocation = GetFirstValidLocation();
        if (firstValidLocation != null)
        {
            _currentStage = firstValidLocation.minimapStage;
        }
        // This first call builds the stage map and subscribes to every valid stage's
        // CharacterEnteredStage event.
        SetCharacterIconPosition();
    }

    private void Start()
    {
        // Only references that are still null get filled, so a repeat call changes nothing once
        // Awake has found them.
        ResolveDependencies();

        if (minimapQuestLocationParent == null)
        {
            return;
        }

        // Only active children are collected, since the parameterless GetComponentsInChildren
        // skips inactive objects.
        MinimapQuestLocationReference[] minimapQuestLocationReferences =
            minimapQuestLocationParent.GetComponentsInChildren<MinimapQuestLocationReference>();
        foreach (MinimapQuestLocationReference minimapQuestLocationReference in minimapQuestLocationReferences)
        {
            _questLocationData.Add(minimapQuestLocationReference.MinimapData);
        }
    }

    private void OnEnable()
    {
        if (cameraController != null)
        {
            // Rendering resumes only if the minimap was open and its view is still active, so
            // re-enabling a closed minimap keeps the camera off.
            cameraController.SetRenderingActive(_minimapOpened && minimapUIcontroller != null && minimapUIcontroller.MinimapView != null && minimapUIcontroller.MinimapView.IsActive);
        }

        // TimeCounterEvent is not subscribed here; it is added only while a cooldown runs.
        MMEventManager.MMEventStartListening<MMGameEvent>(this);
        MMEventManager.MMEventStartListening<UIEvent>(this);
        MMEventManager.MMEventStartListening<TopDownEngineEvent>(this);
    }

    private void Update()
    {
        // False while paused, during inventory, store or cinematics, or when Awake found required
        // assets missing.
        if (!_isActive) return;

        if (InputManager.Instance == null || InputManager.Instance.SwitchWeaponButton == null)
        {
            return;
        }

        // Opens only on the press frame, and only when no cooldown is running and the minimap is
        // closed.
        if (InputManager.Instance.SwitchWeaponButton.State.CurrentState == MMInput.ButtonStates.ButtonDown &&
            _canOpenMinimap && !_minimapOpened)
        {
            MinimapOpen();
        }

        // After a successful open with settings assigned, this check fails in the same frame: the
        // MinimapOpened handler runs inside MMGameEvent.Trigger, and its cooldown clears
        // _canOpenMinimap first.
        if (InputManager.Instance.SwitchWeaponButton.State.CurrentState == MMInput.ButtonStates.ButtonDown &&
            _canOpenMinimap && _minimapOpened)
        {
            MinimapClosing();
        } 

        // The cooldown timer is ticked only here.
        if (!_canOpenMinimap)
        {
            _timerCounter.UpdateTimer();
        }
    }

    private void MinimapOpen()
    {
        // The map sprite is looked up and applied again on every open, so UI objects assigned
        // after Awake still get it.
        ResolveDependencies();
        ApplyMinimapMapSprite();

        // _minimapOpened stays false on this path, so the next press tries to open again.
        if (missionUIview == null ||
            minimapUIcontroller == null ||
            minimapUIcontroller.MinimapView == null ||
            minimapUIcontroller.MinimapInterestHandler == null)
        {
            Debug.LogWarning(
                $"MinimapManager on {name} cannot open because UI dependencies are missing: {GetMissingUIDependencyNames()}.", this);
            return;
        }
        
        // Quests are re-read from the quest log on each open, so the mission list reflects current
        // quest states.
        missionUIview.Initialize(GetQuests(), _questLocationData ?? new List<MinimapQuestLocationData>());
        SetCharacterGenderIcon();

        if (cameraController != null)
        {
            // The camera follows the level icon transform, not the character icon.
            cameraController.SetPlayer(minimapLevelIcon);
            cameraController.MinimapCameraActive();
        }

        missionUIview.SetActiveOpenButton(true);
        minimapUIcontroller.MinimapView.SetActiveCloseButton(true);
        // Set before the event fires, so the handlers already see the open state.
        SetMinimapOpened(true);
        
        // The panel, the kingdom name, the interest markers and the cooldown are switched on by
        // this component's own handler for this event.
        MMGameEvent.Trigger("MinimapOpened");
    }

    /// <summary>
    /// Raising MinimapClosed anywhere else has the same effect as calling this, since all closing
    /// work happens in that event's handler.
    /// </summary>
    private void MinimapClosing()
    {
        MMGameEvent.Trigger("MinimapClosed");
    }
    
    private void SetCanOpenMinimap(bool isActive)
    {
        _canOpenMinimap = isActive;
    }

    private void SetMinimapOpened(bool isOpened)
    {
        _minimapOpened = isOpened;
    }

    private void SetMinimapCanvasControllerActive(bool isActive)
    {
        _isActive = isActive;
    }
    
    /// <summary>
    /// Walks every QuestState value and asks the quest log for the quests in that state, keeping
    /// only those allowed for this level. The quest name fills both the name and description
    /// fields, and state and tracking are read per quest.
    /// </summary>
    private List<QuestsData> GetQuests()
    {
        List<QuestsData> quests = new List<QuestsData>();
        
        foreach (QuestState questState in System.Enum.GetValues((typeof(QuestState))))
        {
            foreach (string quest in QuestLog.GetAllQuests(questState))
            {
                if (!CanQuestAppearInCurrentLevel(quest))
                {
                    continue;
                }

                QuestsData questData = new QuestsData();
                
                questData.questName = quest;
                questData.questDescription = quest;
                questData.questState = QuestLog.GetQuestState(quest);
                questData.questTrackable = QuestLog.IsQuestTrackingEnabled(quest);
                quests.Add(questData);
            }
        }

        return quests;
    }

    /// <summary>
    /// A null or empty filter admits every quest; otherwise only the listed names pass.
    /// </summary>
    private bool CanQuestAppearInCurrentLevel(string questName)
    {
        return levelQuestNames == null || levelQuestNames.Count == 0 || levelQuestNames.Contains(questName);
    }
    
    /// <summary>
    /// Blocks input and subscribes to timer events, then counts settings.coolDownToggle;
    /// OnCoolDownEnded removes the listener and allows input again.
    /// </summary>
    private void CoolDownToggleMinimap()
    {
        if (_timerCounter == null || settings == null)
        {
            return;
        }

        SetCanOpenMinimap(false);
        MMEventManager.MMEventStartListening<TimeCounterEvent>(this);
        _timerCounter.StartCounting(settings.coolDownToggle);
    }

    private void OnCoolDownEnded()
    {
        MMEventManager.MMEventStopListening<TimeCounterEvent>(this);
        SetCanOpenMinimap(true);
    }

    /// <summary>
    /// Stage triggers call this through CharacterEnteredStage to move the icon to the new stage's
    /// marker.
    /// </summary>
    private void OnCharacterEnteredStage(MinimapStage minimapStage)
    {
        _currentStage = minimapStage;
        SetCharacterIconPosition();
    }

    private void SetCharacterIconPosition()
    {
        if (minimapCharacterIcon == null)
        {
            return;
        }

        // Each valid entry gets a MinimapStageData holding its array index and the character layer
        // mask, so skipped entries leave gaps in the IDs. For example, locations [A, null, C] give
        // A the ID 0 and C the ID 2.
        if (_minimapStageMap == null)
        {
            _minimapStageMap = new Dictionary<MinimapStage, Transform>();

            int locationCount = minimapLocations == null ? 0 : minimapLocations.Length;
            for (int i = 0; i < locationCount; i++)
            {
                if (!IsValidLocation(minimapLocations[i]))
                {
                    Debug.LogWarning($"{nameof(MinimapManager)} on {name} has an invalid minimap location at index {i}. It will be ignored.", this);
                    continue;
                }

                MinimapStage minimapStage = minimapLocations[i].minimapStage;
                MinimapStageData minimapStageData = new MinimapStageData(i, settings.characterLayerMask);
                minimapStage.SetMinimapRoomID(minimapStageData);
                minimapStage.CharacterEnteredStage += OnCharacterEnteredStage;
                // A stage listed twice keeps its last marker, because the indexer overwrites, and
                // it is subscribed once per listing.
                _minimapStageMap[minimapStage] = minimapLocations[i].minimapLocation;
            }
        }

        // Falls back to the first valid location when no stage is current or the current stage is
        // not in the map.
        if (_currentStage != null && _minimapStageMap.TryGetValue(_currentStage, out Transform minimapLocation))
        {
            minimapCharacterIcon.transform.position = minimapLocation.position;
            return;
        }

        MinimapStageLocation firstValidLocation = GetFirstValidLocation();
        if (firstValidLocation != null)
        {
            minimapCharacterIcon.transform.position = firstValidLocation.minimapLocation.position;
        }
    }

    private MinimapStageLocation GetFirstValidLocation()
    {
        if (minimapLocations == null)
        {
            return null;
        }

        for (int i = 0; i < minimapLocations.Length; i++)
        {
            if (IsValidLocation(minimapLocations[i]))
            {
                return minimapLocations[i];
            }
        }

        return null;
    }

    private bool IsValidLocation(MinimapStageLocation location)
    {
        return location != null &&
               location.minimapStage != null &&
               location.minimapLocation != null;
    }

    private void SetCharacterGenderIcon()
    {
        if (minimapCharacterIcon == null || settings == null)
        {
            return;
        }

        minimapCharacterIcon.sprite = _genderSelection == 0 ? settings.maleIcon : settings.femaleIcon;
    }
    
    /// <summary>
    /// MinimapOpened and MinimapClosed apply the visible state, while MinimapOpenning and
    /// MinimapClosing are requests that route through MinimapOpen and MinimapClosing.
    /// </summary>
    public void OnMMEvent(MMGameEvent gameEvent)
    {
        switch (gameEvent.EventName)
        {
            case "MinimapOpened":
                ResolveDependencies();
                if (minimapUIcontroller == null)
                {
                    break;
                }

                if (minimapUIcontroller.MinimapView == null ||
                    minimapUIcontroller.MinimapInterestHandler == null)
                {
                    break;
                }

                cameraController?.SetRenderingActive(true);
                SetMinimapOpened(true);
                minimapUIcontroller.MinimapView.SetActiveMinimapPanel(true);
                minimapUIcontroller.MinimapView.SetKingdomName(_kingdomName);
                minimapUIcontroller.MinimapInterestHandler.SetIsActive(true);
                // Opening starts the same cooldown as closing, so every toggle waits
                // settings.coolDownToggle before the next one.
                CoolDownToggleMinimap();
                break;

            case "MinimapClosed":
                ResolveDependencies();
                // The camera is turned off and the open flag cleared before the UI check, so both
                // happen even when UI references are missing.
                cameraController?.MinimapCameraInactive();
                SetMinimapOpened(false);

                if (minimapUIcontroller == null ||
                    missionUIview == null ||
                    minimapUIcontroller.MinimapView == null ||
                    minimapUIcontroller.MinimapInterestHandler == null)
                {
                    break;
                }
                minimapUIcontroller.MinimapView.SetActiveMinimapPanel(false);
                minimapUIcontroller.MinimapView.SetActivePausePanel(false);
                missionUIview.SetActiveOpenButton(false);
                minimapUIcontroller.MinimapView.SetActiveCloseButton(false);           
                missionUIview.HideMission();
                missionUIview.ShowMissionMenu(false);
                missionUIview.SetIsOpen(false);
                minimapUIcontroller.MinimapInterestHandler.SetIsActive(false);
                minimapUIcontroller.MinimapInterestHandler.DesactivateLocations();
                // No cooldown starts when the UI check above fails, so input stays open.
                CoolDownToggleMinimap();
                break;
            
            case "MinimapOpenning":
                MinimapOpen();
                break;
            
            case "MinimapClosing":
                MinimapClosing();
                break;
            
            // These names only toggle input handling; the minimap keeps whatever open state it
            // had.
            case "inventoryOpens":
            case "StoreOpens":
            case "ShowCinematic":
                SetMinimapCanvasControllerActive(false);
                break;
            
            case "StoreCloses":
            case "CloseCinematic":
            case "inventoryCloses":
                SetMinimapCanvasControllerActive(true);
                break;
        }
    }

    public void OnMMEvent(TimeCounterEvent eventType)
    {
        // Only events from this component's own timer end the cooldown; events from any other
        // sender are ignored.
        if (eventType.EventSender != _timerCounter) return;
        switch (eventType.EventType)
        {
            case TimeCounterTypes.TimerEnded:
                OnCoolDownEnded();
                break;
        }
    }

    /// <summary>
    /// Opening the quest list or the missions panel hides all interest locations but leaves the
    /// minimap open.
    /// </summary>
    public void OnMMEvent(UIEvent eventType)
    { 
        switch (eventType.EventType)
        {
            case UIEventTypes.ShowQuests:
            case UIEventTypes.OpenMissionsPanel:
                ResolveDependencies();
                if (minimapUIcontroller != null && minimapUIcontroller.MinimapInterestHandler != null)
                {
                    minimapUIcontroller.MinimapInterestHandler.DesactivateLocations();
                }
                break;
        }
    }

    public void OnMMEvent(TopDownEngineEvent eventType)
    {
        switch (eventType.EventType)
        {
            // Pause suspends both input and cooldown ticking until UnPause.
            case TopDownEngineEventTypes.Pause:
                SetMinimapCanvasControllerActive(false);
                break;

            case TopDownEngineEventTypes.UnPause:
                SetMinimapCanvasControllerActive(true);
                break;
        }
    }

    /// <summary>
    /// Stops camera rendering and the listeners added in OnEnable, then detaches from every valid
    /// stage.
    /// </summary>
    private void OnDisable()
    {
        if (cameraController != null)
        {
            cameraController.SetRenderingActive(false);
        }

        MMEventManager.MMEventStopListening<MMGameEvent>(this);
        MMEventManager.MMEventStopListening<UIEvent>(this);
        MMEventManager.MMEventStopListening<TopDownEngineEvent>(this);

        if (minimapLocations == null)
        {
            return;
        }

        for (int i = 0; i < minimapLocations.Length; i++)
        {
            if (IsValidLocation(minimapLocations[i]))
            {
                minimapLocations[i].minimapStage.CharacterEnteredStage -= OnCharacterEnteredStage;
            }
        }
    }

    /// <summary>
    /// Fills each still-null reference by searching children first and then the whole scene, both
    /// including inactive objects; references that are already set are never replaced.
    /// </summary>
    private void ResolveDependencies()
    {
        if (minimapUIcontroller == null)
        {
            minimapUIcontroller = GetComponentInChildren<MinimapUIController>(true);
            if (minimapUIcontroller == null)
            {
                minimapUIcontroller = FindFirstObjectByType<MinimapUIController>(FindObjectsInactive.Include);
            }
        }

        if (cameraController == null)
        {
            cameraController = GetComponentInChildren<MinimapCameraController>(true);
            if (cameraController == null)
            {
                cameraController = FindFirstObjectByType<MinimapCameraController>(FindObjectsInactive.Include);
            }
        }

        if (missionUIview == null)
        {
            missionUIview = GetComponentInChildren<MinimapMissionUIView>(true);
            if (missionUIview == null)
            {
                missionUIview = FindFirstObjectByType<MinimapMissionUIView>(FindObjectsInactive.Include);
            }
        }
    }

    /// <summary>
    /// An assigned minimapMapSprite wins; otherwise the sprite comes from the first child
    /// SpriteRenderer named exactly LevelMap, active or not. If neither exists, null is passed to
    /// SetMapSprite.
    /// </summary>
    private void ApplyMinimapMapSprite()
    {
        if (minimapUIcontroller == null)
        {
            return;
        }

        Sprite mapSprite = minimapMapSprite;
        if (mapSprite == null)
        {
            SpriteRenderer[] spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                if (spriteRenderers[i].name == "LevelMap")
                {
                    mapSprite = spriteRenderers[i].sprite;
                    break;
                }
            }
        }

        minimapUIcontroller.SetMapSprite(mapSprite);
    }

    /// <summary>
    /// Builds a comma-separated list for the warning, such as missionUIview,
    /// minimapUIcontroller.MinimapView. The view and handler are checked only when the controller
    /// exists, and none is returned when nothing is missing.
    /// </summary>
    private string GetMissingUIDependencyNames()
    {
        List<string> missingDependencies = new List<string>();

        if (missionUIview == null)
        {
            missingDependencies.Add("missionUIview");
        }

        if (minimapUIcontroller == null)
        {
            missingDependencies.Add("minimapUIcontroller");
        }
        else
        {
            if (minimapUIcontroller.MinimapView == null)
            {
                missingDependencies.Add("minimapUIcontroller.MinimapView");
            }

            if (minimapUIcontroller.MinimapInterestHandler == null)
            {
                missingDependencies.Add("minimapUIcontroller.MinimapInterestHandler");
            }
        }

        return missingDependencies.Count > 0 ? string.Join(", ", missingDependencies) : "none";
    }
}
