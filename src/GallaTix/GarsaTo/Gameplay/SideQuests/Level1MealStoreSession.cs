/*
 * Wraps Oma's meal budget as a store session for the shared stall UI. Create loads the
 * presentation, builds an in-memory StorageSettingsSO catalogue with one entry per meal offer
 * priced from the rules, and returns null if any offer has no matching item. The UI then reads
 * prompts, balance and checklist from the side-quest state, which each property reloads through
 * Level1SideQuestService. Purchases and refunds go to Level1SideQuestService.TryAct. Closed must
 * be called when the stall shuts: it destroys the catalogue and fires the callback given to
 * Create.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// Budget session for the reusable stall: it builds a throwaway catalogue
    /// of the meal offers, paid from Oma's advance, and destroys it when closed.
    public sealed class Level1MealStoreSession : IStoreBudgetSession
    {
        private readonly Action _closed;
        private readonly StorageSettingsSO _catalog;
        private readonly Level1SideQuestPresentation _skin;
        private bool _ended;
        /// <summary>
        /// Maps item id to offer so a catalogue entry can be traced back to its rule; it is filled
        /// in the constructor, and a repeated id keeps the last offer.
        /// </summary>
        private readonly Dictionary<string, Level1SideQuestRules.MealOffer> _offers = new Dictionary<string, Level1SideQuestRules.MealOffer>();

        private Level1MealStoreSession(Level1SideQuestPresentation skin, StorageSettingsSO catalog, Action closed)
        {
            _skin = skin;
            _catalog = catalog;
            _closed = closed;
            foreach (Level1SideQuestRules.MealOffer offer in Level1SideQuestRules.MealOffers)
            {
                _offers[offer.Id] = offer;
            }
        }

        /// Returns null when the presentation or one of its meal items is
        /// unavailable.
        public static Level1MealStoreSession Create(Action closed)
        {
            Level1SideQuestPresentation skin = Level1SideQuestPresentation.Load();
            if (skin == null || skin.MealStoreItems == null)
            {
                return null;
            }
            // A new catalogue instance is created for each session, and Closed is what destroys
            // it.
            StorageSettingsSO catalog = ScriptableObject.CreateInstance<StorageSettingsSO>();
            catalog.name = "PuestoDeRoque_OmaAdvance";
            catalog.storeId = "sq_l1_oma_stall";
            catalog.storeMoney = MoneyType.Common;
            catalog.items = new List<StoreItemData>();
            foreach (Level1SideQuestRules.MealOffer offer in Level1SideQuestRules.MealOffers)
            {
                // Offers are matched to items by ItemID, and null slots in MealStoreItems are
                // skipped.
                InventoryItem found = Array.Find(skin.MealStoreItems, delegate (InventoryItem candidate)
                {
                    return candidate != null && candidate.ItemID == offer.Id;
                });
                if (found == null)
                {
                    // A single unmatched offer aborts the whole session, and the half-built
                    // catalogue is destroyed so it does not linger.
                    UnityEngine.Object.Destroy(catalog);
                    return null;
                }
                // The rules' price replaces the item's own price, each purchase is capped at one
                // unit, and one unit grants offer.Units of the item.
                catalog.items.Add(new StoreItemData
                {
                    item = found,
                    overrideBuyPrice = true,
                    buyUnitPrice = offer.Price,
                    maxQuantityPerPurchase = 1,
                    quantityGrantedPerUnit = offer.Units
                });
            }
            return new Level1MealStoreSession(skin, catalog, closed);
        }

        /// <summary>
        /// The state is reloaded on every access, so each read below, including those after TryAct,
        /// goes through a new Load call.
        /// </summary>
        private static Level1SideQuestState State { get { return Level1SideQuestService.Load(); } }

        private Level1SideQuestRules.MealOffer Offer(StoreItemData entry)
        {
            Level1SideQuestRules.MealOffer offer;
            // Null when the entry or its item is missing or the id belongs to no meal offer;
            // callers treat that as unavailable.
            return entry != null && entry.item != null && _offers.TryGetValue(entry.item.ItemID, out offer) ? offer : null;
        }

        public StorageSettingsSO Catalog { get { return _catalog; } }
        public Sprite Logo { get { return _skin.RoqueStallLogo; } }
        public Sprite BudgetIcon { get { return _skin.MealIcon; } }
        public string Slogan { get { return "\"Compra lo justo\""; } }
        public string DecisionPrompt { get { return string.Format("Anticipo de Oma: ${0}", State.mealBudget); } }
        public string BuyPrompt { get { return "¿Qué compras para Oma?"; } }
        public string BuyActionLabel { get { return "Comprar"; } }
        public string RefundLabel { get { return "Devolver compras"; } }
        public int Balance { get { return State.mealBudget; } }

        public string BalanceCaption
        {
            get
            {
                Level1SideQuestState state = State;
                int spendable = Level1SideQuestRules.MealSpendable(state);
                // The reserve is fixed at 6. A budget of 4 shows the broken-reserve warning in
                // red, while a budget of 20 shows the spendable amount from MealSpendable.
                return string.Format("Anticipo de Oma (no es tu dinero)\nReserva ${0} · ", 6)
                    + (state.mealBudget < 6
                        ? "<color=#FF8A7A>reserva rota</color>"
                        : string.Format("puedes gastar ${0}", spendable));
            }
        }

        public string Checklist { get { return Level1SideQuestRules.MealChecklist(State); } }

        public bool IsPurchased(StoreItemData entry)
        {
            Level1SideQuestRules.MealOffer offer = Offer(entry);
            return offer != null && offer.Bought(State);
        }

        public string Describe(StoreItemData entry, int unitPrice)
        {
            Level1SideQuestRules.MealOffer offer = Offer(entry);
            // unitPrice is not used; the text comes from the rules for this offer and the current
            // state.
            return offer == null ? string.Empty : Level1SideQuestRules.MealOfferDescription(State, offer);
        }

        public bool TryBuy(StoreItemData entry, int unitPrice, out string message)
        {
            // Checks run in order: unknown entry, already bought, then budget below the offer
            // price, and only after that is the action sent. With a budget of 3 and a price of 5,
            // the purchase stops at the third check without calling TryAct.
            Level1SideQuestRules.MealOffer offer = Offer(entry);
            if (offer == null)
            {
                message = "No disponible";
                return false;
            }
            if (offer.Bought(State))
            {
                message = "Ya está en la cesta";
                return false;
            }
            if (State.mealBudget < offer.Price)
            {
                message = "No alcanza el anticipo";
                return false;
            }
            string error;
            bool ok = Level1SideQuestService.TryAct(offer.Action, out error);
            // The budget is read again after TryAct, so the reserve warning reflects the state
            // after the purchase.
            message = ok ? (State.mealBudget < 6 ? "Comprado · ¡sin reserva!" : "Comprado") : "No se pudo comprar";
            if (!ok)
            {
                Debug.LogWarning("[SideQuests] Oma stall purchase refused: " + error);
            }
            return ok;
        }

        public bool TryRefund(out string message)
        {
            if (!Level1SideQuestRules.HasMealPurchases(State))
            {
                message = "No hay compras que devolver";
                return false;
            }
            string error;
            bool ok = Level1SideQuestService.TryAct(Level1SideQuestAction.RefundMealPurchases, out error);
            message = ok ? string.Format("Devuelto · anticipo ${0}", State.mealBudget) : "No se pudo devolver";
            return ok;
        }

        public void Closed()
        {
            // This guard makes repeated calls harmless, because the catalogue is destroyed and the
            // callback fired only on the first call.
            if (_ended)
            {
                return;
            }
            _ended = true;
            if (_catalog != null)
            {
                // Object.Destroy is meant for play mode; outside it Unity requires
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(_catalog);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(_catalog);
                }
            }
            if (_closed != null)
            {
                _closed();
            }
        }
    }
}
