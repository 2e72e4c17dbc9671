/*
 * Runs the blacksmith weapon-upgrade store. It opens on an OpenForge UI event, binds to the
 * player's inventories once inventory content has loaded, and responds to the UI controller's
 * events for choosing a weapon family, a tier node, forging and confirming. A purchase goes
 * through fixed steps: choosing a node takes a price quote, a forge request checks materials and
 * coins and moves to checkout, and confirmation checks the same receipt again before removing
 * materials and coins and adding the forged item. Tier ownership is read across the main, weapon,
 * armor and key inventories, and the forge level comes from whichever level source the scene
 * provides. While the store is open, the manager holds the modal gameplay lock and hides the
 * overlapping store panel, and it releases both on close or disable.
 */
using System;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Blacksmith store orchestrator: weapons, a confirm checkout and inventory access.
/// </summary>
[RequireComponent(typeof(BlacksmithUpgradeUIController))]
public class BlacksmithUpgradeStoreManager : MonoBehaviour, MMEventListener<UIEvent>, MMEventListener<MMInventoryEvent>
{
    /// <summary>
    /// Provides the inventory names, the coin item and the upgrade trees. Without it, Initialize
    /// fails, FindTree returns null and the coin count reads as 0.
    /// </summary>
    [Header("Settings")]
    [SerializeField] private BlacksmithSettingsSO settings;

    [Header("Audio")]
    [Tooltip("Falls back to the AudioSource on this canvas (child included) when empty. Clips mirror Store Panel_V2 so the sound experience matches.")]
    [SerializeField] private AudioSource soundEffectsAudioSource;
    [SerializeField] private AudioClip storeOpenSfx;
    [SerializeField] private AudioClip buttonClickSfx;
    [SerializeField] private AudioClip storeCloseSfx;
    [SerializeField] private AudioClip purchaseSuccessSfx;
    [SerializeField] private AudioClip notEnoughMoneySfx;

    [Tooltip("Forge level used when the scene has neither a BlacksmithForgeLevel component nor a legacy BlacksmithStoreManager to read from.")]
    [SerializeField, Min(1)] private int defaultForgeLevel = 1;

    [Header("Messages")]
    [SerializeField] private string missingMaterialLineFormat = "{0} x{1}";
    /// <summary>
    /// {0} is the quoted price minus the coins held.
    /// </summary>
    [SerializeField] private string missingMoneyFormat = "Te faltan ${0}";

    [Header("Stat Comparison")]
    [SerializeField] private string currentStatLineFormat = "{0}: {1}";
    /// <summary>
    /// Only the upgraded value is shown, because the stat name already appears on the matching
    /// current-side line.
    /// </summary>
    [SerializeField] private string upgradedStatLineFormat = "-> {0}";
    [Tooltip("Shown on the current side when the upgraded tier introduces a stat the current tier doesn't list.")]
    [SerializeField] private string missingStatValue = "-";

    private BlacksmithUpgradeUIController _controller;
    /// <summary>
    /// Found once by HideStorePanelWhileForging, searching inactive objects too.
    /// </summary>
    private StoreManagerV2 _storeManager;
    /// <summary>
    /// Records whether this manager hid the panel, so the restore step only undoes a hide it
    /// performed itself.
    /// </summary>
    private bool _storePanelHiddenForForge;

    /// <summary>
    /// Taken from the first player during Initialize. RemoveCoins and the fallback equip need it.
    /// </summary>
    private Character _character;
    private Inventory _mainInventory;
    /// <summary>
    /// The main and coin inventories are required for Initialize to succeed. The other three may
    /// stay null, and every lookup skips a null inventory.
    /// </summary>
    private Inventory _coinInventory;
    private Inventory _weaponInventory;
    private Inventory _armorInventory;
    private Inventory _keyInventory;
    /// <summary>
    /// Stays false until Initialize succeeds. Each later ContentLoaded event, and each store
    /// opening, retries until it does.
    /// </summary>
    private bool _hasInitialized;

    // Quote taken when the requirements are shown: confirm re-validates before charging.
    private BlacksmithReceipts _quotedReceipt;
    /// <summary>
    /// Fixed at node selection. Wealth changes after that do not alter the amount charged.
    /// </summary>
    private int _quotedPrice;
    /// <summary>
    /// Set only after HandleForgeRequested passes every check. ClearQuote resets it, so
    /// confirmation needs a fresh checkout each time.
    /// </summary>
    private bool _checkoutQuoted;
    /// <summary>
    /// OnEnable can run many times over an object's life, so this prevents handlers from being
    /// attached twice.
    /// </summary>
    private bool _controllerEventsSubscribed;

