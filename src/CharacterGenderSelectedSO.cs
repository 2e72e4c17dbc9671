using UnityEngine;

/// <summary>
/// The player's gender (0 male, 1 female) kept in memory and in PlayerPrefs under a key made per
/// user, in the same way as CharacterOutfitStateSO.
/// </summary>
[CreateAssetMenu(fileName = "CharacterGenderSelected", menuName = "ScriptableObjects/Character/Gender Selected")]
public class CharacterGenderSelectedSO : ScriptableObject
{
    public int genderSelection;
    /// <summary>
    /// True once a gender was chosen and persisted for the current user.
    /// </summary>
    public bool genderSelected;
    public string playerActorName = "Player";

    public string savePlayerPrefReference = "SaveGenderSelection";

    private SaveGenderSelection _genderDataHandler;

    /// <summary>
    /// User is taken from the argument, then the login manager, then the stored "UserEmail"; with
    /// none, every user shares the bare reference key.
    /// </summary>
    public void InitializeSaver(string userData)
    {
        string user = userData;
        if (string.IsNullOrEmpty(user))
        {
            user = ManagerLogin.UserEmail;
        }

        if (string.IsNullOrEmpty(user))
        {
            user = PlayerPrefs.GetString("UserEmail", string.Empty);
        }

        _genderDataHandler = new SaveGenderSelection(string.IsNullOrEmpty(user)
            ? savePlayerPrefReference
            : savePlayerPrefReference + "_" + user);
    }

    public void SaveData()
    {
        EnsureInitialized();
        _genderDataHandler.SaveData(genderSelection);
    }

    /// <summary>
    /// A user with nothing stored reads as 0 (male).
    /// </summary>
    public int LoadData()
    {
        EnsureInitialized();
        _genderDataHandler.LoadData();
        genderSelection = _genderDataHandler.GenderSelection;
        return genderSelection;
    }

    private void EnsureInitialized()
    {
        if (_genderDataHandler == null)
        {
            InitializeSaver(null);
        }
    }
}
