/*
 * Maps a gender name asset to one of two configured UI entries.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "GenderUISettings", menuName = "ScriptableObjects/UI/GenderSettings")]
public class SelectGenderUISettingsSO : ScriptableObject
{
    public SelectGenderData[] genderData;

    public SelectGenderData GetGenderData(GenderNameSO genderName)
    {
        SelectGenderData data = new SelectGenderData();
        // An exact match on Masculino selects index 0 and any other name index 1; genderData needs
        // at least two entries, and genderName must be non-null.
        data = genderName.genderName.Equals("Masculino") ? genderData[0] : genderData[1];

        return data;
    }
}

[System.Serializable]
public class SelectGenderData
{
    public int genderIndex;

    public GenderNameSO genderName;

    public Sprite genderSprite;

}
