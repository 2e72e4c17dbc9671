/*
 * Keeps one integer selection under a PlayerPrefs key given at construction. With a null or empty
 * key, SaveData and LoadData do nothing and the value stays 0.
 */
using System;
using UnityEngine;

[Serializable]
public class SaveGenderSelection
{
    string _playerPrefReference;
    int _genderSelection;
    public int GenderSelection { get => _genderSelection; }

    public SaveGenderSelection(string reference)
    {
        _playerPrefReference = reference;
        _genderSelection = 0;
    }

    public void SaveData(int selection)
    {
        if (!string.IsNullOrEmpty(_playerPrefReference))
        {
            _genderSelection = selection;
            PlayerPrefs.SetInt(_playerPrefReference,selection);
        }
    }

    public void LoadData()
    {
        if(!string.IsNullOrEmpty(_playerPrefReference))
        {
            // A missing key leaves the current value as it is instead of resetting it to 0.
            if (!PlayerPrefs.HasKey(_playerPrefReference))
            {
                return;
            }
            _genderSelection = PlayerPrefs.GetInt(_playerPrefReference);
        }
    }

}
