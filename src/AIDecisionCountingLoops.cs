/*
 * Counts the signals an action's decision maker raises and decides true once the count reaches
 * decisionMax. Entering the state subscribes to the IAIDecisionMaker on the referenced action, and
 * exiting unsubscribes. The count is reset on entry only when it had already completed, so an
 * unfinished count carries over between visits.
 */
using MoreMountains.Tools;
using UnityEngine;

public class AIDecisionCountingLoops : AIDecision
{
    [Header("ActionReference")]
    [SerializeField] private AIActionCountingInState actionToDecide;
    [Header("Settings")]
    [SerializeField] private int decisionMax;

    private IAIDecisionMaker _actionDecisionMaker;
    private int _decisionCount;

    public override void Initialization()
    {
        base.Initialization();
        _decisionCount = 0;

        // If the action's object has no IAIDecisionMaker, nothing is ever counted and Decide stays
        // false unless decisionMax is zero or less.
        if (actionToDecide.TryGetComponent(out IAIDecisionMaker actionDecisionMaker))
        {
            _actionDecisionMaker = actionDecisionMaker;
        }
        
        
    }
    public override void OnEnterState()
    {
        base.OnEnterState();

        if (CountsCompleted())
        {
            _decisionCount = 0;
        }

        if (_actionDecisionMaker != null)
        {
            _actionDecisionMaker.ActivateDecision += OnActivateDecision;
        }
    }

    public override void OnExitState()
    {
        base.OnExitState();
        
        if (_actionDecisionMaker != null)
        {
            _actionDecisionMaker.ActivateDecision -= OnActivateDecision;
        }
    }

    protected virtual void OnActivateDecision()
    {
        CountLoop();
    }
    protected virtual void CountLoop()
    {
        _decisionCount++;
    }
    public override bool Decide()
    {
        return CountsCompleted();
    }

    protected virtual bool CountsCompleted()
    {
        // With decisionMax 3, the third signal makes the count 3 and Decide turns true.
        return _decisionCount >= decisionMax;
    }
}
