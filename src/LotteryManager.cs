using System;
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// "Loterìa de la Unión" persistent state: ticket sales under the current draw cycle, the nightly payout
/// countdown, the draw itself and the save/load round trip. Lives on the persistence object so the sold
/// tickets, the cycle counter and any not-yet-collected prize survive scene reloads and day transitions.
/// Every ticket from the cycle resolves with that cycle's draw; prizes still unclaimed at load time are
/// paid out shortly after loading.
/// </summary>
public class LotteryManager : MMPersistentBase, MMEventListener<TimeOfDayEvent>
{
	public static LotteryManager Instance { get; private set; }

	/// <summary>Raised for every resolved draw result, win or loss.</summary>
	public static event Action<LotteryDrawResult> OnDrawResolved;

	public LotteryDrawResult LastDrawResult { get; private set; }

	/// <summary>True when a config is assigned.</summary>
	public bool IsConfigured => config != null;

	/// <summary>True when the !!---DEBUGBUTTONS--!! row should be shown.</summary>
	public bool ShowDebugButtons => showDebugButtons;

	/// <summary>
	/// The price is converted at the rate in effect now, so the price shown can change between
	/// nights while the authored config price stays the same.
	/// </summary>
	public int TicketPrice => ScaleToCurrency(config != null ? config.TicketPrice : 0);
	public int MinNumber => config != null ? config.MinNumber : 1;
	public int MaxNumber => config != null ? config.MaxNumber : 20;
	public int NumbersToPick => config != null ? config.NumbersToPick : 5;
	public int CycleLengthNights => config != null ? config.CycleLengthNights : 5;
	public bool UsesOrcCurrency => config != null && config.UseOrcCurrency;

	private const ItemSourceType LotterySource = ItemSourceType.LotteryReward;

	/// <summary>
	/// Orc conversion factor for the current period: how many ORC one common coin is worth right now,
	/// taken from Level3EconomyStateController. Falls back to the config's fallback rate when the
	/// controller is absent.
	/// </summary>
	private float CurrencyScale
	{
		get
		{
			// Common-currency mode always uses a factor of 1, so amounts pass through unchanged.
			if (config == null || !config.UseOrcCurrency)
			{
				return 1f;
			}

			if (Level3EconomyStateController.Instance != null)
			{
				// The rate is clamped to at least 1, so an Orc amount is never smaller than its
				// authored common amount.
				return Mathf.Max(1f, Level3EconomyStateController.Instance.CurrentOrcPerCommonRate);
			}

			return Mathf.Max(1f, config.OrcRateFallback);
		}
	}

	/// <summary>Converts an authored (common-coin) amount to the active currency, using the current rate. Config values are never mutated.</summary>
	private int ScaleToCurrency(int baseAmount)
	{
		return ScaleToCurrency(baseAmount, CurrencyScale);
	}

	/// <summary>Converts using the rate pinned on a ticket, so each bought ticket keeps the rate it was issued under.</summary>
	private int ScaleToCurrency(int baseAmount, float scale)
	{
		// Zero or negative authored amounts become 0. In common-currency mode the amount is
		// returned unscaled.
		if (baseAmount <= 0 || config == null || !config.UseOrcCurrency)
		{
			return Mathf.Max(0, baseAmount);
		}

		// Rounds up, so a fractional result never undercharges or underpays. For example, 7 at a
		// rate of 1.5 gives 10.5, which becomes 11.
		return Mathf.CeilToInt(baseAmount * Mathf.Max(1f, scale));
	}

	/// <summary>Current cycle index: every CycleLengthNights nights a new draw cycle begins.</summary>
	public int CurrentCycle => config != null ? _nightsElapsed / config.CycleLengthNights : 0;

	/// <summary>Nights remaining until the current cycle's draw (1..N; N on the first night of a cycle).</summary>
	public int NightsUntilDraw
	{
		get
		{
			if (config == null)
			{
				return 0;
			}

			// With a cycle length of 5 and 7 nights elapsed, 7 % 5 = 2 nights are already in the
			// cycle, so 3 remain.
			int nightsInCycle = _nightsElapsed % config.CycleLengthNights;
			return config.CycleLengthNights - nightsInCycle;
		}
	}

	public int TicketsThisCycle => CountTicketsForCycle(CurrentCycle);
	/// <summary>
	/// Tickets are counted against the cycle, not per day. Once MaxTicketsPerCycle is reached,
	/// purchases are refused until the next cycle starts.
	/// </summary>
	public bool CanBuyTicket => config != null && TicketsThisCycle < config.MaxTicketsPerCycle;

