/*
 * Holds the lottery's serialized tuning values and exposes them through getters that normalise bad
 * input, so callers always see min no greater than max, at least one number to pick, and
 * non-negative prices. It also resolves prize tiers by match count, finds the largest configured
 * prize, and validates a chosen set of numbers against the range and count rules. The message
 * formats and notification flags are returned as stored.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tunable balance data for the simplified Level 3 lottery. One asset per
/// project drives number range, cycle length, ticket cost, jackpot pool,
/// jackpot deductions, and the prize ladder.
///
/// The lottery runs on a fixed night cycle. Each full cycle the player may
/// hold a limited number of tickets; the more numbers a ticket matches the
/// higher the payout, with a large random deduction withheld for the jackpot.
/// </summary>
[CreateAssetMenu(fileName = "LotteryConfig", menuName = "ScriptableObjects/Lottery/Config")]
public class LotteryConfigSO : ScriptableObject
{
    [Header("Draw Setup")]
    [Tooltip("Lowest number the player can pick (inclusive).")]
    [SerializeField] private int minNumber = 1;

    [Tooltip("Highest number the player can pick (inclusive). Default pool is 1..20.")]
    [SerializeField] private int maxNumber = 20;

    [Tooltip("How many distinct numbers a ticket holds. 5 is harder than 4.")]
    [SerializeField] private int numbersToPick = 5;

    [Header("Cycle")]
    [Tooltip("How many in-game nights pass between draws. The lottery becomes available again each new cycle.")]
    [SerializeField] private int cycleLengthNights = 5;

    [Tooltip("How many tickets the player may hold per cycle.")]
    [SerializeField] private int maxTicketsPerCycle = 1;

    [Header("Cost")]
    [Tooltip("Price of a single ticket.")]
    [SerializeField] private int ticketPrice = 250;

    [Tooltip("If enabled the ticket is paid for (and prizes paid out) in Orc currency instead of common money. Amounts below stay as common-money base values; they are scaled to Orc by the live Level 3 exchange rate at runtime, so the lottery inflates with the rest of the economy.")]
    [SerializeField] private bool useOrcCurrency = false;

    [Tooltip("Orc-per-common rate used only when the Level 3 economy controller isn't available yet. Matches the inflation profile's base rate (default 50).")]
    [SerializeField, Min(1f)] private float orcRateFallback = 50f;

    /// <summary>
    /// List order does not affect any lookup here: both JackpotPrizeAmount and GetPrizeTier scan
    /// every entry.
    /// </summary>
    [Header("Prizes (sorted high to low by match count)")]
    [SerializeField] private List<LotteryPrizeTier> prizeTiers = new List<LotteryPrizeTier>
    {
        new LotteryPrizeTier { matchCount = 5, prizeAmount = 50000, isJackpot = true },
        new LotteryPrizeTier { matchCount = 4, prizeAmount = 2500,  isJackpot = false },
        new LotteryPrizeTier { matchCount = 3, prizeAmount = 500,   isJackpot = false },
    };

    [Header("Jackpot Deductions")]
    [Tooltip("Minimum percentage of the jackpot withheld as made-up costs and taxes.")]
    [Range(0, 90)]
    [SerializeField] private int jackpotTaxMinPercent = 30;

    [Tooltip("Maximum percentage of the jackpot withheld as made-up costs and taxes.")]
    [Range(0, 90)]
    [SerializeField] private int jackpotTaxMaxPercent = 40;

    [Header("Notifications (Alert Panel v2)")]
    [Tooltip("Icon shown on the alert when results are announced.")]
    [SerializeField] private Sprite alertIcon;

    [Tooltip("Whether to announce wins through the Alert Panel. Off by default: the LotteryPanel UI presents results itself.")]
    [SerializeField] private bool notifyOnWin = false;

    [Tooltip("Whether to also notify the player when their ticket loses.")]
    [SerializeField] private bool notifyOnLoss = true;

    [Tooltip("Tokens: {matches} {prize} {winning} {ticket} {cycle}")]
    [SerializeField, TextArea] private string jackpotMessageFormat = "JACKPOT! Acertaste los {matches} numeros ({ticket}) y ganaste ${prize}!";

    [Tooltip("Tokens: {matches} {prize} {winning} {ticket} {cycle}")]
    [SerializeField, TextArea] private string winMessageFormat = "La loteria: acertaste {matches} numeros y ganaste ${prize}. Ganadores: {winning}.";

    [Tooltip("Tokens: {matches} {prize} {winning} {ticket} {cycle}")]
    [SerializeField, TextArea] private string loseMessageFormat = "La loteria: tus numeros ({ticket}) no salieron. Ganadores: {winning}.";

    [Tooltip("Tokens: {price} {cycle} {nights} {ticket}")]
    [SerializeField, TextArea] private string purchaseMessageFormat = "Compraste un boleto ({ticket}). Sorteo en {nights} noches.";

    [Tooltip("Whether to show an alert confirming the ticket purchase.")]
    [SerializeField] private bool notifyOnPurchase = true;

    /// <summary>
    /// Min and max are swapped if entered backwards; for example min 20 and max 1 read as 1 and 20.
    /// </summary>
    public int MinNumber => Mathf.Min(minNumber, maxNumber);
    public int MaxNumber => Mathf.Max(minNumber, maxNumber);
    /// <summary>
    /// With the default 1 to 20 this is 20; since the getters keep min at or below max, the count
    /// is at least 1.
    /// </summary>
    public int PoolSize => Mathf.Max(0, MaxNumber - MinNumber + 1);
    /// <summary>
    /// Keeps the pick count between 1 and the pool size; for example 25 over a pool of 20 becomes
    /// 20, and 0 becomes 1.
    /// </summary>
    public int NumbersToPick => Mathf.Clamp(numbersToPick, 1, Mathf.Max(1, PoolSize));
    public int CycleLengthNights => Mathf.Max(1, cycleLengthNights);
    public int MaxTicketsPerCycle => Mathf.Max(1, maxTicketsPerCycle);
    public int TicketPrice => Mathf.Max(0, ticketPrice);
    public bool UseOrcCurrency => useOrcCurrency;
    public float OrcRateFallback => Mathf.Max(1f, orcRateFallback);

    /// <summary>
    /// The jackpot is defined as matching every picked number, so it follows NumbersToPick rather
    /// than any tier's matchCount.
    /// </summary>
    public int JackpotMatchCount => NumbersToPick;
    /// <summary>
    /// As with the number range, the two percentages are swapped if entered backwards, so min never
    /// exceeds max.
    /// </summary>
    public int JackpotTaxMinPercent => Mathf.Min(jackpotTaxMinPercent, jackpotTaxMaxPercent);
    public int JackpotTaxMaxPercent => Mathf.Max(jackpotTaxMinPercent, jackpotTaxMaxPercent);

    public int JackpotPrizeAmount
    {
        get
        {
            // Takes the largest prizeAmount over all non-null tiers, without looking at isJackpot.
            // The defaults give 50000, and a null or empty list gives 0.
            int best = 0;
            if (prizeTiers != null)
            {
                for (int i = 0; i < prizeTiers.Count; i++)
                {
                    if (prizeTiers[i] != null && prizeTiers[i].prizeAmount > best)
                    {
                        best = prizeTiers[i].prizeAmount;
                    }
                }
            }

            return best;
        }
    }

    public Sprite AlertIcon => alertIcon;
    public bool NotifyOnWin => notifyOnWin;
    public bool NotifyOnLoss => notifyOnLoss;
    public bool NotifyOnPurchase => notifyOnPurchase;
    public string JackpotMessageFormat => jackpotMessageFormat;
    public string WinMessageFormat => winMessageFormat;
    public string LoseMessageFormat => loseMessageFormat;
    public string PurchaseMessageFormat => purchaseMessageFormat;
    public IReadOnlyList<LotteryPrizeTier> PrizeTiers => prizeTiers;

    public LotteryPrizeTier GetPrizeTier(int matchCount)
    {
        if (prizeTiers == null)
        {
            return null;
        }

        // When several tiers share a match count, the one with the highest prize wins. With the
        // defaults, 4 returns the 2500 tier, and a count of 2 has no tier and returns null.
        LotteryPrizeTier best = null;
        for (int i = 0; i < prizeTiers.Count; i++)
        {
            LotteryPrizeTier tier = prizeTiers[i];
            if (tier != null && tier.matchCount == matchCount)
            {
                if (best == null || tier.prizeAmount > best.prizeAmount)
                {
                    best = tier;
                }
            }
        }

        return best;
    }

    // Validates a chosen set of numbers without mutating anything on failure:
    // the caller decides what to do with the reason.
    public bool IsValidPick(IReadOnlyList<int> numbers, out string error)
    {
        error = null;

        // The count check runs first, so a list of the wrong length reports that error even if its
        // values are also out of range.
        if (numbers == null || numbers.Count != NumbersToPick)
        {
            error = $"Tienes que elegir exactamente {NumbersToPick} numeros.";
            return false;
        }

        // Values are checked in list order and the first failure wins; with {0, 5, 5, 9, 12} the
        // range error for 0 is reported before the duplicate 5 is ever reached.
        HashSet<int> seen = new HashSet<int>();
        for (int i = 0; i < numbers.Count; i++)
        {
            int value = numbers[i];
            if (value < MinNumber || value > MaxNumber)
            {
                error = $"Los numeros deben estar entre {MinNumber} y {MaxNumber}.";
                return false;
            }

            // HashSet.Add returns false for a value already present, which is what flags the
            // repeat.
            if (!seen.Add(value))
            {
                error = "No puedes repetir numeros.";
                return false;
            }
        }

        return true;
    }
}
