/*
 * Computes an investment's nightly income, resale value and risk ratings from two inputs. The
 * first is a spec of tuning values copied from InvestData by CreateSpec; the second is a runtime
 * state (contribution, market state, resilience, seed and capital impairment) copied by
 * CreateState. ResolveNightlyReturn rolls the next Bear, Base or Bull market state and a variance
 * from a seeded linear congruential generator, then advances capital impairment. It returns the
 * new seed, market state and impairment for the caller to store. Income splits into a baseline
 * plus a contribution return, and only an exposed share of it feels the market multiplier and
 * variance. Sell value and both risk figures reuse the same contribution, market and impairment
 * helpers.
 */
using System;
using UnityEngine;

public static class InvestmentEconomyCalculator
{
    /// <summary>
    /// Lowest ratio of contribution income to investment income. It is used by the legacy curve and
    /// by the derived terminal target.
    /// </summary>
    public const float MinimumContributionEfficiency = 0.35f;

    public static InvestmentEconomySpec CreateSpec(InvestData investment)
    {
        // A story yield upgrade replaces the baseline, expected and terminal daily earnings with
        // their upgraded values.
        bool upgraded = investment.HasStoryYieldUpgrade;
        var spec = new InvestmentEconomySpec
        {
            investMoney = investment.investMoney,
            sellValue = investment.sellValue,
            dailyEarned = upgraded ? investment.upgradedBaselineDailyEarned : investment.dailyEarned,
            expectedDailyEarned = upgraded ? investment.upgradedBaselineDailyEarned : investment.expectedDailyEarned,
            maxDailyContribute = investment.maxDailyContribute,
            targetTerminalDailyEarned = upgraded ? investment.upgradedTerminalDailyEarned : investment.targetTerminalDailyEarned,
            contributionGrowthExponent = investment.contributionGrowthExponent,
            contributionMarketExposurePercent = investment.ContributionMarketExposurePercent,
            defaultMarketState = investment.defaultMarketState,
            bearMultiplierPercent = investment.bearMultiplierPercent,
            baseMultiplierPercent = investment.baseMultiplierPercent,
            bullMultiplierPercent = investment.bullMultiplierPercent,
            varianceMinPercent = investment.varianceMinPercent,
            varianceMaxPercent = investment.varianceMaxPercent,
            volatilityPercent = investment.VolatilityPercent,
            marketRegimeVolatilityPercent = investment.MarketRegimeVolatilityPercent,
            contributionSellRecoveryPercent = Mathf.Clamp(investment.contributionSellRecoveryPercent, 0, 150),
            sellYieldPremiumPercent = Mathf.Clamp(investment.sellYieldPremiumPercent, 0, 300),
            bearSellMultiplierPercent = Mathf.Max(0, investment.bearSellMultiplierPercent),
            baseSellMultiplierPercent = Mathf.Max(0, investment.baseSellMultiplierPercent),
            bullSellMultiplierPercent = Mathf.Max(0, investment.bullSellMultiplierPercent),
            baseToBearChancePercent = investment.baseToBearChancePercent,
            baseToBullChancePercent = investment.baseToBullChancePercent,
            bearToBaseChancePercent = investment.bearToBaseChancePercent,
            bullToBaseChancePercent = investment.bullToBaseChancePercent,
            initialMarketResilience = investment.initialMarketResilience,
            maxMarketResilience = investment.maxMarketResilience,
            bearTargetImpairmentPercent = Mathf.Clamp(investment.bearTargetImpairmentPercent, 0, 90),
            impairmentReversionPercent = Mathf.Clamp(investment.impairmentReversionPercent, 1, 100),
            impairmentResilienceDivisor = Mathf.Max(1, investment.impairmentResilienceDivisor)
        };
        // An active story phase adjusts the spec after every field is set. With no phase, the spec
        // is returned as built.
        investment.ActiveStoryPhase?.Apply(ref spec);
        return spec;
    }

