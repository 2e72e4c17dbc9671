/*
 * Runs the bed's sleep sequence and keeps game saves to one at a time. Sleeping freezes the first
 * player and plays the feedback. It then advances game time, saves, revives and unfreezes the
 * player, and blocks reuse until a counter runs out. Save requests arrive through the static
 * SetAutoSave and SetImmediateSave delegates or TryRequestImmediateSave, and each marks a save as
 * in flight. Requests that arrive during a save are stored as static pending flags.
 * OnGameSavedInCloud clears the busy flags and replays a pending immediate save before any pending
 * autosave.
 */
using System;
using System.Collections;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers;
using UnityEngine;
using UnityEngine.Serialization;

public class BedController : MonoBehaviour
{
    /// <summary>
    /// Static, so any caller can request a save without a reference; every enabled instance
    /// subscribes in OnEnable and unsubscribes when disabled or destroyed.
    /// </summary>
    public static System.Action SetAutoSave;
    public static System.Action SetImmediateSave;

    /// <summary>
    /// Set to the most recently enabled instance; TryRequestImmediateSave routes through it, and
    /// the instance that clears it also resets the shared save flags.
    /// </summary>
    private static BedController _activeInstance;

    [Header("References")]
    [SerializeField] private TimeOfDayHandler timeOfDayHandler;
    [SerializeField] private SaveSystemMethods saveSystemMethods;
    [SerializeField] private MMF_Player feedback;
    [SerializeField] private SaveSlotSelectorSO slotSelectorSO;

    [Header("Sleep Settings")]
    [Tooltip("Game hours to pass when the player sleeps.")]
    [SerializeField] private float passTimeInBed = 12f;

    [Header("Autosave Coalescing")]
    [Tooltip("How long gameplay autosave requests wait before saving; repeated requests in this window coalesce into one save.")]
    [SerializeField] private float autosaveCooldown = 1f;
    [Tooltip("Mobile startup delay before autosaves are allowed to run after this object is enabled.")]
    [FormerlySerializedAs("androidAutosaveStartupDelay")]
    [SerializeField] private float mobileAutosaveStartupDelay = 8f;
    [Tooltip("Extra realtime delay between autosave stages on mobile builds.")]
    [FormerlySerializedAs("androidAutosaveStageDelay")]
    [SerializeField] private float mobileAutosaveStageDelay = 0.15f;
    [Tooltip("When enabled, mobile autosaves wait until scene loading and startup video playback are idle.")]
    [FormerlySerializedAs("deferAndroidAutosaveDuringStartupWork")]
    [SerializeField] private bool deferMobileAutosaveDuringStartupWork = true;

    private Character _character;
    private bool canUse = true;
    private float passTime;
    /// <summary>
    /// Used as minutes per game hour: the default 12 hours becomes 12 * 60 = 720 minutes passed to
    /// AdvanceGameMinutes.
    /// </summary>
    private const float RealTimePerGameHour = 60f;
    /// <summary>
    /// Amount of fixedDeltaTime that PassTimeCounter must accumulate before the bed can be used
    /// again.
    /// </summary>
    private const float RealTimeToPassInBed = 240f;

    /// <summary>
    /// Static, so the pending and in-flight flags are shared by all instances; a save counts as
    /// busy when either _isSaveInFlight or GameDataSaveLoaderController.IsSaving is set.
    /// </summary>
    private static bool _pendingAutosave;
    private static bool _pendingImmediateSave;
    private static bool _isSaveInFlight;
    /// <summary>
    /// Multicast callbacks: += lets several queued immediate requests all receive the result of the
    /// one save that replays them.
    /// </summary>
    private Action<bool> _activeImmediateSaveCompletion;
    private Action<bool> _pendingImmediateSaveCompletion;
    private Action _pendingImmediateSaveStarted;
    private Coroutine _autosaveCoroutine;
    private float _enabledRealtime;

    /// <summary>
    /// Returns false without saving when no instance is active and enabled; true means the save was
    /// started or queued, and the outcome arrives later through onComplete.
    /// </summary>
    public static bool TryRequestImmediateSave(Action<bool> onComplete, Action onStarted = null)
    {
        if (_activeInstance == null || !_activeInstance.isActiveAndEnabled)
        {
            return false;
        }

        _activeInstance.SaveImmediately(onComplete, onStarted);
        return true;
    }

    private void OnEnable()
    {
        if (_activeInstance != null && _activeInstance != this)
        {
            Debug.LogWarning(
                $"Replacing active BedController '{_activeInstance.name}' with '{name}'.",
                this);
        }

        _activeInstance = this;
        canUse = true;
        passTime = 0f;
        _enabledRealtime = Time.realtimeSinceStartup;
        SetAutoSave += AutoSave;
        SetImmediateSave += SaveImmediately;
        GameDataSaveLoaderController.OnGameSavedInCloud += OnGameSavedInCloud;
    }

