// Stand-in for TopDownEngine: the character, its states, and the ability cycle it runs every frame.
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.TopDownEngine
{
    public class CharacterStates
    {
        public enum CharacterConditions { Normal, ControlledMovement, Frozen, Paused, Dead, Stunned }
        public enum MovementStates { Null, Idle, Falling, Walking, Running, Crouching, Crawling, Dashing, Jetpacking, Jumping, Pushing, DoubleJumping, Attacking, FallingDownHole }
    }

    public class Character : MonoBehaviour
    {
        public enum FacingDirections { West, East, North, South }
        public enum CharacterTypes { Player, AI }

        public CharacterTypes CharacterType = CharacterTypes.AI;
        public string PlayerID = "Player1";
        public GameObject CharacterModel;
        public Animator CharacterAnimator;
        public Health CharacterHealth;
        public GameObject CameraTarget;
        public bool RunAnimatorSanityChecks;
        public MMStateMachine<CharacterStates.MovementStates> MovementState;
        public MMStateMachine<CharacterStates.CharacterConditions> ConditionState;
        public InputManager LinkedInputManager { get; protected set; }
        public Animator _animator { get; protected set; }
        public HashSet<int> _animatorParameters { get; set; } = new HashSet<int>();
        public CharacterOrientation2D Orientation2D { get; protected set; }
        public CharacterAbility[] CharacterAbilities => _characterAbilities;

        protected CharacterAbility[] _characterAbilities = new CharacterAbility[0];
        protected TopDownController _controller;
        protected CharacterStates.CharacterConditions _conditionStateBeforeFreeze;

        protected virtual void Awake() { Initialization(); }

        protected virtual void Initialization()
        {
            MovementState = new MMStateMachine<CharacterStates.MovementStates>(gameObject, true);
            ConditionState = new MMStateMachine<CharacterStates.CharacterConditions>(gameObject, true);
            MovementState.ChangeState(CharacterStates.MovementStates.Idle);
            if (CharacterHealth == null) CharacterHealth = GetComponent<Health>();
            _controller = GetComponent<TopDownController>();
            AssignAnimator();
            CacheAbilities();
            if (CharacterType == CharacterTypes.Player) SetInputManager();
        }

        protected virtual void Start()
        {
            if (CharacterHealth == null) CharacterHealth = GetComponent<Health>();
            if (_controller == null) _controller = GetComponent<TopDownController>();
            if (CharacterAnimator != null && _animator != CharacterAnimator) AssignAnimator();
            CacheAbilities();
            if (CharacterType == CharacterTypes.Player && LinkedInputManager == null) SetInputManager();
        }

        public virtual void CacheAbilities()
        {
            _characterAbilities = GetComponentsInChildren<CharacterAbility>(true);
            Orientation2D = FindAbility<CharacterOrientation2D>();
        }

        /// <summary>
        /// The forceAssignation argument is ignored here, so every call looks the animator up
        /// again; the engine's Character returns early once its animator is set up unless
        /// assignment is forced.
        /// </summary>
        public virtual void AssignAnimator(bool forceAssignation = false)
        {
            _animator = CharacterAnimator != null ? CharacterAnimator : GetComponentInChildren<Animator>(true);
            if (_animatorParameters == null) _animatorParameters = new HashSet<int>();
        }

        public virtual void SetInputManager()
        {
            foreach (InputManager manager in FindObjectsOfType<InputManager>())
                if (manager.PlayerID == PlayerID) { SetInputManager(manager); return; }
        }

        public virtual void SetInputManager(InputManager inputManager)
        {
            LinkedInputManager = inputManager;
            foreach (CharacterAbility ability in _characterAbilities) ability.SetInputManager(inputManager);
        }

        public T FindAbility<T>() where T : CharacterAbility
        {
            foreach (CharacterAbility ability in _characterAbilities) if (ability is T found) return found;
            return null;
        }

        public T[] FindAbilities<T>() where T : CharacterAbility
        {
            List<T> list = new List<T>();
            foreach (CharacterAbility ability in _characterAbilities) if (ability is T found) list.Add(found);
            return list.ToArray();
        }

        public CharacterAbility FindAbilityByString(string abilityName)
        {
            foreach (CharacterAbility ability in _characterAbilities) if (ability.GetType().Name == abilityName) return ability;
            return null;
        }

        protected virtual void Update() { EveryFrame(); }

        protected virtual void EveryFrame()
        {
            CharacterAbility[] abilities = _characterAbilities;
            foreach (CharacterAbility a in abilities) if (Runs(a)) a.EarlyProcessAbility();
            foreach (CharacterAbility a in abilities) if (Runs(a)) a.ProcessAbility();
            foreach (CharacterAbility a in abilities) if (Runs(a)) a.LateProcessAbility();
            foreach (CharacterAbility a in abilities) if (Runs(a)) a.UpdateAnimator();
        }

        static bool Runs(CharacterAbility a) { return a != null && a.enabled && a.AbilityInitialized; }

        public virtual void Freeze()
        {
            if (_controller != null) _controller.SetMovement(Vector3.zero);
            if (ConditionState.CurrentState != CharacterStates.CharacterConditions.Frozen)
                _conditionStateBeforeFreeze = ConditionState.CurrentState;
            ConditionState.ChangeState(CharacterStates.CharacterConditions.Frozen);
        }

        public virtual void UnFreeze()
        {
            if (ConditionState.CurrentState == CharacterStates.CharacterConditions.Frozen)
                ConditionState.ChangeState(_conditionStateBeforeFreeze);
        }

        public virtual void ResetInput()
        {
            foreach (CharacterAbility ability in _characterAbilities) ability.ResetInput();
        }

        public virtual void Face(FacingDirections facingDirection)
        {
            if (Orientation2D != null) Orientation2D.Face(facingDirection);
        }

        public virtual void RespawnAt(Transform spawnPoint, FacingDirections facingDirection)
        {
            RespawnAt(spawnPoint.position, facingDirection);
        }

        public virtual void RespawnAt(Vector3 spawnPosition, FacingDirections facingDirection)
        {
            if (!gameObject.activeInHierarchy) gameObject.SetActive(true);
            ConditionState.ChangeState(CharacterStates.CharacterConditions.Normal);
            transform.position = spawnPosition;
            if (_controller != null) _controller.SetMovement(Vector3.zero);
            if (CharacterHealth != null) { CharacterHealth.ResetHealthToMaxHealth(); CharacterHealth.Revive(); }
            Face(facingDirection);
            Reset();
        }

        public virtual void Reset()
        {
            foreach (CharacterAbility ability in _characterAbilities) if (ability.enabled) ability.ResetAbility();
        }
    }

    public class CharacterAbility : MonoBehaviour
    {
        public MMFeedbacks AbilityStartFeedbacks;
        public bool AbilityPermitted = true;
        public virtual bool AbilityAuthorized => AbilityPermitted;

        public bool AbilityInitialized => _abilityInitialized;

        protected Character _character;
        protected TopDownController _controller;
        protected TopDownController2D _controller2D;
        protected GameObject _model;
        protected Health _health;
        protected CharacterMovement _characterMovement;
        protected InputManager _inputManager;
        protected Animator _animator;
        protected CharacterOrientation2D _orientation2D;
        protected MMStateMachine<CharacterStates.MovementStates> _movement;
        protected MMStateMachine<CharacterStates.CharacterConditions> _condition;
        protected bool _abilityInitialized;
        protected float _horizontalInput, _verticalInput;

        protected virtual void Awake() { _character = GetComponentInParent<Character>(); }
        protected virtual void Start() { Initialization(); }

        protected virtual void Initialization()
        {
            if (_character == null) _character = GetComponentInParent<Character>();
            _controller = GetComponentInParent<TopDownController>();
            _controller2D = GetComponentInParent<TopDownController2D>();
            if (_character != null)
            {
                if (System.Array.IndexOf(_character.CharacterAbilities, this) < 0) _character.CacheAbilities();
                _model = _character.CharacterModel;
                _health = _character.CharacterHealth;
                _characterMovement = _character.FindAbility<CharacterMovement>();
                _orientation2D = _character.FindAbility<CharacterOrientation2D>();
                _inputManager = _character.LinkedInputManager;
                _movement = _character.MovementState;
                _condition = _character.ConditionState;
            }
            if (_health == null) _health = GetComponentInParent<Health>();
            BindHealth();
            BindAnimator();
            _abilityInitialized = true;
        }

        public virtual void ForceInitialization() { Initialization(); }

        protected virtual void BindAnimator()
        {
            _animator = _character != null ? _character._animator : null;
            if (_animator != null) InitializeAnimatorParameters();
        }

        protected virtual void InitializeAnimatorParameters() { }

        /// <summary>
        /// The parameterType argument is ignored in this stub: every hash is added to the
        /// character's parameter set, while the engine registers a parameter only when the bound
        /// animator has one of that name and type.
        /// </summary>
        protected virtual void RegisterAnimatorParameter(string parameterName, AnimatorControllerParameterType parameterType, out int parameter)
        {
            parameter = Animator.StringToHash(parameterName);
            if (_character != null) _character._animatorParameters.Add(parameter);
        }

        public virtual void SetInputManager(InputManager inputManager) { _inputManager = inputManager; }

        protected virtual void InternalHandleInput()
        {
            if (_inputManager == null && _character != null) _inputManager = _character.LinkedInputManager;
            if (_inputManager == null) return;
            _horizontalInput = _inputManager.PrimaryMovement.x;
            _verticalInput = _inputManager.PrimaryMovement.y;
            HandleInput();
        }

        protected virtual void HandleInput() { }
        public virtual void ResetInput() { _horizontalInput = 0f; _verticalInput = 0f; }
        public virtual void EarlyProcessAbility() { InternalHandleInput(); }
        public virtual void ProcessAbility() { }
        public virtual void LateProcessAbility() { }
        public virtual void UpdateAnimator() { }
        public virtual void PermitAbility(bool abilityPermitted) { AbilityPermitted = abilityPermitted; }
        public virtual void ResetAbility() { }
        /// <summary>
        /// An empty body in this stub, so no sound is stopped; the engine's ability stops its
        /// ability-used sound here.
        /// </summary>
        public virtual void StopAbilityUsedSfx() { }

        public virtual void PlayAbilityStartFeedbacks()
        {
            if (AbilityStartFeedbacks != null) AbilityStartFeedbacks.PlayFeedbacks();
        }

        public virtual void StopStartFeedbacks()
        {
            if (AbilityStartFeedbacks != null) AbilityStartFeedbacks.StopFeedbacks();
        }

        protected virtual void OnRespawn() { }
        protected virtual void OnDeath() { StopStartFeedbacks(); }
        protected virtual void OnHit() { }

        protected Health _boundHealth;

        protected virtual void OnEnable()
        {
            if (_health == null && _character != null) _health = _character.CharacterHealth;
            if (_health == null) _health = GetComponentInParent<Health>();
            BindHealth();
        }

        protected virtual void BindHealth()
        {
            if (_boundHealth == _health) return;
            UnbindHealth();
            _boundHealth = _health;
            if (_health == null) return;
            _health.OnRevive += OnRespawn;
            _health.OnDeath += OnDeath;
            _health.OnHit += OnHit;
        }

        protected virtual void UnbindHealth()
        {
            if (_boundHealth == null) return;
            _boundHealth.OnRevive -= OnRespawn;
            _boundHealth.OnDeath -= OnDeath;
            _boundHealth.OnHit -= OnHit;
            _boundHealth = null;
        }

        protected virtual void OnDisable() { UnbindHealth(); }
    }
}
