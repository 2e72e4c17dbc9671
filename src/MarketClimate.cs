/// <summary>
/// Market mood presented visually by TradeWindstormController.
/// </summary>
public enum MarketClimate
{
    /// <summary>
    /// Neutral is zero, so an unset climate is neither rally nor correction.
    /// </summary>
    Neutral,
    Rally,
    Correction
}
