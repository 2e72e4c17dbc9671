/// <summary>
/// Four weapon families, Peinilla, Bubble, Drone and Fire, numbered 0 to 3.
/// </summary>
public enum BlacksmithWeaponFamily
{
    Peinilla = 0,
    Bubble = 1,
    Drone = 2,
    Fire = 3,
}
