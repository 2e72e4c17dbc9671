using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One prize tier of the "Loterìa de la Unión" draw.</summary>
[Serializable]
public class LotteryPrizeTier
{
	[Tooltip("How many of the player's numbers must match the draw to win this tier.")]
	public int matchCount = 5;

	[Tooltip("Amount of currency awarded for this tier. When Prize Amount Max is higher, this is the minimum of the rolled range.")]
	public int prizeAmount = 50000;

	/// <summary>
	/// When this is not above prizeAmount, the prize is fixed at prizeAmount. Otherwise each win
	/// rolls from prizeAmount to this value, inclusive.
	/// </summary>
	[Tooltip("Optional upper bound: each win rolls a random prize between Prize Amount and this. Leave at 0 (or below Prize Amount) for a fixed prize. The advertised jackpot should stay fixed.")]
	public int prizeAmountMax = 0;

	[Tooltip("Marks this tier as the grand prize (used for messaging only).")]
	public bool isJackpot;

	/// <summary>
	/// The jackpot is deducted regardless of this flag. Deductions take a random percent of the
	/// gross and split it 45/35/remainder.
	/// </summary>
	[Tooltip("Withhold the made-up costs and taxes from this tier's prize (the jackpot is always taxed). Enable for tiers whose result panel shows the prize breakdown.")]
	public bool applyDeductions;
}

/// <summary>
/// One ticket bought from the manager: the picked numbers, the cycle it was bought under
/// (it resolves with that cycle's draw) and how much it cost.
/// </summary>
[Serializable]
public class LotteryTicket
{
	public int cycle;
	public int[] numbers;
	public int pricePaid;
	public bool resolved;

	/// <summary>Orc conversion factor in effect at purchase time (1 for common-currency tickets). The ticket's prize is scaled with this same factor.</summary>
	public float currencyScale = 1f;

	public LotteryTicket()
	{
	}

	public LotteryTicket(int cycle, int[] numbers, int pricePaid, float currencyScale = 1f)
	{
		this.cycle = cycle;
		this.numbers = numbers;
		this.pricePaid = pricePaid;
		this.currencyScale = currencyScale;
		// New tickets always start unresolved; they are marked resolved only by their cycle's
		// draw.
		this.resolved = false;
	}
}

/// <summary>Outcome of one resolved draw, shared between the manager, the UI messaging and the result panel.</summary>
public class LotteryDrawResult
{
	public int Cycle;
	public int[] TicketNumbers;
	public int[] WinningNumbers;
	public int MatchCount;

	/// <summary>Net amount credited to the player: the nominal prize minus the made-up costs and taxes.</summary>
	public int PrizeAmount;

	public bool IsWin;
	public bool IsJackpot;
	public bool UsedOrcCurrency;

	/// <summary>Nominal (pre-deduction) prize.</summary>
	public int GrossPrizeAmount;

	/// <summary>Made-up charges withheld from the prize; all are zero when no deductions apply.</summary>
	public int SolidarityCost;
	public int OrcCorporateCost;
	public int AdminCost;

	/// <summary>True for made-up debug scenario results; those are never paid out.</summary>
	public bool IsDebug;
}

/// <summary>JSON snapshot of the lottery state that must survive scene reloads and day transitions.</summary>
[Serializable]
public class LotterySaveData
{
	public int nightsElapsed;
	public int unclaimedPrizeTotal;
	/// <summary>
	/// -1 means no cycle has been resolved yet, so cycle 0 can still be drawn.
	/// </summary>
	public int lastResolvedCycle = -1;
	/// <summary>
	/// Only unresolved tickets are kept after load; resolved ones are pruned after each draw.
	/// </summary>
	public List<LotteryTicket> tickets = new List<LotteryTicket>();
}
