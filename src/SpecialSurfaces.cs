public enum SpecialSurfaces
{
    /// <summary>
    /// OutOfSurface is zero, so an unset state reads as airborne.
    /// </summary>
    OutOfSurface, // State indicating no surface contact, player is airborne and eg can't control movement
    MovingOnSurface, // Started moving from a stopped position on a special surface state
    StopMovingOnSurface // State indicating the player has stopped moving on a special surface
}
