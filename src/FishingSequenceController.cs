using System;
using System.Collections;
using GallaTix.GarsaTo.Controls;
using UnityEngine;

/// <summary>
/// Plays a fishing point's waves: each wave is a row of buttons pressed in order, from the keyboard
/// or the mobile buttons; wrong buttons are ignored. FishingHandler times each wave and calls
/// FishingFailed when its time runs out.
/// </summary>
public class FishingSequenceController : MonoBehaviour
{
    public event Action SequenceStarted;
    public event Action SingleSequenceSuccess;

    [Header("Settings")]
    [Tooltip("Seconds the completed-wave message shows before the next wave starts.")]
    [SerializeField] private float delayBetweenWaves = 1f;

    private FishingPointSettingsSO _settings;
    private Action _onSequenceCompleted;
    private Action _onFishingSuccess;
    private bool _acceptingInput;

    public int CurrentWave { get; private set; }
    /// <summary>
    /// Index of the next button of the wave; during SingleSequenceSuccess, the one just pressed.
    /// </summary>
    public int CurrentSequence { get; private set; }

    private FishingData CurrentData => _settings.fishingData[CurrentWave];
    private ButtonReferenceSO ExpectedButton => CurrentData.sequence[CurrentSequence];

    /// <summary>
    /// onSequenceCompleted runs after each wave but the last, onFishingSuccess after the last.
    /// </summary>
    public void StartSequence(FishingPointSettingsSO settings, Action onSequenceCompleted, Action onFishingSuccess)
    {
        StopAllCoroutines();
        _settings = settings;
        _onSequenceCompleted = onSequenceCompleted;
        _onFishingSuccess = onFishingSuccess;
        StartWave(0);
    }

    public void FishingFailed()
    {
        StopAllCoroutines();
        _acceptingInput = false;
        CurrentWave = 0;
        CurrentSequence = 0;
    }

    public void FishingMobileButtonPressed(ButtonReferenceSO button)
    {
        if (_acceptingInput && button != null && button == ExpectedButton)
            ButtonPressed();
    }

    private void Update()
    {
        if (_acceptingInput && ExpectedButton != null
            && FuryInput.WasPressed(FuryInputAction.FishingSequence, ExpectedButton.buttonKeyCode))
            ButtonPressed();
    }

    private void StartWave(int wave)
    {
        CurrentWave = wave;
        CurrentSequence = 0;
        // A wave without buttons cannot be played and ends when its time runs out.
        _acceptingInput = CurrentData.sequence != null && CurrentData.sequence.Length > 0;
        SequenceStarted?.Invoke();
    }

    private void ButtonPressed()
    {
        SingleSequenceSuccess?.Invoke();
        CurrentSequence++;
        if (CurrentSequence < CurrentData.sequence.Length)
            return;

        _acceptingInput = false;
        if (CurrentWave + 1 < _settings.fishingData.Length)
        {
            _onSequenceCompleted?.Invoke();
            StartCoroutine(StartNextWave());
        }
        else
        {
            _onFishingSuccess?.Invoke();
        }
    }

    private IEnumerator StartNextWave()
    {
        yield return new WaitForSeconds(delayBetweenWaves);
        StartWave(CurrentWave + 1);
    }
}
