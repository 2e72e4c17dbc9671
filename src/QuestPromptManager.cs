/*
 * Shows or hides a button prompt according to the Dialogue System state of one named quest. On
 * enable it hides the prompt and registers a Lua observer on that quest's State field, checked on
 * every dialogue entry. It also shows the prompt at once if the quest is already in the activating
 * state. The observer callback compares the new state string with the configured enum values after
 * lowering their first letter. Deactivation hides the prompt and drops the observer, so only a
 * later OnEnable shows the prompt again.
 */
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;


public class QuestPromptManager : MonoBehaviour
{
    [SerializeField] private string questName;
    [SerializeField] private QuestState questStateToActive;
    [SerializeField] private QuestState questStateToDeactivate = QuestState.Failure;
    [SerializeField] private ButtonPrompt promptObject;
    /// <summary>
    /// Keeps add and remove paired, so this component registers the observer at most once and
    /// removes it at most once.
    /// </summary>
    private bool isListenerActive;

    private void OnEnable() 
    {
        promptObject.Hide();
        AddQuestObserver();
        if(QuestLog.GetQuestState(questName) == questStateToActive)
        {
            ActivatePrompt();
        }
    }

    private void OnDestroy() 
    {
        RemoveQuestObserver();
    }

    private void OnQuestStateChange(LuaWatchItem luaWatchItem, Result newValue)
    {
        string value = newValue.AsString;
        string questStateActiveToLower = FirstLetterToLower(questStateToActive.ToString());
        string questStateDeactivateToLower = FirstLetterToLower(questStateToDeactivate.ToString());
        // Lua holds states in lowercase form, so Active matches "active". "unassigned" also counts
        // as activation, but only when the target state is Active.
        if (value == questStateActiveToLower || (value == "unassigned" && questStateToActive == QuestState.Active))
        {
            ActivatePrompt();
        }
        else if (value == questStateDeactivateToLower)
        {
            DeactivatePrompt();
        }
    }

    private void ActivatePrompt()
    {

        promptObject.Show();
    }

    public void DeactivatePrompt()
    {
        promptObject.Hide();
        RemoveQuestObserver();
    }

    /// <summary>
    /// Add Quest Listener
    /// </summary>
    private void AddQuestObserver()
    {
        if (!isListenerActive)
        {
            DialogueManager.AddLuaObserver($"Quest[\"{questName}\"].State", LuaWatchFrequency.EveryDialogueEntry, OnQuestStateChange);
            isListenerActive = true;
        }
    }

    /// <summary>
    /// Remove Quest Listener
    /// </summary>
    private void RemoveQuestObserver()
    {
        if (isListenerActive)
        {
            DialogueManager.RemoveLuaObserver($"Quest[\"{questName}\"].State", LuaWatchFrequency.EveryDialogueEntry, OnQuestStateChange);
            isListenerActive = false;
        }
    }

    /// <summary>
    /// Make a lower case only the firts letter of a string
    /// </summary>
    private string FirstLetterToLower(string input)
    {
        // Null, empty and already-lowercase input is returned unchanged. For example, "Success"
        // becomes 's' + "uccess" = "success".
        if (string.IsNullOrEmpty(input) || char.IsLower(input[0]))
            return input;

        return char.ToLower(input[0]) + input.Substring(1);
    }
}
