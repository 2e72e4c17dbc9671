/// <summary>
/// Three market states, Bear, Base and Bull, numbered 0 to 2.
/// </summary>
public enum InvestmentMarketState
{
    Bear = 0,
    Base = 1,
    Bull = 2,
}
