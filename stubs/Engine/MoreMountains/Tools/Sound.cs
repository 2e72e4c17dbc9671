// Stand-in for MoreMountains Tools: the sound manager and playlists, keeping what plays on which track and playing the songs playlist events ask for on their channel (no audio output).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

namespace MoreMountains.Tools
{
    [Serializable]
    public struct MMSoundManagerPlayOptions
    {
        public MMSoundManager.MMSoundManagerTracks MmSoundManagerTrack;
        public Vector3 Location;
        public bool Loop;
        public float Volume;
        public float Pitch;
        public int ID;
        public bool Fade;
        public float FadeInitialVolume;
        public float FadeDuration;
        public MMTweenType FadeTween;
        public bool Persistent;
        public AudioMixerGroup AudioGroup;
        public bool DoNotAutoRecycleIfNotDonePlaying;

        public static MMSoundManagerPlayOptions Default => new MMSoundManagerPlayOptions
        {
            MmSoundManagerTrack = MMSoundManager.MMSoundManagerTracks.Sfx, Volume = 1f, Pitch = 1f, FadeDuration = 1f,
            FadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInCubic)
        };
    }

    public struct MMSoundManagerSound
    {
        public int ID;
        public MMSoundManager.MMSoundManagerTracks Track;
        public AudioSource Source;
        public bool Persistent;
    }

    public struct MMSoundManagerSoundPlayEvent
    {
        public static AudioSource Trigger(AudioClip clip, MMSoundManagerPlayOptions options)
        {
            return MMSoundManager.HasInstance ? MMSoundManager.Instance.PlaySound(clip, options) : null;
        }
    }

    public struct MMPlaylistNewSongStartedEvent
    {
        public int Channel;
        public static void Trigger(int channel) { MMEventManager.TriggerEvent(new MMPlaylistNewSongStartedEvent { Channel = channel }); }
    }

    public struct MMPlaylistPlayIndexEvent
    {
        public int Channel, Index;
        public static void Trigger(int channel, int index) { MMEventManager.TriggerEvent(new MMPlaylistPlayIndexEvent { Channel = channel, Index = index }); }
    }

    public struct MMPlaylistChangeEvent
    {
        public int Channel;
        public MMSMPlaylist Playlist;
        public bool AndPlay;
        public static void Trigger(int channel, MMSMPlaylist playlist, bool andPlay) { MMEventManager.TriggerEvent(new MMPlaylistChangeEvent { Channel = channel, Playlist = playlist, AndPlay = andPlay }); }
    }

    [Serializable]
    public class MMSoundManagerSettings
    {
        public string MusicVolumeParameter = "MusicVolume";
        public bool MasterOn = true, MusicOn = true, SfxOn = true, UIOn = true;
        public float MasterVolume = 1f, MusicVolume = 1f, SfxVolume = 1f, UIVolume = 1f;
    }

    [CreateAssetMenu]
    public class MMSoundManagerSettingsSO : ScriptableObject
    {
        public AudioMixer TargetAudioMixer;
        public AudioMixerGroup SfxAudioMixerGroup;
        public MMSoundManagerSettings Settings = new MMSoundManagerSettings();
        public virtual float NormalizedToMixerVolume(float normalizedVolume) => Mathf.Log10(normalizedVolume) * 20f;
    }

    public class MMSoundManager : MMPersistentSingleton<MMSoundManager>, MMEventListener<MMSfxEvent>
    {
        public enum MMSoundManagerTracks { Sfx, Music, UI, Master, Other }
        public MMSoundManagerSettingsSO settingsSo;
        protected List<MMSoundManagerSound> _sounds = new List<MMSoundManagerSound>();
        protected Dictionary<AudioSource, Coroutine> _fades = new Dictionary<AudioSource, Coroutine>();
        protected MMSoundManagerSettings _defaultSettings = new MMSoundManagerSettings();
        protected MMSoundManagerSettings Settings => settingsSo != null ? settingsSo.Settings : _defaultSettings;

        /// <summary>
        /// Each call creates a new GameObject and AudioSource instead of drawing one from the
        /// library's pool. The track is only recorded, not used to pick that track's mixer group as
        /// the library does.
        /// </summary>
        public virtual AudioSource PlaySound(AudioClip clip, MMSoundManagerPlayOptions options)
        {
            if (clip == null) return null;
            var host = new GameObject("MMAudioSource_" + clip.name);
            if (options.Persistent) DontDestroyOnLoad(host);
            host.transform.position = options.Location;
            AudioSource source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = options.Volume;
            source.pitch = options.Pitch;
            source.loop = options.Loop;
            if (options.AudioGroup != null) source.outputAudioMixerGroup = options.AudioGroup;
            source.Play();
            _sounds.Add(new MMSoundManagerSound { ID = options.ID, Track = options.MmSoundManagerTrack, Source = source, Persistent = options.Persistent });
            if (options.Fade) FadeSound(source, options.FadeDuration, options.FadeInitialVolume, options.Volume, options.FadeTween);
            if (!options.Loop && !options.DoNotAutoRecycleIfNotDonePlaying) StartCoroutine(FreeWhenDone(source));
            return source;
        }

        protected virtual IEnumerator FreeWhenDone(AudioSource source)
        {
            yield return null;
            while (source != null && source.isPlaying) yield return null;
            FreeSound(source);
        }

        public virtual List<MMSoundManagerSound> GetSoundsPlaying(MMSoundManagerTracks track)
        {
            _sounds.RemoveAll(s => s.Source == null);
            return _sounds.FindAll(s => s.Track == track && s.Source.isPlaying);
        }

        /// <summary>
        /// Destroys the host GameObject, whereas the library stops the source and returns it to its
        /// pool for reuse.
        /// </summary>
        public virtual void FreeSound(AudioSource source)
        {
            if (source == null) return;
            source.Stop();
            _sounds.RemoveAll(s => s.Source == source);
            Destroy(source.gameObject);
        }

        /// <summary>
        /// The tweenType argument is not passed on: volume moves linearly over unscaled time, while
        /// the library eases it along that curve.
        /// </summary>
        public virtual void FadeSound(AudioSource source, float duration, float initialVolume, float finalVolume, MMTweenType tweenType, bool freeAfterFade = false)
        {
            if (source == null) return;
            StopFadeSound(source);
            _fades[source] = StartCoroutine(FadeRoutine(source, duration, initialVolume, finalVolume, freeAfterFade));
        }

        public virtual void StopFadeSound(AudioSource source)
        {
            if (source != null && _fades.TryGetValue(source, out Coroutine fade) && fade != null) StopCoroutine(fade);
            if (source != null) _fades.Remove(source);
        }

        protected virtual IEnumerator FadeRoutine(AudioSource source, float duration, float initialVolume, float finalVolume, bool freeAfterFade)
        {
            for (float t = 0f; t < duration && source != null; t += Time.unscaledDeltaTime)
            {
                source.volume = Mathf.Lerp(initialVolume, finalVolume, t / duration);
                yield return null;
            }
            if (source == null) yield break;
            source.volume = finalVolume;
            _fades.Remove(source);
            if (freeAfterFade) FreeSound(source);
        }

        public virtual float GetTrackVolume(MMSoundManagerTracks track, bool mutedVolume)
        {
            switch (track)
            {
                case MMSoundManagerTracks.Master: return Settings.MasterVolume;
                case MMSoundManagerTracks.Music: return Settings.MusicVolume;
                case MMSoundManagerTracks.UI: return Settings.UIVolume;
                default: return Settings.SfxVolume;
            }
        }

        /// <summary>
        /// Only the stored setting changes. The library also writes the value to the audio mixer,
        /// so nothing heard changes here.
        /// </summary>
        public virtual void SetTrackVolume(MMSoundManagerTracks track, float volume)
        {
            switch (track)
            {
                case MMSoundManagerTracks.Master: Settings.MasterVolume = volume; break;
                case MMSoundManagerTracks.Music: Settings.MusicVolume = volume; break;
                case MMSoundManagerTracks.UI: Settings.UIVolume = volume; break;
                default: Settings.SfxVolume = volume; break;
            }
        }

        /// <summary>
        /// Only the flag is set; the library also restores the master volume on the mixer.
        /// </summary>
        public virtual void UnmuteMaster() { Settings.MasterOn = true; }

        public virtual void OnMMEvent(MMSfxEvent sfxEvent)
        {
            var options = MMSoundManagerPlayOptions.Default;
            options.Volume = sfxEvent.Volume; options.Pitch = sfxEvent.Pitch; options.AudioGroup = sfxEvent.AudioGroup;
            PlaySound(sfxEvent.ClipToPlay, options);
        }

        protected virtual void OnEnable() { this.MMEventStartListening<MMSfxEvent>(); }
        protected virtual void OnDisable() { this.MMEventStopListening<MMSfxEvent>(); }
    }

    [Serializable]
    public class MMSMPlaylistSong
    {
        public string Name;
        public AudioClip Clip;
        public MMSoundManagerPlayOptions Options = MMSoundManagerPlayOptions.Default;
        public int PlayCount;
    }

    [CreateAssetMenu]
    public class MMSMPlaylist : ScriptableObject
    {
        public enum PlayOrders { Normal, Random }
        public List<MMSMPlaylistSong> Songs = new List<MMSMPlaylistSong>();
        public MMSoundManager.MMSoundManagerTracks Track = MMSoundManager.MMSoundManagerTracks.Music;
        public PlayOrders PlayOrder = PlayOrders.Normal;
        public bool Loop = true;
        public int PlayCount;

        public virtual void Initialization() { foreach (var song in Songs) song.PlayCount = 0; }

        public virtual int PickNextIndex(int direction, int currentIndex, ref int queuedSongIndex)
        {
            if (Songs == null || Songs.Count == 0) return -1;
            if (queuedSongIndex >= 0) { int queued = queuedSongIndex; queuedSongIndex = -1; return queued; }
            if (PlayOrder == PlayOrders.Random) return UnityEngine.Random.Range(0, Songs.Count);
            int next = currentIndex + direction;
            if (next >= 0 && next < Songs.Count) return next;
            return Loop ? (next < 0 ? Songs.Count - 1 : 0) : -2;
        }
    }

    public class MMSMPlaylistManager : MMPersistentSingleton<MMSMPlaylistManager>, MMEventListener<MMPlaylistPlayIndexEvent>, MMEventListener<MMPlaylistChangeEvent>
    {
        public enum PlaylistManagerStates { Idle, Playing, Paused }
        public int Channel = 0;
        public MMSMPlaylist Playlist;
        public bool PlayOnStart = false;
        public float VolumeMultiplier = 1f;
        public float PitchMultiplier = 1f;
        public bool Persistent = false;
        public bool FadeIn = false;
        public float FadeDuration = 1f;
        public MMTweenType FadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInCubic);
        public UnityEvent OnSongStart = new UnityEvent();
        public MMStateMachine<PlaylistManagerStates> PlaylistManagerState;
        public int CurrentSongIndex { get; set; } = -1;
        public string CurrentSongName { get; set; }
        public float CurrentTime { get; set; }
        public float CurrentTimeLeft { get; set; }
        public float CurrentClipDuration { get; set; }
        protected AudioSource _currentlyPlayingAudioSource;
        protected MMSoundManagerPlayOptions _options;
        protected int _queuedSongIndex = -1;

        protected override void Awake() { if (Persistent) base.Awake(); }

        protected virtual void Start()
        {
            Initialization();
            if (PlayOnStart) PlayFirstSong();
        }

        protected virtual void Initialization()
        {
            PlaylistManagerState = new MMStateMachine<PlaylistManagerStates>(gameObject, true);
            ChangePlaylistManagerState(PlaylistManagerStates.Idle);
            if (Playlist != null) Playlist.Initialization();
        }

        protected virtual void StartListening()
        {
            this.MMEventStartListening<MMPlaylistPlayIndexEvent>();
            this.MMEventStartListening<MMPlaylistChangeEvent>();
        }

        protected virtual void OnDestroy()
        {
            this.MMEventStopListening<MMPlaylistPlayIndexEvent>();
            this.MMEventStopListening<MMPlaylistChangeEvent>();
        }

        public virtual void OnMMEvent(MMPlaylistPlayIndexEvent playEvent) { if (playEvent.Channel == Channel) PlaySongAt(playEvent.Index); }
        public virtual void OnMMEvent(MMPlaylistChangeEvent changeEvent) { OnMMPlaylistChangeEvent(changeEvent.Channel, changeEvent.Playlist, changeEvent.AndPlay); }

        protected virtual void Update()
        {
            if (PlaylistManagerState == null || PlaylistManagerState.CurrentState != PlaylistManagerStates.Playing) return;
            UpdateTimeAndProgress();
            HandleEndOfSong();
        }

        protected virtual void UpdateTimeAndProgress()
        {
            if (_currentlyPlayingAudioSource == null) return;
            CurrentTime = _currentlyPlayingAudioSource.time;
            CurrentTimeLeft = CurrentClipDuration - CurrentTime;
        }

        protected virtual void HandleEndOfSong()
        {
            if (_currentlyPlayingAudioSource != null && !_currentlyPlayingAudioSource.isPlaying) HandleNextSong(1);
        }

        protected virtual void HandleNextSong(int direction)
        {
            if (Playlist == null) return;
            int index = Playlist.PickNextIndex(direction, CurrentSongIndex, ref _queuedSongIndex);
            if (index == -2) HandleEndOfPlaylist();
            else if (index >= 0) PlaySongAt(index);
        }

        protected virtual void HandleEndOfPlaylist() { Stop(); }

        protected virtual void PlayFirstSong()
        {
            if (Playlist == null || Playlist.Songs.Count == 0) return;
            Playlist.Initialization();
            CurrentSongIndex = -1;
            HandleNextSong(1);
        }

        public virtual void PlaySongAt(int songIndex)
        {
            if (Playlist == null || songIndex < 0 || songIndex >= Playlist.Songs.Count) return;
            Stop();
            MMSMPlaylistSong song = Playlist.Songs[songIndex];
            _options = song.Options;
            _options.MmSoundManagerTrack = Playlist.Track;
            _options.Volume *= VolumeMultiplier;
            _options.Pitch *= PitchMultiplier;
            _options.Persistent = Persistent;
            _currentlyPlayingAudioSource = MMSoundManagerSoundPlayEvent.Trigger(song.Clip, _options);
            if (_currentlyPlayingAudioSource == null) return;
            OnSongStart?.Invoke();
            ChangePlaylistManagerState(PlaylistManagerStates.Playing);
            CurrentSongIndex = songIndex;
            CurrentSongName = song.Name;
            CurrentClipDuration = song.Clip != null ? song.Clip.length : 0f;
            song.PlayCount++;
            Playlist.PlayCount++;
            MMPlaylistNewSongStartedEvent.Trigger(Channel);
        }

        public virtual void Play()
        {
            if (PlaylistManagerState.CurrentState == PlaylistManagerStates.Paused && _currentlyPlayingAudioSource != null)
            {
                _currentlyPlayingAudioSource.UnPause();
                ChangePlaylistManagerState(PlaylistManagerStates.Playing);
            }
            else if (PlaylistManagerState.CurrentState != PlaylistManagerStates.Playing) PlayFirstSong();
        }

        public virtual void Pause()
        {
            if (_currentlyPlayingAudioSource != null) _currentlyPlayingAudioSource.Pause();
            ChangePlaylistManagerState(PlaylistManagerStates.Paused);
        }

        public virtual void Stop()
        {
            if (_currentlyPlayingAudioSource != null && MMSoundManager.HasInstance) MMSoundManager.Instance.FreeSound(_currentlyPlayingAudioSource);
            _currentlyPlayingAudioSource = null;
            if (PlaylistManagerState != null) ChangePlaylistManagerState(PlaylistManagerStates.Idle);
        }

        public virtual void ChangePlaylist(MMSMPlaylist newPlaylist)
        {
            Playlist = newPlaylist;
            if (Playlist != null) Playlist.Initialization();
        }

        protected virtual void ChangePlaylistManagerState(PlaylistManagerStates newState)
        {
            if (PlaylistManagerState == null) PlaylistManagerState = new MMStateMachine<PlaylistManagerStates>(gameObject, true);
            PlaylistManagerState.ChangeState(newState);
        }

        protected virtual void OnMMPlaylistChangeEvent(int channel, MMSMPlaylist newPlaylist, bool andPlay)
        {
            if (channel != Channel) return;
            Stop();
            ChangePlaylist(newPlaylist);
            if (andPlay) PlayFirstSong();
        }
    }
}
