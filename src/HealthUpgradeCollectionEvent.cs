/*
 * Tracks which health upgrades the player has collected, as a static set of normalized ids, and
 * keeps it in step with two stores: a per-user PlayerPrefs entry and a shared game-save entry.
 * That game-save entry is mirrored both through MMSaveLoadManagerMethodJson and in the parallel
 * keys/jsonValues lists of the loaded save data. Reading merges every store into the set, so the
 * set only grows until Reload or ResetForNewGame clears it. A newly added id can be persisted and
 * is announced to listeners through HealthUpgradeCollectionEvent via MMEventManager.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

[Serializable]
public class HealthUpgradeCollectionSaveData
{
    public List<string> collectedUpgradeIds = new List<string>();
}

public struct HealthUpgradeCollectionEvent
{
    public string UpgradeId;

    public HealthUpgradeCollectionEvent(string upgradeId)
    {
        UpgradeId = upgradeId;
    }

    public static void Trigger(string upgradeId)
    {
        MMEventManager.TriggerEvent(new HealthUpgradeCollectionEvent(upgradeId));
    }
}

public static class HealthUpgradeCollectionState
{
    private const string PlayerPrefsPrefix = "GarsaTo.HealthUpgrades.";
    private const string GameDataPlayerPrefsPrefix = "GameData";
    private const string GameSaveKey = "healthUpgradeCollection";

    /// <summary>
    /// Order matters because NormalizeUpgradeId returns the first entry the input contains. For
    /// "Semilla Vital III", checking "Semilla Vital II" first would wrongly match, and "Semilla
    /// Vital I" must come last since it is contained in every other entry.
    /// </summary>
    private static readonly string[] KnownUpgradeIds =
    {
        "Semilla Vital III",
        "Semilla Vital II",
        "Semilla Vital IV",
        "Semilla Vital V",
        "Semilla Vital I"
    };
    private static readonly HashSet<string> CollectedUpgradeIds = new HashSet<string>();
    /// <summary>
    /// False until the first load. Reload sets it back to false, and ResetForNewGame sets it to
    /// true so the next call does not read old PlayerPrefs data back in.
    /// </summary>
    private static bool _loaded;

    public static string NormalizeUpgradeId(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // For example, "Collectable-Semilla Vital II (1)" becomes "Semilla Vital II (1)" and then
        // maps to "Semilla Vital II". Input matching no known id is kept in trimmed form.
        string normalized = value.Replace("Collectable-", string.Empty).Trim();
        for (int i = 0; i < KnownUpgradeIds.Length; i++)
        {
            if (normalized.Contains(KnownUpgradeIds[i])) return KnownUpgradeIds[i];
        }

        return normalized;
    }

    public static bool IsCollected(string upgradeId)
    {
        EnsureLoaded();
        // Runs on every query, not only on the first load, so entries added to the game save after
        // startup are merged in. Merging only adds ids and never removes any.
        LoadFromCurrentGameSave();
        return CollectedUpgradeIds.Contains(NormalizeUpgradeId(upgradeId));
    }

    public static void MarkCollected(string upgradeId, bool persist)
    {
        string normalizedId = NormalizeUpgradeId(upgradeId);
        if (string.IsNullOrEmpty(normalizedId)) return;

        EnsureLoaded();
        // A duplicate id returns here, so it is neither saved again nor announced a second time.
        if (!CollectedUpgradeIds.Add(normalizedId)) return;

        if (persist) Save();
        // Fires even when persist is false, so listeners learn of the collection before anything
        // is written.
        HealthUpgradeCollectionEvent.Trigger(normalizedId);
    }

    public static void Reload()
    {
        _loaded = false;
        CollectedUpgradeIds.Clear();
        EnsureLoaded();
    }

    public static void ResetForNewGame()
    {
        CollectedUpgradeIds.Clear();
        _loaded = true;
        // Only the PlayerPrefs key of the current user is cleared; keys of other users stay as
        // they are.
        PlayerPrefs.DeleteKey(GetPlayerPrefsKey());
        PlayerPrefs.Save();
        RemoveFromCurrentGameSave();
    }

    private static void RemoveFromCurrentGameSave()
    {
        MoreMountains.Tools.MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(GameSaveKey);

        GameDataSaver gameSave = GameDataSaveLoaderController.currentLoadedData?.game_save;
        if (gameSave?.keys == null || gameSave.jsonValues == null) return;

        int index = gameSave.keys.IndexOf(GameSaveKey);
        if (index < 0) return;

        // keys and jsonValues are parallel lists, so both lose the same index to stay aligned. The
        // value is removed only if that index exists.
        gameSave.keys.RemoveAt(index);
        if (index < gameSave.jsonValues.Count)
        {
            gameSave.jsonValues.RemoveAt(index);
        }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;

        _loaded = true;
        LoadFromPlayerPrefs();
        LoadFromCurrentGameSave();
    }

    private static void LoadFromPlayerPrefs()
    {
        string json = PlayerPrefs.GetString(GetPlayerPrefsKey(), string.Empty);
        LoadJson(json);
    }

    private static void LoadFromCurrentGameSave()
    {
        string sharedJson = MoreMountains.Tools.MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
        if (!string.IsNullOrWhiteSpace(sharedJson))
        {
            LoadJson(sharedJson);
        }

        GameDataSaver gameSave = GameDataSaveLoaderController.currentLoadedData?.game_save;
        if (gameSave == null || gameSave.keys == null || gameSave.jsonValues == null) return;

        int index = gameSave.keys.IndexOf(GameSaveKey);
        // A key with no matching value, because jsonValues is shorter than keys, is ignored rather
        // than read past the end.
        if (index < 0 || index >= gameSave.jsonValues.Count) return;

        LoadJson(gameSave.jsonValues[index]);
    }

    private static void LoadJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;

        try
        {
            HealthUpgradeCollectionSaveData data = JsonUtility.FromJson<HealthUpgradeCollectionSaveData>(json);
            if (data?.collectedUpgradeIds == null) return;

            foreach (string upgradeId in data.collectedUpgradeIds)
            {
                string normalizedId = NormalizeUpgradeId(upgradeId);
                if (!string.IsNullOrEmpty(normalizedId))
                {
                    CollectedUpgradeIds.Add(normalizedId);
                }
            }
        }
        catch (Exception exception)
        {
            // Malformed JSON is logged and skipped, so one bad store does not stop the others from
            // loading.
            Debug.LogWarning("Unable to load health upgrade collection state: " + exception.Message);
        }
    }

    private static void Save()
    {
        string json = ToJson();
        PlayerPrefs.SetString(GetPlayerPrefsKey(), json);
        SaveToCurrentGameSave(json);
        PlayerPrefs.Save();
    }

    private static string ToJson()
    {
        HealthUpgradeCollectionSaveData data = new HealthUpgradeCollectionSaveData();
        data.collectedUpgradeIds.AddRange(CollectedUpgradeIds);
        // Ordinal sorting makes the output independent of HashSet order, so the same set always
        // serializes to the same string.
        data.collectedUpgradeIds.Sort(StringComparer.Ordinal);
        return JsonUtility.ToJson(data);
    }

    private static void SaveToCurrentGameSave(string json)
    {
        // If no save is loaded yet, a local copy is read or a new one is created, and it becomes
        // the current loaded data.
        LoadGameData loadedData = GameDataSaveLoaderController.currentLoadedData ?? LoadLocalGameData();
        GameDataSaveLoaderController.currentLoadedData = loadedData;
        if (loadedData.game_save == null)
        {
            loadedData.game_save = new GameDataSaver();
        }

        GameDataSaver gameSave = loadedData.game_save;
        gameSave.keys ??= new List<string>();
        gameSave.jsonValues ??= new List<string>();
        // Pads jsonValues up to the length of keys so the index found for GameSaveKey also points
        // at its value.
        while (gameSave.jsonValues.Count < gameSave.keys.Count)
        {
            gameSave.jsonValues.Add(string.Empty);
        }

        int index = gameSave.keys.IndexOf(GameSaveKey);
        if (index < 0)
        {
            gameSave.keys.Add(GameSaveKey);
            gameSave.jsonValues.Add(json);
        }
        else
        {
            gameSave.jsonValues[index] = json;
        }

        // The round-trip "o" format stamps both the game save and the loaded data with the same
        // time.
        gameSave.dateTime = DateTime.Now.ToString("o");
        loadedData.updated_at = gameSave.dateTime;
        MoreMountains.Tools.MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, json);
    }

    private static string GetPlayerPrefsKey()
    {
        return PlayerPrefsPrefix + GetUserEmail();
    }

    private static LoadGameData LoadLocalGameData()
    {
        string userEmail = GetUserEmail();
        if (!string.IsNullOrEmpty(userEmail))
        {
            string localJson = PlayerPrefs.GetString(GameDataPlayerPrefsPrefix + userEmail, string.Empty);
            if (!string.IsNullOrWhiteSpace(localJson))
            {
                try
                {
                    LoadGameData localData = JsonUtility.FromJson<LoadGameData>(localJson);
                    if (localData != null) return localData;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Unable to merge health upgrades into local save data: " + exception.Message);
                }
            }
        }

        return new LoadGameData();
    }

    private static string GetUserEmail()
    {
        if (!string.IsNullOrEmpty(ManagerLogin.UserEmail)) return ManagerLogin.UserEmail;
        // Falls back to a stored "UserEmail" preference and then to "LocalUser", so keys are still
        // built with no one logged in.
        return PlayerPrefs.GetString("UserEmail", "LocalUser");
    }
}
