/*
 * Drives one store item card: it finds its widgets, shows an item's name, price, quantity, icon
 * and premium badge, and reports clicks. Initialize resolves every reference, falling back to
 * searching the card's hierarchy by name, and wires exactly one click source. Bind runs Initialize
 * first, clamps and stores the numbers, then rewrites all the text and resets hover and selection.
 * Hover, selection and UseSelectionBorder all funnel into RefreshNameVisibility, which decides
 * whether the border or the name container shows the highlight.
 */
using System;
using System.Globalization;
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace GallaTix.GarsaTo.UI
{
    [DisallowMultipleComponent]
    public class StoreItemCardV2 : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private Button button;

        [SerializeField]
        private BaseElementInteractable interactable;

        [SerializeField]
        private GameObject itemNameContainer;

        [SerializeField]
        private Image itemIcon;

        [SerializeField]
        private TMP_Text itemNameText;

        [SerializeField]
        private TMP_Text itemPriceText;

        [SerializeField]
        private TMP_Text itemQuantityText;
		
		[SerializeField]
		private GameObject premiumIndicatorContainer;
		
		[SerializeField]
		private TMP_Text sellPremiumValueText;

        [SerializeField]
        private Text legacyItemNameText;

        [SerializeField]
        private Text legacyItemPriceText;

        [SerializeField]
        private Text legacyItemQuantityText;

        /// <summary>
        /// Guards Initialize so lookups and listener wiring happen once, even though both Awake and
        /// every Bind call it.
        /// </summary>
        private bool _initialized;
        private bool _isHovered;
        private bool _isSelected;
        /// <summary>
        /// Set only by UseSelectionBorder; while null, highlighting falls back to showing the name
        /// container, and the premium icon layout is left untouched.
        /// </summary>
        private Image _selectionBorder;

        public event Action<StoreItemCardV2> Clicked;

        public StoreItemData ItemData { get; private set; }
        public int UnitPrice { get; private set; }
        public int AvailableQuantity { get; private set; }
        public bool IsPremium { get; private set; }
        public float PremiumMultiplier { get; private set; }
        public int PremiumQuantity { get; private set; }
        public RegionalDemandBand DemandBand { get; private set; }
        public int DemandBandCapacity { get; private set; }
        public int RecoveryDays { get; private set; }

        private void Awake()
        {
            Initialize();
        }

        private void OnDestroy()
        {
            // Both sources are unhooked whichever one Initialize actually wired; removing an
            // absent handler is harmless.
            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
            }

            if (interactable != null)
            {
                interactable.OnButtonClicked -= HandleInteractableClicked;
            }
        }

        public void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            // Each reference resolves in order: the serialized value, then a component on the card
            // itself, then one anywhere below it, inactive objects included.
            button = button != null ? button : GetComponent<Button>();
            button = button != null ? button : GetComponentInChildren<Button>(true);
            interactable = interactable != null ? interactable : GetComponent<BaseElementInteractable>();
            interactable = interactable != null ? interactable : GetComponentInChildren<BaseElementInteractable>(true);
            itemNameContainer = itemNameContainer != null ? itemNameContainer : FindChild("ItemNameContainer")?.gameObject;

            itemIcon = itemIcon != null ? itemIcon : FindComponent<Image>("ItemIcon", "Icon");
            itemNameText = itemNameText != null ? itemNameText : FindTMPText("ItemName_Text (TMP)", "ItemName", "PropertyNameText (TMP)");
            itemPriceText = itemPriceText != null ? itemPriceText : FindTMPText("ItemPrice_Value", "ItemPriceValue");
            itemQuantityText = itemQuantityText != null ? itemQuantityText : FindTMPText("ItemQuantity_Value", "ItemQuantityValue");
			premiumIndicatorContainer = premiumIndicatorContainer != null ? premiumIndicatorContainer : FindChild("PremiumIndicatorContainer")?.gameObject;
			sellPremiumValueText = sellPremiumValueText != null ? sellPremiumValueText : FindTMPText("SellPremium_Value");

            legacyItemNameText = legacyItemNameText != null ? legacyItemNameText : FindLegacyText("ItemName_Text", "ItemName", "PropertyNameText");
            legacyItemPriceText = legacyItemPriceText != null ? legacyItemPriceText : FindLegacyText("ItemPrice_Value", "ItemPriceValue");
            legacyItemQuantityText = legacyItemQuantityText != null ? legacyItemQuantityText : FindLegacyText("ItemQuantity_Value", "ItemQuantityValue");

            // A button takes priority; the interactable is hooked only when no button was found,
            // so one click never raises Clicked twice.
            if (button != null)
            {
                // Removing before adding keeps a single listener even if Initialize somehow ran
                // again.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
            else if (interactable != null)
            {
                interactable.OnButtonClicked -= HandleInteractableClicked;
                interactable.OnButtonClicked += HandleInteractableClicked;
                interactable.SetActive(true);
            }

            // The flag is set once wiring is done, so the Initialize call at the top of Bind
            // becomes a no-op from then on.
            _initialized = true;
            if (GetComponentInParent<StorePanelLayout>(true) != null)
            {
                StorePanelLayout.ConfigureCard(transform);
            }
			RefreshPremiumIndicator();
            RefreshNameVisibility();
        }

        /// <summary>
        /// Can be called repeatedly to recycle a card for another item; every displayed field is
        /// overwritten, with empty text when data is missing.
        /// </summary>
        public void Bind(
            StoreItemData itemData,
            int unitPrice,
            int availableQuantity,
            float premiumMultiplier = 1f,
            int premiumQuantity = 0,
			RegionalDemandBand demandBand = RegionalDemandBand.None,
			int demandBandCapacity = 0,
			int recoveryDays = 0)
        {
            Initialize();

            ItemData = itemData;
            UnitPrice = Mathf.Max(0, unitPrice);
            AvailableQuantity = Mathf.Max(0, availableQuantity);
            // A multiplier below 1 is raised to 1, and that alone rules out premium status.
            PremiumMultiplier = Mathf.Max(1f, premiumMultiplier);
            PremiumQuantity = Mathf.Max(0, premiumQuantity);
			DemandBand = demandBand;
			DemandBandCapacity = Mathf.Max(0, demandBandCapacity);
			// Out-of-range values are pinned to 0..4, so 7 is stored as 4 and -2 as 0.
			RecoveryDays = Mathf.Clamp(recoveryDays, 0, 4);
            // All three conditions must hold: for example, band set, multiplier 1.5 and quantity 0
            // is still not premium.
            IsPremium = DemandBand != RegionalDemandBand.None && PremiumMultiplier > 1f && PremiumQuantity > 0;

            var inventoryItem = itemData != null ? itemData.item : null;
            SetText(itemNameText, legacyItemNameText, inventoryItem != null ? inventoryItem.ItemName : string.Empty);

            // A zero price shows nothing; 1500 shows as "$1,500".
            string priceText = UnitPrice > 0 ? FormatPrice(UnitPrice) : string.Empty;
            SetText(itemPriceText, legacyItemPriceText, priceText);

            // The count appears only for two or more, so a single unit leaves the label blank.
            SetText(itemQuantityText, legacyItemQuantityText, AvailableQuantity > 1 ? FormatNumber(AvailableQuantity) : string.Empty);
            RefreshPremiumIndicator();

            if (itemIcon != null)
            {
                itemIcon.sprite = inventoryItem != null ? inventoryItem.Icon : null;
                // The icon is hidden rather than drawn blank when there is no sprite.
                itemIcon.enabled = itemIcon.sprite != null;
            }

            gameObject.SetActive(true);
            _isHovered = false;
            // A rebound card starts unhovered and unselected, which also refreshes the border and
            // name visibility.
            SetSelected(false);
        }
		
		private void RefreshPremiumIndicator()
		{
			if (sellPremiumValueText != null)
			{
				// Up to two decimals with a trailing "x": 1.5 gives "1.5x", 2 gives "2x", and
				// 1.256 gives "1.26x".
				sellPremiumValueText.text = IsPremium
					? PremiumMultiplier.ToString("0.##", CultureInfo.InvariantCulture) + "x"
					: string.Empty;
			}
			// The icon is resized only on cards using a selection border: 96 units and centred
			// when premium, or 106 units raised by 15 otherwise.
			if (_selectionBorder != null && itemIcon != null)
			{
				var iconRect = itemIcon.rectTransform;
				iconRect.anchoredPosition = new Vector2(0f, IsPremium ? 0f : 15f);
				iconRect.sizeDelta = Vector2.one * (IsPremium ? 96f : 106f);
			}
			if (premiumIndicatorContainer != null)
			{
				premiumIndicatorContainer.SetActive(IsPremium);
			}
		}

        public void SetSelected(bool selected)
        {
            _isSelected = selected;
            RefreshNameVisibility();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            RefreshNameVisibility();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            RefreshNameVisibility();
        }

        private void HandleClicked()
        {
            Clicked?.Invoke(this);
        }

        private void HandleInteractableClicked(BaseElementInteractable sender)
        {
            HandleClicked();
        }

        /// <summary>
        /// Reuses an existing child named SelectionBorder or builds one; after this the border, not
        /// the name container, shows hover and selection.
        /// </summary>
        public void UseSelectionBorder()
        {
            var borderTransform = transform.Find("SelectionBorder");
            if (borderTransform != null)
            {
                _selectionBorder = borderTransform.GetComponent<Image>();
            }

            if (_selectionBorder == null)
            {
                var borderObject = new GameObject("SelectionBorder", typeof(RectTransform), typeof(Image));
                borderObject.transform.SetParent(transform, false);
                // As first sibling the border draws behind the card's other children.
                borderObject.transform.SetAsFirstSibling();

                var rect = borderObject.transform as RectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // Stretches to the card and extends 3 units past each edge, so it frames the card
                // instead of covering it.
                rect.offsetMin = new Vector2(-3f, -3f);
                rect.offsetMax = new Vector2(3f, 3f);

                _selectionBorder = borderObject.GetComponent<Image>();
                var cardImage = GetComponent<Image>();
                if (cardImage != null)
                {
                    _selectionBorder.sprite = cardImage.sprite;
                    _selectionBorder.type = cardImage.type;
                }
                _selectionBorder.type = Image.Type.Sliced;
                // Only the sliced edges are drawn, and the border does not catch pointer events,
                // so clicks and hover still reach the card.
                _selectionBorder.fillCenter = false;
                _selectionBorder.raycastTarget = false;
            }

            RefreshNameVisibility();
        }

        private void RefreshNameVisibility()
        {
            if (_selectionBorder != null)
            {
                // Warm border at full opacity when selected, or at 0.45 alpha when only hovered.
                _selectionBorder.color = new Color(1f, 0.77f, 0.3f, _isSelected ? 1f : 0.45f);
                _selectionBorder.enabled = _isSelected || _isHovered;
            }
            if (itemNameContainer != null)
            {
                // The name shows on hover or selection only when no border is in use.
                itemNameContainer.SetActive(_selectionBorder == null && (_isHovered || _isSelected));
            }
        }

        /// <summary>
        /// Tries each name in order, then falls back to the first T found anywhere under the card,
        /// which may be a component on the card itself.
        /// </summary>
        private T FindComponent<T>(params string[] names) where T : Component
        {
            foreach (string name in names)
            {
                Transform child = FindChild(name);
                if (child != null && child.TryGetComponent(out T component))
                {
                    return component;
                }
            }

            return GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// Each named object may hold the text itself or in a descendant; unlike FindComponent,
        /// there is no general fallback, so null means none of the names matched.
        /// </summary>
        private TMP_Text FindTMPText(params string[] names)
        {
            foreach (string name in names)
            {
                Transform child = FindChild(name);
                if (child == null)
                {
                    continue;
                }

                if (child.TryGetComponent(out TMP_Text text))
                {
                    return text;
                }

                text = child.GetComponentInChildren<TMP_Text>(true);
                if (text != null)
                {
                    return text;
                }
            }

            return null;
        }

        private Text FindLegacyText(params string[] names)
        {
            foreach (string name in names)
            {
                Transform child = FindChild(name);
                if (child == null)
                {
                    continue;
                }

                if (child.TryGetComponent(out Text text))
                {
                    return text;
                }

                text = child.GetComponentInChildren<Text>(true);
                if (text != null)
                {
                    return text;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the whole hierarchy, inactive objects and the card itself included, and returns
        /// the first exact name match in traversal order.
        /// </summary>
        private Transform FindChild(string childName)
        {
            Transform[] children = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].name == childName)
                {
                    return children[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Both text systems are written, so a card built with either kind of label stays in sync.
        /// </summary>
        private static void SetText(TMP_Text tmpText, Text legacyText, string value)
        {
            if (tmpText != null)
            {
                tmpText.text = value;
            }

            if (legacyText != null)
            {
                legacyText.text = value;
            }
        }

        private static string FormatPrice(int amount)
        {
            return "$" + FormatNumber(amount);
        }

        private static string FormatNumber(int amount)
        {
            // Invariant culture with group separators gives the same output on every locale:
            // 1234567 becomes "1,234,567".
            return amount.ToString("#,0", CultureInfo.InvariantCulture);
        }
    }
}
