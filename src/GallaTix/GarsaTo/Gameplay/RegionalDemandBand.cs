using GallaTix.GarsaTo.Gameplay;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Compact demand signal displayed by shortage contracts.
    /// </summary>
    public enum RegionalDemandBand
    {
        /// <summary>
        /// None is zero, so an unset band shows no demand.
        /// </summary>
        None,
        Urgent,
        Remaining
    }
}
