/// <summary>
/// Two currency kinds, Common and Orc, numbered 0 and 1.
/// </summary>
public enum CurrencyType
{
    Common = 0,
    Orc = 1,
}
