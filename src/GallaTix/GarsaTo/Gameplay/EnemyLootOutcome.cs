/*
 * Five loot drop results, from Nothing to CoinBundle; Nothing is the default.
 */
using UnityEngine;
using GallaTix.GarsaTo.Handlers;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum EnemyLootOutcome
    {
        Nothing,
        CommonItem,
        RareItem,
        SingleCoin,
        CoinBundle
    }
}
