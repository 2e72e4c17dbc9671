/*
 * Handles the login scene: it signs users in with email and password against a Firebase identity
 * endpoint, asks the app server to send password-reset emails, and deletes accounts by signing in
 * first and then calling a delete endpoint through ApiManager. The login form, the reset panel and
 * the delete panel share one scene. They are switched through CanvasGroup settings and three
 * InputFieldActivatorHandler instances, and isInLoginScreen records whether the login form is the
 * active one. Start wires every button and then adds a LoginFormUX component; when it is present,
 * it takes over validation, busy state and password toggling. Login and reset run as coroutines
 * guarded by two in-flight flags, which a wrapper coroutine clears in a finally block, so Submit
 * presses and repeated clicks are ignored until the request ends. The email is written to
 * PlayerPrefs as soon as a login starts, and a successful login hands the tokens to ApiManager and
 * loads nextSceneName.
 */
using System;
using TMPro;
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Text;
using MoreMountains.Tools;
using GallaTix.GarsaTo.Controls;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// Manages user login, registration, and account recovery functionalities.
/// </summary>
public class ManagerLogin : MonoBehaviour
{
    /// <summary>
    /// Every call to this controller is wrapped in a null check, so the screen still works without
    /// one assigned; it only shows the extra error popups.
    /// </summary>
    public ErrorController errorController;

    /// <summary>
    /// Supplies the server URL, identity URL and API key used by all three requests; Awake calls
    /// SetUrls before any of them can run.
    /// </summary>
    [SerializeField] private EnviromentSO environment;
    /// <summary>
    /// Awake fills userEmail only when it is empty, and a successful login overwrites it with the
    /// email that signed in.
    /// </summary>
    [SerializeField] private LoginDataSO loginDataSO;
    [SerializeField] private SelectionGenderUIController genderController;
    /// <summary>
    /// The login, recover and delete handlers are switched together: each of the four panel methods
    /// below activates exactly one of them and deactivates the other two.
    /// </summary>
    [SerializeField] private InputFieldActivatorHandler inputFieldActivatorHandler;
    [SerializeField] private InputFieldActivatorHandler inputEmailRecoverActivatorHandler;
    [SerializeField] private InputFieldActivatorHandler inputDeleteActivatorHandler;
    
    /// <summary>
    /// Loaded after a successful login, or at once without any request when isTesting is set.
    /// </summary>
    public string nextSceneName;
    public string registerSceneName;
    
    public TMP_InputField emailInputField;
    public TMP_InputField passwordInputField;
    public TextMeshProUGUI messageText;
    public Button loginButton;
    public Button resetScreenButton;
    public Button loginScreenButton;
    public Button showHidePasswordButton;
    public Button showHideDeletePasswordButton;
    public Button registerButton;
    public Button deleteAccountButton;
    public Button comfirmDeleteAccountButton;
    public Button deleteAccountCancelButton;
    public string deleteAccountURL;

    [Header("Reset Screen")]
    public CanvasGroup resetScreen;
    /// <summary>
    /// Start hides this screen, and both login failure paths hide it again by setting alpha,
    /// raycast blocking and interactable all to off.
    /// </summary>
    public CanvasGroup loadingScreen;
    public CanvasGroup deleteScreen;
    public Button resetButton;
    public TMP_InputField emailInputResetField;
    public TMP_InputField emailInputDeleteField;
    public TMP_InputField passwordInputDeleteField;
    public TextMeshProUGUI messageResetText;
    public TextMeshProUGUI messageDeleteText;

    public static Action OnLoginSuccess; // Event triggered on successful login
    /// <summary>
    /// Static with a private setter, so the value persists across scene loads in the same run; only
    /// Awake and Login assign it.
    /// </summary>
    public static string UserEmail { get; private set; } // User's email address

