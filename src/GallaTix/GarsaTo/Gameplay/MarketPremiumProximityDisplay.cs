/*
 * Shows a market board subtitle that lists the goods a regional market currently buys at a premium
 * while a player collider is inside this trigger. The subtitle is hidden once the last player
 * collider leaves. On each show, every good in the profile's catalog is checked with
 * RegionalMarketPriceService.TryGetPremiumOffer. The offers are sorted by multiplier, highest
 * first and then by name, and cut to one to three lines. A store opening hides the board; a store
 * closing rebuilds it if the player is still inside. When a profile is set, a sibling
 * EnvironmentDetail can be disabled so only this board shows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    [DisallowMultipleComponent]
    public class MarketPremiumProximityDisplay : MonoBehaviour, MMEventListener<MMGameEvent>
    {
        /// <summary>
        /// Without a profile, or when its catalog is null, ShowPremiums shows nothing and the
        /// sibling detail is left enabled.
        /// </summary>
        [SerializeField] private RegionalMarketProfileSO marketProfile;
        [SerializeField] private string speakerName = "TABLÓN DEL MERCADO";
        [SerializeField] private Sprite speakerPortrait;
        /// <summary>
        /// Clamped to 1–3 again in BuildOffers, so values set outside the inspector are limited
        /// too.
        /// </summary>
        [SerializeField, Range(1, 3)] private int maximumOffers = 3;
        [SerializeField] private string headingText = "Este mercado paga prima por:";
        /// <summary>
        /// Shown instead of the list when no good currently qualifies for a premium.
        /// </summary>
        [SerializeField] private string saturatedText = "La demanda premium está satisfecha. Vuelve en 2–4 días.";
        [SerializeField] private string interactionText = "Pulsa X o el botón de interacción para entrar.";
        [SerializeField] private bool suppressSiblingEnvironmentDetail = true;
        /// <summary>
        /// Tracks every player collider inside the trigger, so leaving with one collider while
        /// another stays keeps the subtitle up.
        /// </summary>
        private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();
        /// <summary>
        /// Disabled here and never re-enabled by this component.
        /// </summary>
        private EnvironmentDetail _suppressedEnvironmentDetail;

        /// <summary>
        /// Applies the sibling suppression again, since Awake may have run before a profile was
        /// assigned.
        /// </summary>
        public void Configure(RegionalMarketProfileSO profile)
        {
            marketProfile = profile;
            SuppressStaticStoreDetailIfNeeded();
        }

        private void Awake()
        {
            SuppressStaticStoreDetailIfNeeded();
        }

        private void OnEnable()
        {
            this.MMEventStartListening();
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;
            _playerColliders.Add(collision);
            ShowPremiums();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;
            _playerColliders.Remove(collision);
            // Hides only when no player collider remains inside.
            if (_playerColliders.Count == 0) ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        private void OnDisable()
        {
            this.MMEventStopListening();
            _playerColliders.Clear();
            // Checks HasInstance here, unlike the other calls to the guard.
            if (ConversationRuntimeGuard.HasInstance)
                ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        public void OnMMEvent(MMGameEvent eventType)
        {
            // When a store opens the board is hidden. When a store closes with the player still
            // inside, the board is rebuilt with fresh quantities.
            if (eventType.EventName == "StoreOpens")
            {
                ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            }
            else if (eventType.EventName == "StoreCloses" && _playerColliders.Count > 0)
            {
                ShowPremiums();
            }
        }

        private void ShowPremiums()
        {
            if (marketProfile == null || marketProfile.TradeGoodsCatalog == null) return;
            var offers = BuildOffers();
            // With no offers the body is the saturated text; otherwise it is the heading plus one
            // line per offer. Either way the interaction hint is added when it isn't blank.
            var body = offers.Count == 0 ? saturatedText : BuildOfferText(offers);
            if (!string.IsNullOrWhiteSpace(interactionText)) body += "\n" + interactionText;
            ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(this,
                nameof(MarketPremiumProximityDisplay), speakerName, speakerPortrait, body, false);
        }

        private List<OfferLine> BuildOffers()
        {
            var offers = new List<OfferLine>();
            var goods = marketProfile.TradeGoodsCatalog.Goods;
            for (var i = 0; i < goods.Count; i++)
            {
                var item = goods[i]?.item;
                // Null catalog entries and entries with no item are skipped.
                if (item != null && RegionalMarketPriceService.TryGetPremiumOffer(marketProfile, item, out var offer))
                    offers.Add(new OfferLine(item.ItemName, offer.Multiplier, offer.AvailableQuantity));
            }
            // A good at x1.5 comes before one at x1.2; equal multipliers fall back to item name
            // order in the current culture.
            offers.Sort((left, right) =>
            {
                var result = right.Multiplier.CompareTo(left.Multiplier);
                return result == 0 ? string.Compare(left.ItemName, right.ItemName,
                    System.StringComparison.CurrentCulture) : result;
            });
            var visible = Mathf.Clamp(maximumOffers, 1, 3);
            // With a limit of 3 and 5 offers, the last two (the lowest multipliers) are removed.
            if (offers.Count > visible) offers.RemoveRange(visible, offers.Count - visible);
            return offers;
        }

        private string BuildOfferText(List<OfferLine> offers)
        {
            var builder = new StringBuilder(headingText);
            for (var i = 0; i < offers.Count; i++)
            {
                var offer = offers[i];
                // Produces lines such as "Salt — x1.25 — 4 uds."; the "0.##" format drops trailing
                // zeros, so 1.5 prints as "1.5" and 2 prints as "2".
                builder.Append('\n').Append(offer.ItemName).Append(" — x")
                    .Append(offer.Multiplier.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(" — ").Append(offer.AvailableQuantity.ToString(CultureInfo.InvariantCulture)).Append(" uds.");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Snapshot of one qualifying good, kept only long enough to sort and format the list.
        /// </summary>
        private readonly struct OfferLine
        {
            public OfferLine(string itemName, float multiplier, int availableQuantity)
            {
                ItemName = itemName;
                Multiplier = multiplier;
                AvailableQuantity = availableQuantity;
            }

            public string ItemName { get; }
            public float Multiplier { get; }
            public int AvailableQuantity { get; }
        }

        /// <summary>
        /// A collider counts as the player when it, or its attached rigidbody, has the Player tag.
        /// </summary>
        private static bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null) return false;
            return collision.CompareTag("Player") || (collision.attachedRigidbody != null
                && collision.attachedRigidbody.CompareTag("Player"));
        }

        /// <summary>
        /// Looks only on this GameObject and does nothing unless the flag is on and a profile is
        /// set.
        /// </summary>
        private void SuppressStaticStoreDetailIfNeeded()
        {
            if (!suppressSiblingEnvironmentDetail || marketProfile == null) return;
            _suppressedEnvironmentDetail = GetComponent<EnvironmentDetail>();
            if (_suppressedEnvironmentDetail != null && _suppressedEnvironmentDetail.enabled)
                _suppressedEnvironmentDetail.enabled = false;
        }
    }
}
