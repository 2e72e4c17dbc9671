/*
 * How plentiful a trade good is; Common is value 0, the default.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    public enum TradeGoodAbundance
    {
        Common,
        Uncommon,
        Rare
    }
}
