namespace GallaTix.GarsaTo.Gameplay.Level4
{
    /// <summary>
    /// Save payload shared by the inner and external triggers of one ruin. The
    /// paired interactables deliberately carry the same persistent ID.
    /// </summary>
    [System.Serializable]
    public struct AshRouteShrineTargetData
    {
        /// <summary>
        /// False by default, so a ruin with nothing saved reads as inactive.
        /// </summary>
        public bool isActivated;
    }
}
