namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// Controls whether a completed challenge record blocks future NPC-started attempts.
    /// Keeping cost separate from replay mode lets designers offer a paid key, a one-shot
    /// puzzle, or an unlimited rehearsal without changing the battle controller.
    /// </summary>
    public enum ChessChallengeReplayMode
    {
        /// <summary>
        /// Infinite is zero, so an unset challenge can be replayed without limit.
        /// </summary>
        Infinite,
        OneTime,
        RepeatableWithCost
    }
}
