/*
 * Extends the MoreMountains persistence manager with per-user save folders, a separate pickup
 * collection file and deferred, batched saving. Scene object data and collected pickup ids are
 * cached for the current pair of PlayerPrefs "UserEmail" and "saveId" values; CheckSaveContext
 * clears the cache when either value changes, and EnsureSceneDataLoaded rereads the file before
 * the first use. Save requests only set pending flags, and LateUpdate commits them inside one JSON
 * batch, while PlayerPrefs.Save runs on request, pause, quit or disable. Pickups are kept out of
 * per-scene object data and stored as a set of GUIDs, and the scene named by ChessSceneName is
 * never saved or restored.
 */
using System;
using MoreMountains.Tools;
using System.Linq;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MMPersistanceManagerExtended : MMPersistenceManager
{
    [Tooltip("the data that stores the user email, in order to create the folder where the data is stored")]
    public LoginDataSO loginDataSO;
    /// <summary>
    /// Folder passed to the save manager; SetUserNameFolder recomputes it before saves and loads.
    /// </summary>
    protected string _userFolderName;
    /// <summary>
    /// False sends the next EnsureSceneDataLoaded into LoadFromFileToMemory; set to true after any
    /// load or full save.
    /// </summary>
    protected bool _sceneDataLoadedFromFile;
    /// <summary>
    /// Set when scene object data changed; a commit writes the full persistence file only while
    /// this is set.
    /// </summary>
    protected bool _persistenceSavePending;
    /// <summary>
    /// Set by every save request; LateUpdate commits only while this is set.
    /// </summary>
    protected bool _commitRequested;
    private const string ChessSceneName = "GarsaTo_Dev_Chess";
    private const string PickupSaveName = "WorldCollectables_v1.persistence";
    /// <summary>
    /// GUIDs of collected pickups, compared ordinally, so GUIDs that differ only in case are
    /// distinct.
    /// </summary>
    private readonly HashSet<string> _collectedPickupIds = new HashSet<string>(StringComparer.Ordinal);
    private bool _pickupSavePending;
    /// <summary>
    /// False after a failed pickup load; it blocks restoring pickups and saving persistence data,
    /// so a partial snapshot never replaces the file.
    /// </summary>
    private bool _pickupDataValid = true;
    private bool _diskFlushRequested;
    /// <summary>
    /// Email and save id the cache belongs to, compared in CheckSaveContext.
    /// </summary>
    private string _loadedUserEmail;
    private string _loadedSaveId;
    protected readonly List<Inventory> _pendingInventorySaves = new List<Inventory>();
    /// <summary>
    /// Shape of the pickup file; LoadFromFileToMemory accepts only version 1 with both field names
    /// present in the raw JSON.
    /// </summary>
    [Serializable]
    private class PickupCollectionData
    {
        public int version = 1;
        public List<string> collectedIds = new List<string>();
    }

    /// <summary>
    /// Minimal shape used to read the isCollected flag from per-object pickup entries stored in
    /// scene data.
    /// </summary>
    [Serializable]
    private struct LegacyPickupData
    {
        public bool isCollected;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        SceneManager.sceneLoaded += HandleSceneLoaded;
        GameDataSaveLoaderController.OnLoadGame += HandleSaveSelected;
        // Only the active singleton restores pickups, so a second manager instance does nothing
        // here.
        if (MMPersistentSingleton<MMPersistenceManager>.Current == this)
            PersistentItemPickerExtended.RestoreWaitingPickups(this);
    }

    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (MMPersistentSingleton<MMPersistenceManager>.Current == this)
            PersistentItemPickerExtended.RestoreWaitingPickups(this);
    }

    private void HandleSaveSelected()
    {
        // Selecting a save drops everything cached for the previous one before pickups are
        // restored against the new one.
        ClearCachedState();
        PersistentItemPickerExtended.RestoreLoadedPickups(this);
    }

    public bool TryRestorePickup(PersistentItemPickerExtended pickup)
    {
        if (pickup == null || string.IsNullOrEmpty(pickup.GetGuid()))
            return false;

        // Returns false, leaving the pickup's scene state untouched, in the transient scene,
        // without a stored email containing "@", or when pickup data failed to load.
        if (IsTransientScene(SceneManager.GetActiveScene().name))
            return false;

        if (!PlayerPrefs.GetString("UserEmail", string.Empty).Contains("@"))
            return false;

        EnsureSceneDataLoaded();
        if (!_pickupDataValid)
            return false;

        // Collected state comes only from membership in the GUID set.
        pickup.ApplyCollectedState(_collectedPickupIds.Contains(pickup.GetGuid()));
        return true;
    }

    protected override IMMPersistent[] FindAllPersistentObjects()
    {
        // Pickups are kept out of the base manager's per-object save and load because the GUID set
        // tracks them.
        return base.FindAllPersistentObjects()
            .Where(persistent => !(persistent is PersistentItemPickerExtended))
            .ToArray();
    }

    public override void SaveToMemory()
    {
        if (IsTransientScene(SceneManager.GetActiveScene().name))
            return;

        EnsureSceneDataLoaded();
        if (!_pickupDataValid)
            return; // Do not let a transient or unreadable snapshot replace durable data.

        base.SaveToMemory();
    }
    public override void LoadFromMemory()
    {
        if (IsTransientScene(SceneManager.GetActiveScene().name))
            return;

        EnsureSceneDataLoaded();
        // Scene data is restored first, then pickups are applied again from the GUID set.
        base.LoadFromMemory();
        PersistentItemPickerExtended.RestoreLoadedPickups(this);
    }

    /// <summary>
    /// Writes inventories, the pickup file and scene data inside one BeginBatch and EndBatch pair,
    /// and EndBatch runs even if a save throws.
    /// </summary>
    public override void SaveFromMemoryToFile()
    {
        EnsureSceneDataLoaded();
        if (!_pickupDataValid)
            return;

        // The pending flag is cleared before writing, so a save that throws leaves it cleared.
        _persistenceSavePending = false;
        RemoveTransientSceneData();
        SetUserNameFolder();
        MMPersistenceManagerData managerData = new MMPersistenceManagerData();
        managerData.PersistenceID = PersistenceID;
        managerData.SaveDate = DateTime.Now.ToString();
        managerData.SceneDatas = SceneDatas;

        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            SavePendingInventories();
            SavePickupCollection();
            MMSaveLoadManager.Save(managerData, DetermineSaveName(), _userFolderName);
        }
        finally
        {
            MMSaveLoadManagerMethodJson.EndBatch();
        }

        // Marks the data as loaded so a later EnsureSceneDataLoaded does not reread the file just
        // written.
        _sceneDataLoadedFromFile = true;
        MMPersistenceEvent.Trigger(MMPersistenceEventType.DataSavedFromMemoryToFile, PersistenceID);
    }

    public override void LoadFromFileToMemory()
    {
        // The context check runs first, so pending saves that belong to a different user or save
        // are cleared instead of being written into this one.
        CheckSaveContext();
        CommitPendingSaves(); // Preserve this save's unsaved state before the file is reread.
        SetUserNameFolder();
        // Pickup state starts empty and valid, and any exception below marks it invalid.
        _collectedPickupIds.Clear();
        _pickupDataValid = true;

        try
        {
            MMPersistenceManagerData managerData = (MMPersistenceManagerData)MMSaveLoadManager.Load(
                typeof(MMPersistenceManagerData), DetermineSaveName(), _userFolderName);

            // A missing file yields an empty scene dictionary instead of null.
            SceneDatas = managerData?.SceneDatas ?? new DictionaryStringSceneData();
            RemoveTransientSceneData();

            // A null entry means no pickup file exists yet, which is not an error; text that is
            // present but malformed throws.
            string pickupJson = MMSaveLoadManagerMethodJson.GetGameSaveEntry(PickupSaveName);
            if (pickupJson != null)
            {
                PickupCollectionData pickupData = JsonUtility.FromJson<PickupCollectionData>(pickupJson);
                // JsonUtility fills absent fields with defaults, so the raw text is also checked
                // for both field names; for example {"version":1} alone is rejected.
                if (pickupData == null
                    || pickupData.version != 1
                    || pickupData.collectedIds == null
                    || !pickupJson.Contains("\"version\"")
                    || !pickupJson.Contains("\"collectedIds\""))
                    throw new InvalidOperationException("Unsupported or incomplete pickup collection data.");

                foreach (string pickupId in pickupData.collectedIds)
                {
                    // Empty ids are skipped.
                    if (!string.IsNullOrEmpty(pickupId))
                        _collectedPickupIds.Add(pickupId);
                }
            }

            // Ids found in scene data entries are merged into the same set after the file's own
            // ids.
            ImportLegacyPickups();
        }
        catch (Exception exception)
        {
            // Any failure here, including in the scene file load, blocks pickup restoration,
            // SaveToMemory and SaveFromMemoryToFile until a later load succeeds.
            _pickupDataValid = false;
            Debug.LogError($"[MMPersistanceManagerExtended] Pickup restoration blocked: {exception.Message}", this);
        }

        // Set even after a failure, so the file is not reread on every call.
        _sceneDataLoadedFromFile = true;
        MMPersistenceEvent.Trigger(MMPersistenceEventType.DataLoadedFromFileToMemory, PersistenceID);
    }

    /// <summary>
    /// Moves pickup state out of scene data: every entry whose JSON mentions isCollected is
    /// removed, and each collected one adds its key to the GUID set. Removals are gathered first
    /// and applied after the loops, because a dictionary cannot change while it is enumerated.
    /// </summary>
    private void ImportLegacyPickups()
    {
        var legacyObjects = new List<KeyValuePair<DictionaryStringString, string>>();
        var legacyCollectedIds = new List<string>();

        foreach (MMPersistenceSceneData sceneData in SceneDatas.Values)
        {
            if (sceneData?.ObjectDatas == null)
                continue;

            foreach (KeyValuePair<string, string> objectEntry in sceneData.ObjectDatas)
            {
                if (string.IsNullOrEmpty(objectEntry.Value) || !objectEntry.Value.Contains("\"isCollected\""))
                    continue;

                LegacyPickupData legacyPickup = JsonUtility.FromJson<LegacyPickupData>(objectEntry.Value);
                if (legacyPickup.isCollected)
                    legacyCollectedIds.Add(objectEntry.Key);
                legacyObjects.Add(new KeyValuePair<DictionaryStringString, string>(sceneData.ObjectDatas, objectEntry.Key));
            }
        }

        _collectedPickupIds.UnionWith(legacyCollectedIds); // Upgrade in memory only.
        foreach (KeyValuePair<DictionaryStringString, string> legacyObject in legacyObjects)
            legacyObject.Key.Remove(legacyObject.Value);

        if (legacyObjects.Count > 0)
        {
            // Write the pickup data and remove the legacy entries in the same commit.
            // Removing them from memory alone would leave duplicate data durable.
            _pickupSavePending = true;
            _persistenceSavePending = true;
            _commitRequested = true;
        }
    }

    /// <summary>
    /// Writes the whole GUID set as one file, and only while a pickup change is pending and the
    /// data is valid.
    /// </summary>
    private void SavePickupCollection()
    {
        if (!_pickupSavePending || !_pickupDataValid)
            return;

        SetUserNameFolder();

        MMSaveLoadManager.Save(
            new PickupCollectionData { collectedIds = _collectedPickupIds.ToList() },
            PickupSaveName,
            _userFolderName);
        _pickupSavePending = false;
    }
    public virtual void SavePersistentObject(IMMPersistent persistent)
    {
        if (IsTransientScene(SceneManager.GetActiveScene().name))
            return;

        if (persistent == null || !persistent.ShouldBeSaved())
            return;

        EnsureSceneDataLoaded();

        // Pickups never enter scene data; only a collected GUID newly added to the set requests a
        // save, so saving an uncollected or already recorded pickup requests nothing.
        if (persistent is PersistentItemPickerExtended pickup)
        {
            if (_pickupDataValid && pickup.IsCollected && !string.IsNullOrEmpty(pickup.GetGuid())
                && _collectedPickupIds.Add(pickup.GetGuid()))
            {
                _pickupSavePending = true;
                _commitRequested = true;
            }
            return;
        }

        ComputeCurrentSceneName();
        // The current scene's entry is created when missing, or given an object dictionary when it
        // has none.
        if (!SceneDatas.TryGetValue(_currentSceneName, out MMPersistenceSceneData sceneData) || sceneData == null)
        {
            sceneData = new MMPersistenceSceneData { ObjectDatas = new DictionaryStringString() };
        }
        else if (sceneData.ObjectDatas == null)
        {
            sceneData.ObjectDatas = new DictionaryStringString();
        }

        string guid = persistent.GetGuid();
        // An object without a GUID is dropped here, before anything is added to SceneDatas.
        if (string.IsNullOrEmpty(guid))
            return;

        string newJson = persistent.OnSave();

        if (sceneData.ObjectDatas.ContainsKey(guid))
            sceneData.ObjectDatas[guid] = newJson;
        else
            sceneData.ObjectDatas.Add(guid, newJson);

        // Storing the entry back covers a sceneData that was newly created above.
        if (SceneDatas.ContainsKey(_currentSceneName))
            SceneDatas[_currentSceneName] = sceneData;
        else
            SceneDatas.Add(_currentSceneName, sceneData);

        _persistenceSavePending = true;
        _commitRequested = true;
    }

    public virtual void RequestInventorySave(Inventory inventory)
    {
        if (inventory == null)
            return;

        EnsureSceneDataLoaded();
        // Each inventory is queued once, and SaveInventory waits for the next commit.
        if (!_pendingInventorySaves.Contains(inventory))
            _pendingInventorySaves.Add(inventory);
        _commitRequested = true;
    }

    protected virtual void LateUpdate()
    {
        // Commits run late in the frame, so several requests made in one frame end up in one
        // batched write.
        if (_commitRequested)
            CommitPendingSaves();
        FlushRequestedDiskWrite();
    }

    public void RequestDiskFlush()
    {
        CheckSaveContext();
        // Only marks the flush; PlayerPrefs.Save runs in the next LateUpdate.
        _diskFlushRequested = true;
    }

    private void FlushRequestedDiskWrite()
    {
        if (!_diskFlushRequested)
            return;

        _diskFlushRequested = false;
        PlayerPrefs.Save();
    }

    private void SavePendingInventories()
    {
        for (int i = 0; i < _pendingInventorySaves.Count; i++)
        {
            // Inventories destroyed since being queued are skipped.
            if (_pendingInventorySaves[i] != null)
                _pendingInventorySaves[i].SaveInventory();
        }
        _pendingInventorySaves.Clear();
    }

    /// <summary>
    /// Clears the request flag, then saves queued inventories and pickups and, when scene data
    /// changed, the full file, all in one batch; SaveFromMemoryToFile then finds the queue and
    /// pickup flag already cleared.
    /// </summary>
    protected virtual void CommitPendingSaves()
    {
        CheckSaveContext();
        if (!_commitRequested)
            return;

        _commitRequested = false;

        MMSaveLoadManagerMethodJson.BeginBatch();
        try
        {
            SavePendingInventories();
            SavePickupCollection();
            if (_persistenceSavePending)
                SaveFromMemoryToFile();
        }
        finally
        {
            MMSaveLoadManagerMethodJson.EndBatch();
        }
    }

    protected virtual void OnApplicationPause(bool paused)
    {
        if (!paused)
            return;

        // On pause, pending saves are committed and PlayerPrefs is flushed at once, replacing any
        // deferred flush.
        CommitPendingSaves();
        _diskFlushRequested = false;
        PlayerPrefs.Save();
    }

    protected virtual void OnApplicationQuit()
    {
        CommitPendingSaves();
        _diskFlushRequested = false;
        PlayerPrefs.Save();
    }

    protected override void OnDisable()
    {
        SceneManager.sceneLoaded -= HandleSceneLoaded;
        GameDataSaveLoaderController.OnLoadGame -= HandleSaveSelected;
        base.OnDisable();
        // Pending work is committed and any requested flush is carried out when the manager is
        // disabled.
        CommitPendingSaves();
        FlushRequestedDiskWrite();
    }
    public override string GetUserFolderName()
    {
        SetUserNameFolder();
        return _userFolderName;
    }

    /// <summary>
    /// Folder priority is the login asset's email, then the "UserEmail" PlayerPrefs value even if
    /// it is empty, then the base save folder name.
    /// </summary>
    protected virtual void SetUserNameFolder()
    {
        if (loginDataSO != null && !string.IsNullOrEmpty(loginDataSO.userEmail))
        {
            _userFolderName = loginDataSO.userEmail;
        }
        else if (PlayerPrefs.HasKey("UserEmail"))
        {
            _userFolderName = PlayerPrefs.GetString("UserEmail", string.Empty);
        }
        else
        {
            _userFolderName = _saveFolderName;
        }
    }

    protected virtual void EnsureSceneDataLoaded()
    {
        CheckSaveContext();
        if (_sceneDataLoadedFromFile)
            return;

        LoadFromFileToMemory();
    }

    private void CheckSaveContext()
    {
        // An absent key reads as an empty string; because the stored fields start null, the first
        // call always counts as a change and clears the cache.
        string userEmail = PlayerPrefs.GetString("UserEmail", string.Empty);
        string saveId = PlayerPrefs.GetString("saveId", string.Empty);

        if (!string.Equals(userEmail, _loadedUserEmail, StringComparison.Ordinal)
            || !string.Equals(saveId, _loadedSaveId, StringComparison.Ordinal))
        {
            ClearCachedState();
            _loadedUserEmail = userEmail;
            _loadedSaveId = saveId;
        }
    }

    /// <summary>
    /// Returns to the unloaded state, so the next EnsureSceneDataLoaded rereads the file for the
    /// current context.
    /// </summary>
    private void ClearCachedState()
    {
        SceneDatas = new DictionaryStringSceneData();
        _collectedPickupIds.Clear();
        _pendingInventorySaves.Clear();
        _sceneDataLoadedFromFile = false;
        _pickupDataValid = true;
        _pickupSavePending = false;
        _persistenceSavePending = false;
        _commitRequested = false;
        _diskFlushRequested = false;
    }

    public override void DeletePersistenceMemory()
    {
        ClearCachedState();
    }

    public override void DeletePersistenceFile()
    {
        // The pickup and scene entries are removed from the JSON save manager before the base
        // class deletes its file.
        MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(PickupSaveName);
        MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(DetermineSaveName());
        base.DeletePersistenceFile();
    }

    private static bool IsTransientScene(string sceneName)
    {
        // Compared ignoring case, so a scene name differing only in case is also transient.
        return string.Equals(sceneName, ChessSceneName, StringComparison.OrdinalIgnoreCase);
    }

    private void RemoveTransientSceneData()
    {
        if (SceneDatas == null)
            return;

        SceneDatas.Remove(ChessSceneName); // Remove stale entries from older builds.
    }
}
