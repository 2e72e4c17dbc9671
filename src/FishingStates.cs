/// <summary>
/// Nine fishing states, None through Failed, numbered 0 to 8.
/// </summary>
public enum FishingStates
{
    None = 0,
    Starting = 1,
    PrepareFishing = 2,
    ReadyToFish = 3,
    Fishing = 4,
    SequenceCompleted = 5,
    NextSequence = 6,
    Success = 7,
    Failed = 8,
}
