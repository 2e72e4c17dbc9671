using System;
using PixelCrushers.DialogueSystem;
using UnityEngine;

/// <summary>
/// A place that opens its questionnaire when the player walks in (or when Open is called from a
/// dialogue or UnityEvent). Once the questionnaire is finished, the handler uses the trigger, for
/// example to start the follow-up conversation.
/// </summary>
public class ActiveCuestionnaireComponent : MonoBehaviour
{
    public DialogueSystemTrigger trigger;
    [SerializeField] private bool openOnPlayerEnter = true;

    public event Action<QuestionnarieSetupSO, ActiveCuestionnaireComponent> OnOpen;

    public QuestionnarieSetupSO Questionnarie { get; set; }

    /// <summary>
    /// An answered questionnaire does not open again.
    /// </summary>
    public void Open()
    {
        if (Questionnarie != null && !Questionnarie.IsAnswered)
        {
            OnOpen?.Invoke(Questionnarie, this);
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (openOnPlayerEnter && other != null && other.CompareTag("Player"))
        {
            Open();
        }
    }
}