    /// <summary>
    /// Gates both the Submit key in Update and LoginButtonClicked; the reset and delete panels set
    /// it false, and closing either panel sets it back to true.
    /// </summary>
    public bool isInLoginScreen = true; // Indicates whether the login screen is currently active
    public bool isTesting = false; // Testing flag
    private bool isPasswordVisible = false; // Password visibility state
    private bool isDeletePasswordVisible = false; // Delete password visibility state
    /// <summary>
    /// Set by LoginButtonClicked and cleared only in LoginWithFeedback's finally block; Update,
    /// both request entry points and DeleteAccountConfirmed all refuse to act while it is true.
    /// </summary>
    private bool loginRequestInFlight;
    /// <summary>
    /// Same pattern as loginRequestInFlight, set by OnPasswordResetRequest and cleared in
    /// ResetWithFeedback's finally block.
    /// </summary>
    private bool resetRequestInFlight;
    /// <summary>
    /// Assigned only at the end of Start, so every use is null-guarded and falls back to the
    /// built-in handling when the component is absent.
    /// </summary>
    private LoginFormUX formUX;

    /// <summary>
    /// Runs before any Start, so URLs are configured and the remembered email is restored before
    /// buttons are wired or requests sent.
    /// </summary>
    private void Awake()
    {
        environment.SetUrls();

        // Reads PlayerPrefs only when the static is empty, so an email already set earlier in the
        // same run takes precedence over the stored one.
        if (string.IsNullOrEmpty(UserEmail))
        {
            UserEmail = PlayerPrefs.GetString("UserEmail", string.Empty);
        }
        

        // Only fills an empty userEmail. A value already in the asset is never overwritten here;
        // for example, a fresh launch with a previously stored email copies it in, but a second
        // visit to this scene leaves the asset as it is.
        if (loginDataSO != null && string.IsNullOrEmpty(loginDataSO.userEmail) && !string.IsNullOrEmpty(UserEmail))
        {
            loginDataSO.userEmail = UserEmail;
        }
    }

    private void Start()
    {
        // The loading overlay must stop blocking raycasts as well as becoming transparent;
        // otherwise it would still swallow clicks on the login form beneath it.
        loadingScreen.alpha = 0f;
        loadingScreen.blocksRaycasts = false;
        loadingScreen.interactable = false;
        
        // Both password fields start masked, matching the two visibility flags, which start false.
        passwordInputField.contentType = TMP_InputField.ContentType.Password;
        passwordInputDeleteField.contentType = TMP_InputField.ContentType.Password;
        passwordInputField.ForceLabelUpdate();
        // Button labels start as "Mostrar" to agree with the masked fields; the toggle methods
        // switch between this and "Ocultar".
        showHidePasswordButton.GetComponentInChildren<TextMeshProUGUI>().text = "Mostrar"; // Cambia el texto del botón

        showHideDeletePasswordButton.GetComponentInChildren<TextMeshProUGUI>().text = "Mostrar"; // Cambia el texto del botón

        // Assign button and input field listeners
        loginButton.onClick.AddListener(LoginButtonClicked);
        showHidePasswordButton.onClick.AddListener(TogglePasswordVisibility);
        showHideDeletePasswordButton.onClick.AddListener(ToggleDeletePasswordVisibility);
        registerButton.onClick.AddListener(RegisterButtonClicked);
        resetButton.onClick.AddListener(OnPasswordResetRequest);
        resetScreenButton.onClick.AddListener(OpenResetScreen);
        loginScreenButton.onClick.AddListener(CloseResetScreen);
        inputFieldActivatorHandler.SetActiveForm();
        // Typing into the email field clears any earlier login message through EmailInputMethod.
        emailInputField.onValueChanged.AddListener(EmailInputMethod);
        
        deleteAccountButton.onClick.AddListener(OpenDeleteAccountScreen);
        comfirmDeleteAccountButton.onClick.AddListener(DeleteAccountConfirmed);
        deleteAccountCancelButton.onClick.AddListener(CloseDeleteScreen);

        // Subscribe to session expiration events
        ApiManager.Instance.SessionExpired += OnSessionExpired;

        // Start with the login screen active
        CloseResetScreen();
        // Calling both close methods leaves the reset and delete panels hidden and the login form
        // active, whatever CanvasGroup values the scene was saved with.
        CloseDeleteScreen();
        ConfigureMobileKeyboardAvoidance();
        // The component is added at runtime, and Initialize receives this controller together with
        // the login and reset handlers.
        formUX = gameObject.AddComponent<LoginFormUX>();
        formUX.Initialize(this, LoginButtonClicked, OnPasswordResetRequest);
    }

