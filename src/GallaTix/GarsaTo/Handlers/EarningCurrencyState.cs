using System;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Owns the active minigame's wallet selection. Notifications let the HUD update at the
    /// moment the earning currency changes.
    /// </summary>
    public static class EarningCurrencyState
    {
        public static event Action<MoneyType> OnChanged;

        public static MoneyType Current { get; private set; }
        public static bool HasActiveLevelContext { get; private set; }

        /// <summary>
        /// Runs before scene load so that, with domain reload disabled in the editor, static state
        /// and stale subscribers do not survive between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForRuntimeLoad()
        {
            Current = MoneyType.Common;
            HasActiveLevelContext = false;
            OnChanged = null;
        }

        public static void ActivateLevelContext()
        {
            HasActiveLevelContext = true;
            // forceNotify makes subscribers hear about the reset even when Current is already
            // Common, so the HUD refreshes when a level starts or ends.
            Set(MoneyType.Common, forceNotify: true);
        }

        public static void DeactivateLevelContext()
        {
            HasActiveLevelContext = false;
            Set(MoneyType.Common, forceNotify: true);
        }

        /// <summary>
        /// True when earnings from the given source should go to the Orc wallet while a level
        /// context is active and Orc is the current currency. Shops and Orc payments are
        /// excluded so they keep their normal wallet rules.
        /// </summary>
        public static bool ShouldRedirectEarningsToOrc(ItemSourceType source)
        {
            if (!HasActiveLevelContext || Current != MoneyType.Orc)
            {
                return false;
            }

            // Every other source, including unknown ones, is redirected while the Orc context is
            // active.
            return source != ItemSourceType.Shop
                && source != ItemSourceType.Store
                && source != ItemSourceType.ShopPostBonus
                && source != ItemSourceType.ShopPreBonus
                && source != ItemSourceType.OrcPayment;
        }

        public static void Set(MoneyType currency)
        {
            Set(currency, forceNotify: false);
        }

        private static void Set(MoneyType currency, bool forceNotify)
        {
            // Listeners are only notified on a real change unless the caller forces it.
            if (!forceNotify && Current == currency)
            {
                return;
            }

            Current = currency;
            OnChanged?.Invoke(currency);
        }
    }
}
