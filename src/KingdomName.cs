/// <summary>
/// Four kingdom names, SunKingdom through FireKingdom, numbered 0 to 3.
/// </summary>
public enum KingdomName
{
    SunKingdom = 0,
    WaterKingdom = 1,
    EarthKingdom = 2,
    FireKingdom = 3,
}
