/*
 * Drives an AI character's Animator from its brain state and forces a death animation when its
 * Health reports death. On state entry or an explicit refresh, it lazily builds a map from brain
 * states to configured AnimationStateData, registers each entry's animator parameter through the
 * CharacterAnimationHandler, then sets the current state's parameter to true. OnEnable resolves
 * component references and subscribes to the Health death and revive events, and OnDisable removes
 * those subscriptions. A local dead flag, plus the Character's condition state, stops state
 * animations after death, while HandleDeath resets the damage trigger, fires the death triggers
 * and plays the death state directly.
 */
using UnityEngine;
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

/// <summary>
/// This action handles character animations from actions 
/// </summary>
public class AIActionAnimationHandler : AIAction
{
    /// <summary>
    /// Entries are matched to brain states by stateName, and CreateDictionary ignores any entry
    /// whose name matches no state.
    /// </summary>
    [SerializeField] protected List<AnimationStateData> animationData;
    [Header("Death")]
    [SerializeField] protected bool forceDeathAnimationOnDeath = true;
    /// <summary>
    /// Used as the layer-0 Animator state played on death, and also matched case-insensitively to
    /// pick the animationData entry whose parameter is triggered on death.
    /// </summary>
    [SerializeField] protected string deathStateName = "Dead";
    /// <summary>
    /// Set only if the Animator has a trigger parameter with exactly this name; otherwise it is
    /// skipped.
    /// </summary>
    [SerializeField] protected string deathTriggerParameterName = "PurpleDead";
    /// <summary>
    /// Reset on death so that a still-pending damage trigger is cleared before the death trigger is
    /// set.
    /// </summary>
    [SerializeField] protected string damageTriggerParameterName = "Damage";
    [Header("Debug")]
    [SerializeField] protected bool debugStateTransitions;

    protected Character _character;
    protected Health _health;
    protected CharacterAnimationHandler _characterAnimationHandler;
    protected CharacterMovement _characterMovement;
    protected TopDownController _controller;
    protected Rigidbody2D _rigidbody2D;
    protected Animator _animator;
    protected AIState[] _brainStates;
    protected Dictionary<AIState, AnimationStateData> _statesMap;
    /// <summary>
    /// Set by HandleDeath, cleared by HandleRevive and OnEnable, and checked first by IsDead.
    /// </summary>
    protected bool _isDead;

    protected virtual void OnEnable()
    {
        ResolveReferences();
        _isDead = false;
        if (_health != null)
        {
            _health.OnDead?.AddListener(HandleDeath);
            _health.OnRevive += HandleRevive;
        }
    }

    protected virtual void OnDisable()
    {
        if (_health != null)
        {
            _health.OnDead?.RemoveListener(HandleDeath);
            _health.OnRevive -= HandleRevive;
        }
    }

    public override void OnEnterState()
    {
        base.OnEnterState ();
        if (IsDead())
        {
            return;
        }
        CreateDictionary();
        // Both calls in this class pass true; how the value is applied depends on each entry's
        // animationType.
        PlayAnimation<bool>(_brain.CurrentState, true);
        LogStateTransition("AI state enter");
    }

    public override void PerformAction()
    {
    }

    protected virtual void CreateDictionary()
    {
        // The map is built only once per component, so later changes to the brain's states or to
        // animationData are not picked up.
        if (_statesMap == null)
        {
            _statesMap = new Dictionary<AIState, AnimationStateData>();
            _brainStates = new AIState[_brain.States.Count];
            
            for (int i = 0; i < _brain.States.Count; i++)
            {
                _brainStates[i] = _brain.States[i];
			}

            foreach(AnimationStateData stateData in animationData)
            {
                // Uses string ==, so the match is ordinal and case-sensitive, unlike the death
                // lookup; the first brain state with that name wins.
                AIState matchingState = System.Array.Find(_brainStates, obj => obj.StateName == stateData.stateName);
                if (matchingState != null)
                {
                    stateData.SetState(matchingState);
                    RegisterAnimationParameter(stateData);
                    // If two animationData entries match the same state, Add throws an
                    // ArgumentException on the second one.
                    _statesMap.Add(matchingState, stateData);
                }
            }
            _characterAnimationHandler.RestartAnimatorParameter();
        }
    }

    protected virtual void RegisterAnimationParameter(AnimationStateData data)
    {
        ResolveReferences();
        // The handler returns a parameter id, which is stored back on the entry and later passed
        // to UpdateAnimationParameterFromState.
        data.animatorParameterInt = _characterAnimationHandler.RegisterAnimationParameterFromState(data.animatorParameterName, data.animationType, data.animatorParameterInt);
    }

    protected virtual void PlayAnimation<T>(AIState currentState, T value)
    {
        if (IsDead())
        {
            return;
        }
        if (_statesMap.ContainsKey(currentState))
        {
            AnimationStateData stateData = _statesMap[currentState];
            _characterAnimationHandler.UpdateAnimationParameterFromState(stateData.animatorParameterInt, stateData.animationType, value);
        }
    }

    public virtual void RefreshCurrentStateAnimation()
    {
        if (_brain == null || _brain.CurrentState == null)
        {
            return;
        }
        if (IsDead())
        {
            return;
        }
        CreateDictionary();
        PlayAnimation<bool>(_brain.CurrentState, true);
        LogStateTransition("AI state refresh");
    }