    public static InvestmentEconomyState CreateState(InvestData investment)
    {
        return new InvestmentEconomyState
        {
            dailyContribute = investment.DailyContribute,
            marketState = investment.MarketState,
            marketResilience = investment.MarketResilience,
            randomSeed = investment.RandomSeed,
            capitalImpairmentPercent = investment.CapitalImpairmentPercent
        };
    }

    public static int ResolveBaselineDailyEarned(InvestmentEconomySpec spec)
    {
        // Expected earnings are used when positive, otherwise plain daily earnings. The result is
        // never negative.
        int baselineDailyEarned = spec.expectedDailyEarned > 0
            ? spec.expectedDailyEarned
            : spec.dailyEarned;
        return Mathf.Max(0, baselineDailyEarned);
    }

    public static int ResolveTargetTerminalDailyEarned(InvestmentEconomySpec spec)
    {
        int baselineDailyEarned = ResolveBaselineDailyEarned(spec);
        // A published terminal target is used only when it exceeds the baseline. Otherwise a
        // target is derived from the maximum contribution.
        if (spec.targetTerminalDailyEarned > baselineDailyEarned)
        {
            return spec.targetTerminalDailyEarned;
        }

        float investmentToIncomeRatio = spec.investMoney > 0
            ? (float)baselineDailyEarned / spec.investMoney
            : 1f;
        // Example: baseline 20, investMoney 1000 and maxDailyContribute 600 give 600 × 0.02 × 0.35
        // = 4.2, rounded to 4, so the terminal target is 24. With investMoney 0 the ratio becomes
        // 1.
        int derivedMaxContribution = Mathf.RoundToInt(
            Mathf.Max(0, spec.maxDailyContribute)
            * investmentToIncomeRatio
            * MinimumContributionEfficiency);

        return baselineDailyEarned + derivedMaxContribution;
    }

    public static int ResolveContributionReturn(
        InvestmentEconomySpec spec,
        int dailyContribute)
    {
        // Negative contributions count as 0 and those above the cap count as the cap. A
        // non-positive cap forces 0.
        dailyContribute = Mathf.Clamp(dailyContribute, 0, Mathf.Max(0, spec.maxDailyContribute));

        int baselineDailyEarned = ResolveBaselineDailyEarned(spec);
        int targetTerminalDailyEarned = ResolveTargetTerminalDailyEarned(spec);

        // Exponent curve: anchored to the published terminal yield target.
        if (spec.targetTerminalDailyEarned > baselineDailyEarned && spec.maxDailyContribute > 0)
        {
            // Only a published target reaches this branch; a derived target takes the fallback
            // below. Example: baseline 20, target 60, cap 100, contribution 25 and exponent 1 give
            // progress 0.25 and a return of 40 × 0.25 = 10.
            float progress = GetContributionProgressMultiplier(spec, dailyContribute);
            int liveReturn = Mathf.RoundToInt((targetTerminalDailyEarned - baselineDailyEarned) * progress);
            return liveReturn;
        }

        // Legacy fallback for catalogues without published growth targets.
        float investmentToIncomeRatio = spec.investMoney > 0
            ? (float)baselineDailyEarned / spec.investMoney
            : 1f;
        // Efficiency shrinks as contribution grows. Baseline 20, investMoney 1000, cap 100 and
        // contribution 50 give efficiency 0.35 / 0.675 ≈ 0.52 and a return of 50 × 0.02 × 0.52 ≈
        // 0.52, rounded to 1.
        float efficiency = GetContributionEfficiencyMultiplier(spec, dailyContribute);
        int legacyReturn = Mathf.RoundToInt(dailyContribute * investmentToIncomeRatio * efficiency);

        return legacyReturn;
    }

