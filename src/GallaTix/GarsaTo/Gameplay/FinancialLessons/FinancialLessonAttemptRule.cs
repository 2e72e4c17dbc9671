namespace GallaTix.GarsaTo.Gameplay.FinancialLessons
{
    /// <summary>
    /// First pass trains one-shot answer discipline. The three-attempt setup is
    /// reserved for advanced lessons while still enforcing a positive maximum.
    /// </summary>
    public enum FinancialLessonAttemptRule
    {
        /// <summary>
        /// Values equal attempt counts; the default 0 matches no member.
        /// </summary>
        OneShot = 1,
        ThreeAttempts = 3
    }
}
