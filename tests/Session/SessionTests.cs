/*
 * End-to-end tests of the player session against a local HTTP test server: login, password reset
 * and account deletion, gender choice, picking between the local and cloud saves, the main menu,
 * local and cloud saving, saved scene-object state, saves around a level change, pause and quit,
 * and the telemetry request queue. The constructor clears the static state the game keeps across
 * scenes, such as the user, the loader flags, the armed world-travel load and the post-load save
 * flag. It also registers empty scenes the flows switch to. Dispose stops the server and drops
 * static event handlers. Scenes are built by registering a builder and loading it by name, so the
 * builder's objects are remade on every load and captured variables point to the newest ones.
 * Results are read from the server's recorded requests, PlayerPrefs and the loader's static
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using GallaTix.GarsaTo.Entities;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.UI;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so the constructor and Dispose run around every test
/// and the readonly server and assets are never shared.
/// </summary>
public class SessionTests : GameTest
{
    const string Email = "ana@test.io", Pass = "secret1";
    /// <summary>
    /// A private static flag of LevelTransitionPersistenceRoutine, reached through reflection.
    /// PostLoadRunning reads it to wait for the post-load save to end. The constructor clears it
    /// because static state outlives a single test.
    /// </summary>
    static readonly FieldInfo postLoadRunning = typeof(LevelTransitionPersistenceRoutine).GetField("_postLoadSaveRunning", BindingFlags.NonPublic | BindingFlags.Static);
    readonly Backend.BackendServer server = new Backend.BackendServer();
    readonly EnviromentSO env;
    readonly CharacterGenderSelectedSO genderSO;
    readonly GenderNameSO male, female;

    public SessionTests()
    {
        // SetUrls is called after Local is chosen, so the urls it sets follow that environment.
        env = Asset<EnviromentSO>(("CurrentEnviroment", EnvironmentType.Local));
        env.SetUrls();
        genderSO = Asset<CharacterGenderSelectedSO>();
        male = Asset<GenderNameSO>(("genderName", "Masculino"));
        female = Asset<GenderNameSO>(("genderName", "Femenino"));
        // The account has to exist before the tests sign in with Pass.
        server.AddAccount(Email, Pass);
        server.Start();
        // Clears the user and the stored email so no test starts inside another's session.
        SetUser("");
        PlayerPrefs.DeleteKey("UserEmail");
        GameDataSaveLoaderController.ResetRuntimeLoadState();
        SelectionGenderUIController.ResetPendingGenderSelection();
        // Drops any armed world-travel load and unhooks its sceneLoaded handler, both of which
        // live on static fields.
        WorldTravelRuntime.Clear();
        postLoadRunning.SetValue(null, false);
        // Scenes the flows may switch to are registered with empty builders, so loading them by
        // name needs no content.
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_MainMenu", () => { });
        SceneManager.RegisterSceneBuilder("Login", () => { });
        SceneManager.RegisterSceneBuilder("MMAdditiveLoadingScreen", () => { });
    }

    /// <summary>
    /// The static events are cleared so handlers that capture this test's locals don't fire in
    /// later tests.
    /// </summary>
    public override void Dispose()
    {
        server.Stop();
        base.Dispose();
        ManagerLogin.OnLoginSuccess = null;
        GameDataSaveLoaderController.OnLoadGame = null;
    }

    // ---- helpers: the server stand-in, the session, scenes ----

    static void SetUser(string email)
    {
        // UserEmail is set through reflection on ManagerLogin and mirrored in PlayerPrefs, keeping
        // the two copies of the user in step.
        typeof(ManagerLogin).GetProperty("UserEmail").SetValue(null, email);
        PlayerPrefs.SetString("UserEmail", email);
    }

    /// <summary>
    /// Sends a POST to the test server synchronously, with an optional bearer token, and parses the
    /// reply as JSON. The calling test blocks until the reply arrives.
    /// </summary>
    static JsonNode Http(string path, string body, string token = null)
    {
        using var http = new HttpClient();
        var msg = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:3000/" + path) { Content = new StringContent(body) };
        if (token != null) msg.Headers.Add("Authorization", "Bearer " + token);
        return JsonNode.Parse(http.Send(msg).Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// Signs in with the shared test password and returns the id and refresh tokens from the reply.
    /// </summary>
    static (string id, string refresh) Tokens(string email = Email)
    {
        var r = Http("v1/accounts:signInWithPassword?key=k", "{\"email\":\"" + email + "\",\"password\":\"" + Pass + "\"}");
        return ((string)r["idToken"], (string)r["refreshToken"]);
    }

    /// <summary>
    /// A save blob whose only key, k, holds the save id, so GetGameSaveEntry("k") tells which save
    /// was loaded: for id cloud it reads cloud. Gender defaults to 3, outside the 0 and 1 that
    /// GenderUI maps.
    /// </summary>
    static string SaveJson(string id, string scene, string date, int gender = 3) =>
        "{\"save_id\":\"" + id + "\",\"scene\":\"" + scene + "\",\"game_save\":{\"keys\":[\"k\"],\"jsonValues\":[\"" + id + "\"],\"dateTime\":\"" + date + "\",\"genderId\":" + gender + "}}";

    /// <summary>
    /// Counts only POST /save requests, which are the cloud saves.
    /// </summary>
    static int CloudPosts(Backend.BackendServer s) => s.Requests.Count(r => r.Method == "POST" && r.Path == "/save");

    /// <summary>
    /// The local save kept in PlayerPrefs under GameData followed by the test email.
    /// </summary>
    static LoadGameData LocalSave => JsonUtility.FromJson<LoadGameData>(PlayerPrefs.GetString("GameData" + Email));

    /// <summary>
    /// The environment is put first, ahead of any extra field settings.
    /// </summary>
    ApiManager Api(params (string, object)[] extra) => MakeWith<ApiManager>("Api", extra.Prepend(("enviroment", (object)env)).ToArray());

    // Signs in at the server stand-in as ManagerLogin does and hands the tokens to ApiManager.
    ApiManager SignedInApi(params (string, object)[] extra)
    {
        // The user is set before ApiManager is made. The tokens come from a direct sign-in at the
        // server.
        SetUser(Email);
        var api = Api(extra);
        var (id, refresh) = Tokens();
        api.SaveBearerToken(id, refresh);
        return api;
    }

    /// <summary>
    /// Gender index 0 maps to the male name asset and 1 to the female one.
    /// </summary>
    SelectGenderUISettingsSO GenderUI() => Asset<SelectGenderUISettingsSO>(("genderData", new[] {
        new SelectGenderData { genderIndex = 0, genderName = male }, new SelectGenderData { genderIndex = 1, genderName = female } }));

    // The save loader sits on the DontDestroyOnLoad backend object next to ApiManager.
    GameDataSaveLoaderController Loader()
    {
        // Attaches to the existing ApiManager's object, so an ApiManager must have been made
        // first. A second call adds a second loader component.
        var l = ApiManager.Instance.gameObject.AddComponent<GameDataSaveLoaderController>();
        Set(l, "enviroment", env);
        Set(l, "genderSettings", genderSO);
        Set(l, "genderUISettings", GenderUI());
        Set(l, "maleReference", male);
        Set(l, "femaleReference", female);
        return l;
    }

    static void Level(string name, Action build)
    {
        // The builder runs when the scene loads, so everything it makes belongs to the new scene.
        SceneManager.RegisterSceneBuilder(name, build);
        SceneManager.LoadScene(name);
    }

    static T Ui<T>(string name, Transform parent) where T : Component => Rect(name, parent).gameObject.AddComponent<T>();

    static RectTransform Rect(string name, Transform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    static Button Btn(string name, Transform parent)
    {
        var b = Ui<Button>(name, parent);
        b.targetGraphic = b.gameObject.AddComponent<Image>();
        // Each button gets a child TextMeshProUGUI label.
        Ui<TextMeshProUGUI>("Text", b.transform);
        return b;
    }

    static TMP_InputField Field(string name, Transform parent)
    {
        var f = Ui<TMP_InputField>(name, parent);
        f.targetGraphic = f.gameObject.AddComponent<Image>();
        // TMP_InputField draws its text through textComponent, so a child text object is assigned.
        f.textComponent = Ui<TextMeshProUGUI>("Text", f.transform);
        return f;
    }

    static Character Player(string name = "Koala")
    {
        var c = Make<Character>(name);
        c.CharacterType = Character.CharacterTypes.Player;
        return c;
    }

    /// <summary>
    /// The player is handed to the LevelManager through SceneCharacters.
    /// </summary>
    static LevelManager Levels(Character player) => MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));

    /// <summary>
    /// Saving and loading are wired through two event assets named Save and Load.
    /// </summary>
    static SaveDataManager Saves() => MakeWith<SaveDataManager>("SaveData", ("saveGameEventReference", Asset<SaveDataEventsSO>(("eventName", "Save"))),
        ("loadGameEventReference", Asset<SaveDataEventsSO>(("eventName", "Load"))));

    // ---- J1, J2: the login screen ----

    ManagerLogin LoginScreen()
    {
        // Api() runs first so ApiManager exists before ManagerLogin wakes.
        Api();
        var form = Rect("Form");
        var login = Asset<LoginDataSO>();
        var gender = MakeWith<SelectionGenderUIController>("Gender", ("genderSettings", genderSO), ("loginData", login));
        InputFieldActivatorHandler Act(string n) => MakeWith<InputFieldActivatorHandler>(n, ("inputFieldParent", (Transform)form));
        // Every screen element is passed by field name. nextSceneName is the main menu, which the
        // constructor registered as an empty scene.
        var m = MakeWith<ManagerLogin>("ManagerLogin", ("environment", env), ("loginDataSO", login), ("genderController", gender),
            ("inputFieldActivatorHandler", Act("A")), ("inputEmailRecoverActivatorHandler", Act("B")), ("inputDeleteActivatorHandler", Act("C")),
            ("nextSceneName", "GarsaTo_Dev_MainMenu"), ("registerSceneName", "Register"),
            ("emailInputField", Field("Email", form)), ("passwordInputField", Field("Password", form)), ("messageText", Ui<TextMeshProUGUI>("Msg", form)),
            ("loginButton", Btn("Login", form)), ("resetScreenButton", Btn("Forgot", form)), ("loginScreenButton", Btn("Back", form)),
            ("showHidePasswordButton", Btn("Show", form)), ("showHideDeletePasswordButton", Btn("ShowDel", form)), ("registerButton", Btn("Register", form)),
            ("deleteAccountButton", Btn("Delete", form)), ("comfirmDeleteAccountButton", Btn("ConfirmDelete", form)), ("deleteAccountCancelButton", Btn("CancelDelete", form)),
            ("resetScreen", Ui<CanvasGroup>("Reset", form)), ("loadingScreen", Ui<CanvasGroup>("Loading", form)), ("deleteScreen", Ui<CanvasGroup>("DeleteScr", form)),
            ("resetButton", Btn("SendReset", form)), ("emailInputResetField", Field("ResetEmail", form)), ("emailInputDeleteField", Field("DeleteEmail", form)),
            ("passwordInputDeleteField", Field("DeletePassword", form)), ("messageResetText", Ui<TextMeshProUGUI>("ResetMsg", form)), ("messageDeleteText", Ui<TextMeshProUGUI>("DeleteMsg", form)));
        // Two frames let the components run Start before the test types anything.
        Frames(2);
        return m;
    }

    static bool SignIn(ManagerLogin m, string email, string password)
    {
        m.emailInputField.text = email;
        m.passwordInputField.text = password;
        m.loginButton.onClick.Invoke();
        // && binds tighter than ||, so the wait ends on reaching nextSceneName or on any message
        // other than the success text. The success text alone keeps it waiting for the scene
        // change. The result is what Until returns.
        return Until(() => SceneManager.GetActiveScene().name == m.nextSceneName || m.messageText.text.Length > 0 && m.messageText.text != "Inicio de sesión exitoso");
    }

    /// <summary>
    /// The email is typed with surrounding spaces and must be stored without them. The bearer token
    /// in PlayerPrefs must equal ApiManager's, and the refresh token is kept as well.
    /// </summary>
    [Fact]
    public void J01_Login_SignsInSavesTheTokenAndLoadsTheNextScene()
    {
        var m = LoginScreen();
        bool raised = false;
        ManagerLogin.OnLoginSuccess += () => raised = true;
        Assert.True(SignIn(m, " " + Email + " ", Pass));
        Assert.Equal("GarsaTo_Dev_MainMenu", SceneManager.GetActiveScene().name);
        Assert.True(raised);
        Assert.Equal(Email, PlayerPrefs.GetString("UserEmail"));
        Assert.StartsWith("id.", PlayerPrefs.GetString("BearerToken"));
        Assert.Equal(PlayerPrefs.GetString("BearerToken"), ApiManager.Instance.bearerToken);
        Assert.StartsWith("refresh.", ApiManager.Instance.refreshToken);
    }

    /// <summary>
    /// A wrong password shows the error text, stays off the next scene and stores no token. An
    /// address with no at sign must be refused before any request, so the server's request count is
    /// unchanged five frames later.
    /// </summary>
    [Fact]
    public void J01_Login_RefusesAWrongPasswordAndAMalformedEmail()
    {
        var m = LoginScreen();
        Assert.True(SignIn(m, Email, "wrong"));
        Assert.Equal("Correo electrónico o contraseña incorrectos.", m.messageText.text);
        Assert.NotEqual("GarsaTo_Dev_MainMenu", SceneManager.GetActiveScene().name);
        Assert.False(PlayerPrefs.HasKey("BearerToken"));

        int sent = server.Requests.Count;
        m.emailInputField.text = "ana.test.io";
        m.loginButton.onClick.Invoke();
        Frames(5);
        Assert.Equal(sent, server.Requests.Count);
    }

    /// <summary>
    /// The reset screen sends one reset for the email and shows a message starting with Si existe.
    /// Back on the login screen, deleting with the right password removes the account at the
    /// server.
    /// </summary>
    [Fact]
    public void J02_ResetAndDelete_PostsTheResetThenSignsInAndDeletesTheAccount()
    {
        var m = LoginScreen();
        m.resetScreenButton.onClick.Invoke();
        m.emailInputResetField.text = Email;
        m.resetButton.onClick.Invoke();
        Assert.True(Until(() => m.messageResetText.text.StartsWith("Si existe")));
        Assert.Equal(new[] { Email }, server.PasswordResets);

        m.loginScreenButton.onClick.Invoke();
        m.deleteAccountButton.onClick.Invoke();
        m.emailInputDeleteField.text = Email;
        m.passwordInputDeleteField.text = Pass;
        m.comfirmDeleteAccountButton.onClick.Invoke();
        Assert.True(Until(() => m.messageDeleteText.text == "Cuenta eliminada correctamente"));
        Assert.Equal(new[] { Email }, server.Deletions);
        Assert.False(server.HasAccount(Email));
    }

    /// <summary>
    /// The confirm button is disabled while the delete request runs. After the wrong-password
    /// reply, both it and cancel are enabled again and the account stays.
    /// </summary>
    [Fact]
    public void J02_Delete_AWrongPasswordKeepsTheAccountAndReenablesTheButtons()
    {
        var m = LoginScreen();
        m.deleteAccountButton.onClick.Invoke();
        m.emailInputDeleteField.text = Email;
        m.passwordInputDeleteField.text = "wrong";
        m.comfirmDeleteAccountButton.onClick.Invoke();
        Assert.False(m.comfirmDeleteAccountButton.interactable);
        Assert.True(Until(() => m.messageDeleteText.text.Length > 0));
        Assert.Equal("Correo o contraseña incorrectos.", m.messageDeleteText.text);
        Assert.True(m.comfirmDeleteAccountButton.interactable && m.deleteAccountCancelButton.interactable);
        Assert.True(server.HasAccount(Email));
        Assert.Empty(server.Deletions);
    }

    // ---- J3: gender ----

    void PickGender(GenderNameSO choice)
    {
        // The user is set first because the choice is stored per user. The controller then
        // receives the SelectFemale or SelectMale event.
        SetUser(Email);
        MakeWith<SelectionGenderUIController>("GenderSelection", ("genderSettings", genderSO), ("loginData", Asset<LoginDataSO>(("userEmail", Email))),
            ("genderUISettings", GenderUI()), ("maleReference", male), ("femaleReference", female), ("_audioSource", Make<AudioSource>()));
        UIEvent.Trigger(choice == female ? UIEventTypes.SelectFemale : UIEventTypes.SelectMale, null);
    }

    /// <summary>
    /// After picking female, index 1 is stored under both per-user keys and in the local save. The
    /// asset's selection is then set to 0, yet the player built afterwards shows the Female model,
    /// so the swap doesn't just follow that field.
    /// </summary>
    [Fact]
    public void J03_Gender_TheFemaleChoiceIsStoredForTheUserAndShownAtLevelStart()
    {
        PickGender(female);
        Assert.True(genderSO.genderSelected);
        Assert.Equal(1, PlayerPrefs.GetInt("SaveGenderSelection_" + Email, -1));
        Assert.Equal(1, PlayerPrefs.GetInt("LastGender_" + Email, -1));
        Assert.Equal(1, LocalSave.game_save.genderId);
        Assert.True(SelectionGenderUIController.HasExplicitGenderSelection);

        genderSO.genderSelection = 0;
        // The player is built inactive so the gender swap wakes with its settings and model list
        // already set.
        var koala = new GameObject("Koala");
        koala.SetActive(false);
        var models = new[] { new GameObject("Male"), new GameObject("Female") };
        foreach (var model in models) model.transform.SetParent(koala.transform, false);
        var character = koala.AddComponent<Character>();
        character.CharacterType = Character.CharacterTypes.Player;
        koala.AddComponent<Health>();
        koala.AddComponent<CharacterHandleWeapon>();
        var swap = koala.AddComponent<CharacterGenderSelection>();
        Set(swap, "settings", genderSO);
        swap.CharacterModels = models;
        koala.SetActive(true);
        Frames(2);
        Assert.False(models[0].activeSelf);
        Assert.True(models[1].activeSelf);
        Assert.Same(models[1], character.CharacterModel);
    }

    /// <summary>
    /// A cloud save dated 2030 with gender 0 still becomes the loaded game. The gender stays 1,
    /// both in the asset and in the local save.
    /// </summary>
    [Fact]
    public void J03_Gender_TheLocalChoiceSurvivesANewerCloudSaveWithTheOtherGender()
    {
        PickGender(female);
        var api = SignedInApi();
        Http("save", SaveJson("cloud", "GarsaTo_Dev_Level2", "2030-01-01T00:00:00", 0), api.bearerToken);
        Loader().GetDataFromDataBase();
        Assert.True(Until(() => GameDataSaveLoaderController.IsGameLoaded));
        Assert.Equal("cloud", GameDataSaveLoaderController.SaveId);
        Assert.Equal(1, genderSO.genderSelection);
        Assert.Equal(1, LocalSave.game_save.genderId);
    }

    // ---- J4: loading the save after login ----

    [Fact]
    public void J04_LoadAfterLogin_TakesTheCloudSaveIntoPrefsAndRaisesOnLoadGame()
    {
        // The loader exists before sign-in, and a cloud save is already on the server, so the load
        // that follows login finds it. Its id, scene, key k and gender 1 must reach PlayerPrefs
        // and the gender asset.
        var m = LoginScreen();
        Loader();
        Http("save", SaveJson("cloud-1", "GarsaTo_Dev_Level2", "2024-05-01T10:00:00", 1), Tokens().id);
        bool loaded = false;
        GameDataSaveLoaderController.OnLoadGame += () => loaded = true;
        Assert.True(SignIn(m, Email, Pass));
        Assert.True(Until(() => loaded));
        Assert.Equal("cloud-1", GameDataSaveLoaderController.SaveId);
        Assert.Equal("cloud-1", PlayerPrefs.GetString("saveId"));
        Assert.Equal("GarsaTo_Dev_Level2", LocalSave.scene);
        Assert.Equal("cloud-1", MMSaveLoadManagerMethodJson.GetGameSaveEntry("k"));
        Assert.Equal(1, genderSO.genderSelection);
        Assert.Equal(1, PlayerPrefs.GetInt("LastGender_" + Email, -1));
    }

    /// <summary>
    /// A local save on the main menu loses to an older cloud level, and cloud saves on Login or
    /// ChessMinigame lose to an older local level. A newer local save wins, equal dates go to the
    /// cloud, and a cloud save without a date loses. With no cloud save at all, the local one loads
    /// even with no date.
    /// </summary>
    [Theory]
    [InlineData("GarsaTo_Dev_MainMenu", "2024-05-03", "GarsaTo_Dev_Level1", "2024-05-01", "cloud")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-01", "Login", "2024-05-03", "local")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-01", "ChessMinigame", "2024-05-03", "local")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-03", "GarsaTo_Dev_Level2", "2024-05-01", "local")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-02", "GarsaTo_Dev_Level2", "2024-05-02", "cloud")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-01", "GarsaTo_Dev_Level2", "", "local")]
    [InlineData("GarsaTo_Dev_Level1", "", null, null, "local")]
    public void J04_LoadAfterLogin_ChoosesBetweenTheLocalAndTheCloudSave(string localScene, string localDate, string cloudScene, string cloudDate, string winner)
    {
        var api = SignedInApi();
        PlayerPrefs.SetString("GameData" + Email, SaveJson("local", localScene, localDate));
        // A null cloud scene means no cloud save is posted.
        if (cloudScene != null) Http("save", SaveJson("cloud", cloudScene, cloudDate), api.bearerToken);
        Loader().GetDataFromDataBase();
        Assert.True(Until(() => GameDataSaveLoaderController.IsGameLoaded));
        Assert.Equal(winner, GameDataSaveLoaderController.SaveId);
        Assert.Equal(winner, MMSaveLoadManagerMethodJson.GetGameSaveEntry("k"));
    }

    // ---- J5: the main menu ----

    Button[] menu;
    /// <summary>
    /// These fields are assigned inside the main menu's scene builder, so they refer to the objects
    /// of the latest load.
    /// </summary>
    GameObject overwriteWarning;
    Button confirmOverwrite, safeEntry;
    TeleportSettingsSO teleports;
    SaveSlotSelectorSO slot;

    // "GarsaTo_Dev_MainMenu" with its view, credits and controller; the save is then loaded as after login.
    void MainMenuAfterLogin(string savedScene)
    {
        SignedInApi();
        PlayerPrefs.SetString("GameData" + Email, SaveJson("old", savedScene, "2024-05-01T00:00:00"));
        // One active teleport and a saved slot, so the new-game test can see both reset.
        teleports = Asset<TeleportSettingsSO>(("teleportData", new List<TeleportData> { new TeleportData { isActived = true } }));
        slot = Asset<SaveSlotSelectorSO>(("gameSaved", true));
        Level("GarsaTo_Dev_MainMenu", () =>
        {
            Make<MMPersistanceManagerExtended>("MMPersistenceManager");
            var view = Rect("MainMenuView");
            // menu[0] is New Game, menu[1] Continue and menu[2] Credits.
            menu = new[] { Btn("NewGame", view), Btn("Continue", view), Btn("Credits", view) };
            overwriteWarning = Rect("Warning", view).gameObject;
            confirmOverwrite = Btn("ConfirmOverwrite", overwriteWarning.transform);
            safeEntry = Btn("RefreshPlayerPosition_Button", view);
            var mv = MakeWith<MainMenuView_v2>("View", ("mainMenuBg", Rect("Bg", view)), ("loadingSlider", Ui<Slider>("Slider", view)),
                ("loadingTitleTxt", Ui<TextMeshProUGUI>("Title", view)), ("loadingValueTxt", Ui<TextMeshProUGUI>("Value", view)), ("loadingTime", 1f),
                ("townImage", Rect("Town", view)), ("menuImage", Rect("Menu", view)), ("gameNameImg", Rect("Name", view)), ("menuButtons", menu),
                ("alert", Ui<CanvasGroup>("Alert", view)), ("levelsContent", Ui<CanvasGroup>("Levels", view)), ("startLevelContent", Ui<CanvasGroup>("Start", view)),
                ("gameOverwriteWarning", overwriteWarning), ("cancelOverwriteButton", Btn("CancelOverwrite", overwriteWarning.transform)),
                ("confirmOverwriteButton", confirmOverwrite), ("refreshPlayerPositionButton", safeEntry));
            var credits = Rect("Credits");
            var cv = MakeWith<CreditsView>("CreditsView", ("cashIcon", Rect("Cash", credits)), ("credits", Rect("Text", credits)),
                ("canvasGroup", Ui<CanvasGroup>("Group", credits)), ("closeButtonRoot", (RectTransform)Btn("Close", credits).transform));
            MakeWith<MainMenuController>("MainMenuController", ("mainMenuView", mv), ("creditsView", cv), ("goToLevel", Make<GoToLevelEntryPoint>()),
                ("saveSlotSelector", MakeWith<SaveSlotSelector>("Slot", ("_slotSelected", slot))), ("teleportSettingsSO", new[] { teleports }),
                ("videoData", Asset<IntroVideosDataSO>(("videoReferences", new List<IntroVideoStoraged>()))));
        });
        // The save is loaded only after the main menu scene is up, as it is after login.
        Loader().GetDataFromDataBase();
        Assert.True(Until(() => GameDataSaveLoaderController.IsGameLoaded));
    }

    /// <summary>
    /// A save in a level continues in that level. A save left on the main menu loads the intro
    /// video scene instead.
    /// </summary>
    [Theory]
    [InlineData("GarsaTo_Dev_Level3", "GarsaTo_Dev_Level3")]
    [InlineData("GarsaTo_Dev_MainMenu", "GarsaTo_Dev_Video1")]
    public void J05_MainMenu_ContinueLoadsTheSavedSceneOrTheIntro(string saved, string loaded)
    {
        // The destination has to be registered before Continue can load it.
        SceneManager.RegisterSceneBuilder(loaded, () => { });
        MainMenuAfterLogin(saved);
        Assert.True(menu[1].gameObject.activeSelf);
        menu[1].onClick.Invoke();
        Assert.True(Until(() => SceneManager.GetActiveScene().name == loaded));
    }

    /// <summary>
    /// A first save is made in Level1 with 3 Cash_Metal, giving New Game something to overwrite.
    /// </summary>
    [Fact]
    public void J05_MainMenu_NewGameAfterConfirmingStartsAFreshSave()
    {
        SetUser(Email);
        SaveDataManager saves = null;
        Level("GarsaTo_Dev_Level1", () => { WalletLevel()(); saves = Saves(); });
        Inventory.FindInventory("KoalaMainInventory", "Player1").AddItem(Resources.Load<InventoryItem>("Items/Cash_Metal"), 3);
        saves.SaveGame();
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Video1", () => { });
        MainMenuAfterLogin("GarsaTo_Dev_Level2");
        Assert.Equal("old", GameDataSaveLoaderController.SaveId);

        // New Game only opens the overwrite warning. Five frames later the menu scene is still
        // active, so nothing starts until the confirm.
        menu[0].onClick.Invoke();
        Assert.True(overwriteWarning.activeSelf);
        Frames(5);
        Assert.Equal("GarsaTo_Dev_MainMenu", SceneManager.GetActiveScene().name);
        confirmOverwrite.onClick.Invoke();
        // The confirmed new game gets a fresh GUID save id, also stored in PlayerPrefs. The local
        // blob is deleted, the teleport deactivated and the slot flag cleared. A rebuilt Level1
        // then holds no Cash_Metal.
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "GarsaTo_Dev_Video1"));
        Assert.True(Guid.TryParse(GameDataSaveLoaderController.SaveId, out _));
        Assert.Equal(GameDataSaveLoaderController.SaveId, PlayerPrefs.GetString("saveId"));
        Assert.False(PlayerPrefs.HasKey("GameData" + Email));
        Assert.False(teleports.teleportData[0].isActived);
        Assert.False(slot.gameSaved);
        Level("GarsaTo_Dev_Level1", WalletLevel());
        Frames(2);
        Assert.Equal(0, Inventory.FindInventory("KoalaMainInventory", "Player1").GetQuantity("Cash_Metal"));
    }

    /// <summary>
    /// The level builder makes PointOfEntry0 to PointOfEntry7 at (i, 2i, 0), names with the
    /// PointOfEntry prefix WorldTravelRuntime looks up. Level2 should use entry 7 at (7, 14, 0).
    /// For Level5 the -1 means the safe-entry button isn't interactable, and clicking it leaves the
    /// main menu active after 30 frames.
    /// </summary>
    [Theory]
    [InlineData("GarsaTo_Dev_Level2", 7)]
    [InlineData("GarsaTo_Dev_Level5", -1)]
    public void J05_MainMenu_ContinueAtSafeEntryPlacesThePlayerAtTheLevelsSafePoint(string saved, int entry)
    {
        Transform koala = null;
        Transform[] points = null;
        SceneManager.RegisterSceneBuilder(saved, () =>
        {
            points = Enumerable.Range(0, 8).Select(i => { var t = new GameObject("PointOfEntry" + i).transform; t.position = new Vector3(i, 2 * i, 0); return t; }).ToArray();
            var c = Player();
            Levels(c);
            koala = c.transform;
        });
        MainMenuAfterLogin(saved);
        Assert.Equal(entry >= 0, safeEntry.interactable);
        safeEntry.onClick.Invoke();
        if (entry < 0)
        {
            Frames(30);
            Assert.Equal("GarsaTo_Dev_MainMenu", SceneManager.GetActiveScene().name);
            return;
        }
        // The player is moved only after spawning, so the wait polls until its position equals the
        // entry's.
        Assert.True(Until(() => koala != null && koala.position == points[entry].position));
        Assert.Equal(saved, SceneManager.GetActiveScene().name);
    }

    // ---- J6: saving locally and to the cloud ----

    // A level with the persistence manager, one saved gate and the bed that owns the save requests.
    void SavingLevel()
    {
        // The cloud save checked later carries this save id and runs through the loader made here.
        SignedInApi();
        Loader();
        MainMenuController.SetSaveId("save-6");
        Level("GarsaTo_Dev_Level1", () =>
        {
            Make<MMPersistanceManagerExtended>("MMPersistenceManager");
            // The saver's entry shows up in the save as GarsaTo_Dev_Level1-Gate, the scene name
            // joined to the saver's name.
            MakeWith<ElementActiveStateSaver>("Gate", ("elementsToSaveState", new[] { new GameObject("GateLeaf").transform }));
            Make<BedController>("Bed");
        });
    }

    /// <summary>
    /// The callback gets true, both the local blob and the cloud save hold the gate's entry, and
    /// IsSaving is false again afterwards.
    /// </summary>
    [Fact]
    public void J06_Save_AnImmediateSaveWritesTheLocalBlobAndPostsItToTheCloud()
    {
        SavingLevel();
        bool? done = null;
        Assert.True(BedController.TryRequestImmediateSave(ok => done = ok));
        Assert.True(Until(() => done != null));
        Assert.True(done);
        Assert.Contains("GarsaTo_Dev_Level1-Gate", PlayerPrefs.GetString("GameData" + Email));
        var cloud = JsonNode.Parse(server.SaveOf(Email));
        Assert.Equal("save-6", (string)cloud["save_id"]);
        Assert.Equal("GarsaTo_Dev_Level1", (string)cloud["scene"]);
        Assert.Contains("GarsaTo_Dev_Level1-Gate", cloud["game_save"].ToJsonString());
        Assert.False(GameDataSaveLoaderController.IsSaving);
    }

    /// <summary>
    /// While the first save is in flight, a second immediate request and two autosave requests
    /// arrive. The first callback sees exactly one cloud post. After 120 more frames there are only
    /// two posts, and the second callback also got true.
    /// </summary>
    [Fact]
    public void J06_Save_OneSaveInFlightFoldsLaterRequestsIntoOneFollowUp()
    {
        SavingLevel();
        bool? first = null, second = null;
        int postsAtFirst = -1;
        BedController.TryRequestImmediateSave(ok => { first = ok; postsAtFirst = CloudPosts(server); });
        BedController.SetAutoSave();
        BedController.TryRequestImmediateSave(ok => second = ok);
        BedController.SetAutoSave();
        Assert.True(Until(() => second != null));
        Frames(120);
        Assert.True(first == true && second == true);
        Assert.Equal(1, postsAtFirst);
        Assert.Equal(2, CloudPosts(server));
    }

    /// <summary>
    /// With the server stopped the callback gets false, yet the local blob is written and IsSaving
    /// is cleared. The next request after the restart then saves to the cloud.
    /// </summary>
    [Fact]
    public void J06_Save_ACloudFailureKeepsTheLocalSaveAndReleasesTheLock()
    {
        SavingLevel();
        server.Stop();
        bool? done = null;
        BedController.TryRequestImmediateSave(ok => done = ok);
        Assert.True(Until(() => done != null));
        Assert.False(done);
        Assert.False(GameDataSaveLoaderController.IsSaving);
        Assert.Contains("GarsaTo_Dev_Level1-Gate", PlayerPrefs.GetString("GameData" + Email));

        server.Start();
        done = null;
        BedController.TryRequestImmediateSave(ok => done = ok);
        Assert.True(Until(() => done != null));
        Assert.True(done);
        Assert.Contains("GarsaTo_Dev_Level1-Gate", server.SaveOf(Email));
    }

    // The legacy LocalStorageHandler: a game saved with SaveAllGame comes back when the scene starts again.
    [Fact]
    public void J06_LegacySave_TheNextStartRestoresTheSavedGame()
    {
        // Build reassigns these locals on every load, so after the reload they hold the new
        // scene's objects.
        MoneyHandler money = null; TimeOfDayHandler clock = null; Health health = null; CharacterBattle battle = null;
        NPC oma = null; DialogueZone zone = null; LocalStorageHandler store = null;
        void Build()
        {
            var koala = Player();
            health = koala.gameObject.AddComponent<CharacterHealth>();
            battle = koala.gameObject.AddComponent<CharacterBattle>();
            var bag = MakeWith<InventoryExtended>("KoalaMainInventory", ("Content", new InventoryItem[8]));
            MakeWith<WalletInventory>("KoalaMoneyInventory", ("Content", new InventoryItem[1]), ("Persistent", false));
            Levels(koala);
            money = MakeWith<MoneyHandler>("MoneyHandler", ("coinReference", Resources.Load<InventoryItem>("Items/Coin")));
            // At 0 game minutes per second the clock moves only through AdvanceGameMinutes, so
            // ElapsedTime can be compared exactly after the reload.
            clock = MakeWith<TimeOfDayHandler>("Clock", ("gameMinutesPerSecond", 0f));
            var npcs = new GameObject("NPCs").transform;
            zone = Make<DialogueZone>("Oma");
            oma = MakeWith<NPC>("OmaNpc", ("dialogueZone", zone));
            oma.transform.SetParent(npcs);
            // Oma's mission needs 2 Corn. Her permanent dialog line is what her zone is expected
            // to show once she waits for the items.
            var data = new NPCData { id = "oma", npc = oma, mainDialogues = new List<string> { "Hola" }, permanentDialog = new List<string> { "¿Y el maíz?" },
                endDialog = new List<string>(), givenItems = new List<InventoryItem>(), givenItemsAfterCompleteMission = new List<InventoryItem>(),
                itemsToComplete = new List<ItemToComplete> { new ItemToComplete { item = Asset<InventoryItem>(("ItemID", "Corn")), quantity = 2 } },
                objectsToEnable = new List<GameObject>(), objectsToDisable = new List<GameObject>(), idNextNPCs = new List<string>() };
            var ui = MakeWith<UI_Quests>("UIQuests", ("questText", Make<Text>("QuestText")), ("questsPanel", Rect("QuestPanel")));
            var missions = MakeWith<MissionsManager>("Missions", ("mainMissions", new List<Mission> { new Mission { missionId = "m1", npcs = new List<NPCData> { data }, onMissionCompleted = new UnityEvent() } }),
                ("quests", MakeWith<QuestsManager>("Quests", ("quests", new List<QuestData>()), ("uiQuests", ui))), ("itemPicker", Make<ItemPicker>("Picker")), ("gameInventory", bag),
                ("missionLog", MakeWith<MissionLog>("Log", ("missionsLog", Make<TextMeshProUGUI>("LogText")))), ("controlStatusMission", Make<Image>("Bar")));
            store = MakeWith<LocalStorageHandler>("LocalStorage", ("availableItems", new List<InventoryItem>()), ("timeOfDayHandler", clock), ("moneyHandler", money),
                ("missionsManager", missions), ("inventory", (Inventory)bag), ("uiQuests", ui), ("chestsParent", new GameObject("Chests").transform),
                ("npcsParent", npcs), ("pickableItemsParent", new GameObject("Pickables").transform));
        }
        Level("GarsaTo_Dev_Level1", Build);
        Frames(2);
        money.AddCommonMoney(120);
        clock.AdvanceGameMinutes(150);
        health.SetHealth(6f);
        battle.ChangeDamageDoneByWeapon(7f);
        float savedTime = clock.ElapsedTime;
        // Two button actions on her zone move Oma into WaitingForItemsToComplete before the save.
        for (int i = 0; i < 2; i++) zone.TriggerButtonAction();
        Assert.Equal(NPCState.WaitingForItemsToComplete, (NPCState)oma.GetNPCState().status);
        store.SaveAllGame();

        // Loading the scene again rebuilds every object, so the asserted values must come from the
        // saved game.
        Level("GarsaTo_Dev_Level1", Build);
        Frames(2);
        Assert.Equal(120, money.CoinsQuantity);
        Assert.Equal(savedTime, clock.ElapsedTime);
        Assert.Equal(6f, health.CurrentHealth);
        Assert.Equal(7f, battle.DamageLevel);
        Assert.Equal(NPCState.WaitingForItemsToComplete, (NPCState)oma.GetNPCState().status);
        // After the reload her zone holds only the permanent line.
        Assert.Equal("¿Y el maíz?", zone.Dialogue.Single().DialogueLine);
    }

    // ---- J7: scene object state ----

    [Fact]
    public void J07_SceneState_SavedObjectsComeBackInTheNextSession()
    {
        SetUser(Email);
        MainMenuController.SetSaveId("save-7");
        // Build reassigns these on every load.
        GameObject gate = null, crate = null, koala = null, coin = null;
        SaveDataManager saves = null;
        void Build()
        {
            Make<MMPersistanceManagerExtended>("MMPersistenceManager");
            saves = Saves();
            gate = new GameObject("GateB");
            MakeWith<ElementActiveStateSaver>("Gates", ("elementsToSaveState", new[] { new GameObject("GateA").transform, gate.transform }));
            crate = new GameObject("Crate");
            MakeWith<ElementPositionSaver>("Crates", ("elementsToSaveState", new[] { crate.transform }));
            koala = Make<PlayerPositionSaver>("Koala").gameObject;
            var loot = Make<PickableItemsStateSaver>("Loot");
            coin = Make<PickableItem>("Coin1", loot.transform).gameObject;
            Make<PickableItem>("Coin2", loot.transform);
        }
        Level("GarsaTo_Dev_Level1", Build);
        gate.SetActive(false);
        crate.transform.position = new Vector3(3, 4, 0);
        koala.transform.position = new Vector3(5, 6, 0);
        coin.GetComponent<PickableItem>().SetPicked();
        saves.SaveGame();

        // Destroying the persistence manager and invalidating the JSON cache makes the next load
        // read stored data, as a new session would. The rebuilt gate is active until LoadGame, so
        // its inactive state afterwards comes from the save.
        UnityEngine.Object.Destroy(MMPersistenceManager.Instance.gameObject);
        MMSaveLoadManagerMethodJson.InvalidateCache();
        Frames();
        Level("GarsaTo_Dev_Level1", Build);
        Assert.True(gate.activeSelf);
        saves.LoadGame();
        Frames(2);
        Assert.False(gate.activeSelf);
        Assert.Equal(new Vector3(3, 4, 0), crate.transform.position);
        Assert.Equal(new Vector3(5, 6, 0), koala.transform.position);
        // The picked coin stays picked and hidden, while the untouched Coin2 stays active.
        Assert.True(coin.GetComponent<PickableItem>().IsPicked);
        Assert.False(coin.activeSelf);
        Assert.True(coin.transform.parent.Find("Coin2").gameObject.activeSelf);
    }

    /// <summary>
    /// The open door must keep its collider disabled after loading. The saver given no elements
    /// must not stop the load: the lamp, whose saver is made after it, still comes back inactive.
    /// </summary>
    [Fact]
    public void J07_SceneState_AnOpenDoorStaysOpenAndADoorSaverWithoutElementsDoesNotAbortTheLoad()
    {
        SetUser(Email);
        MainMenuController.SetSaveId("save-7");
        GameObject leaf = null, lamp = null;
        DungeonDoor door = null, other = null;
        SaveDataManager saves = null;
        DungeonDoor Door(string name) { var go = new GameObject(name); go.AddComponent<BoxCollider2D>(); return go.AddComponent<DungeonDoor>(); }
        void Build()
        {
            Make<MMPersistanceManagerExtended>("MMPersistenceManager");
            saves = Saves();
            door = Door("Door");
            other = Door("CollapsedDoor");
            leaf = new GameObject("Leaf");
            lamp = new GameObject("Lamp");
            MakeWith<DoorElementActiveStateSaver>("DoorSaver", ("elementsToSaveState", new[] { leaf.transform }), ("dungeonDoor", door));
            MakeWith<DoorElementActiveStateSaver>("CollapsedDoorSaver", ("elementsToSaveState", new Transform[0]), ("dungeonDoor", other));
            MakeWith<ElementActiveStateSaver>("Lamps", ("elementsToSaveState", new[] { lamp.transform }));
        }
        Level("GarsaTo_Dev_Level1", Build);
        // Opening the door disables its collider, which is what the load must bring back.
        door.ToggleDoor();
        leaf.SetActive(false);
        lamp.SetActive(false);
        saves.SaveGame();

        Level("GarsaTo_Dev_Level1", Build);
        Frames();
        saves.LoadGame();
        Assert.False(leaf.activeSelf);
        Assert.False(door.GetComponent<BoxCollider2D>().enabled);
        Assert.True(other.GetComponent<BoxCollider2D>().enabled);
        Assert.False(lamp.activeSelf);
    }

    // ---- J8: state across a level change ----

    // A gameplay level with a player, the five Koala inventories (two coin wallets), MoneyHandler and the persistence manager.
    static Action WalletLevel(bool walletsLoad = true) => () =>
    {
        // Returns a builder, so each load makes fresh inventories. walletsLoad sets Persistent on
        // both coin wallets.
        Make<MMPersistanceManagerExtended>("MMPersistenceManager");
        var koala = Player();
        foreach (var n in new[] { "KoalaMainInventory", "KoalaWeaponInventory", "KoalaArmorInventory", "KoalaKeyInventory" })
            MakeWith<InventoryExtended>(n, ("Content", new InventoryItem[8]));
        foreach (var n in new[] { "KoalaMoneyInventory", "KoalaOrcMoneyInventory" })
            MakeWith<WalletInventory>(n, ("Content", new InventoryItem[1]), ("Persistent", walletsLoad));
        Levels(koala);
        // MoneyHandler gets both coin items, common and Orc.
        MakeWith<MoneyHandler>("MoneyHandler", ("coinReference", Resources.Load<InventoryItem>("Items/Coin")), ("orcCoinReference", Resources.Load<InventoryItem>("Items/Orc_Coin")));
    };

    /// <summary>
    /// The skip test waits for this to become null once the destination scene has replaced the
    /// level.
    /// </summary>
    static MoneyHandler Wallet => MoneyHandler.instance;

    static bool PostLoadRunning => (bool)postLoadRunning.GetValue(null);

    // Level 1 after login with 120 common and 5 Orc coins; the transition routine hooked as at start-up.
    void InLevel1WithCoins()
    {
        SignedInApi();
        Loader();
        MainMenuController.SetSaveId("save-8");
        // Hooks the level-transition save routine into the engine's events through its private
        // static registration, as start-up does.
        typeof(LevelTransitionPersistenceRoutine).GetMethod("RegisterWithTopDownEngine", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        Level("GarsaTo_Dev_Level1", WalletLevel());
        Frames(2);
        Wallet.AddCommonMoney(120);
        Wallet.AddOrcMoney(5);
    }

    static void GoTo(string level)
    {
        // A fresh GoToLevelEntryPoint with the level name starts the change the way an in-level
        // exit would.
        var exit = Make<GoToLevelEntryPoint>("Exit");
        exit.LevelName = level;
        exit.GoToNextLevel();
    }

    /// <summary>
    /// One cloud save for Level1 before leaving and one for Level2 after arriving, in that order.
    /// The wallet keeps 120 and 5 coins, and the local save names Level2 and holds all listed
    /// inventories.
    /// </summary>
    [Fact]
    public void J08_LevelChange_SavesBeforeLeavingAndAgainInTheNewLevel()
    {
        InLevel1WithCoins();
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level2", WalletLevel());
        GoTo("GarsaTo_Dev_Level2");
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "GarsaTo_Dev_Level2"));
        Frames(3);
        Assert.Equal(120, Wallet.CoinsQuantity);
        // Waits with a longer limit of 1200 for both saves and for the post-load flag to clear.
        Assert.True(Until(() => CloudPosts(server) == 2 && !PostLoadRunning, 1200));
        var scenes = server.Requests.Where(r => r.Path == "/save").Select(r => (string)JsonNode.Parse(r.Body)["scene"]);
        Assert.Equal(new[] { "GarsaTo_Dev_Level1", "GarsaTo_Dev_Level2" }, scenes);
        Assert.Equal("GarsaTo_Dev_Level2", SceneManager.GetActiveScene().name);
        Assert.Equal(120, Wallet.CoinsQuantity);
        Assert.Equal(5, Wallet.OrcCoinsQuantity);
        Assert.Equal("GarsaTo_Dev_Level2", LocalSave.scene);
        string local = PlayerPrefs.GetString("GameData" + Email);
        foreach (var n in new[] { "KoalaMainInventory", "KoalaWeaponInventory", "KoalaMoneyInventory", "KoalaArmorInventory", "KoalaKeyInventory" })
            Assert.Contains(n, local);
    }

    /// <summary>
    /// Level2's wallets aren't persistent, yet both balances still read 120 and 5 after the change.
    /// </summary>
    [Fact]
    public void J08_LevelChange_RestoresTheWalletWhenTheNewLevelDoesNotLoadIt()
    {
        InLevel1WithCoins();
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_Level2", WalletLevel(walletsLoad: false));
        GoTo("GarsaTo_Dev_Level2");
        Assert.True(Until(() => CloudPosts(server) == 2 && !PostLoadRunning, 1200));
        Assert.Equal(120, Wallet.CoinsQuantity);
        Assert.Equal(5, Wallet.OrcCoinsQuantity);
    }

    /// <summary>
    /// Neither going to the main menu nor reloading Level1 itself posts a cloud save. Wallet
    /// turning null shows the empty destination replaced the level, and 60 more frames give a late
    /// save time to appear.
    /// </summary>
    [Theory]
    [InlineData("GarsaTo_Dev_MainMenu")]
    [InlineData("GarsaTo_Dev_Level1")]
    public void J08_LevelChange_SkipsTheSavesOutsideALevelToLevelChange(string destination)
    {
        InLevel1WithCoins();
        SceneManager.RegisterSceneBuilder(destination, () => { });
        GoTo(destination);
        Assert.True(Until(() => SceneManager.GetActiveScene().name == destination && Wallet == null));
        Frames(60);
        Assert.Equal(0, CloudPosts(server));
    }

    // ---- J9: pause and quit ----

    Character koala;
    /// <summary>
    /// Set by the level builder. The pause screen starts inactive.
    /// </summary>
    GameObject pauseScreen;

    // A level with the game and GUI managers, a player who may pause, and the pause controller.
    PauseMenuController PausableLevel()
    {
        PauseMenuController pause = null;
        Level("GarsaTo_Dev_Level1", () =>
        {
            Make<InputManager>("InputManager");
            Make<GameManager>("GameManager");
            pauseScreen = new GameObject("PauseScreen");
            pauseScreen.SetActive(false);
            MakeWith<GUIManager>("GUIManager", ("PauseScreen", pauseScreen));
            koala = Player();
            koala.gameObject.AddComponent<CharacterPause>();
            Levels(koala);
            // idleTimeoutSeconds of 10 sets how long an idle player goes before pausing.
            pause = MakeWith<PauseMenuController>("PauseMenu", ("tutorialView", Make<TutorialView>("Tutorial")), ("idleTimeoutSeconds", 10f));
        });
        Frames(2);
        return pause;
    }

    static bool Paused => GameManager.Instance.Paused;

    CharacterStates.CharacterConditions Condition => koala.ConditionState.CurrentState;

    /// <summary>
    /// Frame counts are written as seconds times 60: 9 × 60 frames stay under the 10-second timeout
    /// and 70 more go past it. Pausing sets timeScale to 0 and shows the pause screen, and
    /// HideControlsPanel undoes both.
    /// </summary>
    [Fact]
    public void J09_Pause_TenIdleSecondsPauseTheGameAndTheControlsPanelResumesIt()
    {
        var pause = PausableLevel();
        Frames(9 * 60);
        Assert.False(Paused);
        Frames(70);
        Assert.True(Paused);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(pauseScreen.activeSelf);
        pause.HideControlsPanel();
        Assert.False(Paused);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(pauseScreen.activeSelf);
    }

    /// <summary>
    /// An open conversation holds off the idle pause past 11 × 60 frames and suspends the economy
    /// clock, and the pause comes the frame after it stops. A cinematic freezes the player, blocks
    /// pausing and keeps the pause screen hidden until CinematicStopped. Losing application focus
    /// pauses at once.
    /// </summary>
    [Fact]
    public void J09_Pause_WaitsOutConversationsFreezesForCinematicsAndPausesOnFocusLoss()
    {
        var pause = PausableLevel();
        var dialogue = Make<DialogueSystemController>("Dialogue");
        dialogue.StartConversation("Oma", null, null, 0);
        Frames(11 * 60);
        Assert.False(Paused);
        Assert.True(PauseMenuController.ShouldSuspendEconomyClock);
        dialogue.StopConversation();
        Frames();
        Assert.True(Paused);
        TopDownEngineEvent.Trigger(TopDownEngineEventTypes.UnPause, null);

        var canPause = koala.FindAbility<CharacterPause>();
        Lua.Run("PlayingCinematic()");
        Assert.Equal(CharacterStates.CharacterConditions.Frozen, Condition);
        Assert.False(canPause.canPause);
        Assert.False(pauseScreen.activeSelf);
        Lua.Run("CinematicStopped()");
        Assert.Equal(CharacterStates.CharacterConditions.Normal, Condition);
        Assert.True(canPause.canPause);

        Assert.False(Paused);
        Application.SetFocus(false);
        Assert.True(Paused);
    }

    // The level after login with a bed and the exit dialog (retry/leave buttons) opened from the pause menu.
    ExitView ExitDialog()
    {
        // The exit's cloud save carries save id save-9. The bed is added after the level loads,
        // and the no-bed test deactivates it.
        SignedInApi();
        Loader();
        MainMenuController.SetSaveId("save-9");
        PausableLevel();
        Make<BedController>("Bed");
        var view = new GameObject("ExitView");
        // The view stays inactive while its title and the Buttons holder with Retry and Leave are
        // set.
        var buttons = new GameObject("Buttons").transform;
        buttons.SetParent(view.transform, false);
        Make<Text>("Retry", buttons);
        Make<Text>("Leave", buttons);
        view.SetActive(false);
        var v = view.AddComponent<ExitView>();
        Set(v, "titleText", Make<Text>("Title", view.transform));
        Set(v, "buttons", buttons);
        view.SetActive(true);
        MakeWith<ExitController>("Exit", ("exitView", v));
        // Opens the dialog as the pause menu would.
        v.SetEnable(true);
        return v;
    }

    /// <summary>
    /// Exit and save freezes the player, blocks pausing and disables input. After the cloud save
    /// with id save-9 it goes to Login and clears IsGameLoaded and SaveId.
    /// </summary>
    [Fact]
    public void J09_Quit_ExitSavesToTheCloudAndReturnsToLogin()
    {
        var view = ExitDialog();
        view.EditorExitAndSaveButtonPressed();
        Assert.Equal(CharacterStates.CharacterConditions.Frozen, Condition);
        Assert.False(koala.FindAbility<CharacterPause>().canPause);
        Assert.False(InputManager.Instance.enabled);
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Login"));
        Assert.Equal("save-9", (string)JsonNode.Parse(server.SaveOf(Email))["save_id"]);
        Assert.False(GameDataSaveLoaderController.IsGameLoaded);
        Assert.True(string.IsNullOrEmpty(GameDataSaveLoaderController.SaveId));
    }

    /// <summary>
    /// When the cloud save fails, the player, pausing and input come back and the title starts with
    /// No se pudo completar. The level stays for 120 frames, until cancel leaves for Login.
    /// </summary>
    [Fact]
    public void J09_Quit_AFailedCloudSaveUnlocksTheGameAndOffersLeavingWithoutIt()
    {
        var view = ExitDialog();
        server.Stop();
        view.EditorExitAndSaveButtonPressed();
        Assert.True(Until(() => Condition == CharacterStates.CharacterConditions.Normal));
        Assert.True(koala.FindAbility<CharacterPause>().canPause);
        Assert.True(InputManager.Instance.enabled);
        Assert.StartsWith("No se pudo completar", Get<Text>(view, "titleText").text);
        Frames(120);
        Assert.Equal("GarsaTo_Dev_Level1", SceneManager.GetActiveScene().name);
        view.EditorCancelButtonPressed();
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Login"));
    }

    /// <summary>
    /// With the bed inactive, the failure title shows at once, the buttons stay visible and the
    /// player is not frozen.
    /// </summary>
    [Fact]
    public void J09_Quit_ExitWithNoBedToSaveKeepsTheRetryButtonsShown()
    {
        var view = ExitDialog();
        GameObject.Find("Bed").SetActive(false);
        view.EditorExitAndSaveButtonPressed();
        Assert.StartsWith("No se pudo completar", Get<Text>(view, "titleText").text);
        Assert.True(Get<Transform>(view, "buttons").gameObject.activeSelf);
        Assert.Equal(CharacterStates.CharacterConditions.Normal, Condition);
    }

    // ---- J10: play telemetry ----

    [Fact]
    public void J10_Telemetry_APauseIsPostedAsABreak()
    {
        // A pause followed by an unpause is posted to the time endpoint with type Breaks and the
        // current save id, as the signed-in user.
        SignedInApi();
        MainMenuController.SetSaveId("save-10");
        MakeWith<PauseGameEventListener>("Breaks", ("inventoryOpenEvent", Asset<SaveDataEventsSO>(("eventName", "inventoryOpenning"))),
            ("inventoryClosesEvent", Asset<SaveDataEventsSO>(("eventName", "inventoryClosing"))));
        TopDownEngineEvent.Trigger(TopDownEngineEventTypes.Pause, null);
        Frames(3);
        TopDownEngineEvent.Trigger(TopDownEngineEventTypes.UnPause, null);
        Assert.True(Until(() => server.Posts("time").Count == 1 && ApiManager.Instance.PendingRequestCount == 0));
        var time = JsonUtility.FromJson<TimeData>(server.Posts("time")[0]);
        Assert.Equal("Breaks", time.type);
        Assert.Equal("save-10", time.save_id);
        Assert.Equal(Email, server.Requests.Last().User);
    }

    /// <summary>
    /// With the server down, the request goes into an offline queue under a key built from the
    /// email, with @ written as _at_ and dots as _dot_. A new ApiManager signed in as another user
    /// sends nothing from it. Signing the first user back in sends it once under that user and
    /// empties it from the queue.
    /// </summary>
    [Fact]
    public void J10_Telemetry_TheOfflineQueueIsKeptPerUserAndSentWhenThatUserSignsInAgain()
    {
        var api = SignedInApi(("initialBackoffSeconds", 0.05f), ("maxBackoffSeconds", 0.1f));
        server.Stop();
        api.PostRequest("actions", "{\"type\":\"Chest\",\"action\":\"Open\"}", null);
        Assert.True(Until(() => PlayerPrefs.GetString("RequestQueueOffline_ana_at_test_dot_io").Contains("Chest")));
        Assert.Equal(1, api.PendingRequestCount);
        // The first ApiManager is destroyed, so only the queue in PlayerPrefs carries the request
        // over.
        UnityEngine.Object.Destroy(api.gameObject);
        Frames();

        server.Start();
        server.AddAccount("bob@test.io", Pass);
        SetUser("bob@test.io");
        var next = Api();
        var (bobId, bobRefresh) = Tokens("bob@test.io");
        next.SaveBearerToken(bobId, bobRefresh);
        Frames(30);
        Assert.Empty(server.Posts("actions"));

        SetUser(Email);
        var (id, refresh) = Tokens();
        next.SaveBearerToken(id, refresh);
        Assert.True(Until(() => server.Posts("actions").Count == 1 && next.PendingRequestCount == 0));
        Assert.Equal(Email, server.Requests.Single(r => r.Path == "/actions").User);
        Assert.DoesNotContain("Chest", PlayerPrefs.GetString("RequestQueueOffline_ana_at_test_dot_io"));
    }

    /// <summary>
    /// The expired id token makes the first /banks request fail, and the token is refreshed, stored
    /// in PlayerPrefs and the request sent again. The server records two /banks requests but one
    /// post, and the callback gets the reply.
    /// </summary>
    [Fact]
    public void J10_Telemetry_AnExpiredTokenIsRefreshedAndTheRequestSentAgain()
    {
        var api = SignedInApi();
        string old = api.bearerToken;
        server.ExpireIdTokens();
        string reply = null;
        api.PostRequest("banks", "{\"save_id\":\"s\",\"balance\":5}", r => reply = r);
        Assert.True(Until(() => reply != null));
        Assert.NotEqual(old, api.bearerToken);
        Assert.Equal(api.bearerToken, PlayerPrefs.GetString("BearerToken"));
        Assert.Single(server.Posts("banks"));
        Assert.Equal(2, server.Requests.Count(r => r.Path == "/banks"));
    }

    /// <summary>
    /// Balances 50, 50 and 46: the second post repeats balance 50 and is not sent, so only 50 and
    /// 46 arrive.
    /// </summary>
    [Fact]
    public void J10_Telemetry_ALedgerPostWithAnUnchangedBalanceIsSkipped()
    {
        var api = SignedInApi();
        foreach (var (value, balance) in new[] { (10, 50), (3, 50), (4, 46) })
            api.PostRequest("banks", "{\"value\":" + value + ",\"currency_type\":\"Common\",\"save_id\":\"s\",\"balance\":" + balance + "}", null);
        Assert.True(Until(() => api.PendingRequestCount == 0));
        Assert.Equal(new[] { 50, 46 }, server.Posts("banks").Select(b => (int)JsonNode.Parse(b)["balance"]));
    }

    /// <summary>
    /// A post to an unknown endpoint ends in the dead-letter list as a permanent HTTP failure with
    /// RetryCount 1. A later time post still goes through, so the failed entry doesn't hold up the
    /// queue.
    /// </summary>
    [Fact]
    public void J10_Telemetry_FailedRequestsEndAsDeadLettersWithoutBlockingTheQueue()
    {
        var api = SignedInApi(("initialBackoffSeconds", 0.01f), ("maxBackoffSeconds", 0.02f));
        api.PostRequest("unknown", "{\"type\":\"Quest\"}", null);
        Assert.True(Until(() => api.PendingRequestCount == 0, 3000));
        string dead = PlayerPrefs.GetString("RequestQueueDeadLetter_ana_at_test_dot_io");
        Assert.Contains("permanent-http-failure", dead);
        Assert.Contains("\"RetryCount\":1", dead);
        api.PostRequest("time", "{\"type\":\"Breaks\"}", null);
        Assert.True(Until(() => server.Posts("time").Count == 1));
    }

    /// <summary>
    /// Staying offline for 300 frames, well past the 0.01 to 0.02 second backoffs, must not
    /// dead-letter the request. It is sent once the server is started again.
    /// </summary>
    [Fact]
    public void J10_Telemetry_ARequestMadeOfflineIsSentOnceTheServerIsBackInsteadOfDeadLettered()
    {
        var api = SignedInApi(("initialBackoffSeconds", 0.01f), ("maxBackoffSeconds", 0.02f));
        server.Stop();
        api.PostRequest("time", "{\"type\":\"Breaks\"}", null);
        Frames(300);
        server.Start();
        Assert.True(Until(() => server.Posts("time").Count == 1 && api.PendingRequestCount == 0));
        Assert.False(PlayerPrefs.HasKey("RequestQueueDeadLetter_ana_at_test_dot_io"));
    }
}
