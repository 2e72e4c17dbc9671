/*
 * Computes blacksmith forge prices that fall for poorer players, and keeps a short per-night
 * net-worth history. WealthPricingHistory stores up to three samples, one per new night, and its
 * Resolve averages the current value with the latest two. ForgeWealthPricing.Resolve maps a wealth
 * value to a price between a receipt's minimum and base cost, and Explanation formats the matching
 * breakdown text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class WealthPricingHistory
{
    public int lastNight = -1;
    public List<long> samples = new List<long>();

    public bool Record(int night, long netWorth)
    {
        // Only a later night records; a repeated or earlier night returns false and changes
        // nothing.
        if (night <= lastNight)
        {
            return false;
        }

        lastNight = night;
        samples ??= new List<long>();
        samples.Add(netWorth);
        while (samples.Count > 3)
        {
            samples.RemoveAt(0);
        }
        return true;
    }

    public long Resolve(long currentNetWorth)
    {
        if (samples == null || samples.Count == 0)
        {
            return currentNetWorth;
        }

        // Sums in decimal so adding large long values cannot overflow; samples 100, 200, 300 with
        // current 400 give (400+200+300)/3 = 300, truncated toward zero.
        decimal total = currentNetWorth;
        int count = 1;
        int firstIndex = Math.Max(0, samples.Count - 2);
        for (int i = firstIndex; i < samples.Count; i++)
        {
            total += samples[i];
            count++;
        }
        return (long)(total / count);
    }
}

public static class ForgeWealthPricing
{
    public static int Resolve(BlacksmithReceipts receipt, long wealth)
    {
        if (receipt == null)
        {
            return 0;
        }

        int baseCost = Mathf.Max(0, receipt.coinsNeeded);
        if (!receipt.useWealthPricing)
        {
            return baseCost;
        }

        int minimum = Mathf.Clamp(receipt.minimumCoinCost, 0, baseCost);
        long poorThreshold = Math.Max(0L, (long)receipt.lowWealthThreshold);
        long richThreshold = Math.Max(poorThreshold + 1, (long)receipt.highWealthThreshold);
        // t runs from 0 at or below the low threshold to 1 at or above the high one; the high
        // threshold is kept at least one above the low to avoid dividing by zero.
        double t = Math.Max(0.0, Math.Min(1.0, ((double)wealth - poorThreshold) / (richThreshold - poorThreshold)));
        // Rounds to the nearest 10: base 500, minimum 100, thresholds 1000 and 5000 and wealth
        // 3000 give t 0.5 and a price of 300.
        double discounted = Math.Round((minimum + (baseCost - minimum) * t) / 10.0, MidpointRounding.AwayFromZero) * 10.0;
        return (int)Math.Max(minimum, Math.Min(baseCost, discounted));
    }

    public static string Explanation(BlacksmithReceipts receipt, int price)
    {
        if (receipt == null || !receipt.useWealthPricing)
        {
            return string.Empty;
        }

        // The gap from the base cost is shown as the discount; with none, the max-fee text
        // appears.
        int discount = Math.Max(0, receipt.coinsNeeded - price);
        return discount <= 0
            ? $"Tarifa máxima: ${receipt.coinsNeeded:N0}\nSin ajuste adicional"
            : $"Tarifa base: ${receipt.coinsNeeded:N0}\nAyuda por patrimonio: −${discount:N0}";
    }
}
