/*
 * Holds an AI character still while its state is active by zeroing CharacterMovement input, the
 * TopDownController's movement and, optionally, the Rigidbody2D velocity. Components are looked up
 * in parents and cached, and missing ones are looked up again on every state entry. Entering the
 * state clears input once and, depending on the flags, also clears controller movement and
 * rigidbody velocity once. Each PerformAction can repeat the input and controller clearing and the
 * velocity clearing. Debug helpers read the same components and fall back to defaults when a
 * component is absent.
 */
using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

/// <summary>
/// Action that freezes the character movement
/// </summary>
public class AIActionStopCharacterMovement : AIAction
{
	[Header("Movement")]
	[SerializeField] private bool stopInputEveryFrame = true;
	/// <summary>
	/// Also forces the Idle movement state each time input is stopped, provided a movement state
	/// machine exists.
	/// </summary>
	[SerializeField] private bool forceIdleMovementState = true;
	[Header("Physics")]
	[SerializeField] private bool clearControllerMovementOnEnter = true;
	[SerializeField] private bool clearRigidbodyVelocityOnEnter = true;
	[SerializeField] private bool clearRigidbodyVelocityEveryFrame;
	[Header("Debug")]
	[SerializeField] private bool debugLogs;
	[SerializeField] private bool debugResidualMovement = true;
	[SerializeField] private float residualMovementThreshold = 0.05f;
	[SerializeField] private float residualMovementLogInterval = 0.25f;

	private Character _character;
	private CharacterMovement _characterMovement;
	private TopDownController _controller;
	private Rigidbody2D _rigidbody2D;
	private float _nextResidualMovementLogTime;

	public override void Initialization()
	{
		if (!ShouldInitialize) return;
		base.Initialization();
		ResolveComponents();
	}

	public override void OnEnterState()
	{
		base.OnEnterState();
		ResolveComponents();
		LogSnapshot("Stop enter before clear");
		StopMovementInput();
		if (clearControllerMovementOnEnter)
		{
			_controller?.SetMovement(Vector3.zero);
		}
		if (clearRigidbodyVelocityOnEnter)
		{
			ClearRigidbodyVelocity();
		}
		LogSnapshot("Stop enter after clear");
	}

	public override void PerformAction()
	{
		// Movement is sampled before clearing, so the residual check sees whatever built up since
		// the last frame.
		Vector3 controllerMovementBefore = _controller != null ? _controller.CurrentMovement : Vector3.zero;
		Vector2 rigidbodyVelocityBefore = _rigidbody2D != null ? _rigidbody2D.linearVelocity : Vector2.zero;
		if (stopInputEveryFrame)
		{
			StopMovementInput();
			_controller?.SetMovement(Vector3.zero);
		}
		if (clearRigidbodyVelocityEveryFrame)
		{
			ClearRigidbodyVelocity();
		}
		LogResidualMovement(controllerMovementBefore, rigidbodyVelocityBefore);
	}

	private void ResolveComponents()
	{
		if (_character == null)
		{
			_character = gameObject.GetComponentInParent<Character>();
		}
		if (_characterMovement == null)
		{
			_characterMovement = _character?.FindAbility<CharacterMovement>();
		}
		if (_controller == null)
		{
			_controller = gameObject.GetComponentInParent<TopDownController>();
		}
		if (_rigidbody2D == null)
		{
			_rigidbody2D = gameObject.GetComponentInParent<Rigidbody2D>();
		}
	}

	private void StopMovementInput()
	{
		if (_characterMovement == null)
		{
			return;
		}
		_characterMovement.SetHorizontalMovement(0f);
		_characterMovement.SetVerticalMovement(0f);
		// Horizontal, vertical and combined movement are each zeroed in turn.
		_characterMovement.SetMovement(Vector2.zero);
		if (forceIdleMovementState && _characterMovement.MovementState != null)
		{
			_characterMovement.MovementState.ChangeState(CharacterStates.MovementStates.Idle);
		}
	}

	private void ClearRigidbodyVelocity()
	{
		if (_rigidbody2D == null)
		{
			return;
		}
		_rigidbody2D.linearVelocity = Vector2.zero;
		// Angular velocity is cleared too, so the body does not keep spinning.
		_rigidbody2D.angularVelocity = 0f;
	}

	private void LogResidualMovement(Vector3 controllerMovementBefore, Vector2 rigidbodyVelocityBefore)
	{
		if (!debugLogs || !debugResidualMovement || Time.time < _nextResidualMovementLogTime)
		{
			return;
		}
		// Uses the larger of the two magnitudes; for example, controller 0.02 and rigidbody 0.1
		// give 0.1, which is above the default 0.05 threshold.
		float movementMagnitude = Mathf.Max(controllerMovementBefore.magnitude, rigidbodyVelocityBefore.magnitude);
		if (movementMagnitude < residualMovementThreshold)
		{
			return;
		}
		// Limits checks to one per residualMovementLogInterval seconds (0.25 by default) after a
		// value goes over the threshold.
		_nextResidualMovementLogTime = Time.time + residualMovementLogInterval;
	}

	private void LogSnapshot(string label)
	{
		if (!debugLogs)
		{
			return;
		}
		string characterState = _characterMovement != null && _characterMovement.MovementState != null
			? _characterMovement.MovementState.CurrentState.ToString()
			: "None";
		Vector3 controllerMovement = _controller != null
			? _controller.CurrentMovement
			: Vector3.zero;
		Vector2 rigidbodyVelocity = _rigidbody2D != null
			? _rigidbody2D.linearVelocity
			: Vector2.zero;
	}
}
