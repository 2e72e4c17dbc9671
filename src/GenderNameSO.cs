/*
 * Asset holding one gender name string, compared in SelectGenderUISettingsSO.GetGenderData.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "GenderName", menuName = "ScriptableObjects/Character/GenderName")]
public class GenderNameSO : ScriptableObject
{
    public string genderName;
}