    public static InvestmentEconomyResult ResolveNightlyReturn(
        InvestmentEconomySpec spec,
        InvestmentEconomyState state,
        bool mutateRuntimeState,
        MarketClimate climate = MarketClimate.Neutral)
    {
        // Resilience is held within 0..maxMarketResilience, and a zero seed becomes 1 before any
        // roll.
        state.marketResilience = ClampMarketResilience(spec, state.marketResilience);
        if (state.randomSeed == 0)
        {
            state.randomSeed = 1;
        }

        // With mutateRuntimeState false, the market state and impairment stay as given. The
        // variance roll below still advances the returned seed.
        InvestmentMarketState nextMarketState = mutateRuntimeState
            ? ResolveNextMarketState(spec, state.marketState, state.marketResilience, climate, ref state.randomSeed)
            : state.marketState;

        float capitalImpairmentPercent = mutateRuntimeState
            ? AdvanceCapitalImpairment(spec, state.capitalImpairmentPercent, nextMarketState, state.marketResilience)
            : state.capitalImpairmentPercent;

        int baselineDailyEarned = ResolveBaselineDailyEarned(spec);
        int contributionReturn = ResolveContributionReturn(spec, state.dailyContribute);
        // Example: baseline 20, contribution return 10 and exposure 40% give exposed 4, stable 6
        // and an exposed income base of 24.
        int clampedExposure = Mathf.Clamp(spec.contributionMarketExposurePercent, 0, 100);
        int exposedContributionReturn = Mathf.RoundToInt(contributionReturn * (clampedExposure / 100f));
        int stableContributionReturn = Mathf.Max(0, contributionReturn - exposedContributionReturn);
        int exposedIncomeBase = baselineDailyEarned + exposedContributionReturn;

        // The expected return prices the exposed base at the current state's multiplier without
        // variance; the actual return uses the next state and the rolled variance. Continuing the
        // example, Base 100% and Bull 150% with variance 1.1 give expected 24 and actual 39.6,
        // rounded to 40, so gross returns are 30 and 46.
        float expectedStateMultiplier = GetMarketStateMultiplier(spec, state.marketState);
        float actualStateMultiplier = GetMarketStateMultiplier(spec, nextMarketState);

        int expectedMarketAffectedReturn = Mathf.RoundToInt(exposedIncomeBase * expectedStateMultiplier);
        float varianceMultiplier = GetVarianceMultiplier(spec, ref state.randomSeed);
        int actualMarketAffectedReturn = Mathf.RoundToInt(
            exposedIncomeBase * actualStateMultiplier * varianceMultiplier);

        // Stable contribution income bypasses market and variance, and both gross returns are
        // floored at zero.
        int expectedGrossReturn = Mathf.Max(0, expectedMarketAffectedReturn + stableContributionReturn);
        int actualGrossReturn = Mathf.Max(0, actualMarketAffectedReturn + stableContributionReturn);

        return new InvestmentEconomyResult
        {
            expectedGrossReturn = expectedGrossReturn,
            actualGrossReturn = actualGrossReturn,
            contributionReturn = contributionReturn,
            stableContributionReturn = stableContributionReturn,
            exposedContributionReturn = exposedContributionReturn,
            varianceMultiplier = varianceMultiplier,
            marketState = nextMarketState,
            randomSeed = state.randomSeed,
            capitalImpairmentPercent = capitalImpairmentPercent
        };
    }

    public static int ResolveSellValue(InvestmentEconomySpec spec, InvestmentEconomyState state)
    {
        // Resale adds back part of the contributed money and a premium on contribution income,
        // then applies impairment and market scaling. Example: sellValue 500 and dailyContribute
        // 100 at 50% recovery add 50. A contribution return of 10 at a 200% premium adds 20. Then
        // 570 × 0.8 (20% impairment) × 1.0 (Base) gives 456.
        int contributionReturn = ResolveContributionReturn(spec, state.dailyContribute);
        int clampedSellRecovery = Mathf.Clamp(spec.contributionSellRecoveryPercent, 0, 150);
        int contributionRecovery = Mathf.RoundToInt(
            Mathf.Max(0, state.dailyContribute) * clampedSellRecovery / 100f);
        int clampedYieldPremium = Mathf.Clamp(spec.sellYieldPremiumPercent, 0, 300);
        int contributedYieldPremium = Mathf.RoundToInt(contributionReturn * clampedYieldPremium / 100f);
        int recoveredValue = Mathf.Max(0,
            spec.sellValue + contributionRecovery + contributedYieldPremium);

        return Mathf.RoundToInt(recoveredValue
            * GetCapitalImpairmentMultiplier(state.capitalImpairmentPercent)
            * GetSellMarketMultiplier(spec, state.marketState));
    }

