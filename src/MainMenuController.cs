using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.SpecialWeapons;
using GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using System;
using UnityEngine;
using ThreadPriority = UnityEngine.ThreadPriority;
using CoreMMSaveLoadManager = MoreMountains.Tools.MMSaveLoadManager;

/// <summary>
/// Main menu flow: Continue, Continue at a safe spawn point, New Game with an overwrite check,
/// level select and credits. It wires itself to the view only after the game save has been loaded.
/// </summary>
public class MainMenuController : ControllerBase
{
    /// <summary>
    /// Folder name constants for file paths
    /// </summary>
    private const string _saveInventoryFolder = "InventoryEngine";

    /// <summary>
    /// Key to cache selected saved GameData
    /// </summary>
    private const string saveId = "saveId";

    /// <summary>
    /// Intro video scene loaded for a new game and used as the Continue fallback.
    /// </summary>
    private const string LevelOneIntroVideoSceneName = "GarsaTo_Dev_Video1";

    /// <summary>
    /// Level 5 scene name used for safe-position recovery.
    /// </summary>
    private const string LevelFiveSceneName = "GarsaTo_Dev_Level5_v2";

    /// <summary>
    /// Current save slot selected
    /// </summary>
    public int saveSlot;

    /// <summary>
    /// Reference to the MainMenuView component.
    /// This section of the code is responsible for managing user interactions related to the Main menu UI elements.
    /// </summary>
    [SerializeField]
    private MainMenuView_v2 mainMenuView;

    /// <summary>
    /// Reference to the CreditsView component.
    /// </summary>
    [SerializeField]
    private CreditsView creditsView;

    /// <summary>
    /// Reference to the DialogueSystemSaver component.
    /// </summary>
    [SerializeField]
    private DialogueSystemSaver dialogueSystemSaver;

    /// <summary>
    /// Reference to the GoToLevel component.
    /// </summary>
    [SerializeField]
    private GoToLevelEntryPoint goToLevel;

    /// <summary>
    /// Reference to the SaveSlotSelector component.
    /// </summary>
    [SerializeField]
    private SaveSlotSelector saveSlotSelector;

    /// <summary>
    /// ScriptableObjects reference for teleport settings
    /// </summary>
    [Header("SO")]
    [SerializeField]
    private TeleportSettingsSO[] teleportSettingsSO;

    /// <summary>
    /// Reference to video data ScriptableObject
    /// </summary>
    [SerializeField]
    private IntroVideosDataSO videoData;

    /// <summary>
    /// Dynamic folder paths for save operations
    /// </summary>
    private string _persistenceFolder;
    private string _inventoryFolder;
    private string _dialogueSystemFolder;

    private string _saveDialogueSystemFolder = "DialogueSystem";

    /// <summary>
    /// Called when the component is enabled. Subscribes to save-load completion.
    /// </summary>
    public override void OnEnable()
    {
        // Paths are rebuilt on every enable because the user folder name comes from the
        // persistence manager at that moment.
        _persistenceFolder = CoreMMSaveLoadManager.DetermineSavePath(MMPersistenceManager.Instance.GetUserFolderName());
        _inventoryFolder = CoreMMSaveLoadManager.DetermineSavePath($"{_saveInventoryFolder}/{MMPersistenceManager.Instance.GetUserFolderName()}");
        _dialogueSystemFolder = CoreMMSaveLoadManager.DetermineSavePath($"{_saveDialogueSystemFolder}/{MMPersistenceManager.Instance.GetUserFolderName()}");
        // If loading already finished before this enable, the event has already fired, so
        // initialize directly instead of waiting for it.
        if (GameDataSaveLoaderController.IsGameLoaded)
        {
            OnLoadGame();
            return;
        }
        GameDataSaveLoaderController.OnLoadGame += OnLoadGame;
    }

    private void OnDestroy()
    {
        GameDataSaveLoaderController.OnLoadGame -= OnLoadGame;
    }

