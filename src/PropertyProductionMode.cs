/// <summary>
/// Where property output goes: kept as local stock, sold automatically, or shipped to inventory.
/// </summary>
public enum PropertyProductionMode
{
    LocalStock,
    AutomaticSale,
    ShipToInventory
}