    public static bool UsesCapitalImpairment(InvestmentEconomySpec spec)
    {
        // Capital impairment is modeled only when the spec sets a positive bear impairment target.
        return spec.bearTargetImpairmentPercent > 0;
    }

    public static int ResolveRiskPercent(InvestmentEconomySpec spec, InvestmentEconomyState state)
    {
        // Overall risk is the larger of the income swing and the resale drop.
        return Mathf.Max(
            ResolveIncomeRiskPercent(spec, state),
            ResolveResaleRiskPercent(spec, state));
    }

    public static int ResolveIncomeRiskPercent(
        InvestmentEconomySpec spec,
        InvestmentEconomyState state)
    {
        int baseline = ResolveBaselineDailyEarned(spec);
        // With no baseline and no contribution, risk is measured as if the maximum contribution
        // were made, since otherwise every yield would be zero.
        if (baseline == 0 && state.dailyContribute == 0)
        {
            state.dailyContribute = Mathf.Max(0, spec.maxDailyContribute);
        }

        int contribution = ResolveContributionReturn(spec, state.dailyContribute);
        int exposed = Mathf.RoundToInt(contribution * Mathf.Clamp(spec.contributionMarketExposurePercent, 0, 100) / 100f);
        int stable = contribution - exposed;
        int exposedIncome = baseline + exposed;
        // Expected yield uses the Base multiplier with no variance. Worst and best pair the lowest
        // and highest state multipliers with the widened variance bounds. Example: exposed income
        // 24, stable 6, multipliers 60/100/150 and variance 80..120% give expected 30, worst 17.52
        // and best 49.2. That makes downside 0.42, upside 0.64 and risk 64.
        float expectedYield = exposedIncome * GetMarketStateMultiplier(spec, InvestmentMarketState.Base) + stable;
        float minFactor = Mathf.Min(
            spec.bearMultiplierPercent,
            Mathf.Min(spec.baseMultiplierPercent, spec.bullMultiplierPercent)) / 100f;
        float maxFactor = Mathf.Max(
            spec.bearMultiplierPercent,
            Mathf.Max(spec.baseMultiplierPercent, spec.bullMultiplierPercent)) / 100f;
        int halfVolatility = Mathf.RoundToInt(
            Mathf.Clamp(spec.volatilityPercent, 0, 100) * 0.25f);
        float minVariance = Mathf.Max(
            0,
            Mathf.Min(spec.varianceMinPercent, spec.varianceMaxPercent) - halfVolatility) / 100f;
        float maxVariance = Mathf.Max(
            0,
            Mathf.Max(spec.varianceMinPercent, spec.varianceMaxPercent) + halfVolatility) / 100f;
        float worst = stable + exposedIncome * Mathf.Max(0f, minFactor) * minVariance;
        float best = stable + exposedIncome * Mathf.Max(0f, maxFactor) * maxVariance;
        float downside = expectedYield > 0f ? Mathf.Max(0f, 1f - worst / expectedYield) : 0f;
        // With no expected yield, any positive best case counts as full upside risk.
        float upside = expectedYield > 0f ? Mathf.Max(0f, best / expectedYield - 1f) : best > 0f ? 1f : 0f;
        float risk = Mathf.Max(downside, upside);

        return Mathf.Clamp(Mathf.RoundToInt(risk * 100f), 0, 100);
    }

