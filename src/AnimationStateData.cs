/*
 * Holds a serialized state name and animator parameter settings, plus a runtime AIState that is
 * set through SetState and not serialized.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public class AnimationStateData
{
    public string stateName;
    public string animatorParameterName;
    public AnimatorControllerParameterType animationType;
    public int animatorParameterInt;
    
    private AIState _state;
    
    public AIState State => _state;

    public void SetState(AIState state)
    {
        _state = state;
    }
}
