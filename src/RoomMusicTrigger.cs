/*
 * Plays a fixed song from a playlist when the player enters the Room on the same GameObject. In
 * OnEnable it subscribes to the Room's first-entry and every-entry events, and it unsubscribes in
 * OnDisable. Each entry calls PlayRoomMusic. That method switches the scene's
 * MMSMPlaylistManagerExtended to the chosen playlist and song, then starts a real-time coroutine.
 * While the room stays current, the coroutine checks that song several times and replays it if it
 * has stopped or been replaced.
 */
using System.Collections;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
[RequireComponent(typeof(Room))]
public class RoomMusicTrigger : MonoBehaviour
{
    [Header("Playlist")]
    [Tooltip("The playlist manager that owns soundtrack playback. If unset, the scene's MMSMPlaylistManagerExtended is used.")]
    [SerializeField]
    private MMSMPlaylistManagerExtended playlistManager;

    [Tooltip("Optional stage playlist. If unset, the playlist currently assigned to the manager is used.")]
    [SerializeField]
    private MMSMPlaylist playlist;

    /// <summary>
    /// Must lie in 0 to Songs.Count-1 for the target playlist. Otherwise TryPlayRoomMusic only logs
    /// a warning.
    /// </summary>
    [Tooltip("Song index inside the selected playlist.")]
    [SerializeField]
    private int songIndex = 0;

    [Header("Timing")]
    [Tooltip("Play this song the first time the player enters the room.")]
    [SerializeField]
    private bool playOnFirstEnter = true;

    [Tooltip("Play this song on later room re-entries.")]
    [SerializeField]
    private bool playOnEveryEnter = true;

    /// <summary>
    /// Skips the restart when the manager is already playing this playlist and index. This also
    /// covers repeat calls on a single entry.
    /// </summary>
    [Tooltip("Avoid restarting the same playlist/song if it is already playing.")]
    [SerializeField]
    private bool ignoreIfAlreadyPlaying = true;

    [Header("Load Recovery")]
    [Tooltip("After room entry, re-check that the expected song is still playing. This covers saved-game load flows that stop early room music during recovery.")]
    [SerializeField]
    private bool verifyPlaybackAfterEnter = true;

    /// <summary>
    /// A negative value disables verification entirely. Zero still yields between attempts.
    /// </summary>
    [Tooltip("Delay before verifying playback after room entry.")]
    [SerializeField]
    private float playbackVerificationDelay = 0.5f;

    [Tooltip("How many times to verify playback after room entry.")]
    [SerializeField]
    private int playbackVerificationAttempts = 3;

    private Room _room;
    /// <summary>
    /// Guards against adding the Room listeners twice when OnEnable runs more than once.
    /// </summary>
    private bool _listening;
    private Coroutine _playbackVerificationCoroutine;

    private void Awake()
    {
        _room = GetComponent<Room>();
        ResolvePlaylistManager();
    }

    private void OnEnable()
    {
        AddRoomListeners();
    }

    private void OnDisable()
    {
        RemoveRoomListeners();
        // Stops any pending check, so a disabled trigger does not restart its song.
        StopPlaybackVerification();
    }

    private void Reset()
    {
        _room = GetComponent<Room>();
        ResolvePlaylistManager();
    }

    // Exposed so room events or other triggers can start this soundtrack manually.
    public void PlayRoomMusic()
    {
        TryPlayRoomMusic();
        // Verification runs even if the play attempt failed, and it retries the play on each
        // attempt.
        SchedulePlaybackVerification();
    }

    private bool TryPlayRoomMusic()
    {
        ResolvePlaylistManager();

        if (playlistManager == null)
        {
            Debug.LogWarning($"[RoomMusicTrigger] No MMSMPlaylistManagerExtended found for room '{name}'.", this);
            return false;
        }

        // An unset playlist field means this room plays the given index of whatever playlist the
        // manager holds at that moment.
        MMSMPlaylist targetPlaylist = playlist != null ? playlist : playlistManager.Playlist;

        if (targetPlaylist == null)
        {
            Debug.LogWarning($"[RoomMusicTrigger] No playlist assigned for room '{name}'.", this);
            return false;
        }

        // For example, songIndex 3 on a three-song playlist fails here.
        if (targetPlaylist.Songs == null || songIndex < 0 || songIndex >= targetPlaylist.Songs.Count)
        {
            Debug.LogWarning($"[{nameof(RoomMusicTrigger)}] Song index {songIndex} is invalid for playlist '{targetPlaylist.name}' on room '{name}'.", this);
            return false;
        }

        if (ignoreIfAlreadyPlaying && IsExpectedSongPlaying(targetPlaylist))
        {
            return true;
        }

        // The playlist is only changed when it differs, so playing another song within the same
        // playlist does not reload it.
        if (playlistManager.Playlist != targetPlaylist)
        {
            playlistManager.ChangePlaylist(targetPlaylist);
        }

        playlistManager.PlaySongAt(songIndex);
        return true;
    }

