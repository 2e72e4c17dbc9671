/*
 * Picks the timeline whose gender matches the selected character gender and plays it, passing that
 * controller's OnFinished on as its own. With playOnlyOnce, a second call raises OnFinished at
 * once without playing, until ResetPlaybackGate reopens the gate.
 */
using System;
using UnityEngine;

public class TimelineManager : MonoBehaviour
{
    [SerializeField] private CharacterGenderSelectedSO mGenderSelectedSO;
    [SerializeField] private TimelineController[] timelineControllers;
    [SerializeField] private bool playOnlyOnce = true;

    private bool _hasPlayed;
    private TimelineController _activeController;

    public event Action OnFinished;

    public void PlayTimelineAccordingGenre()
    {
        // A call while the active timeline is still playing is ignored and raises nothing.
        if (_activeController != null && _activeController.IsPlaying)
        {
            return;
        }

        if (playOnlyOnce && _hasPlayed)
        {
            OnFinished?.Invoke();
            return;
        }

        foreach (var controller in timelineControllers)
        {
            if (controller == null)
            {
                continue;
            }

            // The first non-null controller with a matching gender wins; the gate closes here even
            // if that controller then skips playback.
            if (controller.TimelineGender() != mGenderSelectedSO.genderSelection)
            {
                continue;
            }

            _activeController = controller;
            _hasPlayed = true;
            // Removing before adding keeps one subscription when the same controller is chosen
            // again.
            _activeController.OnFinished -= HandleControllerFinished;
            _activeController.OnFinished += HandleControllerFinished;
            controller.PlayTimeline();
            return;
        }

        Debug.LogWarning($"{nameof(TimelineManager)} on {name} couldn't find a timeline for gender {mGenderSelectedSO.genderSelection}.", this);
        // With no matching controller, OnFinished still fires.
        OnFinished?.Invoke();
    }

    private void HandleControllerFinished()
    {
        _activeController.OnFinished -= HandleControllerFinished;
        OnFinished?.Invoke();
    }

    public void ResetPlaybackGate()
    {
        if (_activeController != null)
        {
            _activeController.OnFinished -= HandleControllerFinished;
        }

        _hasPlayed = false;
        _activeController = null;
    }
}
