namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    /// <summary>
    /// High-level lifecycle for an endless arena session.
    /// </summary>
    public enum RoguelikeArenaState
    {
        /// <summary>
        /// Inactive is zero; Completed and Failed both come before CleaningUp.
        /// </summary>
        Inactive,
        Starting,
        WaveIntro,
        WaveActive,
        WaveCleared,
        Completed,
        Failed,
        CleaningUp
    }
}
