/// <summary>
/// One debt entry filled in by IDebtProvider: id, name, source, currency, balance, next installment
/// and collection time.
/// </summary>
public struct DebtSnapshot
{
    public string Id;
    public string DisplayName;
    public DebtSourceType SourceType;
    public MoneyType Currency;
    public int RemainingBalance;
    public int NextInstallment;
    public TimeOfDay CollectionTime;
}