    private void Awake()
    {
        // SubscribeToControllerEvents also fetches the controller if this is still null when it
        // runs.
        _controller = GetComponent<BlacksmithUpgradeUIController>();
    }

    private void OnEnable()
    {
        this.MMEventStartListening<UIEvent>();
        this.MMEventStartListening<MMInventoryEvent>();
        SubscribeToControllerEvents();
    }

    private void OnDisable()
    {
        // Disabling mid-session undoes everything OpenStore set up and drops the quote, so
        // re-enabling never resumes a half-finished checkout.
        ModalGameplayUI.Release(this);
        RestoreStorePanelAfterForging();
        ClearQuote();
        this.MMEventStopListening<UIEvent>();
        this.MMEventStopListening<MMInventoryEvent>();
        UnsubscribeFromControllerEvents();
    }

    public void OnMMEvent(UIEvent eventType)
    {
        if (eventType.EventType == UIEventTypes.OpenForge)
        {
            OpenStore();
        }
    }

    public void OnMMEvent(MMInventoryEvent eventType)
    {
        // Only ContentLoaded triggers initialization, because the inventories are looked up by
        // name and may not exist earlier.
        if (!_hasInitialized && eventType.InventoryEventType == MMInventoryEventType.ContentLoaded)
        {
            _hasInitialized = Initialize();
        }
    }

    private bool Initialize()
    {
        if (settings == null)
        {
            Debug.LogWarning($"{nameof(BlacksmithUpgradeStoreManager)} on {name} is missing its {nameof(BlacksmithSettingsSO)}.", this);
            return false;
        }

        if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
        {
            return false;
        }

        // Only the first registered player is served; every inventory lookup uses this character's
        // PlayerID.
        _character = LevelManager.Instance.Players[0];
        if (_character == null)
        {
            return false;
        }

        var playerId = _character.PlayerID;
        _mainInventory = Inventory.FindInventory(settings.mainInventoryName, playerId);
        _coinInventory = Inventory.FindInventory(settings.coinsInventoryName, playerId);
        _weaponInventory = Inventory.FindInventory(settings.weaponsInventoryName, playerId);
        _armorInventory = Inventory.FindInventory(settings.armorsInventoryName, playerId);
        _keyInventory = Inventory.FindInventory(settings.keyInventoryName, playerId);

        // Optional inventories left null are tolerated, but without main or coins the store
        // refuses to open.
        return _mainInventory != null && _coinInventory != null;
    }

    private void SubscribeToControllerEvents()
    {
        if (_controller == null)
        {
            _controller = GetComponent<BlacksmithUpgradeUIController>();
        }

        // Returns early if the component is absent or the handlers are already attached.
        if (_controller == null || _controllerEventsSubscribed)
        {
            return;
        }

        _controller.WeaponSelected += HandleWeaponSelected;
        _controller.UpgradeNodeSelected += HandleUpgradeNodeSelected;
        _controller.ForgeRequested += HandleForgeRequested;
        _controller.PurchaseConfirmed += HandlePurchaseConfirmed;
        _controller.RefreshRequested += RefreshStoreState;
        _controller.StoreClosed += HandleStoreClosed;
        _controller.ButtonPressed += PlayButtonClickSound;
        _controllerEventsSubscribed = true;
    }

    private void UnsubscribeFromControllerEvents()
    {
        if (_controller == null || !_controllerEventsSubscribed)
        {
            return;
        }

        _controller.WeaponSelected -= HandleWeaponSelected;
        _controller.UpgradeNodeSelected -= HandleUpgradeNodeSelected;
        _controller.ForgeRequested -= HandleForgeRequested;
        _controller.PurchaseConfirmed -= HandlePurchaseConfirmed;
        _controller.RefreshRequested -= RefreshStoreState;
        _controller.StoreClosed -= HandleStoreClosed;
        _controller.ButtonPressed -= PlayButtonClickSound;
        _controllerEventsSubscribed = false;
    }

