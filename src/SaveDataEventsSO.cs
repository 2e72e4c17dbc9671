using UnityEngine;

/// <summary>
/// Names the MMGameEvent that is raised for a save or a load.
/// </summary>
[CreateAssetMenu(fileName = "DataEvent", menuName = "ScriptableObjects/SaveSystem/Event")]
public class SaveDataEventsSO : ScriptableObject 
{
    public string eventName;
}
