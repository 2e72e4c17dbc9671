/*
 * Runs a dragon travel panel with four fixed destinations: it shows the destinations that are
 * currently available, asks the player to confirm a choice, and then travels there. Travel goes
 * through a WorldTravelController, or, when the destination's scene is already the active scene,
 * respawns the players at an entry point behind a screen fade. Each Open builds free dragon route
 * overrides, hides buttons for destinations that are not available, and plays pop-in tweens and
 * sounds. Initialize runs only once and caches child UI objects found by name. While a travel
 * coroutine runs, _travelInProgress blocks the buttons and Close.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DragonTravelPanelController : MonoBehaviour
{
    /// <summary>
    /// When true, enabling the GameObject opens the panel with default settings, unless Open is the
    /// caller doing the enabling.
    /// </summary>
    [SerializeField]
    private bool openOnEnable = true;

    /// <summary>
    /// Real-time pause in TravelRoutine before travel starts; zero or a negative value skips the
    /// wait.
    /// </summary>
    [SerializeField]
    private float successMessageSeconds = 0.35f;

    /// <summary>
    /// Written into every dragon route override as the entry point name, and looked up as a scene
    /// Transform name when travelling within the current scene.
    /// </summary>
    [SerializeField]
    private string dragonEntryPointName = "DragonEntryPoint";

    /// <summary>
    /// PopIn floors the duration at 0.05 s and the start scale at 0.
    /// </summary>
    [Header("Juice")]
    [SerializeField]
    private float panelPopDuration = 0.25f;

    [SerializeField]
    private float panelPopStartScale = 0.6f;

    /// <summary>
    /// Total span of the staggered button wave; the per-button duration is capped at this value.
    /// </summary>
    [SerializeField]
    private float destinationWaveDuration = 0.45f;

    [SerializeField]
    private float destinationWaveButtonDuration = 0.2f;

    /// <summary>
    /// Clamped to at least 1, so hovering never shrinks a button; the hover duration is floored at
    /// 0.01 s.
    /// </summary>
    [SerializeField]
    private float destinationHoverScale = 1.06f;

    [SerializeField]
    private float destinationHoverDuration = 0.12f;

    /// <summary>
    /// Sent as the fader ID in the fade events, so only the matching fader responds.
    /// </summary>
    [SerializeField]
    private int currentSceneFaderId;

    /// <summary>
    /// Any of these durations at zero or below skips that phase and its wait.
    /// </summary>
    [Header("Current Scene Transition")]
    [SerializeField]
    private float currentSceneFadeOutDuration = 0.35f;

    [SerializeField]
    private float currentSceneFadeHoldDuration = 0.1f;

    [SerializeField]
    private float currentSceneFadeInDuration = 0.35f;

    [SerializeField]
    private bool currentSceneFadeIgnoresTimescale = true;

    /// <summary>
    /// The same tween is used for both the fade out and the fade in.
    /// </summary>
    [SerializeField]
    private MMTweenType currentSceneFadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInCubic);

    [Header("Destination Emblem")]
    [SerializeField]
    private Image destinationEmblemIcon;

    [SerializeField]
    private Sprite sunEmpireEmblem;

    [SerializeField]
    private Sprite waterEmpireEmblem;

    [SerializeField]
    private Sprite earthEmpireEmblem;

    [SerializeField]
    private Sprite fireEmpireEmblem;

    [Header("Sound Effects")]
    [SerializeField]
    private AudioSource soundEffectsAudioSource;

    [SerializeField]
    private AudioClip dragonOpenSfx;

    [SerializeField]
    private AudioClip buttonClickSfx;

    [SerializeField]
    private AudioClip dragonCloseSfx;

    [SerializeField]
    private AudioClip travelSuccessSfx;

    [SerializeField]
    private AudioClip travelBlockedSfx;

    [Header("Optional Overrides")]
    [SerializeField]
    private WorldTravelController worldTravelController;

    /// <summary>
    /// Keyed by destination id and holds only the buttons that were found. Its iteration order sets
    /// the wave order and which emblem is shown first.
    /// </summary>
    private readonly Dictionary<string, Button> _destinationButtons = new Dictionary<string, Button>();
    /// <summary>
    /// Rebuilt on every open and passed to the travel controller as route overrides.
    /// </summary>
    private readonly List<WorldTravelRouteOverride> _dragonRoutes = new List<WorldTravelRouteOverride>();

    private GameObject _destinationList;
    private GameObject _decisionConfirmation;
    private TMP_Text _chosenDestinationText;
    private Button _confirmButton;
    private Button _cancelButton;
    private Button _decisionConfirmationCloseButton;
    private Button _panelCloseButton;
    /// <summary>
    /// Set by SelectDestination, cleared by Open, and read by ConfirmTravel.
    /// </summary>
    private WorldTravelDestination _selectedDestination;
    /// <summary>
    /// Called with the destination id just before the travel sound and the travel itself.
    /// </summary>
    private System.Action<string> _beforeTravel;
    private bool _allowCurrentSceneDestination;
    private bool _initialized;
    private bool _travelInProgress;
    /// <summary>
    /// Stops OnEnable from calling Open again when Open activates the object itself.
    /// </summary>
    private bool _suppressOpenOnEnable;
    /// <summary>
    /// Starts at -1 so the first open always plays its sound.
    /// </summary>
    private int _lastOpenSfxFrame = -1;

    /// <summary>
    /// Open also calls Initialize, because Open can run on an inactive object whose Awake has not
    /// run yet. In that case Awake returns early afterwards.
    /// </summary>
    private void Awake()
    {
        Initialize();
    }

    private void OnEnable()
    {
        if (openOnEnable && !_suppressOpenOnEnable)
        {
            Open();
        }
    }

    /// <summary>
    /// Stops every coroutine on this component, including a running travel, and releases the modal
    /// lock taken in Open. If a travel is stopped here, _travelInProgress stays true until the next
    /// Open resets it.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
        ModalGameplayUI.Release(this);
    }

    /// <summary>
    /// The standard open excludes a destination in the active scene and has no callback.
    /// </summary>
    public void Open()
    {
        Open(false, null);
    }

    public void Open(bool allowCurrentSceneDestination)
    {
        Open(allowCurrentSceneDestination, null);
    }

    /// <summary>
    /// Dialogue-driven open: it allows the active scene's destination and can run a callback before
    /// travel.
    /// </summary>
    public void OpenDialogueTravelSelection(System.Action<string> beforeTravel = null)
    {
        Open(true, beforeTravel);
    }

    /// <summary>
    /// The order of steps matters. State is reset before activation. The suppress flag keeps
    /// OnEnable from opening the panel twice. Routes must be built before the refresh because
    /// availability reads _dragonRoutes. The list is shown after the refresh so the wave animates
    /// only the buttons that are visible.
    /// </summary>
    private void Open(bool allowCurrentSceneDestination, System.Action<string> beforeTravel)
    {
        Initialize();
        _travelInProgress = false;
        _selectedDestination = null;
        _allowCurrentSceneDestination = allowCurrentSceneDestination;
        _beforeTravel = beforeTravel;

        if (!gameObject.activeSelf)
        {
            _suppressOpenOnEnable = true;
            gameObject.SetActive(true);
            _suppressOpenOnEnable = false;
        }

        ModalGameplayUI.Acquire(this, true);

        BuildDragonRoutes();
        RefreshDestinationButtons();
        ShowDestinationList();
        PopIn(gameObject);
        PlayOpenSoundOncePerFrame();
    }

    public void Close()
    {
        // Ignored during travel, so the panel can't be closed mid-transition.
        if (_travelInProgress)
        {
            return;
        }

        PlaySound(dragonCloseSfx);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// FindChild searches the whole hierarchy, and children it does not find stay null; later uses
    /// check for null. The _initialized flag matters because a second run would add every listener
    /// again and each click would fire twice.
    /// </summary>
    private void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _destinationList = FindChild(transform, "DestinationList")?.gameObject;
        _decisionConfirmation = FindChild(transform, "DecisionConfirmation")?.gameObject;
        _chosenDestinationText = FindTMPText(transform, "ChosenDestination_Text");
        _confirmButton = FindButton(transform, "Confirm_Button");
        _cancelButton = FindButton(transform, "Cancel_Button");
        _decisionConfirmationCloseButton = FindButton(transform, "DecisionConfirmation_CloseButton");
        _panelCloseButton = FindButton(transform, "DragonTravelPanel_CloseButton");
        if (destinationEmblemIcon == null)
        {
            Transform emblemTransform = FindChild(transform, "DestinationEmblem_Icon");
            destinationEmblemIcon = emblemTransform != null ? emblemTransform.GetComponent<Image>() : null;
        }

        if (soundEffectsAudioSource == null)
        {
            soundEffectsAudioSource = GetComponent<AudioSource>();
        }

        RegisterDestinationButton("sun_empire", "DestinationButton_SunEmpire");
        RegisterDestinationButton("water_empire", "DestinationButton_WaterEmpire");
        RegisterDestinationButton("earth_empire", "DestinationButton_EarthEmpire");
        RegisterDestinationButton("fire_empire", "DestinationButton_FireEmpire");

        AddButtonListener(_confirmButton, ConfirmTravel);
        AddButtonListener(_cancelButton, HandleBackToDestinationList);
        AddButtonListener(_decisionConfirmationCloseButton, HandleBackToDestinationList);
        AddButtonListener(_panelCloseButton, Close);

        _initialized = true;
    }

    /// <summary>
    /// A missing button is skipped entirely, so its destination never gets a click listener or
    /// hover effects. The lambda captures destinationId for the click handler.
    /// </summary>
    private void RegisterDestinationButton(string destinationId, string buttonName)
    {
        Button button = FindButton(transform, buttonName);
        if (button == null)
        {
            return;
        }

        _destinationButtons[destinationId] = button;
        AddButtonListener(button, () => SelectDestination(destinationId));
        AddDestinationHoverEvents(destinationId, button);
    }

    /// <summary>
    /// Cleared first so that repeated opens don't build up duplicate overrides.
    /// </summary>
    private void BuildDragonRoutes()
    {
        _dragonRoutes.Clear();
        AddDragonRoute("sun_empire");
        AddDragonRoute("water_empire");
        AddDragonRoute("earth_empire");
        AddDragonRoute("fire_empire");
    }

    /// <summary>
    /// Each override makes the route enabled and free (ticket cost 0), removes the progression
    /// gate, and forces dragon mode and the configured entry point.
    /// </summary>
    private void AddDragonRoute(string destinationId)
    {
        _dragonRoutes.Add(new WorldTravelRouteOverride
        {
            destinationId = destinationId,
            enabled = true,
            overrideTicketCost = true,
            ticketCost = 0,
            overrideProgressionGate = true,
            requiredProgressionGate = WorldTravelProgressionGate.None,
            overrideTravelMode = true,
            travelMode = WorldTravelMode.Dragon,
            overrideEntryPointName = true,
            entryPointName = dragonEntryPointName
        });
    }

    /// <summary>
    /// Collects the ids of available destinations and shows only the matching buttons. For example,
    /// if only water_empire and fire_empire resolve, the sun and earth buttons are hidden and made
    /// non-interactable, and the emblem switches to whichever visible button comes first in
    /// dictionary order.
    /// </summary>
    private void RefreshDestinationButtons()
    {
        HashSet<string> availableIds = new HashSet<string>();
        List<WorldTravelDestination> availableDestinations = GetAvailableDragonDestinations();
        if (availableDestinations != null)
        {
            for (int i = 0; i < availableDestinations.Count; i++)
            {
                if (availableDestinations[i] != null)
                {
                    availableIds.Add(availableDestinations[i].destinationId);
                }
            }
        }

        foreach (KeyValuePair<string, Button> pair in _destinationButtons)
        {
            bool active = availableIds.Contains(pair.Key);
            pair.Value.gameObject.SetActive(active);
            pair.Value.interactable = active;
        }

        UpdateDestinationEmblemToFirstAvailableDestination();
    }

    /// <summary>
    /// Resolves the destination again on click, so a destination that is no longer available plays
    /// the blocked sound and keeps the list open.
    /// </summary>
    private void SelectDestination(string destinationId)
    {
        if (_travelInProgress)
        {
            return;
        }

        _selectedDestination = ResolveDragonDestination(destinationId);
        if (_selectedDestination == null)
        {
            PlaySound(travelBlockedSfx);
            return;
        }

        PlayButtonClickSound();
        UpdateDestinationEmblem(destinationId);
        if (_chosenDestinationText != null)
        {
            _chosenDestinationText.text = _selectedDestination.displayName;
        }

        ShowConfirmation();
    }

    /// <summary>
    /// Needs a selection made by SelectDestination; a second confirm during travel is ignored.
    /// </summary>
    private void ConfirmTravel()
    {
        if (_travelInProgress || _selectedDestination == null)
        {
            return;
        }

        PlayButtonClickSound();
        StartCoroutine(TravelRoutine(_selectedDestination.destinationId));
    }

    /// <summary>
    /// The flag is set first so that buttons and Close are blocked even during the opening delay.
    /// </summary>
    private IEnumerator TravelRoutine(string destinationId)
    {
        _travelInProgress = true;

        if (successMessageSeconds > 0f)
        {
            yield return new WaitForSecondsRealtime(successMessageSeconds);
        }

        WorldTravelController travelController = GetTravelController();
        if (travelController != null)
        {
            // Availability is checked again after the wait; a failure plays the blocked sound and
            // unblocks the panel.
            WorldTravelDestination destination = ResolveDragonDestination(destinationId);
            if (destination == null)
            {
                PlaySound(travelBlockedSfx);
                _travelInProgress = false;
                yield break;
            }

            _beforeTravel?.Invoke(destinationId);

            PlaySound(travelSuccessSfx);
            // A destination in the active scene is handled locally; any other goes to the
            // controller with the free dragon overrides.
            if (IsCurrentSceneDestination(destination))
            {
                yield return TravelWithinCurrentSceneRoutine(destination);
            }
            else
            {
                yield return travelController.PurchaseTicketAndTravelRoutine(destinationId, _dragonRoutes, null);
            }
        }

        _travelInProgress = false;
    }

    private void HandleBackToDestinationList()
    {
        if (_travelInProgress)
        {
            return;
        }

        PlayButtonClickSound();
        ShowDestinationList();
    }

    /// <summary>
    /// Linear search for an exact id match among the available destinations; returns null when the
    /// id is not available.
    /// </summary>
    private WorldTravelDestination ResolveDragonDestination(string destinationId)
    {
        List<WorldTravelDestination> available = GetAvailableDragonDestinations();
        if (available == null)
        {
            return null;
        }

        for (int i = 0; i < available.Count; i++)
        {
            WorldTravelDestination destination = available[i];
            if (destination != null && destination.destinationId == destinationId)
            {
                return destination;
            }
        }

        return null;
    }

    /// <summary>
    /// Always returns a list, which is empty when there is no controller. It skips disabled routes
    /// and destinations that are unknown or disabled, and it includes the active scene's
    /// destination only when _allowCurrentSceneDestination is set.
    /// </summary>
    private List<WorldTravelDestination> GetAvailableDragonDestinations()
    {
        List<WorldTravelDestination> result = new List<WorldTravelDestination>();
        WorldTravelController travelController = GetTravelController();
        if (travelController == null)
        {
            return result;
        }

        for (int i = 0; i < _dragonRoutes.Count; i++)
        {
            WorldTravelRouteOverride route = _dragonRoutes[i];
            if (route == null || !route.enabled)
            {
                continue;
            }

            WorldTravelDestination destination = travelController.GetDestination(route.destinationId, _dragonRoutes);
            if (destination == null || !destination.enabled)
            {
                continue;
            }

            if (IsCurrentSceneDestination(destination))
            {
                if (_allowCurrentSceneDestination)
                {
                    result.Add(destination);
                }

                continue;
            }

            result.Add(destination);
        }

        return result;
    }

    /// <summary>
    /// The scene comparison ignores case, so a sceneName of "level4" matches an active scene named
    /// "Level4".
    /// </summary>
    private static bool IsCurrentSceneDestination(WorldTravelDestination destination)
    {
        return destination != null
            && string.Equals(destination.sceneName, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records the travel, finds the entry point, fades out, respawns every player, re-targets the
    /// camera, holds, hides the panel sections, fades back in, and then deactivates the panel.
    /// </summary>
    private IEnumerator TravelWithinCurrentSceneRoutine(WorldTravelDestination destination)
    {
        if (destination == null)
        {
            yield break;
        }

        string currentSceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        // The travel is recorded before the entry point lookup, so it stays recorded even if the
        // lookup fails and the routine exits.
        WorldTravelStateStore.RecordTravel(destination, currentSceneName);

        Transform entryPoint = FindSceneTransformByName(destination.entryPointName);
        // In this one named scene, PointOfEntry1 is used when the configured entry point is
        // missing.
        if (entryPoint == null && string.Equals(currentSceneName, "GarsaTo_Dev_Level4", System.StringComparison.OrdinalIgnoreCase))
        {
            entryPoint = FindSceneTransformByName("PointOfEntry1");
        }

        // Exits before any fade, so the screen never darkens and the panel stays open.
        if (entryPoint == null)
        {
            Debug.LogWarning("[DragonTravelPanelController] Could not find dragon entry point '" + destination.entryPointName + "' in scene '" + currentSceneName + "'.", this);
            yield break;
        }

        // The fade out is centred on the first player when there is one, otherwise on the entry
        // point.
        Vector3 fadePosition = ResolveCurrentSceneFadePosition(entryPoint.position);
        if (currentSceneFadeOutDuration > 0f)
        {
            MMFadeInEvent.Trigger(
                currentSceneFadeOutDuration,
                currentSceneFadeTween,
                currentSceneFaderId,
                currentSceneFadeIgnoresTimescale,
                fadePosition);
            yield return new WaitForSecondsRealtime(currentSceneFadeOutDuration);
        }

        // Every non-null player respawns at the same entry point facing the destination's
        // direction. The first one becomes the primary player for the camera and the fade in.
        Character primaryPlayer = null;
        if (LevelManager.HasInstance && LevelManager.Instance.Players != null)
        {
            for (int i = 0; i < LevelManager.Instance.Players.Count; i++)
            {
                Character player = LevelManager.Instance.Players[i];
                if (player == null)
                {
                    continue;
                }

                player.RespawnAt(entryPoint, destination.facingDirection);
                TopDownEngineEvent.Trigger(TopDownEngineEventTypes.SpawnComplete, player);
                if (primaryPlayer == null)
                {
                    primaryPlayer = player;
                }
            }
        }

        // Runs after the respawn so the room and camera use the players' new positions.
        RefreshCameraForCurrentSceneTravel(primaryPlayer, entryPoint.position);

        if (currentSceneFadeHoldDuration > 0f)
        {
            yield return new WaitForSecondsRealtime(currentSceneFadeHoldDuration);
        }

        // The sections are hidden while the screen is faded, so the player doesn't see them
        // vanish.
        SetActive(_destinationList, false);
        SetActive(_decisionConfirmation, false);

        if (currentSceneFadeInDuration > 0f)
        {
            MMFadeOutEvent.Trigger(
                currentSceneFadeInDuration,
                currentSceneFadeTween,
                currentSceneFaderId,
                currentSceneFadeIgnoresTimescale,
                primaryPlayer != null ? primaryPlayer.transform.position : entryPoint.position);
            yield return new WaitForSecondsRealtime(currentSceneFadeInDuration);
        }

        // Deactivation fires OnDisable, which stops this coroutine and TravelRoutine. The flag
        // reset at the end of TravelRoutine is therefore not reached on this path; the next Open
        // clears it.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Uses the first player's position when that player exists, otherwise the position passed in.
    /// </summary>
    private static Vector3 ResolveCurrentSceneFadePosition(Vector3 fallbackPosition)
    {
        if (LevelManager.HasInstance && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null)
        {
            return LevelManager.Instance.Players[0].transform.position;
        }

        return fallbackPosition;
    }

    /// <summary>
    /// The active room is refreshed from the player's position, or from the fallback position if
    /// there is no player. With a player, the camera targets and follows them, and their freeze,
    /// input and movement ability are restored. The position and auto-focus refreshes are sent even
    /// when there is no player.
    /// </summary>
    private static void RefreshCameraForCurrentSceneTravel(Character player, Vector3 fallbackPosition)
    {
        Room.RefreshActiveRoom(player != null ? player.transform.position : fallbackPosition);

        if (player != null)
        {
            MMCameraEvent.Trigger(MMCameraEventTypes.SetTargetCharacter, player);
            MMCameraEvent.Trigger(MMCameraEventTypes.StartFollowing, player);

            player.UnFreeze();
            player.ResetInput();

            if (player.LinkedInputManager != null)
            {
                player.LinkedInputManager.ResetMovementInputState();
                player.LinkedInputManager.InputDetectionActive = true;
            }

            CharacterMovement movement = player.FindAbility<CharacterMovement>();
            if (movement != null)
            {
                movement.PermitAbility(true);
            }
        }

        MMCameraEvent.Trigger(MMCameraEventTypes.RefreshPosition, player);
        MMCameraEvent.Trigger(MMCameraEventTypes.RefreshAutoFocus, player);
    }

    /// <summary>
    /// Searches inactive objects too, and only accepts those in the active scene, so objects in
    /// other loaded scenes are skipped. Names are compared without case and the first match is
    /// returned; a blank name returns null.
    /// </summary>
    private static Transform FindSceneTransformByName(string transformName)
    {
        if (string.IsNullOrWhiteSpace(transformName))
        {
            return null;
        }

        Transform[] candidates = FindObjectsOfType<Transform>(true);
        string activeSceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        for (int i = 0; i < candidates.Length; i++)
        {
            Transform candidate = candidates[i];
            if (candidate == null || !candidate.gameObject.scene.IsValid())
            {
                continue;
            }

            if (string.Equals(candidate.gameObject.scene.name, activeSceneName, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.name, transformName, System.StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Swaps back to the list and replays the button wave each time.
    /// </summary>
    private void ShowDestinationList()
    {
        SetActive(_destinationList, true);
        SetActive(_decisionConfirmation, false);
        PlayDestinationButtonWave();
    }

    /// <summary>
    /// Hides the list and pops the confirmation in.
    /// </summary>
    private void ShowConfirmation()
    {
        SetActive(_destinationList, false);
        SetActive(_decisionConfirmation, true);
        PopIn(_decisionConfirmation);
    }

    /// <summary>
    /// Tries, in order, the cached field, the singleton instance and a scene search; otherwise it
    /// creates a controller that survives scene loads. The result is cached, so later calls reuse
    /// it.
    /// </summary>
    private WorldTravelController GetTravelController()
    {
        if (worldTravelController != null)
        {
            return worldTravelController;
        }

        worldTravelController = WorldTravelController.Instance != null
            ? WorldTravelController.Instance
            : FindObjectOfType<WorldTravelController>();

        if (worldTravelController == null)
        {
            GameObject runtimeController = new GameObject("WorldTravelController");
            worldTravelController = runtimeController.AddComponent<WorldTravelController>();
            DontDestroyOnLoad(runtimeController);
        }

        return worldTravelController;
    }

    private static Button FindButton(Transform root, string childName)
    {
        Transform childTransform = FindChild(root, childName);
        return childTransform != null ? childTransform.GetComponent<Button>() : null;
    }

    private static TMP_Text FindTMPText(Transform root, string childName)
    {
        Transform childTransform = FindChild(root, childName);
        return childTransform != null ? childTransform.GetComponent<TMP_Text>() : null;
    }

    /// <summary>
    /// Depth-first search with an exact, case-sensitive name match; the root itself is not checked.
    /// For example, a grandchild under the first child is found before a direct second child with
    /// the same name.
    /// </summary>
    private static Transform FindChild(Transform root, string childName)
    {
        if (root == null || string.IsNullOrWhiteSpace(childName))
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name == childName)
            {
                return child;
            }

            Transform nestedChild = FindChild(child, childName);
            if (nestedChild != null)
            {
                return nestedChild;
            }
        }

        return null;
    }

    /// <summary>
    /// A null button is skipped, so missing UI doesn't throw.
    /// </summary>
    private static void AddButtonListener(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button != null)
        {
            button.onClick.AddListener(action);
        }
    }

    /// <summary>
    /// Pointer hover and keyboard or gamepad selection both enlarge the button and show its emblem.
    /// Exit and deselect only restore the scale and leave the emblem as it is. An existing
    /// EventTrigger is reused.
    /// </summary>
    private void AddDestinationHoverEvents(string destinationId, Button button)
    {
        if (button == null)
        {
            return;
        }

        EventTrigger trigger = button.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = button.gameObject.AddComponent<EventTrigger>();
        }

        AddPointerEvent(trigger, EventTriggerType.PointerEnter, () =>
        {
            SetDestinationHover(button, true);
            UpdateDestinationEmblem(destinationId);
        });
        AddPointerEvent(trigger, EventTriggerType.PointerExit, () => SetDestinationHover(button, false));
        AddPointerEvent(trigger, EventTriggerType.Select, () =>
        {
            SetDestinationHover(button, true);
            UpdateDestinationEmblem(destinationId);
        });
        AddPointerEvent(trigger, EventTriggerType.Deselect, () => SetDestinationHover(button, false));
    }

    /// <summary>
    /// Wraps a parameterless action and discards the event data; the triggers list is created if it
    /// is null.
    /// </summary>
    private static void AddPointerEvent(EventTrigger trigger, EventTriggerType eventType, UnityEngine.Events.UnityAction action)
    {
        if (trigger == null || action == null)
        {
            return;
        }

        EventTrigger.Entry entry = new EventTrigger.Entry
        {
            eventID = eventType
        };
        entry.callback.AddListener(_ => action());

        if (trigger.triggers == null)
        {
            trigger.triggers = new List<EventTrigger.Entry>();
        }

        trigger.triggers.Add(entry);
    }

    /// <summary>
    /// Hidden or non-interactable buttons are ignored. Cancelling also stops a running wave tween
    /// on the button. With a hover scale of 1.06 the button grows to 1.06; a hover scale of 0.9 is
    /// clamped to 1. Unscaled time keeps the tween running when timeScale is 0.
    /// </summary>
    private void SetDestinationHover(Button button, bool hovered)
    {
        if (button == null || !button.gameObject.activeInHierarchy || !button.interactable)
        {
            return;
        }

        GameObject target = button.gameObject;
        LeanTween.cancel(target);
        Vector3 targetScale = Vector3.one * (hovered ? Mathf.Max(1f, destinationHoverScale) : 1f);
        LeanTween.scale(target, targetScale, Mathf.Max(0.01f, destinationHoverDuration))
            .setEaseOutQuad()
            .setIgnoreTimeScale(true);
    }

    /// <summary>
    /// Picks the first visible and interactable button in dictionary order; if there is none, the
    /// emblem is left unchanged.
    /// </summary>
    private void UpdateDestinationEmblemToFirstAvailableDestination()
    {
        foreach (KeyValuePair<string, Button> pair in _destinationButtons)
        {
            if (pair.Value != null && pair.Value.gameObject.activeSelf && pair.Value.interactable)
            {
                UpdateDestinationEmblem(pair.Key);
                return;
            }
        }
    }

    /// <summary>
    /// A null sprite for an id leaves the current emblem in place.
    /// </summary>
    private void UpdateDestinationEmblem(string destinationId)
    {
        if (destinationEmblemIcon == null)
        {
            return;
        }

        Sprite emblem = GetDestinationEmblem(destinationId);
        if (emblem != null)
        {
            destinationEmblemIcon.sprite = emblem;
        }
    }

    /// <summary>
    /// Returns null for any id other than the four known ones.
    /// </summary>
    private Sprite GetDestinationEmblem(string destinationId)
    {
        switch (destinationId)
        {
            case "sun_empire":
                return sunEmpireEmblem;
            case "water_empire":
                return waterEmpireEmblem;
            case "earth_empire":
                return earthEmpireEmblem;
            case "fire_empire":
                return fireEmpireEmblem;
            default:
                return null;
        }
    }

    /// <summary>
    /// Skips the call when the object is already in the requested state, and tolerates null.
    /// </summary>
    private static void SetActive(GameObject target, bool active)
    {
        if (target != null && target.activeSelf != active)
        {
            target.SetActive(active);
        }
    }

    /// <summary>
    /// Activates the target, cancels its running tweens, snaps it to the start scale and eases it
    /// back to 1 with an overshoot, in unscaled time. For example, it grows from 0.6 to 1 over 0.25
    /// s.
    /// </summary>
    private void PopIn(GameObject target)
    {
        if (target == null)
        {
            return;
        }

        target.SetActive(true);
        LeanTween.cancel(target);
        target.transform.localScale = Vector3.one * Mathf.Max(0f, panelPopStartScale);
        LeanTween.scale(target, Vector3.one, Mathf.Max(0.05f, panelPopDuration))
            .setEaseOutBack()
            .setIgnoreTimeScale(true);
    }

    /// <summary>
    /// Counts the visible buttons and staggers their start times so the last one finishes at the
    /// total duration. With a total of 0.45, a button duration of 0.2 and 4 buttons, step = (0.45 -
    /// 0.2) / 3 ≈ 0.083, giving delays of 0, 0.083, 0.167 and 0.25. A single button gets a step of
    /// 0.
    /// </summary>
    private void PlayDestinationButtonWave()
    {
        int activeCount = 0;
        foreach (KeyValuePair<string, Button> pair in _destinationButtons)
        {
            if (pair.Value != null && pair.Value.gameObject.activeSelf)
            {
                activeCount++;
            }
        }

        if (activeCount == 0)
        {
            return;
        }

        float tweenDuration = Mathf.Min(destinationWaveButtonDuration, destinationWaveDuration);
        float step = activeCount > 1
            ? Mathf.Max(0f, (destinationWaveDuration - tweenDuration) / (activeCount - 1))
            : 0f;

        int index = 0;
        foreach (KeyValuePair<string, Button> pair in _destinationButtons)
        {
            GameObject target = pair.Value != null ? pair.Value.gameObject : null;
            if (target == null || !target.activeSelf)
            {
                continue;
            }

            LeanTween.cancel(target);
            target.transform.localScale = Vector3.zero;
            LeanTween.scale(target, Vector3.one, Mathf.Max(0.05f, tweenDuration))
                .setDelay(index * step)
                .setEaseOutBack()
                .setIgnoreTimeScale(true);
            index++;
        }
    }

    /// <summary>
    /// If Open is called twice in one frame, the open sound plays only once.
    /// </summary>
    private void PlayOpenSoundOncePerFrame()
    {
        if (_lastOpenSfxFrame == Time.frameCount)
        {
            return;
        }

        _lastOpenSfxFrame = Time.frameCount;
        PlaySound(dragonOpenSfx);
    }

    private void PlayButtonClickSound()
    {
        PlaySound(buttonClickSfx);
    }

    /// <summary>
    /// PlayOneShot lets sounds overlap; a missing clip or source is skipped.
    /// </summary>
    private void PlaySound(AudioClip clip)
    {
        if (clip == null || soundEffectsAudioSource == null)
        {
            return;
        }

        soundEffectsAudioSource.PlayOneShot(clip);
    }
}
