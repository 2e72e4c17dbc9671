/*
 * Stores a per-tutorial seen flag in PlayerPrefs as the int 1, under a key built from the stored
 * user email and current save id so each account and save slot keeps separate flags; null or empty
 * ids read as unseen and are never written.
 */
using UnityEngine;

public static class TutorialPanelSeenState
{
    private const string KeyPrefix = "CashRPG.TutorialPanelSeen";

    public static bool HasSeen(string tutorialId)
    {
        if (string.IsNullOrEmpty(tutorialId))
        {
            return false;
        }

        return PlayerPrefs.GetInt(GetKey(tutorialId), 0) == 1;
    }

    public static void MarkSeen(string tutorialId)
    {
        if (string.IsNullOrEmpty(tutorialId))
        {
            return;
        }

        PlayerPrefs.SetInt(GetKey(tutorialId), 1);
        PlayerPrefs.Save();
    }

    private static string GetKey(string tutorialId)
    {
        string email = PlayerPrefs.GetString("UserEmail", "default");
        string saveId = string.IsNullOrEmpty(GameDataSaveLoaderController.SaveId) ? "default" : GameDataSaveLoaderController.SaveId;
        return $"{KeyPrefix}.{email}.{saveId}.{tutorialId}";
    }
}
