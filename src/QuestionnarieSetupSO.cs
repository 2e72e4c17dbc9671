/*
 * Defines a questionnaire as an editor-created asset: instruction text, a Time value, a list of
 * yes/no questions and a list of four-option questions. IsAnswered and each question's
 * CurrentChosenAnswer are answer state stored on the asset itself, which
 * QuestionnariesSO.EliminateData resets.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "QuestionnarieSetupSO", menuName = "ScriptableObjects/Questionnarie/QuestionnarieSetupSO")]
public class QuestionnarieSetupSO : ScriptableObject
{
    public bool IsAnswered;

    [Header("Instruction Setup")]
    public string Title = string.Empty;
    [TextArea]
    public string Description = string.Empty;
    public float Time = 3f;

    [Space]
    [Header("Questions Setup")]
    public List<QuestionInformation> QuestionInformation = new List<QuestionInformation>();
    public List<MultipleChoiceQuestionInformation> MultipleChoiceQuestions = new List<MultipleChoiceQuestionInformation>();
}

[System.Serializable]
public class QuestionInformation
{
    public string Title;

    [TextArea]
    public string Description;

    /// <summary>
    /// The inspector limits these to -100 through 100, so negative values are allowed.
    /// </summary>
    [Range(-100f, 100f)]
    public float YesPorcentage;

    [Range(-100f, 100f)]
    public float NoPorcentage;

    [Space]
    public AnswerType CurrentChosenAnswer = AnswerType.None;
}

[System.Serializable]
public class MultipleChoiceQuestionInformation
{
    public string Title;

    [TextArea]
    public string Description;

    public string OptionA;
    public string OptionB;
    public string OptionC;
    public string OptionD;

    /// <summary>
    /// One value per option, each with the same -100 through 100 inspector range.
    /// </summary>
    [Range(-100f, 100f)]
    public float OptionAPercentage;

    [Range(-100f, 100f)]
    public float OptionBPercentage;

    [Range(-100f, 100f)]
    public float OptionCPercentage;

    [Range(-100f, 100f)]
    public float OptionDPercentage;

    [Space]
    public MultipleChoiceAnswerType CurrentChosenAnswer;
}
