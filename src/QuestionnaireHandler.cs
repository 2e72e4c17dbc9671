/*
 * Links a list of questionnaire points to a popup factory, so that using a point runs its
 * questionnaire while the players are frozen. On enable, each point gets its questionnaire and
 * routes its OnOpen event to OpenPopup. OpenPopup finds a factory if none is set, freezes the
 * players after a delay, subscribes to the factory's finish event and starts the questionnaire. On
 * finish the handler unsubscribes, hides the popups, releases the players, detaches that point so
 * it cannot reopen, and fires the point's trigger. isQuestionnaireOpen blocks a second
 * questionnaire while one is running.
 */
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class QuestionnaireHandler : MonoBehaviour
{
    [SerializeField] private EnemiesManager enemiesManager;
    [SerializeField] private PopupFactory popupFactory;
    [SerializeField] private List<QuestionnairePoints> points;

    [Header("Debug")]
    [SerializeField] private bool debugForceInteraction = false;
    [SerializeField] private int debugPointIndex = 0;
    [SerializeField] private KeyCode debugTriggerKey = KeyCode.F9;

    /// <summary>
    /// The point whose questionnaire is running; FinishedQuestionnarie reads it to detach the point
    /// and fire its trigger.
    /// </summary>
    private ActiveCuestionnaireComponent currentPoint;
    private bool isQuestionnaireOpen;

    private void Awake()
    {
        ResolvePopupFactory();
    }

    private void Update()
    {
        // Only active when debugForceInteraction is ticked. An out-of-range index logs a warning
        // instead of opening anything.
        if (debugForceInteraction
            && FuryInput.WasPressed(FuryInputAction.DebugToggle, debugTriggerKey))
        {
            if (debugPointIndex >= 0 && debugPointIndex < points.Count)
            {
                var debugPoint = points[debugPointIndex];
                Debug.Log($"[QuestionnaireHandler] Debug trigger: forcing interaction with point {debugPointIndex}");
                OpenPopup(debugPoint.questionnarie, debugPoint.point);
                return;
            }

            Debug.LogWarning($"[QuestionnaireHandler] Invalid debugPointIndex: {debugPointIndex}");
        }
    }

    private void OnEnable()
    {
        ResolvePopupFactory();

        foreach (var element in points)
        {
            if (element.point == null)
            {
                Debug.LogWarning("[QuestionnaireHandler] Questionnaire point reference is missing.", this);
                continue;
            }

            // The questionnaire is assigned before subscribing, so the point already carries it
            // when it raises OnOpen.
            element.point.Questionnarie = element.questionnarie;
            element.point.OnOpen += OpenPopup;
        }
    }

    private void OnDisable()
    {
        foreach (var element in points)
        {
            if (element.point != null)
            {
                element.point.OnOpen -= OpenPopup;
            }
        }

        // Drops the finish subscription and hides the popups, so a questionnaire left open cannot
        // call back into a disabled handler. The open flag is also reset.
        if (popupFactory != null)
        {
            popupFactory.OnFinishQuestionnarie -= FinishedQuestionnarie;
            popupFactory.DisableAllPopups();
        }

        isQuestionnaireOpen = false;
    }

    private void OpenPopup(QuestionnarieSetupSO questionnarie, ActiveCuestionnaireComponent point)
    {
        if (isQuestionnaireOpen)
        {
            return;
        }

        ResolvePopupFactory();
        if (popupFactory == null)
        {
            Debug.LogError("[QuestionnaireHandler] Cannot open questionnaire because no PopupFactory was found in the loaded scene.", this);
            return;
        }

        // Set before pausing and starting, so an OnOpen raised meanwhile returns early.
        isQuestionnaireOpen = true;
        PauseCharacter(false);
        currentPoint = point;
        // Subscribed once per run and removed in FinishedQuestionnarie, so each finish is handled
        // once.
        popupFactory.OnFinishQuestionnarie += FinishedQuestionnarie;
        popupFactory.StartQuestionnaire(questionnarie);
    }

    private void FinishedQuestionnarie()
    {
        popupFactory.OnFinishQuestionnarie -= FinishedQuestionnarie;

        popupFactory.DisableAllPopups();
        isQuestionnaireOpen = false;
        PauseCharacter(true);
        // After this the finished point no longer opens popups until OnEnable subscribes it again.
        currentPoint.OnOpen -= OpenPopup;
        currentPoint.trigger.OnUse();
    }

    private void ResolvePopupFactory()
    {
        if (popupFactory != null)
        {
            return;
        }

        // FindObjectsOfTypeAll also returns inactive objects and assets. A factory in this
        // object's scene is preferred. Otherwise any factory in a valid loaded scene is used,
        // which skips prefab assets. If none is found the field stays null, and OpenPopup logs an
        // error.
        var popupFactories = Resources.FindObjectsOfTypeAll<PopupFactory>();
        foreach (var candidate in popupFactories)
        {
            if (candidate != null && candidate.gameObject.scene == gameObject.scene)
            {
                popupFactory = candidate;
                return;
            }
        }

        foreach (var candidate in popupFactories)
        {
            if (candidate != null && candidate.gameObject.scene.IsValid())
            {
                popupFactory = candidate;
                return;
            }
        }
    }

    private void PauseCharacter(bool unPause)
    {
        if (unPause)
        {
            foreach (var character in LevelManager.Instance.Players)
            {
                var component = character.FindAbility<CharacterPause>();
                if (component != null)
                {
                    // The enemies manager is told only about players that have a CharacterPause
                    // ability.
                    enemiesManager.OnConversationEnded(null);
                    component.UnPauseCharacter();
                }
                // Unpausing restores the Frozen state set on open, so the player is released here.
                character.ConditionState.ChangeState(CharacterStates.CharacterConditions.Normal);
            }
        }
        else
        {
            // The freeze runs after 0.5 s while the questionnaire starts at once, so the players
            // can still move for that half second.
            LeanTween.delayedCall(0.5f, () =>
            {
                foreach (var character in LevelManager.Instance.Players)
                {
                    character.ConditionState.ChangeState(CharacterStates.CharacterConditions.Frozen);
                    character.MovementState.ChangeState(CharacterStates.MovementStates.Idle);
                    var component = character.FindAbility<CharacterPause>();
                    if (component != null)
                    {
                        enemiesManager.OnConversationStarted(null);
                        component.PauseCharacter();
                    }
                }
            });
        }
    }
}


/// <summary>
/// Serializable so each questionnaire-and-point pair can be set in the inspector list.
/// </summary>
[System.Serializable]
public class QuestionnairePoints
{
    public QuestionnarieSetupSO questionnarie;
    public ActiveCuestionnaireComponent point;
}
