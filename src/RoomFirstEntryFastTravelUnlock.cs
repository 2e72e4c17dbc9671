/*
 * Listens to a room's first-entry event and, one frame after it fires, marks the linked teleporter
 * as the active teleport in TeleportManager. The subscription is renewed in Awake, OnEnable, Start
 * and Configure and dropped in OnDisable. Start also handles a player who is already in the room.
 */
using System.Collections;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Activates a fast-travel teleporter through TeleportManager the first time
/// the player enters the given room.
/// </summary>
[DefaultExecutionOrder(50)]
public class RoomFirstEntryFastTravelUnlock : MonoBehaviour
{
    [Header("Unlock Source")]
    [SerializeField]
    private Room unlockRoom;

    [Header("Fast Travel")]
    [SerializeField]
    private TeleporterOnLevelsExtended teleporter;

    private TeleportManager _teleportManager;

    public Room UnlockRoom
    {
        get { return unlockRoom; }
    }

    public TeleporterOnLevelsExtended Teleporter
    {
        get { return teleporter; }
    }

    private void Awake()
    {
        ResolveReferences();
        Subscribe();
    }

    private void Start()
    {
        ResolveReferences();
        Subscribe();

        // A room object may be enabled after its current-room event already fired.
        if (unlockRoom != null && unlockRoom.CurrentRoom)
        {
            StartCoroutine(UnlockNextFrame());
        }
    }

    private void OnEnable()
    {
        ResolveReferences();
        Subscribe();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    public void Configure(Room room, TeleporterOnLevelsExtended destination)
    {
        // Detaches from the old room before the fields change; otherwise the previous room's event
        // would keep calling this handler.
        Unsubscribe();

        unlockRoom = room;
        teleporter = destination;
        // Cleared so ResolveReferences looks the manager up again.
        _teleportManager = null;

        ResolveReferences();
        Subscribe();
    }

    public void Unlock()
    {
        ResolveReferences();

        // Does nothing when the manager, the teleporter or its TeleportReference cannot be found.
        if (_teleportManager != null && teleporter != null && teleporter.TeleportReference != null)
        {
            _teleportManager.SetActiveTeleport(teleporter.TeleportReference);
        }
    }

    private void HandleFirstRoomEntry()
    {
        StartCoroutine(UnlockNextFrame());
    }

    private IEnumerator UnlockNextFrame()
    {
        // Wait one frame before unlocking.
        yield return null;

        Unlock();
    }

    private void ResolveReferences()
    {
        // An unassigned teleporter falls back to one on this object, then to the first in its
        // children, inactive ones included.
        if (teleporter == null)
        {
            teleporter = GetComponent<TeleporterOnLevelsExtended>();
            if (teleporter == null)
            {
                teleporter = GetComponentInChildren<TeleporterOnLevelsExtended>(true);
            }
        }

        if (_teleportManager == null)
        {
            _teleportManager = Object.FindFirstObjectByType<TeleportManager>(FindObjectsInactive.Include);
        }
    }

    private void Subscribe()
    {
        if (unlockRoom == null)
        {
            return;
        }

        // Removing before adding keeps exactly one listener, even though Subscribe runs from
        // several callbacks.
        unlockRoom.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleFirstRoomEntry);
        unlockRoom.OnPlayerEntersRoomForTheFirstTime.AddListener(HandleFirstRoomEntry);
    }

    private void Unsubscribe()
    {
        if (unlockRoom != null)
        {
            unlockRoom.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleFirstRoomEntry);
        }
    }
}
