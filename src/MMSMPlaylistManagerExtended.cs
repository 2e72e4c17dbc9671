/*
 * Extends the playlist manager with crossfades between songs, per-song looping, and a gate that
 * holds back the first song until additive scene loading settles. Awake, Start, Play,
 * PlayFirstSong and PlaySongAt all call EnsureInitializedAndListening first, so the manager is
 * initialized and subscribed before any playback. PlaySongAt is the main entry for switching
 * songs: it validates the index and defers the request to ReleaseInitialLoadGate while the gate is
 * closed. Otherwise it fades out or stops the old source and hands off to PlaySongInternal, which
 * builds the sound options, starts the clip, and updates state and counters. HandleEndOfSong
 * chooses between advancing, native looping, and crossfading a track into a fresh copy of itself.
 */
using MoreMountains.Tools;
using System.Collections;
using UnityEngine;

public class MMSMPlaylistManagerExtended : MMSMPlaylistManager
{
    /// <summary>
    /// Also makes PlaySongInternal fade every new song in from zero over CrossfadeDuration, even
    /// when no old track is fading out.
    /// </summary>
    [Header("Crossfade Settings")]
    [Tooltip("Enable crossfade: old track fades out while new track fades in simultaneously")]
    public bool Crossfade = true;

    [Tooltip("Duration of the crossfade in seconds")]
    public float CrossfadeDuration = 1.5f;

    /// <summary>
    /// When off, HandleEndOfSong hands over to the base class's end-of-song handling.
    /// </summary>
    [Header("Loop Settings")]
    [Tooltip("When enabled, each song loops until a room/player event triggers a different song")]
    public bool LoopCurrentSong = true;

    /// <summary>
    /// Only matters while LoopCurrentSong is on; PlaySongInternal sets the AudioSource loop flag
    /// only when LoopCurrentSong is on and this is off.
    /// </summary>
    [Tooltip("When enabled, crossfades the ending track into a fresh copy of itself instead of using native loop. Use this for tracks that have intros/outros. When disabled, uses Unity's native seamless loop (zero gap).")]
    public bool CrossfadeLoop;

    /// <summary>
    /// Record whether EnsureInitializedAndListening has already initialized and subscribed, so
    /// later calls skip those steps.
    /// </summary>
    protected bool _initializedEarly;
    protected bool _listeningEarly;
    /// <summary>
    /// Set when a loop crossfade starts, so later HandleEndOfSong calls during the same ending do
    /// not start a second one; cleared whenever a new song starts.
    /// </summary>
    private bool _isLoopCrossfading;
    /// <summary>
    /// Becomes true when ReleaseInitialLoadGate finishes and is never reset, so the gate only holds
    /// back requests made before that point.
    /// </summary>
    private bool _initialLoadGateReleased;
    /// <summary>
    /// Hold the latest deferred request; if several arrive while the gate is closed, only the last
    /// index and playlist are played.
    /// </summary>
    private bool _hasDeferredInitialSong;
    private MMSMPlaylist _deferredInitialPlaylist;
    private Coroutine _initialLoadGateCoroutine;

    [Header("Level Load Start Gate")]
    [Tooltip("Delay initial music playback until additive scene loading has finished.")]
    public bool WaitForInitialAdditiveSceneLoad = true;

    [Tooltip("Maximum seconds to wait for additive loading before playing the queued music anyway.")]
    public float InitialAdditiveLoadTimeout = 12f;

    [Tooltip("Extra frames to wait after additive loading finishes so newly loaded objects can complete Start/OnEnable work.")]
    public int InitialPostLoadSettlementFrames = 2;

    /// <summary>
    /// -1 means nothing is deferred; it is reset after the gate replays the song.
    /// </summary>
    private int _deferredInitialSongIndex = -1;

    // Exposed so external systems can read the active source for Play()/Pause() state.
    public AudioSource CurrentAudioSource => _currentlyPlayingAudioSource;

    /// <summary>
    /// When Persistent is on, an instance that is not Current returns here without initializing or
    /// subscribing to events.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        if (Persistent && Current != this)
        {
            return;
        }