    /// <summary>
    /// Called when game save file is loaded. Initializes views and subscribes to events.
    /// </summary>
    private void OnLoadGame()
    {
        // The save check runs before the view is initialized so both the Load button and the
        // safe-recovery option reflect the same result.
        bool hasExistingSave = HasExistingGameSave();

        mainMenuView.Initialize();
        mainMenuView.SetActiveLoadButton(hasExistingSave);
        // Safe recovery is offered only when a save exists and the scene Continue would load has
        // an entry in the safe point table.
        mainMenuView.SetSafePositionRecoveryAvailable(
            hasExistingSave &&
            TryGetSafePointOfEntry(ResolveContinueScene(), out int _));
        creditsView.Initialize();
        mainMenuView.OnLoadData += LoadData;
        mainMenuView.OnSafePositionLoadRequested += LoadDataAtSafePosition;
        mainMenuView.OnNewGameRequested += HandleNewGameRequested;
        mainMenuView.OnNewGame += SetNewGame;
        mainMenuView.OnSelectLevel += SetLevel;
        mainMenuView.OnOpenCredits += SetCredits;
    }

    private void HandleNewGameRequested()
    {
        if (HasExistingGameSave())
            mainMenuView.ShowGameOverwriteWarning();
        else
            mainMenuView.StartNewGame();
    }

