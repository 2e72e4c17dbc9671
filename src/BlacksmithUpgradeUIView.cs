using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pure-UI handle for the whole Blacksmith upgrade set, which lives on this one canvas GameObject.
/// It covers:
/// - Step01 selection: the weapon row, the per-family upgrade trees, the two forge-button panels
///   (ItemsVersion / CoinVersion) and their two alerts.
/// - Step02 decision: the current-vs-upgraded comparison and the checkout.
/// - Step03 confirmation.
/// The manager doesn't hunt for GameObjects here. It asks this view for its cached handles, which
/// Initialize() resolves by name from this GameObject's hierarchy. This class never computes
/// economics; it only renders and exposes the buttons for the manager to wire.
/// </summary>
public class BlacksmithUpgradeUIView : MonoBehaviour
{
    public class WeaponEntry
    {
        public BlacksmithWeaponFamily Family;
        public Button Button;
        public Image Graphic;
        public TextMeshProUGUI NameText;
        /// Clone of the LockedWeapon template shown in the row while the weapon is locked;
        /// destroyed on unlock.
        public GameObject LockedClone;
    }

    public class TierNode
    {
        public Button Button;
        public Image Graphic;
        public TextMeshProUGUI NameText;
        /// Clone of the family's LockedWeaponUpgrade template occupying this slot's position
        /// while the tier is locked.
        public GameObject LockedClone;
    }

    /// <summary>
    /// Where each tier of a weapon's tree stands for the current play context. Only
    /// NextForgeable is interactable; Locked hides the button behind a locked clone.
    /// </summary>
    public enum TierNodeState
    {
        Owned,
        NextForgeable,
        Revealed,
        Locked
    }

    /// <summary>
    /// Forwards Step01's go-back button -- the manager wires it like its other forward buttons.
    /// Null when the scene markup doesn't carry one.
    /// </summary>
    public Button BackButton { get { return _backButton; } }

    /// <summary>
    /// Forwards Step03's go-back button for returning after purchase. Null when the
    /// scene markup doesn't carry one.
    /// </summary>
    public Button Step03BackButton { get { return _step03BackButton; } }

    /// <summary>
    /// === Forwards the buy button for the manager to wire. ===
    /// </summary>
    public Button BuyButton { get { return _buyButton; } }

    /// <summary>
    /// === Forwards the cancel button for the manager to wire. ===
    /// </summary>
    public Button CancelButton { get { return _cancelButton; } }

    /// <summary>
    /// === Forwards the items-version forge button for the manager to wire. ===
    /// </summary>
    public Button ItemsForgeButton { get { return _itemsForgeButton; } }

    /// <summary>
    /// === Forwards the coin-version forge button for the manager to wire. ===
    /// </summary>
    public Button CoinForgeButton { get { return _coinForgeButton; } }

    /// <summary>
    /// === One entry per family with a Step01 weapon button -- the manager wires
    /// Button.onClick. ===
    /// </summary>
    public IReadOnlyDictionary<BlacksmithWeaponFamily, WeaponEntry> WeaponEntries { get { return _weaponEntries; } }

    /// <summary>
    /// === One tier node list per family, in the tree container's sibling order. ===
    /// </summary>
    public IReadOnlyDictionary<BlacksmithWeaponFamily, List<TierNode>> TreeNodes { get { return _treeNodes; } }

    /// <summary>
    /// The canvas starts hidden while the GameObject stays active, so Awake and Initialize can
    /// still run.
    /// </summary>
    private void Awake()
    {
        CacheCanvas();
        SetCanvasActive(false);
    }

    /// <summary>
    /// Resolves and caches every panel, weapon button, tier node, alert, and text/image
    /// target by name. Runs only once.
    /// </summary>
    public void Initialize()
    {
        // The flag is set before any lookup, so a later call never rebinds, even if this first
        // pass found nothing. Binding twice would add a second dismiss listener to each alert and
        // add duplicate material slots.
        if (_initialized)
        {
            return;
        }
        _initialized = true;

        // Awake may not have run yet if Initialize is called on an inactive object, so the canvas
        // is cached here too.
        CacheCanvas();

        _step01 = FindChildObject(transform, "Step01_WeaponSelectionPanel");
        _step02 = FindChildObject(transform, "Step02_BlackSmithUpgradeDecision");
        _step03 = FindChildObject(transform, "Step03_PurchaseConfirmation");

        // Without a Step01 panel, lookups fall back to the whole canvas.
        Transform step01 = _step01 != null ? _step01.transform : transform;

        _weaponRow = FindChild(step01, "WeaponSelectionContainer");
        // Disabled while the wave plays so the scaling tiles aren't re-laid out.
        _weaponRowLayout = _weaponRow != null ? _weaponRow.GetComponent<LayoutGroup>() : null;
        // Template cloned on demand per locked weapon.
        _lockedWeaponTemplate = FindChildObject(_weaponRow, "LockedWeapon");
        _infoText = FindText(step01, "InfoText");
        _moneyCounterText = FindTextInChildren(FindChild(step01, "CommonMoneyCounter"));

        // Each value of the enum is looked up by name; families with no matching markup log a
        // warning and get no entry.
        foreach (BlacksmithWeaponFamily family in Enum.GetValues(typeof(BlacksmithWeaponFamily)))
        {
            BindWeaponEntry(family);
            BindTree(step01, family);
        }

        BindRequirementPanels(step01);
        BindAlerts(step01);
        BindStep02();
        BindStep03();

        // The dedicated BackButton is a direct child of Step01. Keep this strict direct-child
        // lookup; other "BackButton" objects live in child groups.
        _backButton = FindDirectChildButton(step01, "BackButton");
        if (_backButton == null)
        {
            Debug.LogWarning("BlacksmithUpgradeUIView on " + name +
                " couldn't find the Step01 \"BackButton\". Step-back navigation will be unavailable.", this);
        }
    }