        EnsureInitializedAndListening();
    }

    protected override void Start()
    {
        EnsureInitializedAndListening();

        // Goes through the overridden PlayFirstSong, so the first song also passes through the
        // load gate in PlaySongAt.
        if (PlayOnStart)
        {
            PlayFirstSong();
        }
    }

    protected override void PlayFirstSong()
    {
        EnsureInitializedAndListening();

        if (Playlist == null || Playlist.Songs == null || Playlist.Songs.Count == 0)
        {
            return;
        }

        // CurrentSongIndex is cleared to -1 before picking, so the pick does not follow any
        // earlier song. A -2 result is handled as the end of the playlist, and other out-of-range
        // results play nothing.
        Playlist.Initialization();
        CurrentSongIndex = -1;
        int index = Playlist.PickNextIndex(1, CurrentSongIndex, ref _queuedSongIndex);
        if (index == -2)
        {
            HandleEndOfPlaylist();
            return;
        }

        if (index >= 0 && index < Playlist.Songs.Count)
        {
            PlaySongAt(index);
        }
    }

    protected virtual void EnsureInitializedAndListening()
    {
        // Initialization re-runs whenever the state machine is missing, but only once a playlist
        // is assigned. A manager without a playlist stays uninitialized, and Play then refuses to
        // start.
        if (!_initializedEarly || PlaylistManagerState == null)
        {
            if (Playlist != null)
            {
                Initialization();
                _initializedEarly = true;
            }
        }

        if (!_listeningEarly)
        {
            StartListening();
            _listeningEarly = true;
        }
    }

    public override void Play()
    {
        EnsureInitializedAndListening();

        // Checked after the ensure call because that call skips initialization when no playlist is
        // assigned.
        if (Playlist == null || PlaylistManagerState == null)
        {
            Debug.LogWarning("[MMSMPlaylistManagerExtended] Cannot play because no playlist is assigned or the manager is not initialized.", this);
            return;
        }

        base.Play();
    }

    protected override void UpdateTimeAndProgress()
    {
        // Skips base time tracking when there is no active source or clip, for example after
        // PlaySongInternal got no source and set it to null.
        if (_currentlyPlayingAudioSource == null || _currentlyPlayingAudioSource.clip == null)
        {
            return;
        }

        base.UpdateTimeAndProgress();
    }

    protected override void HandleEndOfSong()
    {
        if (PlaylistManagerState == null)
        {
            return;
        }

        if (PlaylistManagerState.CurrentState != MMSMPlaylistManager.PlaylistManagerStates.Playing)
        {
            return;
        }

        // A Playing state with no source moves on to the next song instead of looping.
        if (_currentlyPlayingAudioSource == null)
        {
            HandleNextSong(1);
            return;
        }

        if (!LoopCurrentSong)
        {
            base.HandleEndOfSong();
            return;
        }

        // In native loop mode the AudioSource repeats by itself, so nothing happens here.
        if (!CrossfadeLoop)
        {
            return;
        }

        if (_currentlyPlayingAudioSource != null && _currentlyPlayingAudioSource.isPlaying)
        {
            // Starts the overlap once less than CrossfadeDuration remains; with the default 1.5 s,
            // 1.2 s left triggers it and 2 s left does not.
            if (!_isLoopCrossfading && CurrentTimeLeft < CrossfadeDuration)
            {
                _isLoopCrossfading = true;
                ReplaySongWithCrossfade();
            }
        }
        else
        {
            // If the source has already stopped, the song restarts right away with nothing left to
            // fade out.
            ReplaySongWithCrossfade();
        }
    }

    public override void PlaySongAt(int songIndex)
    {
        EnsureInitializedAndListening();
        // Re-enables the component before any checks, so it stays enabled even when the call
        // returns early.
        enabled = true;

        if (Playlist == null || Playlist.Songs == null || Playlist.Songs.Count == 0)
        {
            return;
        }

        if (songIndex < 0 || songIndex >= Playlist.Songs.Count)
        {
            Debug.LogWarning(
                $"[{nameof(MMSMPlaylistManagerExtended)}] Ignored invalid song index {songIndex} for playlist '{Playlist.name}'.");
            return;
        }

        // Validation runs first, so an invalid index is never deferred. While the gate is closed
        // the request is stored, and ReleaseInitialLoadGate calls PlaySongAt again once loading
        // settles.
        if (ShouldDeferForInitialSceneLoad())
        {
            DeferInitialSong(songIndex);
            return;
        }

        // Asking for the song that is already playing does nothing, so repeated requests do not
        // restart it.
        if (CurrentSongIndex == songIndex
            && _currentlyPlayingAudioSource != null
            && _currentlyPlayingAudioSource.isPlaying)
        {
            return;
        }

        _isLoopCrossfading = false;

        // Any fade already running on the old source is stopped, and its looping is turned off so
        // it ends instead of wrapping while it fades to zero over CrossfadeDuration. If Crossfade
        // is off or nothing is playing, Stop is used instead.
        if (Crossfade && _currentlyPlayingAudioSource != null && _currentlyPlayingAudioSource.isPlaying)
        {
            MMSoundManager.Instance.StopFadeSound(_currentlyPlayingAudioSource);
            _currentlyPlayingAudioSource.loop = false;
            MMSoundManager.Instance.FadeSound(
                _currentlyPlayingAudioSource,
                CrossfadeDuration,
                _currentlyPlayingAudioSource.volume,
                0f,
                FadeTween,
                true
            );
        }
        else
        {
            Stop();
        }

        PlaySongInternal(songIndex);
    }

    protected override void OnMMPlaylistChangeEvent(int channel, MMSMPlaylist newPlaylist, bool andPlay)
    {
        // Requests for other channels are ignored, and null playlists are rejected before the base
        // class handles the change.
        if (channel != Channel)
        {
            return;
        }

        if (newPlaylist == null)
        {
            Debug.LogWarning(
                $"[{nameof(MMSMPlaylistManagerExtended)}] Ignored null playlist change request on channel {channel}.");
            return;
        }

        base.OnMMPlaylistChangeEvent(channel, newPlaylist, andPlay);
    }

    private void ReplaySongWithCrossfade()
    {
        // The index is captured before CurrentSongIndex is cleared; PlaySongInternal sets it back
        // once the replay starts.
        int songToReplay = CurrentSongIndex;

        if (_currentlyPlayingAudioSource != null && _currentlyPlayingAudioSource.isPlaying)
        {
            MMSoundManager.Instance.StopFadeSound(_currentlyPlayingAudioSource);
            _currentlyPlayingAudioSource.loop = false;
            MMSoundManager.Instance.FadeSound(
                _currentlyPlayingAudioSource,
                CrossfadeDuration,
                _currentlyPlayingAudioSource.volume,
                0f,
                FadeTween,
                true
            );
        }

        CurrentSongIndex = -1;
        PlaySongInternal(songToReplay);
    }

    private void PlaySongInternal(int songIndex)
    {
        // Options come from the song entry, then track, multipliers and persistence are applied; a
        // song volume of 0.8 with VolumeMultiplier 0.5 gives 0.4.
        _options = Playlist.Songs[songIndex].Options;
        _options.MmSoundManagerTrack = Playlist.Track;
        _options.Volume *= VolumeMultiplier;
        _options.Pitch *= PitchMultiplier;
        _options.Persistent = Persistent;
        _options.DoNotAutoRecycleIfNotDonePlaying = true;

        bool nativeLoop = LoopCurrentSong && !CrossfadeLoop;
        _options.Loop = nativeLoop;

        // The scaled volume is the target the fade-in ends at.
        float originalVolume = _options.Volume;

        // Fade settings come from the manager when Crossfade or FadeIn is on, and from the song's
        // options otherwise. Duration comes first from CrossfadeDuration, then FadeDuration, then
        // the song's own value. With Crossfade on and 1.5 s, the clip fades from 0 to the target
        // over 1.5 s using FadeTween.
        bool doCrossfade = Crossfade || FadeIn;
        bool useFadeIn = doCrossfade || _options.Fade;
        float fadeDuration = Crossfade ? CrossfadeDuration : (FadeIn ? FadeDuration : _options.FadeDuration);
        float fadeStartVolume = doCrossfade ? 0f : _options.FadeInitialVolume;
        MMTweenType tween = doCrossfade ? FadeTween : _options.FadeTween;

        // The fade is run below through FadeSound, so the options passed to the sound manager
        // carry no fade flag of their own.
        _options.Fade = false;

        _currentlyPlayingAudioSource = MMSoundManagerSoundPlayEvent.Trigger(
            Playlist.Songs[songIndex].Clip,
            _options
        );

        // With no source, the manager drops to Idle and leaves the index, duration and play
        // counters unchanged.
        if (_currentlyPlayingAudioSource == null)
        {
            Debug.LogWarning(
                $"[MMSMPlaylistManagerExtended] MMSoundManager returned no AudioSource for song '{Playlist.Songs[songIndex].Name}'; skipping playback.",
                this);
            ChangePlaylistManagerState(MMSMPlaylistManager.PlaylistManagerStates.Idle);
            return;
        }

        // Any fade already on the returned source is stopped and mute is cleared before the new
        // fade begins.
        MMSoundManager.Instance.StopFadeSound(_currentlyPlayingAudioSource);

        _currentlyPlayingAudioSource.mute = false;

        OnSongStart?.Invoke();

        // A zero fade duration skips the fade, so the clip starts at its option volume.
        if (useFadeIn && fadeDuration > 0f)
        {
            MMSoundManager.Instance.FadeSound(
                _currentlyPlayingAudioSource,
                fadeDuration,
                fadeStartVolume,
                originalVolume,
                tween,
                false
            );
        }

        // State, index, duration and counters change only after playback has begun, and the
        // new-song event fires last so listeners see the updated values.
        ChangePlaylistManagerState(MMSMPlaylistManager.PlaylistManagerStates.Playing);
        CurrentSongIndex = songIndex;
        CurrentClipDuration = _currentlyPlayingAudioSource.clip.length;
        CurrentSongName = Playlist.Songs[songIndex].Name;
        Playlist.Songs[songIndex].PlayCount++;
        Playlist.PlayCount++;
        _isLoopCrossfading = false;

        MMPlaylistNewSongStartedEvent.Trigger(Channel);
    }

    private bool ShouldDeferForInitialSceneLoad()
    {
        // The Application.isPlaying check keeps calls made outside play mode from deferring or
        // starting the gate coroutine.
        return WaitForInitialAdditiveSceneLoad
            && !_initialLoadGateReleased
            && Application.isPlaying;
    }

    private void DeferInitialSong(int songIndex)
    {
        _hasDeferredInitialSong = true;
        _deferredInitialSongIndex = songIndex;
        _deferredInitialPlaylist = Playlist;

        // Only one gate coroutine runs; later deferrals just overwrite the stored index and
        // playlist.
        if (_initialLoadGateCoroutine == null)
        {
            _initialLoadGateCoroutine = StartCoroutine(ReleaseInitialLoadGate());
        }
    }

    private IEnumerator ReleaseInitialLoadGate()
    {
        // Let the current frame's scene and event listeners finish registering first.
        yield return null;

        // Uses unscaled time, so the timeout still counts down while Time.timeScale is zero.
        float elapsed = 0f;
        while (IsInitialSceneLoadInProgress() && elapsed < InitialAdditiveLoadTimeout)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        int framesToWait = Mathf.Max(0, InitialPostLoadSettlementFrames);
        for (int i = 0; i < framesToWait; i++)
        {
            yield return null;
        }

        // The gate opens before the replay, so the nested PlaySongAt call plays instead of
        // deferring again.
        _initialLoadGateReleased = true;
        _initialLoadGateCoroutine = null;

        if (!_hasDeferredInitialSong)
        {
            yield break;
        }

        _hasDeferredInitialSong = false;

        // If the playlist was swapped while waiting, the deferred one is restored first, so the
        // stored index points into the list it was chosen from.
        if (_deferredInitialPlaylist != null && Playlist != _deferredInitialPlaylist)
        {
            ChangePlaylist(_deferredInitialPlaylist);
        }

        int songIndex = _deferredInitialSongIndex;
        _deferredInitialSongIndex = -1;
        _deferredInitialPlaylist = null;

        PlaySongAt(songIndex);
    }

    private bool IsInitialSceneLoadInProgress()
    {
        return AdditiveSceneManager.IsAnySceneLoading
            || MMAdditiveSceneLoadingManager.LoadingInProgress;
    }
}
