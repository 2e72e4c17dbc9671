/*
 * Special weapon quest phases; NotStarted is value 0, so it is the default.
 */
namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    public enum SpecialWeaponQuestPhase
    {
        NotStarted,
        Active,
        RewardAvailable,
        Acquired
    }
}
