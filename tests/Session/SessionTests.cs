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
    readonly EnviromentSO env = Asset<EnviromentSO>(("CurrentEnviroment", EnvironmentType.Local));

    public SessionTests()
    {
        server.AddAccount(Email, Pass);
        server.Start();
        env.SetUrls();
        typeof(ManagerLogin).GetProperty("UserEmail").SetValue(null, "");
        GameDataSaveLoaderController.ResetRuntimeLoadState();
        SelectionGenderUIController.ResetPendingGenderSelection();
        SceneManager.RegisterSceneBuilder("GarsaTo_Dev_MainMenu", () => { });
        SceneManager.RegisterSceneBuilder("Login", () => { });
    }

    public override void Dispose() { server.Stop(); base.Dispose(); }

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
        var gender = MakeWith<SelectionGenderUIController>("Gender", ("genderSettings", Asset<CharacterGenderSelectedSO>()), ("loginData", login));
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
        PlayerPrefs.SetString("UserEmail", Email);
        var api = Api(extra);
        using var http = new System.Net.Http.HttpClient();
        var body = new System.Net.Http.StringContent("{\"email\":\"" + Email + "\",\"password\":\"" + Pass + "\"}");
        var reply = System.Text.Json.Nodes.JsonNode.Parse(http.PostAsync("http://127.0.0.1:3000/v1/accounts:signInWithPassword?key=k", body).Result.Content.ReadAsStringAsync().Result);
        api.SaveBearerToken((string)reply["idToken"], (string)reply["refreshToken"]);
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
}
