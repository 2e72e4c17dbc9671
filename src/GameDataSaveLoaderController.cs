/*
 * Picks either the server's cloud save or the local PlayerPrefs save after login, stores the
 * chosen copy locally, and posts the local save to the server when SaveGameInCloud is raised. A
 * login triggers a GET whose text goes to CheckForLoadingJson. That method compares both copies
 * with CanUseCloudData and hands the winner to SaveDataInPrefs. SaveDataInPrefs applies gender,
 * outfits and best shoes before serializing, then sets currentLoadedData and raises OnLoadGame.
 * The static state is shared by every instance and is cleared by ResetRuntimeLoadState.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using Proyecto26;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;


public class GameDataSaveLoaderController : MonoBehaviour
{
    /// <summary>
    /// Raised from elsewhere to start an upload; each live instance subscribes OnSetDataToCloud in
    /// Awake and unsubscribes in OnDestroy.
    /// </summary>
    public static Action SaveGameInCloud;
    /// <summary>
    /// Reports the upload outcome: true after a successful POST, after the telemetry drain when
    /// ApiManager exists, and false on any request error.
    /// </summary>
    public static Action<bool> OnGameSavedInCloud;
    /// <summary>
    /// Raised at the end of SaveDataInPrefs, after the chosen save is stored and currentLoadedData
    /// and IsGameLoaded are set.
    /// </summary>
    public static Action OnLoadGame;

    /// <summary>
    /// Prefix of the PlayerPrefs key holding the serialized LoadGameData; the user email is
    /// appended directly, with no separator or normalization.
    /// </summary>
    private const string GameDataSaverKey = "GameData";
    /// <summary>
    /// Base key for the remembered gender; per-user keys append an underscore and the email, and
    /// the bare key is only read as the last fallback in TryGetLastGenderForCurrentUser.
    /// </summary>
    private const string LastGenderKey = "LastGender";
    /// <summary>
    /// Used in place of the email when it is empty, so all users without an email share one gender
    /// key.
    /// </summary>
    private const string UnknownUserGenderKey = "UnknownUser";
    /// <summary>
    /// Path appended to the server URL for both the GET and the POST.
    /// </summary>
    private const string saveKey = "/save";
    /// <summary>
    /// Passed as the POST Timeout; the GET request sets none.
    /// </summary>
    public const int CloudSaveRequestTimeoutSeconds = 20;
    public const float TelemetryDrainTimeoutSeconds = 4f;
    /// <summary>
    /// Only 0 and 1 pass IsValidGenderId; any other value, such as GameDataSaver's default of 3,
    /// counts as no gender.
    /// </summary>
    private const int MaleGenderId = 0;
    private const int FemaleGenderId = 1;
    private const int UnassignedGenderId = 3;
    /// <summary>
    /// Scenes that do not count as gameplay when saves are compared; lookups ignore case, and
    /// IsGameplaySaveScene also rejects names ending in _art.
    /// </summary>
    private static readonly HashSet<string> NonGameplaySaveScenes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Login",
        "Register",
        "GarsaTo_Dev_MainMenu",
        "LoadingScreen",
        "MMAdditiveLoadingScreen",
        "GarsaTo_Dev_Chess",
        "ChessMinigame"
    };

    private static string saveId;

    public EnviromentSO enviroment;
    [Header("Gender")]
    [SerializeField] private CharacterGenderSelectedSO genderSettings;
    [SerializeField] protected SelectGenderUISettingsSO genderUISettings;
    [SerializeField] protected GenderNameSO maleReference;
    [SerializeField] protected GenderNameSO femaleReference;
    [Header("Outfits")]
    [SerializeField] private CharacterOutfitStateSO outfitSettings;

    /// <summary>
    /// Set back to false on every completion path of an upload, success or failure.
    /// </summary>
    public static bool IsSaving { get; set; } = false;
    /// <summary>
    /// Last save chosen or reloaded; replaced by SaveDataInPrefs and
    /// RefreshCurrentLoadedDataFromLocalBlob, and read as a gender source.
    /// </summary>
    public static LoadGameData currentLoadedData = new LoadGameData();
    /// <summary>
    /// True only after SaveDataInPrefs has run; cleared on each login and by ResetRuntimeLoadState.
    /// </summary>
    public static bool IsGameLoaded { get; private set; } = false;

    /// <summary>
    /// Read into saves that lack an id and into each upload body.
    /// </summary>
    public static string SaveId
    {
        get { return saveId; }
        set
        {
            saveId = value;
        }
    }

    /// <summary>
    /// Returns the static load state to its initial values, so a later login does not start with a
    /// previous user's save or id.
    /// </summary>
    public static void ResetRuntimeLoadState()
    {
        IsSaving = false;
        IsGameLoaded = false;
        saveId = string.Empty;
        currentLoadedData = new LoadGameData();
    }

    private void Awake()
    {
        ManagerLogin.OnLoginSuccess += OnLoginSuccess;
        SaveGameInCloud += OnSetDataToCloud;
    }

    void OnDestroy()
    {
        ManagerLogin.OnLoginSuccess -= OnLoginSuccess;
        SaveGameInCloud -= OnSetDataToCloud;
    }

    private void OnLoginSuccess()
    {
        // Cleared first so IsGameLoaded stays false until the new download has been resolved and
        // stored.
        IsGameLoaded = false;
        GetDataFromDataBase();
    }

    /// <summary>
    /// Fetches the cloud save with ApiManager's bearer token. It always continues into
    /// CheckForLoadingJson, with the response text or, on failure, an empty string so the local
    /// data decides.
    /// </summary>
    public void GetDataFromDataBase()
    {
        string url = enviroment.CurrentServerUrl + saveKey;

        RequestHelper requestOptions = new RequestHelper
        {
            Uri = url,
            Method = "GET",
            Headers = new Dictionary<string, string>
            {
                {"Authorization", "Bearer " + ApiManager.Instance.bearerToken }
            }
        };

        RestClient.Request(requestOptions)
            .Then(response =>
            {
                CheckForLoadingJson(response.Text);
            })
            .Catch(err =>
            {
                // If GET fails, keep playing with the local data.
                Debug.LogWarning("Error getting cloud save. Falling back to local data. Details: " + err.Message);
                CheckForLoadingJson(string.Empty);
            });
    }

    /// <summary>
    /// Parse failures and empty input become new objects rather than null, so the comparison never
    /// receives a null argument. When the cloud copy wins, a local gender replaces a different
    /// cloud gender before saving. When the local copy wins, it is rewritten, which still reapplies
    /// gender, outfits and shoes.
    /// </summary>
    private void CheckForLoadingJson(string json)
    {
        LoadGameData dataFromStorage = ParseLoadGameData(GetLocalPlayerData(), "local");
        LoadWrapper dataFromCloud = ParseLoadWrapper(json, "cloud");

        if (CanUseCloudData(dataFromStorage, dataFromCloud))
        {
            ReconcileSelectedCloudDataWithLocalState(dataFromCloud.save, dataFromStorage);

            // The cloud id is kept when present; otherwise SetSaveId is called with an empty
            // string and whatever SaveId then holds is copied into the save.
            if (!string.IsNullOrEmpty(dataFromCloud.save.save_id))
            {
                MainMenuController.SetSaveId(dataFromCloud.save.save_id);
            }
            else
            {
                MainMenuController.SetSaveId("");
                dataFromCloud.save.save_id = SaveId;
            }

            SaveDataInPrefs(dataFromCloud.save);
        }
        else
        {
            SaveDataInPrefs(dataFromStorage);

            // Local data without an id leaves SaveId as it was, and SetSaveId with an empty string
            // is called only if SaveId is still empty.
            if (!string.IsNullOrEmpty(dataFromStorage.save_id))
            {
                MainMenuController.SetSaveId(dataFromStorage.save_id);
            }

            if (string.IsNullOrEmpty(SaveId))
            {
                MainMenuController.SetSaveId("");
            }
        }
    }

    /// <summary>
    /// The cloud gender changes only when a local gender is found and the cloud value is valid but
    /// different. A cloud genderId of 3 is left for SetGender to handle.
    /// </summary>
    private static void ReconcileSelectedCloudDataWithLocalState(LoadGameData selectedCloudData, LoadGameData localData)
    {
        if (selectedCloudData == null || selectedCloudData.game_save == null)
        {
            return;
        }

        if (!TryGetTrustedLocalGender(localData, out int localGenderId))
        {
            return;
        }

        int cloudGenderId = selectedCloudData.game_save.genderId;
        if (!IsValidGenderId(cloudGenderId) || cloudGenderId == localGenderId)
        {
            return;
        }

        selectedCloudData.game_save.genderId = localGenderId;
    }

    /// <summary>
    /// Tries the per-user key, then currentLoadedData, then the local save, then
    /// TryGetLastGenderForCurrentUser. That last call repeats the per-user lookup first, so it can
    /// only add the bare LastGender key.
    /// </summary>
    private static bool TryGetTrustedLocalGender(LoadGameData localData, out int genderId)
    {
        if (TryGetScopedLastGenderForCurrentUser(out genderId))
        {
            return true;
        }

        if (currentLoadedData != null && currentLoadedData.game_save != null && IsValidGenderId(currentLoadedData.game_save.genderId))
        {
            genderId = currentLoadedData.game_save.genderId;
            return true;
        }

        if (localData != null && localData.game_save != null && IsValidGenderId(localData.game_save.genderId))
        {
            genderId = localData.game_save.genderId;
            return true;
        }

        return TryGetLastGenderForCurrentUser(out genderId);
    }

    /// <summary>
    /// Returns a new wrapper for blank text, for JSON without a save object and for parse
    /// exceptions; only the last two cases are logged as errors.
    /// </summary>
    private static LoadWrapper ParseLoadWrapper(string json, string source)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new LoadWrapper();
        }

        try
        {
            LoadWrapper parsed = JsonUtility.FromJson<LoadWrapper>(json);
            if (parsed == null || parsed.save == null)
            {
                Debug.LogError("Failed to parse " + source + " save payload. Wrapper/save object is null.");
                return new LoadWrapper();
            }

            return parsed;
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to parse " + source + " save payload: " + e.GetType().Name + " - " + e.Message);
            return new LoadWrapper();
        }
    }

    /// <summary>
    /// Blank input and exceptions give a new LoadGameData. Unlike ParseLoadWrapper, a parsed object
    /// is returned even when its game_save is null, so callers fill that in themselves.
    /// </summary>
    private static LoadGameData ParseLoadGameData(string json, string source)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new LoadGameData();
        }

        try
        {
            return JsonUtility.FromJson<LoadGameData>(json) ?? new LoadGameData();
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to parse " + source + " save payload: " + e.GetType().Name + " - " + e.Message);
            return new LoadGameData();
        }
    }

    /// <summary>
    /// Reads the raw local JSON for the current ManagerLogin.UserEmail, or an empty string if none
    /// is stored.
    /// </summary>
    private static string GetLocalPlayerData()
    {
        return PlayerPrefs.GetString(GameDataSaverKey + ManagerLogin.UserEmail, "");
    }

    /// <summary>
    /// Calls SetSaveId with an empty string when SaveId is empty, and passes the scene override and
    /// timestamp flag to ApplySaveMetadata. It then flushes pending writes and saves PlayerPrefs.
    /// Finally it reloads currentLoadedData from the stored blob.
    /// </summary>
    public static void SaveCurrentLoadedDataToLocalPrefs(string sceneOverride = null, bool updateTimestamp = true)
    {
        if (string.IsNullOrEmpty(SaveId))
        {
            MainMenuController.SetSaveId("");
        }

        MMSaveLoadManagerMethodJson.ApplySaveMetadata(sceneOverride, updateTimestamp);

        MMSaveLoadManagerMethodJson.FlushPendingWrites();
        PlayerPrefs.Save();
        RefreshCurrentLoadedDataFromLocalBlob();
    }

    /// <summary>
    /// Without a stored blob, keeps the current object and only fills a missing game_save and
    /// save_id. Otherwise it replaces the object with the parsed blob, filled the same way. A
    /// missing save_id takes the current SaveId.
    /// </summary>
    private static void RefreshCurrentLoadedDataFromLocalBlob()
    {
        string localData = GetLocalPlayerData();
        if (string.IsNullOrWhiteSpace(localData))
        {
            if (currentLoadedData == null)
            {
                currentLoadedData = new LoadGameData();
            }

            if (currentLoadedData.game_save == null)
            {
                currentLoadedData.game_save = new GameDataSaver();
            }

            if (string.IsNullOrEmpty(currentLoadedData.save_id))
            {
                currentLoadedData.save_id = SaveId;
            }

            return;
        }

        LoadGameData parsed = ParseLoadGameData(localData, "canonical blob mirror");
        if (parsed.game_save == null)
        {
            parsed.game_save = new GameDataSaver();
        }

        if (string.IsNullOrEmpty(parsed.save_id))
        {
            parsed.save_id = SaveId;
        }

        currentLoadedData = parsed;
    }

    /// <summary>
    /// Returns true when the cloud copy should win. A side has data if it has a save_id, any
    /// game_save content or a non-MinValue date. If only one side has data, that side wins; if
    /// neither does, local wins. Next, a side whose scene is gameplay beats one whose scene is not.
    /// Then a side with a date beats one without, and finally newer dates win, with ties going to
    /// the cloud. For example, both saved at 10:00 picks cloud.
    /// </summary>
    private static bool CanUseCloudData(LoadGameData dataFromStorage, LoadWrapper dataFromCloud)
    {
        bool hasLocalData = dataFromStorage != null &&
                            (!string.IsNullOrEmpty(dataFromStorage.save_id) ||
                             HasGameSaveData(dataFromStorage.game_save) ||
                             dataFromStorage.GetParsedDate() != DateTime.MinValue);
        bool hasCloudData = dataFromCloud != null &&
                            dataFromCloud.save != null &&
                            (!string.IsNullOrEmpty(dataFromCloud.save.save_id) ||
                             HasGameSaveData(dataFromCloud.save.game_save) ||
                             dataFromCloud.save.GetParsedDate() != DateTime.MinValue);

        if (!hasCloudData && !hasLocalData)
        {
            return false;
        }

        if (hasCloudData && !hasLocalData)
        {
            return true;
        }

        if (hasLocalData && !hasCloudData)
        {
            return false;
        }

        // Scene is checked before date, so a cloud save made in a gameplay scene beats a newer
        // local save made in a menu or loading scene, and the reverse.
        bool localSceneIsGameplay = IsGameplaySaveScene(dataFromStorage.scene);
        bool cloudSceneIsGameplay = IsGameplaySaveScene(dataFromCloud.save.scene);

        if (cloudSceneIsGameplay && !localSceneIsGameplay)
        {
            return true;
        }

        if (localSceneIsGameplay && !cloudSceneIsGameplay)
        {
            return false;
        }

        DateTime localDate = dataFromStorage.GetParsedDate();
        DateTime cloudDate = dataFromCloud.save.GetParsedDate();

        if (cloudDate == DateTime.MinValue && localDate != DateTime.MinValue)
        {
            return false;
        }

        if (localDate == DateTime.MinValue && cloudDate != DateTime.MinValue)
        {
            return true;
        }

        return localDate <= cloudDate;
    }

    /// <summary>
    /// Null, blank, listed scenes in any case, and names ending in _art are not gameplay; for
    /// example Login and Town_art both return false.
    /// </summary>
    public static bool IsGameplaySaveScene(string sceneName)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return false;
        }

        return
            !NonGameplaySaveScenes.Contains(sceneName) &&
            !sceneName.EndsWith("_art", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A save counts as non-empty when any one field carries data: a valid gender, keys, json
    /// values, owned outfits, a best shoe id, an equipped outfit or a date string. Numeric shoe
    /// stats alone do not count.
    /// </summary>
    private static bool HasGameSaveData(GameDataSaver gameSave)
    {
        if (gameSave == null)
        {
            return false;
        }

        if (IsValidGenderId(gameSave.genderId))
        {
            return true;
        }

        if (gameSave.keys != null && gameSave.keys.Count > 0)
        {
            return true;
        }

        if (gameSave.jsonValues != null && gameSave.jsonValues.Count > 0)
        {
            return true;
        }

        if (gameSave.ownedOutfitIds != null && gameSave.ownedOutfitIds.Count > 0)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(gameSave.bestShoeItemId))
        {
            return true;
        }

        return !string.IsNullOrEmpty(gameSave.equippedOutfitId) ||
               !string.IsNullOrEmpty(gameSave.dateTime);
    }

    /// <summary>
    /// Fills a missing object, game_save or save_id, then lets gender, outfit and shoe state
    /// overwrite save fields before serializing, so the stored blob includes them. After the write
    /// come the cache reload, currentLoadedData, IsGameLoaded and finally OnLoadGame, so listeners
    /// see the new state.
    /// </summary>
    private void SaveDataInPrefs(LoadGameData data)
    {
        if(data == null) { data = new LoadGameData(); }
        if (data.game_save == null) { data.game_save = new GameDataSaver(); }
        if (string.IsNullOrEmpty(data.save_id))
        {
            if (!string.IsNullOrEmpty(SaveId))
            {
                data.save_id = SaveId;
            }
            else
            {
                MainMenuController.SetSaveId("");
                data.save_id = SaveId;
            }
        }

        SetGender(data);
        SetOutfits(data.game_save);
        ShoeSaveSync.SyncBestShoesToGameSave(data.game_save);

        string serializedData = JsonUtility.ToJson(data);

        PlayerPrefs.SetString(GameDataSaverKey + ManagerLogin.UserEmail, serializedData);
        PlayerPrefs.Save();
        MMSaveLoadManagerMethodJson.ReloadCache();
        currentLoadedData = data;
        IsGameLoaded = true;
        OnLoadGame?.Invoke();
    }

    /// <summary>
    /// Uses the first available source: the per-user key, a valid gender in the data, an explicit
    /// UI choice, then the last remembered gender. If none gives a gender, it falls back to male
    /// without persisting. That male fallback leaves the save's genderId unchanged and sets
    /// genderSelected to false.
    /// </summary>
    private void SetGender(LoadGameData data)
    {
        if (TryGetScopedLastGenderForCurrentUser(out int persistedGenderId))
        {
            SetGenderGlobal(data, persistedGenderId, false, true, true);
            return;
        }

        if (data.game_save != null && IsValidGenderId(data.game_save.genderId))
        {
            SetGenderGlobal(data, data.game_save.genderId, false, true, false);
            return;
        }

        if (SelectionGenderUIController.HasExplicitGenderSelection && SelectionGenderUIController.genderId.HasValue)
        {
            SetGenderGlobal(data, SelectionGenderUIController.genderId.Value, true, true, true);
            return;
        }

        if (TryGetLastGenderForCurrentUser(out int lastGenderId))
        {
            SetGenderGlobal(data, lastGenderId, false, true, true);
            return;
        }

        SetGenderGlobal(data, MaleGenderId, false, false, false);
    }

    /// <summary>
    /// persistSelection stores the id under the per-user key, sets genderSelected and saves the
    /// gender settings. Any id other than 0 selects the female reference for the UI.
    /// explicitSelection decides whether the UI controller records the id as chosen or as loaded.
    /// </summary>
    private void SetGenderGlobal(LoadGameData data, int genderId, bool explicitSelection, bool persistSelection, bool writeToSave)
    {
        if (persistSelection)
        {
            SetLastGenderForCurrentUser(genderId);
        }

        genderUISettings.GetGenderData(genderId == MaleGenderId ? maleReference : femaleReference);
        genderSettings.genderSelection = genderId;
        genderSettings.genderSelected = persistSelection;
        if (persistSelection)
        {
            genderSettings.SaveData();
        }

        if (explicitSelection)
        {
            SelectionGenderUIController.SetExplicitGenderSelection(genderId);
        }
        else
        {
            SelectionGenderUIController.SetLoadedGenderSelection(genderId);
        }

        if (writeToSave && data.game_save != null)
        {
            data.game_save.genderId = genderId;
        }
    }

    /// <summary>
    /// Checks the per-user key, including its unnormalized form, then the bare LastGender key
    /// shared by all users. Returns false with male when neither holds a valid id.
    /// </summary>
    public static bool TryGetLastGenderForCurrentUser(out int genderId)
    {
        if (TryGetAuthoritativeGenderForCurrentUser(out genderId))
        {
            return true;
        }

        if (PlayerPrefs.HasKey(LastGenderKey))
        {
            genderId = PlayerPrefs.GetInt(LastGenderKey, MaleGenderId);
            return IsValidGenderId(genderId);
        }

        genderId = MaleGenderId;
        return false;
    }

    /// <summary>
    /// Writes go only to the normalized per-user key; SetAuthoritativeGenderForUser ignores invalid
    /// ids.
    /// </summary>
    public static void SetLastGenderForCurrentUser(int genderId)
    {
        SetAuthoritativeGenderForUser(GetCurrentUserEmailForPrefs(), genderId);
    }

    public static void SetLastGenderForUser(string userEmail, int genderId)
    {
        SetAuthoritativeGenderForUser(userEmail, genderId);
    }

    public static bool TryGetAuthoritativeGenderForCurrentUser(out int genderId)
    {
        return TryGetAuthoritativeGenderForUser(GetCurrentUserEmailForPrefs(), out genderId);
    }

    /// <summary>
    /// Reads the normalized key first. If that is absent, it reads the key built from the email
    /// exactly as given and, when valid, copies the value to the normalized key. For the user
    /// string 'Ab ' the keys are LastGender_ab, then LastGender_Ab with its trailing space. An
    /// empty email yields the same key twice, so the second read is skipped.
    /// </summary>
    public static bool TryGetAuthoritativeGenderForUser(string userEmail, out int genderId)
    {
        string scopedKey = GetLastGenderKeyForUser(userEmail);
        if (PlayerPrefs.HasKey(scopedKey))
        {
            genderId = PlayerPrefs.GetInt(scopedKey, MaleGenderId);
            return IsValidGenderId(genderId);
        }

        string rawLegacyScopedKey = GetRawLastGenderKeyForUser(userEmail);
        if (rawLegacyScopedKey != scopedKey && PlayerPrefs.HasKey(rawLegacyScopedKey))
        {
            genderId = PlayerPrefs.GetInt(rawLegacyScopedKey, MaleGenderId);
            if (IsValidGenderId(genderId))
            {
                PlayerPrefs.SetInt(scopedKey, genderId);
                PlayerPrefs.Save();
                return true;
            }
        }

        genderId = MaleGenderId;
        return false;
    }

    /// <summary>
    /// Invalid ids leave the stored value untouched, so 3 is never written here.
    /// </summary>
    public static void SetAuthoritativeGenderForUser(string userEmail, int genderId)
    {
        if (!IsValidGenderId(genderId))
        {
            return;
        }

        PlayerPrefs.SetInt(GetLastGenderKeyForUser(userEmail), genderId);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Works for any email, not only the logged-in one. It stores the per-user key, then flushes
    /// pending MMSaveLoadManagerMethodJson writes before reading that user's blob. It sets genderId
    /// and stamps both dateTime and updated_at with local time in round-trip format. A new GUID
    /// becomes the save_id when none exists.
    /// </summary>
    public static void SaveGenderToLocalGameDataForUser(string userEmail, int genderId)
    {
        if (string.IsNullOrEmpty(userEmail) || !IsValidGenderId(genderId))
        {
            return;
        }

        SetAuthoritativeGenderForUser(userEmail, genderId);
        MMSaveLoadManagerMethodJson.FlushPendingWrites();

        // This local name hides the /save path constant inside this method and holds the
        // PlayerPrefs key instead.
        string saveKey = GameDataSaverKey + userEmail;
        LoadGameData localData = ParseLoadGameData(PlayerPrefs.GetString(saveKey, string.Empty), "local gender registration");
        if (localData.game_save == null)
        {
            localData.game_save = new GameDataSaver();
        }
        if (string.IsNullOrEmpty(localData.save_id))
        {
            localData.save_id = Guid.NewGuid().ToString();
        }

        localData.game_save.genderId = genderId;
        localData.game_save.dateTime = DateTime.Now.ToString("o");
        localData.updated_at = localData.game_save.dateTime;

        PlayerPrefs.SetString(saveKey, JsonUtility.ToJson(localData));
        PlayerPrefs.Save();
        MMSaveLoadManagerMethodJson.ReloadCache();
    }

    /// <summary>
    /// Checks the per-user key, then currentLoadedData, then the parsed local blob; returns male
    /// and false if none holds a valid id.
    /// </summary>
    public static bool TryGetCurrentLoadedGenderId(out int genderId)
    {
        if (TryGetScopedLastGenderForCurrentUser(out genderId))
        {
            return true;
        }

        if (currentLoadedData != null && currentLoadedData.game_save != null && IsValidGenderId(currentLoadedData.game_save.genderId))
        {
            genderId = currentLoadedData.game_save.genderId;
            return true;
        }

        LoadGameData localData = ParseLoadGameData(GetLocalPlayerData(), "local current gender lookup");
        if (localData.game_save != null && IsValidGenderId(localData.game_save.genderId))
        {
            genderId = localData.game_save.genderId;
            return true;
        }

        genderId = MaleGenderId;
        return false;
    }

    private static string GetLastGenderKeyForCurrentUser()
    {
        return GetLastGenderKeyForUser(GetCurrentUserEmailForPrefs());
    }

    private static bool TryGetScopedLastGenderForCurrentUser(out int genderId)
    {
        return TryGetAuthoritativeGenderForCurrentUser(out genderId);
    }

    /// <summary>
    /// Keys differ only by the normalized email, so 'Ab' and ' ab ' share LastGender_ab.
    /// </summary>
    private static string GetLastGenderKeyForUser(string userEmail)
    {
        return LastGenderKey + "_" + NormalizeUserEmail(userEmail);
    }

    private static string GetRawLastGenderKeyForUser(string userEmail)
    {
        if (string.IsNullOrEmpty(userEmail))
        {
            userEmail = UnknownUserGenderKey;
        }

        return LastGenderKey + "_" + userEmail;
    }

    private static string NormalizeUserEmail(string userEmail)
    {
        if (string.IsNullOrWhiteSpace(userEmail))
        {
            return UnknownUserGenderKey;
        }

        return userEmail.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Prefers the logged-in email and falls back to the UserEmail PlayerPrefs value, which may be
    /// empty.
    /// </summary>
    private static string GetCurrentUserEmailForPrefs()
    {
        if (!string.IsNullOrEmpty(ManagerLogin.UserEmail))
        {
            return ManagerLogin.UserEmail;
        }

        return PlayerPrefs.GetString("UserEmail", string.Empty);
    }

    private static bool IsValidGenderId(int genderId)
    {
        return genderId == MaleGenderId || genderId == FemaleGenderId;
    }

    /// <summary>
    /// When the save holds owned outfits or an equipped id, that state is pushed into
    /// outfitSettings; otherwise outfitSettings loads its own data. Either way the save is then
    /// overwritten from GetSaveData, with a copied list.
    /// </summary>
    private void SetOutfits(GameDataSaver gameSave)
    {
        if (outfitSettings == null || gameSave == null)
        {
            return;
        }

        EnsureOutfitSettingsInitialized();
        if (gameSave.ownedOutfitIds != null && gameSave.ownedOutfitIds.Count > 0 || !string.IsNullOrEmpty(gameSave.equippedOutfitId))
        {
            outfitSettings.SetState(gameSave.ownedOutfitIds, gameSave.equippedOutfitId);
        }
        else
        {
            outfitSettings.LoadData();
        }

        CharacterOutfitSaveData data = outfitSettings.GetSaveData();
        gameSave.ownedOutfitIds = new List<string>(data.unlockedOutfitIds);
        gameSave.equippedOutfitId = data.equippedOutfitId;
    }

    /// <summary>
    /// Copies outfit state only from outfitSettings into the save, without applying saved state
    /// first.
    /// </summary>
    private void SyncOutfitsToGameSave(GameDataSaver gameSave)
    {
        if (outfitSettings == null || gameSave == null)
        {
            return;
        }

        EnsureOutfitSettingsInitialized();
        CharacterOutfitSaveData data = outfitSettings.GetSaveData();
        gameSave.ownedOutfitIds = new List<string>(data.unlockedOutfitIds);
        gameSave.equippedOutfitId = data.equippedOutfitId;
    }

    private void EnsureOutfitSettingsInitialized()
    {
        if (outfitSettings == null)
        {
            return;
        }

        // Runs before each outfit read or write, so the saver always uses the logged-in email.
        outfitSettings.InitializeSaver(ManagerLogin.UserEmail);
    }

    /// <summary>
    /// Builds the upload from the stored local blob rather than currentLoadedData. Gender comes
    /// from an explicit UI choice, then the per-user key, currentLoadedData and the blob's own
    /// value. Outfit and shoe fields are synced into that copy and written back through
    /// UpdateGameSave, so stored data matches what is posted.
    /// </summary>
    private void OnSetDataToCloud()
    {
        MMSaveLoadManagerMethodJson.FlushPendingWrites();
        LoadGameData localData = ParseLoadGameData(GetLocalPlayerData(), "local");

        if (string.IsNullOrEmpty(SaveId))
        {
            if (!string.IsNullOrEmpty(localData.save_id))
            {
                MainMenuController.SetSaveId(localData.save_id);
            }
            else
            {
                MainMenuController.SetSaveId("");
            }
        }

        if (SelectionGenderUIController.HasExplicitGenderSelection && SelectionGenderUIController.genderId.HasValue)
        {
            if (localData.game_save == null)
            {
                localData.game_save = new GameDataSaver();
            }

            localData.game_save.genderId = SelectionGenderUIController.genderId.Value;
        }

        if (localData.game_save == null)
        {
            localData.game_save = new GameDataSaver();
        }

        if (TryGetTrustedGenderForCloudSave(localData.game_save, out int trustedGenderId) &&
            localData.game_save.genderId != trustedGenderId)
        {
            localData.game_save.genderId = trustedGenderId;
        }

        SyncOutfitsToGameSave(localData.game_save);
        ShoeSaveSync.SyncBestShoesToGameSave(localData.game_save);

        GameDataSaver syncedGameSave = localData.game_save;
        // The lambda copies values and gives the stored save its own outfit list, so later edits
        // to syncedGameSave's list do not reach it.
        MMSaveLoadManagerMethodJson.UpdateGameSave(gameSave =>
        {
            gameSave.genderId = syncedGameSave.genderId;
            gameSave.ownedOutfitIds = syncedGameSave.ownedOutfitIds != null
                ? new List<string>(syncedGameSave.ownedOutfitIds)
                : new List<string>();
            gameSave.equippedOutfitId = syncedGameSave.equippedOutfitId;
            gameSave.bestShoeItemId = syncedGameSave.bestShoeItemId;
            gameSave.bestShoeLevel = syncedGameSave.bestShoeLevel;
            gameSave.bestShoeRunSpeed = syncedGameSave.bestShoeRunSpeed;
            gameSave.bestShoeRunAnimationSpeedMultiplier = syncedGameSave.bestShoeRunAnimationSpeedMultiplier;
        });
        PlayerPrefs.Save();

        // The constructor keeps the game_save reference and stamps its dateTime, so
        // localData.game_save changes too. It also takes scene and save_id from the active scene
        // and SaveId.
        PostGameSaveDataCloud postGameData = new PostGameSaveDataCloud(localData.game_save);
        // These assignments change only the in-memory copy; localData is not written back to
        // PlayerPrefs afterwards.
        localData.save_id = postGameData.save_id;
        localData.scene = postGameData.scene;

        RequestHelper cloudSaveRequest = new RequestHelper
        {
            Uri = enviroment.CurrentServerUrl + saveKey,
            Method = "POST",
            Timeout = CloudSaveRequestTimeoutSeconds,
            Headers = new Dictionary<string, string>
            {
                {"Content-Type", "application/json"},
                {"Authorization", "Bearer " + ApiManager.Instance.bearerToken}
            },
            Body = postGameData
        };

        RestClient.Request(cloudSaveRequest)
            .Then(response =>
            {
                // On success, memory is reloaded from the stored blob. Then a missing save_id is
                // filled from the posted id, and a missing created_at from updated_at.
                RefreshCurrentLoadedDataFromLocalBlob();
                if (string.IsNullOrEmpty(currentLoadedData.save_id))
                {
                    currentLoadedData.save_id = postGameData.save_id;
                }
                if (string.IsNullOrEmpty(currentLoadedData.created_at))
                {
                    currentLoadedData.created_at = currentLoadedData.updated_at;
                }

                StorageIconsController.SetStorageIcons?.Invoke(StorageIcons.CloudIcon);
                CompleteCloudSaveAfterTelemetryDrain();
            })
            .Catch(err =>
            {
                // RequestException adds network, HTTP, status and response details to the log.
                // Failures report false without waiting for a telemetry drain.
                if (err is RequestException requestException)
                {
                    Debug.LogError(
                        "Error saving game data to /save: " + requestException.Message +
                        " | " +
                        "networkError=" + requestException.IsNetworkError +
                        " | httpError=" + requestException.IsHttpError + " | " +
                        "statusCode=" + requestException.StatusCode +
                        " | response=" + requestException.Response);
                }
                else
                {
                    Debug.LogError("Error saving game data to /save: " + err.Message);
                }

                IsSaving = false;
                OnGameSavedInCloud?.Invoke(false);
            });
    }

    /// <summary>
    /// Waits up to TelemetryDrainTimeoutSeconds for ApiManager's queue before clearing IsSaving and
    /// reporting success; with no ApiManager it reports at once. A drain that does not finish only
    /// logs a warning, and the result is still true.
    /// </summary>
    private void CompleteCloudSaveAfterTelemetryDrain()
    {
        if (ApiManager.Instance == null)
        {
            IsSaving = false;
            OnGameSavedInCloud?.Invoke(true);
            return;
        }

        ApiManager.Instance.DrainQueueBeforeExit(TelemetryDrainTimeoutSeconds, drained =>
        {
            if (!drained)
            {
                Debug.LogWarning(
                    $"Cloud save completed, but API telemetry queue still has {ApiManager.Instance.PendingRequestCount} pending request(s). " +
                    "The queue was persisted and will retry while the session remains active or on the next launch.");
            }

            IsSaving = false;
            OnGameSavedInCloud?.Invoke(true);
        });
    }

    /// <summary>
    /// An explicit UI choice decides alone: if its id is invalid the method returns false and no
    /// later source is tried.
    /// </summary>
    private static bool TryGetTrustedGenderForCloudSave(GameDataSaver localGameSave, out int genderId)
    {
        if (SelectionGenderUIController.HasExplicitGenderSelection && SelectionGenderUIController.genderId.HasValue)
        {
            genderId = SelectionGenderUIController.genderId.Value;
            return IsValidGenderId(genderId);
        }

        if (TryGetScopedLastGenderForCurrentUser(out genderId))
        {
            return true;
        }

        if (currentLoadedData != null && currentLoadedData.game_save != null && IsValidGenderId(currentLoadedData.game_save.genderId))
        {
            genderId = currentLoadedData.game_save.genderId;
            return true;
        }

        if (localGameSave != null && IsValidGenderId(localGameSave.genderId))
        {
            genderId = localGameSave.genderId;
            return true;
        }

        genderId = MaleGenderId;
        return false;
    }
}

/// <summary>
/// Request body for the POST; SaveId is read at construction, device is the platform enum name and
/// sourceId the application version.
/// </summary>
[Serializable]
public class PostGameSaveDataCloud
{
    public string scene;
    public string save_id;
    public string device;
    public GameDataSaver game_save;
    public string sourceId;

    public PostGameSaveDataCloud(GameDataSaver gameData)
    {
        scene = SceneManager.GetActiveScene().name;
        save_id = GameDataSaveLoaderController.SaveId;
        device = Application.platform.ToString();
        game_save = gameData;
        game_save.dateTime = DateTime.Now.ToString("o");
        sourceId = Application.version;
    }
}

[Serializable]
public class GameDataSaver
{
    public string email;
    public List<string> keys = new List<string>();
    public List<string> jsonValues = new List<string>();
    public string dateTime;
    /// <summary>
    /// Starts at 3, which IsValidGenderId rejects, so a new save has no gender until one is
    /// assigned.
    /// </summary>
    public int genderId = 3;
    public List<string> ownedOutfitIds = new List<string>();
    public string equippedOutfitId;
    public string bestShoeItemId;
    public int bestShoeLevel;
    public float bestShoeRunSpeed;
    public float bestShoeRunAnimationSpeedMultiplier;

    // Convert the raw string field into a proper DateTime object
    public DateTime GetParsedDate()
    {
        // A blank string gives DateTime.MinValue, which the save comparisons treat as no date.
        return string.IsNullOrWhiteSpace(dateTime) ? DateTime.MinValue : DateTime.Parse(dateTime);
    }
}
