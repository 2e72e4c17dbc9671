using UnityEngine;

/// <summary>
/// A door that blocks its passage while closed; ToggleDoor opens or closes it.
/// </summary>
public class DungeonDoor : MonoBehaviour
{
    [Header("Dependencies")]
    [Tooltip("Enabled while the door is closed.")]
    [SerializeField] private Collider2D doorCollider;
    [SerializeField] private Animator animator;

    [Header("Settings")]
    [SerializeField] private bool isOpen;
    [SerializeField] private string openParameter = "IsOpen";

    private void Awake()
    {
        if (doorCollider == null)
            doorCollider = GetComponent<Collider2D>();
        ApplyState();
    }

    public void ToggleDoor()
    {
        isOpen = !isOpen;
        ApplyState();
    }

    private void ApplyState()
    {
        if (doorCollider != null)
            doorCollider.enabled = !isOpen;
        if (animator != null)
            animator.SetBool(openParameter, isOpen);
    }
}
