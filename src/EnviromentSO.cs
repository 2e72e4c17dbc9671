/*
 * Holds backend connection settings as an editor-created asset: an environment selector,
 * per-environment server addresses and Firebase API keys, and Current fields that SetUrls fills
 * from the chosen environment. The Current fields are plain serialized values and are not
 * recomputed on their own, so callers must run SetUrls after changing CurrentEnviroment.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Enviroment", menuName = "ScriptableObjects/Backend/EnviromentSO")]
public class EnviromentSO : ScriptableObject
{
    /// <summary>
    /// Only SetUrls reads this selector, so changing it has no effect on the Current fields until
    /// SetUrls runs again.
    /// </summary>
    public EnvironmentType CurrentEnviroment;

    public string CurrentServerUrl;

    public string CurrentFirebaseApiKey;

    public string CurrentIdentityUrl, CurrentSecureTokenUrl;

    /// <summary>
    /// Copies the selected environment's values into the Current fields; an enum value with no case
    /// leaves them unchanged, except the sign-in hosts, which are Google's unless Local.
    /// </summary>
    public void SetUrls()
    {
        // Assigned before the switch so every case starts from the hosted sign-in endpoints and
        // only one case needs to override them.
        CurrentIdentityUrl = "https://identitytoolkit.googleapis.com";
        CurrentSecureTokenUrl = "https://securetoken.googleapis.com";
        switch (CurrentEnviroment)
        {
            case EnvironmentType.Dev:
                CurrentServerUrl = DevServerUrl;
                CurrentFirebaseApiKey = DevFirebaseApiKey;
                break;
            case EnvironmentType.Qa:
                CurrentServerUrl = QAServerUrl;
                CurrentFirebaseApiKey = QAFirebaseApiKey;
                break;
            case EnvironmentType.Prod:
                CurrentServerUrl = ProdServerUrl;
                CurrentFirebaseApiKey = ProdFirebaseApiKey;
                break;
            case EnvironmentType.Local:
                CurrentServerUrl = "http://localhost:3000";
                CurrentFirebaseApiKey = LocalFirebaseApiKey;
                // Both sign-in endpoints take the same local server address, so identity and token
                // requests go to that server too.
                CurrentIdentityUrl = CurrentSecureTokenUrl = CurrentServerUrl;
                break;

        }
    }

    /// <summary>
    /// The per-environment values below are only sources for SetUrls; editing them does not change
    /// the active configuration until it runs.
    /// </summary>
    [Space]
    [Header("ServerURLs")]
    public string DevServerUrl = "http://192.168.1.103:3000/local";

    public string QAServerUrl = "https://qa-api.example/qa";

    public string ProdServerUrl = "https://prod-api.example/prod";

    [Space]
    [Header("FirebaseApiKeys")]
    public string DevFirebaseApiKey = "YOUR_DEV_FIREBASE_API_KEY";
    public string QAFirebaseApiKey = "YOUR_QA_FIREBASE_API_KEY";
    public string ProdFirebaseApiKey = "YOUR_PROD_FIREBASE_API_KEY";

    public string LocalFirebaseApiKey = "YOUR_DEV_FIREBASE_API_KEY";


}
