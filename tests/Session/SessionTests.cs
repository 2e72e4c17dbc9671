using System;
using System.Linq;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class SessionTests : GameTest
{
    const string Email = "ana@test.io", Pass = "secret1";
    readonly Backend.BackendServer server = new Backend.BackendServer();
    readonly EnviromentSO env;
    readonly CharacterGenderSelectedSO genderSO;
    readonly GenderNameSO male, female;

    public SessionTests()
    {
        env = Asset<EnviromentSO>(("CurrentEnviroment", EnvironmentType.Local));
        genderSO = Asset<CharacterGenderSelectedSO>();
        male = Asset<GenderNameSO>(("genderName", "Masculino"));
        female = Asset<GenderNameSO>(("genderName", "Femenino"));
        server.AddAccount(Email, Pass);
        server.Start();
        env.SetUrls();
        typeof(ManagerLogin).GetProperty("UserEmail").SetValue(null, "");
        GameDataSaveLoaderController.ResetRuntimeLoadState();
        SelectionGenderUIController.ResetPendingGenderSelection();
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_MainMenu", () => { });
        SceneManager.RegisterSceneBuilder("Login", () => { });
    }

    public override void Dispose()
    {
        server.Stop();
        base.Dispose();
        ManagerLogin.OnLoginSuccess = null;
        GameDataSaveLoaderController.OnLoadGame = null;
    }

    static void SetUser(string email)
    {
        typeof(ManagerLogin).GetProperty("UserEmail").SetValue(null, email);
        PlayerPrefs.SetString("UserEmail", email);
    }

    static System.Text.Json.Nodes.JsonNode Http(string path, string body, string token = null)
    {
        using var http = new System.Net.Http.HttpClient();
        var msg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "http://127.0.0.1:3000/" + path) { Content = new System.Net.Http.StringContent(body) };
        if (token != null) msg.Headers.Add("Authorization", "Bearer " + token);
        return System.Text.Json.Nodes.JsonNode.Parse(http.Send(msg).Content.ReadAsStringAsync().Result);
    }

    static (string id, string refresh) Tokens()
    {
        var r = Http("v1/accounts:signInWithPassword?key=k", "{\"email\":\"" + Email + "\",\"password\":\"" + Pass + "\"}");
        return ((string)r["idToken"], (string)r["refreshToken"]);
    }

    static string SaveJson(string id, string scene, string date, int gender = 3) =>
        "{\"save_id\":\"" + id + "\",\"scene\":\"" + scene + "\",\"game_save\":{\"keys\":[\"k\"],\"jsonValues\":[\"" + id + "\"],\"dateTime\":\"" + date + "\",\"genderId\":" + gender + "}}";

    GameDataSaveLoaderController Loader()
    {
        var l = ApiManager.Instance.gameObject.AddComponent<GameDataSaveLoaderController>();
        Set(l, "enviroment", env);
        Set(l, "genderSettings", genderSO);
        Set(l, "genderUISettings", Asset<SelectGenderUISettingsSO>(("genderData", new[] { new SelectGenderData { genderIndex = 0, genderName = male }, new SelectGenderData { genderIndex = 1, genderName = female } })));
        Set(l, "maleReference", male);
        Set(l, "femaleReference", female);
        return l;
    }

    ApiManager Api(params (string, object)[] extra) => MakeWith<ApiManager>("Api", extra.Prepend(("enviroment", (object)env)).ToArray());

    static T Ui<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    static Button Btn(string name, Transform parent)
    {
        var b = Ui<Button>(name, parent);
        b.targetGraphic = b.gameObject.AddComponent<Image>();
        Ui<TextMeshProUGUI>("Text", b.transform);
        return b;
    }

    static TMP_InputField Field(string name, Transform parent)
    {
        var f = Ui<TMP_InputField>(name, parent);
        f.targetGraphic = f.gameObject.AddComponent<Image>();
        f.textComponent = Ui<TextMeshProUGUI>("Text", f.transform);
        return f;
    }

    // The login canvas as the "Login" scene holds it; ApiManager is its DontDestroyOnLoad backend object.
    ManagerLogin LoginScreen()
    {
        Api();
        var form = new GameObject("Form", typeof(RectTransform)).transform;
        var login = Asset<LoginDataSO>();
        var gender = MakeWith<SelectionGenderUIController>("Gender", ("genderSettings", genderSO), ("loginData", login));
        InputFieldActivatorHandler Act(string n) => MakeWith<InputFieldActivatorHandler>(n, ("inputFieldParent", form));
        return MakeWith<ManagerLogin>("ManagerLogin", ("environment", env), ("loginDataSO", login), ("genderController", gender),
            ("inputFieldActivatorHandler", Act("A")), ("inputEmailRecoverActivatorHandler", Act("B")), ("inputDeleteActivatorHandler", Act("C")),
            ("nextSceneName", "GarsaTo_Dev_MainMenu"), ("registerSceneName", "Register"),
            ("emailInputField", Field("Email", form)), ("passwordInputField", Field("Password", form)), ("messageText", Ui<TextMeshProUGUI>("Msg", form)),
            ("loginButton", Btn("Login", form)), ("resetScreenButton", Btn("Forgot", form)), ("loginScreenButton", Btn("Back", form)),
            ("showHidePasswordButton", Btn("Show", form)), ("showHideDeletePasswordButton", Btn("ShowDel", form)), ("registerButton", Btn("Register", form)),
            ("deleteAccountButton", Btn("Delete", form)), ("comfirmDeleteAccountButton", Btn("ConfirmDelete", form)), ("deleteAccountCancelButton", Btn("CancelDelete", form)),
            ("resetScreen", Ui<CanvasGroup>("Reset", form)), ("loadingScreen", Ui<CanvasGroup>("Loading", form)), ("deleteScreen", Ui<CanvasGroup>("DeleteScr", form)),
            ("resetButton", Btn("SendReset", form)), ("emailInputResetField", Field("ResetEmail", form)), ("emailInputDeleteField", Field("DeleteEmail", form)),
            ("passwordInputDeleteField", Field("DeletePassword", form)), ("messageResetText", Ui<TextMeshProUGUI>("ResetMsg", form)), ("messageDeleteText", Ui<TextMeshProUGUI>("DeleteMsg", form)));
    }

    static bool SignIn(ManagerLogin m, string email, string password)
    {
        Frames(2);
        m.emailInputField.text = email;
        m.passwordInputField.text = password;
        m.loginButton.onClick.Invoke();
        return Until(() => SceneManager.GetActiveScene().name == m.nextSceneName || m.messageText.text.Length > 0 && m.messageText.text != "Inicio de sesión exitoso", 600);
    }

    [Fact]
    public void J01_Login_SignsInSavesTokenAndLoadsNextScene()
    {
        var m = LoginScreen();
        bool raised = false;
        ManagerLogin.OnLoginSuccess += () => raised = true;
        try
        {
            Assert.True(SignIn(m, " " + Email + " ", Pass));
            Assert.Equal("GarsaTo_Dev_MainMenu", SceneManager.GetActiveScene().name);
            Assert.True(raised);
            Assert.Equal(Email, PlayerPrefs.GetString("UserEmail"));
            Assert.StartsWith("id.", PlayerPrefs.GetString("BearerToken"));
            Assert.Equal(PlayerPrefs.GetString("BearerToken"), ApiManager.Instance.bearerToken);
            Assert.StartsWith("refresh.", ApiManager.Instance.refreshToken);
        }
        finally { ManagerLogin.OnLoginSuccess = null; }
    }

    [Fact]
    public void J01_Login_RefusesWrongPasswordAndMalformedEmail()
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

    [Fact]
    public void J02_ResetAndDelete_PostsResetThenSignsInAndDeletesAccount()
    {
        var m = LoginScreen();
        Frames(2);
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

    [Fact]
    public void J02_Delete_WrongPasswordKeepsAccountAndReenablesButtons()
    {
        var m = LoginScreen();
        Frames(2);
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

    // Signs in at the server stand-in as ManagerLogin does and hands the tokens to ApiManager.
    ApiManager SignedInApi(params (string, object)[] extra)
    {
        SetUser(Email);
        var api = Api(extra);
        var (id, refresh) = Tokens();
        api.SaveBearerToken(id, refresh);
        return api;
    }

    [Fact]
    public void J10_Telemetry_PauseBreakIsPostedAsTime()
    {
        SignedInApi();
        MainMenuController.SetSaveId("save-1");
        MakeWith<PauseGameEventListener>("Breaks", ("inventoryOpenEvent", Asset<SaveDataEventsSO>(("eventName", "inventoryOpenning"))),
            ("inventoryClosesEvent", Asset<SaveDataEventsSO>(("eventName", "inventoryClosing"))));
        MoreMountains.TopDownEngine.TopDownEngineEvent.Trigger(MoreMountains.TopDownEngine.TopDownEngineEventTypes.Pause, null);
        Frames(3);
        MoreMountains.TopDownEngine.TopDownEngineEvent.Trigger(MoreMountains.TopDownEngine.TopDownEngineEventTypes.UnPause, null);
        Assert.True(Until(() => server.Posts("time").Count == 1 && ApiManager.Instance.PendingRequestCount == 0));
        var time = JsonUtility.FromJson<TimeData>(server.Posts("time")[0]);
        Assert.Equal("Breaks", time.type);
        Assert.Equal("save-1", time.save_id);
        Assert.Equal(Email, server.Requests.Last().User);
    }

    [Fact]
    public void J10_Telemetry_OfflineQueueIsPersistedAndDeliveredOnNextLaunch()
    {
        var api = SignedInApi(("initialBackoffSeconds", 0.05f), ("maxBackoffSeconds", 0.1f));
        server.Stop();
        api.PostRequest("actions", "{\"type\":\"Chest\",\"action\":\"Open\"}", null);
        Assert.True(Until(() => PlayerPrefs.GetString("RequestQueueOffline_ana_at_test_dot_io").Contains("Chest")));
        Assert.Equal(1, api.PendingRequestCount);
        UnityEngine.Object.Destroy(api.gameObject);
        Frames();

        server.Start();
        var next = Api();
        Assert.True(Until(() => server.Posts("actions").Count == 1));
        Assert.Equal(0, next.PendingRequestCount);
        Assert.DoesNotContain("Chest", PlayerPrefs.GetString("RequestQueueOffline_ana_at_test_dot_io"));
    }

    [Fact]
    public void J10_Telemetry_ExpiredTokenIsRefreshedOnce()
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

    [Theory]
    [InlineData(false, "permanent-http-failure", 1)]
    [InlineData(true, "retry-limit-exhausted", 8)]
    public void J10_Telemetry_FailedRequestsEndInDeadLettersWithoutBlockingTheQueue(bool serverDown, string reason, int attempts)
    {
        var api = SignedInApi(("initialBackoffSeconds", 0.01f), ("maxBackoffSeconds", 0.02f));
        if (serverDown) server.Stop();
        api.PostRequest(serverDown ? "time" : "unknown", "{\"type\":\"Quest\"}", null);
        Assert.True(Until(() => api.PendingRequestCount == 0, 3000));
        string dead = PlayerPrefs.GetString("RequestQueueDeadLetter_ana_at_test_dot_io");
        Assert.Contains(reason, dead);
        Assert.Contains("\"RetryCount\":" + attempts, dead);
        if (serverDown) server.Start();
        api.PostRequest("time", "{\"type\":\"Breaks\"}", null);
        Assert.True(Until(() => server.Posts("time").Count == 1));
    }

    [Fact]
    public void J03_Gender_FemaleChoiceIsStoredForTheUserAndShownAtLevelStart()
    {
        PickGender(female);

        Assert.True(genderSO.genderSelected);
        Assert.Equal(1, PlayerPrefs.GetInt("SaveGenderSelection_" + Email, -1));
        Assert.Equal(1, PlayerPrefs.GetInt("LastGender_" + Email, -1));
        Assert.Equal(1, JsonUtility.FromJson<LoadGameData>(PlayerPrefs.GetString("GameData" + Email)).game_save.genderId);
        Assert.True(SelectionGenderUIController.HasExplicitGenderSelection);

        genderSO.genderSelection = 0;
        var player = new GameObject("Koala");
        player.SetActive(false);
        var models = new[] { new GameObject("Male"), new GameObject("Female") };
        foreach (var model in models) model.transform.SetParent(player.transform, false);
        var character = player.AddComponent<MoreMountains.TopDownEngine.Character>();
        character.CharacterType = MoreMountains.TopDownEngine.Character.CharacterTypes.Player;
        player.AddComponent<MoreMountains.TopDownEngine.Health>();
        player.AddComponent<MoreMountains.TopDownEngine.CharacterHandleWeapon>();
        var swap = player.AddComponent<CharacterGenderSelection>();
        Set(swap, "settings", genderSO);
        swap.CharacterModels = models;
        player.SetActive(true);
        Frames(2);
        Assert.False(models[0].activeSelf);
        Assert.True(models[1].activeSelf);
        Assert.Same(models[1], character.CharacterModel);
        Assert.Equal(1, genderSO.genderSelection);
    }

    [Fact]
    public void J03_Gender_LocalChoiceSurvivesANewerCloudSaveWithAnotherGender()
    {
        PickGender(female);
        var api = SignedInApi();
        Http("save", SaveJson("cloud", "GarsaTo_Dev_Level2", "2030-01-01T00:00:00", 0), api.bearerToken);
        Loader().GetDataFromDataBase();
        Assert.True(Until(() => GameDataSaveLoaderController.IsGameLoaded));
        Assert.Equal("cloud", GameDataSaveLoaderController.SaveId);
        Assert.Equal(1, genderSO.genderSelection);
        Assert.Equal(1, JsonUtility.FromJson<LoadGameData>(PlayerPrefs.GetString("GameData" + Email)).game_save.genderId);
    }

    void PickGender(GenderNameSO choice)
    {
        SetUser(Email);
        MakeWith<SelectionGenderUIController>("GenderSelection", ("genderSettings", genderSO), ("loginData", Asset<LoginDataSO>(("userEmail", Email))),
            ("genderUISettings", Asset<SelectGenderUISettingsSO>(("genderData", new[] { new SelectGenderData { genderIndex = 0, genderName = male }, new SelectGenderData { genderIndex = 1, genderName = female } }))),
            ("maleReference", male), ("femaleReference", female), ("_audioSource", Make<AudioSource>()));
        UIEvent.Trigger(choice == female ? UIEventTypes.SelectFemale : UIEventTypes.SelectMale, null);
    }

    [Fact]
    public void J04_LoadAfterLogin_TakesTheCloudSaveIntoPrefsAndRaisesOnLoadGame()
    {
        var m = LoginScreen();
        Loader();
        Http("save", SaveJson("cloud-1", "GarsaTo_Dev_Level2", "2024-05-01T10:00:00", 1), Tokens().id);
        bool loaded = false;
        GameDataSaveLoaderController.OnLoadGame += () => loaded = true;
        Assert.True(SignIn(m, Email, Pass));
        Assert.True(Until(() => loaded));
        Assert.Equal("cloud-1", GameDataSaveLoaderController.SaveId);
        Assert.Equal("cloud-1", PlayerPrefs.GetString("saveId"));
        Assert.Equal("GarsaTo_Dev_Level2", JsonUtility.FromJson<LoadGameData>(PlayerPrefs.GetString("GameData" + Email)).scene);
        Assert.Equal("cloud-1", MMSaveLoadManagerMethodJson.GetGameSaveEntry("k"));
        Assert.Equal(1, genderSO.genderSelection);
        Assert.Equal(1, PlayerPrefs.GetInt("LastGender_" + Email, -1));
    }

    [Theory]
    [InlineData("GarsaTo_Dev_MainMenu", "2024-05-03", "GarsaTo_Dev_Level1", "2024-05-01", "cloud")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-01", "Login", "2024-05-03", "local")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-03", "GarsaTo_Dev_Level2", "2024-05-01", "local")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-02", "GarsaTo_Dev_Level2", "2024-05-02", "cloud")]
    [InlineData("GarsaTo_Dev_Level1", "2024-05-01", "GarsaTo_Dev_Level2", "", "local")]
    [InlineData("GarsaTo_Dev_Level1", "", null, null, "local")]
    public void J04_LoadAfterLogin_ChoosesBetweenLocalAndCloudSave(string localScene, string localDate, string cloudScene, string cloudDate, string winner)
    {
        var api = SignedInApi();
        PlayerPrefs.SetString("GameData" + Email, SaveJson("local", localScene, localDate));
        if (cloudScene != null) Http("save", SaveJson("cloud", cloudScene, cloudDate), api.bearerToken);
        Loader().GetDataFromDataBase();
        Assert.True(Until(() => GameDataSaveLoaderController.IsGameLoaded));
        Assert.Equal(winner, GameDataSaveLoaderController.SaveId);
        Assert.Equal(winner, MMSaveLoadManagerMethodJson.GetGameSaveEntry("k"));
    }

    static void Level(string name, Action build)
    {
        SceneManager.RegisterSceneBuilder(name, build);
        SceneManager.LoadScene(name);
    }

    // A level with the persistence manager, one saved gate and the bed that owns the save requests.
    void SavingLevel()
    {
        SignedInApi();
        Loader();
        MainMenuController.SetSaveId("save-6");
        Level("GarsaTo_Dev_Level1", () =>
        {
            Make<MMPersistanceManagerExtended>("MMPersistenceManager");
            MakeWith<ElementActiveStateSaver>("Gate", ("elementsToSaveState", new[] { new GameObject("GateLeaf").transform }));
            Make<BedController>("Bed");
        });
    }

    static int CloudPosts(Backend.BackendServer s) => s.Requests.Count(r => r.Method == "POST" && r.Path == "/save");

    [Fact]
    public void J06_Save_ImmediateSaveWritesTheLocalBlobAndPostsItToTheCloud()
    {
        SavingLevel();
        bool? done = null;
        Assert.True(BedController.TryRequestImmediateSave(ok => done = ok));
        Assert.True(Until(() => done != null));
        Assert.True(done);
        string local = PlayerPrefs.GetString("GameData" + Email);
        Assert.Contains("GarsaTo_Dev_Level1-Gate", local);
        var cloud = System.Text.Json.Nodes.JsonNode.Parse(server.SaveOf(Email));
        Assert.Equal("save-6", (string)cloud["save_id"]);
        Assert.Equal("GarsaTo_Dev_Level1", (string)cloud["scene"]);
        Assert.Contains("GarsaTo_Dev_Level1-Gate", cloud["game_save"].ToJsonString());
        Assert.False(GameDataSaveLoaderController.IsSaving);
    }

    [Fact]
    public void J06_Save_OneSaveInFlightQueuesLaterRequestsIntoOneFollowUp()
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

    [Fact]
    public void J06_Save_CloudFailureKeepsTheLocalSaveAndReleasesTheLock()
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

    [Fact]
    public void J07_SceneState_SavedObjectsComeBackInTheNextSession()
    {
        SetUser(Email);
        MainMenuController.SetSaveId("save-7");
        GameObject gate = null, crate = null, koala = null, coin = null;
        SaveDataManager saves = null;
        void Build()
        {
            Make<MMPersistanceManagerExtended>("MMPersistenceManager");
            saves = MakeWith<SaveDataManager>("SaveData", ("saveGameEventReference", Asset<SaveDataEventsSO>(("eventName", "Save"))),
                ("loadGameEventReference", Asset<SaveDataEventsSO>(("eventName", "Load"))));
            gate = new GameObject("GateB");
            MakeWith<ElementActiveStateSaver>("Gates", ("elementsToSaveState", new[] { new GameObject("GateA").transform, gate.transform }));
            crate = new GameObject("Crate");
            MakeWith<ElementPositionSaver>("Crates", ("elementsToSaveState", new[] { crate.transform }));
            koala = Make<PlayerPositionSaver>("Koala").gameObject;
            var loot = Make<PickableItemsStateSaver>("Loot");
            coin = Make<MoreMountains.TopDownEngine.PickableItem>("Coin1", loot.transform).gameObject;
            Make<MoreMountains.TopDownEngine.PickableItem>("Coin2", loot.transform);
        }
        Level("GarsaTo_Dev_Level1", Build);
        gate.SetActive(false);
        crate.transform.position = new Vector3(3, 4, 0);
        koala.transform.position = new Vector3(5, 6, 0);
        coin.GetComponent<MoreMountains.TopDownEngine.PickableItem>().SetPicked();
        saves.SaveGame();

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
        Assert.True(coin.GetComponent<MoreMountains.TopDownEngine.PickableItem>().IsPicked);
        Assert.False(coin.activeSelf);
        Assert.True(coin.transform.parent.Find("Coin2").gameObject.activeSelf);
    }

    [Fact]
    public void J07_SceneState_OpenDoorStaysOpenAndADoorSaverWithoutElementsDoesNotAbortTheLoad()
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
            saves = MakeWith<SaveDataManager>("SaveData", ("saveGameEventReference", Asset<SaveDataEventsSO>(("eventName", "Save"))),
                ("loadGameEventReference", Asset<SaveDataEventsSO>(("eventName", "Load"))));
            door = Door("Door");
            other = Door("CollapsedDoor");
            leaf = new GameObject("Leaf");
            lamp = new GameObject("Lamp");
            MakeWith<DoorElementActiveStateSaver>("DoorSaver", ("elementsToSaveState", new[] { leaf.transform }), ("dungeonDoor", door));
            MakeWith<DoorElementActiveStateSaver>("CollapsedDoorSaver", ("elementsToSaveState", new Transform[0]), ("dungeonDoor", other));
            MakeWith<ElementActiveStateSaver>("Lamps", ("elementsToSaveState", new[] { lamp.transform }));
        }
        Level("GarsaTo_Dev_Level1", Build);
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
}
