/// <summary>
/// Six named colors, Pink through Blue, numbered 0 to 5.
/// </summary>
public enum ColorType
{
    Pink = 0,
    Black = 1,
    White = 2,
    Yellow = 3,
    Green = 4,
    Blue = 5,
}
