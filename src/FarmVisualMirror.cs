/*
 * Puts the scene objects driven by farm tasks back to their authored active state, then applies
 * the world effect of every task id that the saved farm state lists as completed. Awake records
 * each listed object's own active flag before any effect runs. RefreshVisualState resets objects
 * to those recorded flags, resolves each completed id to a task in farmSettings.allTasks, and
 * resolves each task to its effect entry, which enables one list of objects and disables another.
 * A refresh runs on enable and on a "Load" game event, each behind its own flag. Because every
 * refresh starts from the reset, running it again gives the same result, and an effect whose task
 * is no longer completed is undone.
 */
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Scene-side mirror for farm visuals after completed tasks.
/// </summary>
public class FarmVisualMirror : MonoBehaviour, MMEventListener<MMGameEvent>
{
    [Header("Saved Property")]
    [SerializeField] private FarmSettingsSO farmSettings;

    [Header("Local World Effects")]
    [Tooltip("Assign this scene or prefab instance's local visual objects. Do not reference objects from another scene.")]
    [SerializeField] private List<FarmTaskWorldEffect> taskWorldEffects = new List<FarmTaskWorldEffect>();

    [Header("Refresh")]
    [SerializeField] private bool refreshOnEnable = true;
    [SerializeField] private bool refreshOnLoadEvent = true;

    /// <summary>
    /// The first recorded value for an object is kept, because later caching skips keys that are
    /// already present. A refresh after effects have run therefore never records a changed state as
    /// the authored one.
    /// </summary>
    private readonly Dictionary<GameObject, bool> _authoredActiveStates = new Dictionary<GameObject, bool>();

    private void Awake()
    {
        // This runs before OnEnable's first refresh, so the cache holds the flags as authored,
        // before any effect has changed them.
        CacheAuthoredActiveStates();
    }

    private void OnEnable()
    {
        this.MMEventStartListening<MMGameEvent>();
        if (refreshOnEnable)
        {
            RefreshVisualState();
        }
    }

    private void OnDisable()
    {
        this.MMEventStopListening<MMGameEvent>();
    }

    public void RefreshVisualState()
    {
        // Objects added to the effect lists since the last call get a cached flag here. Flags
        // cached earlier are left as they were.
        CacheAuthoredActiveStates();
        // The reset happens before any early return, so a missing farmSettings, storage or save
        // leaves every listed object at its authored state.
        ResetToAuthoredState();

        if (farmSettings == null)
        {
            return;
        }

        PropertiesStorage storage = PropertiesStorage.GetOrCreate();
        if (storage == null)
        {
            return;
        }

        FarmDataSave state = storage.GetState(farmSettings);
        if (state == null || state.completedTaskIds == null)
        {
            return;
        }

        // Effects are applied in list order. When two completed tasks touch the same object, the
        // later id wins.
        for (int i = 0; i < state.completedTaskIds.Count; i++)
        {
            // An id with no matching task gives null, and FindWorldEffect then returns null, so
            // the id changes nothing.
            FarmTaskSO task = FindTaskById(state.completedTaskIds[i]);
            ApplyWorldEffect(task);
        }
    }

    public void OnMMEvent(MMGameEvent eventType)
    {
        // The event name must match "Load" exactly, including case.
        if (!refreshOnLoadEvent || eventType.EventName != "Load")
        {
            return;
        }

        RefreshVisualState();
    }

    private void CacheAuthoredActiveStates()
    {
        if (taskWorldEffects == null)
        {
            return;
        }

        for (int i = 0; i < taskWorldEffects.Count; i++)
        {
            FarmTaskWorldEffect effect = taskWorldEffects[i];
            if (effect == null)
            {
                continue;
            }

            CacheActiveStates(effect.objectsToEnable);
            // Disables run after enables in ApplyWorldEffect, so an object listed under both ends
            // up inactive.
            CacheActiveStates(effect.objectsToDisable);
        }
    }

    private void CacheActiveStates(List<GameObject> objects)
    {
        if (objects == null)
        {
            return;
        }

        for (int i = 0; i < objects.Count; i++)
        {
            GameObject target = objects[i];
            // Null entries are skipped. An object that appears in several lists or effects is
            // recorded once.
            if (target != null && !_authoredActiveStates.ContainsKey(target))
            {
                _authoredActiveStates.Add(target, target.activeSelf);
            }
        }
    }

    private void ResetToAuthoredState()
    {
        foreach (KeyValuePair<GameObject, bool> pair in _authoredActiveStates)
        {
            WorldObjectActivation.SetActive(pair.Key, pair.Value);
        }
    }

    private FarmTaskSO FindTaskById(string taskId)
    {
        if (farmSettings == null || farmSettings.allTasks == null || string.IsNullOrEmpty(taskId))
        {
            return null;
        }

        for (int i = 0; i < farmSettings.allTasks.Count; i++)
        {
            FarmTaskSO task = farmSettings.allTasks[i];
            // The first task whose id matches with ordinal equality is returned, so a duplicate id
            // later in allTasks is never reached.
            if (task != null && task.taskId == taskId)
            {
                return task;
            }
        }

        return null;
    }

    private void ApplyWorldEffect(FarmTaskSO task)
    {
        FarmTaskWorldEffect effect = FindWorldEffect(task);
        if (effect == null)
        {
            return;
        }

        SetObjectsActive(effect.objectsToEnable, true);
        SetObjectsActive(effect.objectsToDisable, false);
    }

    private FarmTaskWorldEffect FindWorldEffect(FarmTaskSO task)
    {
        if (task == null || taskWorldEffects == null)
        {
            return null;
        }

        for (int i = 0; i < taskWorldEffects.Count; i++)
        {
            FarmTaskWorldEffect effect = taskWorldEffects[i];
            // Tasks are matched by reference and the first entry wins, so a second effect entry
            // for the same task is never applied.
            if (effect != null && effect.task == task)
            {
                return effect;
            }
        }

        return null;
    }

    private static void SetObjectsActive(List<GameObject> objects, bool active)
    {
        if (objects == null)
        {
            return;
        }

        for (int i = 0; i < objects.Count; i++)
        {
            WorldObjectActivation.SetActive(objects[i], active);
        }
    }
}
