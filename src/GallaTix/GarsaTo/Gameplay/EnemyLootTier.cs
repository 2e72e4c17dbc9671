/*
 * Enemy loot tier; Regular is value 0 and the default.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum EnemyLootTier
    {
        Regular,
        Elite,
        Boss
    }
}
