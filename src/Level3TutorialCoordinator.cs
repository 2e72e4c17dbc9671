/*
 * Shows two one-time tutorials in the Level 3 scene: an intro shortly after the scene becomes
 * active, and an inflation tutorial after an exchange-rate change. Enabling subscribes to rate
 * events, time-of-day events and active-scene changes, then tries the intro at once. Entering
 * Level 3 records the inflation controller's current day, and rate events on or before that day
 * are ignored when configured to. Each tutorial waits for a realtime delay, then is marked shown
 * in PlayerPrefs per user and save before TutorialPanelEvent displays it.
 */
using System.Collections;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Coordinates the two first-visit tutorials of Level 3.
///
/// Design rules:
/// - It belongs to Level 3 only: register it in the Level3 scene, not in the common level canvas.
/// - The welcome waits very little after the level scene is active, so it does not feel like a level delay.
/// - The inflation tutorial waits for a CASH→PesGamer rate change after entering Level 3, avoiding a
///   false message emitted by the inflation controller while it is still bootstrapping.
/// </summary>
public class Level3TutorialCoordinator : MonoBehaviour, MMEventListener<Level3ExchangeRateChangedEvent>, MMEventListener<TimeOfDayEvent>
{
    [Header("Scene Guard")]
    [SerializeField] private bool restrictToLevel3Scene = true;
    /// <summary>
    /// A scene counts as Level 3 when its name contains this token anywhere.
    /// </summary>
    [SerializeField] private string level3SceneNameToken = "Level3";

    [Header("Tutorial IDs")]
    [SerializeField] private string level3IntroTutorialId = "LVL3_Intro";
    [SerializeField] private string level3InflationTutorialId = "LVL3_Inflation";

    [Header("Timing")]
    [SerializeField, Min(0f)] private float sceneEntryDelay = 0.35f;
    [SerializeField, Min(0f)] private float inflationDelay = 0.15f;

    /// <summary>
    /// When true, rate changes on or before the entry day do not trigger the inflation tutorial.
    /// </summary>
    [SerializeField] private bool requireInflationDayAfterEntry = true;

    [Header("Persistence")]
    [SerializeField] private string playerPrefsPrefix = "CashRPG.Level3Tutorial";

    private Coroutine _introRoutine;
    private Coroutine _inflationRoutine;
    /// <summary>
    /// -1 means the entry day is not captured; it is reset to -1 whenever the active scene is not
    /// Level 3.
    /// </summary>
    private int _level3EntryDay = -1;

    private void OnEnable()
    {
        EventRegister.MMEventStartListening<Level3ExchangeRateChangedEvent>(this);
        EventRegister.MMEventStartListening<TimeOfDayEvent>(this);
        SceneManager.activeSceneChanged += HandleActiveSceneChanged;
        // activeSceneChanged fires only on later changes, so this call covers a scene that is
        // already active at enable time.
        TryShowIntroForCurrentScene();
    }

    private void OnDisable()
    {
        EventRegister.MMEventStopListening<Level3ExchangeRateChangedEvent>(this);
        EventRegister.MMEventStopListening<TimeOfDayEvent>(this);
        SceneManager.activeSceneChanged -= HandleActiveSceneChanged;

        if (_introRoutine != null)
        {
            StopCoroutine(_introRoutine);
            _introRoutine = null;
        }

        if (_inflationRoutine != null)
        {
            StopCoroutine(_inflationRoutine);
            _inflationRoutine = null;
        }
    }

    public void OnMMEvent(Level3ExchangeRateChangedEvent eventType)
    {
        if (!IsLevel3Scene()) return;
        if (HasShown(level3InflationTutorialId)) return;

        // For example, if the player entered on day 4, a day-4 event is ignored and a day-5 event
        // schedules the tutorial.
        if (requireInflationDayAfterEntry && eventType.CurrentDay <= GetLevel3EntryDay())
            return;

        // Restarting the routine means several events within the delay lead to a single show,
        // timed from the last event.
        if (_inflationRoutine != null)
            StopCoroutine(_inflationRoutine);

        _inflationRoutine = StartCoroutine(ShowTutorialAfterDelay(level3InflationTutorialId, inflationDelay));
    }

    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        if (!IsLevel3Scene()) return;
        if (eventType.EventType != TimeOfDay.Dawn) return;

