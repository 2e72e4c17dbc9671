/*
 * Serializable currency settlement: nominal and credited amounts with their currencies, exchange
 * rate, common equivalent, devaluation drag and inflation multiplier.
 */
using System;

[Serializable]
public struct InvestmentCurrencySettlement
{
    public int nominalAmount;
    public MoneyType nominalCurrency;
    public int creditedAmount;
    public MoneyType creditedCurrency;
    public float exchangeRate;
    public int commonEquivalent;
    public int devaluationDrag;
    public float inflationMultiplier;
}
