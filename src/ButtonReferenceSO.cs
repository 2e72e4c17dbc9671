/*
 * Asset holding a button's name and its KeyCode, created from the asset menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ButtonReference", menuName ="ScriptableObjects/Fishing/ButtonReference")]
public class ButtonReferenceSO : ScriptableObject
{
    public string buttonName;
    public KeyCode buttonKeyCode;
}
