/*
 * Snapshot for a lottery pick: number range, how many to pick, price, currency, balance, cycle,
 * draw timing and jackpot.
 */
using GallaTix.GarsaTo.Handlers;

public struct LotteryPickContext
{
    public int MinNumber;
    public int MaxNumber;
    public int NumbersToPick;
    public int TicketPrice;
    public bool UsesOrcCurrency;
    public int PlayerBalance;
    public int Cycle;
    public int NightsUntilDraw;
    public int JackpotAmount;
}
