using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

/// <summary>
/// A brain action that makes the character create its elements when entering the state
/// </summary>
public class AIActionCreateElements : AIAction
{
	protected Character _character;
	protected CharacterCreateElements _createElements;

	/// <summary>
	/// References are cached once; if the Character is missing, FindAbility is called on null.
	/// </summary>
	public override void Initialization()
	{
		base.Initialization();

		GetReferences();
	}

	public override void OnEnterState()
	{
		base.OnEnterState();
		CreateElements();
	}

	public override void PerformAction()
	{

	}


	protected virtual void GetReferences()
	{
		if (_character == null)
		{
			_character = GetComponent<Character>();
			_createElements = _character.FindAbility<CharacterCreateElements>();
		}
	}

	protected virtual void CreateElements()
	{
		// Does nothing when the character has no CharacterCreateElements ability.
		_createElements?.CreateElements();
	}
}