    public static int ResolveResaleRiskPercent(
        InvestmentEconomySpec spec,
        InvestmentEconomyState state,
        long investedCapital = -1L)
    {
        // When the caller passes a negative value, capital defaults to investMoney plus the
        // current daily contribution.
        long capital = investedCapital >= 0L
            ? investedCapital
            : (long)Mathf.Max(0, spec.investMoney) + state.dailyContribute;
        int current = ResolveSellValue(spec, state);
        int floor = current;
        // The floor is the lowest sell value across enum values 0 to 2 of the market state. A Bear
        // state with impairment raised to at least its bear target is also included.
        for (int i = 0; i < 3; i++)
        {
            var market = state;
            market.marketState = (InvestmentMarketState)i;
            floor = Mathf.Min(floor, ResolveSellValue(spec, market));
        }
        state.marketState = InvestmentMarketState.Bear;
        state.capitalImpairmentPercent = Mathf.Max(
            state.capitalImpairmentPercent,
            GetBearImpairmentTarget(spec, state.marketResilience));
        floor = Mathf.Min(floor, ResolveSellValue(spec, state));
        // Risk is the share of the larger of capital and current value that the floor would lose.
        // Capital 1000, current 900 and floor 600 give 40.
        double exposure = Math.Max(capital, current);
        if (exposure <= 0) return 0;
        return Mathf.Clamp((int)Math.Round(100.0 * (1.0 - floor / exposure)), 0, 100);
    }

    public static float GetCapitalImpairmentMultiplier(float capitalImpairmentPercent)
    {
        // Impairment above 90% counts as 90%, so the multiplier never falls below 0.1.
        return Mathf.Clamp01(1f - Mathf.Clamp(capitalImpairmentPercent, 0f, 90f) / 100f);
    }

    public static int GetBearImpairmentTarget(InvestmentEconomySpec spec, int marketResilience)
    {
        if (!UsesCapitalImpairment(spec))
            return 0;

        // Resilience lowers the bear target. Target 40, resilience 30 and divisor 10 give 37, and
        // results stay within 0..90.
        int divisor = Mathf.Max(1, spec.impairmentResilienceDivisor);
        return Mathf.Clamp(
            spec.bearTargetImpairmentPercent - (Mathf.Max(0, marketResilience) / divisor),
            0, 90);
    }

    // Bear-type crises depress the asset's capital for a while; when the market relaxes
    // it recovers part of the way back instead of resetting.
    public static float AdvanceCapitalImpairment(
        InvestmentEconomySpec spec,
        float capitalImpairmentPercent,
        InvestmentMarketState marketState,
        int marketResilience)
    {
        float current = Mathf.Clamp(capitalImpairmentPercent, 0f, 90f);
        if (!UsesCapitalImpairment(spec))
            return 0f;

        float target = marketState == InvestmentMarketState.Bear
            ? GetBearImpairmentTarget(spec, marketResilience)
            : 0f;

        // Each night, impairment moves a fixed share of the way toward its target. From 0 toward
        // 37 at 25%, it reaches 9.25, then about 16.2. Outside Bear the target is 0, and
        // impairment decays the same way.
        float reversion = Mathf.Clamp(spec.impairmentReversionPercent, 1, 100) / 100f;
        float moved = current + ((target - current) * reversion);

        // Small stale impairment fades away so it leaves no permanent residue.
        if (target <= 0f && moved < 0.5f)
            return 0f;

        return Mathf.Clamp(moved, 0f, 90f);
    }

    public static int GetSellMultiplierPercent(
        InvestmentEconomySpec spec,
        InvestmentMarketState marketState)
    {
        // Bull uses its own multiplier. Any state other than Bear and Bull uses the base
        // multiplier.
        switch (marketState)
        {
            case InvestmentMarketState.Bear:
                // When the bear is modeled as capital impairment, the "slow sale" happens on the
                // asset value itself. A sale still paying into a discounted market would double count.
                if (UsesCapitalImpairment(spec))
                    return spec.baseSellMultiplierPercent;
                return spec.bearSellMultiplierPercent;
            case InvestmentMarketState.Bull:
                return spec.bullSellMultiplierPercent;
            default:
                return spec.baseSellMultiplierPercent;
        }
    }

