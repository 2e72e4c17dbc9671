/*
 * Asset that pairs a button's display label with the UI event type it triggers.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ButtonAction", menuName = "ScriptableObjects/UI/ButtonAction")]
public class ButtonInteractableActionSO : ScriptableObject
{ 
    public string actionName;
    public UIEventTypes buttonAction;
}
