/*
 * Transform motion styles; None is value 0, the default for unset serialized fields.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum TransformAnimationType
    {
        None,
        Sway,
        Float,
        Spin,
        Bob,
        Pulse,
        Swing,
        Drift,
        Breathe,
        Wobble
    }
}
