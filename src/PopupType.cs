/*
 * Popup kinds: instructional, plain question, or multiple-choice question.
 */
using UnityEngine;

public enum PopupType
{
    Instructional,
    Question,
    MultipleChoiceQuestion
}
