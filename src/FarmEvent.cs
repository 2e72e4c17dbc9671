using MoreMountains.Tools;

/// <summary>
/// Asks the farm canvas to open for the property FarmManager manages.
/// </summary>
public struct FarmEvent
{
    public FarmUpgradeManager FarmManager;

    static FarmEvent e;

    public static void Trigger(FarmUpgradeManager farmManager)
    {
        e.FarmManager = farmManager;
        MMEventManager.TriggerEvent(e);
    }
}
