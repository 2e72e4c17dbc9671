/*
 * Registers a teleporter with the TeleportManager when the player touches it. When a Character of
 * type Player enters the 2D trigger, this teleporter is marked as current and its settings entry
 * is set active. The manager search is retried if Awake found none.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;


[RequireComponent(typeof(TeleporterOnLevelsExtended))]
public class TeleportWaypointRegistration : MonoBehaviour
{
    TeleporterOnLevelsExtended _teleporter;
    TeleportManager _teleportManager;

    private void Awake()
    {
        _teleporter = GetComponent<TeleporterOnLevelsExtended>();
        _teleportManager = UnityEngine.Object.FindFirstObjectByType<TeleportManager>(FindObjectsInactive.Include);
    }


    /// <summary>
    /// Colliders without a Character, and characters that are not players, are ignored.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        Character character = other != null ? other.GetComponent<Character>() : null;
        if (character == null || character.CharacterType != Character.CharacterTypes.Player)
        {
            return;
        }

        if (_teleportManager == null)
        {
            _teleportManager = UnityEngine.Object.FindFirstObjectByType<TeleportManager>(FindObjectsInactive.Include);
        }

        if (_teleportManager == null || _teleporter == null)
        {
            return;
        }

        _teleportManager.SetCurrentTeleport(_teleporter);
        _teleportManager.SetActiveTeleport(_teleporter.TeleportReference);
    }
}
