/*
 * Serializable snapshot of the level's economy state: the day, the last investment payout day, the
 * current rates and a tutorial flag.
 */
using System;

namespace GallaTix.GarsaTo.Gameplay
{
    [Serializable]
    public class Level3EconomyStateSave
    {
        public int level3EconomyDay;
        /// <summary>
        /// -1 is the starting value, lower than any day reached through the clamped day logic.
        /// </summary>
        public int lastInvestmentPayoutDay = -1;
        public float currentInflationMultiplier;
        public float currentOrcPerCommonRate;
        public bool firstBadOrcPayoutTutorialShown;
    }
}
