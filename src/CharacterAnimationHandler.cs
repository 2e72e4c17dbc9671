/*
 * Registers animator parameters by name and then drives one of them by its hash. Every update
 * first zeroes all layer weights and clears every parameter, so only the requested parameter stays
 * set afterwards. Callers must register first to get the hash that the update method expects. Both
 * the reset and the update return early when the ability has no animator.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using System;
using UnityEngine;

public class CharacterAnimationHandler : CharacterAbility
{
    /// <summary>
    /// Registers an animator parameter and returns its hash
    /// </summary>
    public virtual int RegisterAnimationParameterFromState(string animatorParameterName, AnimatorControllerParameterType animationType, int animatorParameterInt)
    {
        // The incoming animatorParameterInt value is never read. RegisterAnimatorParameter
        // overwrites it through out, and that written hash is what gets returned.
        RegisterAnimatorParameter(animatorParameterName, animationType, out animatorParameterInt);
        return animatorParameterInt;
    }

    /// <summary>
    /// Resets all animator parameters, then updates the given one with the given value
    /// </summary>
    public virtual void UpdateAnimationParameterFromState<T>(int animationParameterHash, AnimatorControllerParameterType animationType, T value)
    {
        if (_animator == null) { return; }
        // The reset runs before the set, so each call clears everything else. Two calls in a row
        // for different parameters leave only the second one set.
        RestartAnimatorParameter();

        // The value goes through Convert, so an int 1 sent for a Bool becomes true. A value that
        // cannot be converted makes Convert throw.
        switch (animationType)
        {
            case AnimatorControllerParameterType.Bool:
                _animator.UpdateAnimatorBool(animationParameterHash, Convert.ToBoolean(value), _character._animatorParameters, _character.RunAnimatorSanityChecks);
                break;
            case AnimatorControllerParameterType.Float:
                _animator.UpdateAnimatorFloat(animationParameterHash, Convert.ToSingle(value), _character._animatorParameters, _character.RunAnimatorSanityChecks);
                break;
            case AnimatorControllerParameterType.Int:
                _animator.UpdateAnimatorInteger(animationParameterHash, Convert.ToInt32(value), _character._animatorParameters, _character.RunAnimatorSanityChecks);
                break;
            case AnimatorControllerParameterType.Trigger:
                // Triggers ignore the passed value entirely.
                _animator.SetAnimatorTrigger(animationParameterHash, _character._animatorParameters, _character.RunAnimatorSanityChecks);
                break;
        }
    }

    public virtual void RestartAnimatorParameter()
    {
        if (_animator == null) { return; }
        // Every layer, including index 0, gets weight 0.
        int layerCount = _animator.layerCount;
        for (var i = 0; i < layerCount; i++)
        {
            _animator.SetLayerWeight(i, 0);
        }
        // Parameters are reset by name: bools to false, floats and ints to zero, and triggers are
        // reset rather than set.
        foreach (AnimatorControllerParameter parameter in _animator.parameters)
        {
            switch (parameter.type)
            {
                case AnimatorControllerParameterType.Bool:
                    _animator.SetBool(parameter.name, false);
                    break;
                case AnimatorControllerParameterType.Float:
                    _animator.SetFloat(parameter.name, 0f);
                    break;
                case AnimatorControllerParameterType.Int:
                    _animator.SetInteger(parameter.name, 0);
                    break;
                case AnimatorControllerParameterType.Trigger:
                    _animator.ResetTrigger(parameter.name);
                    break;
            }
        }
    }
}
