/*
 * Loot either rolls one outcome or guarantees an item plus a coin bundle.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum EnemyLootProfileMode
    {
        SingleOutcome,
        GuaranteedItemAndCoinBundle
    }
}
