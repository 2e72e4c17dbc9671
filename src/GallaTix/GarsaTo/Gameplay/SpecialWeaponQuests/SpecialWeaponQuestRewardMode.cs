/*
 * Whether the quest reward is a free NPC grant or a paid offer.
 */
namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    public enum SpecialWeaponQuestRewardMode
    {
        FreeNpcGrant,
        PaidNpcOffer
    }
}