    private void OnDisable()
    {
        if (_activeInstance == this)
        {
            _activeInstance = null;
            // Without this reset, a save cut off by disabling would leave IsSaving true, because
            // the completion handler is unsubscribed below, and every later request would be
            // queued.
            ResetSharedSaveState();
        }

        // Cancels the waiting autosave, any deferred cloud upload and PassTimeCounter; OnEnable
        // sets canUse back to true.
        StopAllCoroutines();
        _autosaveCoroutine = null;
        SetAutoSave -= AutoSave;
        SetImmediateSave -= SaveImmediately;
        GameDataSaveLoaderController.OnGameSavedInCloud -= OnGameSavedInCloud;
        _activeImmediateSaveCompletion = null;
        _pendingImmediateSaveCompletion = null;
        _pendingImmediateSaveStarted = null;

        if (feedback != null)
        {
            // Drops the ExecuteSleepActions listener so a feedback that finishes later cannot run
            // sleep actions on a disabled bed.
            feedback.Events.OnComplete.RemoveAllListeners();
        }
    }

    private void OnDestroy()
    {
        if (_activeInstance == this)
        {
            _activeInstance = null;
            ResetSharedSaveState();
        }

        SetAutoSave -= AutoSave;
        SetImmediateSave -= SaveImmediately;
        GameDataSaveLoaderController.OnGameSavedInCloud -= OnGameSavedInCloud;
        _activeImmediateSaveCompletion = null;
        _pendingImmediateSaveCompletion = null;
        _pendingImmediateSaveStarted = null;
        _autosaveCoroutine = null;
    }

    private static void ResetSharedSaveState()
    {
        GameDataSaveLoaderController.IsSaving = false;
        _isSaveInFlight = false;
        _pendingAutosave = false;
        _pendingImmediateSave = false;
    }

    public void SetSleep()
    {
        // canUse stays false until PassTimeCounter finishes, so repeated interactions during sleep
        // are ignored.
        if (!canUse) return;
        canUse = false;
        if (_character == null && LevelManager.Instance != null && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0)
        {
            _character = LevelManager.Instance.Players[0];
        }
        if (_character != null)
        {
            _character.Freeze();
        }
        if (feedback != null)
        {
            feedback.PlayFeedbacks();
            // Clearing the listeners first ensures ExecuteSleepActions is attached exactly once
            // per sleep.
            feedback.Events.OnComplete.RemoveAllListeners();
            feedback.Events.OnComplete.AddListener(ExecuteSleepActions);
        }
        else
        {
            ExecuteSleepActions();
        }
    }
    public void AutoSave()
    {
        // While busy, only a flag is set; OnGameSavedInCloud calls AutoSave again after the
        // current save completes.
        if (_isSaveInFlight || GameDataSaveLoaderController.IsSaving)
        {
            _pendingAutosave = true;
            return;
        }

        _pendingAutosave = false;
        // Restarting the coroutine resets the cooldown, so calls 0.4 s apart with a 1 s cooldown
        // produce one save about 1 s after the last call.
        if (_autosaveCoroutine != null)
        {
            base.StopCoroutine(_autosaveCoroutine);
        }

        _autosaveCoroutine = base.StartCoroutine(CoalescedAutoSave());
    }

    public void SaveImmediately()
    {
        SaveImmediately(null, null);
    }

    private void SaveImmediately(Action<bool> onComplete, Action onStarted)
    {
        // A waiting autosave is cancelled, and a pending one is dropped, because this save
        // supersedes it.
        if (_autosaveCoroutine != null)
        {
            StopCoroutine(_autosaveCoroutine);
            _autosaveCoroutine = null;
        }

        _pendingAutosave = false;

        if (_isSaveInFlight || GameDataSaveLoaderController.IsSaving)
        {
            _pendingImmediateSave = true;
            // Queued callbacks accumulate and are handed over together when the pending save is
            // replayed.
            _pendingImmediateSaveCompletion += onComplete;
            _pendingImmediateSaveStarted += onStarted;
            return;
        }

        // Completion fires from OnGameSavedInCloud, not on return, since the cloud step finishes
        // asynchronously.
        _activeImmediateSaveCompletion += onComplete;
        onStarted?.Invoke();
        if (slotSelectorSO != null)
        {
            try { SaveSystem.SaveToSlotImmediate(slotSelectorSO.slotSelected); }
            catch (Exception e) { Debug.LogException(e, this); GameDataSaveLoaderController.OnGameSavedInCloud?.Invoke(false); return; }
        }

        try { SaveGame(); }
        catch (Exception e) { Debug.LogException(e, this); GameDataSaveLoaderController.OnGameSavedInCloud?.Invoke(false); }
    }

