using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// The name of an Animator parameter, shared as an asset so scripts and controllers agree on it.
    /// </summary>
    [CreateAssetMenu(fileName = "AnimationParameter", menuName = "ScriptableObjects/Animation/Parameter")]
    public class AnimationParameterSO : ScriptableObject
    {
        public string parameterName;
    }
}
