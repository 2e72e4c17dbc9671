/*
 * Plays a random song from an MMSMPlaylistManagerExtended's playlist and keeps the playlist going
 * by picking another random song when the current one nears its end or stops. Awake turns off the
 * manager's own autoplay and song looping, Start plays the first pick, and a coroutine started
 * from Start or OnEnable polls the manager on a real-time interval. Each poll runs TickPlayback,
 * which advances early, waits while paused or within a grace period, or restarts playback. The
 * last pick for each playlist is held in a static table, so repeat avoidance is shared by every
 * instance in the scene and across scene loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

// Run after other scene music loaders so their random entry is not stepped on in Start/Awake order.
[DefaultExecutionOrder(100)]
public sealed class RandomPlaylistEntryStarter : MonoBehaviour
{
    /// <summary>
    /// Keyed by playlist instance ID and mapped to the index last picked for it. Because it is
    /// static, it outlives this component and scene changes.
    /// </summary>
    private static readonly Dictionary<int, int> LastEntrySongByPlaylist = new Dictionary<int, int>();

    [SerializeField]
    private MMSMPlaylistManagerExtended playlistManager;

    [SerializeField]
    private bool playOnStart = true;

    [SerializeField]
    private bool avoidImmediateRepeat = true;

    [SerializeField]
    private bool playForever = true;

    [SerializeField]
    private float playbackCheckInterval = 0.5f;

    /// <summary>
    /// Seconds a stopped source is tolerated before a new random song is forced, measured from when
    /// it was last seen playing or paused.
    /// </summary>
    [SerializeField]
    private float restartGracePeriod = 0.5f;

    [SerializeField]
    private bool pickRandomSongBeforeCurrentEnds = true;

    /// <summary>
    /// Seconds left in the current clip at which the next random song is started. With the
    /// defaults, a 0.75 s window is wider than the 0.5 s check interval, so at least one poll falls
    /// inside it.
    /// </summary>
    [SerializeField]
    private float advanceBeforeEnd = 0.75f;

    private Coroutine _foreverPlaybackCoroutine;
    private float _lastObservedPlaybackTime;
    private int _lastAdvancedSongIndex = -1;

    private void Reset()
    {
        playlistManager = GetComponent<MMSMPlaylistManagerExtended>();
    }

    private void Awake()
    {
        ResolvePlaylistManager();

        if (playlistManager != null)
        {
            // Without these, the manager could start or loop its own song alongside, or instead
            // of, the random one chosen here.
            playlistManager.PlayOnStart = false;
            playlistManager.LoopCurrentSong = false;
        }
    }

    private void Start()
    {
        if (playOnStart)
        {
            PlayRandomEntrySong();
        }

        // The coroutine guard in StartForeverPlaybackIfNeeded means this and the OnEnable call
        // start at most one loop.
        StartForeverPlaybackIfNeeded();
    }

    private void OnEnable()
    {
        StartForeverPlaybackIfNeeded();
    }

    private void OnDisable()
    {
        if (_foreverPlaybackCoroutine != null)
        {
            StopCoroutine(_foreverPlaybackCoroutine);
            // Cleared so that a later OnEnable can start a fresh loop.
            _foreverPlaybackCoroutine = null;
        }
    }

    private void OnValidate()
    {
        // Keeps the poll interval at 0.1 s or more and the two time windows non-negative.
        playbackCheckInterval = Mathf.Max(0.1f, playbackCheckInterval);
        restartGracePeriod = Mathf.Max(0f, restartGracePeriod);
        advanceBeforeEnd = Mathf.Max(0f, advanceBeforeEnd);
    }

    // Safe to call from UnityEvents, animation events, or other scripts.
    public void PlayRandomEntrySong()
    {
        ResolvePlaylistManager();

        if (playlistManager == null || playlistManager.Playlist == null || playlistManager.Playlist.Songs == null || playlistManager.Playlist.Songs.Count == 0)
        {
            return;
        }

        int songIndex = PickRandomSongIndex(playlistManager.Playlist);
        playlistManager.PlaySongAt(songIndex);
        _lastAdvancedSongIndex = -1;
        // Counts the new song as just observed, so the grace period starts over and a restart is
        // not forced before the song begins.
        _lastObservedPlaybackTime = Time.unscaledTime;
        StartForeverPlaybackIfNeeded();
    }

    private int PickRandomSongIndex(MMSMPlaylist playlist)
    {
        int songCount = playlist.Songs.Count;

        // With one song there is no choice to make, and nothing is recorded for repeat avoidance.
        if (songCount <= 1)
        {
            return 0;
        }

        System.Random random = new System.Random(MakeSeed());
        int songIndex = random.Next(0, songCount);
        int playlistID = playlist.GetInstanceID();
        int lastSongIndex;

        // Repeat avoidance only applies when this playlist already has a recorded pick.
        if (avoidImmediateRepeat && LastEntrySongByPlaylist.TryGetValue(playlistID, out lastSongIndex) && songIndex == lastSongIndex)
        {
            // Adds a random offset of 1 to songCount-1, which always lands on a different index.
            // With 4 songs and a repeated 2, Next(0,3) yields 0 to 2, giving 3, 0 or 1.
            songIndex = (songIndex + 1 + random.Next(0, songCount - 1)) % songCount;
        }

        LastEntrySongByPlaylist[playlistID] = songIndex;

        return songIndex;
    }

    private static int MakeSeed()
    {
        // A Guid is mixed in so that calls in quick succession still get different seeds.
        return Environment.TickCount * 397 ^ Guid.NewGuid().GetHashCode();
    }

    private void ResolvePlaylistManager()
    {
        if (playlistManager == null)
        {
            playlistManager = GetComponent<MMSMPlaylistManagerExtended>();
        }
    }

    private void StartForeverPlaybackIfNeeded()
    {
        // Skips edit mode, a disabled component, and a loop that is already running.
        if (!Application.isPlaying || !playForever || !isActiveAndEnabled || _foreverPlaybackCoroutine != null)
        {
            return;
        }

        _foreverPlaybackCoroutine = StartCoroutine(KeepRandomPlaylistPlayingForever());
    }

    private IEnumerator KeepRandomPlaylistPlayingForever()
    {
        // Built once, so a later change to playbackCheckInterval only applies when the loop is
        // restarted. Real time keeps polling going when timeScale is 0.
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(playbackCheckInterval);
        _lastObservedPlaybackTime = Time.unscaledTime;

        while (playForever)
        {
            yield return wait;

            try
            {
                TickPlayback();
            }
            catch (Exception e)
            {
                // An unhandled exception in a coroutine would stop this loop.
                Debug.LogException(e, this);
            }
        }

        // Reached only after playForever is turned off, which lets a later call start the loop
        // again.
        _foreverPlaybackCoroutine = null;
    }

    private void TickPlayback()
    {
        ResolvePlaylistManager();

        if (!HasPlayablePlaylist())
        {
            return;
        }

        // Set again on every poll in case something else has turned looping back on.
        playlistManager.LoopCurrentSong = false;
        AudioSource currentAudioSource = playlistManager.CurrentAudioSource;

        if (currentAudioSource != null && currentAudioSource.isPlaying)
        {
            // While a song is playing, the grace timer stays current, so a stop is measured from
            // the last poll that saw it playing.
            _lastObservedPlaybackTime = Time.unscaledTime;

            if (ShouldAdvanceBeforeEnd(currentAudioSource))
            {
                _lastAdvancedSongIndex = playlistManager.CurrentSongIndex;
                PlayRandomEntrySong();
            }

            return;
        }

        // While the manager is paused, keep the grace timer fresh so playback is not restarted.
        if (playlistManager.PlaylistManagerState?.CurrentState == MMSMPlaylistManager.PlaylistManagerStates.Paused)
        {
            _lastObservedPlaybackTime = Time.unscaledTime;
            return;
        }

        // A brief gap, for example between songs, does not cause a forced restart.
        if (Time.unscaledTime - _lastObservedPlaybackTime < restartGracePeriod)
        {
            return;
        }

        PlayRandomEntrySong();
    }

    private bool ShouldAdvanceBeforeEnd(AudioSource currentAudioSource)
    {
        if (!pickRandomSongBeforeCurrentEnds || currentAudioSource.clip == null)
        {
            return false;
        }

        if (playlistManager.CurrentSongIndex == _lastAdvancedSongIndex)
        {
            return false;
        }

        float clipLength = currentAudioSource.clip.length;

        if (clipLength <= 0f)
        {
            return false;
        }

        // A 120 s clip at time 119.4 has 0.6 s left, which is at most 0.75, so the next song
        // starts.
        return clipLength - currentAudioSource.time <= advanceBeforeEnd;
    }

    private bool HasPlayablePlaylist()
    {
        return playlistManager != null 
            && playlistManager.Playlist != null 
            && playlistManager.Playlist.Songs != null 
            && playlistManager.Playlist.Songs.Count > 0;
    }
}