    private void OpenStore()
    {
        // Opening the store retries initialization in case no ContentLoaded event arrived after
        // the player existed.
        if (!_hasInitialized)
        {
            _hasInitialized = Initialize();
        }

        if (!_hasInitialized)
        {
            Debug.LogWarning($"{nameof(BlacksmithUpgradeStoreManager)} on {name} can't open because it failed to initialize.", this);
            return;
        }

        // The modal lock is taken only when a character exists. HandleStoreClosed and OnDisable
        // release it.
        if (_character != null)
        {
            ModalGameplayUI.Acquire(this, true);
        }

        // The in-level Store Panel (Desktop) overlaps the left weapon list and steals its clicks.
        HideStorePanelWhileForging();

        // The sound plays only after the controller has opened the panel; an initialization
        // failure returns before both.
        _controller.OpenStore();
        PlaySound(storeOpenSfx);
    }

    private void HandleStoreClosed()
    {
        // Closing drops the quote, so a reopened store needs a new node selection before forge or
        // confirm will act.
        ClearQuote();
        ModalGameplayUI.Release(this);
        RestoreStorePanelAfterForging();
        PlaySound(storeCloseSfx);
    }

    private void HideStorePanelWhileForging()
    {
        if (_storeManager == null)
        {
            _storeManager = FindObjectOfType<StoreManagerV2>(true);
        }

        // Only a panel that is visible is hidden, so restoring never reveals a panel the player
        // had closed.
        if (_storeManager != null && _storeManager.IsPanelVisible)
        {
            _storeManager.SetPanelHiddenForForge(true);
            _storePanelHiddenForForge = true;
        }
    }

    private void RestoreStorePanelAfterForging()
    {
        if (_storePanelHiddenForForge && _storeManager != null)
        {
            _storeManager.SetPanelHiddenForForge(false);
        }

        // Cleared in every case, so a later restore does nothing until the panel is hidden again.
        _storePanelHiddenForForge = false;
    }

    private void RefreshStoreState()
    {
        // Walks every enum value, so a family with no configured tree still gets a row, shown
        // locked under its enum name.
        foreach (BlacksmithWeaponFamily family in Enum.GetValues(typeof(BlacksmithWeaponFamily)))
        {
            var tree = FindTree(family);
            var unlocked = tree != null && IsTreeUnlocked(tree);
            var currentItem = unlocked ? GetCurrentTierItem(tree) : null;
            // The icon and name come from the current tier item when unlocked. Otherwise the name
            // falls back to the tree's display name, then to the enum name.
            var fallbackName = tree != null && !string.IsNullOrEmpty(tree.weaponDisplayName)
                ? tree.weaponDisplayName
                : family.ToString();
            _controller.View.SetWeaponUnlocked(family, unlocked, currentItem != null ? currentItem.Icon : null,
                currentItem != null ? currentItem.ItemName : fallbackName);
        }

        // The coin count is refreshed along with the weapon rows.
        RefreshMoneyCounter();
    }

    private void HandleWeaponSelected(BlacksmithWeaponFamily family)
    {
        ClearQuote();
        var tree = FindTree(family);
        if (tree == null)
        {
            return;
        }

        var forgeLevel = ResolveForgeLevel();
        // Example: with four tiers and the player owning tier 1, highestOwned is 1 and
        // nextForgeable is 2, so tier 2 shows NextForgeable and tier 3 shows Revealed unless the
        // forge level locks them.
        var highestOwned = GetHighestOwnedTierIndex(tree);
        var nextForgeable = GetNextForgeableTierIndex(tree);

        var states = new System.Collections.Generic.List<BlacksmithUpgradeUIView.TierNodeState>(tree.TierCount);
        var tierNames = new System.Collections.Generic.List<string>(tree.TierCount);
        for (var tierIndex = 0; tierIndex < tree.TierCount; tierIndex++)
        {
            var receipt = tree.GetTierReceipt(tierIndex);
            var outputItem = receipt != null && receipt.itemCrafted != null ? receipt.itemCrafted.inventoryItem : null;
            // An empty name keeps tierNames index-aligned with states when a tier has no output
            // item.
            tierNames.Add(outputItem != null ? outputItem.ItemName : string.Empty);

            // A missing receipt or crafted entry gets int.MaxValue, so that tier is always Locked.
            // Because Locked is tested first, an owned tier above the forge level also shows
            // Locked.
            var requiredLevel = receipt != null && receipt.itemCrafted != null ? receipt.itemCrafted.weaponLevel : int.MaxValue;
            if (requiredLevel > forgeLevel)
            {
                states.Add(BlacksmithUpgradeUIView.TierNodeState.Locked);
            }
            else if (tierIndex <= highestOwned)
            {
                states.Add(BlacksmithUpgradeUIView.TierNodeState.Owned);
            }
            else if (tierIndex == nextForgeable)
            {
                states.Add(BlacksmithUpgradeUIView.TierNodeState.NextForgeable);
            }
            else
            {
                states.Add(BlacksmithUpgradeUIView.TierNodeState.Revealed);
            }
        }

        _controller.ShowTree(family, states, tierNames);
    }

