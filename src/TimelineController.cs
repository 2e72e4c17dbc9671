/*
 * Plays a PlayableDirector timeline as a one-time cinematic and restores gameplay afterwards.
 * PlayTimeline either skips (while this scene is loading through world travel, or when already
 * watched) or binds the director callbacks, plays, and starts a coroutine that ends playback near
 * the end of the duration. The stopped callback and that coroutine both lead to CompletePlayback,
 * which unbinds, turns off the virtual cameras bound in the timeline, restores HUD, input and
 * characters, records the cinematic as watched and raises OnFinished. The skip path does the same
 * cleanup without recording anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Playables;

public class TimelineController : MonoBehaviour
{
    /// <summary>
    /// Playback counts as complete once the furthest time seen is within 0.15 s of the duration;
    /// for a 10 s timeline, at 9.85 s.
    /// </summary>
    private const double CompletionToleranceSeconds = 0.15d;
    [SerializeField] private IntroVideosDataSO introVideosData;
    [SerializeField] private VideoReferenceSO videoReferenceSO;
    [SerializeField] private PlayableDirector director;
    [SerializeField] private int gender;
    [SerializeField] private bool playsAtBeginning;
    [SerializeField] private bool checkVideoIsViewed = true;

    /// <summary>
    /// Set only once the director is actually playing, so only real plays get recorded as watched.
    /// </summary>
    private bool _shouldMarkWatchedOnStop;
    private bool _cachedBoundTimelineCameras;
    private bool _isPlaying;
    private Coroutine _completionWatchCoroutine;
    private readonly List<GameObject> _boundTimelineCameraObjects = new List<GameObject>();

    public event Action OnFinished;

    public bool IsPlaying => _isPlaying;
    public PlayableDirector Director => director;

    private void OnEnable()
    {
        if (playsAtBeginning)
        {
            PlayTimeline();
        }
    }

    private void OnDisable()
    {
        StopCompletionWatch();
        UnbindDirectorCallbacks();
        _isPlaying = false;
        // Disabling ends playback without recording it as watched or raising OnFinished.
        _shouldMarkWatchedOnStop = false;
    }

    public void PlayTimeline()
    {
        if (director == null)
        {
            Debug.LogWarning($"{nameof(TimelineController)} on {name} is missing its {nameof(director)} reference.", this);
            return;
        }

        if (_isPlaying || director.state == PlayState.Playing)
        {
            return;
        }

        if (ShouldSkipPlayback(out var skipReason))
        {
            SkipPlayback(skipReason);
            return;
        }

        BindDirectorCallbacks();
        director.Play();

        // Covers a director that is already Playing after Play(); otherwise OnPlayablePlayed sets
        // these flags when the played event fires.
        if (!_isPlaying && director.state == PlayState.Playing)
        {
            _isPlaying = true;
            _shouldMarkWatchedOnStop = true;
        }

        StartCompletionWatch();
    }

    private bool ShouldSkipPlayback(out string reason)
    {
        // Checked first, so a travel load skips the timeline even when it has never been watched.
        if (WorldTravelRuntime.IsTravelLoadActiveForScene(gameObject.scene.name))
        {
            reason = "the scene is being entered through world travel";
            return true;
        }

        if (checkVideoIsViewed && IsAlreadyWatched())
        {
            reason = "it has already been watched";
            return true;
        }

        reason = null;
        return false;
    }

    private bool IsAlreadyWatched()
    {
        if (videoReferenceSO == null)
        {
            return false;
        }

        // Either record counts as watched: the intro-videos asset, or the shared watch store keyed
        // by ResolveCinematicId.
        if (introVideosData != null && introVideosData.GetVideoWatched(videoReferenceSO))
        {
            return true;
        }

        return CinematicWatchStateStore.IsWatched(ResolveCinematicId());
    }

    private void MarkWatched()
    {
        if (videoReferenceSO == null)
        {
            return;
        }

        if (introVideosData != null)
        {
            introVideosData.SetVideoWatched(videoReferenceSO, true);
        }

        // The shared store is written only when checkVideoIsViewed is on, while the intro-videos
        // asset is updated regardless.
        if (checkVideoIsViewed)
        {
            CinematicWatchStateStore.MarkWatched(ResolveCinematicId());
        }
    }

    public void MarkWatchedAfterExternalPlayback()
    {
        MarkWatched();
    }

    private string ResolveCinematicId()
    {
        // Uses videoName, or the asset name when that is blank; both callers have already checked
        // videoReferenceSO for null.
        if (!string.IsNullOrWhiteSpace(videoReferenceSO.videoName))
        {
            return videoReferenceSO.videoName;
        }

        return videoReferenceSO.name;
    }

    private void SkipPlayback(string reason)
    {
        StopCompletionWatch();
        _isPlaying = false;
        _shouldMarkWatchedOnStop = false;
        DisableBoundTimelineCameras();
        RestoreGameplayState();

        // Listeners are notified even though nothing played, so anything waiting on the cinematic
        // can continue.
        OnFinished?.Invoke();
    }

    public int TimelineGender()
    {
        return gender;
    }

    private void OnPlayablePlayed(PlayableDirector director)
    {
        _isPlaying = true;
        _shouldMarkWatchedOnStop = true;
        // Unsubscribes itself, so it runs once per bind.
        director.played -= OnPlayablePlayed;
    }

    private void OnPlayableStopped(PlayableDirector director)
    {
        StopCompletionWatch();
        CompletePlayback();
    }

    private void StartCompletionWatch()
    {
        StopCompletionWatch();
        _completionWatchCoroutine = StartCoroutine(WatchForPlaybackCompletion());
    }

    private IEnumerator WatchForPlaybackCompletion()
    {
        // Waits one frame so the director has started advancing before its time is read.
        yield return null;

        double furthestObservedTime = 0d;

        while (_isPlaying && director != null)
        {
            var duration = director.duration;
            // Keeping the maximum lets completion still trigger if the time jumps back, such as a
            // wrap on a looping timeline.
            furthestObservedTime = Math.Max(furthestObservedTime, director.time);

            if (!double.IsNaN(duration) && !double.IsInfinity(duration) && duration > 0 && furthestObservedTime >= duration - CompletionToleranceSeconds)
            {
                if (director.state == PlayState.Playing)
                {
                    // Cleared before Stop so that, if Stop raises stopped and OnPlayableStopped
                    // calls StopCompletionWatch, this running coroutine is not stopped from inside
                    // itself; the _isPlaying check below then keeps CompletePlayback from running
                    // twice.
                    _completionWatchCoroutine = null;
                    director.Stop();
                }

                if (_isPlaying)
                {
                    CompletePlayback();
                }

                yield break;
            }

            yield return null;
        }

        _completionWatchCoroutine = null;
    }

    private void StopCompletionWatch()
    {
        if (_completionWatchCoroutine == null)
        {
            return;
        }

        StopCoroutine(_completionWatchCoroutine);
        _completionWatchCoroutine = null;
    }

    private void CompletePlayback()
    {
        _isPlaying = false;
        UnbindDirectorCallbacks();
        DisableBoundTimelineCameras();
        RestoreGameplayState();

        if (_shouldMarkWatchedOnStop)
        {
            MarkWatched();
            _shouldMarkWatchedOnStop = false;
        }

        OnFinished?.Invoke();
    }

    private void BindDirectorCallbacks()
    {
        // Removing before adding keeps a single subscription when PlayTimeline runs more than
        // once.
        director.played -= OnPlayablePlayed;
        director.stopped -= OnPlayableStopped;
        director.played += OnPlayablePlayed;
        director.stopped += OnPlayableStopped;
    }

    private void UnbindDirectorCallbacks()
    {
        if (director == null)
        {
            return;
        }

        director.played -= OnPlayablePlayed;
        director.stopped -= OnPlayableStopped;
    }

    private void DisableBoundTimelineCameras()
    {
        CacheBoundTimelineCameras();

        foreach (var boundCamera in _boundTimelineCameraObjects)
        {
            if (boundCamera != null)
            {
                boundCamera.SetActive(false);
            }
        }
    }

    private void CacheBoundTimelineCameras()
    {
        // The camera list is built once per component and reused on later completions.
        if (_cachedBoundTimelineCameras || director == null || director.playableAsset == null)
        {
            return;
        }

        foreach (var output in director.playableAsset.outputs)
        {
            // Bindings are looked up per track and may be a GameObject or a component, which
            // ResolveGameObject turns into a GameObject.
            var boundObject = director.GetGenericBinding(output.sourceObject);
            var boundGameObject = ResolveGameObject(boundObject);
            if (boundGameObject == null || !IsCinemachineVirtualCamera(boundGameObject))
            {
                continue;
            }

            if (!_boundTimelineCameraObjects.Contains(boundGameObject))
            {
                _boundTimelineCameraObjects.Add(boundGameObject);
            }
        }

        _cachedBoundTimelineCameras = true;
    }

    private static void RestoreHudVisibility()
    {
        if (!MMSingleton<GUIManagerExtended>.HasInstance)
        {
            return;
        }

        MMSingleton<GUIManagerExtended>.Instance.RestoreHUDVisibility();
    }

    private static void RestoreGameplayState()
    {
        RestoreHudVisibility();

        if (DialogueManager.instance != null)
        {
            // Input controllers, inactive ones included, are re-enabled only when a Dialogue
            // System manager exists.
            var playerInput = UnityEngine.Object.FindObjectsOfType<GameplayInputController>(true);
            foreach (var controller in playerInput)
            {
                if (controller != null)
                {
                    controller.EnableInput();
                }
            }
        }

        MMGameEvent.Trigger("CloseCinematic");

        if (MMSingleton<LevelManager>.HasInstance)
        {
            LevelManager.Instance.UnFreezeCharacters();
        }
    }

    private static GameObject ResolveGameObject(UnityEngine.Object boundObject)
    {
        if (boundObject is GameObject gameObject)
        {
            return gameObject;
        }

        if (boundObject is Component component)
        {
            return component.gameObject;
        }

        return null;
    }

    private static bool IsCinemachineVirtualCamera(GameObject candidate)
    {
        // Matching by type name finds either Cinemachine camera type without referencing its
        // types.
        return candidate.GetComponents<Component>().Any(component =>
            component != null && (component.GetType().Name == "CinemachineVirtualCamera" || component.GetType().Name == "CinemachineCamera"));
    }
}
