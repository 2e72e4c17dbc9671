/*
 * Five scrap kinds, four part types plus Junk; Gear is value 0.
 */
namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    public enum ScrapFamily
    {
        Gear,
        Hinge,
        Spring,
        Mechanism,
        Junk
    }
}