    public static float GetSellMarketMultiplier(
        InvestmentEconomySpec spec,
        InvestmentMarketState marketState)
    {
        int percent = GetSellMultiplierPercent(spec, marketState);
        // Negative percentages become a zero multiplier; 150 becomes 1.5.
        return Mathf.Max(0f, percent) / 100f;
    }

    public static int GetMarketMultiplierPercent(
        InvestmentEconomySpec spec,
        InvestmentMarketState marketState)
    {
        switch (marketState)
        {
            case InvestmentMarketState.Bear:
                return spec.bearMultiplierPercent;
            case InvestmentMarketState.Bull:
                return spec.bullMultiplierPercent;
            default:
                return spec.baseMultiplierPercent;
        }
    }

    public static float GetMarketStateMultiplier(
        InvestmentEconomySpec spec,
        InvestmentMarketState marketState)
    {
        int percent = GetMarketMultiplierPercent(spec, marketState);
        // Same conversion as the sell multiplier: negatives floor at zero.
        return Mathf.Max(0f, percent) / 100f;
    }

    public static int GetBaseToBearChance(InvestmentEconomySpec spec, int marketResilience)
    {
        // Example: baseToBear 15, resilience 24 and regime volatility 50 give 15 − 2 + 5 = 18.
        // Resilience lowers the chance of entering Bear, and the result stays within 2..45.
        return Mathf.Clamp(
            spec.baseToBearChancePercent - (marketResilience / 12) + GetVolatilityBaseDriftBonus(spec),
            2,
            45);
    }

    public static int GetBaseToBullChance(InvestmentEconomySpec spec, int marketResilience)
    {
        // Resilience raises the chance of entering Bull by one point per 15.
        return Mathf.Clamp(
            spec.baseToBullChancePercent + (marketResilience / 15) + GetVolatilityBaseDriftBonus(spec),
            2,
            45);
    }

    public static int GetBearToBaseChance(InvestmentEconomySpec spec, int marketResilience)
    {
        // Resilience speeds recovery from Bear by one point per 6. Regime volatility adds one
        // point per 15 to both exit chances.
        return Mathf.Clamp(
            spec.bearToBaseChancePercent + (marketResilience / 6) + GetVolatilityReversionBonus(spec),
            10,
            75);
    }

    public static int GetBullToBaseChance(InvestmentEconomySpec spec, int marketResilience)
    {
        // Resilience makes a Bull last longer by lowering its exit chance one point per 10.
        return Mathf.Clamp(
            spec.bullToBaseChancePercent - (marketResilience / 10) + GetVolatilityReversionBonus(spec),
            4,
            60);
    }

    static InvestmentMarketState ResolveNextMarketState(
        InvestmentEconomySpec spec,
        InvestmentMarketState marketState,
        int marketResilience,
        MarketClimate climate,
        ref int randomSeed)
    {
        // The climate drift bonus applies only in matching climates. Correction adds to entering
        // Bear and leaving Bull; Rally adds to entering Bull and leaving Bear.
        int climateBonus = MarketClimateCalculator.GetAssetDriftBonus(spec.marketRegimeVolatilityPercent,
            marketResilience, climate);
        int correctionBonus = climate == MarketClimate.Correction ? climateBonus : 0;
        int rallyBonus = climate == MarketClimate.Rally ? climateBonus : 0;

        // One roll in 0..100 decides the move. Exit chances are capped at 80, and each entry
        // chance at 60.
        float roll = NextDeterministicFloat01(ref randomSeed) * 100f;
        switch (marketState)
        {
            case InvestmentMarketState.Bear:
                if (roll <= Mathf.Min(GetBearToBaseChance(spec, marketResilience) + rallyBonus, 80))
                    return InvestmentMarketState.Base;
                return marketState;
            case InvestmentMarketState.Bull:
                if (roll <= Mathf.Min(GetBullToBaseChance(spec, marketResilience) + correctionBonus, 80))
                    return InvestmentMarketState.Base;
                return marketState;
            default:
            {
                int bearChance = Mathf.Min(GetBaseToBearChance(spec, marketResilience) + correctionBonus, 60);
                int bullChance = Mathf.Min(GetBaseToBullChance(spec, marketResilience) + rallyBonus, 60);
                // Bear and Bull share one roll in consecutive bands. With chances 18 and 12, a
                // roll up to 18 gives Bear, up to 30 gives Bull, and anything higher stays Base.
                if (roll <= bearChance)
                    return InvestmentMarketState.Bear;
                if (roll <= bearChance + bullChance)
                    return InvestmentMarketState.Bull;
                return marketState;
            }
        }
    }

