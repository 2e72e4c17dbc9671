/*
 * An item picker whose collected state is saved and restored through an extended persistence
 * manager, keyed by an editor-generated ID. On Awake each saved picker claims its ID in a static
 * table, then either restores from the manager or hides itself and waits in a static set until
 * RestoreWaitingPickups or RestoreLoadedPickups succeeds. A pick is refused until state is
 * restored, and a successful pick marks the picker collected and asks the manager to save it and
 * its target inventory. Loot spawned through InstantiateTransientLoot is never saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

public class PersistentItemPickerExtended : ItemPickerExtended, IMMPersistent
{
    /// <summary>
    /// Pickers hidden until the manager can restore them.
    /// </summary>
    static readonly HashSet<PersistentItemPickerExtended> WaitingForPersistence = new HashSet<PersistentItemPickerExtended>();
    /// <summary>
    /// Maps each ID to the instance that claimed it; a second live claimant is rejected in Awake.
    /// </summary>
    static readonly Dictionary<string, PersistentItemPickerExtended> RuntimeIds = new Dictionary<string, PersistentItemPickerExtended>();
    /// <summary>
    /// Above zero only inside InstantiateTransientLoot, so pickers whose Awake runs during
    /// Instantiate skip saving. The finally block keeps the count balanced if Instantiate throws.
    /// </summary>
    static int _transientSpawnDepth;

    bool _waitingForPersistence;
    bool _pickInProgress;
    bool _invalidRuntimeId;

    [Header("ID")]
    [Tooltip("Optional suffix to add to the GUID, to make it more readable.")]
    public string UniqueIDSuffix;
    [MMReadOnly, SerializeField, Tooltip("The object's unique ID.")]
    protected string _guid;
    [MMInspectorButton("GenerateGuid")]
    public bool GenerateGuidButton;

    [Header("Save")]
    [Tooltip("Whether or not this object should be saved.")]
    public bool SaveActive = true;

    [Header("Debug")]
    [MMReadOnly, SerializeField]
    private bool isCollected = false;

    public bool IsCollected { get { return isCollected; } }

    [Serializable]
    struct PersistentItemPickerData
    {
        public bool isCollected;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntimeState()
    {
        WaitingForPersistence.Clear();
        RuntimeIds.Clear();
        _transientSpawnDepth = 0;
    }

    public static UnityEngine.GameObject InstantiateTransientLoot(UnityEngine.GameObject prefab, Vector3 position, Quaternion rotation)
    {
        _transientSpawnDepth++;
        try
        {
            var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var components = instance.GetComponentsInChildren<PersistentItemPickerExtended>(true);
            for (int i = 0; i < components.Length; i++)
            {
                // Also covers pickers that started inactive, whose Awake did not run during
                // Instantiate.
                components[i].SaveActive = false;
            }
            return instance;
        }
        finally
        {
            _transientSpawnDepth--;
        }
    }

    protected virtual void Awake()
    {
        if (_transientSpawnDepth > 0) SaveActive = false;

        if (!SaveActive) return;
        // An empty ID, or one held by another live instance, marks this picker invalid and
        // disables it, so it never restores or picks.
        if (string.IsNullOrEmpty(_guid) ||
            (RuntimeIds.TryGetValue(_guid, out var existing) && existing != null && existing != this))
        {
            _invalidRuntimeId = true;
            Debug.LogError($"[{nameof(PersistentItemPickerExtended)}] '{name}' has a missing or duplicate persistence ID. Fix its authored ID before shipping.", this);
            gameObject.SetActive(false);
            return;
        }
        RuntimeIds[_guid] = this;
        RestoreOrWait();
    }

    protected virtual void OnEnable()
    {
        if (SaveActive && !_invalidRuntimeId)
        {
            RestoreOrWait();
        }
    }

    protected virtual void OnDestroy()
    {
        WaitingForPersistence.Remove(this);
        if (!string.IsNullOrEmpty(_guid) &&
            RuntimeIds.TryGetValue(_guid, out var owner) && owner == this)
        {
            RuntimeIds.Remove(_guid);
        }
    }

    /// <summary>
    /// Restores only when the current manager is the extended type, active, and TryRestorePickup
    /// succeeds; otherwise the picker is hidden and queued.
    /// </summary>
    void RestoreOrWait()
    {
        var manager = MMPersistentSingleton<MMPersistenceManager>.Current as MMPersistanceManagerExtended;
        if (manager != null && manager.isActiveAndEnabled && manager.TryRestorePickup(this))
        {
            WaitingForPersistence.Remove(this);
            _waitingForPersistence = false;
            return;
        }

        _waitingForPersistence = true;
        WaitingForPersistence.Add(this);
        gameObject.SetActive(false);
    }

    public static void RestoreWaitingPickups(MMPersistanceManagerExtended manager)
    {
        if (WaitingForPersistence.Count == 0) return;
        // Iterates over a copy because the set is changed in the loop; destroyed pickers are
        // dropped, and restored ones reappear unless collected.
        foreach (var pickup in new List<PersistentItemPickerExtended>(WaitingForPersistence))
        {
            if (pickup == null) { WaitingForPersistence.Remove(pickup); continue; }
            if (manager.TryRestorePickup(pickup))
            {
                WaitingForPersistence.Remove(pickup);
                pickup._waitingForPersistence = false;
                if (!pickup.isCollected) pickup.gameObject.SetActive(true);
            }
        }
    }

    public static void RestoreLoadedPickups(MMPersistanceManagerExtended manager)
    {
        // Every registered, saved, non-waiting picker is restored again, which may queue more of
        // them; the queue is then drained.
        foreach (var pickup in new List<PersistentItemPickerExtended>(RuntimeIds.Values))
        {
            if (pickup != null && pickup.SaveActive && !pickup._waitingForPersistence)
            {
                pickup.RestoreOrWait();
            }
        }
        RestoreWaitingPickups(manager);
    }

    public void ApplyCollectedState(bool collected)
    {
        // The OR means loaded data can never mark a picker uncollected once it has been collected.
        isCollected |= collected;
        if (isCollected)
        {
            gameObject.SetActive(false);
        }
    }

    protected virtual void OnValidate()
    {
        if (!Application.isPlaying)
        {
            ValidateGuid();
        }
    }

    public override void Pick(string targetInventoryName, string playerID = "Player1")
    {
        // The in-progress flag blocks re-entry from base.Pick. Saved pickers also need a fresh
        // restore that leaves them uncollected; otherwise they are hidden and queued instead.
        if (isCollected || _pickInProgress || _invalidRuntimeId || _waitingForPersistence) return;
        if (SaveActive)
        {
            var preManager = MMPersistentSingleton<MMPersistenceManager>.Current as MMPersistanceManagerExtended;
            if (preManager == null || !preManager.isActiveAndEnabled || !preManager.TryRestorePickup(this) || isCollected)
            {
                RestoreOrWait();
                return;
            }
        }
        _pickInProgress = true;
        try { base.Pick(targetInventoryName, playerID); }
        finally { _pickInProgress = false; }
    }

    protected override void PickSuccess()
    {
        base.PickSuccess();
        // State is marked and saved only on the first success.
        if (isCollected) return;
        isCollected = true;
        PersistCollectedState();
    }

    void PersistCollectedState()
    {
        // Without an extended manager, only the target inventory is saved, directly.
        var manager = MMPersistentSingleton<MMPersistenceManager>.Current as MMPersistanceManagerExtended;
        if (manager != null)
        {
            if (_targetInventory != null)
                manager.RequestInventorySave(_targetInventory);
            manager.SavePersistentObject(this);
            return;
        }

        if (_targetInventory != null)
            _targetInventory.SaveInventory();
    }

    public virtual string GetGuid()
    {
        return _guid;
    }

    public virtual void SetGuid(string newGUID)
    {
        _guid = newGUID;
    }

    public virtual string OnSave()
    {
        PersistentItemPickerData data = new PersistentItemPickerData();
        data.isCollected = isCollected;
        return JsonUtility.ToJson(data);
    }

    public virtual void OnLoad(string data)
    {
        // Empty data is ignored, and parse errors are logged with the state left unchanged.
        if (string.IsNullOrEmpty(data)) return;

        try
        {
            PersistentItemPickerData pickerData = JsonUtility.FromJson<PersistentItemPickerData>(data);
            ApplyCollectedState(pickerData.isCollected);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[{nameof(PersistentItemPickerExtended)}] Failed to load save data for '{name}': {exception.Message}", this);
            return;
        }

        if (isCollected)
        {
            gameObject.SetActive(false);
        }
    }

    public virtual bool ShouldBeSaved()
    {
        return SaveActive;
    }

    /// <summary>
    /// In play mode the existing ID is returned unchanged. In the editor the ID is scene name,
    /// object name, a new GUID and the optional suffix, joined by hyphens.
    /// </summary>
    public virtual string GenerateGuid()
    {
        if (Application.isPlaying)
        {
            return _guid;
        }

        var generated = Guid.NewGuid().ToString();
        string guid = gameObject.scene.name + "-" + gameObject.name + "-" + generated;
        if (!string.IsNullOrEmpty(UniqueIDSuffix))
            guid = guid + "-" + UniqueIDSuffix;

        SetGuid(guid);
        return guid;
    }

    public virtual bool GuidIsUnique(string guid)
    {
        // Includes inactive objects but only those in a valid scene, so prefab assets are skipped;
        // unique means exactly one match.
        int occurences = Resources.FindObjectsOfTypeAll<PersistentItemPickerExtended>()
            .Where(item => item != null && item.gameObject.scene.IsValid())
            .Count(item => item.GetGuid() == guid);
        return occurences == 1;
    }

    public virtual void ValidateGuid()
    {
        if (Application.isPlaying) return;

        // Objects outside a valid scene, such as prefab assets, keep no ID, so each placed
        // instance generates its own.
        if (!gameObject.scene.IsValid())
        {
            _guid = string.Empty;
            return;
        }

        int tries = 0;
        // Regenerates up to 1000 times until the ID is non-empty and unique.
        while ((string.IsNullOrEmpty(_guid) || !GuidIsUnique(_guid)) && tries < 1000)
        {
            GenerateGuid();
            tries++;
        }

        if (tries == 1000)
        {
            Debug.LogWarning(string.Format("{0} couldn't generate a unique GUID after {1} tries, you should probably change its UniqueIDSuffix.", gameObject.name, 1000), this);
        }
    }
}
