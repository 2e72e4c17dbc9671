/*
 * Lets the player open the train ticket panel from a station trigger zone. Entering the trigger
 * shows a bouncing bubble and a proximity subtitle. The subtitle text depends on which train
 * destinations WorldTravelController reports for this station's route overrides. Update keeps that
 * prompt current and opens the panel when the interact input is released. The panel and travel
 * controller are found or created on demand, and the cached trainPanel alone decides whether the
 * panel counts as open. An optional per-station debug bypass of progression gates is switched on
 * while prompting or opening, and cleared when the player leaves, the panel closes or the
 * component is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class TrainStationInteractable : MonoBehaviour
{
    private const string DefaultTrainPanelObjectName = "TrainPanel_v1";

    [Header("Train UI")]
    [SerializeField] private TrainPanelController trainPanel;
    [SerializeField] private TrainPanelController trainPanelPrefab;
    [SerializeField] private Transform trainPanelParent;
    /// <summary>
    /// Used both to find the panel with GameObject.Find and to rename a panel created from the
    /// prefab, so later lookups by name find that instance.
    /// </summary>
    [SerializeField] private string trainPanelObjectName = DefaultTrainPanelObjectName;

    [Header("Station Routes")]
    [SerializeField] private bool useStationRoutes = true;
    [SerializeField]
    private List<WorldTravelRouteOverride> stationRoutes =
        new List<WorldTravelRouteOverride>();

    [Header("Dialogue Prompt")]
    [SerializeField] private string speakerName = "Estacion de tren";
    [SerializeField] private Sprite speakerPortrait;
    [SerializeField, TextArea] private string availablePromptMessage = "Presiona X para comprar un billete.";
    [SerializeField, TextArea] private string lockedPromptMessage = "La estacion esta cerrada. No hay trenes disponibles por ahora.";
    [SerializeField, TextArea] private string noDestinationsPromptMessage = "No hay destinos disponibles desde esta estacion.";
    [SerializeField] private float bounceHeight = 0.15f;
    [SerializeField] private float bounceSpeed = 1f;

    [Header("Bubble (Optional)")]
    [SerializeField] private SpriteRenderer bubbleSprite;

    [Header("Behavior")]
    [SerializeField] private KeyCode interactKey = KeyCode.X;
    /// <summary>
    /// When set, TryOpenTrainPanel will not open the panel without an available train destination
    /// and shows the prompt again instead.
    /// </summary>
    [SerializeField] private bool requireAvailableDestinationToOpen = true;
    /// <summary>
    /// When set, Update calls ShowPrompt every frame while the player is inside; ShowPrompt only
    /// re-sends the subtitle when the built message changes.
    /// </summary>
    [SerializeField] private bool refreshPromptWhileInside = true;

    [Header("Debug")]
    [SerializeField] private bool debugBypassProgressionGatesForThisStation;

    private bool _playerInside;
    private bool _isShowingPrompt;
    /// <summary>
    /// Set when a release tries to open the panel; Update ignores further interact input until the
    /// interact input is no longer held.
    /// </summary>
    private bool _waitingForInteractRelease;
    /// <summary>
    /// Set when the player taps the prompt subtitle; it stops Update from showing the prompt again
    /// until the player leaves or re-enters.
    /// </summary>
    private bool _promptDismissedByPanelTap;
    private Vector3 _bubbleInitialPos;
    private Collider2D _playerCollider;
    private string _lastPromptMessage;
    /// <summary>
    /// True while this station has switched on the travel controller's temporary progression bypass
    /// and has not yet cleared it.
    /// </summary>
    private bool _debugBypassApplied;
    private Coroutine _debugBypassClearCoroutine;

    private void Awake()
    {
        // This component is driven by OnTriggerEnter2D and OnTriggerExit2D, so a non-trigger
        // collider is only reported and left unchanged.
        var stationCollider = GetComponent<Collider2D>();
        if (stationCollider != null && !stationCollider.isTrigger)
        {
            Debug.LogWarning($"{name}: TrainStationInteractable expects its Collider2D to be a trigger.", this);
        }

        if (bubbleSprite != null)
        {
            // The rest position is captured before any tween runs so ShowBubble, HideBubble and
            // OnDisable can snap the bubble back to it.
            _bubbleInitialPos = bubbleSprite.transform.localPosition;
            bubbleSprite.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (!_playerInside)
        {
            return;
        }

        // While the panel is open, the prompt and bubble stay hidden and input is ignored; they
        // return on the first frame after the panel closes.
        if (IsTrainPanelOpen())
        {
            HidePrompt();
            HideBubble();
            return;
        }

        if (bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
        {
            ShowBubble();
        }

        if (!_promptDismissedByPanelTap)
        {
            if (!_isShowingPrompt || refreshPromptWhileInside)
            {
                ShowPrompt();
            }
        }

        // After a release, at least one frame passes before another release is read, and longer if
        // the input is still held.
        if (_waitingForInteractRelease)
        {
            if (!IsInteractHeld())
            {
                _waitingForInteractRelease = false;
            }

            return;
        }

        if (WasInteractReleased())
        {
            _waitingForInteractRelease = true;
            TryOpenTrainPanel();
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = true;
        _promptDismissedByPanelTap = false;
        _playerCollider = collision;

        // Entering while the panel is already open only records the player; Update shows the
        // bubble and prompt once the panel closes.
        if (IsTrainPanelOpen())
        {
            return;
        }

        ShowBubble();
        ShowPrompt();
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        // Leaving with any player collider marks the player as outside, but _playerCollider is
        // only cleared for the collider that set it.
        if (_playerCollider == collision)
        {
            _playerCollider = null;
        }

        HideBubble();
        HidePrompt();
        // Not forced: if the panel is still open, the bypass stays on and the close-watching
        // coroutine clears it later.
        ClearTemporaryDebugBypassIfNeeded(force: false);
    }

    private void OnDisable()
    {
        _playerInside = false;
        _isShowingPrompt = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        _playerCollider = null;
        _lastPromptMessage = null;

        if (bubbleSprite != null)
        {
            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            bubbleSprite.gameObject.SetActive(false);
        }

        if (ConversationRuntimeGuard.HasInstance)
        {
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        // Forced so the bypass is cleared even while the panel is still open.
        ClearTemporaryDebugBypassIfNeeded(force: true);
    }

    private void TryOpenTrainPanel()
    {
        var travelController = ResolveTravelController();
        // The bypass is switched on before the destination query so the query is made with it in
        // place.
        ApplyTemporaryDebugBypass(travelController);
        List<WorldTravelDestination> availableDestinations = travelController != null
            ? travelController.GetAvailableDestinationsForMode(
                WorldTravelMode.Train,
                GetStationRoutes())
            : null;
        LogDebugTravelResolution(travelController, availableDestinations);

        // With this requirement off, the panel opens even when no destinations are reported.
        if (requireAvailableDestinationToOpen)
        {
            if (availableDestinations == null || availableDestinations.Count == 0)
            {
                ShowPrompt();
                return;
            }
        }

        var panel = ResolveTrainPanel();
        if (panel == null)
        {
            Debug.LogWarning($"{name}: No TrainPanelController reference, prefab, or scene object named '{trainPanelObjectName}' was found.", this);
            ShowPrompt();
            return;
        }

        LogDebugPanelResolution(panel);
        HidePrompt();
        HideBubble();
        panel.SetDebugLogging(debugBypassProgressionGatesForThisStation);
        // The route overrides go to the panel both here and in Open. The panel is activated before
        // Open is called.
        panel.SetStationRouteOverrides(GetStationRoutes());

        if (!panel.gameObject.activeSelf)
        {
            panel.gameObject.SetActive(true);
        }

        panel.Open(GetStationRoutes());
        // Schedules a clear only when this station actually applied the bypass.
        ScheduleDebugBypassClearWhenPanelCloses();
    }

    /// <summary>
    /// Lookup order is the cached or assigned reference, then an active scene object named
    /// trainPanelObjectName that carries the controller, then any controller in the scene including
    /// inactive ones, then a new instance of the prefab. Each found or created panel is cached in
    /// trainPanel for later calls and for IsTrainPanelOpen. Returns null only when none of these
    /// exist and no prefab is set.
    /// </summary>
    private TrainPanelController ResolveTrainPanel()
    {
        if (trainPanel != null)
        {
            return trainPanel;
        }

        if (!string.IsNullOrWhiteSpace(trainPanelObjectName))
        {
            var namedPanelObject = GameObject.Find(trainPanelObjectName);
            if (namedPanelObject != null &&
                namedPanelObject.TryGetComponent(out TrainPanelController namedPanel))
            {
                trainPanel = namedPanel;
                return trainPanel;
            }
        }

        var existingPanel = FindObjectOfType<TrainPanelController>(true);
        if (existingPanel != null)
        {
            trainPanel = existingPanel;
            return trainPanel;
        }

        if (trainPanelPrefab == null)
        {
            return null;
        }

        // The parent falls back to the first Canvas found, and to the scene root when there is
        // none.
        var parent = trainPanelParent != null
            ? trainPanelParent
            : ResolvePanelParent();

        trainPanel = parent != null
            ? Instantiate(trainPanelPrefab, parent)
            : Instantiate(trainPanelPrefab);
        trainPanel.name = trainPanelObjectName;

        return trainPanel;
    }

    private Transform ResolvePanelParent()
    {
        var canvas = FindObjectOfType<Canvas>();
        if (canvas != null)
        {
            return canvas.transform;
        }

        return null;
    }

    /// <summary>
    /// When there is no Instance and no controller in the scene, creates one on a new object that
    /// is kept across scene loads.
    /// </summary>
    private static WorldTravelController ResolveTravelController()
    {
        if (WorldTravelController.Instance != null)
        {
            return WorldTravelController.Instance;
        }

        var controller = FindObjectOfType<WorldTravelController>();
        if (controller != null)
        {
            return controller;
        }

        var travelControllerObject = new GameObject(nameof(WorldTravelController));
        controller = travelControllerObject.AddComponent<WorldTravelController>();
        DontDestroyOnLoad(travelControllerObject);
        return controller;
    }

    private void ApplyTemporaryDebugBypass(WorldTravelController travelController)
    {
        if (travelController == null || !debugBypassProgressionGatesForThisStation)
        {
            return;
        }

        travelController.SetTemporaryDebugProgressionBypass(true);
        _debugBypassApplied = true;
    }

    private void ScheduleDebugBypassClearWhenPanelCloses()
    {
        if (!_debugBypassApplied)
        {
            return;
        }

        // Stopping the earlier watcher first keeps a single coroutine waiting on the panel.
        if (_debugBypassClearCoroutine != null)
        {
            StopCoroutine(_debugBypassClearCoroutine);
        }

        _debugBypassClearCoroutine = StartCoroutine(ClearTemporaryDebugBypassWhenPanelCloses());
    }

    /// <summary>
    /// Checks once per frame until the panel is no longer active in the hierarchy, then clears the
    /// bypass.
    /// </summary>
    private System.Collections.IEnumerator ClearTemporaryDebugBypassWhenPanelCloses()
    {
        while (IsTrainPanelOpen())
        {
            yield return null;
        }

        ClearTemporaryDebugBypassIfNeeded(force: true);
        _debugBypassClearCoroutine = null;
    }

    /// <summary>
    /// Non-forced calls leave the bypass on while the panel is open. Unlike
    /// ResolveTravelController, this does not create a controller; if none is found, the flag is
    /// still reset.
    /// </summary>
    private void ClearTemporaryDebugBypassIfNeeded(bool force)
    {
        if (!_debugBypassApplied ||
            (!force && IsTrainPanelOpen()))
        {
            return;
        }

        var travelController = WorldTravelController.Instance != null
            ? WorldTravelController.Instance
            : FindObjectOfType<WorldTravelController>();
        if (travelController != null)
        {
            travelController.ClearTemporaryDebugProgressionBypass();
        }

        _debugBypassApplied = false;
    }

    /// <summary>
    /// Only the cached panel is considered; until ResolveTrainPanel has cached one, this reports
    /// closed.
    /// </summary>
    private bool IsTrainPanelOpen()
    {
        var panel = trainPanel;
        if (panel == null)
        {
            return false;
        }

        return panel.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Called by ShowPrompt, so every prompt refresh resolves the travel controller (possibly
    /// creating it) and applies the debug bypass. Any available train destination gives
    /// availablePromptMessage. With none, an undiscovered train gives lockedPromptMessage, and
    /// otherwise noDestinationsPromptMessage is used.
    /// </summary>
    private string BuildPromptMessage()
    {
        var travelController = ResolveTravelController();
        ApplyTemporaryDebugBypass(travelController);
        List<WorldTravelDestination> availableDestinations = travelController != null
            ? travelController.GetAvailableDestinationsForMode(
                WorldTravelMode.Train,
                GetStationRoutes())
            : null;

        if (availableDestinations != null && availableDestinations.Count > 0)
        {
            return availablePromptMessage;
        }

        if (!WorldTravelStateStore.IsTrainDiscovered())
        {
            return lockedPromptMessage;
        }

        return noDestinationsPromptMessage;
    }

    private IReadOnlyList<WorldTravelRouteOverride> GetStationRoutes()
    {
        if (!useStationRoutes)
        {
            return null;
        }

        // When station routes are on, a null list is replaced with an empty one, so null reaches
        // callers only when routes are switched off.
        if (stationRoutes == null)
        {
            stationRoutes = new List<WorldTravelRouteOverride>();
        }

        return stationRoutes;
    }

    private void LogDebugTravelResolution(
        WorldTravelController travelController,
        List<WorldTravelDestination> availableDestinations)
    {
    }

    private void LogDebugPanelResolution(TrainPanelController panel)
    {
    }

    private string BuildStationRouteSummary()
    {
        IReadOnlyList<WorldTravelRouteOverride> routes = GetStationRoutes();
        if (routes == null)
        {
            return "global";
        }

        if (routes.Count == 0)
        {
            return "none";
        }

        var summary = string.Empty;
        for (var i = 0; i < routes.Count; i++)
        {
            WorldTravelRouteOverride route = routes[i];
            if (i > 0)
            {
                summary += ", ";
            }

            summary += route != null
                ? string.Format(
                    "{0} enabled={1} cost={2}",
                    route.destinationId,
                    route.enabled,
                    route.overrideTicketCost ? route.ticketCost.ToString() : "global")
                : "null";
        }

        return summary;
    }

    private static string BuildDestinationSummary(
        List<WorldTravelDestination> destinations)
    {
        if (destinations == null)
        {
            return "null";
        }

        if (destinations.Count == 0)
        {
            return "none";
        }

        var summary = string.Empty;
        for (var i = 0; i < destinations.Count; i++)
        {
            WorldTravelDestination destination = destinations[i];
            if (i > 0)
            {
                summary += ", ";
            }

            summary += destination != null
                ? string.Format(
                    "{0} scene={1} cost={2}",
                    destination.destinationId,
                    destination.sceneName,
                    destination.ticketCost)
                : "null";
        }

        return summary;
    }

    private void ShowPrompt()
    {
        // A blank message shows nothing.
        string message = BuildPromptMessage();
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The same message already on screen is not sent again, which keeps the per-frame refresh
        // from re-showing the subtitle.
        if (_isShowingPrompt && _lastPromptMessage == message)
        {
            return;
        }

        var shown = ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
            this,
            nameof(TrainStationInteractable),
            speakerName,
            speakerPortrait,
            message,
            false,
            OnPromptPanelTapped);
        // The shown state is recorded only when the guard accepts the subtitle, so a refused
        // prompt is retried on the next refresh.
        if (shown)
        {
            _isShowingPrompt = true;
            _lastPromptMessage = message;
        }
    }

    private void OnPromptPanelTapped()
    {
        // A tap while the player is outside or the panel is open does not set the dismissal flag.
        if (!_playerInside || IsTrainPanelOpen())
        {
            return;
        }

        HidePrompt();
        _promptDismissedByPanelTap = true;
    }

    private void HidePrompt()
    {
        // Does nothing unless this component's prompt is recorded as shown, so calling it
        // repeatedly is harmless.
        if (!_isShowingPrompt)
        {
            return;
        }

        ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _isShowingPrompt = false;
        _lastPromptMessage = null;
    }

    private void ShowBubble()
    {
        if (bubbleSprite == null)
        {
            return;
        }

        bubbleSprite.gameObject.SetActive(true);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;

        // Cancelling first and resetting the position keep repeated calls from stacking tweens or
        // drifting the bubble.
        LeanTween.cancel(bubbleSprite.gameObject);

        // The tween time comes from bounceSpeed clamped to at least 0.1. A speed of 1 gives
        // duration 1 s and a 0.3 s move each way. A speed of 0 clamps to 0.1, giving 10 s and 3 s
        // moves.
        float duration = 1f / Mathf.Max(bounceSpeed, 0.1f);
        LeanTween.moveLocalY(
            bubbleSprite.gameObject,
            _bubbleInitialPos.y + bounceHeight,
            duration * 0.3f).setEaseOutQuad().setLoopPingPong();
    }

    private void HideBubble()
    {
        if (bubbleSprite == null)
        {
            return;
        }

        LeanTween.cancel(bubbleSprite.gameObject);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
        bubbleSprite.gameObject.SetActive(false);
    }

    private bool WasInteractReleased()
    {
        // The panel opens on release of the Interact action or interactKey, not on press.
        return GallaTix.GarsaTo.Controls.FuryInput.WasReleased(
            GallaTix.GarsaTo.Controls.FuryInputAction.Interact,
            interactKey);
    }

    private bool IsInteractHeld()
    {
        return GallaTix.GarsaTo.Controls.FuryInput.IsHeld(
            GallaTix.GarsaTo.Controls.FuryInputAction.Interact,
            interactKey);
    }

    private static bool IsPlayerCollider(Collider2D collision)
    {
        if (collision == null)
        {
            return false;
        }

        // Accepts a collider tagged Player, or one whose attached Rigidbody2D is tagged Player, so
        // child colliders of a tagged body also count.
        return collision.CompareTag("Player") ||
               (collision.attachedRigidbody != null &&
                collision.attachedRigidbody.CompareTag("Player"));
    }
}
