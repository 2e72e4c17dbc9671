/*
 * Extends the teleporter so that, once its teleport sequence ends, the moved character gets
 * control back one frame later. The character is unfrozen, its input and movement are cleared, and
 * its movement ability is re-enabled.
 */
using MoreMountains.TopDownEngine;
using System.Collections;
using UnityEngine;

public class TeleporterOnLevelsExtended : Teleporter
{
    [Header("Settings")]
    [SerializeField] protected TeleportNameSO teleportReference;
    /// <summary>
    /// When false, SequenceEnd runs only the base behaviour, and the character is left as the base
    /// sequence leaves it.
    /// </summary>
    [SerializeField] private bool restorePlayerControlAfterTeleport = true;
    public TeleportNameSO TeleportReference => teleportReference;

    protected override void SequenceEnd(GameObject collider)
    {
        base.SequenceEnd(collider);

        if (restorePlayerControlAfterTeleport)
        {
            StartCoroutine(RestorePlayerControlAfterTeleport(collider));
        }
    }

    private IEnumerator RestorePlayerControlAfterTeleport(GameObject collider)
    {
        // Waits one frame, so the restore runs after the rest of the frame in which the sequence
        // ended.
        yield return null;

        Character teleportedCharacter = null;

        if (collider != null)
        {
            teleportedCharacter = collider.GetComponent<Character>();
        }

        // Falls back to the teleporter's stored player when the collider is gone or carries no
        // Character.
        if (teleportedCharacter == null)
        {
            teleportedCharacter = _player;
        }

        if (teleportedCharacter == null)
        {
            yield break;
        }

        teleportedCharacter.UnFreeze();
        teleportedCharacter.ResetInput();

        if (teleportedCharacter.LinkedInputManager != null)
        {
            teleportedCharacter.LinkedInputManager.ResetMovementInputState();
            teleportedCharacter.LinkedInputManager.InputDetectionActive = true;
        }

        var characterMovement = teleportedCharacter.FindAbility<CharacterMovement>();

        if (characterMovement != null)
        {
            characterMovement.PermitAbility(true);
        }

        var topDownController = teleportedCharacter.GetComponent<TopDownController2D>();

        if (topDownController != null)
        {
            // Both the requested and the current movement are zeroed, so no velocity from before
            // the teleport carries over.
            topDownController.SetMovement(Vector2.zero);
            topDownController.CurrentMovement = Vector2.zero;
        }
    }
}
