// Stand-in for MoreMountains Feedbacks: players that keep their feedback settings and raise their play/complete events, and the playlist feedback's playlist events (nothing rendered).
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Events;

namespace MoreMountains.Feedbacks
{
    /// <summary>
    /// Only OnComplete exists here. The library's event set also has OnPlay, OnPause, OnResume and
    /// OnRevert events.
    /// </summary>
    [Serializable]
    public class MMFeedbacksEvents
    {
        public bool TriggerUnityEvents = true;
        public UnityEvent OnComplete = new UnityEvent();
    }

    [Serializable]
    public abstract class MMF_Feedback
    {
        public bool Active = true;
        public MMF_Player Owner { get; set; }
        public virtual float FeedbackDuration { get; set; }
        public virtual void Initialization(MMF_Player owner) { Owner = owner; }
        public virtual void PlayFeedback(Vector3 position, float feedbacksIntensity = 1f) { }
        public virtual void StopFeedback(Vector3 position, float feedbacksIntensity = 1f) { }
    }

    /// <summary>
    /// Only the duration is kept here. The library's flicker feedback changes the bound renderer's
    /// color over that time, but this one changes nothing on the renderer.
    /// </summary>
    [Serializable]
    public class MMF_Flicker : MMF_Feedback
    {
        public Renderer BoundRenderer;
        public float FlickerDuration = 0.2f;
        public override float FeedbackDuration { get => FlickerDuration; set => FlickerDuration = value; }
    }

    [Serializable]
    public class MMF_Playlist : MMF_Feedback
    {
        public enum Modes { PlaySongAt, ChangePlaylist }
        public Modes Mode = Modes.PlaySongAt;
        public int Channel = 0;
        public int SongIndex = 0;
        public MMSMPlaylist NewPlaylist;
        public bool ChangePlaylistAndPlay = true;

        public override void PlayFeedback(Vector3 position, float feedbacksIntensity = 1f)
        {
            if (Mode == Modes.PlaySongAt) MMPlaylistPlayIndexEvent.Trigger(Channel, SongIndex);
            else MMPlaylistChangeEvent.Trigger(Channel, NewPlaylist, ChangePlaylistAndPlay);
        }
    }

    public class MMFeedbacks : MonoBehaviour
    {
        public MMFeedbacksEvents Events = new MMFeedbacksEvents();
        public bool IsPlaying { get; protected set; }
        public virtual float TotalDuration => 0f;
        protected Coroutine _completion;

        public virtual void Initialization() { }
        public virtual void Initialization(GameObject owner) { Initialization(); }
        public virtual void PlayFeedbacks() { PlayFeedbacks(transform.position); }

        public virtual void PlayFeedbacks(Vector3 position, float feedbacksIntensity = 1f)
        {
            if (!isActiveAndEnabled) return;
            if (_completion != null) StopCoroutine(_completion);
            IsPlaying = true;
            PlayAll(position, feedbacksIntensity);
            _completion = StartCoroutine(Complete());
        }

        protected virtual void PlayAll(Vector3 position, float feedbacksIntensity) { }

        protected virtual IEnumerator Complete()
        {
            yield return null;
            for (float t = 0f; t < TotalDuration; t += Time.deltaTime) yield return null;
            IsPlaying = false;
            _completion = null;
            // OnComplete fires here even when TriggerUnityEvents is false. The library checks that
            // flag before invoking its Unity events.
            Events.OnComplete?.Invoke();
        }

        public virtual void StopFeedbacks()
        {
            if (_completion != null) StopCoroutine(_completion);
            _completion = null;
            IsPlaying = false;
        }
    }

    public class MMF_Player : MMFeedbacks
    {
        public List<MMF_Feedback> FeedbacksList = new List<MMF_Feedback>();

        public override float TotalDuration
        {
            get
            {
                float total = 0f;
                foreach (MMF_Feedback feedback in FeedbacksList)
                    if (feedback != null && feedback.Active) total = Mathf.Max(total, feedback.FeedbackDuration);
                return total;
            }
        }

        public override void Initialization()
        {
            foreach (MMF_Feedback feedback in FeedbacksList) feedback?.Initialization(this);
        }

        protected override void PlayAll(Vector3 position, float feedbacksIntensity)
        {
            foreach (MMF_Feedback feedback in FeedbacksList)
                if (feedback != null && feedback.Active) feedback.PlayFeedback(position, feedbacksIntensity);
        }

        public virtual T GetFeedbackOfType<T>() where T : MMF_Feedback
        {
            foreach (MMF_Feedback feedback in FeedbacksList) if (feedback is T found) return found;
            return null;
        }
    }

    public class MMChannelData
    {
        public int Channel;
    }

    public struct MMCameraShakeEvent
    {
        public float Duration, Amplitude, Frequency, AmplitudeX, AmplitudeY, AmplitudeZ;
        public bool Infinite, UseUnscaledTime;
        public MMChannelData ChannelData;

        public static void Trigger(float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ, bool infinite = false, MMChannelData channelData = null, bool useUnscaledTime = false)
        {
            MMEventManager.TriggerEvent(new MMCameraShakeEvent
            {
                Duration = duration, Amplitude = amplitude, Frequency = frequency, AmplitudeX = amplitudeX, AmplitudeY = amplitudeY,
                AmplitudeZ = amplitudeZ, Infinite = infinite, ChannelData = channelData, UseUnscaledTime = useUnscaledTime
            });
        }
    }

    public struct MMFreezeFrameEvent
    {
        public float FreezeDuration;
        public static void Trigger(float duration) { MMEventManager.TriggerEvent(new MMFreezeFrameEvent { FreezeDuration = duration }); }
    }
}
