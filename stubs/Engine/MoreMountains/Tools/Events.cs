// Stand-in for MoreMountains Tools: the event manager (listeners kept per event type) and its common events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace MoreMountains.Tools
{
    public interface MMEventListenerBase { }
    public interface MMEventListener<T> : MMEventListenerBase { void OnMMEvent(T eventType); }

    public static class MMEventManager
    {
        static readonly Dictionary<Type, List<MMEventListenerBase>> _subscribers = new Dictionary<Type, List<MMEventListenerBase>>();
        /// <summary>
        /// All listeners of every event type are dropped on each EngineRuntime reset, a hook that
        /// the library's event manager does not have.
        /// </summary>
        static MMEventManager() { EngineRuntime.OnReset += () => _subscribers.Clear(); }

        public static void AddListener<T>(MMEventListener<T> listener)
        {
            if (!_subscribers.TryGetValue(typeof(T), out var list)) _subscribers[typeof(T)] = list = new List<MMEventListenerBase>();
            if (!list.Contains(listener)) list.Add(listener);
        }

        public static void RemoveListener<T>(MMEventListener<T> listener)
        {
            if (_subscribers.TryGetValue(typeof(T), out var list)) list.Remove(listener);
        }

        public static void TriggerEvent<T>(T newEvent)
        {
            if (!_subscribers.TryGetValue(typeof(T), out var list)) return;
            var snapshot = list.ToArray();
            for (int i = snapshot.Length - 1; i >= 0; i--)
                if (list.Contains(snapshot[i])) ((MMEventListener<T>)snapshot[i]).OnMMEvent(newEvent);
        }

        public static void MMEventStartListening<T>(MMEventListener<T> caller) { AddListener(caller); }
        public static void MMEventStopListening<T>(MMEventListener<T> caller) { RemoveListener(caller); }
    }

    public static class EventRegister
    {
        public static void MMEventStartListening<T>(this MMEventListener<T> caller) { MMEventManager.AddListener(caller); }
        public static void MMEventStopListening<T>(this MMEventListener<T> caller) { MMEventManager.RemoveListener(caller); }
    }

    public struct MMGameEvent
    {
        public string EventName;
        public MMGameEvent(string newName) { EventName = newName; }
        public static void Trigger(string newName) { MMEventManager.TriggerEvent(new MMGameEvent(newName)); }
    }

    public struct MMFadeInEvent
    {
        public int ID; public float Duration; public MMTweenType Curve; public bool IgnoreTimeScale; public Vector3 WorldPosition;
        public static void Trigger(float duration, MMTweenType tween = null, int id = 0, bool ignoreTimeScale = true, Vector3 worldPosition = default)
        {
            MMEventManager.TriggerEvent(new MMFadeInEvent { Duration = duration, Curve = tween, ID = id, IgnoreTimeScale = ignoreTimeScale, WorldPosition = worldPosition });
        }
    }

    public struct MMFadeOutEvent
    {
        public int ID; public float Duration; public MMTweenType Curve; public bool IgnoreTimeScale; public Vector3 WorldPosition;
        public static void Trigger(float duration, MMTweenType tween = null, int id = 0, bool ignoreTimeScale = true, Vector3 worldPosition = default)
        {
            MMEventManager.TriggerEvent(new MMFadeOutEvent { Duration = duration, Curve = tween, ID = id, IgnoreTimeScale = ignoreTimeScale, WorldPosition = worldPosition });
        }
    }

    public enum MMTimeScaleMethods { For, Reset, Unfreeze }
    public enum MMTimeScaleLerpModes { Speed, Duration, NoInterpolation }

    public struct MMTimeScaleEvent
    {
        public MMTimeScaleMethods TimeScaleMethod; public float TimeScale; public float Duration; public bool Lerp;
        public float LerpSpeed; public bool Infinite; public MMTimeScaleLerpModes LerpMode;
        public static void Trigger(MMTimeScaleMethods method, float timeScale, float duration, bool lerp, float lerpSpeed, bool infinite, MMTimeScaleLerpModes lerpMode = MMTimeScaleLerpModes.Speed)
        {
            MMEventManager.TriggerEvent(new MMTimeScaleEvent { TimeScaleMethod = method, TimeScale = timeScale, Duration = duration, Lerp = lerp, LerpSpeed = lerpSpeed, Infinite = infinite, LerpMode = lerpMode });
        }
    }

    public struct MMSfxEvent
    {
        public AudioClip ClipToPlay; public AudioMixerGroup AudioGroup; public float Volume; public float Pitch;
        public static void Trigger(AudioClip clipToPlay, AudioMixerGroup audioGroup = null, float volume = 1f, float pitch = 1f)
        {
            MMEventManager.TriggerEvent(new MMSfxEvent { ClipToPlay = clipToPlay, AudioGroup = audioGroup, Volume = volume, Pitch = pitch });
        }
    }

    public enum MMPersistenceEventType { DataSavedToMemory, DataLoadedFromMemory, DataSavedFromMemoryToFile, DataLoadedFromFileToMemory }

    public struct MMPersistenceEvent
    {
        public MMPersistenceEventType PersistenceEventType; public string PersistenceID;
        public static void Trigger(MMPersistenceEventType eventType, string persistenceID)
        {
            MMEventManager.TriggerEvent(new MMPersistenceEvent { PersistenceEventType = eventType, PersistenceID = persistenceID });
        }
    }
}
