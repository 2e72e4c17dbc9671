/*
 * Deterministic market climate cycle: a neutral market builds pressure each night, and once
 * pressure is full a roll may start a Rally or Correction wave lasting a few nights, followed by a
 * cooldown before pressure builds again. All randomness comes from a linear congruential generator
 * whose seed lives in MarketClimateState, so the same starting state always yields the same
 * sequence. GetAssetDriftBonus turns the current climate into a bounded bonus.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public struct MarketClimateState
{
    public int climate;
    public int nightsRemaining;
    public int cooldownNights;
    public int pressure;
    public int randomSeed;

    public MarketClimate Climate => (MarketClimate)climate;
}

public static class MarketClimateCalculator
{
    public const int PressureThreshold   = 100;
    public const int MinPressurePerNight = 20;
    public const int MaxPressurePerNight = 55;
    public const int FireChancePercent   = 65;

    public const int MinRallyNights      = 2;
    public const int MaxRallyNights      = 4;
    public const int MinCorrectionNights = 1;
    public const int MaxCorrectionNights = 3;
    public const int MinCooldownNights   = 0;
    public const int MaxCooldownNights   = 2;

    public const int RallyTiltPercent = 55;

    public const int ClimateStrengthPercent = 12;

    public const int MaxAssetDriftBonus = 25;

    /// <summary>Avanza una noche; los recuentos de activos no se usan. Determinista vía
    /// MarketClimateState.randomSeed. Con clima activo sólo decrementa; en pausa sólo enfría.</summary>
    public static MarketClimateState AdvanceNight(MarketClimateState state, int bullCount, int bearCount, int eligibleCount)
    {
        return AdvanceNight(state);
    }

    public static MarketClimateState AdvanceNight(MarketClimateState state)
    {
        if (state.randomSeed == 0) state.randomSeed = 1;

        if (state.Climate != MarketClimate.Neutral)
        {
            state.nightsRemaining--;
            // When the wave ends, a cooldown of 0 to 2 nights is drawn; pressure stays at the 0 it
            // was reset to when the wave began.
            if (state.nightsRemaining <= 0)
            {
                state.climate = (int)MarketClimate.Neutral;
                state.nightsRemaining = 0;
                state.cooldownNights = NextInclusive(ref state.randomSeed, MinCooldownNights, MaxCooldownNights);
            }
            return state;
        }

        if (state.cooldownNights > 0)
        {
            state.cooldownNights--;
            return state;
        }

        int added = NextInclusive(ref state.randomSeed, MinPressurePerNight, MaxPressurePerNight);
        // Pressure is clamped into 0..100 before adding, then capped at 100. Example: 60 plus a
        // draw of 45 gives 100, which reaches the threshold.
        state.pressure = Mathf.Min(PressureThreshold, Mathf.Clamp(state.pressure, 0, PressureThreshold) + added);
        if (state.pressure < PressureThreshold) return state;

        // A failed 65% roll keeps pressure at 100, so each following neutral night rolls again.
        if (NextDeterministicFloat01(ref state.randomSeed) * 100f >= FireChancePercent) return state;

        // Rally is chosen with 55% probability and lasts 2 to 4 nights; Correction lasts 1 to 3.
        MarketClimate wave = NextDeterministicFloat01(ref state.randomSeed) * 100f < RallyTiltPercent
            ? MarketClimate.Rally : MarketClimate.Correction;
        state.climate = (int)wave;
        state.nightsRemaining = wave == MarketClimate.Rally
            ? NextInclusive(ref state.randomSeed, MinRallyNights, MaxRallyNights)
            : NextInclusive(ref state.randomSeed, MinCorrectionNights, MaxCorrectionNights);
        state.pressure = 0;
        return state;
    }

    /// <summary>Bono de drift durante una ola: proporcional a la volatilidad del régimen y
    /// reducido por la resiliencia del mercado. Siempre entre 0 y MaxAssetDriftBonus.</summary>
    public static int GetAssetDriftBonus(int marketRegimeVolatilityPercent, int marketResilience, MarketClimate climate)
    {
        if (climate == MarketClimate.Neutral) return 0;
        // Volatility is clamped to 0..100 and scaled by 12/50, then resilience/10 with integer
        // division is subtracted. Example: volatility 75 and resilience 25 give 18 - 2 = 16.
        int bonus = Mathf.RoundToInt(ClimateStrengthPercent * Mathf.Clamp(marketRegimeVolatilityPercent, 0, PressureThreshold) / 50f)
            - (Mathf.Max(0, marketResilience) / 10);

        return Mathf.Clamp(bonus, 0, MaxAssetDriftBonus);
    }

    private static int NextInclusive(ref int randomSeed, int minimum, int maximum)
    {
        // Scales a [0,1) draw to the range size; the Min guards the top end. Example: min 2, max
        // 4, draw 0.9 gives 2 + 2 = 4.
        return minimum + Mathf.Min(maximum - minimum, (int)(NextDeterministicFloat01(ref randomSeed) * (maximum - minimum + 1)));
    }

    private static float NextDeterministicFloat01(ref int randomSeed)
    {
        const int multiplier = 1103515245;
        const int increment = 12345;
        // The product is formed in long, masked to 31 bits and written back into the seed, so the
        // next draw continues the sequence.
        long next = ((long)randomSeed * multiplier + increment) & int.MaxValue;
        randomSeed = (int)next;
        // Dividing by 2^31 keeps the result in [0, 1).
        return randomSeed / (float)(int.MaxValue + 1d);
    }
}