    /// -------------------------
    /// Markup binders
    /// -------------------------

    private void BindWeaponEntry(BlacksmithWeaponFamily family)
    {
        if (_weaponRow == null)
        {
            return;
        }

        // Names are built from the enum name, for example a family Sword is expected as
        // "SwordWeapon" and "Sword_UpgradeTreeContainer". Renaming an enum member means renaming
        // its markup to match.
        string buttonName = family + "Weapon";
        Transform button = FindChild(_weaponRow, buttonName);
        if (button == null)
        {
            Debug.LogWarning("BlacksmithUpgradeUIView on " + name +
                " couldn't find weapon button \"" + buttonName + "\".", this);
            return;
        }

        _weaponEntries[family] = new WeaponEntry
        {
            Family = family,
            Button = button.GetComponent<Button>(),
            Graphic = FindImage(button, buttonName + "_Graphic"),
            NameText = FindText(button, "WeaponName_Text")
        };
        // Resting scale the wave animates back to.
        _authoredScales[button.gameObject] = button.localScale;
    }

    private void BindTree(Transform step01, BlacksmithWeaponFamily family)
    {
        string containerName = family + "_UpgradeTreeContainer";
        Transform container = FindChild(step01, containerName);
        if (container == null)
        {
            Debug.LogWarning("BlacksmithUpgradeUIView on " + name +
                " couldn't find upgrade tree \"" + containerName + "\".", this);
            return;
        }

        _treeContainers[family] = container;
        _treeLayouts[family] = container.GetComponent<LayoutGroup>();
        _lockedUpgradeTemplates[family] = FindChildObject(container, "LockedWeaponUpgrade");

        List<TierNode> nodes = new List<TierNode>();
        // The node list is taken once here in sibling order. Its index i is the same index used by
        // the states and tierNames lists in ShowTree.
        foreach (Transform child in container)
        {
            // Skip the LockedWeaponUpgrade template and its clones, and any non-button helper
            // objects; tier nodes are the remaining buttons.
            if (child.name == "LockedWeaponUpgrade" || child.name.StartsWith("LockedWeaponUpgrade("))
            {
                continue;
            }
            Button button = child.GetComponent<Button>();
            if (button == null)
            {
                continue;
            }
            nodes.Add(new TierNode
            {
                Button = button,
                Graphic = FindImage(child, child.name + "_Graphic"),
                NameText = FindText(child, "WeaponName_Text")
            });
            _authoredScales[child.gameObject] = child.localScale;
        }
        _treeNodes[family] = nodes;
    }

    private void BindRequirementPanels(Transform step01)
    {
        _itemsPanel = FindChildObject(step01, "MaterialsForgeButtonPanel-ItemsVersion");
        _coinPanel = FindChildObject(step01, "MaterialsForgeButtonPanel-CoinVersion");

        if (_itemsPanel != null)
        {
            Transform panel = _itemsPanel.transform;
            _itemsForgeButton = FindButton(panel, "ForgeButton");
            _itemsCostText = FindText(panel, "UpgradeCost_Value");

            Transform verticalLayoutElements = FindChild(panel, "VerticalLayoutElements");
            if (verticalLayoutElements != null)
            {
                // Material slots are the ItemDetails_Template children; ShowRequirements fills or hides them.
                foreach (Transform item in verticalLayoutElements)
                {
                    // Slots are kept in sibling order. ShowRequirements fills them by index, so
                    // any materials beyond the slot count are not shown.
                    if (!item.name.StartsWith("ItemDetails_Template"))
                    {
                        continue;
                    }
                    // The name and icon stay null when their children are missing; the Set helpers
                    // then skip them.
                    _materialSlots.Add((
                        item.gameObject,
                        FindText(item, "ItemName_Text"),
                        FindImage(item, "ItemGraphic"),
                        FindText(item, "ItemQuantity_Value")));
                }
            }
        }

        if (_coinPanel != null)
        {
            _coinForgeButton = FindButton(_coinPanel.transform, "ForgeButton");
            _coinCostText = FindText(_coinPanel.transform, "UpgradeCost_Value");
        }
    }