	[Header("Config")]
	[SerializeField] private LotteryConfigSO config;

	[Header("Debug")]
	[Tooltip("Shows the !!---DEBUGBUTTONS--!! row on the LotteryPanel, which can trigger every draw scenario without waiting for a real draw.")]
	[SerializeField] private bool showDebugButtons;

	/// <summary>Ignore Night events that arrive within this many real seconds of the previous one. Guards against duplicate triggers from multiple TimeOfDayHandler instances.</summary>
	[Tooltip("Ignore Night events that arrive within this many real seconds of the previous one. Guards against duplicate triggers from multiple TimeOfDayHandler instances.")]
	[SerializeField] private float minSecondsBetweenNights = 2f;

	/// <summary>In-game hour at which the night is accounted and the draw resolves. Night starts at 19:00; 20:00 keeps the lottery notification clear of the nightly financial overview.</summary>
	[Tooltip("In-game hour at which the night is accounted and the draw resolves. Night starts at 19:00; 20:00 keeps the lottery notification clear of the nightly financial overview.")]
	[SerializeField] private float drawResolveHour = 20f;

	private readonly List<LotteryTicket> _tickets = new List<LotteryTicket>();
	private int _nightsElapsed;
	private int _lastResolvedCycle = -1;
	private float _lastNightRealtime = -999f;
	private bool _nightAdvancePending;
	private int _unclaimedPrizeTotal;

	private void Awake()
	{
		if (Instance != null && Instance != this)
		{
			// Destroys only this duplicate component, not its GameObject, so other components on
			// that object survive.
			Destroy(this);
			return;
		}

		Instance = this;
	}

	private void OnEnable()
	{
		this.MMEventStartListening<TimeOfDayEvent>();
	}

	private void OnDisable()
	{
		// Disabling stops this behaviour's coroutines. Clearing the flag lets the next Night event
		// start a fresh wait instead of being blocked forever.
		_nightAdvancePending = false;
		this.MMEventStopListening<TimeOfDayEvent>();

		if (Instance == this)
		{
			Instance = null;
		}
	}

	/// <summary>Snapshot of the current pick rules and balance, for the loteria ticket panel.</summary>
	public LotteryPickContext BuildPickContext()
	{
		return new LotteryPickContext
		{
			MinNumber = MinNumber,
			MaxNumber = MaxNumber,
			NumbersToPick = NumbersToPick,
			TicketPrice = TicketPrice,
			UsesOrcCurrency = UsesOrcCurrency,
			PlayerBalance = GetPlayerBalance(),
			Cycle = CurrentCycle,
			NightsUntilDraw = NightsUntilDraw,
			JackpotAmount = ScaleToCurrency(config != null ? config.JackpotPrizeAmount : 0)
		};
	}

	/// <summary>Buys a ticket with the chosen numbers: charges the price once and stores the ticket under the current cycle.</summary>
	public bool TryBuyTicket(IReadOnlyList<int> numbers, out string error, out LotteryTicket ticket)
	{
		ticket = null;
		error = null;

		if (config == null)
		{
			error = "Loteria no configurada.";
			return false;
		}

		if (!CanBuyTicket)
		{
			error = "Ya tienes tu boleto para este sorteo.";
			return false;
		}

		if (!config.IsValidPick(numbers, out error))
		{
			return false;
		}

		int price = TicketPrice;
		if (GetPlayerBalance() < price)
		{
			error = "No te alcanza para el boleto.";
			return false;
		}

		// The charge happens only after every check has passed, so a refused purchase never takes
		// money.
		ChargePlayer(price);

		int count = numbers.Count;
		int[] sorted = new int[count];
		for (int i = 0; i < count; i++)
		{
			sorted[i] = numbers[i];
		}

		// Numbers are stored sorted so the ticket and the winning set display in the same order.
		// Matching itself does not depend on order.
		Array.Sort(sorted);

		// The current rate is pinned on the ticket, and its prize is later scaled by this same
		// rate even if the rate moves before the draw.
		float scale = CurrencyScale;
		ticket = new LotteryTicket(CurrentCycle, sorted, price, scale);
		_tickets.Add(ticket);

		// Saves immediately so the charge and the ticket can't be split by a reload.
		SavePersistentStateNow();
		LotteryStateChangedEvent.Trigger(LotteryStateChange.TicketPurchased, CurrentCycle);

		if (config.NotifyOnPurchase)
		{
			ShowAlert(FormatPurchaseMessage(ticket));
		}

		return true;
	}

