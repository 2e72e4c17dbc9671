/// <summary>
/// Four chest states, Closed, Open, OpenSave and InventoryFilled, numbered 0 to 3.
/// </summary>
public enum ChestActionType
{
    Closed = 0,
    Open = 1,
    OpenSave = 2,
    InventoryFilled = 3,
}
