/*
 * Scene adapter whose public methods, suited to UnityEvent or animation-event targets, forward to
 * SpecialWeaponQuestRuntime using the serialized quest, objective and source id.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// Scene adapter for world activation and door signals. It stores no gameplay rules.
    /// </summary>
    public class SpecialWeaponQuestObjectiveTrigger : MonoBehaviour
    {
        [SerializeField] private SpecialWeaponQuestSettingsSO quest;
        [SerializeField] private SpecialWeaponQuestObjectiveSO objective;
        [SerializeField] private string sourceId;

        /// <summary>
        /// StartQuest's return value is discarded here.
        /// </summary>
        public void ActivateQuest() => SpecialWeaponQuestRuntime.StartQuest(quest);
        public void CompleteObjective() => SpecialWeaponQuestRuntime.CompleteObjective(quest, objective);
        public void CompleteObjectiveById(string objectiveId) => SpecialWeaponQuestRuntime.CompleteObjectiveById(quest, objectiveId);
        /// <summary>
        /// Both report methods use the serialized objective; they differ only in whether the source
        /// id comes from the inspector or from the caller.
        /// </summary>
        public void ReportConfiguredSource() => SpecialWeaponQuestRuntime.ReportObjectiveSource(quest, objective, sourceId);
        public void ReportSource(string stableSourceId) => SpecialWeaponQuestRuntime.ReportObjectiveSource(quest, objective, stableSourceId);
    }
}
