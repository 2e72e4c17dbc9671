using MoreMountains.Tools;

/// <summary>
/// Shows or hides the minigame tutorial panel, its instructions or the pause button.
/// </summary>
public struct MinigameTutorialEvent
{
    public MinigameTutorialType EventType;

    static MinigameTutorialEvent e;

    public static void Trigger(MinigameTutorialType eventType)
    {
        e.EventType = eventType;
        MMEventManager.TriggerEvent(e);
    }
}
