/*
 * Saves and loads which train teleports are active. It reacts to "Save" and "Load" game events
 * only when persistent is set. SetCurrentTeleport picks the station ID, and on save that station's
 * entry in the settings asset is marked active. All entries are then written to a save file named
 * through SaveFileAndFolderGetter. On load, the settings list is rebuilt from the file, and each
 * entry takes its name from the old entry that has the same ID.
 */
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

public class TrainManager : MonoBehaviour, MMEventListener<MMGameEvent>
{

    /// <summary>
    /// The teleportData list of this settings asset is changed in place, both when a save marks a
    /// station active and when a load rebuilds the list.
    /// </summary>
    [SerializeField] protected TeleportSettingsSO settings;
    [SerializeField] protected bool persistent;

    SerializableList<TeleportTrainData> teleportDataToSave;
    protected  SaveFileAndFolderGetter _saveFileAndFolderGetter;

    public static string _resourceItemPath = "Items/";
    public static string _saveFolderName = "InventoryEngine/";
    public static string _saveFileExtension = ".inventory";

    /// <summary>
    /// Stays 0 until SetCurrentTeleport is called.
    /// </summary>
    int currentTeleportID;
    void Awake()
    {
        if(teleportDataToSave==null)
        {
            teleportDataToSave = new SerializableList<TeleportTrainData>();
        }
        _saveFileAndFolderGetter = new SaveFileAndFolderGetter(gameObject.name);
    }
    #region  SetCurrentTeleport
    public void SetCurrentTeleport(int teleporteID)
    {
        currentTeleportID = teleporteID;
    }
    #endregion

    #region Save
    public void SaveTrainStation()
    {
        // If no entry has the current ID, nothing is activated but the save still goes ahead.
        var teleportRef = settings.teleportData.Find((TeleportData td) => td.teleportID == currentTeleportID);
        if(teleportRef!=null)
        {
            teleportRef.isActived = true;
        }

        // A fresh list on each save means the file holds only what the settings contain right now.
        teleportDataToSave = new SerializableList<TeleportTrainData>();
        foreach (TeleportData teleportsData in settings.teleportData)
        {

            TeleportTrainData dataToSave = new TeleportTrainData();
            dataToSave.teleportID = teleportsData.teleportID;
            
            // The teleport name is stored as a JSON string; on load the asset is matched by ID.
            dataToSave.teleportName = JsonUtility.ToJson(teleportsData.teleportName);
            dataToSave.isActived = teleportsData.isActived;

            teleportDataToSave.AddToList(dataToSave);
        }

        string saveFile = _saveFileAndFolderGetter.DetermineSaveName(_saveFileExtension);
        string saveFolder = _saveFileAndFolderGetter.DetermineUserNameFolder(_saveFolderName);

        MMSaveLoadManager.Save(teleportDataToSave, saveFile,saveFolder);
       
        
    }

    #endregion

    #region Load

    public void LoadTrainStation()
    {
        //Read from MM Save, return a list of TeleportTrainData teleportData 
        string saveFile = _saveFileAndFolderGetter.DetermineSaveName(_saveFileExtension);
        string saveFolder = _saveFileAndFolderGetter.DetermineUserNameFolder(_saveFolderName);
        SerializableList<TeleportTrainData> loadedTeleportData = (SerializableList<TeleportTrainData>)MMSaveLoadManager.Load(typeof(SerializableList<TeleportTrainData>), saveFile, saveFolder);

        // A null result is ignored, so the current settings stay as they are.
        if (loadedTeleportData != null)
        {
            ExtractSerializedData(loadedTeleportData);
        }
    }

    protected virtual void ExtractSerializedData(SerializableList<TeleportTrainData> serializedData)
    {
        if (serializedData == null)
        {
            return;
        }

        List<TeleportTrainData> extractedItems = new List<TeleportTrainData>();
        foreach (TeleportTrainData itemData in serializedData.GetList())
        {
            extractedItems.Add(itemData);
        }

        //If loaded data has any teleports
        if (extractedItems.Count > 0)
        {
            //The current teleports are cleared; their name assets are kept to be matched by ID
            var previous = new List<TeleportData>(settings.teleportData);
            // An empty loaded list never reaches this point, so the settings keep their current
            // teleports.
            settings.teleportData.Clear();
            //For each teleport in the loaded data
            foreach (TeleportTrainData teleprotData in extractedItems)
            {
                //we create a new teleport
                TeleportData teleport = new TeleportData();
                teleport.isActived = teleprotData.isActived;
                //A ScriptableObject can't be rebuilt with FromJson, so the name asset of the teleport with the same ID is reused
                teleport.teleportName = previous.Find(td => td.teleportID == teleprotData.teleportID)?.teleportName;
                teleport.teleportID = teleprotData.teleportID;

                // The rebuilt list follows the order of the saved file.
                settings.teleportData.Add(teleport);
               
            }
        }
    }
    #endregion

    public void OnMMEvent(MMGameEvent eventType)
    {
        // Neither event does anything unless persistent is set in the inspector.
        if(eventType.EventName=="Save" && persistent)
        {
            SaveTrainStation();
        }
        if (eventType.EventName == "Load" && persistent)
        {
            LoadTrainStation();
        }
    }
    protected virtual void OnEnable()
    {
        EventRegister.MMEventStartListening<MMGameEvent>(this);
    }

    protected virtual void OnDisable()
    {
        EventRegister.MMEventStopListening<MMGameEvent>(this);
    }
}