    private bool IsAllowedByForgeLevel(BlacksmithReceipts receipt)
    {
        // Confirmation and the forge request both use this check, so lowering the forge level
        // after a quote blocks the purchase.
        return receipt.itemCrafted != null && receipt.itemCrafted.weaponLevel <= ResolveForgeLevel();
    }

    private int ResolveForgeLevel()
    {
        // Searches the scene, including inactive objects, on every call. A BlacksmithForgeLevel
        // takes priority over the BlacksmithStoreManager level.
        var storeLevel = FindObjectOfType<BlacksmithForgeLevel>(true);
        if (storeLevel != null)
        {
            return storeLevel.ForgeLevel;
        }

        var legacyManager = FindObjectOfType<BlacksmithStoreManager>(true);
        if (legacyManager != null)
        {
            return legacyManager.BlackSmithLevel;
        }

        return defaultForgeLevel;
    }

    private void HandleUpgradeNodeSelected(BlacksmithWeaponFamily family, int tierIndex)
    {
        var tree = FindTree(family);
        // An invalid node returns before ClearQuote, so any earlier quote survives the click.
        var nextReceipt = tree != null ? tree.GetTierReceipt(tierIndex) : null;
        if (nextReceipt == null)
        {
            return;
        }

        ClearQuote();

        var snapshot = PlayerWealthService.Capture();
        var properties = PropertiesStorage.GetOrCreate();
        // Pricing uses the property-adjusted wealth when PropertiesStorage is available, and raw
        // net worth otherwise.
        var wealth = properties != null ? properties.GetPricingWealth(snapshot.NetWorth) : snapshot.NetWorth;

        _quotedReceipt = nextReceipt;
        // The quoted receipt is stored by reference; forge and confirm compare against it to
        // detect a changed selection.
        _quotedPrice = ForgeWealthPricing.Resolve(nextReceipt, wealth);

        // The displayed materials omit the trade-in row, but the price and missing-material checks
        // still use the full receipt.
        _controller.ShowRequirements(nextReceipt, GetVisibleMaterials(tree, nextReceipt), _quotedPrice);
        _controller.View.SetPriceExplanation(ForgeWealthPricing.Explanation(nextReceipt, _quotedPrice), false);
    }

    private System.Collections.Generic.List<ReceiptItem> GetVisibleMaterials(
        BlacksmithUpgradeTreeSO tree, BlacksmithReceipts receipt)
    {
        var materials = new System.Collections.Generic.List<ReceiptItem>();
        // Trade-only receipts show no material rows.
        if (!receipt.RequiresMaterials)
        {
            return materials;
        }

        var currentItem = GetCurrentTierItem(tree);
        // With no current item the ID is null, so no row is filtered out.
        var currentItemId = currentItem != null ? currentItem.ItemID : null;
        foreach (var material in receipt.receiptItems)
        {
            if (material == null || material.inventoryItem == null)
            {
                continue;
            }

            // The current tier rides along with every receipt as its return-in-trade row; it is
            // not a material the player has to find.
            if (!string.IsNullOrEmpty(currentItemId) && material.inventoryItem.ItemID == currentItemId)
            {
                continue;
            }

            materials.Add(material);
        }

        return materials;
    }

    private void ClearQuote()
    {
        _quotedReceipt = null;
        _quotedPrice = 0;
        _checkoutQuoted = false;
    }

