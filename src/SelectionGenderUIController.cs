/*
 * Runs the gender-selection screen, opening it, closing it and recording the choice in response to
 * UIEvent messages. A male or female choice looks up its index in the UI settings asset, plays a
 * click, saves it through the CharacterGenderSelectedSO keyed by user e-mail, stores it through
 * GameDataSaveLoaderController, and marks it in the static genderId as an explicit choice.
 * genderId and HasExplicitGenderSelection are static and shared: enabling this component clears
 * them, and SetLoadedGenderSelection lets other code mark a value that came from storage rather
 * than from the player. Closing the view loads the Login scene.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SelectionGenderUIController : ControllerBase, MMEventListener<UIEvent>
{
    [Header("Dependencies")] 
    [SerializeField] protected SelectGenderUIView selectGenderView;
    
    [Header("Settings")] 
    [SerializeField] protected CharacterGenderSelectedSO genderSettings;
    [SerializeField] protected SelectGenderUISettingsSO genderUISettings;
    [SerializeField] protected LoginDataSO loginData;
    [SerializeField] protected GenderNameSO maleReference;
    [SerializeField] protected GenderNameSO femaleReference;
    
    [Header("Effects")]
    [SerializeField] protected AudioSource _audioSource;
    [SerializeField] protected AudioClip _audioButton;
    /// <summary>
    /// Null means no selection is pending. HasExplicitGenderSelection tells a player's choice apart
    /// from a loaded value.
    /// </summary>
    public static int? genderId = null;
    public static bool HasExplicitGenderSelection { get; private set; }

    public override void OnEnable()
    {
        RestartGenderData();
        EventRegister.MMEventStartListening<UIEvent>(this);
    }

    public override void OnDisable() 
    {
        EventRegister.MMEventStopListening<UIEvent>(this);
    }

    public virtual void RestartGenderData()
    {
        ResetPendingGenderSelection();
    }

    public virtual void Initialize()
    {
        // Reads loginData directly, so it needs that asset assigned; InitializeForUser itself
        // tolerates a null loginData.
        InitializeForUser(loginData.userEmail);
    }

    // El login ya conoce el identificador exacto del jugador. No debe depender de ManagerLogin.UserEmail,
    // porque también ese campo puede provenir de PlayerPrefs en una sesión anterior.
    public virtual void InitializeForUser(string userEmail)
    {
        if (loginData != null)
        {
            loginData.userEmail = userEmail;
        }

        genderSettings.InitializeSaver(userEmail);
        // A choice already flagged in the asset is written under this user's key; otherwise this
        // user's stored value is loaded into it.
        if (genderSettings.genderSelected)
        {
            genderSettings.SaveData();
        }
        else
        {
            genderSettings.LoadData();
        }
    }

    public virtual void LoadData()
    {
        genderSettings.LoadData();
    }

    public virtual void MaleGenderSelected()
    {
        int maleSelection = genderUISettings.GetGenderData(maleReference).genderIndex;

        _audioSource.PlayOneShot(_audioButton);
        SaveGender(maleSelection);
        PersistSelectedGender(maleSelection);
        SetExplicitGenderSelection(maleSelection);
    }

    public virtual void FemaleGenderSelected()
    {
        int femaleSelection = genderUISettings.GetGenderData(femaleReference).genderIndex;

        _audioSource.PlayOneShot(_audioButton);
        SaveGender(femaleSelection);
        PersistSelectedGender(femaleSelection);
        SetExplicitGenderSelection(femaleSelection);
    }

    public static void SetExplicitGenderSelection(int selection)
    {
        genderId = selection;
        HasExplicitGenderSelection = true;
    }

    public static void SetLoadedGenderSelection(int selection)
    {
        genderId = selection;
        HasExplicitGenderSelection = false;
    }

    public static void ResetPendingGenderSelection()
    {
        genderId = null;
        HasExplicitGenderSelection = false;
    }

    public virtual void ShowSelectGenderView()
    {
        if (selectGenderView != null)
        {
            selectGenderView.ShowSelectGenderView();
        }
    }

    public virtual void HideSelectGenderView()
    {
        if (selectGenderView != null)
        {
            selectGenderView.Disable();
        }
        
        // The scene is always loaded by the fixed name, even when no view is assigned.
        SceneManager.LoadScene("Login");
    }

    protected virtual void SaveGender(int selection)
    {
        // The saver is rebound to the current user's key before writing. With no e-mail found, it
        // keeps its previous binding.
        string userEmail = ResolveUserEmailForGenderSave();
        if (!string.IsNullOrEmpty(userEmail))
        {
            genderSettings.InitializeSaver(userEmail);
        }

        genderSettings.genderSelection = selection;
        genderSettings.genderSelected = true;
        genderSettings.SaveData();
    }

    protected virtual void PersistSelectedGender(int selection)
    {
        string userEmail = ResolveUserEmailForGenderSave();
        // With an e-mail, the choice is stored per user both as the last gender and in local game
        // data. Without one, only the current-user last-gender entry is set.
        if (!string.IsNullOrEmpty(userEmail))
        {
            GameDataSaveLoaderController.SetLastGenderForUser(userEmail, selection);
            GameDataSaveLoaderController.SaveGenderToLocalGameDataForUser(userEmail, selection);
            return;
        }

        GameDataSaveLoaderController.SetLastGenderForCurrentUser(selection);
    }

    protected virtual string ResolveUserEmailForGenderSave()
    {
        // Precedence is loginData, then ManagerLogin.UserEmail, then the UserEmail PlayerPrefs
        // entry, and finally an empty string. For example, if loginData is blank and
        // ManagerLogin.UserEmail is empty, the PlayerPrefs value is used.
        if (loginData != null && !string.IsNullOrEmpty(loginData.userEmail))
        {
            return loginData.userEmail;
        }

        if (!string.IsNullOrEmpty(ManagerLogin.UserEmail))
        {
            return ManagerLogin.UserEmail;
        }

        return PlayerPrefs.GetString("UserEmail", string.Empty);
    }

    public void OnMMEvent(UIEvent eventType)
    {
        switch (eventType.EventType)
        {
            case UIEventTypes.Open:
                ShowSelectGenderView();
                break;
            case UIEventTypes.Close:
                HideSelectGenderView();
                break;
            case UIEventTypes.SelectMale:
                MaleGenderSelected();
                break;
            case UIEventTypes.SelectFemale:
                FemaleGenderSelected();
                break;
        }
    }
}
