/*
 * Runs one fishing attempt at a point. FishingStart hooks the FishingSequenceController's events
 * and the mobile buttons, each new sequence restarts a per-wave countdown, and timer,
 * sequence-start and single-success events are relayed outward through the public Action fields. A
 * TimerEnded event from this handler's own timer counts as failure, while the controller's final
 * success callback counts as success. Both paths unhook the controller events, stop advancing the
 * timer, invoke the matching callback given to FishingStart, and then release listeners in
 * RestartActions. Initialize must run before FishingStart, because it supplies the settings, the
 * timer and the controller.
 */
using MoreMountains.Tools;
using System;
using UnityEngine;

public class FishingHandler : MonoBehaviour, MMEventListener<TimeCounterEvent>
{
    public Action<FishingData> SequenceStarted;
    public Action<float> TimeUpdated;
    public Action<int> SingleSequenceSuccess;
    public Action SequenceCompleted;

    private Action FishingSequenceFailed;
    private Action FishingSequenceSuccess;
    
    private TimerCounter _timerCounter;

    private FishingPointSettingsSO _fishingData;

    private FishingSequenceController _sequenceController;
    
    private SimulateKeyPress[] _fishingMobileButtons;

    public int CurrentWave { get { return _sequenceController.CurrentWave; } }
    public int CurrentSequence { get { return _sequenceController.CurrentSequence; } }

    private float _fishingTimer;

    private bool _isFishing;

    /// <summary>
    /// The countdown advances only from this Update and only while _isFishing is set, so clearing
    /// the flag freezes it.
    /// </summary>
    private void Update()
    {
        if (_isFishing)
        {
            _timerCounter.UpdateTimer();
        }
    }

    public void Initialize (FishingPointSettingsSO settings, SimulateKeyPress[] fishingButtons)
    {
        _fishingData = settings;
        _timerCounter = new TimerCounter();
        _sequenceController = GetComponent<FishingSequenceController>();
        // A null button array becomes empty, so the subscribe and unsubscribe loops need no null
        // checks.
        _fishingMobileButtons = fishingButtons ?? Array.Empty<SimulateKeyPress>();
    }

    public void FishingStart(Action SequenceFailed, Action SequenceSuccess)
    {
        if (_fishingData == null || _sequenceController == null)
        {
            Debug.LogWarning("[FishingHandler] Cannot start fishing because sequence dependencies are missing.", this);
            return;
        }

        // Listening starts with each attempt and stops in RestartActions, so timer events between
        // attempts are not handled.
        this.MMEventStartListening<TimeCounterEvent>();
        FishingSequenceFailed = SequenceFailed;
        FishingSequenceSuccess = SequenceSuccess;
        _sequenceController.SequenceStarted += OnStartNewSequence;
        _sequenceController.SingleSequenceSuccess += OnSingleSequenceSuccess;
        // OnSequenceComplete only halts the countdown and notifies listeners, while
        // OnFishingSuccess ends the whole attempt and unhooks everything.
        _sequenceController.StartSequence(_fishingData, OnSequenceComplete, OnFishingSuccess);

        for (int i = 0; i < _fishingMobileButtons.Length; i++)
        {
            _fishingMobileButtons[i].FishingButtonPressed += FishingButttonPressed;
        }
    }

    private void FishingButttonPressed(ButtonReferenceSO reference)
    {
        _sequenceController.FishingMobileButtonPressed(reference);
    }

    private void StartCountTime()
    {
        _isFishing = true;
        // The countdown length is the current wave's sequenceTime, so CurrentWave must index into
        // the settings' fishingData list.
        _fishingTimer = _fishingData.fishingData[_sequenceController.CurrentWave].sequenceTime;
        _timerCounter.StartCounting(_fishingTimer);
    }

    private void OnCurrentTimeUpdated(float currentTime)
    {
        TimeUpdatedMethod(currentTime);
    }

    private void OnSequenceFailed()
    {
        _sequenceController.SequenceStarted -= OnStartNewSequence;
        _sequenceController.SingleSequenceSuccess -= OnSingleSequenceSuccess;
        _isFishing = false;
        // The controller hears of the failure first, then the callback passed to FishingStart
        // runs, and only afterwards are the buttons and the event listener released.
        _sequenceController.FishingFailed();
        FishingSequenceFailed?.Invoke();
        RestartActions();
    }

    private void OnSequenceComplete()
    {
        _isFishing = false;
        SequenceCompletedMethod();
    }

    private void OnStartNewSequence()
    {
        StartCountTime();
        SequenceStartedMethod();
    }

    private void OnSingleSequenceSuccess()
    {
        SingleSequenceSuccessMethod();
    }

    private void OnFishingSuccess()
    {
        _sequenceController.SequenceStarted -= OnStartNewSequence;
        _sequenceController.SingleSequenceSuccess -= OnSingleSequenceSuccess;
        _isFishing = false;
        FishingSequenceSuccess?.Invoke();
        RestartActions();
    }

    private void RestartActions()
    {
        this.MMEventStopListening<TimeCounterEvent>();
        FishingSequenceFailed = null;
        FishingSequenceSuccess = null;

        for (int i = 0; i < _fishingMobileButtons.Length; i++)
        {
            _fishingMobileButtons[i].FishingButtonPressed -= FishingButttonPressed;
        }
    }

    private void SequenceCompletedMethod()
    {
        SequenceCompleted?.Invoke();
    }

    private void SequenceStartedMethod()
    {
        // Sends the settings entry for the current wave, the same entry whose sequenceTime set the
        // countdown.
        SequenceStarted?.Invoke(_fishingData.fishingData[_sequenceController.CurrentWave]);
    }

    private void SingleSequenceSuccessMethod()
    {
        // CurrentSequence is read from the controller at the moment the event fires.
        SingleSequenceSuccess?.Invoke(CurrentSequence);
    }

    private void TimeUpdatedMethod(float currentTime)
    {
        TimeUpdated?.Invoke(currentTime);
    }

    /// <summary>
    /// Only this handler's own timer counts; other timers, such as FishingManager's two-second end
    /// delay, are ignored.
    /// </summary>
    public void OnMMEvent(TimeCounterEvent eventType)
    {
        if (eventType.EventSender != _timerCounter) return;
        if(eventType.EventType == TimeCounterTypes.TimerUpdated)
        {
            OnCurrentTimeUpdated(eventType.CurrentTime);
        }

        // TimerEnded means the wave's time ran out, and that fails the whole attempt.
        if(eventType.EventType == TimeCounterTypes.TimerEnded)
        {
            OnSequenceFailed();
        }
    }
}