    /// <summary>
    /// Shows the quoted price and requirements, advancing the detail panel to the checkout page.
    /// </summary>
    private void HandleForgeRequested()
    {
        // The controller's current selection must resolve to the very receipt that was quoted.
        // Selecting another node without quoting it makes this do nothing.
        var tree = FindTree(_controller.SelectedFamily);
        var receipt = tree != null ? tree.GetTierReceipt(_controller.SelectedTierIndex) : null;
        if (receipt == null || receipt != _quotedReceipt || !IsAllowedByForgeLevel(receipt))
        {
            return;
        }

        var missingMaterialsText = BuildMissingMaterialsText(receipt);
        if (!string.IsNullOrEmpty(missingMaterialsText))
        {
            // The not-enough-money clip also signals missing materials. Materials are checked
            // before coins, so at most one alert shows.
            PlaySound(notEnoughMoneySfx);
            _controller.ShowMissingMaterialsAlert(missingMaterialsText);
            return;
        }

        var purse = GetCoinAmount();
        if (purse < _quotedPrice)
        {
            PlaySound(notEnoughMoneySfx);
            // Example: a price of 120 with 80 coins gives "Te faltan $40" with the default format.
            _controller.ShowMissingMoneyAlert(string.Format(missingMoneyFormat, _quotedPrice - purse));
            return;
        }

        // The left side of the comparison shows what GetCurrentTierItem resolves, which may be the
        // base item or the equipped weapon.
        var currentItem = GetCurrentTierItem(tree);
        var upgradedItem = receipt.itemCrafted != null ? receipt.itemCrafted.inventoryItem : null;
        var highestOwned = GetHighestOwnedTierIndex(tree);
        var currentStats = tree.GetTierStats(highestOwned);

        // Rows follow the upgraded tier's stat order, and the current tier supplies matching
        // values by name.
        BuildStatComparison(currentStats, receipt.stats, out var currentText, out var upgradedText);

        _controller.ShowCheckout(currentItem != null ? currentItem.Icon : null,
            currentItem != null ? currentItem.ItemName : string.Empty, currentText,
            upgradedItem != null ? upgradedItem.Icon : null, upgradedItem != null ? upgradedItem.ItemName : string.Empty,
            upgradedText, _quotedPrice);
        // Set only after materials, coins and forge level have all passed, which unlocks
        // HandlePurchaseConfirmed.
        _checkoutQuoted = true;
        _controller.View.SetPriceExplanation(ForgeWealthPricing.Explanation(receipt, _quotedPrice), true);
    }

    private void BuildStatComparison(System.Collections.Generic.List<WeaponStatEntry> current,
        System.Collections.Generic.List<WeaponStatEntry> upgraded, out string currentText, out string upgradedText)
    {
        var currentBuilder = new System.Text.StringBuilder();
        var upgradedBuilder = new System.Text.StringBuilder();

        // Example: current {Damage 10} against upgraded {Damage 12, Speed 3} yields "Damage: 10"
        // and "Speed: -" on the current side, and "-> 12" and "-> 3" on the upgraded side. A stat
        // found only on the current tier is not listed.
        if (upgraded != null)
        {
            foreach (var stat in upgraded)
            {
                if (stat == null || string.IsNullOrEmpty(stat.statName))
                {
                    continue;
                }

                // The first current stat with the same name wins. With no match, or a null current
                // list, the placeholder stays.
                var currentValue = missingStatValue;
                if (current != null)
                {
                    foreach (var currentStat in current)
                    {
                        if (currentStat != null && currentStat.statName == stat.statName)
                        {
                            currentValue = currentStat.statValue;
                            break;
                        }
                    }
                }

                // Both builders get a line break together, so row N on each side describes the
                // same stat.
                if (currentBuilder.Length > 0)
                {
                    currentBuilder.AppendLine();
                    upgradedBuilder.AppendLine();
                }

                currentBuilder.Append(string.Format(currentStatLineFormat, stat.statName, currentValue));
                upgradedBuilder.Append(string.Format(upgradedStatLineFormat, stat.statValue));
            }
        }

        currentText = currentBuilder.ToString();
        upgradedText = upgradedBuilder.ToString();
    }

