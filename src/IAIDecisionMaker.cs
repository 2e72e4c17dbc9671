/*
 * Contract with a settable Action callback and a method that activates it.
 */
using System;

public interface IAIDecisionMaker
{
    Action ActivateDecision { get; set; }

    void ActivateDecisionMethod();
}
