using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;

/// <summary>
/// The missions list beside the minimap: one row per started quest, and the quest's map markers
/// shown while its row is opened.
/// </summary>
public class MinimapMissionUIView : MonoBehaviour
{
    [SerializeField] private GameObject openButton;
    [SerializeField] private GameObject missionMenu;
    [SerializeField] private TMP_Text missionTitleText;
    [SerializeField] private Transform missionContainer;
    [SerializeField] private MinimapMissionsTemplate missionTemplate;
    [SerializeField] private MinimapMissionSettingsSO missionSettings;
    [SerializeField] private bool onlyTrackableQuests = true;

    private readonly List<MinimapMissionsTemplate> _rows = new List<MinimapMissionsTemplate>();
    private List<MinimapQuestLocationData> _questLocations = new List<MinimapQuestLocationData>();

    public bool IsOpen { get; private set; }
    public IReadOnlyList<MinimapMissionsTemplate> Rows => _rows;

    /// <summary>
    /// Rebuilds the rows for quests that are active, waiting to be handed in, or done.
    /// </summary>
    public void Initialize(List<QuestsData> quests, List<MinimapQuestLocationData> questLocations)
    {
        // A null list is treated as no markers, so ShowMission and HideMission do nothing.
        _questLocations = questLocations ?? new List<MinimapQuestLocationData>();
        // This hides the markers of the newly assigned list, so they start hidden.
        HideMission();
        foreach (MinimapMissionsTemplate row in _rows)
        {
            // A row's object may already be destroyed, hence the null check.
            if (row != null) Destroy(row.gameObject);
        }

        _rows.Clear();
        // The title is set even when no rows can be built.
        if (missionTitleText != null && missionSettings != null) missionTitleText.text = missionSettings.missionTitle;
        if (quests == null || missionTemplate == null || missionContainer == null) return;

        foreach (QuestsData quest in quests)
        {
            // Null quests, untracked quests when filtering, and states outside IsShownState get no
            // row.
            if (quest == null || (onlyTrackableQuests && !quest.questTrackable) || !IsShownState(quest.questState)) continue;
            MinimapMissionsTemplate row = Instantiate(missionTemplate, missionContainer);
            row.gameObject.SetActive(true);
            row.SetQuestReference(quest.questName);
            row.SetQuestState(quest.questState);
            row.SetMissionText(quest.questName);
            row.SetMissionDescriptionText(quest.questDescription);
            // Icons and background are set only when the settings hold at least one mission entry.
            if (missionSettings != null && missionSettings.missionsData != null && missionSettings.missionsData.Length > 0)
            {
                row.SetMissionImage(missionSettings.GetMinimapMissionData(quest.questState).questStateIcon);
                row.SetBackgroundMissionImage(missionSettings.backgroundSprite);
            }

            // The name is copied at build time so each row's handler opens its own quest.
            string questName = quest.questName;
            row.OnMissionOpen += () => ShowMission(questName);
            _rows.Add(row);
        }
    }

    /// <summary>
    /// Shows only the markers of this quest.
    /// </summary>
    public void ShowMission(string questName)
    {
        foreach (MinimapQuestLocationData location in _questLocations)
        {
            // Names must match exactly. Every other quest's markers are hidden.
            location?.SetVisible(location.QuestName == questName);
        }
    }

    public void HideMission()
    {
        foreach (MinimapQuestLocationData location in _questLocations)
        {
            location?.SetVisible(false);
        }
    }

    /// <summary>
    /// Bound to the open button: opens or closes the missions list.
    /// </summary>
    public void ToggleMissionMenu()
    {
        bool open = !IsOpen;
        // Opening raises the panel event. Closing also hides any markers left visible.
        if (open) UIEvent.Trigger(UIEventTypes.OpenMissionsPanel, null);
        else HideMission();
        ShowMissionMenu(open);
        SetIsOpen(open);
    }

    public void SetActiveOpenButton(bool isActive)
    {
        WorldObjectActivation.SetActive(openButton, isActive);
    }

    public void ShowMissionMenu(bool show)
    {
        WorldObjectActivation.SetActive(missionMenu, show);
    }

    public void SetIsOpen(bool isOpen)
    {
        IsOpen = isOpen;
    }

    private static bool IsShownState(QuestState state)
    {
        // Failed, abandoned or unassigned quests never get a row.
        return state == QuestState.Active || state == QuestState.ReturnToNPC || state == QuestState.Success;
    }
}
