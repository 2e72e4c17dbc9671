namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Common semantic action for world objects that can be used by collision contact or key press.
    /// </summary>
    public interface IInteractor
    {
        /// <summary>
        /// Read-only here; only implementers decide when IsUsed changes.
        /// </summary>
        bool IsUsed { get; }
        void Interact();
        void Restart();
    }
}