    private void HandlePurchaseConfirmed()
    {
        var tree = FindTree(_controller.SelectedFamily);
        // Besides matching the quote, the guard requires the checkout page and a crafted item, and
        // that the selected tier is exactly one above the highest owned. This prevents skipping
        // tiers or re-forging an owned tier.
        var receipt = tree != null ? tree.GetTierReceipt(_controller.SelectedTierIndex) : null;

        // Only an actual checkout over a fresh, re-validated quote may spend anything.
        if (!_checkoutQuoted || !_controller.IsCheckout || receipt == null || receipt != _quotedReceipt
            || receipt.itemCrafted == null || receipt.itemCrafted.inventoryItem == null
            || !IsAllowedByForgeLevel(receipt)
            || GetNextForgeableTierIndex(tree) != _controller.SelectedTierIndex)
        {
            return;
        }

        // If materials or coins dropped after the checkout was shown, the store closes without
        // charging anything.
        if (!string.IsNullOrEmpty(BuildMissingMaterialsText(receipt)) || GetCoinAmount() < _quotedPrice)
        {
            _controller.CloseStore();
            return;
        }

        // The price is copied before ClearQuote zeroes it. Clearing first means a repeated confirm
        // event fails the guard above.
        var price = _quotedPrice;
        ClearQuote();

        // Materials and coins are removed before the item is added, so the trade-in row leaves the
        // inventory before its upgrade arrives.
        RemoveMaterials(receipt);
        RemoveCoins(price);
        AddForgedItem(receipt.itemCrafted);

        // Runs after every inventory change, so the committed state includes both the payment and
        // the forged item.
        LevelTransitionPersistenceRoutine.CommitGameplayInventories();

        RefreshMoneyCounter();
        PlaySound(purchaseSuccessSfx);
        // Non-null here because the guard rejected a missing crafted item.
        var forgedItem = receipt.itemCrafted.inventoryItem;
        _controller.ShowConfirmation(forgedItem.Icon, forgedItem.ItemName);
    }

    private void PlayButtonClickSound()
    {
        PlaySound(buttonClickSfx);
    }

    private void PlaySound(AudioClip clip)
    {
        if (clip == null)
        {
            return;
        }

        if (soundEffectsAudioSource == null)
        {
            // Includes this object and inactive children. The result is cached in the serialized
            // field, and a clip is skipped silently if none is found.
            soundEffectsAudioSource = GetComponentInChildren<AudioSource>(true);
        }

        if (soundEffectsAudioSource != null)
        {
            soundEffectsAudioSource.PlayOneShot(clip);
        }
    }

    private BlacksmithUpgradeTreeSO FindTree(BlacksmithWeaponFamily family)
    {
        if (settings == null || settings.upgradeTrees == null)
        {
            return null;
        }

        // The first tree whose family matches wins; later duplicates are ignored.
        foreach (var tree in settings.upgradeTrees)
        {
            if (tree != null && tree.weaponFamily == family)
            {
                return tree;
            }
        }

        return null;
    }

    private bool IsTreeUnlocked(BlacksmithUpgradeTreeSO tree)
    {
        // A family is unlocked if it is flagged always-unlocked, if its base item is owned, or if
        // any tier item is owned.
        if (tree.alwaysUnlocked)
        {
            return true;
        }

        if (tree.baseItem != null && OwnsItem(tree.baseItem))
        {
            return true;
        }

        for (var tierIndex = 0; tierIndex < tree.TierCount; tierIndex++)
        {
            if (OwnsItem(tree.GetTierItem(tierIndex)))
            {
                return true;
            }
        }

        return false;
    }

    private int GetHighestOwnedTierIndex(BlacksmithUpgradeTreeSO tree)
    {
        // Scans every tier without stopping at gaps, so owning only tier 2 gives 2. Returns -1
        // when no tier is owned.
        var highest = -1;
        for (var tierIndex = 0; tierIndex < tree.TierCount; tierIndex++)
        {
            if (OwnsItem(tree.GetTierItem(tierIndex)))
            {
                highest = tierIndex;
            }
        }

        return highest;
    }

    private int GetNextForgeableTierIndex(BlacksmithUpgradeTreeSO tree)
    {
        // Returns -1 once the top tier is owned. No tier index equals -1, so nothing shows as
        // NextForgeable and confirmation fails.
        var next = GetHighestOwnedTierIndex(tree) + 1;
        return next < tree.TierCount ? next : -1;
    }

    private InventoryItem GetCurrentTierItem(BlacksmithUpgradeTreeSO tree)
    {
        // Fallback order is: the highest owned tier, then the owned base item, then for
        // always-unlocked families the equipped weapon, then the base item even if not owned.
        var highest = GetHighestOwnedTierIndex(tree);
        if (highest >= 0)
        {
            return tree.GetTierItem(highest);
        }

        if (OwnsItem(tree.baseItem))
        {
            return tree.baseItem;
        }

        // Always-unlocked, default-equipped families: show what the player actually holds
        // rather than inventing a "before" item the player never had.
        if (tree.alwaysUnlocked)
        {
            var equipped = GetEquippedWeapon();
            if (equipped != null)
            {
                return equipped;
            }
        }

        return tree.baseItem;
    }

