using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Single source of truth for "is a boss fight active?" used by the music
/// switching logic. Deliberately separate from the elevator permanent
/// deactivation system, since both end up disabling boss objects but mean
/// very different things.
/// </summary>
public static class BossBattleActivity
{
    // Source asset names survive Unity clone normalization.
    private static readonly string[] BossPrefabInstanceNames =
    {
        "FirstBoss",
        "OrcBoss",
        "OrcBossRevenge",
        "OrcBossAvenger",
        "TaidaBoss",
        "Taida"
    };

    private static readonly List<RegisteredBoss> RegisteredBosses = new List<RegisteredBoss>();
    private static bool _sceneHooksRegistered;
    private static bool _cacheDirty = true;
    private static int _lastRefreshFrame = -1;

    /// <summary>
    /// Cached boss pair; either reference can become destroyed and is pruned on read.
    /// </summary>
    private sealed class RegisteredBoss
    {
        public Health Health;
        public AIBrain Brain;
    }

    /// <summary>
    /// Runs before scene load so static state does not survive a play session when domain reload is
    /// off; removing before adding keeps one subscription per handler.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState()
    {
        RegisteredBosses.Clear();
        _cacheDirty = true;
        _lastRefreshFrame = -1;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        _sceneHooksRegistered = true;
    }

    /// <summary>
    /// True if any currently active boss GameObject's AIBrain is actively
    /// driving a fight (brain active, health positive, and the boss has
    /// already transitioned out of its first, idle state).
    ///
    /// The first-state guard keeps a boss that is still parked in its initial
    /// state with positive health from counting as an active encounter.
    /// </summary>
    public static bool IsAnyBossEngaged()
    {
        EnsureSceneHooks();
        if (_cacheDirty)
        {
            RefreshBossCache();
        }

        // Walks backwards so RemoveAt does not skip entries.
        for (int i = RegisteredBosses.Count - 1; i >= 0; i--)
        {
            RegisteredBoss boss = RegisteredBosses[i];
            // Unity's null check also catches destroyed objects, so bosses gone since the last
            // refresh drop out here.
            if (boss == null || boss.Health == null || boss.Brain == null)
            {
                RegisteredBosses.RemoveAt(i);
                continue;
            }
            if (IsEngaged(boss.Health, boss.Brain))
            {
                return true;
            }
        }
        // Bosses spawned after the last scan are picked up by rescanning, at most once per frame.
        if (_lastRefreshFrame != Time.frameCount)
        {
            RefreshBossCache();
            return IsAnyBossEngaged();
        }
        return false;
    }

    /// <summary>
    /// True if this part belongs to an active boss GameObject whose boss
    /// health still has life. Health and brain are looked up on the part and
    /// its parents first, then on its children.
    /// </summary>
    public static bool IsEngaged(Component bossPart)
    {
        if (bossPart == null || !bossPart.gameObject.activeInHierarchy)
        {
            return false;
        }

        // Parents are searched before children, so a Health on an ancestor wins over one below the
        // part.
        Health health = bossPart.GetComponentInParent<Health>();
        if (health == null)
        {
            health = bossPart.GetComponentInChildren<Health>();
        }

        // A dead boss returns false before the brain is looked up.
        if (health != null && health.CurrentHealth <= 0f)
        {
            return false;
        }

        AIBrain brain = bossPart.GetComponentInParent<AIBrain>();
        if (brain == null)
        {
            brain = bossPart.GetComponentInChildren<AIBrain>();
        }

        return IsEngaged(health, brain);
    }

    private static bool IsEngaged(Health health, AIBrain brain)
    {
        if (health == null || brain == null || !health.gameObject.activeInHierarchy || health.CurrentHealth <= 0f)
        {
            return false;
        }

        return HasLeftInitialState(brain);
    }

    /// <summary>True only once the brain has moved past its first listed state.</summary>
    public static bool HasLeftInitialState(AIBrain brain)
    {
        if (brain == null || !brain.isActiveAndEnabled || !brain.BrainActive)
        {
            return false;
        }

        if (brain.States == null || brain.States.Count == 0 || brain.CurrentState == null)
        {
            return false;
        }

        // Compares by reference with the first state in the list, not by state name.
        return brain.CurrentState != brain.States[0];
    }

    private static void EnsureSceneHooks()
    {
        if (_sceneHooksRegistered)
        {
            return;
        }
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        _sceneHooksRegistered = true;
        // A fresh subscription may have missed loads, so the cache is rebuilt on next query.
        _cacheDirty = true;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => _cacheDirty = true;
    private static void OnSceneUnloaded(Scene scene) => _cacheDirty = true;

    /// <summary>
    /// Full scene scan; runs when the cache is dirty, or at most once per frame when no cached boss is engaged.
    /// </summary>
    private static void RefreshBossCache()
    {
        RegisteredBosses.Clear();
        _cacheDirty = false;
        _lastRefreshFrame = Time.frameCount;

        // Inactive objects are included so bosses disabled at scan time still get cached and can
        // become engaged later.
        Health[] healths = Object.FindObjectsByType<Health>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None
        );
        // A boss with several Health components is registered once, through the first Health found
        // for its brain.
        HashSet<AIBrain> registeredBrains = new HashSet<AIBrain>();

        for (int i = 0; i < healths.Length; i++)
        {
            Health health = healths[i];
            if (health == null || !IsBossInstance(health.transform))
            {
                continue;
            }

            AIBrain brain = health.GetComponentInParent<AIBrain>();
            if (brain == null)
            {
                // true includes inactive children, matching the inactive-inclusive scan.
                brain = health.GetComponentInChildren<AIBrain>(true);
            }
            if (brain == null || !registeredBrains.Add(brain))
            {
                continue;
            }

            RegisteredBosses.Add(new RegisteredBoss
            {
                Health = health,
                Brain = brain
            });
        }
    }

    public static bool IsBossInstance(Component component)
    {
        return component != null && IsBossInstance(component.transform);
    }

    /// <summary>
    /// Any ancestor with a boss name marks the whole subtree as part of that boss.
    /// </summary>
    private static bool IsBossInstance(Transform transform)
    {
        while (transform != null)
        {
            string normalized = SanitizeCloneName(transform.name);
            for (int i = 0; i < BossPrefabInstanceNames.Length; i++)
            {
                if (normalized == BossPrefabInstanceNames[i])
                {
                    return true;
                }
            }
            transform = transform.parent;
        }
        return false;
    }

    private static string SanitizeCloneName(string objectName)
    {
        if (string.IsNullOrEmpty(objectName))
        {
            return string.Empty;
        }
        if (!objectName.EndsWith("(Clone)"))
        {
            return objectName;
        }
        // Strips a trailing "(Clone)" and spaces, so "OrcBoss (Clone)" matches "OrcBoss". Only one
        // suffix is removed.
        return objectName.Substring(0, objectName.Length - "(Clone)".Length).TrimEnd();
    }
}
