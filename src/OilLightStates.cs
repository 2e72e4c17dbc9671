/// <summary>
/// Oil light lifecycle states; None is value 0, the default for unset fields.
/// </summary>
public enum OilLightStates
{
    None,
    Equiped,
    Using,
    Recharging,
    Empty,
    Unequipped,
    NoOil
}
