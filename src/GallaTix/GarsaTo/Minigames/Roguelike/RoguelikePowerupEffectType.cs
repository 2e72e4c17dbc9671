namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    /// <summary>
    /// Supported generic player power-up effects.
    /// </summary>
    public enum RoguelikePowerupEffectType
    {
        /// <summary>
        /// Heal is zero, so an unset power-up reads as Heal.
        /// </summary>
        Heal,
        BlastRadius,
        DamageBoost,
        MoveSpeedBoost,
        Shield
    }
}