    private void BindAlerts(Transform step01)
    {
        // Each alert arrives with a BackButton that closes only that alert. Wire it here and simply
        // toggle the alert's root object from the manager -- nobody else needs to know about the button.
        _missingMaterialsAlert = FindChildObject(step01, "MissingMaterials_Alert");
        _missingMoneyAlert = FindChildObject(step01, "MissingMoney_Alert");

        if (_missingMaterialsAlert != null)
        {
            _missingMaterialsText = FindText(_missingMaterialsAlert.transform, "MissingItems_Text");
            WireAlertDismissButton(_missingMaterialsAlert);
        }
        if (_missingMoneyAlert != null)
        {
            _missingMoneyText = FindText(_missingMoneyAlert.transform, "MissingMoney_Text");
            WireAlertDismissButton(_missingMoneyAlert);
        }
    }

    private void BindStep02()
    {
        if (_step02 == null)
        {
            return;
        }

        Transform step02 = _step02.transform;
        Transform currentSection = FindChild(step02, "CurrentSelectedWeapon");
        // FindChild tolerates a null root, so a missing UpgradeStepSection leaves the upgraded
        // targets null instead of throwing.
        Transform upgradeSection = FindChild(FindChild(step02, "UpgradeStepSection"), "UpgradedWeapon");

        _step02CurrentGraphic = FindImage(currentSection, "CurrentSelectedWeapon_Graphic");
        _step02CurrentName = FindText(currentSection, "WeaponName_Text");
        _step02UpgradedGraphic = FindImage(upgradeSection, "UpgradedWeapon_Graphic");
        _step02UpgradedName = FindText(upgradeSection, "WeaponName_Text");
        _step02CurrentStats = FindText(step02, "CurrentWeaponStats_Text");
        _step02UpgradedStats = FindText(step02, "UpgradedStats_Text");

        Transform checkout = FindChild(step02, "CheckoutPanel");
        // The checkout panel carries its own price label plus the buy and cancel buttons.
        _step02CostText = FindText(checkout, "UpgradeCost_Value");
        _buyButton = FindButton(checkout, "Buy_Button");
        _cancelButton = FindButton(checkout, "Cancel_Button");

        // The checkout also shows a preview of the upgraded weapon under the same slot names.
        Transform checkoutUpgraded = FindChild(checkout, "UpgradedWeapon");
        _checkoutUpgradedGraphic = FindImage(checkoutUpgraded, "UpgradedWeapon_Graphic");
        _checkoutUpgradedName = FindText(checkoutUpgraded, "WeaponName_Text");
    }

    private void BindStep03()
    {
        if (_step03 == null)
        {
            return;
        }

        Transform step03 = _step03.transform;
        // The confirmation panel shows only the upgraded preview and its Back button.
        Transform upgradedSection = FindChild(step03, "UpgradedWeapon");
        _step03Graphic = FindImage(upgradedSection, "UpgradedWeapon_Graphic");
        _step03Name = FindText(upgradedSection, "WeaponName_Text");
        _step03BackButton = FindButton(step03, "BackButton");
    }

    /// <summary>
    /// Shows/hides the canvas by toggling its Canvas and GraphicRaycaster components: the root
    /// object stays active, so components on it keep running across open/close cycles.
    /// </summary>
    public void SetCanvasActive(bool active)
    {
        if (_canvas != null)
        {
            _canvas.enabled = active;
        }
        if (_raycaster != null)
        {
            _raycaster.enabled = active;
        }
    }

    private void CacheCanvas()
    {
        if (_canvas == null)
        {
            _canvas = GetComponent<Canvas>();
        }
        if (_raycaster == null)
        {
            _raycaster = GetComponent<GraphicRaycaster>();
        }
    }

    /// -------------------------
    /// Panel navigation -- called by the manager's step transitions.
    /// -------------------------

    /// <summary>
    /// === Shows Step01 and hides the later panels. ===
    /// </summary>
    public void ShowStep01()
    {
        SetActive(_step01, true);
        SetActive(_step02, false);
        SetActive(_step03, false);
    }

    /// <summary>
    /// === Shows Step02 with the current-vs-upgraded comparison, the checkout preview and
    /// the coin cost. ===
    /// </summary>
    public void ShowStep02(Sprite currentSprite, string currentName, string currentStats,
        Sprite upgradedSprite, string upgradedName, string upgradedStats, int coinCost)
    {
        SetSprite(_step02CurrentGraphic, currentSprite);
        SetText(_step02CurrentName, currentName);
        SetText(_step02CurrentStats, currentStats);
        SetSprite(_step02UpgradedGraphic, upgradedSprite);
        SetText(_step02UpgradedName, upgradedName);
        SetText(_step02UpgradedStats, upgradedStats);
        SetSprite(_checkoutUpgradedGraphic, upgradedSprite);
        SetText(_checkoutUpgradedName, upgradedName);
        // The N0 format with the invariant culture always groups with commas and drops decimals,
        // for example 12500 gives "12,500" whatever the player's locale.
        SetText(_step02CostText, coinCost.ToString("N0", CultureInfo.InvariantCulture));
        SetActive(_step02, true);

        // The two stat lines auto-size independently; equalise them afterwards.
        FitStep02Stats();
    }

