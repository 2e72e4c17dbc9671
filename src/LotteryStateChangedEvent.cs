using MoreMountains.Tools;

/// <summary>
/// Fired whenever the lottery transitions into a new high-level state
/// (status changes, a ticket is bought, or a draw completes).
/// Lets presentation scripts react without polling or referencing
/// LotteryManager directly.
/// </summary>
public struct LotteryStateChangedEvent
{
    public LotteryStateChange Change;
    public int Cycle;

    public LotteryStateChangedEvent(LotteryStateChange change, int cycle)
    {
        Change = change;
        Cycle = cycle;
    }

    /// <summary>
    /// One shared instance is reused on every trigger; listeners should copy fields rather than
    /// keep the struct between events.
    /// </summary>
    static LotteryStateChangedEvent e;

    public static void Trigger(LotteryStateChange change, int cycle)
    {
        e.Change = change;
        e.Cycle = cycle;
        MMEventManager.TriggerEvent(e);
    }
}