    private IEnumerator CoalescedAutoSave()
    {
        if (autosaveCooldown > 0f)
        {
            yield return new WaitForSecondsRealtime(autosaveCooldown);
        }

        // Checked again after the wait because a save may have started during the cooldown; the
        // flag defers this one until that save completes.
        if (_isSaveInFlight || GameDataSaveLoaderController.IsSaving)
        {
            _pendingAutosave = true;
            _autosaveCoroutine = null;
            yield break;
        }

        yield return WaitForAutosaveSafeWindow();

        if (slotSelectorSO != null)
        {
            saveSystemMethods.SaveSlot(slotSelectorSO.slotSelected);
            yield return WaitBetweenAutosaveStages();
        }

        // The cloud upload is started a frame later instead of in the same frame as the local
        // save.
        SaveGame(deferCloudUploadForMobile: true);

        _autosaveCoroutine = null;
    }

    private IEnumerator WaitForAutosaveSafeWindow()
    {
        yield break;
    }

    private IEnumerator WaitBetweenAutosaveStages()
    {
        yield return null;
    }

    private void ExecuteSleepActions()
    {
        if (feedback != null)
        {
            feedback.Events.OnComplete.RemoveAllListeners();
        }

        // Game time advances before saving, so the saved state already reflects the post-sleep
        // time.
        timeOfDayHandler.AdvanceGameMinutes(passTimeInBed * RealTimePerGameHour);

        if (slotSelectorSO != null)
        {
            saveSystemMethods.SaveSlot(slotSelectorSO.slotSelected);
        }

        SaveGame();

        if (_character != null)
        {
            _character.CharacterHealth.Revive();
            _character.UnFreeze();
        }

        passTime = 0f;
        StartCoroutine(PassTimeCounter());
    }

    private void SaveGame(bool deferCloudUploadForMobile = false)
    {
        // A save requested while busy is turned into a pending autosave, which runs after the
        // current save completes.
        if (_isSaveInFlight || GameDataSaveLoaderController.IsSaving)
        {
            _pendingAutosave = true;
            return;
        }

        // Both busy flags stay set until OnGameSavedInCloud or ResetSharedSaveState clears them.
        GameDataSaveLoaderController.IsSaving = true;
        _isSaveInFlight = true;
        if (slotSelectorSO != null)
        {
            slotSelectorSO.gameSaved = true;
        }

        MMSaveLoadManagerMethodJson.BeginBatch();
        // The try/finally ensures EndBatch runs even if a "Save" event listener throws.
        try
        {
            MMGameEvent.Trigger("Save");
        }
        finally
        {
            MMSaveLoadManagerMethodJson.EndBatch();
        }

        StorageIconsController.SetStorageIcons?.Invoke(StorageIcons.LocalIcon);
        if (deferCloudUploadForMobile)
        {
            StartCoroutine(InvokeCloudSaveAfterMobileDelay());
            return;
        }

        RequestCloudSave();
    }

    private IEnumerator InvokeCloudSaveAfterMobileDelay()
    {
        yield return WaitBetweenAutosaveStages();
        RequestCloudSave();
    }

    private void RequestCloudSave()
    {
        if (GameDataSaveLoaderController.SaveGameInCloud == null)
        {
            // Failure is reported immediately so the busy flags clear and waiting callbacks are
            // not left hanging.
            Debug.LogError("Cloud save was requested, but no GameDataSaveLoaderController is registered.", this);
            GameDataSaveLoaderController.OnGameSavedInCloud?.Invoke(false);
            return;
        }

        GameDataSaveLoaderController.SaveGameInCloud();
    }

    private void OnGameSavedInCloud(bool success)
    {
        // The callback is detached and the flags are cleared before it is invoked, so the callback
        // can start a new save.
        Action<bool> onComplete = _activeImmediateSaveCompletion;
        _activeImmediateSaveCompletion = null;
        GameDataSaveLoaderController.IsSaving = false;
        _isSaveInFlight = false;
        onComplete?.Invoke(success);

        // A pending immediate save takes priority, and because SaveImmediately clears
        // _pendingAutosave, any queued autosave is dropped.
        if (_pendingImmediateSave)
        {
            Action<bool> pendingCompletion = _pendingImmediateSaveCompletion;
            Action pendingStarted = _pendingImmediateSaveStarted;
            _pendingImmediateSave = false;
            _pendingImmediateSaveCompletion = null;
            _pendingImmediateSaveStarted = null;
            SaveImmediately(pendingCompletion, pendingStarted);
        }
        else if (_pendingAutosave)
        {
            _pendingAutosave = false;
            AutoSave();
        }
    }

    private IEnumerator PassTimeCounter()
    {
        // Adds fixedDeltaTime once per physics step, so the wait follows scaled game time and
        // halts while timeScale is zero.
        while (passTime<RealTimeToPassInBed)
        {
            passTime += Time.fixedDeltaTime;
            yield return new WaitForFixedUpdate();
        }
        canUse = true;
    }
}
