/*
 * Each PerformAction call invokes the callback held in ActivateDecision, signalling a decision
 * every frame.
 */
using System;
using MoreMountains.Tools;

public class AIActionCountingInState : AIAction, IAIDecisionMaker
{
    public Action ActivateDecision {get; set;}

	public void ActivateDecisionMethod()
	{
		ActivateDecision();
	}

	public override void PerformAction()
	{
		ActivateDecisionMethod();
	}
}
