/*
 * Field boar states from idle through windup, charge, recovery, stun and death.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum FieldBoarState
    {
        Idle,
        Chasing,
        Windup,
        Charging,
        Recovering,
        Stunned,
        Dead
    }
}
