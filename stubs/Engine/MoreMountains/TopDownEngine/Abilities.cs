// Stand-in for TopDownEngine: the stock character abilities (movement, run, orientation, pause, inventory, model switch, zone activation).
using System;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.TopDownEngine
{
    public class CharacterMovement : CharacterAbility
    {
        public enum Movements { Free, Strict2DirectionsHorizontal, Strict2DirectionsVertical, Strict4Directions, Strict8Directions }

        public Movements Movement = Movements.Free;
        public float WalkSpeed = 6f;
        public float MovementSpeed { get; set; }
        public float MovementSpeedMultiplier { get; set; } = 1f;
        public bool MovementForbidden { get; set; }
        public event Action OnAnimatorUpdated;
        public Animator Animator => _animator;
        public MMStateMachine<CharacterStates.MovementStates> MovementState => _character != null ? _character.MovementState : _movement;

        protected float _horizontalMovement, _verticalMovement;
        protected float _contextSpeedMultiplier = 1f, _temporarySpeedMultiplier = 1f;
        protected bool _pausedAbility;

        protected override void Initialization()
        {
            base.Initialization();
            ResetSpeed();
        }

        public virtual void ResetSpeed() { MovementSpeed = WalkSpeed; }
        public virtual void SetTemporarySpeedMultiplier(float multiplier) { _temporarySpeedMultiplier = multiplier; }
        public virtual void SetContextSpeedMultiplier(float multiplier) { _contextSpeedMultiplier = multiplier; }
        public virtual void ResetContextSpeedMultiplier() { _contextSpeedMultiplier = 1f; }
        public virtual void SetPauseAbility(bool paused) { _pausedAbility = paused; }

        public virtual void SetMovement(Vector2 value) { _horizontalMovement = value.x; _verticalMovement = value.y; }
        public virtual void SetHorizontalMovement(float value) { _horizontalMovement = value; }
        public virtual void SetVerticalMovement(float value) { _verticalMovement = value; }

        public virtual void RegisterIndividualParameter(string parameterName, AnimatorControllerParameterType parameterType, ref int parameter)
        {
            RegisterAnimatorParameter(parameterName, parameterType, out parameter);
        }

        protected override void HandleInput()
        {
            if (_character != null && _character.CharacterType == Character.CharacterTypes.Player)
            {
                _horizontalMovement = _horizontalInput;
                _verticalMovement = _verticalInput;
            }
        }

        public override void ProcessAbility()
        {
            base.ProcessAbility();
            if (_controller == null) return;
            bool canMove = AbilityAuthorized && !MovementForbidden && !_pausedAbility && (_condition == null
                || _condition.CurrentState == CharacterStates.CharacterConditions.Normal
                || _condition.CurrentState == CharacterStates.CharacterConditions.ControlledMovement);
            Vector2 input = canMove ? ConstrainedInput() : Vector2.zero;
            if (input.magnitude > 1f) input = input.normalized;
            float speed = MovementSpeed * MovementSpeedMultiplier * _contextSpeedMultiplier * _temporarySpeedMultiplier;
            if (canMove || _controller.CurrentMovement != Vector3.zero) _controller.SetMovement(input * speed);
            if (_movement == null || !canMove) return;
            bool moving = input.magnitude > 0.05f;
            var state = _movement.CurrentState;
            if (moving && state == CharacterStates.MovementStates.Idle) _movement.ChangeState(CharacterStates.MovementStates.Walking);
            if (!moving && (state == CharacterStates.MovementStates.Walking || state == CharacterStates.MovementStates.Running)) _movement.ChangeState(CharacterStates.MovementStates.Idle);
        }

        protected virtual Vector2 ConstrainedInput()
        {
            float h = _horizontalMovement, v = _verticalMovement;
            switch (Movement)
            {
                case Movements.Strict2DirectionsHorizontal: v = 0f; break;
                case Movements.Strict2DirectionsVertical: h = 0f; break;
                case Movements.Strict4Directions: if (Mathf.Abs(h) >= Mathf.Abs(v)) v = 0f; else h = 0f; break;
            }
            return new Vector2(h, v);
        }

        public override void UpdateAnimator()
        {
            if (_animator != null && _controller != null)
            {
                _animator.SetFloat("Speed", _controller.CurrentMovement.magnitude);
                _animator.SetBool("Walking", _movement != null && _movement.CurrentState == CharacterStates.MovementStates.Walking);
                _animator.SetBool("Idle", _movement != null && _movement.CurrentState == CharacterStates.MovementStates.Idle);
            }
            OnAnimatorUpdated?.Invoke();
        }

        public override void ResetAbility()
        {
            base.ResetAbility();
            _horizontalMovement = _verticalMovement = 0f;
            if (_controller != null) _controller.SetMovement(Vector3.zero);
        }
    }

    public class CharacterRun : CharacterAbility
    {
        public float RunSpeed = 16f;

        protected override void HandleInput()
        {
            if (_inputManager.RunButton == null) return;
            var state = _inputManager.RunButton.State.CurrentState;
            if (state == MMInput.ButtonStates.ButtonDown || state == MMInput.ButtonStates.ButtonPressed) RunStart();
            if (state == MMInput.ButtonStates.ButtonUp) RunStop();
        }

        public virtual void RunStart()
        {
            if (!AbilityAuthorized || _characterMovement == null || (_condition != null && _condition.CurrentState != CharacterStates.CharacterConditions.Normal)) return;
            _characterMovement.MovementSpeed = RunSpeed;
            if (_movement != null && _movement.CurrentState == CharacterStates.MovementStates.Walking) _movement.ChangeState(CharacterStates.MovementStates.Running);
        }

        public virtual void RunStop()
        {
            if (_characterMovement != null) _characterMovement.ResetSpeed();
            if (_movement != null && _movement.CurrentState == CharacterStates.MovementStates.Running) _movement.ChangeState(CharacterStates.MovementStates.Idle);
        }
    }

    public class CharacterOrientation2D : CharacterAbility
    {
        public bool ModelShouldFlip;
        public Character.FacingDirections InitialFacingDirection = Character.FacingDirections.East;
        public Character.FacingDirections CurrentFacingDirection { get; protected set; } = Character.FacingDirections.East;
        public bool IsFacingRight { get; protected set; } = true;
        protected CharacterHandleWeapon _characterHandleWeapon;

        protected override void Initialization()
        {
            base.Initialization();
            if (_character != null) _characterHandleWeapon = _character.FindAbility<CharacterHandleWeapon>();
            Face(InitialFacingDirection);
        }

        public override void ProcessAbility()
        {
            base.ProcessAbility();
            if (_controller == null || _condition != null && _condition.CurrentState != CharacterStates.CharacterConditions.Normal) return;
            Vector3 m = _controller.CurrentMovement;
            if (m.sqrMagnitude < 0.0001f) return;
            if (Mathf.Abs(m.x) >= Mathf.Abs(m.y)) Face(m.x > 0f ? Character.FacingDirections.East : Character.FacingDirections.West);
            else Face(m.y > 0f ? Character.FacingDirections.North : Character.FacingDirections.South);
        }

        public virtual void Face(Character.FacingDirections direction)
        {
            CurrentFacingDirection = direction;
            if (direction == Character.FacingDirections.East) IsFacingRight = true;
            if (direction == Character.FacingDirections.West) IsFacingRight = false;
            if (ModelShouldFlip && _model != null)
            {
                Vector3 scale = _model.transform.localScale;
                scale.x = Mathf.Abs(scale.x) * (IsFacingRight ? 1f : -1f);
                _model.transform.localScale = scale;
            }
        }
    }

    public class CharacterPause : CharacterAbility
    {
        public bool canPause = true;

        protected override void HandleInput()
        {
            if (_inputManager.PauseButton != null && _inputManager.PauseButton.State.CurrentState == MMInput.ButtonStates.ButtonDown) TriggerPause();
        }

        protected virtual void TriggerPause()
        {
            if (!canPause || !AbilityAuthorized || _condition == null || _condition.CurrentState == CharacterStates.CharacterConditions.Dead) return;
            PlayAbilityStartFeedbacks();
            TopDownEngineEvent.Trigger(TopDownEngineEventTypes.TogglePause, null);
        }

        public virtual void PauseCharacter()
        {
            if (enabled && _condition != null) _condition.ChangeState(CharacterStates.CharacterConditions.Paused);
        }

        public virtual void UnPauseCharacter()
        {
            if (enabled && _condition != null && _condition.CurrentState == CharacterStates.CharacterConditions.Paused) _condition.RestorePreviousState();
        }
    }

    public class CharacterInventory : CharacterAbility
    {
        public string PlayerID = "Player1";
        public string MainInventoryName, WeaponInventoryName;
        public Inventory MainInventory { get; set; }
        public Inventory WeaponInventory { get; set; }

        protected override void Initialization()
        {
            base.Initialization();
            if (_character != null && !string.IsNullOrEmpty(_character.PlayerID)) PlayerID = _character.PlayerID;
            if (!string.IsNullOrEmpty(MainInventoryName)) MainInventory = Inventory.FindInventory(MainInventoryName, PlayerID);
            if (!string.IsNullOrEmpty(WeaponInventoryName)) WeaponInventory = Inventory.FindInventory(WeaponInventoryName, PlayerID);
            MainInventory?.SetOwner(gameObject);
            WeaponInventory?.SetOwner(gameObject);
        }
    }

    /// <summary>
    /// This stub never switches models: the class only holds settings and has no input handling or
    /// switching method, whereas the engine's ability swaps the active character model when its
    /// switch input is pressed.
    /// </summary>
    public class CharacterSwitchModel : CharacterAbility
    {
        public enum NextModelChoices { Sequential, Random }
        public GameObject[] CharacterModels = new GameObject[0];
        public NextModelChoices NextCharacterChoice = NextModelChoices.Sequential;
        public bool AutoBindAnimator = true;
        public int CurrentIndex { get; set; }
        protected string _bindAnimatorMessage = "BindAnimator";
        protected ParticleSystem _instantiatedVFX;
    }

    public class CharacterButtonActivation : CharacterAbility
    {
        public bool InButtonActivatedZone { get; set; }
        public ButtonActivated ButtonActivatedZone { get; set; }

        protected override void HandleInput()
        {
            if (!AbilityAuthorized || !InButtonActivatedZone || ButtonActivatedZone == null || _inputManager.InteractButton == null) return;
            if (_inputManager.InteractButton.State.CurrentState == MMInput.ButtonStates.ButtonDown) ButtonActivation();
        }

        public virtual void ButtonActivation()
        {
            if (ButtonActivatedZone == null) return;
            ButtonActivatedZone.TriggerButtonAction();
            PlayAbilityStartFeedbacks();
        }
    }
}
