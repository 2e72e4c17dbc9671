/*
 * Decides true once another component calls SetHitMade(true); entering the state clears the flag.
 */
using MoreMountains.Tools;

public class AIDecisionHitsMade : AIDecision
{
    private bool _hitMade;

    public override void OnEnterState()
    {
        base.OnEnterState();

        _hitMade = false;
    }

    public override bool Decide()
    {
        return _hitMade;
    }

    public void SetHitMade(bool hitMade)
    {
        _hitMade = hitMade;
    }   
}
