/*
 * Fires one PlayerDetected engine event on the first frame of its state; the flag resets on exit,
 * so re-entering fires it again.
 */
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;

public class AIActionPatrollingCharacterDetection : AIAction
{
    private bool _playerDetected;

    public override void PerformAction()
    {
		if(!_playerDetected)
        {
            _playerDetected = true;
			TopDownEngineEvent.Trigger(TopDownEngineEventTypes.PlayerDetected, null);
		}
    }

    public override void OnExitState()
    {
        base.OnExitState();
        _playerDetected = false;
    }
}
