/*
 * Builds per-user save names. The constructor picks a user folder name, preferring the persistence
 * manager, then a stored email, then a fixed default. It also sets the inventory save folder
 * globally. The two methods then join that folder name to a base folder or join the object name to
 * an extension.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using System;
using UnityEngine;

[Serializable]
public class SaveFileAndFolderGetter
{
    private string _gameObjectName;
    private string _userFolderName;

    public SaveFileAndFolderGetter(string gameObjectName)
    {
        _gameObjectName = gameObjectName;

        var email = PlayerPrefs.GetString("UserEmail", string.Empty);
        if (MMPersistenceManager.HasInstance)
        {
            _userFolderName = MMPersistenceManager.Instance.GetUserFolderName();
        }
        else if (!string.IsNullOrEmpty(email))
        {
            _userFolderName = email;
        }
        else
        {
            _userFolderName = "MMSaveLoadManager";
        }

        // The field is static, so each new instance overwrites the save folder used by every
        // inventory.
        Inventory._saveFolderName = $"InventoryEngine/{_userFolderName}";
    }

    public string DetermineSaveName(string saveFileExtension)
    {
        return _gameObjectName + "_" + saveFileExtension;
    }

    public string DetermineUserNameFolder(string saveFolderName)
    {
        // No separator is inserted: "Saves/" plus "MMSaveLoadManager" gives
        // "Saves/MMSaveLoadManager", so the base folder must end with one.
        return saveFolderName + _userFolderName;
    }
}
