namespace GallaTix.GarsaTo.Gameplay.FinancialLessons
{
    /// <summary>
    /// Financial education concepts selected by one stable realm and site pair.
    /// Keeping the pedagogical category explicit also makes catalogue filtering testable.
    /// </summary>
    public enum FinancialLessonConcept
    {
        /// <summary>
        /// RevenueAndProfit is zero, so an unset lesson reads as it. Append new concepts at the
        /// end; inserting one shifts the value of every later concept.
        /// </summary>
        RevenueAndProfit,
        StoreOfValue,
        MediumOfExchange,
        UnitOfAccount,
        InterestRates,
        Loans,
        RiskAndReturn,
        Inflation,
        Budgeting,
        OpportunityCost,
        Liquidity,
        SunkCosts,
        PriceFormation,
        PurchasingPower,
        ExchangeRates,
        ExpectedValue,
        BusinessMargins,
        EthicalInvesting,
        AssetsAndLiabilities,
        CashFlow,
        Insurance,
        FinancialSafety
    }
}
