/// <summary>
/// Stable destination IDs used by the player campaign, NPC exits, and UX events.
/// </summary>
public static class WorldTravelDestinationIds
{
    /// <summary>
    /// Ids match as exact strings, so changing a value breaks existing references.
    /// </summary>
    public const string SunEmpire = "sun_empire";
    public const string WaterEmpire = "water_empire";
    public const string EarthEmpire = "earth_empire";
    public const string FireEmpire = "fire_empire";
}