    private bool HasExistingGameSave()
    {
        // Saves are keyed per user email, so each login has its own GameData entry.
        string savedData = PlayerPrefs.GetString($"GameData{ManagerLogin.UserEmail}", string.Empty);

        if (string.IsNullOrEmpty(savedData))
            return false;

        try
        {
            LoadGameData loadGameData = JsonUtility.FromJson<LoadGameData>(savedData);

            // JSON that parses to null is still counted as an existing save, so New Game shows the
            // overwrite warning rather than silently replacing it.
            if (loadGameData == null)
                return true;

            bool hasSaveId = !string.IsNullOrEmpty(loadGameData.save_id);
            bool hasGameSave = loadGameData.game_save != null &&
                               !string.IsNullOrEmpty(loadGameData.game_save.dateTime);
            bool hasNonIntroScene = !string.IsNullOrEmpty(loadGameData.scene) &&
                                    loadGameData.scene != "GarsaTo_Dev_MainMenu";

            // Any one sign of progress counts as a save: a save id, a timestamped game save, or a
            // scene other than the main menu.
            return hasSaveId || hasGameSave || hasNonIntroScene;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                $"[MainMenuController] Existing GameData could not be read; requiring overwrite confirmation. " +
                $"{exception.GetType().Name}: {exception.Message}");
            // Unreadable data errs toward asking for overwrite confirmation.
            return true;
        }
    }

    private void ResetSOData()
    {
        // Clears every teleport activation flag across all settings assets; these assets hold
        // state between sessions and are not reset by the file deletions.
        for (int i = 0; i < teleportSettingsSO.Length; i++)
        {
            for (int j = 0; j < teleportSettingsSO[i].teleportData.Count; j++)
            {
                teleportSettingsSO[i].teleportData[j].isActived = false;
            }
        }
        videoData.RestartVideoData();
        saveSlotSelector.SetSaveGame(false);
    }

    /// <summary>
    /// Called when a level is selected
    /// </summary>
    /// <param name="sceneName"></param>
    private void SetLevel(string sceneName)
    {
        goToLevel.LevelName = sceneName;
    }

    /// <summary>
    /// Load saved game data and transition to the last saved scene.
    /// </summary>
    public void LoadData()
    {
        LoadContinueScene(ResolveContinueScene());
    }

    /// <summary>
    /// Continues from the latest save while placing the player at the scene's safe point of entry
    /// instead of the saved PlayerPosition.
    /// </summary>
    private void LoadDataAtSafePosition()
    {
        string sceneToLoad = ResolveContinueScene();
        // Scenes without a table entry cancel the view's transition so the menu stays usable.
        if (!TryGetSafePointOfEntry(sceneToLoad, out int pointOfEntryIndex))
        {
            Debug.LogWarning(
                $"[MainMenuController] Safe-position recovery is not configured for scene '{sceneToLoad}'.");
            mainMenuView.CancelSafePositionLoadTransition();
            return;
        }

        // Recovery must be armed before the scene load starts so the loaded scene uses the entry
        // point instead of the saved PlayerPosition.
        bool armed = WorldTravelRuntime.BeginSafePositionRecoveryLoad(
            sceneToLoad,
            pointOfEntryIndex,
            Character.FacingDirections.East);
        if (!armed)
        {
            Debug.LogWarning(
                $"[MainMenuController] Safe-position recovery could not be prepared for scene '{sceneToLoad}'.");
            mainMenuView.CancelSafePositionLoadTransition();
            return;
        }

        Debug.Log(
            $"[MainMenuController] Loading '{sceneToLoad}' at safe point-of-entry index {pointOfEntryIndex}. " +
            "The saved PlayerPosition entry will be ignored for this load only.");
        LoadContinueScene(sceneToLoad);
    }

    private string ResolveContinueScene()
    {
        // Prefers the save already in memory. If its scene is not a gameplay destination, it falls
        // back to the PlayerPrefs copy, then to the intro video scene.
        string sceneToLoad = GameDataSaveLoaderController.currentLoadedData?.scene;
        if (!GameDataSaveLoaderController.IsGameplaySaveScene(sceneToLoad))
        {
            string persistedData = PlayerPrefs.GetString($"GameData{ManagerLogin.UserEmail}", string.Empty);
            if (!string.IsNullOrEmpty(persistedData))
            {
                try
                {
                    LoadGameData loadGameData = JsonUtility.FromJson<LoadGameData>(persistedData);
                    if (loadGameData != null && GameDataSaveLoaderController.IsGameplaySaveScene(loadGameData.scene))
                        sceneToLoad = loadGameData.scene;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning(
                        "[MainMenuController] Persisted Continue scene could not be read. " +
                        $"{exception.GetType().Name}: {exception.Message}");
                }
            }
        }

        if (!GameDataSaveLoaderController.IsGameplaySaveScene(sceneToLoad))
        {
            Debug.LogWarning(
                $"[MainMenuController] Save scene '{sceneToLoad}' is not a gameplay destination. " +
                $"Falling back to '{LevelOneIntroVideoSceneName}'.");
            sceneToLoad = LevelOneIntroVideoSceneName;
        }

        return sceneToLoad;
    }

    private void LoadContinueScene(string sceneToLoad)
    {
        // Use MMAdditiveSceneLoadingManager with the additive loading screen
        MMAdditiveSceneLoadingManager.LoadScene(
            sceneToLoad,
            "MMAdditiveLoadingScreen",
            ThreadPriority.High,
            true,
            true
        );

        // Load handlers are removed after the first load request so repeated clicks cannot start a
        // second scene load.
        mainMenuView.OnLoadData -= LoadData;
        mainMenuView.OnSafePositionLoadRequested -= LoadDataAtSafePosition;
    }

    /// <summary>
    /// Maps each level scene to its safe point-of-entry index, compared case-insensitively. Any
    /// other scene yields -1 and false.
    /// </summary>
    private static bool TryGetSafePointOfEntry(string sceneName, out int pointOfEntryIndex)
    {
        pointOfEntryIndex = -1;

        if (string.Equals(sceneName, "GarsaTo_Dev_Level1", StringComparison.OrdinalIgnoreCase))
            pointOfEntryIndex = 3;
        else if (string.Equals(sceneName, "GarsaTo_Dev_Level2", StringComparison.OrdinalIgnoreCase))
            pointOfEntryIndex = 7;
        else if (string.Equals(sceneName, "GarsaTo_Dev_Level3", StringComparison.OrdinalIgnoreCase))
            pointOfEntryIndex = 4;
        else if (string.Equals(sceneName, "GarsaTo_Dev_Level4", StringComparison.OrdinalIgnoreCase))
            pointOfEntryIndex = 1;
        else if (string.Equals(sceneName, LevelFiveSceneName, StringComparison.OrdinalIgnoreCase))
            pointOfEntryIndex = 1;

        return pointOfEntryIndex >= 0;
    }

    /// <summary>
    /// Start a new game by clearing saved data, resetting player state, and loading the intro.
    /// </summary>
    public void SetNewGame()
    {
        // An empty argument makes SetSaveId generate a fresh GUID, so the new game starts under a
        // new save id.
        SetSaveId("");
        string userFolder = MMPersistenceManager.Instance.GetUserFolderName();
        string dialogueSystemFolder = $"{_saveDialogueSystemFolder}/{MMPersistenceManager.Instance.GetUserFolderName()}";
        string inventoryFolder = $"{_saveInventoryFolder}/{MMPersistenceManager.Instance.GetUserFolderName()}";
        // The PlayerPrefs save and the JSON cache are cleared first, so a later reset step that
        // fails cannot leave old data readable.
        PlayerPrefs.DeleteKey($"GameData{ManagerLogin.UserEmail}");
        MMSaveLoadManagerMethodJson.InvalidateCache();

        SafeExecute("Clear saved shoes", () =>
        {
            // Uses the game save still in memory, which is the one being discarded.
            ShoeSaveSync.ClearSavedShoes(GameDataSaveLoaderController.currentLoadedData?.game_save);
        });

        SafeExecute("Reset health upgrade collection", HealthUpgradeCollectionState.ResetForNewGame);
        SafeExecute("Reset permanent stat upgrades", PermanentStatUpgradeState.ResetForNewGame);
        SafeExecute("Reset Musgo quest", MusgoQuestState.ResetForNewGame);
        SafeExecute("Reset special weapon selection", SpecialWeaponSelectionState.ResetForNewGame);
        SafeExecute("Reset special weapon quests", SpecialWeaponQuestStateStore.ResetForNewGame);
        SafeExecute("Reset cinematic watch state", CinematicWatchStateStore.ResetForNewGame);
        SafeExecute("Reset Carriel state", CarrielStateStore.ResetForNewGame);
        // Selects the slot before deleting it, so the slot chosen here is the one that gets
        // cleared.
        SafeExecute("Set save slot", () =>
        {
            if (saveSlotSelector != null)
            {
                saveSlotSelector.SetSlot(saveSlot);
            }
        });

        SafeExecute("Delete save slot", () =>
        {
            SaveSystem.DeleteSavedGameInSlot(this.saveSlot);
        });

        SafeExecute("Restart Dialogue System", () =>
        {
            dialogueSystemSaver?.OnRestartGame();
        });

        // Only the dialogue system's persisted save data is cleared.
        SafeExecute("Reset Dialogue persistent data", PersistentDataManager.Reset);

        SafeExecute("Reset MM persistence", () =>
        {
            if (MMPersistenceManager.HasInstance)
                MMPersistenceManager.Instance.ResetPersistence();
        });
        // Folder deletions come after the persistence resets so in-memory state cannot be written
        // back over them.
        SafeExecute("Delete inventory folder", () => CoreMMSaveLoadManager.DeleteSaveFolder(inventoryFolder));
        SafeExecute("Delete dialogue folder", () => CoreMMSaveLoadManager.DeleteSaveFolder(dialogueSystemFolder));
        SafeExecute("Delete user folder", () => CoreMMSaveLoadManager.DeleteSaveFolder(userFolder));

        // Unsubscribed before loading so a second click cannot run the reset twice.
        mainMenuView.OnNewGame -= SetNewGame;

        ResetSOData();

        // Use MMAdditiveSceneLoadingManager with proper loading screen for intro
        MMAdditiveSceneLoadingManager.LoadScene(
            LevelOneIntroVideoSceneName,
            "MMAdditiveLoadingScreen",
            ThreadPriority.High,
            true,
            true
        );
    }

    private void SafeExecute(string operationName, Action action)
    {
        try
        {
            action?.Invoke();
        }
        catch (Exception exception)
        {
            // A failing step must not abort the rest of the new-game reset.
            Debug.LogWarning($"[MainMenuController] {operationName} failed: {exception.GetType().Name} - {exception.Message}");
        }
    }

    /// <summary>
    /// Set the save ID for the current session.
    /// </summary>
    /// <param name="customId">Optional custom ID; if empty, a new GUID is generated.</param>
    public static void SetSaveId(string customId = "")
    {
        // Stores the id both in the loader controller for this session and in PlayerPrefs so it
        // persists.
        string id = "";

        if (string.IsNullOrEmpty(customId))
        {
            id = System.Guid.NewGuid().ToString();
        }
        else
        {
            id = customId;
        }

        GameDataSaveLoaderController.SaveId = id;
        PlayerPrefs.SetString(saveId, id);
    }

    /// <summary>
    /// Trigger the credits view animation.
    /// </summary>
    private void SetCredits()
    {
        creditsView.StartAnimation();
    }

    /// <summary>
    /// Called when the component is disabled. Unsubscribes from events.
    /// </summary>
    public override void OnDisable()
    {
        // Mirrors the OnLoadGame subscriptions. Removing a handler that was never added is
        // harmless for C# events.
        mainMenuView.Disable();

        mainMenuView.OnLoadData -= LoadData;
        mainMenuView.OnSafePositionLoadRequested -= LoadDataAtSafePosition;
        mainMenuView.OnNewGameRequested -= HandleNewGameRequested;
        mainMenuView.OnNewGame -= SetNewGame;
        mainMenuView.OnSelectLevel -= SetLevel;
        mainMenuView.OnOpenCredits -= SetCredits;
    }
}
