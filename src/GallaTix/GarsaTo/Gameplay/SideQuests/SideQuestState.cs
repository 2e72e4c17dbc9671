namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Reusable availability/progress state shared by side-quest implementations.
    /// </summary>
    public enum SideQuestState
    {
        /// <summary>
        /// NotStarted is zero; Failed is an end state separate from Completed.
        /// </summary>
        NotStarted,
        Active,
        Completed,
        Failed
    }
}
