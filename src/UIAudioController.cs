/*
 * Runs the audio settings panel. Awake sets up haptics and the vibration toggle, hides the panel
 * and activates the sound buttons and sliders. While enabled it listens for UI events. OpenAudio
 * shows the panel, unmutes the master track, loads slider positions from the sound manager and
 * starts listening for slider events, and CloseAudio hides the panel and stops that listening.
 * Each slider event from an audio slider handler writes its value to that handler's track volume.
 */
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls audio settings in the UI, handling sound buttons and audio sliders.
/// Listens for UI events to open/close the audio panel and updates volume levels.
/// </summary>
public class UIAudioController : MonoBehaviour, MMEventListener<UIEvent>, MMEventListener<SliderUIEvent>
{
    [Header("Dependencies")] [SerializeField]
    protected Transform soundFrame;

    [Header("Buttons")] [SerializeField] protected BaseElementInteractable[] soundButtons;

    [Header("Sliders")] [SerializeField] protected AudioSliderHandlerInteractable[] audioButtons;
    [Header("Vibrations")]
    [SerializeField] protected Toggle vibrationsToggle;
    [SerializeField] protected VibrationToggleBinder vibrationsToggleBinder;

    protected virtual void Awake()
    {
        MobileHaptics.EnsureInitialized();
        ResolveVibrationToggle();

        // The panel starts closed; passing false also skips the unmute.
        SetActiveSoundFrame(false);

        foreach (var soundButton in soundButtons)
        {
            soundButton.SetActive(true);
        }

        foreach (var audioButton in audioButtons)
        {
            audioButton.SetActive(true);
        }
    }

    protected virtual void OnEnable()
    {
        this.MMEventStartListening<UIEvent>();
    }

    protected virtual void SetActiveSoundFrame(bool isActive)
    {
        soundFrame?.gameObject.SetActive(isActive);

        if (isActive)
        {
            MMSoundManager.Instance.UnmuteMaster();
        }
    }

    protected virtual void ChangeAudioVolume(AudioSliderHandlerInteractable handler)
    {
        MMSoundManager.Instance.SetTrackVolume(handler.Track, handler.Value);
    }

    protected virtual void SetInitialSliderValues()
    {
        foreach (var audioButton in audioButtons)
        {
            audioButton.SetSliderValue(MMSoundManager.Instance.GetTrackVolume(audioButton.Track, false));
        }
    }

    protected virtual void ResolveVibrationToggle()
    {
        // Lookup order: the serialized toggle, then a toggle whose path names vibration or
        // haptics, then the only toggle when exactly one exists; with several unnamed toggles it
        // stays null and no binder is set.
        if (vibrationsToggle == null && soundFrame != null)
        {
            Toggle[] toggles = soundFrame.GetComponentsInChildren<Toggle>(true);
            vibrationsToggle = FindNamedVibrationToggle(toggles);

            if (vibrationsToggle == null && toggles.Length == 1)
            {
                vibrationsToggle = toggles[0];
            }
        }

        if (vibrationsToggleBinder == null && vibrationsToggle != null)
        {
            vibrationsToggleBinder = vibrationsToggle.GetComponent<VibrationToggleBinder>();
            if (vibrationsToggleBinder == null)
            {
                // A binder is added at runtime when the toggle has none.
                vibrationsToggleBinder = vibrationsToggle.gameObject.AddComponent<VibrationToggleBinder>();
            }
        }

        vibrationsToggleBinder?.SyncToggleWithoutNotify();
    }

    protected virtual Toggle FindNamedVibrationToggle(Toggle[] toggles)
    {
        if (toggles == null) return null;

        foreach (Toggle toggle in toggles)
        {
            if (toggle == null) continue;

            // Lowercased path relative to soundFrame, e.g. Options/VibrationRow/Toggle becomes
            // options/vibrationrow/toggle and matches.
            string path = GetTransformPath(toggle.transform).ToLowerInvariant();
            if (path.Contains("vibration") || path.Contains("vibrations") || path.Contains("haptic"))
                return toggle;
        }

        return null;
    }

    protected virtual string GetTransformPath(Transform target)
    {
        if (target == null) return string.Empty;

        string path = target.name;
        Transform parent = target.parent;
        // Stops below soundFrame so its own name and its ancestors never count; a target outside
        // soundFrame gets its full path to the root.
        while (parent != null && parent != soundFrame)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }

        return path;
    }

    public void OnMMEvent(UIEvent eventType)
    {
        switch (eventType.EventType)
        {
            case UIEventTypes.OpenAudio:
                SetActiveSoundFrame(true);
                SetInitialSliderValues();
                ResolveVibrationToggle();
                // Slider events are handled only while the panel is open.
                this.MMEventStartListening<SliderUIEvent>();
                break;
            case UIEventTypes.CloseAudio:
                SetActiveSoundFrame(false);
                this.MMEventStopListening<SliderUIEvent>();
                break;
        }
    }

    public void OnMMEvent(SliderUIEvent eventType)
    {
        // Slider events from other senders are ignored.
        if (eventType.EventSender is AudioSliderHandlerInteractable handler)
        {
            ChangeAudioVolume(handler);
        }
    }

    protected virtual void OnDisable()
    {
        this.MMEventStopListening<UIEvent>();
    }
}