    protected virtual void ResolveReferences()
    {
        if (_character == null)
        {
            _character = GetComponent<Character>();
        }
        if (_health == null)
        {
            _health = GetComponent<Health>();
        }
        if (_characterAnimationHandler == null && _character != null)
        {
            _characterAnimationHandler = _character.FindAbility<CharacterAnimationHandler>();
        }
        if (_characterMovement == null && _character != null)
        {
            _characterMovement = _character.FindAbility<CharacterMovement>();
        }
        if (_controller == null)
        {
            _controller = GetComponent<TopDownController>();
        }
        if (_rigidbody2D == null)
        {
            _rigidbody2D = GetComponent<Rigidbody2D>();
        }
        if (_animator == null && _character != null)
        {
            _animator = _character.CharacterAnimator;
        }
        // Fallback for when there is no Character or its CharacterAnimator is unset: the first
        // Animator on this object or its children.
        if (_animator == null)
        {
            _animator = GetComponentInChildren<Animator>();
        }
    }

    protected virtual bool IsDead()
    {
        if (_isDead)
        {
            return true;
        }
        // Falls back to the Character's condition state, so death is detected even if the Health
        // event was missed; returns false when no Character or ConditionState exists.
        return _character != null && _character.ConditionState != null && _character.ConditionState.CurrentState == CharacterStates.CharacterConditions.Dead;
    }

    protected virtual void HandleDeath()
    {
        // Set before the forceDeathAnimationOnDeath check, so state animations stop even when no
        // death animation is forced.
        _isDead = true;
        if (!forceDeathAnimationOnDeath)
        {
            return;
        }
        ResolveReferences();
        if (_animator == null)
        {
            return;
        }
        // The order is: clear damage, set the named death trigger, set the death entry's trigger,
        // then jump straight to the death state on layer 0 at normalized time 0, bypassing
        // transitions.
        ResetTriggerIfPresent(damageTriggerParameterName);
        SetTriggerIfPresent(deathTriggerParameterName);
        SetDeathAnimationDataTrigger();
        if (!string.IsNullOrEmpty(deathStateName) && HasAnimatorState(deathStateName))
        {
            _animator.Play(deathStateName, 0, 0f);
        }
        LogStateTransition("AI death animation forced");
    }

    protected virtual void HandleRevive()
    {
        _isDead = false;
    }

    protected virtual void SetDeathAnimationDataTrigger()
    {
        if (animationData == null || string.IsNullOrEmpty(deathStateName))
        {
            return;
        }

        for (int i = 0; i < animationData.Count; i++)
        {
            AnimationStateData stateData = animationData[i];
            if (stateData == null || string.IsNullOrEmpty(stateData.stateName))
            {
                continue;
            }
            // Case-insensitive, and only the first matching entry is triggered.
            if (string.Equals(stateData.stateName, deathStateName, System.StringComparison.OrdinalIgnoreCase))
            {
                SetTriggerIfPresent(stateData.animatorParameterName);
                return;
            }
        }
    }

    protected virtual void ResetTriggerIfPresent(string triggerName)
    {
        if (!HasAnimatorParameter(triggerName, AnimatorControllerParameterType.Trigger))
        {
            return;
        }
        _animator.ResetTrigger(triggerName);
    }

    protected virtual void SetTriggerIfPresent(string triggerName)
    {
        if (!HasAnimatorParameter(triggerName, AnimatorControllerParameterType.Trigger))
        {
            return;
        }
        _animator.SetTrigger(triggerName);
    }

    protected virtual bool HasAnimatorParameter(string parameterName, AnimatorControllerParameterType parameterType)
    {
        if (_animator == null || string.IsNullOrEmpty(parameterName))
        {
            return false;
        }

        // Scans every parameter on each call; a parameter matches only when both its name
        // (ordinal) and its type are equal.
        AnimatorControllerParameter[] parameters = _animator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].type == parameterType &&
                parameters[i].name == parameterName)
            {
                return true;
            }
        }
        return false;
    }

    protected virtual bool HasAnimatorState(string stateName)
    {
        if (_animator == null || string.IsNullOrEmpty(stateName))
        {
            return false;
        }

        // Tries the bare name first, then the layer-qualified name; for example, with layer 0
        // named Base Layer and stateName Dead, the second check hashes "Base Layer.Dead".
        if (_animator.HasState(0, Animator.StringToHash(stateName)))
        {
            return true;
        }

        string layerStateName = _animator.GetLayerName(0) + "." + stateName;
        return _animator.HasState(0, Animator.StringToHash(layerStateName));
    }

    protected virtual void LogStateTransition(string eventName)
    {
        if (!debugStateTransitions || _brain == null)
        {
            return;
        }

        // Each source falls back to a default (default state info, "None" or zero vectors) when
        // its component is missing.
        AnimatorStateInfo animatorStateInfo = _animator != null
            ? _animator.GetCurrentAnimatorStateInfo(0)
            : default(AnimatorStateInfo);
        string animatorState = _animator != null
            ? animatorStateInfo.shortNameHash.ToString()
            : "None";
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
