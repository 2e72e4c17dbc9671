/*
 * Keeps world-travel progress as one JSON entry in the game save and answers travel questions from
 * it. Every query calls Load afresh, and every change loads, edits and saves. Nothing is cached
 * between calls, so the last Save wins. Load reads the save manager's entry, then the same key in
 * the loaded save data, and gives an empty state when both are blank. The train and Earth Empire
 * milestones also follow from level numbers parsed out of scene names, so they can hold before
 * their flags were ever saved.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Serialized with JsonUtility; AddScene keeps the scene lists free of duplicates, and scene names
/// in them are compared ignoring case.
/// </summary>
[Serializable]
public sealed class WorldTravelState
{
    public int highestReachedGameplayLevel;
    public bool trainDiscovered;
    public bool earthEmpireReached;
    public List<string> dragonUnlockedScenes = new List<string>();
    public List<string> trainReturnsBeforeEarthEmpire = new List<string>();
    public List<string> trainReturnsAfterEarthEmpire = new List<string>();
}

/// <summary>
/// Travel progress kept as the "WorldTravelState" entry of the user's game save: furthest level
/// reached, train and Earth Empire milestones, dragon landings and train returns per scene.
/// </summary>
public static class WorldTravelStateStore
{
    private const string GameSaveKey = "WorldTravelState";
    private const string GameplayLevelScenePrefix = "GarsaTo_Dev_Level";
    // The train opens once a second level has been reached; Level 3 is the Earth Empire.
    private const int TrainDiscoveryLevel = 2;
    private const int EarthEmpireLevel = 3;

    public static WorldTravelState Load()
    {
        string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
        if (string.IsNullOrWhiteSpace(json))
        {
            json = ReadFromLoadedDataMirror();
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            return new WorldTravelState();
        }

        try
        {
            return JsonUtility.FromJson<WorldTravelState>(json) ?? new WorldTravelState();
        }
        catch (Exception exception)
        {
            // Malformed JSON yields an empty state, and the next change written through Save
            // replaces the stored entry with it.
            Debug.LogWarning("[WorldTravel] Unable to load saved state: " + exception.Message);
            return new WorldTravelState();
        }
    }

    /// <summary>
    /// The saved value, raised by the level of the active scene and of the loaded save's scene.
    /// </summary>
    public static int GetHighestReachedGameplayLevel(WorldTravelState state)
    {
        int level = state != null ? state.highestReachedGameplayLevel : 0;
        // Example: a saved 1, an active scene GarsaTo_Dev_Level3 and a loaded save in Level2 give
        // 3.
        level = Mathf.Max(level, GetGameplayLevel(SceneManager.GetActiveScene().name));
        return Mathf.Max(level, GetGameplayLevel(GameDataSaveLoaderController.currentLoadedData?.scene));
    }

    public static void RecordTravel(WorldTravelDestination destination, string fromScene)
    {
        if (destination == null)
        {
            return;
        }

        WorldTravelState state = Load();
        // Taken before the level update below, so the trip that first reaches the Earth Empire is
        // filed as a return before it. Travelling by train from Level2 to Level3 with an empty
        // state adds Level3 to trainReturnsBeforeEarthEmpire, then sets earthEmpireReached.
        bool earthReachedBefore = HasReachedEarthEmpire(state);
        state.highestReachedGameplayLevel = Mathf.Max(GetHighestReachedGameplayLevel(state),
            Mathf.Max(GetGameplayLevel(fromScene), GetGameplayLevel(destination.sceneName)));
        if (destination.travelMode == WorldTravelMode.Train)
        {
            state.trainDiscovered = true;
            AddScene(earthReachedBefore ? state.trainReturnsAfterEarthEmpire : state.trainReturnsBeforeEarthEmpire, destination.sceneName);
        }

        // Reaching level 3 or beyond by any mode sets the flag, not only a trip to the Earth
        // Empire id.
        if (destination.destinationId == WorldTravelDestinationIds.EarthEmpire || state.highestReachedGameplayLevel >= EarthEmpireLevel)
        {
            state.earthEmpireReached = true;
        }

        Save(state);
    }

    public static void MarkDragonDestinationUnlocked(string sceneName)
    {
        WorldTravelState state = Load();
        // Duplicates and empty names change nothing, so no save is written for them.
        if (AddScene(state.dragonUnlockedScenes, sceneName))
        {
            Save(state);
        }
    }

    public static bool IsDragonDestinationUnlocked(string sceneName)
    {
        return ContainsScene(Load().dragonUnlockedScenes, sceneName);
    }

    public static bool IsTrainDiscovered()
    {
        WorldTravelState state = Load();
        // Reaching level 2 counts as discovery even when no train trip was ever recorded.
        return state.trainDiscovered || GetHighestReachedGameplayLevel(state) >= TrainDiscoveryLevel;
    }

    public static bool HasReachedEarthEmpire()
    {
        return HasReachedEarthEmpire(Load());
    }

    public static bool HasReturnedByTrainToSceneBeforeReachingEarthEmpire(string sceneName)
    {
        return ContainsScene(Load().trainReturnsBeforeEarthEmpire, sceneName);
    }

    public static bool HasReturnedByTrainToSceneAfterReachingEarthEmpire(string sceneName)
    {
        return ContainsScene(Load().trainReturnsAfterEarthEmpire, sceneName);
    }

    private static bool HasReachedEarthEmpire(WorldTravelState state)
    {
        return state.earthEmpireReached || GetHighestReachedGameplayLevel(state) >= EarthEmpireLevel;
    }

    /// <summary>
    /// "GarsaTo_Dev_Level3" gives 3 and "GarsaTo_Dev_Level5_v2" gives 5; other scenes give 0.
    /// </summary>
    private static int GetGameplayLevel(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName) || !sceneName.StartsWith(GameplayLevelScenePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        int level = 0;
        // Reads only the digits right after the prefix: "GarsaTo_Dev_Level12" gives 12, while
        // "GarsaTo_Dev_Level" and "GarsaTo_Dev_LevelX" give 0.
        for (int i = GameplayLevelScenePrefix.Length; i < sceneName.Length && char.IsDigit(sceneName[i]); i++)
        {
            level = level * 10 + (sceneName[i] - '0');
        }

        return level;
    }

    private static bool AddScene(List<string> scenes, string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName) || ContainsScene(scenes, sceneName))
        {
            return false;
        }

        scenes.Add(sceneName);
        return true;
    }

    private static bool ContainsScene(List<string> scenes, string sceneName)
    {
        return scenes != null && !string.IsNullOrEmpty(sceneName)
            && scenes.Exists(s => string.Equals(s, sceneName, StringComparison.OrdinalIgnoreCase));
    }

    private static void Save(WorldTravelState state)
    {
        MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(state));
        GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs(null, true);
    }

    private static string ReadFromLoadedDataMirror()
    {
        GameDataSaver game = GameDataSaveLoaderController.currentLoadedData?.game_save;
        if (game?.keys == null || game.jsonValues == null)
        {
            return null;
        }

        // keys and jsonValues are read as parallel lists; the bound check gives null when
        // jsonValues is shorter than keys.
        int index = game.keys.IndexOf(GameSaveKey);
        return index >= 0 && index < game.jsonValues.Count ? game.jsonValues[index] : null;
    }
}
