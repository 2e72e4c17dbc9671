using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

/// <summary>
/// A brain action that freezes the player character while in this state
/// </summary>
public class AIActionAppear : AIAction 
{
	private Character _character;

	public override void OnEnterState()
	{
		base.OnEnterState();

		if (_character == null)
		{
			// Only the first registered player is frozen; the same character is unfrozen on exit.
			_character = LevelManager.Instance.Players[0];
		}

		if (_character != null)
        {
			_character.Freeze();
		}
    }

	public override void OnExitState()
	{
		base.OnExitState();
		if (_character != null)
        {
			_character.UnFreeze();
		}
	}

	public override void PerformAction()
	{

	}
}
