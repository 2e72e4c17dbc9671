using System;
using System.Collections;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The scene load in progress for a world-travel trip or a safe-position recovery: the loaded
/// scene skips its saved player position and cutscenes, and the players are moved to the entry
/// point once they have spawned.
/// </summary>
public static class WorldTravelRuntime
{
    private const string PointOfEntryPrefix = "PointOfEntry";
    private const float PlayerSpawnTimeoutSeconds = 5f;

    private static string _sceneName;
    private static string _entryPointName;
    private static Character.FacingDirections _facing;
    private static bool _isTravelLoad;
    private static string _suppressedPositionScene;
    private static WorldTravelRuntimeRunner _runner;

    public static WorldTravelMode ActiveTravelMode { get; private set; }

    public static bool IsTravelLoadActiveForScene(string sceneName)
    {
        return _isTravelLoad && SameScene(_sceneName, sceneName);
    }

    public static bool ShouldSuppressSavedPlayerPositionForScene(string sceneName)
    {
        return SameScene(_suppressedPositionScene, sceneName);
    }

    public static void CompleteSavedPlayerPositionSuppression(string sceneName)
    {
        if (SameScene(_suppressedPositionScene, sceneName))
        {
            _suppressedPositionScene = null;
        }
    }

    /// <summary>
    /// Arms the next load of sceneName to place the players at its point of entry with this index
    /// (a transform named PointOfEntry + index) instead of their saved position.
    /// </summary>
    public static bool BeginSafePositionRecoveryLoad(string sceneName, int pointOfEntryIndex, Character.FacingDirections facingDirection)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || pointOfEntryIndex < 0)
        {
            return false;
        }

        Arm(sceneName, PointOfEntryPrefix + pointOfEntryIndex, facingDirection, false, ActiveTravelMode);
        return true;
    }

    public static void BeginTravelLoad(WorldTravelDestination destination)
    {
        if (destination != null)
        {
            Arm(destination.sceneName, destination.entryPointName, destination.facingDirection, true, destination.travelMode);
        }
    }

    /// <summary>
    /// Drops any armed load, for example when the session returns to the login scene.
    /// </summary>
    public static void Clear()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        _sceneName = _entryPointName = _suppressedPositionScene = null;
        _isTravelLoad = false;
        ActiveTravelMode = WorldTravelMode.Train;
    }

    private static void Arm(string sceneName, string entryPointName, Character.FacingDirections facing, bool isTravelLoad, WorldTravelMode mode)
    {
        _sceneName = sceneName;
        _entryPointName = entryPointName;
        _facing = facing;
        _isTravelLoad = isTravelLoad;
        _suppressedPositionScene = sceneName;
        ActiveTravelMode = mode;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>
    /// Other scenes, such as loading screens, leave the armed load waiting.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!SameScene(_sceneName, scene.name))
        {
            return;
        }

        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (_runner == null)
        {
            GameObject runnerObject = new GameObject(nameof(WorldTravelRuntime));
            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            _runner = runnerObject.AddComponent<WorldTravelRuntimeRunner>();
        }

        _runner.StartCoroutine(PlacePlayersAtEntryPoint(scene.name));
    }

    /// <summary>
    /// Waits for the LevelManager to spawn the players, then moves them a frame later so the
    /// spawn's own placement is overridden. The travel load ends here.
    /// </summary>
    private static IEnumerator PlacePlayersAtEntryPoint(string sceneName)
    {
        float waited = 0f;
        while (!HasPlayers() && waited < PlayerSpawnTimeoutSeconds)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }

        yield return null;
        Transform entryPoint = FindSceneTransform(sceneName, _entryPointName);
        if (entryPoint == null)
        {
            Debug.LogWarning($"[WorldTravelRuntime] Entry point '{_entryPointName}' was not found in '{sceneName}'; players keep their spawn position.");
        }
        else if (HasPlayers())
        {
            foreach (Character player in LevelManager.Instance.Players)
            {
                if (player == null) continue;
                player.RespawnAt(entryPoint, _facing);
                TopDownEngineEvent.Trigger(TopDownEngineEventTypes.SpawnComplete, player);
            }

            Room.RefreshActiveRoom(entryPoint.position);
        }

        yield return null;
        if (SameScene(_sceneName, sceneName))
        {
            _isTravelLoad = false;
            _sceneName = null;
        }
    }

    private static bool HasPlayers()
    {
        return LevelManager.HasInstance && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0;
    }

    private static Transform FindSceneTransform(string sceneName, string transformName)
    {
        if (string.IsNullOrEmpty(transformName))
        {
            return null;
        }

        foreach (Transform candidate in UnityEngine.Object.FindObjectsOfType<Transform>(true))
        {
            if (candidate != null && SameScene(candidate.gameObject.scene.name, sceneName)
                && string.Equals(candidate.name, transformName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    private static bool SameScene(string a, string b)
    {
        return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Persistent host for the arrival coroutine, which outlives the scene that started the trip.
/// </summary>
public sealed class WorldTravelRuntimeRunner : MonoBehaviour
{
}
