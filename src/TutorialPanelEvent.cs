using MoreMountains.Tools;

// Lightweight event for programmatic tutorial panel opening without changing story state.
public struct TutorialPanelEvent
{
    public TutorialPanelEventType EventType;
    public string TutorialId;
    public int StartExplanationIndex;
    public bool RestartIfAlreadyOpen;

    /// <summary>
    /// A single shared instance is reused for every trigger, so Show and Hide allocate nothing;
    /// listeners must copy any field they need before the next call overwrites it.
    /// </summary>
    private static TutorialPanelEvent e;

    public TutorialPanelEvent(
        TutorialPanelEventType eventType,
        string tutorialId,
        int startExplanationIndex,
        bool restartIfAlreadyOpen)
    {
        EventType = eventType;
        TutorialId = tutorialId;
        StartExplanationIndex = startExplanationIndex;
        RestartIfAlreadyOpen = restartIfAlreadyOpen;
    }

    // Shows a tutorial explanation panel by id. If restartIfAlreadyOpen is false,
    // an already-open panel with the same tutorial id and exp index is left untouched.
    public static void Show(string tutorialId, int startExplanationIndex = 0, bool restartIfAlreadyOpen = true)
    {
        // All four fields are rewritten on each call so nothing from a previous Show or Hide leaks
        // into this event.
        e.EventType = TutorialPanelEventType.Show;
        e.TutorialId = tutorialId;
        e.StartExplanationIndex = startExplanationIndex;
        e.RestartIfAlreadyOpen = restartIfAlreadyOpen;
        MMEventManager.TriggerEvent(e);
    }

    public static void Hide()
    {
        e.EventType = TutorialPanelEventType.Hide;
        // Hide carries no id, so listeners must treat it as closing whatever panel is open.
        e.TutorialId = string.Empty;
        e.StartExplanationIndex = 0;
        e.RestartIfAlreadyOpen = true;
        MMEventManager.TriggerEvent(e);
    }
}