    /// <summary>
    /// === One shared font size for the two stat lines of Step02's comparison: both are
    /// auto-fitted via ForceMeshUpdate, then fixed to the smaller of the two sizes. ===
    /// </summary>
    private void FitStep02Stats()
    {
        if (_step02CurrentStats == null || _step02UpgradedStats == null)
        {
            return;
        }
        // Canvases are updated first so the rect sizes that auto-fit measures against are current.
        Canvas.ForceUpdateCanvases();
        _step02CurrentStats.enableAutoSizing = true;
        _step02UpgradedStats.enableAutoSizing = true;
        _step02CurrentStats.ForceMeshUpdate();
        _step02UpgradedStats.ForceMeshUpdate();
        // The smaller of the two auto-fitted sizes fits both boxes. With auto-sizing turned off
        // afterwards, later text changes keep that size until the next ShowStep02.
        float dopple = Mathf.Min(_step02CurrentStats.fontSize, _step02UpgradedStats.fontSize);
        _step02CurrentStats.enableAutoSizing = false;
        _step02UpgradedStats.enableAutoSizing = false;
        _step02CurrentStats.fontSize = dopple;
        _step02UpgradedStats.fontSize = dopple;
    }

    /// <summary>
    /// === Hides Step02. ===
    /// </summary>
    public void HideStep02()
    {
        SetActive(_step02, false);
    }

    /// <summary>
    /// === Shows Step03 -- the purchase-confirmation panel with the upgraded-weapon preview --
    /// and hides Step02. ===
    /// </summary>
    public void ShowStep03(Sprite upgradedSprite, string upgradedName)
    {
        SetSprite(_step03Graphic, upgradedSprite);
        SetText(_step03Name, upgradedName);
        SetActive(_step02, false);
        SetActive(_step03, true);
    }

    /// <summary>
    /// === Hides the Step03 panel. ===
    /// </summary>
    public void HideStep03()
    {
        SetActive(_step03, false);
    }

    /// <summary>
    /// === One weapon entry's lock state on the selection panel. Locked hides the entry
    /// button and places a LockedWeapon clone at its position in the row. Unlocked destroys
    /// that clone, applies the current-tier sprite (when given) and the display name, and
    /// shows the button again. ===
    /// </summary>
    public void SetWeaponUnlocked(BlacksmithWeaponFamily family, bool unlocked,
        Sprite currentTierSprite, string displayName)
    {
        WeaponEntry entry;
        // Families with no bound entry are ignored.
        if (!_weaponEntries.TryGetValue(family, out entry))
        {
            return;
        }
        if (unlocked)
        {
            if (entry.LockedClone != null)
            {
                Destroy(entry.LockedClone);
                entry.LockedClone = null;
            }
            // A null sprite keeps the authored graphic.
            if (currentTierSprite != null)
            {
                SetSprite(entry.Graphic, currentTierSprite);
            }
            SetText(entry.NameText, displayName);
            // Assumes the entry's button has a Button component; a null Button here throws.
            entry.Button.gameObject.SetActive(true);
            return;
        }

        // Only the button is hidden; the locked clone takes its place in the row.
        entry.Button.gameObject.SetActive(false);
        if (entry.LockedClone == null && _lockedWeaponTemplate != null)
        {
            entry.LockedClone = Instantiate(_lockedWeaponTemplate, _weaponRow);
            // Inserting at the button's index puts the clone just before the hidden button, which
            // keeps its place in the row.
            entry.LockedClone.transform.SetSiblingIndex(entry.Button.transform.GetSiblingIndex());
            entry.LockedClone.SetActive(true);
            // The clone's scale is cached so the wave animates it back to its own size.
            _authoredScales[entry.LockedClone] = entry.LockedClone.transform.localScale;
        }
    }

    /// -------------------------
    /// The upgrade tree -- one container per family.
    /// -------------------------

    /// <summary>
    /// === Hides every weapon's upgrade tree and both requirement panels. ===
    /// </summary>
    public void HideAllTrees()
    {
        foreach (KeyValuePair<BlacksmithWeaponFamily, Transform> entry in _treeContainers)
        {
            entry.Value.gameObject.SetActive(false);
        }
        HideRequirementsPanels();
    }

