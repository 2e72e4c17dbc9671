/// <summary>
/// Two alert entry kinds, NPCInvestment and Property, numbered 0 and 1.
/// </summary>
public enum FinancialAlertEntryType
{
    NPCInvestment = 0,
    Property = 1,
}
