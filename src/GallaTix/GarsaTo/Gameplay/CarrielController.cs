/*
 * Runs a one-slot consumable shortcut, the Carriel, for one player's main inventory, and shows it
 * only once the Carriel is unlocked. The unlock comes from the persistent CarrielStateStore or
 * from a Carriel item in the key inventory, and a key found there is written back to the store.
 * Inventory events, store change events and per-frame polling all refresh the same state: the
 * resolved inventories, the cached unlock flag and an automatically chosen item id. That state
 * drives the slot icons, which button (mobile or desktop) is active, and whether the add button
 * appears. A use goes through the main inventory's UseItem on the slot that TryResolveReadyItem
 * picks.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using GallaTix.GarsaTo.Controls;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Owns the portable Carriel: one globally unlocked key item plus a shortcut slot which displays and
    /// consumes the selected eligible item, or else the most stocked eligible item in the main inventory.
    /// </summary>
    public sealed class CarrielController : MonoBehaviour, MMEventListener<MMInventoryEvent>
    {
        /// <summary>
        /// Hierarchy names searched under the scene root when the matching serialized fields are
        /// left empty; the desktop name is also given to a cloned mobile button.
        /// </summary>
        private const string DesktopButtonName = "ButtonRT_Desktop";
        private const string MobileButtonName = "ButtonRT_Mobile";

        [Header("Inventory")]
        [SerializeField] private string playerID = "Player1";
        [SerializeField] private string mainInventoryName = "KoalaMainInventory";
        [SerializeField] private string keyInventoryName = "KoalaKeyInventory";
        /// <summary>
        /// At least one item with this id in the key inventory counts as owning the Carriel.
        /// </summary>
        [SerializeField] private string carrielItemID = "Cash_Carriel";

        [Header("HUD")]
        [SerializeField] private GameObject mobileButton;
        [SerializeField] private Image mobileItemIcon;
        [SerializeField] private GameObject desktopButton;
        [SerializeField] private Image desktopItemIcon;
        [SerializeField] private Button addToCarrielButton;
        [SerializeField] private InventorySelectionHandler inventorySelectionHandler;

        [Header("Input")]
        [SerializeField] private KeyCode desktopKey = KeyCode.Z;

        [Header("Feedback")]
        [SerializeField] private AudioClip appleUseSound;

        private Button _mobileUnityButton;
        private Button _desktopUnityButton;
        private Inventory _mainInventory;
        private Inventory _keyInventory;
        /// <summary>
        /// Item id picked by the most-stocked scan. It stays in use while it still has an eligible,
        /// stocked slot, so the icon does not jump when another item overtakes it; a manual
        /// selection clears it.
        /// </summary>
        private string _automaticItemId;
        /// <summary>
        /// Cached result of store unlock OR key in key inventory; recomputed by every refresh and
        /// relevant inventory event.
        /// </summary>
        private bool _unlocked;

        #region Lifecycle

        /// <summary>
        /// Order matters: the mobile button must be found before the desktop one can be cloned from
        /// it, and both Button components must exist before WireButtons attaches listeners.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            ResolveDesktopPresentation();
            WireButtons();
            RefreshAll();
        }

        private void OnEnable()
        {
            // Paired with the unsubscribes in OnDisable so a disabled controller neither reacts to
            // inventory events nor to store changes.
            this.MMEventStartListening();
            CarrielStateStore.Changed += HandleSavedStateChanged;
            RefreshAll();
        }

        /// <summary>
        /// Refreshes once more in Start, when other objects' Awake and OnEnable have run and
        /// inventories that were missing earlier may now be found.
        /// </summary>
        private void Start() => RefreshAll();

        private void Update()
        {
            // Polled every frame because the highlighted slot and the input mode can change
            // without any inventory event.
            RefreshAddButton();
            RefreshPresentations();

            if (IsDesktopMode() && FuryInput.WasPressed(FuryInputAction.Carriel, desktopKey))
            {
                TryUseCurrentItem();
            }
        }

        private void OnDisable()
        {
            this.MMEventStopListening();
            CarrielStateStore.Changed -= HandleSavedStateChanged;
        }

        private void OnDestroy()
        {
            if (_mobileUnityButton != null) { _mobileUnityButton.onClick.RemoveListener(TryUseCurrentItem); }
            if (_desktopUnityButton != null) { _desktopUnityButton.onClick.RemoveListener(TryUseCurrentItem); }
            if (addToCarrielButton != null) { addToCarrielButton.onClick.RemoveListener(SelectHighlightedInventoryItem); }
        }

        #endregion Lifecycle

        #region MMEventListener

        public void OnMMEvent(MMInventoryEvent inventoryEvent)
        {
            // Ignores events for other players or other inventories; only the main and key
            // inventories affect the shortcut.
            if (!string.Equals(inventoryEvent.PlayerID, playerID, System.StringComparison.Ordinal)
                || (inventoryEvent.TargetInventoryName != mainInventoryName
                    && inventoryEvent.TargetInventoryName != keyInventoryName))
            {
                return;
            }

            // Inventories are re-resolved here in case they did not exist when the controller
            // first refreshed.
            ResolveInventories();
            SynchronizeUnlockFromKeyInventory();
            RefreshCurrentItem();
            RefreshAddButton();
        }

        #endregion MMEventListener

        #region Rewards and commands

        /// <summary>
        /// Uses the item currently shown in the Carriel slot, playing the optional apple sound instead of the
        /// item's own, and clears the saved selection once that item has run out.
        /// </summary>
        public void TryUseCurrentItem()
        {
            // No use while locked, paused, in a dialogue, with input disabled, or while a text
            // field has focus.
            if (!_unlocked || !CanUseShortcutNow())
            {
                return;
            }

            ResolveInventories();
            // When nothing is usable the slot is refreshed so the icon and buttons show the empty
            // state instead of a stale item.
            if (!TryResolveReadyItem(out InventoryItem item, out int index)
                || _mainInventory == null)
            {
                RefreshCurrentItem();
                return;
            }

            AudioClip originalSound = item.UsedSound;
            bool originalUseDefaultSounds = item.UseDefaultSoundsIfNull;
            // The optional apple sound replaces the item's own used sound for this one call only;
            // UseDefaultSoundsIfNull is forced on so the clip is played.
            if (appleUseSound != null)
            {
                item.UsedSound = appleUseSound;
                item.UseDefaultSoundsIfNull = true;
            }

            bool used;
            try
            {
                used = _mainInventory.UseItem(item, index, null);
            }
            finally
            {
                // Restored in finally so the item's sound settings are put back even if UseItem
                // throws.
                item.UsedSound = originalSound;
                item.UseDefaultSoundsIfNull = originalUseDefaultSounds;
            }

            if (!used)
            {
                return;
            }

            // Once the saved selection is used up its id is cleared, so the next resolve falls
            // back to the automatic most-stocked pick. For example, with a saved "Apple" at
            // quantity 1, one use leaves 0 and the selection is cleared.
            string savedItemId = CarrielStateStore.SelectedItemId;
            if (!string.IsNullOrEmpty(savedItemId) && _mainInventory.GetQuantity(savedItemId) <= 0)
            {
                CarrielStateStore.SetSelectedItem(string.Empty);
            }

            RefreshCurrentItem();
        }

        /// <summary>
        /// Called by the add-to-Carriel button. The InventorySelectionHandler remains authoritative for
        /// the highlighted slot; this method only asks it which slot is highlighted in the main inventory.
        /// </summary>
        private void SelectHighlightedInventoryItem()
        {
            InventoryItem item = GetHighlightedInventoryItem();
            // Requires an unlocked Carriel and an eligible item in the highlighted main-inventory
            // slot; a null item fails IsEligible.
            if (!_unlocked || !IsEligible(item))
            {
                return;
            }

            // Clears the automatic pick so the manual choice cannot be shadowed later by a stale
            // cached id.
            _automaticItemId = string.Empty;
            // Persisted through the store, whose Changed event also triggers RefreshAll on every
            // listening controller.
            CarrielStateStore.SetSelectedItem(item.ItemID);
            RefreshCurrentItem();
            RefreshAddButton();
        }

        #endregion Rewards and commands

        #region State

        private void RefreshAll()
        {
            ResolveReferences();
            ResolveInventories();
            SynchronizeUnlockFromKeyInventory();
            // Recomputes the flag that SynchronizeUnlockFromKeyInventory has just set.
            _unlocked = CarrielStateStore.IsUnlocked || HasCarrielKey();
            RefreshCurrentItem();
            RefreshAddButton();
            RefreshPresentations();
        }

        private void HandleSavedStateChanged() => RefreshAll();

        private void SynchronizeUnlockFromKeyInventory()
        {
            // Writing the unlock into the store keeps the Carriel unlocked even after the key item
            // leaves the key inventory.
            if (HasCarrielKey() && !CarrielStateStore.IsUnlocked)
            {
                CarrielStateStore.Unlock();
            }

            _unlocked = CarrielStateStore.IsUnlocked || HasCarrielKey();
        }

        private bool HasCarrielKey()
        {
            return _keyInventory != null && _keyInventory.GetQuantity(carrielItemID) > 0;
        }

        private void RefreshCurrentItem()
        {
            InventoryItem item = null;
            // Locked controllers resolve no item, so both icons are cleared and both buttons
            // become non-interactable.
            if (_unlocked)
            {
                TryResolveReadyItem(out item, out _);
            }

            ApplyItemIcon(mobileItemIcon, item);
            ApplyItemIcon(desktopItemIcon, item);

            bool canUse = item != null;
            if (_mobileUnityButton != null) { _mobileUnityButton.interactable = canUse; }
            if (_desktopUnityButton != null) { _desktopUnityButton.interactable = canUse; }
        }

        private void RefreshAddButton()
        {
            if (addToCarrielButton == null)
            {
                return;
            }

            InventoryItem item = GetHighlightedInventoryItem();
            // The add button appears only for an eligible item highlighted in the main inventory,
            // and SetActive is called only when visibility actually changes.
            bool visible = _unlocked && IsEligible(item);
            if (addToCarrielButton.gameObject.activeSelf != visible)
            {
                addToCarrielButton.gameObject.SetActive(visible);
            }
        }

        private void RefreshPresentations()
        {
            bool desktop = IsDesktopMode();
            // At most one of the two buttons is active: the mobile one in mobile mode and the
            // desktop one otherwise, and neither while locked.
            if (mobileButton != null) { mobileButton.SetActive(_unlocked && !desktop); }
            if (desktopButton != null) { desktopButton.SetActive(_unlocked && desktop); }
        }

        /// <summary>
        /// Resolves the item in three steps: the saved selection, then the cached automatic id,
        /// then a scan for the eligible id with the highest total quantity. For example, with slots
        /// [Apple 2, Potion 3, Apple 2], Apple totals 4 and beats Potion's 3, and
        /// TryFindEligibleItem then returns slot 2, the last Apple slot.
        /// </summary>
        private bool TryResolveReadyItem(out InventoryItem item, out int index)
        {
            item = null;
            index = -1;
            ResolveInventories();

            if (_mainInventory?.Content == null)
            {
                return false;
            }

            string selected = CarrielStateStore.SelectedItemId;
            // A saved id that is no longer stocked or eligible is kept in the store, but it is
            // skipped here so the automatic pick is used.
            if (!string.IsNullOrEmpty(selected) && TryFindEligibleItem(selected, out item, out index))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(_automaticItemId) && TryFindEligibleItem(_automaticItemId, out item, out index))
            {
                return true;
            }

            _automaticItemId = string.Empty;
            string newestItemId = null;
            int newestQuantity = -1;
            var seenItemIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < _mainInventory.Content.Length; i++)
            {
                InventoryItem candidate = _mainInventory.Content[i];
                // Each id is counted once, because GetQuantity already sums all of that id's
                // stacks.
                if (!IsEligible(candidate) || !seenItemIds.Add(candidate.ItemID))
                {
                    continue;
                }

                int quantity = _mainInventory.GetQuantity(candidate.ItemID);
                // The comparison is strict, so on a tie the id met first in slot order wins.
                if (quantity > newestQuantity)
                {
                    newestQuantity = quantity;
                    newestItemId = candidate.ItemID;
                }
            }

            if (string.IsNullOrEmpty(newestItemId))
            {
                return false;
            }

            _automaticItemId = newestItemId;
            // The scan confirms only that some slot of the id is eligible; this call returns the
            // concrete slot and index used by UseItem.
            return TryFindEligibleItem(_automaticItemId, out item, out index);
        }

        private bool TryFindEligibleItem(string itemId, out InventoryItem item, out int index)
        {
            item = null;
            index = -1;

            if (_mainInventory?.Content == null)
            {
                return false;
            }

            // The last slot wins when the main inventory contains the same item id more than once.
            for (int i = _mainInventory.Content.Length - 1; i >= 0; i--)
            {
                InventoryItem candidate = _mainInventory.Content[i];
                // Requires a stocked, eligible slot, so an empty stack of the same id is passed
                // over and an earlier slot of the id can still be found.
                if (candidate != null
                    && string.Equals(candidate.ItemID, itemId, System.StringComparison.Ordinal)
                    && IsEligible(candidate)
                    && candidate.Quantity > 0)
                {
                    item = candidate;
                    index = i;
                    return true;
                }
            }

            return false;
        }

        private InventoryItem GetHighlightedInventoryItem()
        {
            InventorySlot slot = inventorySelectionHandler != null
                ? inventorySelectionHandler.CurrentItemSelected
                : null;
            Inventory containingInventory = slot?.ParentInventoryDisplay?.TargetInventory;
            // Only slots shown by a display whose target inventory GameObject carries the main
            // inventory's name count, and the slot index must lie inside that inventory's Content
            // array.
            if (containingInventory?.Content == null
                || containingInventory.name != mainInventoryName
                || slot.Index < 0
                || slot.Index >= containingInventory.Content.Length)
            {
                return null;
            }

            return containingInventory.Content[slot.Index];
        }

        public static bool IsEligible(InventoryItem item)
        {
            // InventoryItem.IsNull covers both null and empty-item slots; consumables with zero
            // quantity are also rejected.
            if (InventoryItem.IsNull(item) || !item.IsUsable || !item.Consumable || item.Quantity <= 0)
            {
                return false;
            }

            // A usable consumable qualifies when it is a health, boost or overcharge item type, or
            // when its category is Salud or Bonus.
            if (item is InventoryEngineHealth
                || item is PlayerBoostInventoryItem
                || item is PlayerOverchargeInventoryItem
                || item.categoryName == BaseItem.CategoryItem.Salud
                || item.categoryName == BaseItem.CategoryItem.Bonus)
            {
                return true;
            }

            return false;
        }

        private bool CanUseShortcutNow()
        {
            // A time scale of zero (paused) or an active dialogue conversation blocks the
            // shortcut.
            if (Time.timeScale <= 0f || PixelCrushers.DialogueSystem.DialogueManager.isConversationActive)
            {
                return false;
            }

            // Input gating applies only when an InputManager singleton exists; without one these
            // checks are skipped.
            if (MMSingleton<InputManager>.HasInstance
                && (!MMSingleton<InputManager>.Instance.enabled || !MMSingleton<InputManager>.Instance.InputDetectionActive))
            {
                return false;
            }

            // Do not steal key presses while a text/code field has focus.
            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            // A focused InputField anywhere above the selected object blocks the shortcut, so
            // typing the desktop key into a field does not use an item.
            return selected == null || selected.GetComponentInParent<InputField>() == null;
        }

        private bool IsDesktopMode()
        {
            if (MMSingleton<InputManager>.HasInstance)
            {
                InputManager input = MMSingleton<InputManager>.Instance;
                // Desktop mode means the InputManager is neither detecting mobile nor forced into
                // mobile mode.
                return !input.IsMobile
                    && input.InputForcedMode != InputManager.InputForcedModes.Mobile;
            }

            // Without an InputManager the platform itself decides.
            return !Application.isMobilePlatform;
        }

        #endregion State

        #region References

        private void ResolveInventories()
        {
            // Lookups are lazy and repeated while the result is null, so inventories created after
            // this controller are picked up on a later call.
            if (_mainInventory == null)
            {
                _mainInventory = Inventory.FindInventory(mainInventoryName, playerID);
            }

            if (_keyInventory == null)
            {
                _keyInventory = Inventory.FindInventory(keyInventoryName, playerID);
            }
        }

        private void ResolveReferences()
        {
            Transform root = transform.root;
            if (mobileButton == null)
            {
                // Falls back to a plain "ButtonRT" object when no object with the mobile-specific
                // name exists.
                Transform foundMobileButton = FindChild(root, MobileButtonName) ?? FindChild(root, "ButtonRT");
                mobileButton = foundMobileButton != null ? foundMobileButton.gameObject : null;
            }

            if (mobileItemIcon == null && mobileButton != null)
            {
                mobileItemIcon = FindChildComponent<Image>(mobileButton.transform, "Consumable_Graphic");
            }

            if (addToCarrielButton == null)
            {
                addToCarrielButton = FindChildComponent<Button>(root, "AddToCarriel_Button");
            }

            if (inventorySelectionHandler == null)
            {
                inventorySelectionHandler = root.GetComponentInChildren<InventorySelectionHandler>(true);
            }

            // Always re-read from mobileButton, so the cached Button follows whatever button
            // object the field currently holds.
            _mobileUnityButton = mobileButton != null ? mobileButton.GetComponent<Button>() : null;
        }

        private void ResolveDesktopPresentation()
        {
            if (desktopButton == null)
            {
                Transform found = FindChild(transform.root, DesktopButtonName);
                if (found != null)
                {
                    desktopButton = found.gameObject;
                }
                else if (mobileButton != null)
                {
                    // Without a dedicated desktop button, a copy of the mobile one is parented
                    // under this controller while keeping its world position, and is renamed so
                    // later searches find it.
                    desktopButton = Instantiate(mobileButton, transform, true);
                    desktopButton.name = DesktopButtonName;
                }
            }

            if (desktopButton == null)
            {
                return;
            }

            CanvasGroup group = desktopButton.GetComponent<CanvasGroup>();
            if (group != null)
            {
                // Lets the desktop button follow the alpha and interactability of its parent
                // CanvasGroups.
                group.ignoreParentGroups = false;
            }

            if (desktopItemIcon == null)
            {
                desktopItemIcon = FindChildComponent<Image>(desktopButton.transform, "Consumable_Graphic");
            }

            _desktopUnityButton = desktopButton.GetComponent<Button>();
            // Starts hidden; RefreshPresentations shows it only when unlocked in desktop mode.
            desktopButton.SetActive(false);
        }

        private void WireButtons()
        {
            // Removing before adding keeps one listener per button even when wiring runs more than
            // once.
            if (_mobileUnityButton != null)
            {
                _mobileUnityButton.onClick.RemoveListener(TryUseCurrentItem);
                _mobileUnityButton.onClick.AddListener(TryUseCurrentItem);
            }

            if (_desktopUnityButton != null)
            {
                _desktopUnityButton.onClick.RemoveListener(TryUseCurrentItem);
                _desktopUnityButton.onClick.AddListener(TryUseCurrentItem);
            }

            if (addToCarrielButton != null)
            {
                addToCarrielButton.onClick.RemoveListener(SelectHighlightedInventoryItem);
                addToCarrielButton.onClick.AddListener(SelectHighlightedInventoryItem);
            }
        }

        private static void ApplyItemIcon(Image image, InventoryItem item)
        {
            if (image == null)
            {
                return;
            }

            image.sprite = item != null ? item.Icon : null;
            // The Image is disabled when there is no sprite, so Unity does not draw a blank
            // rectangle.
            image.enabled = item != null && item.Icon != null;
        }

        private static Transform FindChild(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            // Includes inactive objects and the root itself, and returns the first match in
            // hierarchy order; duplicate names resolve to the earliest one.
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null && transforms[i].name == childName)
                {
                    return transforms[i];
                }
            }

            return null;
        }

        private static T FindChildComponent<T>(Transform root, string childName) where T : Component
        {
            Transform child = FindChild(root, childName);
            return child != null ? child.GetComponent<T>() : null;
        }

        #endregion References
    }
}
