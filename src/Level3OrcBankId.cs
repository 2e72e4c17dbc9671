/// <summary>
/// Identifies one of the three ORC banks that a loan quote refers to.
/// </summary>
public enum Level3OrcBankId
{
    AgriCredit,
    IndustrialBank,
    LiquidityDesk
}
