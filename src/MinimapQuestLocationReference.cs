using UnityEngine;

/// <summary>
/// A quest marker on the minimap, shown when that quest's mission entry is opened.
/// </summary>
public class MinimapQuestLocationReference : MonoBehaviour
{
    [SerializeField] private string questName;
    [SerializeField] private GameObject marker;

    private MinimapQuestLocationData _data;

    public MinimapQuestLocationData MinimapData =>
        _data ?? (_data = new MinimapQuestLocationData(questName, marker != null ? marker : gameObject));
}

public class MinimapQuestLocationData
{
    public string QuestName { get; }
    public GameObject Marker { get; }

    public MinimapQuestLocationData(string questName, GameObject marker)
    {
        QuestName = questName;
        Marker = marker;
    }

    public void SetVisible(bool visible)
    {
        WorldObjectActivation.SetActive(Marker, visible);
    }
}
