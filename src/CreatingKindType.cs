/// <summary>
/// Two creating kinds, Random and SinglePoint, numbered 0 and 1.
/// </summary>
public enum CreatingKindType
{
    Random = 0,
    SinglePoint = 1,
}