	/// <summary>Buys a ticket with the given numbers, discarding the error and the ticket.</summary>
	public bool TryBuyTicket(IReadOnlyList<int> numbers)
	{
		return TryBuyTicket(numbers, out _, out _);
	}

	/// <summary>Quick pick shortcut: buys a ticket with random distinct legal numbers; false when the cycle is sold out or funds are short.</summary>
	public bool BuyQuickPick()
	{
		if (config == null)
		{
			return false;
		}

		int[] numbers = DrawDistinctNumbers(config.NumbersToPick);
		return TryBuyTicket(numbers, out _, out _);
	}

	public void OnMMEvent(TimeOfDayEvent eventType)
	{
		if (eventType.EventType != TimeOfDay.Night)
		{
			return;
		}

		// Uses unscaled time so the debounce still works while the game is paused or sped up. The
		// initial -999 lets the very first Night event through.
		if (Time.unscaledTime - _lastNightRealtime < minSecondsBetweenNights)
		{
			return;
		}

		_lastNightRealtime = Time.unscaledTime;

		// Only one deferred advance runs at a time; a second Night event while one is waiting is
		// dropped.
		if (!_nightAdvancePending)
		{
			StartCoroutine(AdvanceNightAtResolveHour());
		}
	}

	/// <summary>Defers the night accounting until the in-game clock has reached the draw resolve hour (or is before 17:00).</summary>
	private IEnumerator AdvanceNightAtResolveHour()
	{
		_nightAdvancePending = true;

		TimeOfDayHandler timeHandler = FindObjectOfType<TimeOfDayHandler>();
		if (timeHandler != null)
		{
			while (true)
			{
				float hour = timeHandler.ElapsedTime / 60f;
				// ElapsedTime / 60 is compared as an hour. Values below 17 mean the clock has
				// already passed the evening, so the advance runs instead of waiting for an hour
				// that won't come today.
				if (hour >= drawResolveHour || hour < 17f)
				{
					break;
				}

				yield return null;
			}
		}

		_nightAdvancePending = false;
		AdvanceNight();
	}

	private void AdvanceNight()
	{
		if (config == null)
		{
			return;
		}

		// The cycle is computed before and after the increment. With a cycle length of 5, going
		// from 4 to 5 nights moves from cycle 0 to cycle 1, which resolves cycle 0.
		int previousCycle = _nightsElapsed / config.CycleLengthNights;
		_nightsElapsed += 1;
		int newCycle = _nightsElapsed / config.CycleLengthNights;

		if (newCycle != previousCycle)
		{
			ResolveCycle(previousCycle);
			LotteryStateChangedEvent.Trigger(LotteryStateChange.CycleStarted, newCycle);
		}

		// Saves every night, not only on a draw, so the night count survives a reload.
		SavePersistentStateNow();
	}

	/// <summary>Draws the winning numbers once and resolves every unresolved ticket from a completed cycle.</summary>
	private void ResolveCycle(int cycle)
	{
		// Each cycle resolves at most once. _lastResolvedCycle is persisted, so a reload can't
		// redraw a cycle.
		if (config == null || cycle <= _lastResolvedCycle)
		{
			return;
		}

		_lastResolvedCycle = cycle;

		List<LotteryTicket> cycleTickets = new List<LotteryTicket>();
		for (int i = 0; i < _tickets.Count; i++)
		{
			LotteryTicket ticket = _tickets[i];
			if (ticket != null && !ticket.resolved && ticket.cycle == cycle)
			{
				cycleTickets.Add(ticket);
			}
		}

		// A cycle with no tickets still counts as resolved, and no numbers are drawn for it.
		if (cycleTickets.Count == 0)
		{
			PruneResolvedTickets();
			return;
		}

		// One winning set is drawn per cycle and shared by every ticket of that cycle.
		int[] winning = DrawDistinctNumbers(config.NumbersToPick);
		Array.Sort(winning);

		for (int i = 0; i < cycleTickets.Count; i++)
		{
			ResolveTicket(cycleTickets[i], winning);
		}

		PruneResolvedTickets();
	}

