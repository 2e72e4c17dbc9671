/// <summary>
/// Stable travel modes shared by all entities.
/// New transport modes should be added here when destination rules evolve.
/// </summary>
public enum WorldTravelMode
{
    /// <summary>
    /// Train is zero, so an unset mode reads as Train.
    /// </summary>
    Train,
    Dragon
}
