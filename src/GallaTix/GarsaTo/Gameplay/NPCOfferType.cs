/*
 * Kinds of NPC offers: buying, selling, investments, property, shoe upgrades, repairs and scam
 * investments.
 */
using UnityEngine;
using GallaTix.GarsaTo.Gameplay;

namespace GallaTix.GarsaTo.Gameplay
{
    public enum NPCOfferType
    {
        BuyItem,
        SellItem,
        BuyInvestment,
        BuyProperty,
        UpgradeShoes,
        Repair,
        BuyScamInvestment
    }
}
