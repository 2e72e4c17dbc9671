/// <summary>
/// Four farm task states, Locked, Available, InProgress and Completed, numbered 0 to 3.
/// </summary>
public enum FarmTaskState
{
    Locked = 0,
    Available = 1,
    InProgress = 2,
    Completed = 3,
}
