/// <summary>
/// Two farm task kinds, Cosmetic and Productive, numbered 0 and 1.
/// </summary>
public enum FarmTaskType
{
    Cosmetic = 0,
    Productive = 1,
}
