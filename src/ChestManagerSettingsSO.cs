/*
 * Editor-created settings asset holding a pop-up display time and a chest sprite.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ChestSettings", menuName = "ScriptableObjects/Chests/Settings")]

public class ChestManagerSettingsSO : ScriptableObject
{
    public float timeShowingPopUp;
    public Sprite chestSprite;
}
