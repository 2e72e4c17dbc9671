/*
 * Inspector buttons that clear saved data while testing. One deletes a single PlayerPrefs key. The
 * other wipes all PlayerPrefs, resets PersistentDataManager and MMPersistenceManager state, then
 * deletes the inventory, dialogue and user save folders.
 */
using InEditorCustom.Interaction;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;

public class TestButtons : MonoBehaviour
{
    /// <summary>
    /// Each string field only hosts an InspectorButton that names a private method below; its value
    /// is never read here.
    /// </summary>
    [InspectorButton("PressForDeleteUserPlayerPrefs")]
    [SerializeField] string pressForDeleteCurrentPrefs;
    [InspectorButton("PressForDeleteUsersPrefs")]
    [SerializeField] string pressForDeleteAllPrefsPrefs;
    string _saveDialogueSystemFolder = "DialogueSystem";
    
    const string _saveInventoryFolder = "InventoryEngine";
    const string _uuidKey = "GameUUID";
    private void PressForDeleteUserPlayerPrefs()
    {
        // The key is the GameData prefix joined with the userEmail field, so only that one entry
        // is removed.
        string key = "GameData" + userEmail;
        PlayerPrefs.DeleteKey(key);
        Debug.Log("Prefs deleted");
    }

    private void PressForDeleteUsersPrefs()
    {
        PlayerPrefs.DeleteAll();
        string customFolder = MMPersistenceManager.Instance.GetUserFolderName();
        // The dialogue and inventory saves sit in per-user subfolders under their own root
        // folders, while customFolder is the user folder itself.
        string folder = _saveDialogueSystemFolder + "/" + MMPersistenceManager.Instance.GetUserFolderName();
        string folder2 = _saveInventoryFolder + "/" + MMPersistenceManager.Instance.GetUserFolderName();
        PersistentDataManager.Reset();
        MMPersistenceManager.Instance.ResetPersistence();


        MMSaveLoadManager.DeleteSaveFolder(folder2);
        MMSaveLoadManager.DeleteSaveFolder(folder);
        MMSaveLoadManager.DeleteSaveFolder(customFolder);

        Debug.Log("All Prefs and data deleted");
    }

    
    [SerializeField] string userEmail = "test.user@mail.example";
   
}
