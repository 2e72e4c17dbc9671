namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    /// <summary>
    /// Describes why an arena run ended.
    /// </summary>
    public enum RoguelikeRunEndReason
    {
        /// <summary>
        /// Completed is zero, so an unset reason reads as a completed run.
        /// </summary>
        Completed,
        Failed,
        Cancelled
    }
}