    private bool IsExpectedSongPlaying(MMSMPlaylist targetPlaylist)
    {
        // All conditions must hold. A matching index on a stopped or missing audio source counts
        // as not playing.
        return playlistManager != null
            && playlistManager.Playlist == targetPlaylist
            && playlistManager.CurrentSongIndex == songIndex
            && playlistManager.CurrentAudioSource != null
            && playlistManager.CurrentAudioSource.isPlaying;
    }

    private void SchedulePlaybackVerification()
    {
        if (!verifyPlaybackAfterEnter || playbackVerificationDelay < 0f)
        {
            return;
        }

        // Only one verification runs at a time, so a new entry restarts the schedule.
        StopPlaybackVerification();
        _playbackVerificationCoroutine = StartCoroutine(VerifyPlaybackAfterDelay());
    }

    private IEnumerator VerifyPlaybackAfterDelay()
    {
        // With the defaults of 0.5 s and 3 attempts, checks fall about 0.5, 1.0 and 1.5 s after
        // entry.
        int attempts = Mathf.Max(1, playbackVerificationAttempts);
        float delay = Mathf.Max(0f, playbackVerificationDelay);

        for (int i = 0; i < attempts; i++)
        {
            yield return new WaitForSecondsRealtime(delay);

            // Verification ends once the component is disabled or the player has left this room,
            // so another room's music is not overridden.
            if (!isActiveAndEnabled || (_room != null && !_room.CurrentRoom))
            {
                break;
            }

            ResolvePlaylistManager();

            // The target is looked up again on each attempt, because the manager's playlist may
            // have changed during the wait.
            MMSMPlaylist targetPlaylist = playlist != null
                ? playlist
                : (playlistManager != null ? playlistManager.Playlist : null);

            if (targetPlaylist == null)
            {
                break;
            }

            if (!IsExpectedSongPlaying(targetPlaylist))
            {
                TryPlayRoomMusic();
            }
        }

        _playbackVerificationCoroutine = null;
    }

    private void StopPlaybackVerification()
    {
        if (_playbackVerificationCoroutine == null)
        {
            return;
        }

        StopCoroutine(_playbackVerificationCoroutine);
        _playbackVerificationCoroutine = null;
    }

    private void HandleFirstEnter()
    {
        if (playOnFirstEnter)
        {
            PlayRoomMusic();
        }
    }

    private void HandleEveryEnter()
    {
        if (playOnEveryEnter)
        {
            PlayRoomMusic();
        }
    }

    private void AddRoomListeners()
    {
        // Without this guard, the Room events could hold duplicate handlers and play the music
        // more than once per entry.
        if (_listening)
        {
            return;
        }

        if (_room == null)
        {
            _room = GetComponent<Room>();
        }

        if (_room == null)
        {
            return;
        }

        _room.OnPlayerEntersRoomForTheFirstTime.AddListener(HandleFirstEnter);
        _room.OnPlayerEntersRoom.AddListener(HandleEveryEnter);
        _listening = true;
    }

    private void RemoveRoomListeners()
    {
        if (!_listening || _room == null)
        {
            return;
        }

        _room.OnPlayerEntersRoomForTheFirstTime.RemoveListener(HandleFirstEnter);
        _room.OnPlayerEntersRoom.RemoveListener(HandleEveryEnter);
        _listening = false;
    }

    private void ResolvePlaylistManager()
    {
        if (playlistManager != null)
        {
            return;
        }

        // This is a scene-wide search, and it only runs while no manager is assigned.
        playlistManager = FindObjectOfType<MMSMPlaylistManagerExtended>();
    }
}
