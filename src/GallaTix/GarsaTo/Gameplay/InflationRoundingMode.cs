namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Stable rounding policies for scheduled inflation.
    /// Runtime code uses fixed-point integer factors for synchronized local and online clients.
    /// </summary>
    public enum InflationRoundingMode
    {
        /// <summary>
        /// Floor is zero, so an unset mode rounds down.
        /// </summary>
        Floor,
        Round,
        Ceil
    }
}
