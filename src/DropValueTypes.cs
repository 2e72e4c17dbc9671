/// <summary>
/// Four values, DropStarted, DroppingUpdated, DropEnded and Percentage, numbered 0 to 3.
/// </summary>
public enum DropValueTypes
{
    DropStarted = 0,
    DroppingUpdated = 1,
    DropEnded = 2,
    Percentage = 3,
}
