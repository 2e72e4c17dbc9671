/// <summary>
/// Defines time-of-day states for quest activation
/// </summary>
public enum TimeOfDay
{
    /// <summary>
    /// Declaration order is Day, Night, Dawn, Dusk, not clock order.
    /// </summary>
    Day,
    Night,
    Dawn,
    Dusk
}
