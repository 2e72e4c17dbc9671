/*
 * Plays the intro music feedback as a backup when the playlist has not reached the expected song
 * shortly after a level starts. Each LevelStart event starts one coroutine and stores it in
 * _fallbackCoroutine, stopping any earlier one first, so at most one check is pending. Disabling
 * the component stops that check and unsubscribes. The coroutine waits a real-time delay and can
 * also wait for additive scene loading, up to a timeout plus a few settlement frames. It then logs
 * the sound manager and playlist state, unmutes the master channel if it was off, and plays the
 * feedback only when CurrentSongIndex differs from expectedSongIndex.
 */
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using System.Collections;
using UnityEngine;

/// <summary>
/// Fallback for the intro song feedback on scene (re)load.
///
/// Listens to LevelStart, waits a configurable delay (and optionally for
/// additive scene loading to settle), checks whether the playlist already
/// picked the intro song, and if not, triggers the feedback as a fallback.
/// </summary>
public class IntroSongFallback : MonoBehaviour,
                                 MMEventListener<TopDownEngineEvent>
{
    /// <summary>
    /// Compared against the playlist manager's CurrentSongIndex after the waits; any other value
    /// triggers the feedback.
    /// </summary>
    [Tooltip("The song index the intro feedback is expected to play")]
    [SerializeField]
    private int expectedSongIndex = 3;

    /// <summary>
    /// Awaited with WaitForSecondsRealtime, so it still runs out while Time.timeScale is zero.
    /// </summary>
    [Tooltip("Seconds to wait after LevelStart before checking")]
    [SerializeField]
    private float fallbackDelay = 1f;

    [Tooltip("The feedback that plays the intro song (e.g. MMFeedbackPlayIntro)")]
    [SerializeField]
    private MMF_Player introMusicFeedback;

    [Tooltip("The playlist manager to check")]
    [SerializeField]
    private MMSMPlaylistManagerExtended playlistManager;

    [Tooltip("Wait for dev/art additive scene loading to finish before starting the intro music.")]
    [SerializeField]
    private bool waitForAdditiveSceneLoad = true;

    /// <summary>
    /// Counted in unscaled time; once it runs out the check goes ahead even if a loader still
    /// reports work in progress.
    /// </summary>
    [Tooltip("Maximum seconds to wait for additive loading before falling back to the music check anyway.")]
    [SerializeField]
    private float additiveLoadTimeout = 12f;

    [Tooltip("Extra frames to wait after additive loading finishes so newly loaded objects can complete Start/OnEnable work.")]
    [SerializeField]
    private int postLoadSettlementFrames = 2;

    private Coroutine _fallbackCoroutine;

    private void OnEnable()
    {
        this.MMEventStartListening<TopDownEngineEvent>();
    }

    private void OnDisable()
    {
        // Stopping here keeps a pending check from firing after the component is turned off, and
        // clearing the handle lets the next LevelStart start cleanly.
        if (_fallbackCoroutine != null)
        {
            StopCoroutine(_fallbackCoroutine);
            _fallbackCoroutine = null;
        }
        this.MMEventStopListening<TopDownEngineEvent>();
    }

    public void OnMMEvent(TopDownEngineEvent eventType)
    {
        if (eventType.EventType == TopDownEngineEventTypes.LevelStart)
        {
            // A repeated LevelStart cancels the earlier wait, so the delay restarts from the
            // latest level start and two checks never overlap.
            if (_fallbackCoroutine != null)
            {
                StopCoroutine(_fallbackCoroutine);
            }
            _fallbackCoroutine = StartCoroutine(CheckAndPlayFallback());
        }
    }

    private IEnumerator CheckAndPlayFallback()
    {
        yield return new WaitForSecondsRealtime(fallbackDelay);

        if (waitForAdditiveSceneLoad)
        {
            yield return WaitForAdditiveSceneLoadingToSettle();
        }

        // Checked only after the waits, so references assigned during the delay are still used;
        // the handle is cleared on this exit path as on the normal one.
        if (playlistManager == null || introMusicFeedback == null)
        {
            Debug.LogWarning($"[IntroSongFallback] Missing references — playlistManager={playlistManager}, feedback={introMusicFeedback}");
            _fallbackCoroutine = null;
            yield break;
        }

        // Both flags stay false when there is no sound manager or settings asset, which skips the
        // unmute branch; musicMuted is only logged.
        bool masterMuted = MMSoundManager.Instance != null
                        && MMSoundManager.Instance.settingsSo != null
                        && !MMSoundManager.Instance.settingsSo.Settings.MasterOn;

        bool musicMuted = MMSoundManager.Instance != null
                       && MMSoundManager.Instance.settingsSo != null
                       && !MMSoundManager.Instance.settingsSo.Settings.MusicOn;

        MMSMPlaylistManager.PlaylistManagerStates? state = playlistManager.PlaylistManagerState?.CurrentState;
        Debug.Log($"[IntroSongFallback] Check: CurrentSongIndex={playlistManager.CurrentSongIndex}, " +
                  $"expectedSongIndex={expectedSongIndex}, state={state}, " +
                  $"masterMuted={masterMuted}, musicMuted={musicMuted}, " +
                  $"playlistEnabled={playlistManager.enabled}");

        // Only the master channel is unmuted here; a muted music channel is left as it is.
        if (masterMuted)
        {
            Debug.Log("[IntroSongFallback] Master is muted — forcing unmute via MMSoundManager.Instance.");
            MMSoundManager.Instance.UnmuteMaster();
        }

        // The feedback plays whatever the playlist state is. With expectedSongIndex 3 and
        // CurrentSongIndex 0 it plays; with CurrentSongIndex 3 it does not.
        if (playlistManager.CurrentSongIndex != expectedSongIndex)
        {
            Debug.Log($"[IntroSongFallback] Song {expectedSongIndex} not playing. Triggering fallback.");
            introMusicFeedback.PlayFeedbacks();
        }

        _fallbackCoroutine = null;
    }

    private IEnumerator WaitForAdditiveSceneLoadingToSettle()
    {
        float elapsed = 0f;

        // Polls once per frame while either loader reports work. elapsed grows by unscaled frame
        // time, so with the default 12 s timeout the wait ends after about 12 s of real time even
        // while the game is paused.
        while ((AdditiveSceneManager.IsAnySceneLoading || MMAdditiveSceneLoadingManager.LoadingInProgress)
            && elapsed < additiveLoadTimeout)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        // Negative settings are clamped to zero frames.
        int framesToWait = Mathf.Max(0, postLoadSettlementFrames);
        for (int i = 0; i < framesToWait; i++)
        {
            yield return null;
        }
    }
}
