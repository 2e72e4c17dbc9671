using System;
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The destination catalog for trains and the dragon: which destinations a route offers, whether
/// the player may travel there, and the paid trip that loads the destination scene.
/// </summary>
public class WorldTravelController : MonoBehaviour
{
    private const string TrainEntryPointName = "TrainEntryPoint";

    // A controller added from code has no inspector data, so the catalog defaults live here.
    [SerializeField]
    private List<WorldTravelDestination> destinations = new List<WorldTravelDestination>
    {
        Destination(WorldTravelDestinationIds.SunEmpire, "Imperio del Sol", "GarsaTo_Dev_Level1", 50, WorldTravelMode.Train, WorldTravelProgressionGate.TrainDiscovered),
        Destination(WorldTravelDestinationIds.WaterEmpire, "Imperio del Agua", "GarsaTo_Dev_Level2", 50, WorldTravelMode.Train, WorldTravelProgressionGate.TrainDiscovered),
        Destination(WorldTravelDestinationIds.EarthEmpire, "Imperio de la Tierra", "GarsaTo_Dev_Level3", 80, WorldTravelMode.Train, WorldTravelProgressionGate.EarthEmpireReached),
        Destination(WorldTravelDestinationIds.FireEmpire, "Imperio del Fuego", "GarsaTo_Dev_Level4", 0, WorldTravelMode.Dragon, WorldTravelProgressionGate.EarthEmpireReached)
    };

    private bool _debugProgressionBypass;

    public static WorldTravelController Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetTemporaryDebugProgressionBypass(bool bypass)
    {
        _debugProgressionBypass = bypass;
    }

    public void ClearTemporaryDebugProgressionBypass()
    {
        _debugProgressionBypass = false;
    }

    /// <summary>
    /// With a route list, only the destinations it names are offered, each with its overrides
    /// applied; a null list means the whole catalog as authored.
    /// </summary>
    public WorldTravelDestination GetDestination(string destinationId, IReadOnlyList<WorldTravelRouteOverride> routeOverrides = null)
    {
        WorldTravelDestination source = destinations.Find(d => d != null && d.destinationId == destinationId);
        if (source == null)
        {
            return null;
        }

        WorldTravelDestination destination = source.Clone();
        if (routeOverrides == null)
        {
            return destination;
        }

        for (int i = 0; i < routeOverrides.Count; i++)
        {
            if (routeOverrides[i] != null && routeOverrides[i].destinationId == destinationId)
            {
                routeOverrides[i].ApplyTo(destination);
                return destination;
            }
        }

        return null;
    }

    /// <summary>
    /// Destinations of this mode that are enabled, unlocked and not the current scene, in catalog
    /// order.
    /// </summary>
    public List<WorldTravelDestination> GetAvailableDestinationsForMode(WorldTravelMode mode, IReadOnlyList<WorldTravelRouteOverride> routeOverrides = null)
    {
        List<WorldTravelDestination> result = new List<WorldTravelDestination>();
        foreach (WorldTravelDestination source in destinations)
        {
            WorldTravelDestination destination = source != null ? GetDestination(source.destinationId, routeOverrides) : null;
            if (destination != null && destination.travelMode == mode && IsReachable(destination, out _))
            {
                result.Add(destination);
            }
        }

        return result;
    }

    /// <summary>
    /// Only a check: the ticket is paid in PurchaseTicketAndTravelRoutine.
    /// </summary>
    public bool CanTravel(string destinationId, out string reason, IReadOnlyList<WorldTravelRouteOverride> routeOverrides = null)
    {
        WorldTravelDestination destination = GetDestination(destinationId, routeOverrides);
        if (destination == null)
        {
            reason = "Este destino no está disponible desde aquí.";
            return false;
        }

        if (!IsReachable(destination, out reason))
        {
            return false;
        }

        if (destination.ticketCost > 0 && (MoneyHandler.instance == null || MoneyHandler.instance.CoinsQuantity < destination.ticketCost))
        {
            reason = "No tienes suficientes monedas para el billete.";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Charges the ticket, records the trip, arms the arrival at the entry point and loads the
    /// destination. onComplete(true) runs before the load starts, because the caller's scene is
    /// unloaded by it; onComplete(false) means nothing was charged.
    /// </summary>
    public IEnumerator PurchaseTicketAndTravelRoutine(string destinationId, IReadOnlyList<WorldTravelRouteOverride> routeOverrides, Action<bool> onComplete)
    {
        if (!CanTravel(destinationId, out string reason, routeOverrides))
        {
            Debug.LogWarning($"[WorldTravelController] Travel to '{destinationId}' refused: {reason}", this);
            onComplete?.Invoke(false);
            yield break;
        }

        WorldTravelDestination destination = GetDestination(destinationId, routeOverrides);
        if (destination.ticketCost > 0)
        {
            MoneyHandler.instance.LessMoney(destination.ticketCost, ItemSourceType.Expenses);
        }

        WorldTravelStateStore.RecordTravel(destination, SceneManager.GetActiveScene().name);
        WorldTravelRuntime.BeginTravelLoad(destination);
        onComplete?.Invoke(true);

        // The loader saves through the level-transition bridge before it leaves this scene.
        MMSceneLoadingManager.LoadScene(destination.sceneName);
        while (MMAdditiveSceneLoadingManager.LoadingInProgress)
        {
            yield return null;
        }
    }

    private bool IsReachable(WorldTravelDestination destination, out string reason)
    {
        reason = null;
        if (!destination.enabled || string.IsNullOrEmpty(destination.sceneName))
        {
            reason = "Este destino no está disponible.";
        }
        else if (string.Equals(destination.sceneName, SceneManager.GetActiveScene().name, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Ya estás en " + destination.displayName + ".";
        }
        else if (!IsGateOpen(destination.requiredProgressionGate))
        {
            reason = "Todavía no puedes viajar a " + destination.displayName + ".";
        }

        return reason == null;
    }

    private bool IsGateOpen(WorldTravelProgressionGate gate)
    {
        switch (gate)
        {
            case WorldTravelProgressionGate.TrainDiscovered:
                return _debugProgressionBypass || WorldTravelStateStore.IsTrainDiscovered();
            case WorldTravelProgressionGate.EarthEmpireReached:
                return _debugProgressionBypass || WorldTravelStateStore.HasReachedEarthEmpire();
            default:
                return true;
        }
    }

    private static WorldTravelDestination Destination(string id, string displayName, string sceneName, int ticketCost, WorldTravelMode mode, WorldTravelProgressionGate gate)
    {
        return new WorldTravelDestination
        {
            destinationId = id,
            displayName = displayName,
            sceneName = sceneName,
            entryPointName = mode == WorldTravelMode.Dragon ? WorldTravelEntryPointNames.DragonEntryPoint : TrainEntryPointName,
            ticketCost = ticketCost,
            travelMode = mode,
            requiredProgressionGate = gate
        };
    }
}
