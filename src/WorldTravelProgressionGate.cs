/// <summary>
/// Campaign milestones checked by dialogue travel adapters.
/// </summary>
public enum WorldTravelProgressionGate
{
    /// <summary>
    /// None is zero, so an unset gate names no milestone.
    /// </summary>
    None,
    TrainDiscovered,
    EarthEmpireReached
}
