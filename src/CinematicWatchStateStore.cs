/*
 * Keeps the set of watched cinematic ids as one JSON entry under a single game-save key. The entry
 * is read through the MoreMountains JSON save manager, and when that entry is blank the value held
 * in the loaded game data's parallel key and value lists is used instead. No state is cached:
 * IsWatched and MarkWatched each call Load again. MarkWatched writes the updated JSON back through
 * the save manager and then asks GameDataSaveLoaderController to store the loaded data in local
 * prefs. ResetForNewGame removes the key from both places.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class CinematicWatchStateStore
{
    const string GameSaveKey = "CinematicWatchState";

    public static CinematicWatchState Load()
    {
        string json = MoreMountains.Tools.MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);

        // A blank entry from the save manager is not final; the copy held in the loaded game data
        // is tried next.
        if (string.IsNullOrWhiteSpace(json))
        {
            json = ReadFromLoadedDataMirror();
        }

        // With neither source holding text, an empty state is returned, so callers never receive
        // null.
        if (string.IsNullOrWhiteSpace(json))
            return new CinematicWatchState();

        try
        {
            CinematicWatchState state = JsonUtility.FromJson<CinematicWatchState>(json) ?? new CinematicWatchState();
            // This null check lets Contains and MarkWatched iterate and add to the list without
            // checking it again.
            if (state.watchedCinematicIds == null)
                state.watchedCinematicIds = new List<string>();
            return state;
        }
        catch (Exception exception)
        {
            // Unparseable JSON is logged and treated as nothing watched instead of letting the
            // exception reach the caller.
            Debug.LogWarning("[CinematicWatchStateStore] Failed to parse cinematic watch state: " + exception.GetType().Name + " - " + exception.Message);
            return new CinematicWatchState();
        }
    }

    public static bool IsWatched(string cinematicId)
    {
        if (string.IsNullOrWhiteSpace(cinematicId))
            return false;

        CinematicWatchState state = Load();
        return Contains(state, cinematicId);
    }

    public static void MarkWatched(string cinematicId)
    {
        if (string.IsNullOrWhiteSpace(cinematicId))
            return;

        CinematicWatchState state = Load();
        // An id already present, compared ignoring case, is not added again and nothing is
        // written.
        if (Contains(state, cinematicId))
            return;

        state.watchedCinematicIds.Add(cinematicId);

        // The save manager entry is updated first, then the controller writes the loaded data to
        // local prefs.
        MoreMountains.Tools.MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(state));
        GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs(null, true);
    }

    public static void ResetForNewGame()
    {
        MoreMountains.Tools.MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(GameSaveKey);

        GameDataSaver saver = GameDataSaveLoaderController.currentLoadedData?.game_save;
        if (saver?.keys == null || saver.jsonValues == null)
            return;

        int index = saver.keys.IndexOf(GameSaveKey);
        if (index < 0)
            return;

        // keys and jsonValues are parallel lists, so the same index is removed from both; the
        // bounds check keeps a shorter value list from throwing.
        saver.keys.RemoveAt(index);
        if (index < saver.jsonValues.Count)
            saver.jsonValues.RemoveAt(index);
    }

    /// <summary>
    /// Linear scan with ordinal, case-insensitive comparison, so "Intro" and "intro" count as the
    /// same id.
    /// </summary>
    static bool Contains(CinematicWatchState state, string cinematicId)
    {
        for (int i = 0; i < state.watchedCinematicIds.Count; i++)
        {
            if (string.Equals(state.watchedCinematicIds[i], cinematicId, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when the loaded data, either list, the key or the matching value index is
    /// missing.
    /// </summary>
    static string ReadFromLoadedDataMirror()
    {
        GameDataSaver saver = GameDataSaveLoaderController.currentLoadedData?.game_save;
        if (saver?.keys == null || saver.jsonValues == null)
            return null;

        int index = saver.keys.IndexOf(GameSaveKey);
        if (index < 0 || index >= saver.jsonValues.Count)
            return null;

        return saver.jsonValues[index];
    }
}
