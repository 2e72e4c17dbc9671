/// <summary>
/// Snapshot returned when Alvarito proposes how the player can pay for one task.
/// It avoids partial charges because every payment channel is validated first.
/// </summary>
public struct TaskFinancingQuote
{
    public int Principal;
    public int InterestPercent;
    public int Installments;
    public int TotalDebt;
    public int DailyPayment;
    public int MissedPaymentLimit;
    /// <summary>
    /// Defaults to false with all amounts zero, so unset quotes read as invalid.
    /// </summary>
    public bool IsValid;
}