    static float GetVarianceMultiplier(InvestmentEconomySpec spec, ref int randomSeed)
    {
        // Reversed bounds are swapped, then each side widens by a quarter of the volatility. For
        // example, 90..110 with volatility 40 becomes 80..120, and a roll of 0.5 gives 1.0.
        int minPercent = Mathf.Min(spec.varianceMinPercent, spec.varianceMaxPercent);
        int maxPercent = Mathf.Max(spec.varianceMinPercent, spec.varianceMaxPercent);

        int halfVolatilityWidth = Mathf.RoundToInt(Mathf.Clamp(spec.volatilityPercent, 0, 100) * 0.25f);
        minPercent -= halfVolatilityWidth;
        maxPercent += halfVolatilityWidth;

        float roll = NextDeterministicFloat01(ref randomSeed);
        float variancePercent = Mathf.Lerp(minPercent, maxPercent, roll);
        return Mathf.Max(0f, variancePercent) / 100f;
    }

    static float GetContributionEfficiencyMultiplier(
        InvestmentEconomySpec spec,
        int dailyContribute)
    {
        // A non-positive cap gives no contribution efficiency.
        if (spec.maxDailyContribute <= 0)
        {
            return 0f;
        }

        float progress = Mathf.Clamp01(dailyContribute / (float)spec.maxDailyContribute);
        // Efficiency falls from 1 at zero contribution to 0.35 at the cap.
        return MinimumContributionEfficiency / (MinimumContributionEfficiency + 0.65f * progress);
    }

    static float GetContributionProgressMultiplier(
        InvestmentEconomySpec spec,
        int dailyContribute)
    {
        if (spec.maxDailyContribute <= 0)
        {
            return 0f;
        }

        float progress = Mathf.Clamp01(dailyContribute / (float)spec.maxDailyContribute);
        // Exponents are clamped to 0.25..3, and a non-positive value uses 0.85. Above 1 the return
        // grows slowly at first; below 1 it rises early.
        float exponent = spec.contributionGrowthExponent > 0f
            ? Mathf.Clamp(spec.contributionGrowthExponent, 0.25f, 3f)
            : 0.85f;
        return Mathf.Pow(progress, exponent);
    }

    static int ClampMarketResilience(InvestmentEconomySpec spec, int marketResilience)
    {
        // A negative maximum collapses the range to zero.
        return Mathf.Clamp(marketResilience, 0, Mathf.Max(0, spec.maxMarketResilience));
    }

    static int GetVolatilityBaseDriftBonus(InvestmentEconomySpec spec)
    {
        // Volatility 0..100 adds up to 10 points to each Base exit chance. The reversion bonus
        // below adds up to 6.
        return Mathf.Clamp(spec.marketRegimeVolatilityPercent, 0, 100) / 10;
    }

    static int GetVolatilityReversionBonus(InvestmentEconomySpec spec)
    {
        return Mathf.Clamp(spec.marketRegimeVolatilityPercent, 0, 100) / 15;
    }

    static float NextDeterministicFloat01(ref int randomSeed)
    {
        // Linear congruential step. Masking to 31 bits keeps the seed non-negative, so the result
        // lies in 0..1.
        long next = ((long)randomSeed * 1103515245L + 12345L) & 0x7fffffff;
        randomSeed = (int)next;
        return randomSeed / (float)int.MaxValue;
    }
}