    /// <summary>
    /// === Shows one family's tree container with every node set to its TierNodeState:
    /// Owned/NextForgeable/Revealed show the button (only NextForgeable interactable) and take
    /// the matching entry of tierNames as display name, Locked hides the button and shows the
    /// family's LockedWeaponUpgrade clone in its place. A null/short tierNames list keeps
    /// whatever the node already holds; a null/short states list treats the rest as Locked. ===
    /// </summary>
    public void ShowTree(BlacksmithWeaponFamily family, IList<TierNodeState> states, IList<string> tierNames)
    {
        // Every tree is hidden first, so at most one family's tree is shown at a time.
        HideAllTrees();

        Transform container;
        List<TierNode> nodes;
        if (!_treeContainers.TryGetValue(family, out container) || !_treeNodes.TryGetValue(family, out nodes))
        {
            return;
        }

        GameObject lockedTemplate;
        _lockedUpgradeTemplates.TryGetValue(family, out lockedTemplate);

        for (int i = 0; i < nodes.Count; i++)
        {
            TierNode node = nodes[i];
            // An index beyond either list reads as Locked.
            TierNodeState state = states != null && i < states.Count
                ? states[i]
                : TierNodeState.Locked; // list not supplied/short: default to locked, never fail-open

            bool locked = state == TierNodeState.Locked;
            // A node with a null Button is not supported here.
            node.Button.gameObject.SetActive(!locked);
            // Only NextForgeable can be forged.
            node.Button.interactable = state == TierNodeState.NextForgeable;
            // Empty or missing names leave the node's existing text unchanged.
            if (!locked && tierNames != null && i < tierNames.Count && !string.IsNullOrEmpty(tierNames[i]))
            {
                SetText(node.NameText, tierNames[i]);
            }
            if (locked)
            {
                // A clone, once created, is kept and only toggled, so repeated calls do not pile
                // up copies.
                if (node.LockedClone == null && lockedTemplate != null)
                {
                    // The clone holds the tier's place in the row while the real button is hidden.
                    node.LockedClone = Instantiate(lockedTemplate, container);
                    node.LockedClone.transform.SetSiblingIndex(node.Button.transform.GetSiblingIndex());
                    _authoredScales[node.LockedClone] = node.LockedClone.transform.localScale;
                }
                if (node.LockedClone != null)
                {
                    node.LockedClone.SetActive(true);
                }
            }
            else if (node.LockedClone != null)
            {
                // The tier is no longer locked: hide its clone.
                node.LockedClone.SetActive(false);
            }
        }

        container.gameObject.SetActive(true);
    }

    /// <summary>
    /// === Plays the domino wave over one family's upgrade tree. ===
    /// </summary>
    public void PlayTreeWave(BlacksmithWeaponFamily family)
    {
        Transform container;
        if (!_treeContainers.TryGetValue(family, out container))
        {
            return;
        }
        LayoutGroup layout;
        // A missing layout leaves the out value null, and the wave then skips the layout toggling.
        _treeLayouts.TryGetValue(family, out layout);
        PlayEntriesWave(container, layout);
    }

    /// -------------------------
    /// Requirement panels: the two MaterialsForgeButtonPanel-*Version panels.
    /// -------------------------

