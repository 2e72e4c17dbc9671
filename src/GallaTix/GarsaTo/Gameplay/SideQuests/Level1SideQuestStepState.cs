namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Visual completion state inferred by the radial up/right/down chain.
    /// </summary>
    public enum Level1SideQuestStepState
    {
        /// <summary>
        /// Done is zero, so an unset step reads as done, not pending.
        /// </summary>
        Done,
        Current,
        Pending
    }
}