	private void ResolveTicket(LotteryTicket ticket, int[] winning)
	{
		ticket.resolved = true;
		// A ticket with a non-positive pinned rate falls back to the current rate.
		float scale = ticket.currencyScale > 0f ? ticket.currencyScale : CurrencyScale;
		LotteryDrawResult result = BuildResult(ticket.cycle, ticket.numbers, winning, scale);

		if (result.IsWin)
		{
			// Wins only accumulate here. Money moves later, through ClaimPrize or through the
			// catch-up after loading.
			_unclaimedPrizeTotal += result.PrizeAmount;
		}

		LastDrawResult = result;

		if (result.IsWin && config.NotifyOnWin)
		{
			ShowAlert(FormatResultMessage(result.IsJackpot ? config.JackpotMessageFormat : config.WinMessageFormat, result));
		}
		else if (!result.IsWin && config.NotifyOnLoss)
		{
			ShowAlert(FormatResultMessage(config.LoseMessageFormat, result));
		}

		LotteryStateChangedEvent.Trigger(LotteryStateChange.DrawCompleted, ticket.cycle);
		LotteryDrawCompletedEvent.Trigger(result);
		OnDrawResolved?.Invoke(result);
	}

	private LotteryDrawResult BuildResult(int cycle, int[] ticketNumbers, int[] winning, float currencyScale)
	{
		int matches = CountMatches(ticketNumbers, winning);
		LotteryPrizeTier tier = config.GetPrizeTier(matches);
		// A result counts as the jackpot only when some tier matched, either because the tier is
		// flagged or because the match count reaches JackpotMatchCount.
		bool isJackpot = tier != null && (tier.isJackpot || matches >= config.JackpotMatchCount);

		int grossPrize = 0;
		if (tier != null)
		{
			int baseAmount = Mathf.Max(0, tier.prizeAmount);
			int maxAmount = Mathf.Max(baseAmount, tier.prizeAmountMax);
			// Random.Range with ints excludes its maximum, hence the +1 so prizeAmountMax itself
			// can be rolled.
			int rolled = maxAmount > baseAmount ? UnityEngine.Random.Range(baseAmount, maxAmount + 1) : baseAmount;
			grossPrize = ScaleToCurrency(rolled, currencyScale);
		}

		// A matched tier with a zero prize counts as a loss.
		bool isWin = grossPrize > 0;

		// Deductions apply to the jackpot (always) and to tiers that opt in (result-panel prize breakdown).
		bool deduct = isJackpot || (tier != null && tier.applyDeductions);
		int solidarity = 0;
		int orcCost = 0;
		int adminCost = 0;
		int netPrize = grossPrize;
		if (deduct && grossPrize > 0)
		{
			// If the percents are ints, the +1 makes the maximum percent reachable, since integer
			// Range excludes it.
			float taxPercent = UnityEngine.Random.Range(config.JackpotTaxMinPercent, config.JackpotTaxMaxPercent + 1);
			// The admin share takes the rounding remainder, so the three parts always sum to the
			// deduction. For example, gross 1000 at 20% gives 200: solidarity 90, orc 70, admin
			// 40, net 800.
			int totalDeduction = Mathf.RoundToInt(grossPrize * taxPercent / 100f);
			solidarity = Mathf.RoundToInt(totalDeduction * 0.45f);
			orcCost = Mathf.RoundToInt(totalDeduction * 0.35f);
			adminCost = totalDeduction - solidarity - orcCost;
			netPrize = grossPrize - totalDeduction;
		}

		return new LotteryDrawResult
		{
			Cycle = cycle,
			TicketNumbers = ticketNumbers,
			WinningNumbers = winning,
			MatchCount = matches,
			PrizeAmount = netPrize,
			IsWin = isWin,
			IsJackpot = isJackpot,
			UsedOrcCurrency = config.UseOrcCurrency,
			GrossPrizeAmount = grossPrize,
			SolidarityCost = solidarity,
			OrcCorporateCost = orcCost,
			AdminCost = adminCost
		};
	}

	/// <summary>Pays a winning draw out to the player, capped by what is still unclaimed.</summary>
	public void ClaimPrize(LotteryDrawResult result)
	{
		if (result == null || !result.IsWin || result.IsDebug)
		{
			return;
		}

		// Debug results are never part of the total, and a double report can never pay twice.
		int claim = Mathf.Min(result.PrizeAmount, _unclaimedPrizeTotal);
		if (claim <= 0)
		{
			return;
		}

		// The total is lowered before paying, so a payout that fails inside AwardPlayer is not
		// retried.
		_unclaimedPrizeTotal -= claim;
		AwardPlayer(claim);
		SavePersistentStateNow();
	}

