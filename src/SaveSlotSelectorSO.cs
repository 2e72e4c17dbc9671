/*
 * Asset storing the selected save slot and whether a game was saved.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SlotSelector", menuName = "ScriptableObjects/SaveSystem/Slot")]
public class SaveSlotSelectorSO : ScriptableObject
{
    public int slotSelected;
    public bool gameSaved;
}
