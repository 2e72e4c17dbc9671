namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    /// <summary>
    /// Closed set separating resource owners from geometry and simulation logic.
    /// ScriptableObject configuration remains swappable while code remains discoverable.
    /// </summary>
    public enum SpecialWeaponFamily
    {
        /// <summary>
        /// Bubble is zero, so an unset family reads as Bubble.
        /// </summary>
        Bubble,
        Drone,
        Fire,
        Bruma
    }
}
