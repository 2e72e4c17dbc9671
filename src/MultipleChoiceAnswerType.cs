/// <summary>
/// Answer letters A to D, with None as value 0, the default.
/// </summary>
public enum MultipleChoiceAnswerType
{
    None,
    A,
    B,
    C,
    D
}
