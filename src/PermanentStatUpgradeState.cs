/*
 * Keeps an in-memory map from normalized upgrade id to entry and sums the entries per stat to give
 * permanent bonuses. The map is filled lazily from a PlayerPrefs key tied to the user email, then
 * merged with the current game save, which is read through the save manager's entry store and
 * through the loaded game data's parallel key and value lists. Merges only add ids that are not
 * yet present. Registering a new id adds it, can write the whole map back to all three stores, and
 * raises PermanentStatUpgradeEvent with the new total. Reload and ResetForNewGame are the only
 * ways entries leave the map.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Serializable payload embedded in the existing player save file.
/// </summary>
[Serializable]
public class PermanentStatUpgradeSaveData
{
    /// <summary>
    /// Initialized so that an empty save still serializes as an empty list rather than a missing
    /// one.
    /// </summary>
    public List<PermanentStatUpgradeSaveEntry> upgrades = new List<PermanentStatUpgradeSaveEntry>();
}

[Serializable]
public class PermanentStatUpgradeSaveEntry
{
    public string upgradeId;
    public PlayerStatType statType;
    public float amount;
}

/// <summary>
/// Raised after a permanent stat upgrade is registered.
/// </summary>
public struct PermanentStatUpgradeEvent
{
    public string UpgradeId;
    public PlayerStatType StatType;
    public float Amount;
    /// <summary>
    /// The stat's summed bonus after this upgrade was added.
    /// </summary>
    public float TotalForStat;

    public PermanentStatUpgradeEvent(string upgradeId, PlayerStatType statType, float amount, float totalForStat)
    {
        UpgradeId = upgradeId;
        StatType = statType;
        Amount = amount;
        TotalForStat = totalForStat;
    }

    public static void Trigger(string upgradeId, PlayerStatType statType, float amount, float totalForStat)
    {
        MMEventManager.TriggerEvent(new PermanentStatUpgradeEvent(upgradeId, statType, amount, totalForStat));
    }
}

/// <summary>
/// Owns the list of collected permanent upgrades. Persists it in PlayerPrefs and in the currently loaded game save.
/// </summary>
public static class PermanentStatUpgradeState
{
    private const string PlayerPrefsPrefix = "GarsaTo.PermanentStatUpgrades.";
    private const string GameDataPlayerPrefsPrefix = "GameData";
    private const string GameSaveKey = "permanentStatUpgrades";

    /// <summary>
    /// Keyed by normalized id; when loading, the first entry seen for an id is the one kept.
    /// </summary>
    private static readonly Dictionary<string, PermanentStatUpgradeSaveEntry> UpgradesById = new Dictionary<string, PermanentStatUpgradeSaveEntry>();
    private static bool _loaded;

    public static string NormalizeUpgradeId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Removes every occurrence of the prefix and then trims, so " Collectable-HeartA " becomes
        // "HeartA".
        return value.Replace("Collectable-", string.Empty).Trim();
    }

    public static bool IsCollected(string upgradeId)
    {
        EnsureLoaded();
        // The game save is merged again on every query, so upgrades from a save loaded after first
        // access still show up; only ids that are not yet present are added.
        LoadFromCurrentGameSave();
        return UpgradesById.ContainsKey(NormalizeUpgradeId(upgradeId));
    }

    public static float GetBonus(PlayerStatType statType)
    {
        EnsureLoaded();
        LoadFromCurrentGameSave();
        float total = 0f;
        // Example: two MaxHealth entries of 1 and 2 plus a MaxMana entry of 5 give a MaxHealth
        // bonus of 3.
        foreach (PermanentStatUpgradeSaveEntry entry in UpgradesById.Values)
        {
            if (entry != null && entry.statType == statType)
            {
                total += entry.amount;
            }
        }

        return total;
    }

    public static bool RegisterUpgrade(string upgradeId, PlayerStatType statType, float amount, bool persist)
    {
        string normalizedId = NormalizeUpgradeId(upgradeId);
        // Blank ids and near-zero amounts are rejected; negative amounts are accepted and lower
        // the bonus.
        if (string.IsNullOrEmpty(normalizedId) || Mathf.Approximately(amount, 0f))
        {
            return false;
        }

        EnsureLoaded();
        if (UpgradesById.ContainsKey(normalizedId))
        {
            // A duplicate raises no event, which makes repeated registration of the same pickup
            // idempotent.
            return false;
        }

        UpgradesById.Add(normalizedId, new PermanentStatUpgradeSaveEntry
        {
            upgradeId = normalizedId,
            statType = statType,
            amount = amount
        });

        if (persist)
        {
            Save();
        }

        // The event is raised whether or not the upgrade was persisted, and it carries the total
        // that already includes this entry.
        PermanentStatUpgradeEvent.Trigger(normalizedId, statType, amount, GetBonus(statType));
        return true;
    }

    /// <summary>
    /// Clears the list and re-reads it from the stored data.
    /// </summary>
    public static void Reload()
    {
        // Resetting the flag first is what makes EnsureLoaded read the stores again instead of
        // returning early.
        _loaded = false;
        UpgradesById.Clear();
        EnsureLoaded();
    }

    public static void ResetForNewGame()
    {
        UpgradesById.Clear();
        // Marked as loaded so that EnsureLoaded does not re-read the PlayerPrefs key, which is
        // deleted just below.
        _loaded = true;
        PlayerPrefs.DeleteKey(GetPlayerPrefsKey());
        PlayerPrefs.Save();
        RemoveFromCurrentGameSave();
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set before loading, so a load that fails part-way is not retried by later
        // calls.
        _loaded = true;
        LoadFromPlayerPrefs();
        LoadFromCurrentGameSave();
    }

    private static void LoadFromPlayerPrefs()
    {
        LoadJson(PlayerPrefs.GetString(GetPlayerPrefsKey(), string.Empty));
    }

    private static void LoadFromCurrentGameSave()
    {
        string savedJson = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
        if (!string.IsNullOrWhiteSpace(savedJson))
        {
            LoadJson(savedJson);
        }

        GameDataSaver gameSave = GameDataSaveLoaderController.currentLoadedData?.game_save;
        if (gameSave == null || gameSave.keys == null || gameSave.jsonValues == null)
        {
            return;
        }

        int index = gameSave.keys.IndexOf(GameSaveKey);
        // Guards against value lists that are shorter than the key list.
        if (index < 0 || index >= gameSave.jsonValues.Count)
        {
            return;
        }

        LoadJson(gameSave.jsonValues[index]);
    }

    private static void LoadJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        // Malformed JSON is logged, and the map keeps whatever it already held.
        try
        {
            PermanentStatUpgradeSaveData parsed = JsonUtility.FromJson<PermanentStatUpgradeSaveData>(json);
            if (parsed?.upgrades == null)
            {
                return;
            }

            foreach (PermanentStatUpgradeSaveEntry entry in parsed.upgrades)
            {
                if (entry == null)
                {
                    continue;
                }

                string normalizedId = NormalizeUpgradeId(entry.upgradeId);
                if (!string.IsNullOrEmpty(normalizedId) && !UpgradesById.ContainsKey(normalizedId))
                {
                    // The stored entry carries the normalized id, so ToJson writes normalized ids
                    // back.
                    entry.upgradeId = normalizedId;
                    UpgradesById.Add(normalizedId, entry);
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Unable to load permanent stat upgrades: {exception.Message}");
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
        PermanentStatUpgradeSaveData data = new PermanentStatUpgradeSaveData();
        data.upgrades.AddRange(UpgradesById.Values);
        // The ordinal sort makes the JSON the same for the same set of upgrades, whatever the
        // dictionary order.
        data.upgrades.Sort((PermanentStatUpgradeSaveEntry left, PermanentStatUpgradeSaveEntry right) =>
            string.Compare(left.upgradeId, right.upgradeId, StringComparison.Ordinal));
        return JsonUtility.ToJson(data);
    }

    private static void SaveToCurrentGameSave(string json)
    {
        LoadGameData saveData = GameDataSaveLoaderController.currentLoadedData;
        // With no loaded game data, a copy is restored from the local PlayerPrefs save, or a new
        // one is created, and it becomes the current data.
        if (saveData == null)
        {
            saveData = LoadLocalGameData();
            GameDataSaveLoaderController.currentLoadedData = saveData;
        }

        if (saveData.game_save == null)
        {
            saveData.game_save = new GameDataSaver();
        }

        GameDataSaver gameSave = saveData.game_save;
        if (gameSave.keys == null)
        {
            gameSave.keys = new List<string>();
        }
        if (gameSave.jsonValues == null)
        {
            gameSave.jsonValues = new List<string>();
        }
        // Padding the values to the key count makes sure a newly appended key and its value share
        // the same index.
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

        // The timestamp uses the round-trip "o" format and is copied to updated_at as well.
        gameSave.dateTime = DateTime.Now.ToString("o");
        saveData.updated_at = gameSave.dateTime;
        MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, json);
    }

    private static void RemoveFromCurrentGameSave()
    {
        MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(GameSaveKey);

        GameDataSaver gameSave = GameDataSaveLoaderController.currentLoadedData?.game_save;
        if (gameSave?.keys == null || gameSave.jsonValues == null)
        {
            return;
        }

        int index = gameSave.keys.IndexOf(GameSaveKey);
        if (index < 0)
        {
            return;
        }

        gameSave.keys.RemoveAt(index);
        // The value list may be shorter than the key list, so the value is removed only when the
        // index exists.
        if (index < gameSave.jsonValues.Count)
        {
            gameSave.jsonValues.RemoveAt(index);
        }
    }

    private static string GetPlayerPrefsKey()
    {
        // Keys are per user; without a login or a stored UserEmail, the user name falls back to
        // "LocalUser".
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
                    LoadGameData restored = JsonUtility.FromJson<LoadGameData>(localJson);
                    if (restored != null)
                    {
                        return restored;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogWarning($"Unable to merge permanent stat upgrades into local save data: {exception.Message}");
                }
            }
        }

        // Any missing, empty or unreadable local save yields fresh, empty game data.
        return new LoadGameData();
    }

    private static string GetUserEmail()
    {
        if (!string.IsNullOrEmpty(ManagerLogin.UserEmail))
        {
            return ManagerLogin.UserEmail;
        }

        return PlayerPrefs.GetString("UserEmail", "LocalUser");
    }
}
