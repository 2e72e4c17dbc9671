/*
 * Holds one quest's name, description, state and tracking flag for listing.
 */
using PixelCrushers.DialogueSystem;

[System.Serializable]
public class QuestsData
{
    public string questName;
    public string questDescription;
    public QuestState questState;
    public bool questTrackable;
}
