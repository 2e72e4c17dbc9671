namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// How the inventory requirement is satisfied. Obtain consumes a copy while
    /// TurnIn leaves the original physically in the carriel.
    /// </summary>
    public enum SpecialWeaponQuestItemRequirementMode
    {
        /// <summary>
        /// Obtain is zero, so an unset requirement consumes a copy.
        /// </summary>
        Obtain,
        TurnIn
    }
}
