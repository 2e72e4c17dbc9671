using MoreMountains.Tools;

// Fired when a draw completes and winning numbers are revealed.
public struct LotteryDrawCompletedEvent
{
    public LotteryDrawResult Result;

    /// <summary>
    /// One shared instance is reused for every trigger, so it is overwritten on the next draw.
    /// </summary>
    static LotteryDrawCompletedEvent e;

    public LotteryDrawCompletedEvent(LotteryDrawResult result)
    {
        Result = result;
    }

    public static void Trigger(LotteryDrawResult result)
    {
        e.Result = result;
        MMEventManager.TriggerEvent(e);
    }
}
