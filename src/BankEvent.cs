using MoreMountains.Tools;

/// <summary>
/// A transaction requested from a bank screen on one investment.
/// </summary>
public struct BankEvent
{
    public BankTransactionsTypes EventType;
    public InvestData EventItem;

    static BankEvent e;

    public static void Trigger(BankTransactionsTypes eventType, InvestData eventItem)
    {
        e.EventType = eventType;
        e.EventItem = eventItem;
        MMEventManager.TriggerEvent(e);
    }
}
