/// <summary>
/// Store direction, buying or selling, with None as value 0 and the default.
/// </summary>
public enum StoreType
{
    None,
    Buy,
    Sell
}
