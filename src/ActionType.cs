/// <summary>
/// Two values, CashIn and CashOut, numbered 0 and 1.
/// </summary>
public enum ActionType
{
    CashIn = 0,
    CashOut = 1,
}
