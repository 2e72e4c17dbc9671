/*
 * Chooses how an antagonist appears: fading in or descending from above.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum AntagonistTransitionType
    {
        FadeIn,
        DescendFromAbove
    }
}
