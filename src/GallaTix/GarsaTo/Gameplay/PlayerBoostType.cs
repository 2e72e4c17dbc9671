namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Temporary player enhancement channels shared by Professor Robert support and mission side quests.
    /// </summary>
    public enum PlayerBoostType
    {
        /// <summary>
        /// Speed is zero, the default for unset boosts.
        /// </summary>
        Speed,
        Defense,
        Attack
    }

    /// <summary>
    /// Explicitly reports whether a temporary enhancement was accepted.
    /// This lets callers distinguish a successful no-op from a rejected incomplete request.
    /// </summary>
    public enum PlayerBoostApplyResult
    {
        /// <summary>
        /// The first three members mean the boost took effect; the last three mean it was not
        /// applied.
        /// </summary>
        Applied,
        Refreshed,
        ReplacedWithStronger,
        RejectedWeaker,
        InvalidConfiguration,
        MissingGameplayAuthority
    }
}
