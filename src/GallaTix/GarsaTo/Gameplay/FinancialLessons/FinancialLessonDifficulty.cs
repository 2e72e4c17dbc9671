namespace GallaTix.GarsaTo.Gameplay.FinancialLessons
{
    /// <summary>
    /// Represents the intended progression slot for a lesson. The enum intentionally
    /// names the blended ranges requested by designers instead of split bands because
    /// several real lesson sites fit between two adjacent complexities.
    /// </summary>
    public enum FinancialLessonDifficulty
    {
        /// <summary>
        /// Declared easiest to hardest, so comparing values orders lessons; inserting a rank
        /// renumbers all later ones.
        /// </summary>
        Basic,
        BasicIntermediate,
        Intermediate,
        IntermediateAdvanced,
        Advanced1,
        Advanced2,
        Advanced3
    }
}
