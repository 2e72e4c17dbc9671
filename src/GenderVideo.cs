/// <summary>
/// Two values, Male and Female, numbered 0 and 1.
/// </summary>
public enum GenderVideo
{
    Male = 0,
    Female = 1,
}
