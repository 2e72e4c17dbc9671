using System;
using MoreMountains.TopDownEngine;

/// <summary>
/// One place the player can travel to. The controller hands out copies with any route override
/// already applied, so callers may read but never change the catalog through them.
/// </summary>
[Serializable]
public class WorldTravelDestination
{
    public string destinationId;
    public string displayName;
    public bool enabled = true;
    public string sceneName;
    public string entryPointName;
    public Character.FacingDirections facingDirection = Character.FacingDirections.East;
    public int ticketCost;
    public WorldTravelMode travelMode = WorldTravelMode.Train;
    public WorldTravelProgressionGate requiredProgressionGate = WorldTravelProgressionGate.None;

    public WorldTravelDestination Clone()
    {
        return (WorldTravelDestination)MemberwiseClone();
    }
}

/// <summary>
/// A station's or a transport's view of one destination: whether it is offered from here, and
/// which of its values are replaced (each only when its override flag is set).
/// </summary>
[Serializable]
public class WorldTravelRouteOverride
{
    public string destinationId;
    public bool enabled = true;
    public bool overrideTicketCost;
    public int ticketCost;
    public bool overrideProgressionGate;
    public WorldTravelProgressionGate requiredProgressionGate;
    public bool overrideTravelMode;
    public WorldTravelMode travelMode;
    public bool overrideEntryPointName;
    public string entryPointName;

    public void ApplyTo(WorldTravelDestination destination)
    {
        destination.enabled &= enabled;
        if (overrideTicketCost) destination.ticketCost = ticketCost;
        if (overrideProgressionGate) destination.requiredProgressionGate = requiredProgressionGate;
        if (overrideTravelMode) destination.travelMode = travelMode;
        if (overrideEntryPointName) destination.entryPointName = entryPointName;
    }
}
