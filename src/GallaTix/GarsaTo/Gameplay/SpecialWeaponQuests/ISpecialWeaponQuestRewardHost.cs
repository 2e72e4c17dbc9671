namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// Lets the independent objective trigger reuse whatever dialogue entity the
    /// designer already assigned, without requiring a specific dialogue subtype.
    /// Implementers should remain interactable after presenting the offer: weapon
    /// acquisition is part of the NPC relationship, not the terminal end of
    /// their story radial.
    /// </summary>
    public interface ISpecialWeaponQuestRewardHost
    {
        /// <summary>
        /// No return value, so callers cannot tell whether the offer opened.
        /// </summary>
        void OpenSpecialWeaponRewardOffer();
    }
}
