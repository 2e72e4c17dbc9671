/// <summary>
/// Four investment states, None, Bought, Sold and Mortgaged, numbered 0 to 3.
/// </summary>
public enum InvestStates
{
    None = 0,
    Bought = 1,
    Sold = 2,
    Mortgaged = 3,
}
