using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Speeds the player's animator up while running, by the multiplier of the best shoes; the
/// animator goes back to normal speed when the run ends.
/// </summary>
public class PlayerRunAnimationSpeedController : MonoBehaviour
{
    [SerializeField] private Character character;
    [Tooltip("Animator to drive; the character's animator when empty.")]
    [SerializeField] private Animator animator;
    [SerializeField, Min(0f)] private float runAnimationSpeed = 1f;

    private bool _speedApplied;

    private void Awake()
    {
        if (character == null)
        {
            character = GetComponent<Character>();
        }
    }

    public void SetRunAnimationSpeed(float multiplier)
    {
        runAnimationSpeed = Mathf.Max(0f, multiplier);
        // Forces the next update to write the new speed if the player is already running.
        _speedApplied = false;
        ApplySpeed();
    }

    private void LateUpdate()
    {
        ApplySpeed();
    }

    private void ApplySpeed()
    {
        Animator target = animator != null ? animator : character != null ? character._animator : null;
        if (target == null)
        {
            return;
        }

        bool running = character != null && character.MovementState != null
            && character.MovementState.CurrentState == CharacterStates.MovementStates.Running;
        if (running && !_speedApplied)
        {
            target.speed = runAnimationSpeed;
            _speedApplied = true;
        }
        else if (!running && _speedApplied)
        {
            // Only a speed this controller set is restored, so other speed changes are left alone.
            target.speed = 1f;
            _speedApplied = false;
        }
    }
}
