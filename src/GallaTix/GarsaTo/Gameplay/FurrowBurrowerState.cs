/*
 * Burrower states covering burrowing, eruption warning, eruption, exposure and death.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum FurrowBurrowerState
    {
        Idle,
        BurrowStart,
        Buried,
        EruptionWarning,
        Erupting,
        Exposed,
        Dead
    }
}