        // The entry day is filled only if it is still unset; the controller's day wins, and the
        // event's day is the fallback.
        if (_level3EntryDay < 0)
            _level3EntryDay = GetCurrentInflationDay(eventType.CurrentDay);
    }

    private void HandleActiveSceneChanged(Scene previousScene, Scene nextScene)
    {
        TryShowIntroForCurrentScene();
    }

    private void TryShowIntroForCurrentScene()
    {
        if (!IsLevel3Scene())
        {
            _level3EntryDay = -1;
            return;
        }

        // The entry day is re-captured on every Level 3 activation, even if the intro was already
        // shown, so the inflation check measures from the latest entry.
        CaptureLevel3EntryDay();

        if (HasShown(level3IntroTutorialId)) return;

        if (_introRoutine != null)
            StopCoroutine(_introRoutine);

        _introRoutine = StartCoroutine(ShowTutorialAfterDelay(level3IntroTutorialId, sceneEntryDelay));
    }

    private IEnumerator ShowTutorialAfterDelay(string tutorialId, float delay)
    {
        // Realtime waiting is not stalled by timeScale 0; a zero delay still waits one frame.
        if (delay > 0f)
            yield return new WaitForSecondsRealtime(delay);
        else
            yield return null;

        // The scene and the flags are checked again because either may have changed during the
        // wait.
        if (!IsLevel3Scene()) yield break;
        if (HasShown(tutorialId)) yield break;

        // Marked before showing, so it counts as shown even if the panel cannot display it.
        MarkShown(tutorialId);
        TutorialPanelEvent.Show(tutorialId);
    }

    private bool IsLevel3Scene()
    {
        if (!restrictToLevel3Scene) return true;

        string activeSceneName = SceneManager.GetActiveScene().name;
        return !string.IsNullOrEmpty(activeSceneName)
            && !string.IsNullOrEmpty(level3SceneNameToken)
            && activeSceneName.Contains(level3SceneNameToken);
    }

    private void CaptureLevel3EntryDay()
    {
        // With no inflation controller the day becomes 0, so any rate event on day 1 or later
        // passes the check.
        _level3EntryDay = GetCurrentInflationDay(0);
    }

    private int GetCurrentInflationDay(int fallbackDay)
    {
        if (Level3InflationController.Instance != null)
            return Level3InflationController.Instance.CurrentDay;

        return fallbackDay;
    }

    private int GetLevel3EntryDay()
    {
        // Lazy capture covers a rate event that arrives before any entry day was recorded.
        if (_level3EntryDay < 0)
            CaptureLevel3EntryDay();

        return _level3EntryDay;
    }

    private bool HasShown(string tutorialId)
    {
        // Only a stored value of exactly 1 counts as shown.
        return PlayerPrefs.GetInt(GetPrefsKey(tutorialId), 0) == 1;
    }

    private void MarkShown(string tutorialId)
    {
        PlayerPrefs.SetInt(GetPrefsKey(tutorialId), 1);
        PlayerPrefs.Save();
    }

    [ContextMenu("Reset Level 3 Tutorial Flags For Current Save")]
    public void ResetTutorialFlagsForCurrentSave()
    {
        // Only the keys for the current user and save are removed; other saves keep their flags.
        PlayerPrefs.DeleteKey(GetPrefsKey(level3IntroTutorialId));
        PlayerPrefs.DeleteKey(GetPrefsKey(level3InflationTutorialId));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Builds prefix.user.save.id, for example
    /// "CashRPG.Level3Tutorial.&lt;user&gt;.&lt;save&gt;.LVL3_Intro". Each part falls back to its
    /// PlayerPrefs value, then to "unknown". Changing the prefix makes every stored flag unread.
    /// </summary>
    private string GetPrefsKey(string tutorialId)
    {
        string userKey = !string.IsNullOrEmpty(ManagerLogin.UserEmail)
            ? ManagerLogin.UserEmail
            : PlayerPrefs.GetString("UserEmail", "unknown");

        string saveKey = !string.IsNullOrEmpty(GameDataSaveLoaderController.SaveId)
            ? GameDataSaveLoaderController.SaveId
            : PlayerPrefs.GetString("saveId", "unknown");

        return playerPrefsPrefix + "." + userKey + "." + saveKey + "." + tutorialId;
    }
}