    /// <summary>
    /// === Shows the items panel with the visible materials when there are any, otherwise the
    /// coin panel. The price is quotedCost when given, else the receipt's coinsNeeded. ===
    /// </summary>
    public void ShowRequirements(BlacksmithReceipts receipt, IList<ReceiptItem> visibleMaterials, int quotedCost = -1)
    {
        HideRequirementsPanels();

        if (receipt == null)
        {
            return;
        }

        // The items panel needs at least one visible material; otherwise, or when that panel is
        // absent, the coin panel is used.
        if (visibleMaterials != null && visibleMaterials.Count > 0 && _itemsPanel != null)
        {
            for (int i = 0; i < _materialSlots.Count; i++)
            {
                // Null entries or entries without an inventory item hide their slot instead of
                // throwing.
                bool used = i < visibleMaterials.Count
                    && visibleMaterials[i] != null
                    && visibleMaterials[i].inventoryItem != null;
                _materialSlots[i].GameObject.SetActive(used);
                if (used)
                {
                    ReceiptItem material = visibleMaterials[i];
                    SetText(_materialSlots[i].Name, material.inventoryItem.ItemName);
                    SetSprite(_materialSlots[i].Icon, material.inventoryItem.Icon);
                    // The quantity is formatted with the current culture.
                    SetText(_materialSlots[i].Quantity, material.itemQuantity.ToString());
                }
            }
            // A negative quotedCost, the default of -1, falls back to receipt.coinsNeeded, so a
            // quote of 0 is still shown as 0.
            SetText(_itemsCostText, (quotedCost >= 0 ? quotedCost : receipt.coinsNeeded).ToString("N0", CultureInfo.InvariantCulture));
            _itemsPanel.SetActive(true);
            return;
        }

        if (_coinPanel != null)
        {
            SetText(_coinCostText, (quotedCost >= 0 ? quotedCost : receipt.coinsNeeded).ToString("N0", CultureInfo.InvariantCulture));
            _coinPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Shows an explanation note on the Step02 checkout panel. The note is created once as a
    /// copy of the checkout price text, and the buy row moves down to make room. Only the
    /// checkout is supported; other calls are ignored. An empty explanation hides the note.
    /// </summary>
    public void SetPriceExplanation(string explanation, bool checkout)
    {
        if (!checkout || _step02CostText == null)
        {
            return;
        }

        TextMeshProUGUI anchor = _step02CostText;
        TextMeshProUGUI note = _checkoutPriceNote;
        if (note == null)
        {
            // The copy takes the price text's font, material and colour.
            note = Instantiate(anchor, anchor.transform.parent);
            note.name = "CheckoutPriceExplanation";
            note.raycastTarget = false;
            note.enableAutoSizing = true;
            note.fontSizeMin = 18f;
            note.fontSizeMax = 22f;
            note.fontSize = 22f;
            note.alignment = TextAlignmentOptions.Center;
            note.textWrappingMode = TextWrappingModes.Normal;
            _checkoutPriceNote = note;
            // Keeps the price text's font, material and colour; wrapping and size adapt so the
            // explanation fits on the checkout panel.
            if (_buyButton != null && _buyButton.transform.parent is RectTransform buyRow)
            {
                // The buy row moves down 45 units only once, when the note is created, so repeated
                // calls do not move it further.
                buyRow.anchoredPosition += new Vector2(0f, -45f);
            }
        }

        // Parenting and layout are applied again on every call, so the note keeps its placement.
        note.transform.SetParent(anchor.transform.parent, false);
        // Centre-anchored, placed just above the buttons.
        note.rectTransform.anchorMin = note.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        note.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        note.rectTransform.localScale = Vector3.one;
        note.rectTransform.anchoredPosition = new Vector2(0f, -70f);
        note.rectTransform.sizeDelta = new Vector2(560f, 56f);
        note.margin = Vector4.zero;
        note.text = explanation;
        // A null or empty explanation hides the note but keeps it and the shifted buy row.
        note.gameObject.SetActive(!string.IsNullOrEmpty(explanation));
    }

    /// <summary>
    /// === Hides both requirement panels. ===
    /// </summary>
    public void HideRequirementsPanels()
    {
        SetActive(_itemsPanel, false);
        SetActive(_coinPanel, false);
    }

    /// -------------------------
    /// Alerts
    /// -------------------------

    /// <summary>
    /// === Shows the missing-materials alert with the given text. ===
    /// </summary>
    public void ShowMissingMaterialsAlert(string missingItemsText)
    {
        SetText(_missingMaterialsText, missingItemsText);
        SetActive(_missingMaterialsAlert, true);
    }

    /// <summary>
    /// === Shows the missing-money alert with the given text. ===
    /// </summary>
    public void ShowMissingMoneyAlert(string missingMoneyText)
    {
        SetText(_missingMoneyText, missingMoneyText);
        SetActive(_missingMoneyAlert, true);
    }

    /// <summary>
    /// === Hides both alerts. ===
    /// </summary>
    public void HideAlerts()
    {
        SetActive(_missingMaterialsAlert, false);
        SetActive(_missingMoneyAlert, false);
    }

    /// -------------------------
    /// Domino wave -- tiles scale in from zero one after another in sibling order.
    /// -------------------------

    /// <summary>
    /// === Plays the domino wave over the weapon selection row. ===
    /// </summary>
    public void PlayWeaponRowWave()
    {
        PlayEntriesWave(_weaponRow, _weaponRowLayout);
    }

    /// <summary>
    /// Shared wave over the container's active children:
    /// 1. Cancel running tweens and restore each tile's resting scale.
    /// 2. Rebuild the layout once at rest, then disable the layout group.
    /// 3. Scale each tile in from zero, one delay step after the previous one.
    /// The layout group is restored when the last tile finishes.
    /// </summary>
    private void PlayEntriesWave(Transform container, LayoutGroup layout)
    {
        if (container == null)
        {
            return;
        }

        List<GameObject> tiles = new List<GameObject>();
        for (int i = 0; i < container.childCount; i++)
        {
            GameObject candidate = container.GetChild(i).gameObject;
            if (candidate.activeSelf)
            {
                tiles.Add(candidate);
            }
        }
        if (tiles.Count == 0)
        {
            return;
        }

        // Each tile scales in over buttonDur; successors start so that the whole wave spans
        // weaponWaveDuration.
        float buttonDur = Mathf.Min(weaponWaveButtonDuration, weaponWaveDuration);
        // Worked example with the defaults 0.5 and 0.25 and five tiles: buttonDelay is (0.5 -
        // 0.25) / 4 = 0.0625, so the last tile starts at 0.25 and ends at 0.5. With one tile the
        // delay is zero. Clamping buttonDur to the total keeps the delay from going negative.
        float buttonDelay = tiles.Count > 1 ? Mathf.Max(0f, (weaponWaveDuration - buttonDur) / (tiles.Count - 1)) : 0f;

        foreach (GameObject tile in tiles)
        {
            // Resting scale cached on first sight; cancel prior tweens and return to rest.
            Vector3 authored;
            // Tiles first seen here have not been cached by the binders, so whatever scale they
            // have now becomes their resting scale. If a tile is caught mid-tween at that moment,
            // the partial scale is stored as its resting scale.
            if (!_authoredScales.TryGetValue(tile, out authored))
            {
                authored = tile.transform.localScale;
                _authoredScales[tile] = authored;
            }
            // The cancel must come before the resting scale is restored, or a running tween would
            // overwrite it on its next update.
            LeanTween.cancel(tile);
            tile.transform.localScale = authored;
        }

        // Lay out once with every tile at rest, then keep the layout group off during the wave.
        if (layout != null)
        {
            layout.enabled = true;
        }
        RectTransform containerRect = container as RectTransform;
        if (containerRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(containerRect);
        }
        // The layout group stays off during the wave so that tiles scaling from zero are not moved
        // each frame.
        if (layout != null)
        {
            layout.enabled = false;
        }

        for (int i = 0; i < tiles.Count; i++)
        {
            GameObject tile = tiles[i];
            Vector3 authored = _authoredScales[tile];
            // Every tile is zeroed up front, so delayed tiles stay invisible until their own turn
            // starts.
            tile.transform.localScale = Vector3.zero;
            // With the time scale ignored, the wave still plays when the game is paused through
            // Time.timeScale = 0.
            LTDescr puff = LeanTween.scale(tile, authored, buttonDur).setDelay(i * buttonDelay).setEaseOutBack().setIgnoreTimeScale(true);
            // Only the last tile restores the layout, because it has the largest delay and
            // finishes last. If that tween is cancelled by a new wave, the new wave takes over and
            // restores the layout itself.
            if (i == tiles.Count - 1)
            {
                puff.setOnComplete(() => RestoreLayout(container, layout));
            }
        }
    }

    /// Re-enables the layout group and marks the container for a layout rebuild once the wave ends.
    private static void RestoreLayout(Transform container, LayoutGroup layout)
    {
        if (layout != null)
        {
            layout.enabled = true;
        }
        RectTransform rect = container as RectTransform;
        if (rect != null)
        {
            LayoutRebuilder.MarkLayoutForRebuild(rect);
        }
    }

    /// -------------------------
    /// Text helpers
    /// -------------------------

    /// <summary>
    /// === Sets the Step01 info text. ===
    /// </summary>
    public void SetInfoText(string text)
    {
        SetText(_infoText, text);
    }

    /// <summary>
    /// === Sets the Step01 coin counter (the text under CommonMoneyCounter) to the raw amount. ===
    /// </summary>
    public void SetMoneyCounter(int amount)
    {
        // Unlike the cost labels, this shows the raw amount with no digit grouping.
        SetText(_moneyCounterText, amount.ToString());
    }

    // -------------------------
    // Alert dismissal
    // -------------------------

    /// <summary>
    /// Wires the BackButton inside an alert to hide that alert.
    /// </summary>
    private void WireAlertDismissButton(GameObject alertRoot)
    {
        Button back = FindButton(alertRoot.transform, "BackButton");
        if (back == null)
        {
            Debug.LogWarning("BlacksmithUpgradeUIView on " + name + " couldn't find the \"BackButton\" inside " +
                alertRoot.name + "; the alert can't be dismissed.", this);
            return;
        }
        // The listener captures the alert root, so each button closes only its own alert.
        back.onClick.AddListener(() => alertRoot.SetActive(false));
    }

    /// <summary>
    /// Strict direct-child match only. The selection BackButton is a direct Step01 child; other
    /// "BackButton" objects live deeper in the hierarchy and must not be bound as the go-back target.
    /// </summary>
    private static Button FindDirectChildButton(Transform parent, string childName)
    {
        if (parent == null)
        {
            return null;
        }
        // Only the first direct child with this name is checked, even if it has no Button.
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == childName)
            {
                return child.GetComponent<Button>();
            }
        }
        return null;
    }

