/*
 * Re-lays out an existing store panel at runtime and scales it to the screen. It finds child
 * objects by name and forces each into centered anchors with a fixed position and size. Ensure
 * attaches the component and runs Build once. OnEnable also runs Build, then hooks Fit onto
 * Canvas.preWillRenderCanvases, so fitting and counter mirroring happen just before every canvas
 * render. Build copies the two money counters from the panel's parent into read-only displays that
 * CounterPresentation keeps in sync, turns the description into a scroll view, and clones the name
 * card as a hidden premium summary. SetPremium and SetCurrency are later toggles that work on that
 * built hierarchy.
 */
using System.Globalization;
using GallaTix.GarsaTo.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.UI
{
    /// <summary>Rebuilds the prefab-authored Store UI as one centered, native-resolution presentation layer.</summary>
    [DisallowMultipleComponent]
    public sealed class StorePanelLayout : MonoBehaviour
    {
        private RectTransform _panel;
        /// <summary>
        /// Guards Build, so repeated calls from Ensure and OnEnable create the clones and the
        /// scroll view only once.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Index 0 mirrors the common counter and index 1 the Orc counter. An entry stays null when
        /// its source counter isn't found.
        /// </summary>
        private CounterPresentation[] _counters;
        private GameObject _premiumSummary;
        private TMP_Text _premiumSummaryText;
        private Transform _description;
        /// <summary>
        /// The last premium state applied, so SetPremium only moves the description area when the
        /// state actually flips.
        /// </summary>
        private bool _showingPremium;

        public static void Ensure(GameObject panel)
        {
            if (panel == null) return;
            StorePanelLayout layout = panel.GetComponent<StorePanelLayout>();
            // On an active panel, AddComponent runs OnEnable at once, so Build has usually run by
            // the next line. That call then returns early through _built.
            if (layout == null) layout = panel.AddComponent<StorePanelLayout>();
            layout.Build();
        }

        private void OnEnable()
        {
            Build();
            // Fit runs before each canvas render, so it follows resolution and safe-area changes.
            // Removing it in OnDisable stops a hidden panel from being fitted.
            Canvas.preWillRenderCanvases += Fit;
        }

        private void OnDisable() { Canvas.preWillRenderCanvases -= Fit; }

        /// <summary>Adds authored, non-interactive presentation only where native source prefabs lack it.</summary>
        private void Build()
        {
            if (_built) return;
            // Set before any work, so a Build that stops partway is not retried on the next
            // enable.
            _built = true;
            _panel = (RectTransform)transform;

            _counters = new CounterPresentation[2];
            string[] counterNames = { "CommonMoneyCounter", "OrcMoneyCounter" };
            for (int i = 0; i < counterNames.Length; i++)
            {
                // Counters are looked up from the panel's parent, outside this panel's own
                // children.
                Transform counter = Find(transform.parent, counterNames[i]);
                if (counter == null) continue;
                // The copy is parented under this panel so Fit scales it along with everything
                // else, while the live counter stays where it was.
                GameObject display = Instantiate(counter.gameObject, transform);
                display.name = counterNames[i] + "Overview";
                // Removes inherited live-currency logic; the source counter remains the display authority.
                foreach (MonoBehaviour behaviour in display.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(behaviour is UIBehaviour)) Destroy(behaviour);
                // Both copies get the same rectangle. Refresh mirrors each source's activeSelf, so
                // the copy shows or hides along with its live counter.
                Place(display.transform, -565, 325, 390, 80); // Keeps Common and Orc together in one elevated balance area, separate from purchase values.
                Place(Find(display.transform, "MoneyCounterBackground"), 0, 0, 390, 80);
                // Index 0, the common counter, names its icon Icon. The Orc counter names it
                // OrcMoneyIcon.
                Transform icon = Find(display.transform, i == 0 ? "Icon" : "OrcMoneyIcon");
                // The 55-wide icon at -154 spans -181.5 to -126.5, near the left edge (-195) of
                // the 390-wide background.
                Place(icon, -154, 0, 55, 54);
                if (icon != null && icon.TryGetComponent(out Image iconImage)) iconImage.preserveAspect = true;
                TMP_Text visibleValue = display.GetComponentInChildren<TMP_Text>(true);
                // The value text is 300 wide and centered at 25, so it spans -125 to 175 and
                // clears the icon's right edge at -126.5. It shrinks from 38 down to 22.
                if (visibleValue != null) Text(visibleValue.transform, 25, 0, 300, 60, 38, 22);
                // sourceText comes from the live counter, so the copy always shows whatever that
                // counter currently displays.
                _counters[i] = new CounterPresentation { source = counter.gameObject, display = display, sourceText = counter.GetComponentInChildren<TMP_Text>(true), displayText = visibleValue };
                _counters[i].Refresh();
            }

            // Place fixes the size here. Fit later overwrites the scale and anchoredPosition on
            // every render, so this -30 offset only holds until the first Fit.
            Place(transform, 0, -30, 1660, 900); // Gives the native content a central, non-edge footprint.
            Place(Find(transform, "Background"), 0, 0, 1660, 900);
            Place(Find(transform, "DiomerStoreLogo"), 0, 440, 550, 130);
            // Both logos share one slot with different heights. Build does not pick which one
            // shows.
            Place(Find(transform, "OrcStoreLogo"), 0, 440, 550, 177);
            Transform prompt = Find(transform, "StorePromptContainer");
            Place(prompt, 0, 325, 520, 96);
            Text(Find(prompt, "TMP_StorePrompt"), 0, 3, 470, 70, 36, 28);

            Transform close = Find(transform, "CloseButton");
            Place(close, 725, 345, 88, 82);
            // The 100×96 border over the 88×82 button overhangs it by 6 units on each side
            // horizontally and 7 vertically, and sits 4 lower.
            Place(Find(close, "Border"), 1, -4, 100, 96);
            Place(Find(close, "closexicon"), 0, 0, 34, 34);

            Transform infoPanel = Find(transform, "ItemInfoPanel");
            Place(infoPanel, -480, -90, 630, 650);
            Place(Find(infoPanel, "ItemGraphicContainer"), -175, 180, 240, 240);
            Place(Find(infoPanel, "Shadow"), 0, 0, 205, 205);
            Transform itemIcon = Find(infoPanel, "ItemIcon");
            Place(itemIcon, 0, 6, 155, 155);
            if (itemIcon != null && itemIcon.TryGetComponent(out Image itemImage)) itemImage.preserveAspect = true;
            Place(Find(infoPanel, "ItemNameContainer"), 118, 251, 320, 85);
            Text(Find(infoPanel, "ItemName_Text (TMP)"), 0, 0, 290, 71, 36, 20);
            Transform priceContainer = Find(infoPanel, "ItemPriceContainer");
            Place(priceContainer, 118, 162, 320, 70);
            // Must follow the container's Place, because Price sizes the text and icons from the
            // same 320×70 box.
            Price(priceContainer, 320, 70, 34, 23);
            Transform quantity = Find(infoPanel, "ItemQuantityContainer");
            Place(quantity, 118, 66, 300, 82);
            Place(Find(quantity, "ItemQuantity_BG"), 0, 0, 86, 82);
            Text(Find(quantity, "ItemQuantity_Value"), 0, -2, 72, 58, 34, 22);
            Place(Find(quantity, "Reflection"), 0, 0, 70, 66);
            Place(Find(quantity, "ItemQuantity_Buttons"), 0, 0, 300, 82);
            Place(Find(quantity, "MinusButton"), -108, 0, 76, 76);
            Place(Find(quantity, "PlusButton"), 108, 0, 76, 76);
            Place(Find(quantity, "PlusSign"), 0, 2, 35, 34);
            Place(Find(quantity, "MinusSign"), 0, 2, 35, 16);
            Transform description = Find(infoPanel, "ItemDescriptionContainer");
            Place(description, 0, -100, 570, 205);
            Place(Find(description, "ShadowBG"), 0, 0, 540, 177);
            // Inserts a DescriptionViewport and a DescriptionScrollbar that SetPremium later
            // resizes by name.
            MakeDescriptionScrollable(description);
            _description = description;
            Transform titleContainer = Find(infoPanel, "ItemNameContainer");
            if (titleContainer != null)
            {
                // Reuses the native item-name card as the regional-premium summary and keeps it outside the purchase-state blocker.
                _premiumSummary = Instantiate(titleContainer.gameObject, infoPanel);
                // Renamed because Find returns the first name match. An unrenamed copy could
                // otherwise be found in place of the original ItemNameContainer.
                _premiumSummary.name = "RegionalPremiumSummary";
                // Spans -48 to 14 vertically, between the quantity row and the description area
                // that SetPremium lowers when the summary shows.
                Place(_premiumSummary.transform, 0, -17, 570, 62);
                _premiumSummaryText = _premiumSummary.GetComponentInChildren<TMP_Text>(true);
                if (_premiumSummaryText != null)
                {
                    _premiumSummaryText.name = "RegionalPremiumSummaryText";
                    Text(_premiumSummaryText.transform, 0, 0, 534, 52, 25, 23);
                    _premiumSummaryText.color = new Color(1f, 0.88f, 0.58f);
                }
                // With raycasts off on every graphic in the copy, clicks pass through it to
                // whatever lies underneath.
                foreach (Graphic graphic in _premiumSummary.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                // Starts hidden. Only SetPremium turns it on.
                _premiumSummary.SetActive(false);
            }
            Transform buy = Find(infoPanel, "Buy/Sell_Button");
            Place(buy, 0, -257, 290, 100);
            Text(Find(buy, "Text (TMP)"), 0, -5, 240, 74, 36, 28);

            Transform grid = Find(transform, "StoreItemInventory_Grid");
            // The grid spans -135 to 795 horizontally and the info panel -795 to -165, leaving a
            // 30-unit gap inside the 1660-wide panel.
            Place(grid, 330, -90, 930, 680);
            // Insets of 28 left, 28 bottom, 48 right and 28 top leave a viewport 854 wide and 624
            // tall inside the 930×680 grid.
            Stretch(Find(grid, "Viewport") as RectTransform, 28, 28, 48, 28);
            GridLayoutGroup content = Find(grid, "Content").GetComponent<GridLayoutGroup>();
            content.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            content.constraintCount = 4;
            // Four columns take 4×204 + 3×8 spacing + 8 padding = 848 units, which fits the
            // 854-wide viewport.
            content.cellSize = new Vector2(204, 196);
            content.spacing = new Vector2(8, 10);
            content.padding = new RectOffset(4, 4, 4, 4);
            content.childAlignment = TextAnchor.UpperLeft;
            RectTransform scrollbar = Find(grid, "Scrollbar Vertical") as RectTransform;
            if (scrollbar != null) { scrollbar.sizeDelta = new Vector2(20, -60); scrollbar.anchoredPosition = new Vector2(-25, 0); }

            Transform template = Find(grid, "ItemCardTemplate");
            // Cards cloned from the template after this point carry the same layout.
            if (template != null) ConfigureCard(template);
        }

        /// <summary>Keeps the full authored store visible inside aspect-safe bounds without altering its controls.</summary>
        private void Fit()
        {
            // Does nothing until Build has cached _panel, or when the parent isn't a
            // RectTransform, since the safe area is mapped into the parent's space.
            if (_panel == null || !(_panel.parent is RectTransform parent)) return;
            // Counter mirroring rides on this per-render hook, so the copies follow the live
            // counters without their own update loop.
            if (_counters != null) foreach (CounterPresentation counter in _counters) counter?.Refresh();
            Canvas canvas = GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the conversion. Other render
            // modes use the canvas's world camera.
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // Keeps the authored panel inside the physical display's safe area.
            Rect safeArea = Screen.safeArea;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, safeArea.min, eventCamera, out Vector2 minimumLocalPoint);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, safeArea.max, eventCamera, out Vector2 maximumLocalPoint);
            float availableWidth = maximumLocalPoint.x - minimumLocalPoint.x;
            float availableHeight = maximumLocalPoint.y - minimumLocalPoint.y;
            // Example: a safe area mapping to 1920×1080 parent units gives 1920/1740 ≈ 1.103 and
            // 1080/1030 ≈ 1.049. The smaller one, 1.049, turns the 1660×900 panel into about
            // 1741×944.
            float scale = Mathf.Min(availableWidth / 1740f, availableHeight / 1030f); // Preserves the native 1660×900 art with an outer inset on each axis.
            // A collapsed safe area or parent gives a scale of zero or less, and the panel is left
            // as it was.
            if (scale <= 0f) return;
            _panel.localScale = Vector3.one * scale;
            // The safe-area midpoint is in the parent's local space. Subtracting
            // parent.rect.center turns it into an anchoredPosition measured from the centered
            // anchor that Place set.
            _panel.anchoredPosition = (minimumLocalPoint + maximumLocalPoint) * 0.5f - parent.rect.center + new Vector2(0, -35 * scale); // Shifts the panel 35 scaled units downward.
        }

        /// <summary>Detaches the authored card art and uses one shared interactive border for locked and available products.</summary>
        public static void ConfigureCard(Transform card)
        {
            // A null material makes the card's Image fall back to the default UI material.
            if (card.TryGetComponent(out Image flatImage)) flatImage.material = null;
            Place(Find(card, "ShadowBG"), 0, 10, 178, 164);
            Place(Find(card, "ItemIcon"), 0, 15, 106, 106);
            Transform price = Find(card, "ItemPriceContainer");
            Place(price, 0, -69, 192, 48);
            Price(price, 192, 48, 25, 15);
            Transform premium = Find(card, "PremiumIndicatorContainer");
            Place(premium, 36, 76, 120, 36); // Pins the badge into the card's upper area.
            // Text sets wrapping to Normal, so the NoWrap on the following lines has to come after
            // it.
            Text(Find(premium, "SellPremium_Value"), -12, 0, 82, 30, 24, 21);
            TMP_Text premiumValue = Find(premium, "SellPremium_Value")?.GetComponent<TMP_Text>();
            if (premiumValue != null) premiumValue.textWrappingMode = TextWrappingModes.NoWrap;
            Place(Find(premium, "ArrowUpGraphic"), 43, 0, 20, 22);
            if (premium != null)
            {
                // Gives the badge the item-name container's sprite, image type and tint.
                Image nameContainer = Find(card, "ItemNameContainer")?.GetComponent<Image>();
                Image badge = premium.GetComponent<Image>();
                if (nameContainer != null && badge != null)
                {
                    badge.sprite = nameContainer.sprite;
                    badge.type = nameContainer.type;
                    badge.color = nameContainer.color;
                    badge.preserveAspect = false;
                    badge.raycastTarget = false;
                }
                TransformAnimator badgeMotion = premium.GetComponent<TransformAnimator>();
                if (badgeMotion != null) badgeMotion.enabled = false; // The card owns the visible presence animation.
                Place(premium, 36, 76, 120, 36); // Reapplies the final badge rectangle after the transfer.
            }
            Transform quantityValue = Find(card, "ItemQuantity_Value");
            // Shrinks from 23 down to 17 in a 48×32 box.
            if (quantityValue != null) Text(quantityValue, 0, 0, 48, 32, 23, 17);
            StoreItemCardV2 item = card.GetComponent<StoreItemCardV2>();
            // Called only after every rectangle on the card is set.
            if (item != null) item.UseSelectionBorder();
        }

        /// <summary>
        /// Lays out a price row in a box of the given size: the value text is moved 23 left and
        /// narrowed by 60, and each currency icon is pinned near the right edge. Example: the
        /// 192×48 card box gives text 132 wide spanning -89 to 43, and icons at 64 spanning 45 to
        /// 83.
        /// </summary>
        private static void Price(Transform root, float width, float height, float size, float min)
        {
            Transform text = Find(root, "ItemPrice_Value");
            Text(text, -23, 1, width - 60, height - 16, size, min);
            // Overrides the Normal wrapping that Text just set, keeping the price on one line.
            if (text != null && text.TryGetComponent(out TMP_Text value)) value.textWrappingMode = TextWrappingModes.NoWrap;
            // Both icons get the same slot. SetCurrency decides which one is active.
            foreach (string icon in new[] { "CommonMoneyIcon", "OrcMoneyIcon" })
            {
                Transform currency = Find(root, icon);
                Place(currency, width * 0.5f - 32, 0, 38, height - 22);
                if (currency != null && currency.TryGetComponent(out Image image)) image.preserveAspect = true;
            }
        }

        private static void MakeDescriptionScrollable(Transform root)
        {
            TMP_Text text = Find(root, "ItemDescription_Text")?.GetComponent<TMP_Text>();
            // Without the text, no viewport or scrollbar is created. SetPremium's lookups for them
            // then return null, and Place ignores null.
            if (text == null) return;
            // RectMask2D clips the text to the viewport's rectangle.
            GameObject viewport = new GameObject("DescriptionViewport", typeof(RectTransform), typeof(RectMask2D));
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.SetParent(root, false);
            Place(viewportRect, -10, 0, 488, 151);
            // Reparenting keeps the local values, so the anchors, position, size and scale are
            // reset on the following lines.
            text.transform.SetParent(viewportRect, false);
            RectTransform textRect = text.rectTransform;
            // Anchored across the top edge with a zero sizeDelta, the text is exactly as wide as
            // the viewport. Its height comes from the ContentSizeFitter.
            textRect.anchorMin = new Vector2(0, 1); textRect.anchorMax = Vector2.one; textRect.pivot = new Vector2(0.5f, 1);
            textRect.anchoredPosition = Vector2.zero; textRect.sizeDelta = Vector2.zero; textRect.localScale = Vector3.one;
            // Auto sizing is off so the fitter measures a fixed 30-point size rather than a
            // shrinking one.
            text.enableAutoSizing = false; text.fontSize = 30; text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow; text.alignment = TextAlignmentOptions.TopLeft;
            text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewportRect; scroll.content = textRect; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            // Searches from the container's grandparent, so it finds the first Scrollbar Vertical
            // there, such as the grid's.
            Transform bar = Find(root.parent.parent, "Scrollbar Vertical"); // Shares the store-grid scrollbar's authored art.
            if (bar != null)
            {
                Scrollbar source = Instantiate(bar.gameObject, root).GetComponent<Scrollbar>();
                source.name = "DescriptionScrollbar";
                // At 252 and 14 wide, the bar spans 245 to 259, just right of the viewport (-254
                // to 234) and inside the 570-wide container.
                Place(source.transform, 252, 0, 14, 151);
                scroll.verticalScrollbar = source;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            // A clear Image gives the viewport a raycast surface, so drags over empty space below
            // short text still reach the ScrollRect.
            Image viewportArea = viewport.AddComponent<Image>(); viewportArea.color = Color.clear; viewportArea.raycastTarget = true;
            text.raycastTarget = true; // Allows long text to be scrolled by dragging over it.
        }

        /// <summary>Shows or hides the regional-premium summary and shrinks the description area while it is shown.</summary>
        public bool SetPremium(bool active, float multiplier, int quantity, bool urgent)
        {
            // Returns false when Build did not create the summary, so the caller can tell that
            // nothing was shown.
            if (_premiumSummary == null || _premiumSummaryText == null) return false;
            _premiumSummary.SetActive(active);
            if (active)
            {
                // "0.##" drops trailing zeros: 1.5 gives "1.5", 2 gives "2" and 1.333 gives
                // "1.33".
                string amount = multiplier.ToString("0.##", CultureInfo.InvariantCulture);
                // "N0" with the invariant culture groups thousands with commas, so 12500 gives
                // "12,500".
                string units = quantity.ToString("N0", CultureInfo.InvariantCulture);
                _premiumSummaryText.text = "Prima regional x" + amount + " · incluida\n" + (urgent ? "Demanda urgente" : "Demanda restante") + " · Hasta " + units + " uds.";
            }
            if (_showingPremium != active)
            {
                _showingPremium = active;
                // With the summary shown, the description spans -201 to -57, below the summary's
                // bottom at -48. Hidden, it returns to -202.5 to 2.5.
                Place(_description, 0, active ? -129 : -100, 570, active ? 144 : 205); // Moves the description below the summary and shortens it.
                Place(Find(_description, "ShadowBG"), 0, 0, 540, active ? 116 : 177);
                Place(Find(_description, "DescriptionViewport"), -10, 0, 488, active ? 90 : 151);
                Place(Find(_description, "DescriptionScrollbar"), 252, 0, 14, active ? 90 : 151);
            }
            // True only when a summary exists and was asked to show.
            return active;
        }

        /// <summary>Toggles the source's isolated currency icon, requiring no changes to its existing currency-colored backgrounds.</summary>
        public void SetCurrency(bool orc)
        {
            // Inactive objects are included, so icons that are currently hidden can be switched
            // back on.
            foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
            {
                // Skips the counter copies, whose Orc icon is also named OrcMoneyIcon and would
                // otherwise be toggled too.
                if (IsOverview(candidate)) continue;
                if (candidate.name == "CommonMoneyIcon") candidate.gameObject.SetActive(!orc);
                else if (candidate.name == "OrcMoneyIcon") candidate.gameObject.SetActive(orc);
            }
        }

        private bool IsOverview(Transform candidate)
        {
            if (_counters == null) return false;
            foreach (CounterPresentation counter in _counters)
                if (counter != null && counter.display != null && candidate.IsChildOf(counter.display.transform)) return true;
            return false;
        }

        public static Transform Find(Transform root, string name)
        {
            if (root == null) return null;
            // The search includes root itself and the inactive objects below it, and returns the
            // first match in GetComponentsInChildren order.
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true)) if (candidate.name == name) return candidate;
            return null;
        }

        private static void Place(Transform target, float x, float y, float width, float height)
        {
            // A null target or a plain Transform is skipped silently, so a child missing from the
            // prefab just keeps its old layout.
            if (!(target is RectTransform rect)) return;
            // Centered anchors and pivot make x and y offsets from the parent's center. The scale
            // reset undoes any scaled prefab values.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            if (rt == null) return;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // offsetMax is negated, so positive arguments always inset from the right and top
            // edges.
            rt.offsetMin = new Vector2(left, bottom); rt.offsetMax = new Vector2(-right, -top);
        }

        private static void Text(Transform target, float x, float y, float w, float h, float size, float min)
        {
            Place(target, x, y, w, h);
            if (target == null || !target.TryGetComponent(out TMP_Text text)) return;
            // Example: size 36 with min 28 lets TMP shrink the text from 36 down to 28 to fit the
            // box.
            text.enableAutoSizing = true; text.fontSizeMin = min; text.fontSizeMax = size; text.fontSize = size; // Keeps card/info strings inside their prefab boxes.
            text.margin = Vector4.zero; text.alignment = TextAlignmentOptions.Center; // Keeps card/item strings centered.
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
        }

        private sealed class CounterPresentation
        {
            public GameObject source, display;
            public TMP_Text sourceText, displayText;
            public void Refresh()
            {
                if (source == null || display == null) return;
                // Uses activeSelf, so the copy follows the counter's own switch even while that
                // counter's parent is hidden.
                display.SetActive(source.activeSelf);
                if (sourceText != null && displayText != null) displayText.text = sourceText.text;
            }
        }

    }
}
