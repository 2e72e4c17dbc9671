/// <summary>
/// Six canvas group identifiers, HUD through OrcMoneyCounter, numbered 0 to 5.
/// </summary>
public enum CanvasGroupType
{
    HUD = 0,
    Health = 1,
    Fuel = 2,
    TimeCounter = 3,
    MoneyCounter = 4,
    OrcMoneyCounter = 5,
}
