/// <summary>
/// Tells observers which official lottery transition just finished coordinating.
/// </summary>
public enum LotteryStateChange
{
    /// <summary>
    /// CycleStarted is zero, so an unset change reads as a cycle start.
    /// </summary>
    CycleStarted,
    TicketPurchased,
    DrawCompleted
}
