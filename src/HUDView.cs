/*
 * Manages a HUD built from child UI objects: it shows or hides configured canvas groups, displays
 * the time of day with a day or night sprite, writes the coin counters and plays money-change
 * feedback, mirrors the player's equipped weapon and shoes as icons, and shows a puzzle reset
 * button. Initialize resolves the text and icon references, by searching the HUD hierarchy by
 * object name wherever a serialized field is empty, then sets icons and counters from the current
 * inventory and money state. OnEnable and OnDisable register and unregister the inventory event
 * listener, and OnMMEvent keeps the icons current afterwards. Update re-evaluates the reset button
 * every frame.
 */
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements MMEventListener&lt;MMInventoryEvent&gt; so that OnMMEvent receives inventory events
/// once SubscribeInventoryEvents has registered this instance.
/// </summary>
public class HUDView : ViewBase,
    MMEventListener<MMInventoryEvent>
{
    /// <summary>
    /// Several entries may share a CanvasGroupType, and ShowCanvasGroup and HideCanvasGroup then
    /// change every matching entry.
    /// </summary>
    [Header("HUD items")]
    [SerializeField] private List<HudItems> hudItems = new List<HudItems>();

    [Header("Time")]
    [SerializeField] private TMP_Text timeOfDayText;
    [SerializeField] private Image iconDayAndNight;
    [SerializeField] private Sprite iconDay;
    [SerializeField] private Sprite iconNight;

    [Header("Coin")]
    [SerializeField] private TMP_Text coinText;
    /// <summary>
    /// Receives the same string as coinText in SetCoins, so both counters always show the same
    /// common-coin value.
    /// </summary>
    [SerializeField] private TMP_Text level3OrcRoomCommonCoinText;
    [SerializeField] private TMP_Text orcCoinText;
    /// <summary>
    /// If left unassigned, it is looked up among the children, including inactive ones, and
    /// InitializeMoneyFeedback adds one to this object when none is found.
    /// </summary>
    [SerializeField] private MoneyCounterFeedbackView moneyCounterFeedbackView;

    [Header("Buttons")]
    [SerializeField] private BaseElementInteractable showQuestsButton;
    [SerializeField] private BaseElementInteractable resetPuzzleButton;

    [Header("Equipable HUD Icons")]
    [SerializeField] private string equipablesRootObjectName = "Equipables";
    [SerializeField] private string weaponIndicatorObjectName = "WeaponIndicator_BG";
    [SerializeField] private string shoesIndicatorObjectName = "ShoesIndicator_BG";
    [SerializeField] private string weaponIconObjectName = "Weapon_Icon";
    [SerializeField] private string shoesIconObjectName = "Shoes_Icon";
    /// <summary>
    /// A container that is assigned here is used as the icon's visibility target ahead of any
    /// lookup by name.
    /// </summary>
    [SerializeField] private GameObject weaponIconContainer;
    [SerializeField] private GameObject shoesIconContainer;
    [SerializeField] private Image weaponIcon;
    [SerializeField] private Image shoesIcon;
    /// <summary>
    /// Filters incoming inventory events and selects which player's inventories are read.
    /// </summary>
    [SerializeField] private string playerID = "Player1";
    [SerializeField] private string weaponInventoryName = "KoalaWeaponInventory";
    [SerializeField] private string shoesInventoryName = "KoalaKeyInventory";

    /// <summary>
    /// The flags keep handlers from being added twice, which would make one click or event run its
    /// handler twice.
    /// </summary>
    private bool _subscribedToResetButton;
    private bool _subscribedToInventoryEvents;
    /// <summary>
    /// Objects switched active or inactive together with the icons; they are resolved lazily in
    /// CacheEquipmentIconReferences.
    /// </summary>
    private GameObject _weaponIconVisibilityTarget;
    private GameObject _shoesIconVisibilityTarget;

    /// <summary>
    /// Initializes the HUD View, displaying or hiding each canvas group based on the configuration.
    /// </summary>
    public override void Initialize()
    {
        // References are resolved before the icon refresh so that SetEquipmentIcon has targets to
        // write to.
        ResolveMoneyReferences();
        CacheEquipmentIconReferences();
        RefreshEquipmentIconsFromInventories();

        // Entries are applied in list order, so if two entries share a type with different show
        // flags, the later entry decides the final alpha.
        for (int i = 0; i < hudItems.Count; i++)
        {
            if (hudItems[i].show == false)
            {
                HideCanvasGroup(hudItems[i].nameType);
            }
            else
            {
                ShowCanvasGroup(hudItems[i].nameType);
            }
        }


        if (showQuestsButton != null)
        {
            showQuestsButton.SetActive(true);
        }

        // The reset button starts hidden; RefreshPuzzleResetButton in Update decides its
        // visibility from the next frame on.
        SetResetPuzzleButtonState(false);
        SubscribeResetButton();
        InitializeMoneyFeedback();
        // Seeds the counters with the current balances so they do not keep their placeholder text
        // until the first change.
        RefreshMoneyCountersFromHandler();
    }

    private void RefreshMoneyCountersFromHandler()
    {
        // Outside play mode the money handler is not consulted.
        if (!Application.isPlaying)
        {
            return;
        }

        var moneyHandler = MoneyHandler.instance;
        if (moneyHandler == null)
        {
            return;
        }

        // When the handler cannot report a quantity, that counter keeps its current text. With
        // "N0" and the invariant culture, 12345 is shown as "12,345".
        if (moneyHandler.TryGetCoinsQuantity(out int coinQuantity))
        {
            SetCoins(coinQuantity.ToString("N0", CultureInfo.InvariantCulture));
        }

        if (moneyHandler.TryGetOrcCoinsQuantity(out int orcCoinQuantity))
        {
            SetOrcCoins(orcCoinQuantity.ToString("N0", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Disables the HUD View components.
    /// </summary>
    public override void Disable()
    {
        // Only the buttons are turned off; canvas group alphas and counter texts are left
        // unchanged.
        if (showQuestsButton != null)
        {
            showQuestsButton.SetActive(false);
        }

        SetResetPuzzleButtonState(false);
    }

    /// <summary>
    /// Shows the canvas group associated with the specified type.
    /// Sets the alpha of the canvas group to 1 (fully visible) for the group matching the given type.
    /// </summary>
    /// <param name="type">The type of the canvas group to show.</param>
    public void ShowCanvasGroup(CanvasGroupType type)
    {
        for (int i = 0; i < hudItems.Count; i++)
        {
            if (hudItems[i].nameType == type)
            {
                // Only alpha changes; the group's interactable and raycast settings are left as
                // they are.
                hudItems[i].canvasGroup.alpha = 1f;
            }
        }
    }

    /// <summary>
    /// Hides the canvas group associated with the specified type.
    /// Sets the alpha of the canvas group to 0 (invisible) for the group matching the given type.
    /// </summary>
    /// <param name="type">The type of the canvas group to hide.</param>
    public void HideCanvasGroup(CanvasGroupType type)
    {
        for (int i = 0; i < hudItems.Count; i++)
        {
            if (hudItems[i].nameType == type)
            {
                hudItems[i].canvasGroup.alpha = 0f;
            }
        }
    }

    /// <summary>
    /// Sets the displayed time in the HUD.
    /// </summary>
    /// <param name="newTime">The new time value to display.</param>
    public void SetTime(string newTime)
    {
        if (timeOfDayText == null)
        {
            return;
        }

        timeOfDayText.text = newTime;
    }

    /// <summary>
    /// Sets the icon in the HUD based on the time of day.
    /// </summary>
    /// <param name="timeOfDay">The current time of day (Day or Night).</param>
    public void SetDayOrNight(TimeOfDay timeOfDay)
    {
        if (iconDayAndNight == null)
        {
            return;
        }

        // Every value other than Day selects the night sprite.
        if (timeOfDay == TimeOfDay.Day)
        {
            iconDayAndNight.sprite = iconDay;
        }
        else
        {
            iconDayAndNight.sprite = iconNight;
        }
    }

    /// <summary>
    /// Sets the displayed value for money in the HUD.
    /// </summary>
    /// <param name="amount">The amount of money to display.</param>
    public void SetCoins(string amount)
    {
        // References are resolved again here, so this works even when it is called before
        // Initialize.
        ResolveMoneyReferences();

        if (coinText == null && level3OrcRoomCommonCoinText == null)
        {
            return;
        }

        // Stops the feedback view's common-coin counter tween (false selects the non-orc counter)
        // before the new text is written.
        CancelCounterTween(false);

        if (coinText != null)
        {
            coinText.text = amount;
        }

        if (level3OrcRoomCommonCoinText != null)
        {
            level3OrcRoomCommonCoinText.text = amount;
        }
    }

    public void SetOrcCoins(string amount)
    {
        ResolveMoneyReferences();

        if (orcCoinText == null)
        {
            return;
        }

        CancelCounterTween(true);
        orcCoinText.text = amount;
    }

    private void CancelCounterTween(bool isOrc)
    {
        if (moneyCounterFeedbackView != null)
        {
            moneyCounterFeedbackView.CancelCounterTween(isOrc);
        }
    }

    /// <summary>
    /// The feedback view is re-initialized with the current text references on every call.
    /// </summary>
    public void PlayMoneyFeedback(int amount, bool isOrc)
    {
        InitializeMoneyFeedback();

        if (moneyCounterFeedbackView != null)
        {
            moneyCounterFeedbackView.PlayMoneyChange(amount, isOrc);
        }
    }

    private void Update()
    {
        RefreshPuzzleResetButton();
    }

    /// <summary>
    /// The reset-button handler is always removed here, but only SubscribeResetButton, called from
    /// Initialize, adds it back; inventory events are restored by OnEnable.
    /// </summary>
    private void OnDisable()
    {
        if (resetPuzzleButton != null)
        {
            resetPuzzleButton.OnButtonClicked -= HandleResetPuzzleButtonClicked;
        }

        _subscribedToResetButton = false;
        UnsubscribeInventoryEvents();
    }

    private void OnEnable()
    {
        SubscribeInventoryEvents();
    }

    public void OnMMEvent(MMInventoryEvent inventoryEvent)
    {
        // Ignores events raised outside play mode and events for other players.
        if (!Application.isPlaying || inventoryEvent.PlayerID != playerID)
        {
            return;
        }

        // An event can arrive before Initialize, so the icon references are resolved here as well.
        CacheEquipmentIconReferences();

        InventoryItem item = inventoryEvent.EventItem;
        switch (inventoryEvent.InventoryEventType)
        {
            // The used item's icon is shown directly without reading the inventories; items that
            // are neither weapons nor shoes are ignored.
            case MMInventoryEventType.ItemUsed:
            {
                if (item is WeaponInventory)
                {
                    SetEquipmentIcon(weaponIcon, _weaponIconVisibilityTarget, item);
                }
                else if (item is ShoeInventory)
                {
                    SetEquipmentIcon(shoesIcon, _shoesIconVisibilityTarget, item);
                }

                break;
            }

            // A positive pick shows the picked item at once, even shoes of a lower level than ones
            // already owned, until the next full refresh selects the best shoes again.
            case MMInventoryEventType.Pick:
            {
                if (inventoryEvent.Quantity > 0 && item is WeaponInventory)
                {
                    SetEquipmentIcon(weaponIcon, _weaponIconVisibilityTarget, item);
                }
                else if (inventoryEvent.Quantity > 0 && item is ShoeInventory)
                {
                    SetEquipmentIcon(shoesIcon, _shoesIconVisibilityTarget, item);
                }
                else
                {
                    RefreshEquipmentIconsForRelevantEvent(inventoryEvent, item);
                }

                break;
            }

            // These events rebuild both icons from the current inventory contents, provided they
            // concern equipment.
            case MMInventoryEventType.ItemUnEquipped:
            case MMInventoryEventType.Drop:
            case MMInventoryEventType.Destroy:
            case MMInventoryEventType.ContentChanged:
            case MMInventoryEventType.InventoryLoaded:
            {
                RefreshEquipmentIconsForRelevantEvent(inventoryEvent, item);
                break;
            }
        }
    }

    private void RefreshEquipmentIconsForRelevantEvent(MMInventoryEvent inventoryEvent, InventoryItem item)
    {
        // A null item is neither type, so only a target inventory name can then trigger the
        // refresh.
        bool isEquipableItem = item is WeaponInventory || item is ShoeInventory;
        bool isEquipableInventory = inventoryEvent.TargetInventoryName == weaponInventoryName ||
                                    inventoryEvent.TargetInventoryName == shoesInventoryName;

        if (isEquipableItem || isEquipableInventory)
        {
            RefreshEquipmentIconsFromInventories();
        }
    }

    private void SubscribeResetButton()
    {
        if (_subscribedToResetButton || resetPuzzleButton == null)
        {
            return;
        }

        resetPuzzleButton.OnButtonClicked += HandleResetPuzzleButtonClicked;
        _subscribedToResetButton = true;
    }

    private void InitializeMoneyFeedback()
    {
        ResolveMoneyReferences();

        if (moneyCounterFeedbackView == null)
        {
            // Searches inactive children too, so a disabled feedback view is still found.
            moneyCounterFeedbackView = GetComponentInChildren<MoneyCounterFeedbackView>(true);
        }

        if (moneyCounterFeedbackView == null)
        {
            moneyCounterFeedbackView = gameObject.AddComponent<MoneyCounterFeedbackView>();
        }

        // Runs on every call, including every PlayMoneyFeedback call.
        moneyCounterFeedbackView.Initialize(coinText, orcCoinText);
    }

    private void ResolveMoneyReferences()
    {
        // Each counter is looked up by its hard-coded object name only while its field is still
        // null.
        if (coinText == null)
        {
            coinText = FindTextByObjectName("MoneyCounter");
        }

        if (level3OrcRoomCommonCoinText == null)
        {
            level3OrcRoomCommonCoinText = FindTextUnderObject("MoneyCounter_Common_LVL3");
        }

        if (orcCoinText == null)
        {
            orcCoinText = FindTextByObjectName("OrcMoneyCounter");
        }

        // Configuration is re-applied on every call, including every SetCoins and SetOrcCoins
        // call.
        ConfigureMoneyCounter(coinText);
        ConfigureMoneyCounter(level3OrcRoomCommonCoinText);
        ConfigureMoneyCounter(orcCoinText);

        if (moneyCounterFeedbackView == null)
        {
            moneyCounterFeedbackView = GetComponentInChildren<MoneyCounterFeedbackView>(true);
        }
    }

    private static void ConfigureMoneyCounter(TMP_Text text)
    {
        if (text == null)
        {
            return;
        }

        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.enableAutoSizing = true;
        // The minimum never exceeds the maximum: with fontSizeMax 14 the minimum becomes 14, which
        // fixes the size at 14; with 36 it is 18.
        text.fontSizeMin = Mathf.Min(18f, text.fontSizeMax);
    }

    private TMP_Text FindTextUnderObject(string objectName)
    {
        Transform parent = FindChildTransform(transform, objectName);
        return parent != null ? parent.GetComponentInChildren<TMP_Text>(true) : null;
    }

    private TMP_Text FindTextByObjectName(string objectName)
    {
        if (string.IsNullOrEmpty(objectName))
        {
            return null;
        }

        // The first pass looks for a text object with the exact name; only when none exists does
        // the second pass accept a text whose direct parent has that name. Inactive objects are
        // included.
        TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            if (text != null && text.name == objectName)
            {
                return text;
            }
        }

        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            if (text != null && text.transform.parent != null && text.transform.parent.name == objectName)
            {
                return text;
            }
        }

        return null;
    }

    private void SubscribeInventoryEvents()
    {
        if (!Application.isPlaying || _subscribedToInventoryEvents)
        {
            return;
        }

        EventRegister.MMEventStartListening(this);
        _subscribedToInventoryEvents = true;
    }

    private void UnsubscribeInventoryEvents()
    {
        if (!_subscribedToInventoryEvents)
        {
            return;
        }

        EventRegister.MMEventStopListening(this);
        _subscribedToInventoryEvents = false;
    }

    private void CacheEquipmentIconReferences()
    {
        // Assigned containers take precedence over all name lookups.
        if (_weaponIconVisibilityTarget == null && weaponIconContainer != null)
        {
            _weaponIconVisibilityTarget = weaponIconContainer;
        }

        if (_shoesIconVisibilityTarget == null && shoesIconContainer != null)
        {
            _shoesIconVisibilityTarget = shoesIconContainer;
        }

        if (weaponIcon == null)
        {
            // The configured name is tried along with a lowercase fallback name.
            weaponIcon = FindEquipmentIcon(weaponIconObjectName, "weapon_icon");
        }

        if (shoesIcon == null)
        {
            shoesIcon = FindEquipmentIcon(shoesIconObjectName, "shoes_icon");
        }

        // Fallback chain: the named indicator object, then the icon's parent, then the icon
        // itself.
        if (_weaponIconVisibilityTarget == null)
        {
            _weaponIconVisibilityTarget = FindEquipmentObject(weaponIndicatorObjectName);
            if (_weaponIconVisibilityTarget == null)
            {
                _weaponIconVisibilityTarget = GetVisibilityTarget(weaponIcon);
            }
        }

        if (_shoesIconVisibilityTarget == null)
        {
            _shoesIconVisibilityTarget = FindEquipmentObject(shoesIndicatorObjectName);
            if (_shoesIconVisibilityTarget == null)
            {
                _shoesIconVisibilityTarget = GetVisibilityTarget(shoesIcon);
            }
        }
    }

    private GameObject FindEquipmentObject(string objectName)
    {
        Transform equipablesRoot = FindChildTransform(transform, equipablesRootObjectName);
        Transform searchRoot = equipablesRoot != null ? equipablesRoot : transform;
        Transform target = FindChildTransform(searchRoot, objectName);
        return target != null ? target.gameObject : null;
    }

    private Image FindEquipmentIcon(params string[] objectNames)
    {
        Transform equipablesRoot = FindChildTransform(transform, equipablesRootObjectName);
        Transform searchRoot = equipablesRoot != null ? equipablesRoot : transform;
        // The outer loop runs over the images, so the first image in hierarchy order that matches
        // any of the names wins, whatever order the names are given in.
        Image[] images = searchRoot.GetComponentsInChildren<Image>(true);

        for (int i = 0; i < images.Length; i++)
        {
            if (images[i] == null)
            {
                continue;
            }

            for (int j = 0; j < objectNames.Length; j++)
            {
                if (string.IsNullOrEmpty(objectNames[j]) == false && images[i].name == objectNames[j])
                {
                    return images[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search that can return the root itself; it walks every child whether
    /// active or not.
    /// </summary>
    private Transform FindChildTransform(Transform root, string objectName)
    {
        if (root == null || string.IsNullOrEmpty(objectName))
        {
            return null;
        }

        if (root.name == objectName)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildTransform(root.GetChild(i), objectName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
    private void RefreshEquipmentIconsFromInventories()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        CacheEquipmentIconReferences();

        // The weapon icon shows the first weapon slot found, while the shoes icon shows the
        // highest-level shoes.
        WeaponInventory weapon = FindFirstItem<WeaponInventory>(weaponInventoryName);
        ShoeInventory shoes = FindBestShoes(shoesInventoryName);

        SetEquipmentIcon(weaponIcon, _weaponIconVisibilityTarget, weapon);
        SetEquipmentIcon(shoesIcon, _shoesIconVisibilityTarget, shoes);
    }

    private T FindFirstItem<T>(string inventoryName) where T : InventoryItem
    {
        Inventory inventory = FindInventory(inventoryName);
        if (inventory == null || inventory.Content == null)
        {
            return null;
        }

        for (int i = 0; i < inventory.Content.Length; i++)
        {
            // Empty slots and items of other types give null from the cast and are skipped.
            T item = inventory.Content[i] as T;
            if (item != null)
            {
                return item;
            }
        }

        return null;
    }

    private ShoeInventory FindBestShoes(string inventoryName)
    {
        Inventory inventory = FindInventory(inventoryName);
        if (inventory == null || inventory.Content == null)
        {
            return null;
        }

        ShoeInventory bestShoes = null;
        for (int i = 0; i < inventory.Content.Length; i++)
        {
            ShoeInventory shoes = inventory.Content[i] as ShoeInventory;
            if (shoes == null)
            {
                continue;
            }

            // The strict comparison keeps the earlier slot on ties: for shoe levels 2, 3, 3 the
            // item at index 1 is chosen.
            if (bestShoes == null || shoes.shoeLevel > bestShoes.shoeLevel)
            {
                bestShoes = shoes;
            }
        }

        return bestShoes;
    }

    private Inventory FindInventory(string inventoryName)
    {
        if (string.IsNullOrEmpty(inventoryName))
        {
            return null;
        }

        return Inventory.FindInventory(inventoryName, playerID);
    }

    private GameObject GetVisibilityTarget(Image icon)
    {
        if (icon == null)
        {
            return null;
        }

        return icon.transform.parent != null
            ? icon.transform.parent.gameObject
            : icon.gameObject;
    }

    private void SetEquipmentIcon(Image target, GameObject visibilityTarget, InventoryItem item)
    {
        if (target == null && visibilityTarget == null)
        {
            return;
        }

        // An item without an icon is treated like no item, so the icon and its visibility target
        // are both hidden.
        bool hasIcon = item != null && item.Icon != null;

        if (target != null)
        {
            target.sprite = hasIcon ? item.Icon : null;
            target.enabled = hasIcon;
            // Keeps differently shaped item sprites from stretching to the image's rectangle.
            target.preserveAspect = true;
        }

        if (visibilityTarget != null)
        {
            visibilityTarget.SetActive(hasIcon);
        }
    }

    private void RefreshPuzzleResetButton()
    {
        if (resetPuzzleButton == null)
        {
            return;
        }

        // The button appears only when input is forced to mobile mode and a puzzle controller
        // reports itself active.
        bool shouldShow = IsMobileInputActive() && ScrapYardPuzzleController.HasActiveController;
        SetResetPuzzleButtonState(shouldShow);
    }

    private bool IsMobileInputActive()
    {
        return MMSingleton<InputManager>.Instance != null &&
               MMSingleton<InputManager>.Instance.InputForcedMode == InputManager.InputForcedModes.Mobile;
    }

    private void SetResetPuzzleButtonState(bool isActive)
    {
        if (resetPuzzleButton == null)
        {
            return;
        }

        // Both the GameObject and the element's own active state are set so that the two never
        // disagree.
        resetPuzzleButton.gameObject.SetActive(isActive);
        resetPuzzleButton.SetActive(isActive);
    }

    private void HandleResetPuzzleButtonClicked(BaseElementInteractable sender)
    {
        ScrapYardPuzzleController.TryRefreshActivePuzzle();
    }
}

/// <summary>
/// Serializable row so that the inspector can pair each canvas group with its type and starting
/// visibility.
/// </summary>
[System.Serializable]
public class HudItems
{
    public CanvasGroupType nameType;
    public CanvasGroup canvasGroup;
    /// <summary>
    /// Defaults to visible, so newly added entries are shown on Initialize unless unticked.
    /// </summary>
    public bool show = true;
}
