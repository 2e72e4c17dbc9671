using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;

/// <summary>
/// Asks the quest manager to set QuestName to the state EventType.
/// </summary>
public struct QuestEvent
{
    public QuestState EventType;
    public string QuestName;

    static QuestEvent e;

    public static void Trigger(QuestState eventType, string questName)
    {
        e.EventType = eventType;
        e.QuestName = questName;
        MMEventManager.TriggerEvent(e);
    }
}
