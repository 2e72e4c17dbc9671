using System;

/// <summary>
/// One wave of a fishing attempt: the buttons to press in order before sequenceTime (seconds)
/// runs out.
/// </summary>
[Serializable]
public class FishingData
{
    public ButtonReferenceSO[] sequence;
    public float sequenceTime = 5f;
}