    /// -------------------------
    /// Low-level helpers
    /// -------------------------

    private static void SetActive(GameObject target, bool active)
    {
        if (target != null)
        {
            target.SetActive(active);
        }
    }

    /// <summary>
    /// The Set helpers ignore null targets, so missing markup silently skips rendering.
    /// </summary>
    private static void SetText(TextMeshProUGUI target, string text)
    {
        if (target != null)
        {
            target.text = text;
        }
    }

    private static void SetSprite(Image target, Sprite sprite)
    {
        if (target != null)
        {
            target.sprite = sprite;
            // preserveAspect is forced on for every sprite set, whatever the authored setting.
            target.preserveAspect = true;
        }
    }

    /// <summary>
    /// === Case-sensitive depth-first search over the whole subtree, root included. ===
    /// </summary>
    private static Transform FindChild(Transform root, string childName)
    {
        if (root == null)
        {
            return null;
        }
        // The root itself can match, and the first match in depth-first order wins, so duplicate
        // names resolve to the first one found.
        if (root.name == childName)
        {
            return root;
        }
        for (int i = 0; i < root.childCount; i++)
        {
            Transform result = FindChild(root.GetChild(i), childName);
            if (result != null)
            {
                return result;
            }
        }
        return null;
    }

    private static GameObject FindChildObject(Transform root, string childName)
    {
        Transform child = FindChild(root, childName);
        return child != null ? child.gameObject : null;
    }