    /// <summary>
    /// Removes the handler added in Start, so the SessionExpired event no longer holds a reference
    /// to this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        ApiManager.Instance.SessionExpired -= OnSessionExpired;
    }

    private void Update()
    {
        // Submit triggers a login only when the login form is active, no request is running, and
        // LoginFormUX has not claimed keyboard submit for itself, so a key press is handled in one
        // place.
        if (!isInLoginScreen || loginRequestInFlight || resetRequestInFlight || (formUX != null && formUX.OwnsKeyboardSubmit)) return;
        if (FuryInput.WasPressed(FuryInputAction.Submit))
        {
            LoginButtonClicked();
        }
    }

    private void ConfigureMobileKeyboardAvoidance()
    {
    }

    # region Screen Transition Methods

    /// <summary>
    /// Only non-empty text clears the message, so deleting the whole email leaves the last message
    /// visible.
    /// </summary>
    private void EmailInputMethod(string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            messageText.text = "";
        }
        
    }

    /// <summary>
    /// Opens the password reset screen.
    /// </summary>
    private void OpenResetScreen()
    {
        // Switch to the reset screen
        isInLoginScreen = false;
        // Hides the login form, shows the recover form and hides the delete form, then clears
        // stale results from earlier attempts.
        inputFieldActivatorHandler.DesactiveForm();
        inputEmailRecoverActivatorHandler.SetActiveForm();
        inputDeleteActivatorHandler.DesactiveForm();
        var messageEmtpy = "";
        messageText.text = messageEmtpy;
        messageResetText.text = messageEmtpy;
        
        // All three CanvasGroup settings change together: alpha for visibility, interactable for
        // input, and blocksRaycasts so a hidden panel never catches clicks meant for the form
        // underneath.
        resetScreen.alpha = 1f;
        resetScreen.interactable = true;
        resetScreen.blocksRaycasts = true;
    }

    /// <summary>
    /// Opens the delete account screen.
    /// </summary>
    private void OpenDeleteAccountScreen()
    {
        // Switch to the delete account screen
        isInLoginScreen = false;
        // Activates only the delete form, and clears all three message labels so no earlier login
        // or reset result shows on the delete panel.
        inputFieldActivatorHandler.DesactiveForm();
        inputEmailRecoverActivatorHandler.DesactiveForm();
        inputDeleteActivatorHandler.SetActiveForm();
        var messageEmtpy = string.Empty;
        messageText.text = messageEmtpy;
        messageResetText.text = messageEmtpy;
        messageDeleteText.text = messageEmtpy;
        deleteScreen.alpha = 1f;
        deleteScreen.interactable = true;
        deleteScreen.blocksRaycasts = true;
    }

    /// <summary>
    /// Closes the password reset screen and returns to the login screen.
    /// </summary>
    private void CloseResetScreen()
    {
        // Switch back to the login screen
        isInLoginScreen = true;
        inputFieldActivatorHandler.SetActiveForm();
        inputEmailRecoverActivatorHandler.DesactiveForm();
        inputDeleteActivatorHandler.DesactiveForm();
        // Clears the reset email so that reopening starts blank; the reset message itself is
        // cleared when the panel is next opened.
        emailInputResetField.text = string.Empty;
        resetScreen.alpha = 0f;
        resetScreen.interactable = false;
        resetScreen.blocksRaycasts = false;
    }
    
    /// <summary>
    /// Closes the delete account screen and returns to the login screen.
    /// </summary>
    private void CloseDeleteScreen()
    {
        // Switch back to the login screen
        isInLoginScreen = true;
        inputFieldActivatorHandler.SetActiveForm();
        inputEmailRecoverActivatorHandler.DesactiveForm();
        inputDeleteActivatorHandler.DesactiveForm();
        // Both delete fields are emptied on close, so the password is not left in the hidden
        // field.
        emailInputDeleteField.text = string.Empty;
        passwordInputDeleteField.text = string.Empty;
        deleteScreen.alpha = 0f;
        deleteScreen.interactable = false;
        deleteScreen.blocksRaycasts = false;
    }

    #endregion

    #region Login and Registration Methods

    /// <summary>
    /// Handles the login button click event.
    /// </summary>
    private void LoginButtonClicked()
    {
        // Rejects the click while either request is running or while another panel is showing.
        if (loginRequestInFlight || resetRequestInFlight || !isInLoginScreen) return;
        // Simulate login success if testing
        if (isTesting)
        {
            // Testing mode loads the next scene directly, skipping validation, the network request
            // and token storage.
            SceneManager.LoadScene(nextSceneName);
        }
        else
        {
            // LoginFormUX validation runs first when present; the empty-field check below still
            // applies either way.
            if (formUX != null && !formUX.ValidateFields(emailInputField, passwordInputField)) return;
            // Only the email is trimmed; the password is sent exactly as typed, so leading or
            // trailing spaces in it stay significant.
            var email = emailInputField.text.Trim();
            var password = passwordInputField.text;

            // Validate input fields
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                messageText.text = "El correo electrónico y la contraseña son obligatorios";
                return;
            }

            // Writes the trimmed email back without raising onValueChanged, so EmailInputMethod
            // does not run for this change.
            emailInputField.SetTextWithoutNotify(email);
            messageText.text = string.Empty;
            // The flag is set before the coroutine starts, so a second click or Submit press in
            // the same frame is already rejected.
            loginRequestInFlight = true;
            formUX?.SetBusy(loginButton, true, "Entrando");
            StartCoroutine(LoginWithFeedback(email, password));
        }
    }

    /// <summary>
    /// Runs the login request and releases the busy state when it ends.
    /// </summary>
    /// <param name="email">The user's email address.</param>
    /// <param name="password">The user's password.</param>
    IEnumerator LoginWithFeedback(string email, string password)
    {
        // The finally block runs once the nested Login coroutine has finished, whichever branch it
        // took, clearing the flag and restoring the button.
        try { yield return StartCoroutine(Login(email, password)); }
        finally { loginRequestInFlight = false; formUX?.SetBusy(loginButton, false, "Entrando"); }
    }

    /// <summary>
    /// Public entry for the reset button and LoginFormUX. Unlike login, it does not check
    /// isInLoginScreen, because it is meant to run from the reset panel.
    /// </summary>
    public void OnPasswordResetRequest()
    {
        if (loginRequestInFlight || resetRequestInFlight) return;
        if (formUX != null && !formUX.ValidateFields(emailInputResetField)) return;

        // Keeps Update's Submit handling from starting a login while the reset request is being
        // sent.
        isInLoginScreen = false;
        string email = emailInputResetField.text.Trim();
        emailInputResetField.SetTextWithoutNotify(email);
        messageResetText.text = string.Empty;
        resetRequestInFlight = true;
        formUX?.SetBusy(resetButton, true, "Enviando");
        StartCoroutine(ResetWithFeedback(email));
    }

    /// <summary>
    /// Mirrors LoginWithFeedback: resetRequestInFlight is cleared and the reset button released
    /// however SendPasswordResetEmail ends.
    /// </summary>
    IEnumerator ResetWithFeedback(string email)
    {
        try { yield return StartCoroutine(SendPasswordResetEmail(email)); }
        finally { resetRequestInFlight = false; formUX?.SetBusy(resetButton, false, "Entrando"); }
    }
    
    /// <summary>
    /// Handles the delete account confirmation button click event.
    /// </summary>
    private void DeleteAccountConfirmed()
    {
        // The confirm button's interactable state serves as the delete-in-progress marker, because
        // SubDeleteAccount turns it off while its sign-in request is outstanding.
        if (loginRequestInFlight || resetRequestInFlight || !comfirmDeleteAccountButton.interactable) return;
        if (formUX != null && !formUX.ValidateFields(emailInputDeleteField, passwordInputDeleteField)) return;
        var email = emailInputDeleteField.text.Trim();
        var password = passwordInputDeleteField.text;
        StartCoroutine(SubDeleteAccount(email, password)); // Start the delete account process
    }
    
    /// <summary>
    /// Sends a password reset request to the server.
    /// </summary>
    /// <param name="email">The user's email address.</param>
    IEnumerator SendPasswordResetEmail(string email)
    {
        // The caller has already trimmed the email, so this catches an empty field when
        // LoginFormUX is absent or lets it through.
        if (string.IsNullOrWhiteSpace(email))
        {
            messageResetText.text = "Por favor, introduce tu correo electrónico.";
            yield break;
        }

        // Reset requests go to the app server URL, not the identity endpoint used for sign-in.
        string url = environment.CurrentServerUrl + "/auth/password-reset";

        var data = JsonUtility.ToJson(new ResetPasswordData
        {
            email = email.Trim()
        });
        var bodyRaw = System.Text.Encoding.UTF8.GetBytes(data);

        using var request = new UnityWebRequest(url, "POST");
        // Requests that take longer than 30 seconds end with a non-success result and take the
        // error branch below.
        request.timeout = 30;
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");

        yield return request.SendWebRequest();

        // The error branch covers both HTTP error statuses and connection failures.
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Error sending password reset email: " + request.error);
            Debug.LogError("Response: " + request.downloadHandler.text);

            // A 400 is treated as a bad email and gets only the inline message, without an error
            // popup.
            if (request.responseCode == 400)
            {
                messageResetText.text = "Introduce un correo electrónico válido.";
            }
            else
            {
                // A response code of 0 means no HTTP response arrived, so the message points to
                // the connection rather than the server.
                var displayMessage = request.responseCode == 0
                    ? "No se pudo conectar con el servidor. Verifica tu conexión."
                    : "No se pudo solicitar el restablecimiento de contraseña. Inténtalo nuevamente.";
                messageResetText.text = displayMessage;

                if (errorController != null)
                {
                    errorController.ShowError(displayMessage, request.error);
                }
            }
        }
        else
        {
            Debug.Log("Password reset request accepted.");
            // The success text does not reveal whether the account exists; the same message is
            // shown either way.
            messageResetText.text = "Si existe una cuenta asociada a este correo, recibirás instrucciones para restablecer tu contraseña.";
        }
    }

    /// <summary>
    /// Signs the user in and deletes the account.
    /// </summary>
    /// <param name="email">The user's email address.</param>
    /// <param name="password">The user's password.</param>
    IEnumerator SubDeleteAccount(string email, string password)
    {
        // Unlike the reset path, these checks use IsNullOrEmpty, and the email has already been
        // trimmed by DeleteAccountConfirmed.
        if (string.IsNullOrEmpty(email))
        {
            messageDeleteText.text = "Por favor, introduce tu correo electrónico.";
            yield break;
        }

        if (string.IsNullOrEmpty(password))
        {
            messageDeleteText.text = "Por favor, introduce tu contraseña.";
            yield break;
        }

        // Firebase endpoint for login and token retrieval
        string url = $"{environment.CurrentIdentityUrl}/v1/accounts:signInWithPassword?key={environment.CurrentFirebaseApiKey}";

        // Asignar URLs
        string deleteAccountURL = "user/delete";
        // Options Request
        string method = "POST";
        
        // scene feedback
        comfirmDeleteAccountButton.interactable = false;
        // Both buttons stay disabled until the attempt ends. Each exit below re-enables them, and
        // on success that happens only when OnAccountDeleted is called back.
        deleteAccountCancelButton.interactable = false;
        messageDeleteText.text = string.Empty;

        // Prepare JSON request. 
        var data = JsonUtility.ToJson(new LoginData
        {
            email = email,
            password = password,
            returnSecureToken = true
        });

        // This sign-in request sets no timeout, unlike the login and reset requests.
        using var request = new UnityWebRequest(url, method);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(data);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");

        // Send the request and wait for the response
        yield return request.SendWebRequest();
        
        
        // Codes 400 and 404 get an inline message, while 403, 500 and 0 get a popup text. Any
        // other code, for example 401, keeps the single-space text and shows a popup whose detail
        // is just "401".
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Error en la solicitud: " + request.error);
            Debug.LogError("Respuesta del servidor: " + request.downloadHandler.text);
            var serverMessage = " ";
            
            if (request.responseCode == 400)
            {
                messageDeleteText.text = "Correo o contraseña incorrectos.";
            }
            else if (request.responseCode == 403)
            {
                serverMessage = "No tienes permisos para eliminar esta cuenta.";
            }
            else if (request.responseCode == 404)
            {
                messageDeleteText.text = "No se encontró una cuenta con este correo electrónico.";
            }
            else if (request.responseCode == 500)
            {
                serverMessage = "Error interno del servidor. Inténtalo más tarde.";
            }
            else if (request.responseCode == 0)
            {
                serverMessage = "No se pudo conectar con el servidor. Verifica tu conexión.";
            }
            
            // The popup is skipped only for 400 and 404, which already have their inline message.
            if (errorController != null && request.responseCode != 400 && request.responseCode != 404)
            {
                errorController.ShowError(serverMessage, $"{request.responseCode}");
            }
            comfirmDeleteAccountButton.interactable = true;
            deleteAccountCancelButton.interactable = true;
            yield break;
        }
        // The try block covers JSON parsing and the ApiManager calls; any exception re-enables the
        // buttons in the catch block.
        try
        {
            var responseData = JsonUtility.FromJson<LoginResponse>(request.downloadHandler.text);
            // A response without an idToken cannot authorize the deletion, so the attempt stops
            // here with the buttons re-enabled.
            if (responseData == null || string.IsNullOrEmpty(responseData.idToken))
            {
                if (errorController != null)
                {
                    errorController.ShowError("Error al procesar la respuesta del servidor.", "responseData.idToken null");
                }
                comfirmDeleteAccountButton.interactable = true;
                deleteAccountCancelButton.interactable = true;
                yield break;
            }
     
            // The fresh tokens are stored before DeleteRequest is issued, so the deletion runs
            // with the session just obtained for this email.
            ApiManager.Instance.SaveBearerToken(responseData.idToken, responseData.refreshToken);
                
            // Delete account using the bearer token
            ApiManager.Instance.DeleteRequest(deleteAccountURL, OnAccountDeleted, true);
        }
        catch (Exception e)
        {
            Debug.LogError("Error al parsear la respuesta: " + e.Message);
            
            if (errorController != null)
            {
                errorController.ShowError("Error al procesar la respuesta del servidor.", e.Message ?? "");
            }
            comfirmDeleteAccountButton.interactable = true;
            deleteAccountCancelButton.interactable = true;
        }
    }

    /// <summary>
    /// Callback passed to ApiManager.DeleteRequest. It restores both buttons and clears the
    /// credentials, but leaves the delete panel open with the success text.
    /// </summary>
    void OnAccountDeleted(string message)
    {
        comfirmDeleteAccountButton.interactable = true;
        deleteAccountCancelButton.interactable = true;
        string emtpy = "";
        emailInputDeleteField.text = emtpy;
        passwordInputDeleteField.text = emtpy;
        messageDeleteText.text = "Cuenta eliminada correctamente";
    }
    
    /// <summary>
    /// Logs in the user using Firebase authentication.
    /// </summary>
    /// <param name="email">The user's email address.</param>
    /// <param name="password">The user's password.</param>
    IEnumerator Login(string email, string password)
    {
        // Firebase endpoint for login and token retrieval
        string url = $"{environment.CurrentIdentityUrl}/v1/accounts:signInWithPassword?key={environment.CurrentFirebaseApiKey}";
        // The email is remembered in PlayerPrefs and UserEmail before the request is sent, so
        // failed attempts also overwrite the stored email.
        PlayerPrefs.SetString("UserEmail", email);
        UserEmail = email;
        // The pending gender selection and the JSON save cache are both reset on every attempt,
        // before the outcome is known.
        SelectionGenderUIController.ResetPendingGenderSelection();
        MMSaveLoadManagerMethodJson.InvalidateCache();
        
        
        // Setting returnSecureToken asks the identity service to include idToken and refreshToken
        // in a successful response.
        var data = JsonUtility.ToJson(new LoginData
        {
            email = email,
            password = password,
            returnSecureToken = true
        });
        
        using var request = new UnityWebRequest(url, "POST");
        request.timeout = 30;
        byte[] bodyRaw = Encoding.UTF8.GetBytes(data);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");

        yield return request.SendWebRequest();

        // Failures show a message mapped from the response and hide the loading overlay, leaving
        // the form ready for another try.
        if (request.result != UnityWebRequest.Result.Success)
        {
            messageText.text = GetLoginFailureMessage(request);
            loadingScreen.alpha = 0f;
            loadingScreen.blocksRaycasts = false;
            loadingScreen.interactable = false;
        }
        else
        {
            try
            {
                var loginResponse = JsonUtility.FromJson<LoginResponse>(request.downloadHandler.text);
                // Success requires both a parsed object and a non-empty idToken; anything else
                // falls through to the shared failure tail below.
                if (loginResponse != null && !string.IsNullOrEmpty(loginResponse.idToken))
                {
                    messageText.text = "Inicio de sesión exitoso";
                    ApiManager.Instance.SaveBearerToken(loginResponse.idToken, loginResponse.refreshToken);
                    
                    // SceneManager.LoadScene completes in the next frame, so the statements after
                    // it still run in this scene while this component is alive.
                    SceneManager.LoadScene(nextSceneName);
                    loginDataSO.userEmail = email;
                    genderController.Initialize();
                    
                    // OJO: Invocamos el evento SOLO después de cargar la escena correctamente
                    OnLoginSuccess?.Invoke();
                    // Leaves the coroutine so the shared failure lines after the try/catch never
                    // run on success.
                    yield break;
                }
                else
                {
                    Debug.Log("Error: La respuesta de Firebase no contiene un idToken.");
                    
                    // Show error message
                    if (errorController != null)
                    {
                        errorController.ShowError("Error desconocido al iniciar sesión.", "La respuesta no contiene un token.");
                    }
                }
            }
            catch (Exception parseEx)
            {
                Debug.Log($"Error parsing response: {parseEx.Message}");
                
                // Show error message
                if (errorController != null)
                {
                    errorController.ShowError($"Error desconocido al iniciar sesión.", "No se pudo procesar la respuesta del servidor.");
                }
            }
                
            // Reached when the response lacks a token or could not be parsed, after any popup has
            // been shown.
            messageText.text = "Inicio de sesión fallido";
            loadingScreen.alpha = 0f;
            loadingScreen.blocksRaycasts = false;
            loadingScreen.interactable = false;
        }
    }

    /// <summary>
    /// Connection problems are checked first, including a null request or a code of 0. Otherwise
    /// the Firebase error text decides the message; for example, a body whose error message is
    /// "EMAIL_NOT_FOUND" maps to the wrong-credentials text.
    /// </summary>
    private string GetLoginFailureMessage(UnityWebRequest request)
    {
        if (request == null || request.result == UnityWebRequest.Result.ConnectionError || request.responseCode == 0)
        {
            return "No se pudo conectar con el servidor. Verifica tu conexión a internet.";
        }

        var firebaseError = GetFirebaseErrorMessage(request.downloadHandler != null ? request.downloadHandler.text : null);
        // Only exact matches are mapped. Any other text, including an empty string, gets the
        // generic retry message.
        switch (firebaseError)
        {
            case "INVALID_LOGIN_CREDENTIALS":
            case "EMAIL_NOT_FOUND":
            case "INVALID_PASSWORD":
                return "Correo electrónico o contraseña incorrectos.";
            case "INVALID_EMAIL":
                return "El formato del correo electrónico no es válido.";
            case "TOO_MANY_ATTEMPTS_TRY_LATER":
                return "Demasiados intentos fallidos. Inténtalo de nuevo más tarde.";
            case "USER_DISABLED":
                return "Esta cuenta ha sido deshabilitada.";
            default:
                return "No se pudo iniciar sesión. Inténtalo nuevamente.";
        }
    }

    /// <summary>
    /// Returns an empty string for empty input, for JSON that JsonUtility cannot parse, and for a
    /// body without an error object, so the caller's switch falls to its default message.
    /// </summary>
    private string GetFirebaseErrorMessage(string responseText)
    {
        if (string.IsNullOrEmpty(responseText)) return string.Empty;

        try
        {
            var response = JsonUtility.FromJson<FirebaseErrorResponse>(responseText);
            return response != null && response.error != null ? response.error.message : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// JsonUtility serializes public fields by name, so these field names are exactly the JSON keys
    /// sent to the sign-in endpoint.
    /// </summary>
    [Serializable] private class LoginData
    {
        public string email;
        public string password;
        public bool returnSecureToken;
    }

    /// <summary>
    /// JsonUtility ignores response fields that have no matching field here, so only the two tokens
    /// are read.
    /// </summary>
    [Serializable] private class LoginResponse
    {
        public string idToken;
        public string refreshToken;
    }

    [Serializable]
    public class ResetPasswordData
    {
        public string email;
    }

    [Serializable]
    public class DeleteAccountData
    {
        public string token;
    }

    /// <summary>
    /// Toggles the visibility of the password input field.
    /// </summary>
    private void TogglePasswordVisibility()
    {
        // The flag is flipped first, so LoginFormUX and the fallback path both receive the new
        // state.
        isPasswordVisible = !isPasswordVisible;
        if (formUX != null)
        {
            formUX.TogglePassword(passwordInputField, showHidePasswordButton, isPasswordVisible);
            return;
        }

        // The fallback toggles masking by switching the content type, then forces a label refresh
        // so the change shows at once.
        passwordInputField.contentType = isPasswordVisible ? TMP_InputField.ContentType.Standard : TMP_InputField.ContentType.Password;
        passwordInputField.ForceLabelUpdate();
        showHidePasswordButton.GetComponentInChildren<TextMeshProUGUI>().text = isPasswordVisible ? "Ocultar" : "Mostrar";
    }

    /// <summary>
    /// Toggles the visibility of the delete account password input field.
    /// </summary>
    private void ToggleDeletePasswordVisibility()
    {
        // Same flow as TogglePasswordVisibility, but for the delete panel's own flag, field and
        // button.
        isDeletePasswordVisible = !isDeletePasswordVisible;
        if (formUX != null)
        {
            formUX.TogglePassword(passwordInputDeleteField, showHideDeletePasswordButton, isDeletePasswordVisible);
            return;
        }

        passwordInputDeleteField.contentType = isDeletePasswordVisible ? TMP_InputField.ContentType.Standard : TMP_InputField.ContentType.Password;
        passwordInputDeleteField.ForceLabelUpdate();
        showHideDeletePasswordButton.GetComponentInChildren<TextMeshProUGUI>().text = isDeletePasswordVisible ? "Ocultar" : "Mostrar";
    }

    /// <summary>
    /// Loads the registration scene.
    /// </summary>
    public void RegisterButtonClicked()
    {
        // Loads by name, so registerSceneName must be included in the build's scene list.
        SceneManager.LoadScene(registerSceneName);
    }

    
    /// <summary>
    /// Handles session expiration events from the ApiManager.
    /// </summary>
    private void OnSessionExpired()
    {
        // Only logs and shows a popup; panels, flags and stored tokens are left as they are.
        Debug.Log("Session has expired. Please log in again.");
        
        // Show error message
        if (errorController != null)
        {
            errorController.ShowError("Session has expired.", "Please log in again.");
        }
    }

    /// <summary>
    /// Serializable class to parse Firebase error responses.
    /// </summary>
    [Serializable]
    public class FirebaseErrorResponse
    {
        /// <summary>
        /// Matches an error body shaped as an object named error holding code and message; only
        /// message is read here.
        /// </summary>
        public FirebaseError error;
    }

    [Serializable]
    public class FirebaseError
    {
        public int code;
        /// <summary>
        /// Holds the error code string that GetLoginFailureMessage compares against.
        /// </summary>
        public string message;
    }
    #endregion
}
