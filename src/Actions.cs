/// <summary>
/// Four values, Win, Lose, Get and Open, numbered 0 to 3.
/// </summary>
public enum Actions
{
    Win = 0,
    Lose = 1,
    Get = 2,
    Open = 3,
}
