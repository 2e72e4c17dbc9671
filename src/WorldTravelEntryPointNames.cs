/// <summary>
/// Centralizes transition entry point names shared by conductor destinations
/// and reusable travel controllers.
/// </summary>
public static class WorldTravelEntryPointNames
{
    /// <summary>
    /// Renaming the constant leaves its string unchanged; the string is the shared name.
    /// </summary>
    public const string DragonEntryPoint = "DragonEntryPoint";
}
