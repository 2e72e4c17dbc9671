/*
 * Groups questionnaire assets and adds an inspector context-menu action that clears their answered
 * flags and every chosen answer.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "QuestionnariesSO", menuName = "ScriptableObjects/Questionnarie/QuestionnariesSO")]
public class QuestionnariesSO : ScriptableObject
{
    public List<QuestionnarieSetupSO> Questionnaries;

    [ContextMenu("Eliminate Data")]
    public void EliminateData()
    {
        // Needs a non-null list without null entries; otherwise the loop throws partway, leaving
        // only the earlier questionnaires reset.
        foreach (var _Questionnarie in Questionnaries)
        {
            _Questionnarie.IsAnswered = false;
            foreach (var _Question in _Questionnarie.QuestionInformation)
            {
                _Question.CurrentChosenAnswer = AnswerType.None;
            }
            foreach (var _Question in _Questionnarie.MultipleChoiceQuestions)
            {
                _Question.CurrentChosenAnswer = MultipleChoiceAnswerType.None;
            }
        }
    }
}
