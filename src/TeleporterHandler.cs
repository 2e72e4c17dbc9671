/*
 * Keeps the teleporter the player is at and redirects it to a chosen destination, either by firing
 * its button action or by teleporting a given character directly. Every call does nothing until
 * SetCurrentTeleport supplies a teleporter, and RestartTeleporter clears it again.
 */
using MoreMountains.TopDownEngine;
using System;
using UnityEngine;

[Serializable]
public class TeleporterHandler
{
    protected Teleporter _currentTeleport;

    public void SetCurrentTeleport(Teleporter teleporter)
    {
        _currentTeleport = teleporter;
    }

    public void SetTeleportTarget(Teleporter targetTeleporter, Action CloseTeleportFrame = null)
    {
        if (_currentTeleport != null && targetTeleporter != null)
        {
            if (DifferentTeleportPoint(targetTeleporter))
            {
                _currentTeleport.Destination = targetTeleporter;
                _currentTeleport.TargetRoom = targetTeleporter.CurrentRoom;
                _currentTeleport.TriggerButtonAction();
            }
            else
            {
                // Choosing the current teleporter as the target only runs the close callback.
                CloseTeleportFrame?.Invoke();
            }
        }
    }

    public void SetTeleportTarget(TeleporterExtended targetTeleporter, GameObject character)
    {
        // Needs the current teleporter to be a TeleporterExtended; choosing the same point does
        // nothing and has no callback.
        if (_currentTeleport is TeleporterExtended teleporterExtended && targetTeleporter != null)
        {
            if (DifferentTeleportPoint(targetTeleporter))
            {
                teleporterExtended.Destination = targetTeleporter;
                teleporterExtended.TargetRoom = targetTeleporter.CurrentRoom;
                teleporterExtended.TeleportCharacter(character);
            }
        }
    }

    public void RestartTeleporter()
    {
        _currentTeleport = null;
    }

    private bool DifferentTeleportPoint(Teleporter targetTeleporter)
    {
        return _currentTeleport != targetTeleporter;
    }

}
