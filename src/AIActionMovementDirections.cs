/*
 * While its state is active, sets the parent Character's movement mode to a fixed configured value
 * every frame and can optionally swap its movement speed. Initialization caches the Character, its
 * CharacterMovement and the starting WalkSpeed. Entering the state applies movementSpeed and
 * leaving restores the cached speed, but only when changeVelocity is set.
 */
using MoreMountains.Tools;
using UnityEngine;
using MoreMountains.TopDownEngine;

public class AIActionMovementDirections : AIAction
{
    [Header("Settings")]
	[SerializeField] protected CharacterMovement.Movements characterMovementDirection;
	[SerializeField] protected float movementSpeed;
	/// <summary>
	/// When false, neither entering nor leaving the state touches MovementSpeed.
	/// </summary>
	[SerializeField] protected bool changeVelocity;

	protected Character _character;
	protected CharacterMovement _characterMovement;
	protected float _initialSpeed;

    public override void Initialization()
	{
		if (!ShouldInitialize)
		{
			return;
		}

		base.Initialization();
		if (_character == null)
		{
			_character = gameObject.GetComponentInParent<Character>();
			_characterMovement = _character?.FindAbility<CharacterMovement>();
			_initialSpeed = _characterMovement.WalkSpeed;
		}
	}

	public override void OnEnterState()
	{
		base.OnEnterState();

		SetWalkSpeed(movementSpeed);
	}

	public override void OnExitState()
	{
		base.OnExitState();

		SetWalkSpeed(_initialSpeed);
	}

	public override void PerformAction()
	{
		SelectMovementDirection();
	}

    protected virtual void SelectMovementDirection()
	{
		_characterMovement.Movement = characterMovementDirection;
	}

	protected virtual void SetWalkSpeed(float speed)
	{
		if (changeVelocity)
		{
			_characterMovement.MovementSpeed = speed;
		}
	}
}
