/*
 * A trigger collider marks a region at some platform height. When a collider under a
 * TopDownController2D tagged playerTag enters, the zone registers with that controller's
 * HeightLayerStateController, adding one if it is missing, and tells an optional HangingBridgeSway
 * the player is on it. A player can carry several colliders, so entries are counted per controller
 * and only the first enter and the last exit notify. Disabling the zone exits every tracked
 * controller and stops the sway, and Configure lets other code set all zone settings at once.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Generic platform-height zone. Attach to a trigger around a lower bridge,
/// walkway, cliff lip, or stair landing so the top-down controller can switch
/// between world/ground collision masks and player draw ordering.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class HeightLayerZone : MonoBehaviour
{
    [Header("Priority")]
    [SerializeField] private int priority = 0;

    [Header("Controller Masks")]
    [SerializeField] private LayerMask groundMask;
    [SerializeField] private LayerMask obstaclesMask;
    [SerializeField] private LayerMask ignoreWhileInZoneMask;

    [Header("Sorting")]
    [SerializeField] private bool overrideSorting = false;
    [SerializeField] private string sortingLayerName = "Characters";
    [SerializeField] private int sortingOrderOffset = 0;

    [Header("Bridge Sway")]
    [SerializeField] private HangingBridgeSway bridgeSway; // optional — start/stop sway on enter/exit

    /// <summary>
    /// Read by HeightLayerStateController: the higher priority wins, and masks left at 0 fall back
    /// to the controller's own.
    /// </summary>
    public int Priority => priority;
    public LayerMask GroundMask => groundMask;
    public LayerMask ObstaclesMask => obstaclesMask;
    public LayerMask IgnoreWhileInZoneMask => ignoreWhileInZoneMask;
    public bool OverrideSorting => overrideSorting;
    public string SortingLayerName => sortingLayerName;
    public int SortingOrderOffset => sortingOrderOffset;

    public void Configure(LayerMask newGroundMask, LayerMask newObstaclesMask, LayerMask newIgnoreWhileInZoneMask, int newPriority, bool newOverrideSorting, string newSortingLayerName, int newSortingOrderOffset, HangingBridgeSway newBridgeSway)
    {
        groundMask = newGroundMask;
        obstaclesMask = newObstaclesMask;
        ignoreWhileInZoneMask = newIgnoreWhileInZoneMask;
        priority = newPriority;
        overrideSorting = newOverrideSorting;
        sortingLayerName = newSortingLayerName;
        sortingOrderOffset = newSortingOrderOffset;
        bridgeSway = newBridgeSway;
    }
    [Header("Player")]
    [SerializeField] private string playerTag = "Player";

    /// <summary>
    /// Holds how many of each controller's colliders are inside the trigger. An entry is removed
    /// when its count returns to 0.
    /// </summary>
    private readonly Dictionary<TopDownController2D, int> _controllersInside = new Dictionary<TopDownController2D, int>();

    private void Reset()
    {
        // Reset runs when the component is added or reset in the editor, so the required collider
        // starts out as a trigger.
        GetComponent<Collider2D>().isTrigger = true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TopDownController2D controller = ResolveController(other);
        if (controller == null)
            return;

        int insideCount;
        _controllersInside.TryGetValue(controller, out insideCount);
        // TryGetValue leaves insideCount at 0 for a new controller. A second collider of the same
        // controller raises the count to 2 and returns before notifying again.
        _controllersInside[controller] = insideCount + 1;

        if (insideCount > 0)
            return;

        HeightLayerStateController stateController = ResolveStateController(controller);
        stateController?.EnterZone(this);
        bridgeSway?.OnPlayerEnter();
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        TopDownController2D controller = ResolveController(other);
        // Exits from controllers that were never counted in are ignored.
        if (controller == null || !_controllersInside.TryGetValue(controller, out int insideCount))
            return;

        insideCount--;

        if (insideCount > 0)
        {
            _controllersInside[controller] = insideCount;
            return;
        }

        _controllersInside.Remove(controller);
        // Plain GetComponent is used here because a state controller is only created on enter.
        HeightLayerStateController stateController = controller.GetComponent<HeightLayerStateController>();
        stateController?.ExitZone(this);
        bridgeSway?.OnPlayerExit();
    }

    private void OnDisable()
    {
        // Every tracked controller drops this zone whatever its count, because the counts are
        // about to be cleared.
        foreach (var pair in _controllersInside.Keys)
        {
            if (pair == null)
                continue;

            HeightLayerStateController stateController = pair.GetComponent<HeightLayerStateController>();
            stateController?.ExitZone(this);
        }

        _controllersInside.Clear();
        bridgeSway?.OnPlayerExit();
    }

    private TopDownController2D ResolveController(Collider2D other)
    {
        // Searches up the hierarchy, so colliders on the player's child objects count. Anything
        // without a controller, or whose controller lacks the tag, is ignored.
        TopDownController2D controller = other.GetComponentInParent<TopDownController2D>();
        if (controller == null || !controller.CompareTag(playerTag))
            return null;

        return controller;
    }

    private static HeightLayerStateController ResolveStateController(TopDownController2D controller)
    {
        HeightLayerStateController stateController = controller.GetComponent<HeightLayerStateController>();
        if (stateController == null)
            stateController = controller.gameObject.AddComponent<HeightLayerStateController>();

        return stateController;
    }
}