    private InventoryItem GetEquippedWeapon()
    {
        if (_weaponInventory == null || _weaponInventory.Content == null || _weaponInventory.Content.Length == 0)
        {
            return null;
        }

        // Slot 0 of the weapon inventory is treated as the equipped weapon; it may be empty.
        return _weaponInventory.Content[0];
    }

    /// <summary>
    /// True when the player already holds this exact item somewhere (loadout, pool or backpack).
    /// </summary>
    private bool OwnsItem(InventoryItem item)
    {
        if (item == null || string.IsNullOrEmpty(item.ItemID))
        {
            return false;
        }

        // The coin inventory is not searched, and any single copy in the four inventories counts.
        return InventoryContainsItem(_mainInventory, item)
               || InventoryContainsItem(_weaponInventory, item)
               || InventoryContainsItem(_armorInventory, item)
               || InventoryContainsItem(_keyInventory, item);
    }

    private static bool InventoryContainsItem(Inventory inventory, InventoryItem item)
    {
        // InventoryContains returns the matching entries, so a non-empty result means at least one
        // copy.
        return inventory != null && item != null && inventory.InventoryContains(item.ItemID).Count > 0;
    }

    private int GetItemQuantity(InventoryItem item)
    {
        if (item == null || string.IsNullOrEmpty(item.ItemID))
        {
            return 0;
        }

        var quantity = 0;
        // Sums the same four inventories that OwnsItem searches, so a shortfall is judged against
        // the player's combined holdings.
        quantity += _mainInventory != null ? _mainInventory.GetQuantity(item.ItemID) : 0;
        quantity += _weaponInventory != null ? _weaponInventory.GetQuantity(item.ItemID) : 0;
        quantity += _armorInventory != null ? _armorInventory.GetQuantity(item.ItemID) : 0;
        quantity += _keyInventory != null ? _keyInventory.GetQuantity(item.ItemID) : 0;
        return quantity;
    }

    private int GetCoinAmount()
    {
        if (_coinInventory == null || settings == null || settings.coins == null)
        {
            return 0;
        }

        // Returns 0 when the coin setup is missing, which makes any positive quoted price
        // unaffordable.
        return _coinInventory.GetQuantity(settings.coins.ItemID);
    }

    private string BuildMissingMaterialsText(BlacksmithReceipts receipt)
    {
        if (!receipt.RequiresMaterials)
        {
            // Trade-only receipts are settled with money alone.
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        foreach (var receiptItem in receipt.receiptItems)
        {
            if (receiptItem == null || receiptItem.inventoryItem == null)
            {
                continue;
            }

            var owned = GetItemQuantity(receiptItem.inventoryItem);
            // Fully covered rows are skipped. Example: needing 4 while holding 1 adds the line
            // "Ore x3", and an empty result means nothing is missing.
            if (owned >= receiptItem.itemQuantity)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.AppendLine();
            }

            builder.AppendFormat(missingMaterialLineFormat, receiptItem.inventoryItem.ItemName,
                receiptItem.itemQuantity - owned);
        }

        return builder.ToString();
    }

    private void RemoveMaterials(BlacksmithReceipts receipt)
    {
        if (!receipt.RequiresMaterials)
        {
            return;
        }

        foreach (var receiptItem in receipt.receiptItems)
        {
            if (receiptItem == null || receiptItem.inventoryItem == null)
            {
                continue;
            }

            // Drains inventories in a fixed order. Example: needing 5 with 3 in main and 2 in
            // weapons removes 3, then 2, and the remaining calls get 0 and return early.
            var remaining = receiptItem.itemQuantity;
            remaining -= RemoveFromInventory(_mainInventory, receiptItem.inventoryItem, remaining);
            remaining -= RemoveFromInventory(_weaponInventory, receiptItem.inventoryItem, remaining);
            remaining -= RemoveFromInventory(_armorInventory, receiptItem.inventoryItem, remaining);
            // The return value is not needed because the key inventory is the last one tried.
            RemoveFromInventory(_keyInventory, receiptItem.inventoryItem, remaining);
        }
    }

