using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    /// <summary>
    /// Separates "use the challenge profile" from concrete overrides so replay modifiers
    /// do not need to remember a possibly stale original selection.
    /// </summary>
    public enum ChessPieceSetOverride
    {
        /// <summary>
        /// Member values are one higher than ChessPieceSet's; never cast between them.
        /// </summary>
        UseChallengeProfile,
        Classic,
        Orc
    }
}
