/*
 * Binds a UI slider to one sound manager track: Awake copies the range and track name from a
 * settings asset, and each value change, from the user or from SetSliderValue, becomes a fraction
 * of the maximum that is broadcast with SliderUIEvent and shown as a percentage.
 */
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AudioSliderHandlerInteractable : BaseElementInteractable
{
    [Header("Dependencies")]
    [SerializeField] protected Slider slider;
    [SerializeField] protected TextMeshProUGUI audioSliderTagText;

    [SerializeField] protected TextMeshProUGUI audioPercentageText;

    [Header("Settings")]
    [SerializeField] protected AudioSliderSettingsSO settings;

    public float Value => slider.value;
    public MMSoundManager.MMSoundManagerTracks Track => settings.track.track;


    protected virtual void Awake()
    {
        slider.minValue = settings.minValue;
        slider.maxValue = settings.maxValue;
        ShowAudioTag();
    }

    private void OnEnable()
    {
        slider.onValueChanged.AddListener(SetAudioPercentage);
    }

    protected virtual void ShowAudioTag()
    {
        audioSliderTagText.text = settings.track.trackName;
    }

    protected virtual void SetAudioPercentage(float valueToText)
    {
        // A zero maximum would divide by zero, so in that case neither the event nor the text is
        // produced.
        if (audioPercentageText != null && settings.maxValue != 0)
        {
            // With a range of 0 to 1, a value of 0.5 gives 0.5 and "50"; the "00" format pads 5 to
            // "05" and shows 100 as "100".
            float percantage = Mathf.Abs(Mathf.Clamp(valueToText, settings.minValue, settings.maxValue) / settings.maxValue);
            float valueResult = percantage * 100;

            SliderUIEvent.Trigger(percantage, this);

            ShowPercentageText(valueResult.ToString("00"));
        }
    }

    protected virtual void ShowPercentageText(string text)
    {
        audioPercentageText.text = text + " %";
    }

    public virtual void SetSliderValue(float value)
    {
        // This keeps onValueChanged silent, so the percentage is updated once, by the explicit
        // call.
        slider.SetValueWithoutNotify(value);
        SetAudioPercentage(value);
    }

    private void OnDisable()
    {
        slider.onValueChanged.RemoveListener(SetAudioPercentage);
    }
}