	/// <summary>Pays out prizes that were still unclaimed at load time, once the money handler is available.</summary>
	private IEnumerator CatchUpUnclaimedPrizes()
	{
		// The 2-second delay gives the loaded scene time to settle before the payout.
		yield return new WaitForSeconds(2f);

		while (MoneyHandler.instance == null)
		{
			yield return null;
		}

		// The whole stored total is paid in one amount and zeroed first, so a later ClaimPrize for
		// the same results finds nothing left.
		int pending = _unclaimedPrizeTotal;
		if (pending > 0)
		{
			_unclaimedPrizeTotal = 0;
			AwardPlayer(pending);
			SavePersistentStateNow();
		}
	}

	/// <summary>Builds a made-up result with exactly <paramref name="matchCount"/> matching numbers, for the debug buttons.</summary>
	public LotteryDrawResult BuildDebugResult(int matchCount)
	{
		if (config == null)
		{
			return null;
		}

		int pick = config.NumbersToPick;
		matchCount = Mathf.Clamp(matchCount, 0, pick);

		// The pool holds pick + (pick - matchCount) numbers. The first pick numbers are the
		// winning set and the rest fill the ticket's non-matching slots. For example, with pick 5
		// and 3 matches there are 7 numbers: the ticket gets winning[0..2] plus pool[5] and
		// pool[6].
		int[] pool = DrawDistinctNumbers(Mathf.Min(config.PoolSize, pick * 2 - matchCount));
		int[] winning = new int[pick];
		Array.Copy(pool, winning, pick);

		int[] ticketNumbers = new int[pick];
		Array.Copy(winning, ticketNumbers, matchCount);
		for (int i = matchCount; i < pick; i++)
		{
			ticketNumbers[i] = pool[pick + (i - matchCount)];
		}

		Array.Sort(winning);
		Array.Sort(ticketNumbers);

		LotteryDrawResult result = BuildResult(CurrentCycle, ticketNumbers, winning, CurrencyScale);
		// The IsDebug flag makes ClaimPrize ignore this result, and it was never added to the
		// unclaimed total.
		result.IsDebug = true;
		return result;
	}

	private int CountTicketsForCycle(int cycle)
	{
		int count = 0;
		for (int i = 0; i < _tickets.Count; i++)
		{
			LotteryTicket ticket = _tickets[i];
			if (ticket != null && ticket.cycle == cycle)
			{
				count++;
			}
		}

		return count;
	}

	private void PruneResolvedTickets()
	{
		for (int i = _tickets.Count - 1; i >= 0; i--)
		{
			LotteryTicket ticket = _tickets[i];
			if (ticket == null || ticket.resolved)
			{
				_tickets.RemoveAt(i);
			}
		}
	}

	private static int CountMatches(int[] ticket, int[] winning)
	{
		if (ticket == null || winning == null)
		{
			return 0;
		}

		HashSet<int> winningSet = new HashSet<int>(winning);
		int matches = 0;
		for (int i = 0; i < ticket.Length; i++)
		{
			if (winningSet.Contains(ticket[i]))
			{
				matches++;
			}
		}

		return matches;
	}

	/// <summary>Partial Fisher-Yates draw: `count` distinct numbers from the legal pool.</summary>
	private int[] DrawDistinctNumbers(int count)
	{
		int min = config.MinNumber;
		int pool = config.PoolSize;
		// The count is clamped to the pool size so the partial shuffle never indexes past the
		// array.
		count = Mathf.Clamp(count, 0, pool);

		int[] available = new int[pool];
		for (int i = 0; i < pool; i++)
		{
			available[i] = min + i;
		}

		for (int i = 0; i < count; i++)
		{
			// Integer Range excludes pool, so index stays within i..pool-1. Each step fixes one
			// more distinct number at position i.
			int index = UnityEngine.Random.Range(i, pool);
			int temp = available[i];
			available[i] = available[index];
			available[index] = temp;
		}

		int[] result = new int[count];
		Array.Copy(available, result, count);
		return result;
	}

	private int GetPlayerBalance()
	{
		if (MoneyHandler.instance == null)
		{
			return 0;
		}

		return UsesOrcCurrency ? MoneyHandler.instance.OrcCoinsQuantity : MoneyHandler.instance.CoinsQuantity;
	}

