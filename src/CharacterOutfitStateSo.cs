/*
 * Holds the unlocked outfit ids and the equipped id, and stores them as JSON in PlayerPrefs under
 * a per-user key. InitializeSaver picks that key; loading and saving initialize it lazily with
 * fallback users when not called. Public reads and writes first normalize the list via Cleanup,
 * which drops empties, removes duplicates and adds the equipped id. Each mutation saves at once.
 * SaveOutfitState performs the JSON round trip of the CharacterOutfitSaveData shape.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CharacterOutfitState", menuName = "ScriptableObjects/Character/Outfit State")]
public class CharacterOutfitStateSO : ScriptableObject
{
    public List<string> unlockedOutfitIds = new List<string>();
    public string equippedOutfitId;

    public string savePlayerPrefReference = "SaveOutfitState";

    private SaveOutfitState _outfitDataHandler;
    private string _saveUserDataRef;

    /// <summary>
    /// The user comes from the argument, then ManagerLogin.UserEmail, then the stored "UserEmail";
    /// user "p1" gives key "SaveOutfitState_p1", and with none the bare key is shared by every
    /// user.
    /// </summary>
    public void InitializeSaver(string userData)
    {
        string normalizedUser = userData;

        if (string.IsNullOrEmpty(normalizedUser))
        {
            normalizedUser = ManagerLogin.UserEmail;
        }

        if (string.IsNullOrEmpty(normalizedUser))
        {
            normalizedUser = PlayerPrefs.GetString("UserEmail", string.Empty);
        }

        _saveUserDataRef = string.IsNullOrEmpty(normalizedUser)
            ? savePlayerPrefReference
            : savePlayerPrefReference + "_" + normalizedUser;
        _outfitDataHandler = new SaveOutfitState(_saveUserDataRef);
    }

    public CharacterOutfitSaveData LoadData()
    {
        EnsureInitialized();

        CharacterOutfitSaveData data = _outfitDataHandler.LoadData();
        ApplyData(data);
        // Returns a cleaned copy, so changes to it do not touch this asset's list.
        return GetSaveData();
    }

    public void SaveData()
    {
        EnsureInitialized();
        Cleanup();
        _outfitDataHandler.SaveData(GetSaveData());
    }

    public bool IsUnlocked(string outfitId)
    {
        Cleanup();
        // Cleanup runs first, so the equipped id counts as unlocked even if it was never added.
        return !string.IsNullOrEmpty(outfitId) && unlockedOutfitIds.Contains(outfitId);
    }

    public bool Unlock(string outfitId)
    {
        if (string.IsNullOrEmpty(outfitId))
        {
            return false;
        }

        Cleanup();

        if (unlockedOutfitIds.Contains(outfitId))
        {
            // An id that is already unlocked returns false without saving.
            return false;
        }

        unlockedOutfitIds.Add(outfitId);
        SaveData();
        return true;
    }

    public void Equip(string outfitId)
    {
        if (string.IsNullOrEmpty(outfitId))
        {
            equippedOutfitId = string.Empty;
            SaveData();
            return;
        }

        if (!IsUnlocked(outfitId))
        {
            // Unlock saves here, and the assignment below saves again.
            Unlock(outfitId);
        }

        equippedOutfitId = outfitId;
        SaveData();
    }

    public void ClearEquipped()
    {
        equippedOutfitId = string.Empty;
        SaveData();
    }

    public void SetState(List<string> ownedOutfitIds, string equippedOutfit)
    {
        // Copied so later changes to the caller's list do not alter the stored state.
        unlockedOutfitIds = ownedOutfitIds != null
            ? new List<string>(ownedOutfitIds)
            : new List<string>();
        equippedOutfitId = equippedOutfit ?? string.Empty;

        Cleanup();
        SaveData();
    }

    public CharacterOutfitSaveData GetSaveData()
    {
        Cleanup();

        return new CharacterOutfitSaveData
        {
            unlockedOutfitIds = new List<string>(unlockedOutfitIds),
            equippedOutfitId = equippedOutfitId ?? string.Empty
        };
    }

    private void ApplyData(CharacterOutfitSaveData data)
    {
        if (data == null)
        {
            unlockedOutfitIds = new List<string>();
            equippedOutfitId = string.Empty;
            return;
        }

        unlockedOutfitIds = data.unlockedOutfitIds != null
            ? new List<string>(data.unlockedOutfitIds)
            : new List<string>();
        equippedOutfitId = data.equippedOutfitId ?? string.Empty;

        Cleanup();
    }

    /// <summary>
    /// Keeps the first occurrence and the order: ["a","","a","b"] with "c" equipped becomes
    /// ["a","b","c"].
    /// </summary>
    private void Cleanup()
    {
        HashSet<string> uniqueIds = new HashSet<string>();
        List<string> cleanedList = new List<string>();

        if (unlockedOutfitIds != null)
        {
            for (int i = 0; i < unlockedOutfitIds.Count; i++)
            {
                string outfitId = unlockedOutfitIds[i];
                if (string.IsNullOrEmpty(outfitId))
                {
                    continue;
                }

                if (uniqueIds.Add(outfitId))
                {
                    cleanedList.Add(outfitId);
                }
            }
        }

        unlockedOutfitIds = cleanedList;

        if (!string.IsNullOrEmpty(equippedOutfitId) && !unlockedOutfitIds.Contains(equippedOutfitId))
        {
            unlockedOutfitIds.Add(equippedOutfitId);
        }
    }

    private void EnsureInitialized()
    {
        if (_outfitDataHandler == null)
        {
            // Null falls through to the login and PlayerPrefs fallbacks in InitializeSaver.
            InitializeSaver(null);
        }
    }
}

[System.Serializable]
public class CharacterOutfitSaveData
{
    public List<string> unlockedOutfitIds = new List<string>();
    public string equippedOutfitId;
}

[System.Serializable]
public class SaveOutfitState
{
    private readonly string _playerPrefReference;

    public SaveOutfitState(string reference)
    {
        _playerPrefReference = reference;
    }

    public void SaveData(CharacterOutfitSaveData saveData)
    {
        // With no key, nothing is written.
        if (string.IsNullOrEmpty(_playerPrefReference))
        {
            return;
        }

        string json = JsonUtility.ToJson(saveData ?? new CharacterOutfitSaveData());
        PlayerPrefs.SetString(_playerPrefReference, json);
    }

    public CharacterOutfitSaveData LoadData()
    {
        if (string.IsNullOrEmpty(_playerPrefReference))
        {
            return new CharacterOutfitSaveData();
        }

        string json = PlayerPrefs.GetString(_playerPrefReference, string.Empty);
        if (string.IsNullOrEmpty(json))
        {
            return new CharacterOutfitSaveData();
        }

        // A missing key, an empty string or a null parse all yield a fresh empty record.
        return JsonUtility.FromJson<CharacterOutfitSaveData>(json) ?? new CharacterOutfitSaveData();
    }
}
