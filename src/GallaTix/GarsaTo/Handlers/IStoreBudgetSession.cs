using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Capability exposed by budget-constrained store sessions. The shared catalogue controller
    /// uses it for decorative-only upgrades without depending on the drone or a concrete store UI.
    /// </summary>
    public interface IStoreBudgetSession
    {
        StorageSettingsSO Catalog { get; }
        Sprite Logo { get; }
        Sprite BudgetIcon { get; }
        string Slogan { get; }
        string DecisionPrompt { get; }
        string BuyPrompt { get; }
        string BuyActionLabel { get; }
        string RefundLabel { get; }
        int Balance { get; }
        string BalanceCaption { get; }
        string Checklist { get; }

        bool IsPurchased(StoreItemData entry);
        string Describe(StoreItemData entry, int unitPrice);
        /// <summary>
        /// The out message is always assigned when the call returns, on success and failure alike.
        /// </summary>
        bool TryBuy(StoreItemData entry, int unitPrice, out string message);
        /// <summary>
        /// Takes no entry, so a refund cannot name a single item.
        /// </summary>
        bool TryRefund(out string message);
        void Closed();
    }
}
