/// <summary>
/// Five base states, None, SetPrevious, Initialize, Action and Conclude, numbered 0 to 4.
/// </summary>
public enum CurrentBaseState
{
    None = 0,
    SetPrevious = 1,
    Initialize = 2,
    Action = 3,
    Conclude = 4,
}