    private static int RemoveFromInventory(Inventory inventory, InventoryItem item, int quantity)
    {
        if (inventory == null || item == null || quantity <= 0)
        {
            return 0;
        }

        // The amount is clamped to what this inventory holds, so each call removes only what is
        // present and reports it.
        var removed = Mathf.Min(inventory.GetQuantity(item.ItemID), quantity);
        if (removed > 0)
        {
            inventory.RemoveItemByID(item.ItemID, removed);
        }

        return removed;
    }

    private void RemoveCoins(int amount)
    {
        if (amount <= 0 || _coinInventory == null || settings == null || settings.coins == null || _character == null)
        {
            return;
        }

        // Coins are deducted through a Pick event with a negative amount, as the wallet expects.
        MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, _coinInventory.name, settings.coins, -amount, 0,
            _character.PlayerID, ItemSourceType.Shop);
    }

    private void AddForgedItem(ReceiptItem crafted)
    {
        var item = crafted.inventoryItem;
        // A crafted quantity of 0 or less still yields one item.
        var quantity = Mathf.Max(1, crafted.itemQuantity);
        if (item == null)
        {
            return;
        }

        // Weapons are added and equipped straight away; every other class goes to its target
        // inventory without equipping.
        if (item.ItemClass == ItemClasses.Weapon)
        {
            AddAndEquipWeapon(item, quantity);
            return;
        }

        var target = ResolveCraftedItemInventory(item);
        if (target != null)
        {
            target.AddItem(item, quantity);
        }
    }

    private Inventory ResolveCraftedItemInventory(InventoryItem item)
    {
        // With no target name, the item goes to the main inventory.
        if (item == null || string.IsNullOrWhiteSpace(item.TargetInventoryName))
        {
            return _mainInventory;
        }

        // Targets are matched by name against the cached inventories first, and only an unknown
        // name falls through to a scene lookup.
        if (_keyInventory != null && item.TargetInventoryName == _keyInventory.name)
        {
            return _keyInventory;
        }

        if (_armorInventory != null && item.TargetInventoryName == _armorInventory.name)
        {
            return _armorInventory;
        }

        if (_weaponInventory != null && item.TargetInventoryName == _weaponInventory.name)
        {
            return _weaponInventory;
        }

        if (_mainInventory != null && item.TargetInventoryName == _mainInventory.name)
        {
            return _mainInventory;
        }

        if (_character == null)
        {
            return _mainInventory;
        }

        // May return null, in which case AddForgedItem adds nothing.
        return Inventory.FindInventory(item.TargetInventoryName, _character.PlayerID);
    }

    private void AddAndEquipWeapon(InventoryItem item, int quantity)
    {
        // Prefer pooling the weapon in the main inventory and equipping it through the inventory
        // so the loadout bookkeeping (equippable inventories, weapon ammo) stays correct.
        if (_mainInventory != null && _mainInventory.AddItem(item, quantity))
        {
            // The first slot holding this ItemID is equipped, which may be an earlier copy rather
            // than the one just added.
            var index = FindInventoryItemIndex(_mainInventory, item);
            if (index >= 0)
            {
                // Returning here skips the fallback, so the weapon inventory is emptied only when
                // the main-inventory route fails.
                _mainInventory.EquipItem(_mainInventory.Content[index], index, null);
                return;
            }
        }

        // Fall back to placing the weapon directly in its loadout inventory, replacing the previous one.
        if (_weaponInventory != null)
        {
            // The fallback clears the whole weapon inventory first, removing the previously held
            // weapon.
            _weaponInventory.EmptyInventory();
            _weaponInventory.AddItem(item, quantity);
        }

        if (_character != null)
        {
            // Reached only on the fallback path; it equips the item for the player directly.
            item.Equip(_character.PlayerID);
        }
    }

    private static int FindInventoryItemIndex(Inventory inventory, InventoryItem item)
    {
        if (inventory == null || item == null || inventory.Content == null)
        {
            return -1;
        }

        for (var i = 0; i < inventory.Content.Length; i++)
        {
            // Matches by ItemID and returns the first occurrence, or -1 when the item is absent.
            if (inventory.Content[i] != null && inventory.Content[i].ItemID == item.ItemID)
            {
                return i;
            }
        }

        return -1;
    }

    private void RefreshMoneyCounter()
    {
        // Shows the coins held in the coin inventory, or 0 when the coin setup is missing.
        _controller.View.SetMoneyCounter(GetCoinAmount());
    }
}