    private static TextMeshProUGUI FindText(Transform root, string childName)
    {
        Transform child = FindChild(root, childName);
        return child != null ? child.GetComponent<TextMeshProUGUI>() : null;
    }

    /// <summary>
    /// === First TextMeshProUGUI anywhere under root, inactive ones included -- for text slots
    /// addressed by a parent's name rather than their own. ===
    /// </summary>
    private static TextMeshProUGUI FindTextInChildren(Transform root)
    {
        // Passing true includes inactive objects in the search.
        return root != null ? root.GetComponentInChildren<TextMeshProUGUI>(true) : null;
    }

    private static Image FindImage(Transform root, string childName)
    {
        Transform child = FindChild(root, childName);
        return child != null ? child.GetComponent<Image>() : null;
    }

    private static Button FindButton(Transform root, string childName)
    {
        Transform child = FindChild(root, childName);
        return child != null ? child.GetComponent<Button>() : null;
    }

    /// <summary>
    /// Total time of the weapon-button domino wave on open, first button to last (LotteryPanel style).
    /// </summary>
    [Header("Juice")]
    [Tooltip("Total time of the weapon-button domino wave on open, first button to last (LotteryPanel style).")]
    [SerializeField]
    private float weaponWaveDuration = 0.5f;

    /// <summary>
    /// How long each individual weapon button takes to scale in during the wave.
    /// </summary>
    [Tooltip("How long each individual weapon button takes to scale in during the wave.")]
    [SerializeField]
    private float weaponWaveButtonDuration = 0.25f;

    // -------------------------
    // Cached references -- resolved once in Initialize()
    // -------------------------

    private GameObject _step01;
    private GameObject _step02;
    private GameObject _step03;
    private Transform _weaponRow;
    private LayoutGroup _weaponRowLayout;
    private GameObject _lockedWeaponTemplate;
    private TextMeshProUGUI _infoText;
    private TextMeshProUGUI _moneyCounterText;
    private GameObject _itemsPanel;
    private GameObject _coinPanel;
    private Button _itemsForgeButton;
    private Button _coinForgeButton;
    private TextMeshProUGUI _itemsCostText;
    private TextMeshProUGUI _coinCostText;
    private GameObject _missingMaterialsAlert;
    private TextMeshProUGUI _missingMaterialsText;
    private GameObject _missingMoneyAlert;
    private TextMeshProUGUI _missingMoneyText;
    private Image _step02CurrentGraphic;
    private TextMeshProUGUI _step02CurrentName;
    private Image _step02UpgradedGraphic;
    private TextMeshProUGUI _step02UpgradedName;
    private TextMeshProUGUI _step02CurrentStats;
    private TextMeshProUGUI _step02UpgradedStats;
    private TextMeshProUGUI _step02CostText;
    private Button _buyButton;
    private Button _cancelButton;
    private Image _step03Graphic;
    private TextMeshProUGUI _step03Name;
    private Button _step03BackButton;
    private Image _checkoutUpgradedGraphic;
    private TextMeshProUGUI _checkoutUpgradedName;
    private Button _backButton;
    private Canvas _canvas;
    private GraphicRaycaster _raycaster;
    private bool _initialized;
    private TextMeshProUGUI _checkoutPriceNote;

    /// <summary>
    /// Entries exist only for families whose markup was found.
    /// </summary>
    private readonly Dictionary<BlacksmithWeaponFamily, WeaponEntry> _weaponEntries = new Dictionary<BlacksmithWeaponFamily, WeaponEntry>();
    private readonly Dictionary<BlacksmithWeaponFamily, Transform> _treeContainers = new Dictionary<BlacksmithWeaponFamily, Transform>();

    /// <summary>
    /// The tree's LayoutGroup per family (the Step01 weapon row has its own _weaponRowLayout
    /// field) -- disabled while a tree wave plays.
    /// </summary>
    private readonly Dictionary<BlacksmithWeaponFamily, LayoutGroup> _treeLayouts = new Dictionary<BlacksmithWeaponFamily, LayoutGroup>();
    private readonly Dictionary<BlacksmithWeaponFamily, List<TierNode>> _treeNodes = new Dictionary<BlacksmithWeaponFamily, List<TierNode>>();

    /// <summary>
    /// The LockedWeaponUpgrade template per family; null means locked tiers of that family
    /// show no clone.
    /// </summary>
    private readonly Dictionary<BlacksmithWeaponFamily, GameObject> _lockedUpgradeTemplates = new Dictionary<BlacksmithWeaponFamily, GameObject>();
    /// <summary>
    /// Each element holds one material slot's root object plus its name, icon and quantity targets,
    /// which may be null.
    /// </summary>
    private readonly List<(GameObject GameObject, TextMeshProUGUI Name, Image Icon, TextMeshProUGUI Quantity)> _materialSlots = new List<(GameObject, TextMeshProUGUI, Image, TextMeshProUGUI)>();

    // Resting scale of every tile the wave animates.
    private readonly Dictionary<GameObject, Vector3> _authoredScales = new Dictionary<GameObject, Vector3>();

}
