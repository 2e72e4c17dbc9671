using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Gives gameplay input back to the player after a cinematic or modal sequence turned it off.
/// </summary>
public class GameplayInputController : MonoBehaviour
{
    [SerializeField] private InputManager inputManager;

    public void EnableInput()
    {
        InputManager manager = inputManager != null ? inputManager : InputManager.HasInstance ? InputManager.Instance : null;
        if (manager == null)
        {
            return;
        }

        // Movement held from before the sequence is cleared, so the player does not walk off alone.
        manager.ResetMovementInputState();
        manager.enabled = true;
        manager.InputDetectionActive = true;
    }
}