	private void ChargePlayer(int amount)
	{
		if (MoneyHandler.instance == null || amount <= 0)
		{
			return;
		}

		if (config != null && config.UseOrcCurrency)
		{
			MoneyHandler.instance.LessOrcMoney(amount, LotterySource);
		}
		else
		{
			MoneyHandler.LessMoneyToPlayer(amount, LotterySource);
		}
	}

	private void AwardPlayer(int amount)
	{
		if (MoneyHandler.instance == null || amount <= 0)
		{
			return;
		}

		if (config != null && config.UseOrcCurrency)
		{
			MoneyHandler.instance.AddOrcMoney(amount, LotterySource);
		}
		else
		{
			MoneyHandler.AddMoneyToPlayer(amount, LotterySource);
		}
	}

	private void ShowAlert(string message)
	{
		if (string.IsNullOrWhiteSpace(message))
		{
			return;
		}

		InvestmentMessageEvent.Trigger(message, config != null ? config.AlertIcon : null);
	}

	private string FormatResultMessage(string format, LotteryDrawResult result)
	{
		if (string.IsNullOrEmpty(format))
		{
			return string.Empty;
		}

		return format
			.Replace("{matches}", result.MatchCount.ToString())
			.Replace("{prize}", result.PrizeAmount.ToString("N0"))
			.Replace("{winning}", FormatNumbers(result.WinningNumbers))
			.Replace("{ticket}", FormatNumbers(result.TicketNumbers))
			.Replace("{cycle}", result.Cycle.ToString());
	}

	private string FormatPurchaseMessage(LotteryTicket ticket)
	{
		string format = config != null ? config.PurchaseMessageFormat : null;
		if (string.IsNullOrEmpty(format))
		{
			return string.Empty;
		}

		return format
			.Replace("{price}", ticket.pricePaid.ToString("N0"))
			.Replace("{cycle}", ticket.cycle.ToString())
			.Replace("{nights}", NightsUntilDraw.ToString())
			.Replace("{ticket}", FormatNumbers(ticket.numbers));
	}

	private static string FormatNumbers(int[] numbers)
	{
		if (numbers == null || numbers.Length == 0)
		{
			return "-";
		}

		return string.Join(", ", numbers);
	}

	/// <summary>Persists state immediately through the extended persistence manager, when present.</summary>
	private void SavePersistentStateNow()
	{
		if (MMPersistenceManager.Instance is MMPersistanceManagerExtended persistence)
		{
			persistence.SavePersistentObject(this);
		}
	}

	public override string OnSave()
	{
		return JsonUtility.ToJson(new LotterySaveData
		{
			nightsElapsed = _nightsElapsed,
			lastResolvedCycle = _lastResolvedCycle,
			tickets = new List<LotteryTicket>(_tickets),
			unclaimedPrizeTotal = _unclaimedPrizeTotal
		});
	}

	public override void OnLoad(string data)
	{
		// Ticket state is reset before parsing, so an empty or unreadable save leaves no tickets,
		// no resolved cycle and no unclaimed prize.
		_tickets.Clear();
		_nightsElapsed = 0;
		_lastResolvedCycle = -1;
		_unclaimedPrizeTotal = 0;

		if (string.IsNullOrEmpty(data))
		{
			return;
		}

		LotterySaveData saveData = JsonUtility.FromJson<LotterySaveData>(data);
		if (saveData == null)
		{
			return;
		}

		_nightsElapsed = Mathf.Max(0, saveData.nightsElapsed);
		_lastResolvedCycle = saveData.lastResolvedCycle;
		_unclaimedPrizeTotal = Mathf.Max(0, saveData.unclaimedPrizeTotal);

		// The coroutine needs an active component. Otherwise the total stays stored until a later
		// claim.
		if (_unclaimedPrizeTotal > 0 && isActiveAndEnabled)
		{
			StartCoroutine(CatchUpUnclaimedPrizes());
		}

		if (saveData.tickets != null)
		{
			for (int i = 0; i < saveData.tickets.Count; i++)
			{
				LotteryTicket ticket = saveData.tickets[i];
				// Resolved tickets are dropped on load; only pending tickets are restored.
				if (ticket != null && !ticket.resolved)
				{
					_tickets.Add(ticket);
				}
			}
		}
	}
}
