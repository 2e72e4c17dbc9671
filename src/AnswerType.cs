/// <summary>
/// Three answer values, Yes, No and None, numbered 0 to 2.
/// </summary>
public enum AnswerType
{
    Yes = 0,
    No = 1,
    None = 2,
}
