/*
 * Shows or hides pre-placed child objects of this component according to task completion on a
 * bound FarmUpgradeManager, which is either assigned directly or found in the same scene by
 * property id. Entries are hidden in Awake and when the component is disabled, and LateUpdate
 * re-evaluates them each frame through Refresh. An entry toggles only when it is a proper child
 * that does not overlap the manager. It shows only when its binding is unambiguous, the property
 * is owned and its task is completed, and hiding waits while a conversation is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Activates inactive children whose tasks are completed; one task may enable 0..N inhabitants.
/// </summary>
[DisallowMultipleComponent]
public sealed class PropertyTaskPopulation : MonoBehaviour
{
    /// <summary>
    /// One inhabitant: an id unique within the list, the task that unlocks it and the child object
    /// it toggles.
    /// </summary>
    [Serializable]
    public sealed class Entry
    {
        [Tooltip("Stable identifier for this inhabitant within the property.")]
        public string spawnId;
        public FarmTaskSO task;
        [Tooltip("Preauthored child of this component; initially inactive in the scene.")]
        public GameObject instance;
    }

    [SerializeField] private FarmUpgradeManager farmUpgradeManager;
    [Tooltip("Stable property ID used to resolve a unique manager in this scene when no direct reference is assigned.")]
    [SerializeField] private string propertyId;
    [SerializeField] private List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Earliest real time for the next scene search while no manager is bound, which limits
    /// ResolveManager to about one search per second.
    /// </summary>
    private float nextResolveTime;

    private void Awake()
    {
        HideEntries();
        ResolveManager();
    }

    private void OnEnable()
    {
        ResolveManager();
    }

    private void OnDisable()
    {
        HideEntries();
    }

    private void LateUpdate()
    {
        Refresh();
    }


    /// <summary>
    /// Binds aligned manager, inhabitants, and internal binding IDs as one atomic unit.
    /// Switching managers hides every entry that was enabled by the previous manager.
    /// </summary>
    public void Configure(FarmUpgradeManager manager, List<Entry> populationEntries)
    {
        // The first hide clears the previous entries. The second clears any new entries that start
        // out visible.
        HideEntries();
        farmUpgradeManager = manager;
        propertyId = manager != null && manager.Settings != null ? manager.Settings.propertyId : null;
        // The list is copied, so later changes to the caller's list don't affect this component.
        entries = populationEntries != null ? new List<Entry>(populationEntries) : new List<Entry>();
        HideEntries();
        if (isActiveAndEnabled) Refresh();
    }

    /// <summary>
    /// Works like the manager overload but binds by id and tries to resolve the manager at once.
    /// </summary>
    public void Configure(string stablePropertyId, List<Entry> populationEntries)
    {
        HideEntries();
        farmUpgradeManager = null;
        propertyId = stablePropertyId;
        entries = populationEntries != null ? new List<Entry>(populationEntries) : new List<Entry>();
        HideEntries();
        ResolveManager();
        if (isActiveAndEnabled) Refresh();
    }

    private void ResolveManager()
    {
        // A search runs only when no manager is bound and the id is not blank, and only in a
        // valid, loaded scene.
        if (farmUpgradeManager != null || string.IsNullOrWhiteSpace(propertyId)) return;
        Scene scene = gameObject.scene;
        if (!scene.IsValid() || !scene.isLoaded) return;
        FarmUpgradeManager match = null;
        foreach (GameObject root in scene.GetRootGameObjects())
        foreach (FarmUpgradeManager candidate in root.GetComponentsInChildren<FarmUpgradeManager>(true))
        {
            if (candidate.Settings == null || !string.Equals(candidate.Settings.propertyId, propertyId,
                StringComparison.Ordinal)) continue;
            // A second match makes the id ambiguous, so the manager stays unbound and the search
            // is retried after one second.
            if (match != null) { nextResolveTime = Time.realtimeSinceStartup + 1f; return; }
            match = candidate;
        }
        farmUpgradeManager = match;
        nextResolveTime = Time.realtimeSinceStartup + 1f;
    }

    /// <summary>
    /// Entries that cannot be toggled are skipped. An entry shows only when its binding is valid,
    /// the property is owned and its task state is Completed.
    /// </summary>
    public void Refresh()
    {
        if (!isActiveAndEnabled || entries == null) return;
        if (farmUpgradeManager == null && Time.realtimeSinceStartup >= nextResolveTime) ResolveManager();
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (!CanToggle(entry)) continue;
            bool shouldBeActive = IsValidBinding(i) &&
                                  farmUpgradeManager.IsOwned &&
                                  farmUpgradeManager.GetTaskState(entry.task) == FarmTaskState.Completed;
            if (entry.instance.activeSelf == shouldBeActive) continue;
            // Showing always applies, but hiding waits while a conversation is active and is
            // retried on a later frame.
            if (shouldBeActive ||
                !ConversationRuntimeGuard.HasInstance ||
                !ConversationRuntimeGuard.Instance.IsConversationActive)
                SetPopulationActive(entry.instance, shouldBeActive);
        }
    }

    /// <summary>
    /// Rejects an entry whose spawnId or task is blank or whose task is missing from the manager's
    /// task list. It also rejects an entry that shares or nests an object with another entry,
    /// repeats another entry's spawnId (trimmed, case ignored) or uses a different task asset with
    /// the same taskId.
    /// </summary>
    private bool IsValidBinding(int index)
    {
        Entry entry = entries[index];
        if (farmUpgradeManager == null || farmUpgradeManager.Settings == null ||
            string.IsNullOrWhiteSpace(farmUpgradeManager.Settings.propertyId) ||
            string.IsNullOrWhiteSpace(entry.spawnId) ||
            entry.task == null || string.IsNullOrWhiteSpace(entry.task.taskId) ||
            farmUpgradeManager.Settings.allTasks == null ||
            !farmUpgradeManager.Settings.allTasks.Contains(entry.task)) return false;
        for (int other = 0; other < entries.Count; other++)
        {
            if (other == index || entries[other] == null) continue;
            Entry peer = entries[other];
            if (peer.instance != null && (peer.instance == entry.instance ||
                peer.instance.transform.IsChildOf(entry.instance.transform) ||
                entry.instance.transform.IsChildOf(peer.instance.transform))) return false;
            if (!string.IsNullOrWhiteSpace(peer.spawnId) &&
                string.Equals(peer.spawnId.Trim(), entry.spawnId.Trim(),
                StringComparison.OrdinalIgnoreCase)) return false;
            if (peer.task != null && peer.task != entry.task && peer.task.taskId == entry.task.taskId)
                return false;
        }
        // The taskId must also occur exactly once in the task list, so duplicate ids in the
        // settings disable the entry.
        int taskMatches = 0;
        foreach (FarmTaskSO task in farmUpgradeManager.Settings.allTasks)
            if (task != null && task.taskId == entry.task.taskId) taskMatches++;
        return taskMatches == 1;
    }

    /// <summary>
    /// Allowed targets are descendants of this object other than itself that contain no
    /// FarmUpgradeManager. The target also may not be the bound manager or one of its ancestors, so
    /// toggling it can't deactivate the manager.
    /// </summary>
    private bool CanToggle(Entry entry)
    {
        if (entry == null || entry.instance == null || entry.instance == gameObject) return false;
        Transform target = entry.instance.transform;
        return target.IsChildOf(transform) &&
               entry.instance.GetComponentInChildren<FarmUpgradeManager>(true) == null &&
               (farmUpgradeManager == null ||
                (target != farmUpgradeManager.transform &&
                 !farmUpgradeManager.transform.IsChildOf(target)));
    }

    private static void SetPopulationActive(GameObject target, bool active)
    {
        // Before hiding, each EnvironmentDetail under the target has its manual subtitle hidden
        // through the conversation guard.
        if (!active && ConversationRuntimeGuard.HasInstance)
        {
            ConversationRuntimeGuard guard = ConversationRuntimeGuard.Instance;
            foreach (EnvironmentDetail detail in target.GetComponentsInChildren<EnvironmentDetail>(true))
                guard.HideManualSubtitle(detail);
        }
        WorldObjectActivation.SetActive(target, active);
    }

    /// <summary>
    /// Turns off every entry that can be toggled, whatever its task state, even during a
    /// conversation.
    /// </summary>
    private void HideEntries()
    {
        if (entries == null) return;
        foreach (Entry entry in entries)
            if (CanToggle(entry) && entry.instance.activeSelf) SetPopulationActive(entry.instance, false);
    }
}
