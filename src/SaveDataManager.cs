/*
 * Broadcasts save or load game events whose names come from assets. Saving is wrapped in a JSON
 * save batch, and the finally block ends that batch even if a listener throws.
 */
using MoreMountains.Tools;
using UnityEngine;

public class SaveDataManager : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private SaveDataEventsSO saveGameEventReference;
    [SerializeField] private SaveDataEventsSO loadGameEventReference;

    public void SaveGame()
    {
        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            MMEventManager.TriggerEvent (new MMGameEvent (saveGameEventReference.eventName));
        }
        finally
        {
            MMSaveLoadManagerMethodJson.EndBatch();
        }
    }

    public void LoadGame()
    {
        MMEventManager.TriggerEvent(new MMGameEvent(loadGameEventReference.eventName));
    }
}
