/*
 * An asset holding a slider's value range and the sound track it controls, with that track's
 * display name.
 */
using MoreMountains.Tools;
using UnityEngine;

[System.Serializable]
public class SoundTracksToString
{
    public string trackName;
    public MMSoundManager.MMSoundManagerTracks track;
}

[CreateAssetMenu(fileName = "AudioSettings", menuName = "ScriptableObjects/UI/SliderSettings")]
public class AudioSliderSettingsSO : ScriptableObject
{
    public float minValue;
    /// <summary>
    /// Used as the percentage divisor; zero stops percentage updates.
    /// </summary>
    public float maxValue;


    public SoundTracksToString track;
}
