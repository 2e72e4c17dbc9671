/// <summary>
/// Exchange direction used by Gibberish while preserving Cash/ORC separation.
/// </summary>
public enum CurrencyConversionDirection
{
    /// <summary>
    /// CommonToOrc is zero, so an unset direction reads as CommonToOrc.
    /// </summary>
    CommonToOrc,
    OrcToCommon
}
