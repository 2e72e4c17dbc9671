/*
 * A questionnaire asset is walked with one step counter. Step 0 is the instructions, the next
 * steps index the yes/no list and then the multiple-choice list, and one step past both lists
 * finishes the run. Every answer entry point checks that a run is active and that the current
 * popup type matches before writing into the asset and advancing, so stray button or key presses
 * are ignored. Each step hides all popups, shows the one registered for its type and records the
 * frame, so Update skips input on that frame.
 */
using System;
using GallaTix.GarsaTo.Controls;
using TMPro;
using UnityEngine;

/// <summary>
/// Runs a questionnaire as a chain of popups: the instructions, every yes/no question, then every
/// multiple-choice question. Answers are stored on the questions; when the last one is answered
/// the questionnaire is marked answered and OnFinishQuestionnarie is raised. Buttons call
/// Continue, AnswerYes/AnswerNo and AnswerOption; the keyboard works through the Questionnaire
/// actions.
/// </summary>
public class PopupFactory : MonoBehaviour
{
    [Serializable]
    public class Popup
    {
        public PopupType type;
        public GameObject root;
        public TMP_Text title;
        public TMP_Text description;
        /// <summary>
        /// Labels are filled by index, and any label beyond the supplied strings is blanked.
        /// </summary>
        public TMP_Text[] options = new TMP_Text[0];
    }

    /// <summary>
    /// This is raised after the asset is marked answered and the run cleared, so handlers already
    /// see IsRunning as false.
    /// </summary>
    public Action OnFinishQuestionnarie;

    [SerializeField] private Popup[] popups = new Popup[0];

    private QuestionnarieSetupSO _questionnarie;
    private int _step;
    /// <summary>
    /// -1 matches no frame, so no input is skipped before the first popup is shown.
    /// </summary>
    private int _shownFrame = -1;

    public bool IsRunning => _questionnarie != null;
    public PopupType CurrentPopupType { get; private set; }

    public void StartQuestionnaire(QuestionnarieSetupSO questionnarie)
    {
        if (questionnarie == null)
        {
            return;
        }

        // Starting again mid-run replaces the previous questionnaire without raising the finish
        // callback for it.
        _questionnarie = questionnarie;
        _step = 0;
        ShowCurrentStep();
    }

    public void DisableAllPopups()
    {
        foreach (Popup popup in popups)
        {
            if (popup != null) WorldObjectActivation.SetActive(popup.root, false);
        }
    }

    public void Continue()
    {
        if (IsRunning && CurrentPopupType == PopupType.Instructional) Advance();
    }

    public void AnswerYes() => AnswerQuestion(AnswerType.Yes);

    public void AnswerNo() => AnswerQuestion(AnswerType.No);

    /// <summary>
    /// 0 to 3 stand for options A to D.
    /// </summary>
    public void AnswerOption(int option)
    {
        if (!IsRunning || CurrentPopupType != PopupType.MultipleChoiceQuestion || option < 0 || option > 3) return;
        // The multiple-choice index is the step minus the instruction step and minus the yes/no
        // count. With 3 yes/no questions, step 5 writes entry 1. The enum value is the option plus
        // one, so option 0 stores 1.
        _questionnarie.MultipleChoiceQuestions[_step - 1 - _questionnarie.QuestionInformation.Count].CurrentChosenAnswer = (MultipleChoiceAnswerType)(option + 1);
        Advance();
    }

    private void Update()
    {
        // The press that showed a popup cannot also answer it.
        if (!IsRunning || Time.frameCount == _shownFrame) return;
        switch (CurrentPopupType)
        {
            case PopupType.Instructional:
                // Either the Submit or the Interact action continues past the instructions.
                if (FuryInput.WasPressed(FuryInputAction.Submit) || FuryInput.WasPressed(FuryInputAction.Interact, KeyCode.X)) Continue();
                break;
            case PopupType.Question:
                if (FuryInput.WasPressed(FuryInputAction.QuestionnaireAnswerYes)) AnswerYes();
                else if (FuryInput.WasPressed(FuryInputAction.QuestionnaireAnswerNo)) AnswerNo();
                break;
            // The default branch serves the multiple-choice popup, and AnswerOption rejects any
            // other type.
            default:
                if (FuryInput.WasPressed(FuryInputAction.QuestionnaireAnswerA)) AnswerOption(0);
                else if (FuryInput.WasPressed(FuryInputAction.QuestionnaireAnswerB)) AnswerOption(1);
                else if (FuryInput.WasPressed(FuryInputAction.QuestionnaireAnswerC)) AnswerOption(2);
                else if (FuryInput.WasPressed(FuryInputAction.QuestionnaireAnswerD)) AnswerOption(3);
                break;
        }
    }

    private void AnswerQuestion(AnswerType answer)
    {
        if (!IsRunning || CurrentPopupType != PopupType.Question) return;
        // Yes/no questions occupy steps 1 to yesNoCount, so step 1 writes entry 0.
        _questionnarie.QuestionInformation[_step - 1].CurrentChosenAnswer = answer;
        Advance();
    }

    private void Advance()
    {
        _step++;
        ShowCurrentStep();
    }

    /// <summary>
    /// Step 0 is the instructions, then the yes/no questions, then the multiple-choice ones.
    /// </summary>
    private void ShowCurrentStep()
    {
        DisableAllPopups();
        // Missing lists count as empty. A questionnaire with neither list finishes right after the
        // instructions, because step 1 exceeds 0 + 0.
        int yesNoCount = _questionnarie.QuestionInformation?.Count ?? 0;
        int multipleCount = _questionnarie.MultipleChoiceQuestions?.Count ?? 0;
        _shownFrame = Time.frameCount;
        if (_step == 0)
        {
            Show(PopupType.Instructional, _questionnarie.Title, _questionnarie.Description);
        }
        else if (_step <= yesNoCount)
        {
            QuestionInformation question = _questionnarie.QuestionInformation[_step - 1];
            Show(PopupType.Question, question.Title, question.Description);
        }
        else if (_step <= yesNoCount + multipleCount)
        {
            MultipleChoiceQuestionInformation question = _questionnarie.MultipleChoiceQuestions[_step - 1 - yesNoCount];
            Show(PopupType.MultipleChoiceQuestion, question.Title, question.Description, question.OptionA, question.OptionB, question.OptionC, question.OptionD);
        }
        else
        {
            // This runs once the step passes both lists. All popups were already hidden at the top
            // of this method, so nothing stays on screen.
            _questionnarie.IsAnswered = true;
            _questionnarie = null;
            OnFinishQuestionnarie?.Invoke();
        }
    }

    private void Show(PopupType type, string title, string description, params string[] options)
    {
        CurrentPopupType = type;
        // The first popup with a matching type is used. If none is registered, CurrentPopupType
        // has still changed, so the step accepts input even though nothing is shown.
        Popup popup = Array.Find(popups, p => p != null && p.type == type);
        if (popup == null) return;
        if (popup.title != null) popup.title.text = title ?? string.Empty;
        if (popup.description != null) popup.description.text = description ?? string.Empty;
        for (int i = 0; popup.options != null && i < popup.options.Length; i++)
        {
            // Null or missing option strings become empty text, and strings beyond the number of
            // labels are ignored.
            if (popup.options[i] != null) popup.options[i].text = i < options.Length ? options[i] ?? string.Empty : string.Empty;
        }

        WorldObjectActivation.SetActive(popup.root, true);
    }
}
