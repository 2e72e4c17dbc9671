/*
 * Runs an in-game store panel that opens from a Lua call or from public methods, lets the player
 * choose buy or sell, lists one card per tradable item, and confirms trades that move money and
 * items. Buy cards come from a storage catalog. Sell cards come from the player's inventory and
 * are priced by a fixed catalog price, a regional premium offer or a commodity spot price, then
 * passed through the inflation controller with a legacy fallback. Clicking a card copies its
 * values into the selection fields, which then drive the quantity limits, the details view and the
 * confirm step. A budget session can take over the same panel, swapping its catalog, logos, labels
 * and wallet; each swap is recorded so that hiding the store restores it. UI references left empty
 * in the inspector are looked up by child name on every Show, and button listeners are rebound at
 * the same time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.UI;
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Listens for time-of-day events only to track the current day, which the inflation pricing in
    /// GetStorePrice and GetLegacyStorePrice reads.
    /// </summary>
    public class StoreManagerV2 : MonoBehaviour, MMEventListener<TimeOfDayEvent>
    {
        /// <summary>
        /// Tutorial panel id that TryTriggerFirstStoreTutorial shows once and then marks as seen in
        /// TutorialPanelSeenState.
        /// </summary>
        private const string FirstStoreTutorialId = "COMMON_Store";

        /// <summary>
        /// Name under which ShowStore is registered in the dialogue system's Lua environment in
        /// OnEnable and removed in OnDisable. A blank or whitespace name skips both steps.
        /// </summary>
        [Header("Store Identity")]
        [SerializeField] private string luaFunctionName = "ShowStore";

        /// <summary>
        /// Default screen texts. SetMode picks the buy or sell pair according to the mode, and a
        /// bound budget session can replace the buy prompt and the action label.
        /// </summary>
        [SerializeField] private string decisionPromptText = "¿Qué quieres hacer?";
        [SerializeField] private string buyPromptText = "¿Qué quieres comprar?";
        [SerializeField] private string sellPromptText = "¿Qué quieres vender?";
        [SerializeField] private string buyActionText = "Comprar";
        [SerializeField] private string sellActionText = "Vender";
        [SerializeField] private string notEnoughMoneyText = "No tienes suficiente dinero";
        /// <summary>
        /// Shown whenever a buy cannot go ahead for a reason other than money: the purchase limit
        /// is zero while stock remains, the picker failed to deliver the full quantity, or a
        /// clicked buy card has no room.
        /// </summary>
        [SerializeField] private string inventoryFullText = "No tienes espacio suficiente en el inventario";
        /// <summary>
        /// Each prefix is used twice per trade: as the alert heading, and as "prefix: item name" in
        /// the quest message.
        /// </summary>
        [SerializeField] private string purchaseMessagePrefix = "Compraste";
        [SerializeField] private string saleMessagePrefix = "Vendiste";
        /// <summary>
        /// Item ids listed here are kept out of the sell list by CanSellItem. They do not affect
        /// buying.
        /// </summary>
        [SerializeField] private List<string> restrictedInventoryItems = new List<string>();

        /// <summary>
        /// Default catalog. Awake loads it, and Show reloads it whenever the current catalog is
        /// null, for example after a budget session ends with no previous catalog to restore.
        /// </summary>
        [Header("Items")]
        [SerializeField] private StorageSettingsSO storageSettings;

        /// <summary>
        /// Any of these references may be left empty: ResolveMissingReferences fills each null
        /// field by searching the store hierarchy for known child names.
        /// </summary>
        [Header("UI")]
        [SerializeField] private GameObject storeGameObject;
        [SerializeField] private GameObject decisionFrame;
        [SerializeField] private GameObject itemsPanel;
        [SerializeField] private GameObject alertPanel;
        [SerializeField] private GameObject commonMoneyCounterRoot;
        [SerializeField] private GameObject orcMoneyCounterRoot;
        [SerializeField] private GameObject commonStoreLogoRoot;
        [SerializeField] private GameObject orcStoreLogoRoot;
        [SerializeField] private Transform itemsContainer;
        /// <summary>
        /// Cloned once per listed line into itemsContainer and deactivated after each population
        /// pass, so only the clones are visible.
        /// </summary>
        [SerializeField] private StoreItemCardV2 itemCardTemplate;

        [SerializeField] private Button buyModeButton;
        [SerializeField] private Button sellModeButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button closeItemsButton;
        [SerializeField] private Button closeAlertButton;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button plusButton;
        [SerializeField] private Button minusButton;
        /// <summary>
        /// Shown or hidden by Show according to hideForgeButton. ApplyBudgetPresentation hides it
        /// during a budget session and does not restore it; the next Show sets it again.
        /// </summary>
        [SerializeField] private BaseElementInteractable forgeButton;

        /// <summary>
        /// Each interactable gets a click handler only when its matching Button is null, so one
        /// control never fires twice.
        /// </summary>
        [SerializeField] private BaseElementInteractable buyModeInteractable;
        [SerializeField] private BaseElementInteractable sellModeInteractable;
        [SerializeField] private BaseElementInteractable closeInteractable;
        [SerializeField] private BaseElementInteractable closeItemsInteractable;
        [SerializeField] private BaseElementInteractable closeAlertInteractable;
        [SerializeField] private BaseElementInteractable confirmInteractable;
        [SerializeField] private BaseElementInteractable plusInteractable;
        [SerializeField] private BaseElementInteractable minusInteractable;

        [Header("Text")]
        [SerializeField] private TMP_Text decisionQuestionText;
        [SerializeField] private TMP_Text storePromptText;
        [SerializeField] private TMP_Text sloganText;
        [SerializeField] private TMP_Text commonSloganText;
        [SerializeField] private TMP_Text orcSloganText;
        [SerializeField] private TMP_Text selectedItemNameText;
        [SerializeField] private TMP_Text selectedItemDescriptionText;
        [SerializeField] private TMP_Text selectedItemPriceText;
        [SerializeField] private TMP_Text selectedItemQuantityText;
        [SerializeField] private TMP_Text commonMoneyText;
        [SerializeField] private TMP_Text orcMoneyText;
        [SerializeField] private TMP_Text confirmButtonText;
        [SerializeField] private TMP_Text alertMessageText;
        [SerializeField] private TMP_Text alertItemNameText;
        [SerializeField] private TMP_Text alertItemQuantityText;
        [SerializeField] private GameObject alertItemQuantityBackground;
        [SerializeField] private Image selectedItemIcon;
        [SerializeField] private Image alertItemIcon;

        [Header("Handlers")]
        [SerializeField] private MoneyHandler moneyHandler;
        [SerializeField] private MoreMountains.TopDownEngine.InputManager inputManager;
        [SerializeField] private ItemPicker itemPicker;
        [SerializeField] private UI_Quests questAlert;
        [SerializeField] private Inventory playerInventory;
        /// <summary>
        /// When true, Show hides the forge control both as an interactable and as a GameObject.
        /// </summary>
        [SerializeField] private bool hideForgeButton;
        [SerializeField] private CharacterOutfitStateSO outfitState;
        /// <summary>
        /// When set, the orc counter, logo and slogan appear only in scenes whose name contains
        /// level3SceneNameToken. When cleared, any orc-currency store uses them.
        /// </summary>
        [Header("Currency Counter Visibility")]
        [SerializeField] private bool restrictOrcCounterToLevel3Scene = true;
        [SerializeField] private string level3SceneNameToken = "Level3";
        /// <summary>
        /// Slogan lists for RotateSlogan. The orc list is used only in orc presentation and only
        /// when it is non-empty; otherwise the common list is used.
        /// </summary>
        [Header("Slogans")]
        [SerializeField] private StoreSlogansSO sloganData;
        [SerializeField] private OrcStoreSlogansSO orcSloganData;
        /// <summary>
        /// PlaySound prefers soundEffectsAudioSource and falls back to purchaseAudioSource, so one
        /// source is enough for every clip.
        /// </summary>
        [Header("Sound Effects")]
        [SerializeField] private AudioSource soundEffectsAudioSource;
        [SerializeField] private AudioClip storeOpenSfx;
        [SerializeField] private AudioClip buttonClickSfx;
        [SerializeField] private AudioClip storeCloseSfx;
        [SerializeField] private AudioClip purchaseSuccessSfx;
        [SerializeField] private AudioClip notEnoughMoneySfx;
        /// <summary>
        /// purchaseSfx is played only when purchaseSuccessSfx is null, and purchaseFeedback runs
        /// alongside whichever clip plays.
        /// </summary>
        [Header("Purchase Feedback")]
        [SerializeField] private AudioSource purchaseAudioSource;
        [SerializeField] private AudioClip purchaseSfx;
        [SerializeField] private MMFeedbacks purchaseFeedback;

        /// <summary>
        /// Card instances this component created and owns. ClearCards unsubscribes and destroys
        /// them before each repopulation and when the panel closes.
        /// </summary>
        private readonly List<StoreItemCardV2> _spawnedCards = new List<StoreItemCardV2>();
        /// <summary>
        /// Resolved from the items container's parent chain. It stays null when no ScrollRect
        /// exists, and the scroll reset and layout rebuild steps are then skipped.
        /// </summary>
        private ScrollRect _itemsScrollRect;
        private StorageSettingsSO _currentStorageData;
        /// <summary>
        /// Catalog entries with a null entry or a null item are filtered out in SetStorageData, so
        /// later loops do not re-check for them.
        /// </summary>
        private StoreItemData[] _storeItems = new StoreItemData[0];
        private MoneyType _storeCurrency = MoneyType.Common;
        /// <summary>
        /// None while the decision frame is shown. ConfirmSelectedItem does nothing in None, and
        /// PopulateItems treats every mode other than Buy as a sell listing.
        /// </summary>
        private StoreType _storeType = StoreType.None;
        /// <summary>
        /// The fields from here to _selectedRecoveryDays hold values copied from the clicked card,
        /// so a confirm uses the price and premium captured when the list was built. ClearSelection
        /// resets them all.
        /// </summary>
        private StoreItemData _selectedItemData;
        private int _selectedUnitPrice;
        private int _selectedQuantity = 1;
        private int _selectedMaxQuantity = 1;
        private bool _selectedIsPremium;
        private float _selectedPremiumMultiplier = 1f;
        private int _selectedPremiumQuantity;
        private RegionalDemandBand _selectedDemandBand = RegionalDemandBand.None;
        private int _selectedDemandBandCapacity;
        private int _selectedRecoveryDays;
        /// <summary>
        /// Updated only on Dawn events, so it stays 0 until the first dawn after this component
        /// starts listening.
        /// </summary>
        private int _currentDay;
        /// <summary>
        /// Index of the last slogan shown, kept so RotateSlogan never repeats it back to back. It
        /// is shared by the common and orc lists.
        /// </summary>
        private int _lastSloganIndex = -1;
        /// <summary>
        /// Guards against binding handlers twice. RefreshListeners clears and sets it on every
        /// Show.
        /// </summary>
        private bool _listenersRegistered;
        /// <summary>
        /// Static, so it holds for every store instance until the app restarts, on top of the
        /// persistent seen state.
        /// </summary>
        private static bool _firstStoreTutorialTriggeredThisSession;

        // --- Budget-session state ---
        // While a session is bound, the store shows that session's catalog and
        // routes modes, labels and purchases through the session.
        private IStoreBudgetSession _budget;
        /// <summary>
        /// Catalog that was active before the session bound. EndBudgetSession restores it, even
        /// when it is null.
        /// </summary>
        private StorageSettingsSO _budgetPreviousStorage;
        /// <summary>
        /// Each swapped image's original sprite and preserveAspect flag, recorded before
        /// overwriting so RestoreBudgetPresentation can put both back.
        /// </summary>
        private readonly List<(Image image, Sprite sprite, bool preserveAspect)> _budgetSwappedImages = new List<(Image, Sprite, bool)>();
        /// <summary>
        /// Original texts recorded by SwapText. RestoreBudgetPresentation replays them in reverse
        /// order.
        /// </summary>
        private readonly List<(TMP_Text text, string value)> _budgetSwappedTexts = new List<(TMP_Text, string)>();
        /// <summary>
        /// Set only when the sell button was active and got hidden, so restoring never activates a
        /// button that was already off.
        /// </summary>
        private GameObject _budgetSellButtonHidden;
        /// <summary>
        /// The caption and checklist labels are created once by EnsureBudgetLabels and then reused
        /// across sessions; outside a session they are hidden, not destroyed.
        /// </summary>
        private TMP_Text _budgetCaptionText;
        private TMP_Text _budgetChecklistText;
        private GameObject _budgetQuantityContainer;

        public bool IsBudgetSessionActive => _budget != null;

        /// <summary>
        /// Opens the store presentation for a budget session.
        /// </summary>
        public bool ShowBudgetSession(IStoreBudgetSession session)
        {
            if (session == null || session.Catalog == null || IsPanelVisible || _budget != null)
            {
                return false;
            }

            _budgetPreviousStorage = _currentStorageData;
            _budget = session;
            SetStorageData(session.Catalog);
            Show();
            // Show leaves the panel hidden when storeGameObject is missing. The session is then
            // unbound without calling its Closed callback, because it was never shown.
            if (!IsPanelVisible)
            {
                EndBudgetSession(notify: false);
                return false;
            }

            try
            {
                ApplyBudgetPresentation();
            }
            catch (System.Exception exception)
            {
                // A failed presentation pass closes the store instead of leaving it mid-session.
                Debug.LogException(exception, this);
                // Hide ends the session with notification, so the session's Closed callback runs
                // even though opening failed at this stage.
                Hide();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Undoes any earlier swap first, so the values it records are the real originals and not a
        /// previous session's values. Every image, text, button and quantity change made here is
        /// recorded for RestoreBudgetPresentation. The forge control is the exception.
        /// </summary>
        private void ApplyBudgetPresentation()
        {
            if (_budget == null)
            {
                return;
            }

            RestoreBudgetPresentation();

            if (_budget.Logo != null)
            {
                // Searches the whole store hierarchy, inactive objects included, for images with
                // either logo name and gives each one the session logo, keeping the sprite's
                // proportions.
                foreach (string logoName in new[] { "DiomerStoreLogo", "DiomerLogo" })
                {
                    foreach (Image image in FindAllImages(storeGameObject != null ? storeGameObject.transform : null, logoName))
                    {
                        _budgetSwappedImages.Add((image, image.sprite, image.preserveAspect));
                        image.sprite = _budget.Logo;
                        image.preserveAspect = true;
                    }
                }
            }

            if (_budget.BudgetIcon != null && itemsPanel != null)
            {
                // The budget icon replaces the "Icon" image under the items panel's counter
                // overview and under the common money counter; each container that is missing or
                // has no Image is skipped.
                Transform overview = FindChild(itemsPanel.transform, "CommonMoneyCounterOverview");
                foreach (Transform container in new[] { FindChild(overview, "Icon"), FindChild(commonMoneyCounterRoot != null ? commonMoneyCounterRoot.transform : null, "Icon") })
                {
                    if (container != null && container.TryGetComponent(out Image icon))
                    {
                        _budgetSwappedImages.Add((icon, icon.sprite, icon.preserveAspect));
                        icon.sprite = _budget.BudgetIcon;
                        icon.preserveAspect = true;
                    }
                }
            }

            // A null slogan becomes an empty string, so the common slogan text is cleared rather
            // than left showing the store's own slogan.
            SwapText(commonSloganText, _budget.Slogan ?? string.Empty);
            // A null decision prompt is skipped by SwapText, which leaves the default prompt that
            // Show just wrote.
            SwapText(decisionQuestionText, _budget.DecisionPrompt);

            // The buy label is swapped even though its value is fixed, so the restore step returns
            // whatever the label showed before.
            TMP_Text buyLabel = FindTMPText(buyModeButton != null ? buyModeButton.gameObject : null, "Text (TMP)");
            SwapText(buyLabel, "Comprar");
            TMP_Text sellLabel = FindTMPText(sellModeButton != null ? sellModeButton.gameObject : null, "Text (TMP)");
            // With no refund label the sell button is hidden. With a label, the button stays and
            // HandleSellModeClicked turns it into a refund request.
            if (string.IsNullOrEmpty(_budget.RefundLabel))
            {
                if (sellModeButton != null && sellModeButton.gameObject.activeSelf)
                {
                    _budgetSellButtonHidden = sellModeButton.gameObject;
                    sellModeButton.gameObject.SetActive(false);
                }
            }
            else
            {
                SwapText(sellLabel, _budget.RefundLabel);
            }

            if (forgeButton != null)
            {
                forgeButton.SetActive(false);
                forgeButton.gameObject.SetActive(false);
            }

            // Creates or reveals the caption and checklist labels and hides the quantity counter,
            // then fills the counter, caption and checklist from the session.
            EnsureBudgetLabels();
            RefreshWalletText();
        }

        /// <summary>
        /// Records the previous text before writing. A null target or a null value makes no change
        /// and records nothing, so the restore list only holds texts that were actually changed.
        /// </summary>
        private void SwapText(TMP_Text text, string value)
        {
            if (text == null || value == null)
            {
                return;
            }

            _budgetSwappedTexts.Add((text, text.text));
            text.text = value;
        }

        /// <summary>
        /// Images are restored in the order they were recorded. Entries whose Image was destroyed
        /// in the meantime are skipped, and both lists are cleared so the next session starts
        /// empty.
        /// </summary>
        private void RestoreBudgetPresentation()
        {
            foreach ((Image image, Sprite sprite, bool preserveAspect) in _budgetSwappedImages)
            {
                if (image != null)
                {
                    image.sprite = sprite;
                    image.preserveAspect = preserveAspect;
                }
            }
            _budgetSwappedImages.Clear();

            // Restore in reverse so a text swapped twice gets its original value back.
            for (int index = _budgetSwappedTexts.Count - 1; index >= 0; index--)
            {
                if (_budgetSwappedTexts[index].text != null)
                {
                    _budgetSwappedTexts[index].text.text = _budgetSwappedTexts[index].value;
                }
            }
            _budgetSwappedTexts.Clear();

            // The hidden sell button and quantity container are reactivated and their fields
            // cleared, so a later restore will not touch them again.
            if (_budgetSellButtonHidden != null)
            {
                _budgetSellButtonHidden.SetActive(true);
                _budgetSellButtonHidden = null;
            }
            if (_budgetQuantityContainer != null)
            {
                _budgetQuantityContainer.SetActive(true);
                _budgetQuantityContainer = null;
            }
            // The budget labels are only hidden here; their objects stay as children of the panel
            // for the next session.
            if (_budgetCaptionText != null)
            {
                _budgetCaptionText.gameObject.SetActive(false);
            }
            if (_budgetChecklistText != null)
            {
                _budgetChecklistText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Called from both the presentation pass and SetMode, so it is idempotent: labels are
        /// created only while their field is null. Returns early without an items panel, so callers
        /// must not assume the labels exist.
        /// </summary>
        private void EnsureBudgetLabels()
        {
            if (itemsPanel == null)
            {
                return;
            }

            // The labels borrow the font and material of an existing panel text.
            TMP_Text style = selectedItemDescriptionText != null ? selectedItemDescriptionText : commonMoneyText;

            if (_budgetCaptionText == null)
            {
                _budgetCaptionText = CreateBudgetLabel(itemsPanel.transform, "BudgetCaption", style,
                    new Vector2(-565f, 264f), new Vector2(430f, 54f), maxSize: 24f, minSize: 18f, TextAlignmentOptions.Center);
            }

            Transform infoPanel = FindChild(itemsPanel.transform, "ItemInfoPanel");
            // The checklist needs the item info panel as its parent. The caption needs only the
            // items panel, so after the early return above it is never null.
            if (_budgetChecklistText == null && infoPanel != null)
            {
                _budgetChecklistText = CreateBudgetLabel(infoPanel, "BudgetChecklist", style,
                    new Vector2(122f, 70f), new Vector2(330f, 116f), maxSize: 24f, minSize: 18f, TextAlignmentOptions.MidlineLeft);
                // The negative line spacing tightens the checklist's lines relative to the font
                // default.
                _budgetChecklistText.lineSpacing = -12f;
            }

            _budgetCaptionText.gameObject.SetActive(true);
            if (_budgetChecklistText != null)
            {
                _budgetChecklistText.gameObject.SetActive(true);
            }

            // Budget purchases have no quantity counter.
            Transform quantityContainer = infoPanel != null ? FindChild(infoPanel, "ItemQuantityContainer") : null;
            if (quantityContainer != null && quantityContainer.gameObject.activeSelf)
            {
                _budgetQuantityContainer = quantityContainer.gameObject;
                quantityContainer.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Builds a RectTransform label whose anchors and pivot sit at the parent's center, so
        /// position is an offset from that center and size is the absolute width and height.
        /// Auto-sizing shrinks the text between maxSize and minSize to fit. Raycasts are off so the
        /// label never blocks clicks on controls under it, and rich text is on so session strings
        /// can carry markup.
        /// </summary>
        private static TMP_Text CreateBudgetLabel(Transform parent, string name, TMP_Text style, Vector2 position, Vector2 size, float maxSize, float minSize, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            if (style != null)
            {
                label.font = style.font;
                if (style.fontSharedMaterial != null)
                {
                    label.fontSharedMaterial = style.fontSharedMaterial;
                }
            }
            label.enableAutoSizing = true;
            label.fontSizeMax = maxSize;
            label.fontSizeMin = minSize;
            label.alignment = alignment;
            label.color = Color.white;
            label.raycastTarget = false;
            label.richText = true;
            label.textWrappingMode = TextWrappingModes.Normal;
            return label;
        }

        /// <summary>
        /// A lazy sequence over every Image under root, inactive ones included, whose GameObject
        /// name matches exactly. A null root yields nothing.
        /// </summary>
        private static IEnumerable<Image> FindAllImages(Transform root, string name)
        {
            if (root == null)
            {
                yield break;
            }
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                if (image.name == name)
                {
                    yield return image;
                }
            }
        }

        /// <summary>
        /// Captures the session before clearing _budget, so Closed runs only after the presentation
        /// is restored and the earlier catalog is back. With no previous catalog the store is left
        /// empty until the next Show reloads storageSettings. Does nothing when no session is
        /// bound, so repeated Hide calls do not call Closed again.
        /// </summary>
        private void EndBudgetSession(bool notify)
        {
            if (_budget == null)
            {
                return;
            }

            IStoreBudgetSession session = _budget;
            RestoreBudgetPresentation();
            _budget = null;
            SetStorageData(_budgetPreviousStorage);
            _budgetPreviousStorage = null;
            if (notify)
            {
                session.Closed();
            }
        }

        /// <summary>
        /// True only while a session is bound and reports this entry as bought; it drives card
        /// dimming and the zero purchase limits.
        /// </summary>
        private bool BudgetPurchased(StoreItemData entry)
            => _budget != null && entry != null && _budget.IsPurchased(entry);

        /// <summary>
        /// Resolves references and hides every panel before the first frame, so the store starts
        /// closed whatever state the scene saved it in.
        /// </summary>
        private void Awake()
        {
            ResolveMissingReferences();
            SetActive(storeGameObject, false);
            SetActive(decisionFrame, false);
            SetActive(itemsPanel, false);
            SetActive(alertPanel, false);
            SetStorageData(storageSettings);
            RefreshCurrencyPresentation();
        }

        /// <summary>
        /// The Lua function and the button handlers live only while this component is enabled.
        /// OnDisable removes all three registrations.
        /// </summary>
        private void OnEnable()
        {
            MMEventManager.AddListener((MMEventListener<TimeOfDayEvent>)this);
            RegisterLuaFunction();
            RegisterListeners();
        }

        private void OnDisable()
        {
            MMEventManager.RemoveListener((MMEventListener<TimeOfDayEvent>)this);
            UnregisterLuaFunction();
            UnregisterListeners();
        }

        /// <summary>
        /// Parameterless entry point, which is the method registered for the Lua call.
        /// </summary>
        public void ShowStore()
        {
            Show();
        }

        /// <summary>
        /// Replaces the catalog before opening, so the listing, currency and proximity displays
        /// come from the given data. A null argument clears the catalog, and Show then falls back
        /// to storageSettings.
        /// </summary>
        public void ShowWithStorageData(StorageSettingsSO storageData)
        {
            SetStorageData(storageData);
            Show();
        }

        /// <summary>
        /// Re-resolves references and rebinds listeners on every open, so objects found after Awake
        /// are picked up. The default catalog is loaded if none is set. The slogan and wallet are
        /// refreshed before the panel check, so they update even when opening fails. Player input
        /// detection is switched off while the store is open; Hide switches it back on.
        /// </summary>
        public void Show()
        {
            ResolveMissingReferences();
            RefreshListeners();
            EnsureStorageDataInitialized();
            RefreshCurrencyPresentation();
            RotateSlogan();
            RefreshWalletText();

            // Leaves input, selection and panels untouched when the root is missing;
            // ShowBudgetSession relies on IsPanelVisible staying false in that case.
            if (storeGameObject == null)
            {
                Debug.LogWarning($"StoreManagerV2 on {name} cannot open because Store Panel_V2 is missing.", this);
                return;
            }

            if (inputManager != null)
            {
                inputManager.InputDetectionActive = false;
            }

            // Each open starts at the decision frame with no mode and no selection, whatever
            // screen was showing when the store last closed.
            _storeType = StoreType.None;
            ClearSelection();

            SetActive(storeGameObject, true);
            SetActive(decisionFrame, true);
            SetActive(itemsPanel, false);
            SetActive(alertPanel, false);
            RefreshCurrencyPresentation();
            SetText(decisionQuestionText, decisionPromptText);

            if (forgeButton != null)
            {
                forgeButton.SetActive(!hideForgeButton);
                forgeButton.gameObject.SetActive(!hideForgeButton);
            }

            // Broadcasts that the store opened, through the minigame tutorial event and the
            // "StoreOpens" game event; Hide sends the matching hide and "StoreCloses" events.
            MinigameTutorialEvent.Trigger(MinigameTutorialType.ShowInstructions);
            MMGameEvent.Trigger("StoreOpens");
            TryTriggerFirstStoreTutorial();
            PlaySound(storeOpenSfx);
        }

        /// <summary>
        /// Shows the panel at most once per run, and not at all once the persistent seen state is
        /// set. Because ShowBudgetSession binds _budget before calling Show, a budget open skips
        /// it.
        /// </summary>
        private void TryTriggerFirstStoreTutorial()
        {
            // A budget session never shows the first-store tutorial.
            if (_budget != null || _firstStoreTutorialTriggeredThisSession || TutorialPanelSeenState.HasSeen(FirstStoreTutorialId))
            {
                return;
            }

            // Both marks are set before the panel is shown, so a re-entrant Show cannot trigger it
            // a second time.
            _firstStoreTutorialTriggeredThisSession = true;
            TutorialPanelSeenState.MarkSeen(FirstStoreTutorialId);
            TutorialPanelEvent.Show(FirstStoreTutorialId, 0, false);
        }

        /// <summary>
        /// Reads activeSelf of the root only, so the panel counts as hidden while
        /// SetPanelHiddenForForge has hidden it, even though the store session is still in
        /// progress.
        /// </summary>
        public bool IsPanelVisible => storeGameObject != null && storeGameObject.activeSelf;

        /// <summary>
        /// Toggles only the root object. Mode, selection, input state and any budget session are
        /// kept, so unhiding returns to the same screen.
        /// </summary>
        public void SetPanelHiddenForForge(bool hidden)
        {
            SetActive(storeGameObject, !hidden);
        }

        /// <summary>
        /// A null catalog yields no buy items and the common currency. Otherwise currency and items
        /// are taken from the asset, with unusable entries dropped. Proximity displays are
        /// configured whenever a catalog is set, and the currency presentation is refreshed in both
        /// cases.
        /// </summary>
        public void SetStorageData(StorageSettingsSO storageData)
        {
            if (storageData == null)
            {
                _currentStorageData = null;
                _storeCurrency = MoneyType.Common;
                _storeItems = new StoreItemData[0];
                RefreshCurrencyPresentation();
                return;
            }

            _currentStorageData = storageData;
            _storeCurrency = storageData.storeMoney;
            _storeItems = storageData.items != null
                ? storageData.items.Where(item => item != null && item.item != null).ToArray()
                : new StoreItemData[0];
            EnsureRegionalMarketProximityDisplays();

            RefreshCurrencyPresentation();
        }

        /// <summary>
        /// For each configured path, scans every loaded Transform and attaches or reconfigures a
        /// proximity display on each match. The work grows with paths times loaded transforms, and
        /// it runs every time a catalog is set. Blank paths are skipped.
        /// </summary>
        private void EnsureRegionalMarketProximityDisplays()
        {
            RegionalMarketProfileSO profile = GetRegionalMarketProfile();
            if (profile == null || profile.ProximityObjectNames == null)
            {
                return;
            }

            IReadOnlyList<string> targetPaths = profile.ProximityObjectNames;
            Transform[] loadedTransforms = Resources.FindObjectsOfTypeAll<Transform>();
            for (int targetIndex = 0; targetIndex < targetPaths.Count; targetIndex++)
            {
                string targetPath = targetPaths[targetIndex];
                if (string.IsNullOrWhiteSpace(targetPath))
                {
                    continue;
                }

                for (int transformIndex = 0; transformIndex < loadedTransforms.Length; transformIndex++)
                {
                    Transform candidate = loadedTransforms[transformIndex];
                    if (candidate == null || !MatchesProximityTarget(candidate, targetPath))
                    {
                        continue;
                    }

                    // Prefab assets also report as loaded; only live scene objects should
                    // receive the runtime display component.
                    if (!candidate.gameObject.scene.IsValid()
                        || !candidate.gameObject.scene.isLoaded
                        || candidate.GetComponent<Collider2D>() == null)
                    {
                        continue;
                    }

                    MarketPremiumProximityDisplay display =
                        candidate.GetComponent<MarketPremiumProximityDisplay>();
                    if (display == null)
                    {
                        display = candidate.gameObject.AddComponent<MarketPremiumProximityDisplay>();
                    }
                    display.Configure(profile);
                }
            }
        }

        /// <summary>
        /// Matches the path from its last segment upward against the candidate and its ancestors.
        /// For "Market/Stall", the candidate must be named "Stall" and its parent "Market".
        /// Ancestors above the first segment are not checked, so the path only has to match the end
        /// of the hierarchy. Each segment is trimmed before comparing.
        /// </summary>
        private static bool MatchesProximityTarget(Transform candidate, string target)
        {
            string[] segments = target.Split('/');
            Transform current = candidate;
            for (int index = segments.Length - 1; index >= 0; index--)
            {
                string expected = segments[index].Trim();
                if (current == null || current.name != expected)
                {
                    return false;
                }
                current = current.parent;
            }
            return true;
        }

        /// <summary>
        /// Switching mode always drops the selection and rebuilds the list. During a budget session
        /// the prompt and action label are replaced by the session's values, or by the buy texts
        /// when those are null, and the budget labels are re-ensured because the items panel has
        /// just been shown.
        /// </summary>
        private void SetMode(StoreType storeType)
        {
            _storeType = storeType;
            ClearSelection();

            SetActive(decisionFrame, false);
            SetActive(itemsPanel, true);
            SetActive(alertPanel, false);
            SetText(storePromptText, storeType == StoreType.Buy ? buyPromptText : sellPromptText);
            SetText(confirmButtonText, storeType == StoreType.Buy ? buyActionText : sellActionText);

            if (_budget != null)
            {
                SetText(storePromptText, _budget.BuyPrompt ?? buyPromptText);
                SetText(confirmButtonText, _budget.BuyActionLabel ?? buyActionText);
                EnsureBudgetLabels();
            }

            PopulateItems();

            // After repopulation the list is stopped and scrolled back to the top, so a new mode
            // never opens partway down.
            if (_itemsScrollRect != null)
            {
                _itemsScrollRect.StopMovement();
                _itemsScrollRect.verticalNormalizedPosition = 1f;
            }

            RefreshWalletText();
        }

        /// <summary>
        /// Destroys the old cards first, then clones the template once per line and subscribes each
        /// clone's click. Without a container or a template the list is simply left empty. The
        /// layout is rebuilt right away so the scroll content's size matches the new cards in the
        /// same frame.
        /// </summary>
        private void PopulateItems()
        {
            ClearCards();

            if (itemsContainer == null || itemCardTemplate == null)
            {
                return;
            }

            // Any mode other than Buy lists the player's sellable inventory.
            IEnumerable<StoreLine> lines = _storeType == StoreType.Buy
                ? GetBuyLines()
                : GetSellLines();

            foreach (StoreLine line in lines)
            {
                StoreItemCardV2 card = Instantiate(itemCardTemplate, itemsContainer);
                card.Bind(
                    line.ItemData,
                    line.UnitPrice,
                    line.AvailableQuantity,
                    line.PremiumMultiplier,
                    line.PremiumQuantity,
                    line.DemandBand,
                    line.DemandBandCapacity,
                    line.RecoveryDays);
                card.Clicked += HandleCardClicked;
                card.gameObject.SetActive(true);

                if (_budget != null)
                {
                    // Already-bought entries stay listed but are dimmed.
                    CanvasGroup group = card.TryGetComponent(out CanvasGroup existing) ? existing : card.gameObject.AddComponent<CanvasGroup>();
                    group.alpha = BudgetPurchased(line.ItemData) ? 0.45f : 1f;
                }

                _spawnedCards.Add(card);
            }

            // Hidden after cloning, so clones copy an active template during the loop and the
            // template itself is not shown among the cards.
            itemCardTemplate.gameObject.SetActive(false);
            if (_itemsScrollRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_itemsScrollRect.content);
                Canvas.ForceUpdateCanvases();
            }
        }

        /// <summary>
        /// Lazily yields one line per catalog entry that still has stock, priced through
        /// GetStorePrice. Entries whose persistent stock is exhausted are skipped rather than shown
        /// as sold out.
        /// </summary>
        private IEnumerable<StoreLine> GetBuyLines()
        {
            for (int i = 0; i < _storeItems.Length; i++)
            {
                StoreItemData itemData = _storeItems[i];
                if (ShouldHideStoreItem(itemData))
                {
                    continue;
                }

                yield return new StoreLine(
                    itemData,
                    GetStorePrice(itemData),
                    GetAvailableQuantityForCard(itemData));
            }
        }

        /// <summary>
        /// Yields at most one line per item id, because the same item can occupy several slots. The
        /// quantity is the inventory's total across those slots. The price is chosen in this order:
        /// a fixed catalog sell price, then a regional premium on the commodity spot price, then
        /// the plain spot price. The last two go through GetStorePrice.
        /// </summary>
        private IEnumerable<StoreLine> GetSellLines()
        {
            if (playerInventory == null || playerInventory.Content == null)
            {
                yield break;
            }

            HashSet<string> emittedItemIds = new HashSet<string>();
            foreach (InventoryItem item in playerInventory.Content)
            {
                if (!CanSellItem(item) || emittedItemIds.Contains(item.ItemID))
                {
                    continue;
                }

                emittedItemIds.Add(item.ItemID);
                StoreItemData itemData = new StoreItemData { item = item };
                // Entries whose total quantity is zero are skipped, even though their id was
                // already marked as emitted.
                int inventoryQuantity = Mathf.Max(0, playerInventory.GetQuantity(item.ItemID));
                if (inventoryQuantity <= 0)
                {
                    continue;
                }

                // The catalog's fixed price lookup is called with false here and with true in
                // GetStorePrice for buying. A fixed sell price bypasses both the regional premium
                // and inflation.
                if (_currentStorageData != null
                    && _currentStorageData.TryGetFixedUnitPrice(item, false, out int fixedSellPrice))
                {
                    yield return new StoreLine(
                        itemData,
                        fixedSellPrice,
                        inventoryQuantity);
                    continue;
                }

                int commoditySellBase = GetCommoditySellBasePrice(item);
                if (TryGetRegionalSellOffer(item, out RegionalPremiumOffer offer))
                {
                    // The store multiplier is floored at 1, so it can only raise an offer.
                    // Example: offer x1.5 with a store value of 0.8 gives 1.5, and with 1.2 gives
                    // 1.8. Without a catalog the factor is 1.
                    float store = _currentStorageData != null
                        ? Mathf.Max(1f, _currentStorageData.regionalPremiumPayoutMultiplier)
                        : 1f;
                    float finalMultiplier = offer.Multiplier * store;
                    // The premium is applied to the spot base before inflation, so a premium line
                    // then passes through GetStorePrice like any other price.
                    int premiumTemplatePrice = RegionalMarketPriceService.ApplyPremiumToBasePrice(
                        commoditySellBase,
                        finalMultiplier);
                    yield return new StoreLine(
                        itemData,
                        GetStorePrice(premiumTemplatePrice),
                        inventoryQuantity,
                        finalMultiplier,
                        offer.AvailableQuantity,
                        offer.Band,
                        offer.Capacity,
                        offer.RecoveryDays);
                    continue;
                }

                yield return new StoreLine(
                    itemData,
                    GetStorePrice(commoditySellBase),
                    inventoryQuantity);
            }
        }

        /// <summary>
        /// Marks only the clicked card as selected and copies its values into the selection fields,
        /// so later confirms use prices captured at listing time. The quantity starts at 1, or 0
        /// when nothing can be traded. Clicks on cards without item data are ignored.
        /// </summary>
        private void HandleCardClicked(StoreItemCardV2 card)
        {
            if (card == null || card.ItemData == null || card.ItemData.item == null)
            {
                return;
            }

            PlayButtonClickSound();
            for (int i = 0; i < _spawnedCards.Count; i++)
            {
                if (_spawnedCards[i] != null)
                {
                    _spawnedCards[i].SetSelected(_spawnedCards[i] == card);
                }
            }

            _selectedItemData = card.ItemData;
            _selectedUnitPrice = card.UnitPrice;
            _selectedIsPremium = card.IsPremium;
            _selectedPremiumMultiplier = card.PremiumMultiplier;
            _selectedPremiumQuantity = card.PremiumQuantity;
            _selectedDemandBand = card.DemandBand;
            _selectedDemandBandCapacity = card.DemandBandCapacity;
            _selectedRecoveryDays = card.RecoveryDays;
            _selectedMaxQuantity = CalculateMaxQuantity(card);
            _selectedQuantity = _selectedMaxQuantity > 0 ? 1 : 0;

            UpdateSelectionView();

            // During a budget session sold-out is an expected screen state, not a
            // failure: the cards stay browsable.
            if (_selectedMaxQuantity <= 0 && _budget == null)
            {
                if (_storeType == StoreType.Sell)
                {
                    PopulateItems();
                    ClearSelection();
                    return;
                }

                ShowAlert(inventoryFullText, _selectedItemData, 1);
            }
        }

        /// <summary>
        /// During a budget session the result is 1 or 0 depending on whether the entry was already
        /// bought. Selling allows the smaller of the card's quantity and the live inventory,
        /// further capped by the premium allotment for premium cards. Example: card 10, inventory
        /// 7, allotment 4 gives 4.
        /// </summary>
        private int CalculateMaxQuantity(StoreItemCardV2 card)
        {
            if (_budget != null)
            {
                return BudgetPurchased(card.ItemData) ? 0 : 1;
            }

            if (_storeType == StoreType.Sell)
            {
                int inventoryQuantity = playerInventory != null
                    ? Mathf.Max(0, Mathf.Min(card.AvailableQuantity, playerInventory.GetQuantity(card.ItemData.item.ItemID)))
                    : 0;
                return card.IsPremium ? Mathf.Min(inventoryQuantity, card.PremiumQuantity) : inventoryQuantity;
            }

            // Buying caps the affordable count by the purchase limit. Example: wallet 250 at price
            // 60 gives 4 affordable, so with a limit of 10 the result is 4. The affordable count
            // is at least 1, so an unaffordable item stays selectable and reaches the money check
            // in BuySelectedItem. A price of 0 or less allows at most 1.
            int purchaseLimit = GetPurchaseLimit(card.ItemData);
            if (purchaseLimit <= 0)
            {
                return 0;
            }

            if (_selectedUnitPrice <= 0)
            {
                return Mathf.Min(1, purchaseLimit);
            }

            int affordableQuantity = Mathf.Max(1, GetCurrentWalletBalance() / _selectedUnitPrice);
            return Mathf.Min(purchaseLimit, affordableQuantity);
        }

        /// <summary>
        /// Keeps the quantity within 1 to the selection maximum. Example: maximum 4, quantity 4,
        /// plus one stays 4. Nothing changes without a selection or with a maximum of 0.
        /// </summary>
        private void AdjustQuantity(int delta)
        {
            if (_selectedItemData == null || _selectedMaxQuantity <= 0)
            {
                return;
            }

            _selectedQuantity = Mathf.Clamp(_selectedQuantity + delta, 1, _selectedMaxQuantity);
            UpdateSelectionView();
        }

        /// <summary>
        /// Dispatches on the current mode; in None the click sound plays and nothing else happens.
        /// </summary>
        private void ConfirmSelectedItem()
        {
            if (_selectedItemData == null || _selectedItemData.item == null)
            {
                return;
            }

            PlayButtonClickSound();
            if (_storeType == StoreType.Buy)
            {
                BuySelectedItem();
                return;
            }

            if (_storeType == StoreType.Sell)
            {
                SellSelectedItem();
            }
        }

        /// <summary>
        /// In a budget session a single unit is bought through the session, which decides success
        /// and supplies the alert text for both outcomes. The list is rebuilt either way so dimming
        /// matches the session's state.
        /// </summary>
        private void BuySelectedItem()
        {
            if (_budget != null)
            {
                // A budget purchase is a single unit routed through the session.
                StoreItemData budgetEntry = _selectedItemData;
                if (_budget.TryBuy(budgetEntry, _selectedUnitPrice, out string budgetMessage))
                {
                    PlayPurchaseFeedback();
                    ShowAlert(budgetMessage, budgetEntry, 1);
                }
                else
                {
                    PlaySound(notEnoughMoneySfx);
                    ShowAlert(budgetMessage, budgetEntry, 1);
                }
                PopulateItems();
                ClearSelection();
                RefreshWalletText();
                return;
            }

            // The limit is recomputed at confirm time, since stock or space may have changed since
            // the card was clicked. A sold-out entry just refreshes the list. Any other zero limit
            // means no room.
            int purchaseLimit = GetPurchaseLimit(_selectedItemData);
            if (purchaseLimit <= 0)
            {
                if (GetRemainingStock(_selectedItemData) <= 0)
                {
                    PopulateItems();
                    ClearSelection();
                    return;
                }

                ShowAlert(inventoryFullText, _selectedItemData, 1);
                return;
            }

            // The quantity is clamped again because the limit may now be lower than the maximum
            // computed on click.
            _selectedQuantity = Mathf.Clamp(_selectedQuantity, 1, purchaseLimit);

            // Total = unit price x quantity, compared against the wallet of the store's currency
            // before anything is picked up.
            int totalPrice = GetTotalSelectedPrice();
            if (totalPrice > GetCurrentWalletBalance())
            {
                PlaySound(notEnoughMoneySfx);
                ShowAlert(notEnoughMoneyText, _selectedItemData, _selectedQuantity);
                return;
            }

            // The count handed to the picker is purchase units times the items granted per unit.
            // Example: 3 units granting 5 each picks up 15, and the result is at least 1.
            int actualPurchaseQuantity = GetActualPurchaseQuantity(_selectedItemData, _selectedQuantity);

            // Items are picked up before money is taken, so a failed pickup charges nothing.
            if (!PickStoreItem(_selectedItemData, actualPurchaseQuantity))
            {
                ShowAlert(inventoryFullText, _selectedItemData, _selectedQuantity);
                return;
            }

            // Persistent stock is recorded in purchase units, the selected quantity, not in the
            // granted item count.
            TakeMoney(totalPrice);
            RecordPersistentPurchase(_selectedItemData, _selectedQuantity);
            // Inventory expansions commit the gameplay inventories right away.
            if (_selectedItemData.item is InventoryExpansionItem)
            {
                GallaTix.GarsaTo.Gameplay.LevelTransitions.LevelTransitionPersistenceRoutine.CommitGameplayInventories();
            }
            PlayPurchaseFeedback();
            // Outfit items unlock their outfit in the outfit state, while other items pass through
            // unchanged.
            UnlockOutfitIfNeeded(_selectedItemData.item);
            ShowQuestMessage($"{purchaseMessagePrefix}: {_selectedItemData.item.ItemName}", 2f);
            ShowAlert(purchaseMessagePrefix, _selectedItemData, _selectedQuantity);
            PopulateItems();
            RefreshWalletText();
        }

        /// <summary>
        /// The amount sold is capped by the live inventory. Payment happens only after
        /// RemoveItemByID succeeds; otherwise the list is rebuilt and nothing is paid.
        /// </summary>
        private void SellSelectedItem()
        {
            int quantityToSell = Mathf.Min(
                _selectedQuantity,
                playerInventory != null ? playerInventory.GetQuantity(_selectedItemData.item.ItemID) : 0);

            if (quantityToSell <= 0)
            {
                PopulateItems();
                ClearSelection();
                return;
            }

            if (!playerInventory.RemoveItemByID(_selectedItemData.item.ItemID, quantityToSell))
            {
                PopulateItems();
                ClearSelection();
                return;
            }

            // A premium sale reports its sold quantity against the offer captured on click. If
            // recording fails, the warning is logged but the sale still pays at the premium price.
            if (_selectedIsPremium)
            {
                RegionalPremiumOffer expected = new RegionalPremiumOffer(
                    _selectedDemandBand,
                    _selectedPremiumMultiplier,
                    _selectedPremiumQuantity,
                    _selectedDemandBandCapacity,
                    _selectedRecoveryDays);
                if (!RegionalMarketPriceService.RecordPremiumSale(
                        GetRegionalMarketProfile(),
                        _selectedItemData.item,
                        expected,
                        quantityToSell))
                {
                    Debug.LogWarning($"[StoreManagerV2] Sold premium item '{_selectedItemData.item.ItemID}' but could not record regional demand depletion.", this);
                }
            }

            // The selected quantity is overwritten with the amount actually sold, so the payout
            // matches it. Example: price 12, selected 5, only 3 owned pays 36.
            _selectedQuantity = quantityToSell;
            AddMoney(GetTotalSelectedPrice());
            // Announces the removal as a negative content change from the store source, in
            // addition to whatever events RemoveItemByID raises.
            TriggerInventoryDelta(_selectedItemData.item, -quantityToSell);
            ShowQuestMessage($"{saleMessagePrefix}: {_selectedItemData.item.ItemName}", 2f);
            ShowAlert(saleMessagePrefix, _selectedItemData, quantityToSell);
            PopulateItems();
            ClearSelection();
            RefreshWalletText();
        }

        /// <summary>
        /// Builds the details pane from the selection. The description comes from
        /// GetItemDescription, or from the session during a budget session. Premium details go to
        /// the panel layout's badge, or are appended as text when there is no badge. Price shows
        /// the total for the chosen quantity. Button states follow the selection maximum.
        /// </summary>
        private void UpdateSelectionView()
        {
            InventoryItem item = _selectedItemData != null ? _selectedItemData.item : null;
            bool hasSelection = item != null;

            SetText(selectedItemNameText, hasSelection ? item.ItemName : string.Empty);
            string description = hasSelection ? GetItemDescription(item) : "selecciona un artículo";
            StorePanelLayout panelLayout = itemsPanel != null ? itemsPanel.GetComponent<StorePanelLayout>() : null;
            bool hasPremiumBadge = panelLayout != null
                && panelLayout.SetPremium(
                    hasSelection && _selectedIsPremium,
                    _selectedPremiumMultiplier,
                    _selectedPremiumQuantity,
                    _selectedDemandBand == RegionalDemandBand.Urgent);
            // Text fallback when no badge was shown. "0.##" keeps up to two decimals, so x1.5 with
            // 4 units reads "Prima regional x1.5 · 4 uds. a este precio", and x2 prints as "x2".
            if (hasSelection && _selectedIsPremium && !hasPremiumBadge)
            {
                string allotment = string.Format(
                    "Prima regional x{0} · {1} uds. a este precio",
                    _selectedPremiumMultiplier.ToString("0.##", CultureInfo.InvariantCulture),
                    _selectedPremiumQuantity);
                description = string.IsNullOrWhiteSpace(description) ? allotment : $"{description}\n{allotment}";
            }
            // The scroll is reset only when the text is about to change, so re-rendering the same
            // selection keeps the reader's position.
            if (selectedItemDescriptionText != null && selectedItemDescriptionText.text != description)
            {
                ScrollRect descriptionScrollRect = selectedItemDescriptionText.GetComponentInParent<ScrollRect>();
                if (descriptionScrollRect != null)
                {
                    // A new description starts scrolled to the top.
                    descriptionScrollRect.verticalNormalizedPosition = 1f;
                }
            }
            // During a budget session the session describes the selection.
            if (_budget != null)
            {
                description = hasSelection
                    ? _budget.Describe(_selectedItemData, _selectedUnitPrice)
                    : "Selecciona un artículo para ver cuánto quedaría del anticipo.";
                if (_budgetChecklistText != null)
                {
                    _budgetChecklistText.text = _budget.Checklist ?? string.Empty;
                }
            }
            SetText(selectedItemDescriptionText, description);
            SetText(selectedItemPriceText, hasSelection ? FormatPrice(GetTotalSelectedPrice()) : string.Empty);
            SetText(selectedItemQuantityText, hasSelection ? FormatNumber(_selectedQuantity) : string.Empty);

            // The icon is disabled whenever there is no sprite, because a Unity Image with a null
            // sprite draws a solid rectangle.
            if (selectedItemIcon != null)
            {
                selectedItemIcon.sprite = hasSelection ? item.Icon : null;
                selectedItemIcon.enabled = selectedItemIcon.sprite != null;
            }

            // Confirm needs a selection and a positive quantity and maximum, plus needs room below
            // the maximum, and minus needs a quantity above 1.
            bool canConfirm = hasSelection && _selectedMaxQuantity > 0 && _selectedQuantity > 0;
            SetButtonInteractable(confirmButton, confirmInteractable, canConfirm);
            SetButtonInteractable(plusButton, plusInteractable, canConfirm && _selectedQuantity < _selectedMaxQuantity);
            SetButtonInteractable(minusButton, minusInteractable, hasSelection && _selectedQuantity > 1);
        }

        /// <summary>
        /// Deselects every card and resets the selection fields to their defaults, then redraws the
        /// pane. With no item selected, confirm, plus and minus are all disabled.
        /// </summary>
        private void ClearSelection()
        {
            for (int i = 0; i < _spawnedCards.Count; i++)
            {
                if (_spawnedCards[i] != null)
                {
                    _spawnedCards[i].SetSelected(false);
                }
            }

            _selectedItemData = null;
            _selectedUnitPrice = 0;
            _selectedQuantity = 1;
            _selectedMaxQuantity = 1;
            _selectedIsPremium = false;
            _selectedPremiumMultiplier = 1f;
            _selectedPremiumQuantity = 0;
            _selectedDemandBand = RegionalDemandBand.None;
            _selectedDemandBandCapacity = 0;
            _selectedRecoveryDays = 0;
            UpdateSelectionView();
        }

        /// <summary>
        /// The quantity badge appears only for quantities above 1. Refund alerts pass a null item
        /// and 0, which blanks the name, icon and quantity.
        /// </summary>
        private void ShowAlert(string message, StoreItemData itemData, int quantity)
        {
            SetActive(alertPanel, true);
            SetText(alertMessageText, message);

            InventoryItem item = itemData != null ? itemData.item : null;
            SetText(alertItemNameText, item != null ? item.ItemName : string.Empty);

            bool showQuantity = quantity > 1;
            SetText(alertItemQuantityText, showQuantity ? FormatNumber(quantity) : string.Empty);
            SetActive(alertItemQuantityBackground, showQuantity);

            if (alertItemIcon != null)
            {
                alertItemIcon.sprite = item != null ? item.Icon : null;
                alertItemIcon.enabled = alertItemIcon.sprite != null;
            }
        }

        private void CloseAlert()
        {
            PlayButtonClickSound();
            SetActive(alertPanel, false);
        }

        /// <summary>
        /// Destroys the cards and returns to the decision frame. During a budget session the
        /// session's prompt is restored when it has one.
        /// </summary>
        private void ReturnToDecisionFrame()
        {
            PlayButtonClickSound();
            ClearCards();
            ClearSelection();
            _storeType = StoreType.None;
            SetActive(alertPanel, false);
            SetActive(itemsPanel, false);
            SetActive(decisionFrame, true);
            SetText(decisionQuestionText, _budget?.DecisionPrompt ?? decisionPromptText);
        }

        /// <summary>
        /// The budget session ends first, with notification, so its swaps are undone before the
        /// panel hides. Movement input is reset before detection is re-enabled, so input held while
        /// the store was open does not carry over.
        /// </summary>
        private void Hide()
        {
            EndBudgetSession(notify: true);
            PlaySound(storeCloseSfx);

            if (inputManager != null)
            {
                inputManager.ResetMovementInputState();
                inputManager.InputDetectionActive = true;
            }

            ClearCards();
            ClearSelection();
            SetActive(storeGameObject, false);
            MinigameTutorialEvent.Trigger(MinigameTutorialType.HideInstructions);
            MMGameEvent.Trigger("StoreCloses");
        }

        /// <summary>
        /// An item is sellable only if it has an id, a name, a positive quantity and a positive
        /// base price, is not on the restricted list and is not an outfit. When the catalog
        /// restricts selling, the item must also have a catalog entry.
        /// </summary>
        private bool CanSellItem(InventoryItem item)
        {
            if (item == null || item.Quantity <= 0 || string.IsNullOrEmpty(item.ItemID) || string.IsNullOrEmpty(item.ItemName))
            {
                return false;
            }

            if (restrictedInventoryItems != null && restrictedInventoryItems.Contains(item.ItemID))
            {
                return false;
            }

            // Outfit items are never offered for sale.
            if (item is OutfitInventoryItem)
            {
                return false;
            }

            if (_currentStorageData != null && _currentStorageData.restrictSellingToCatalog && _currentStorageData.FindEntry(item) == null)
            {
                return false;
            }

            return item.PrizeInStore > 0;
        }

        /// <summary>
        /// Hides null entries and entries whose persistent stock is used up; entries without
        /// persistent stock report int.MaxValue and are never hidden here.
        /// </summary>
        private bool ShouldHideStoreItem(StoreItemData itemData)
        {
            return itemData == null || itemData.item == null || GetRemainingStock(itemData) <= 0;
        }

        /// <summary>
        /// Number shown on a buy card: the per-unit grant during a budget session, the per-purchase
        /// maximum for unlimited entries, and remaining stock otherwise.
        /// </summary>
        private int GetAvailableQuantityForCard(StoreItemData itemData)
        {
            if (itemData == null)
            {
                return 0;
            }

            if (_budget != null)
            {
                return itemData.EffectiveQuantityGrantedPerUnit;
            }

            if (!itemData.UsesPersistentStock)
            {
                return itemData.EffectiveMaxQuantityPerPurchase;
            }

            return GetRemainingStock(itemData);
        }

        /// <summary>
        /// Entries without persistent stock return int.MaxValue so they never lower a Min.
        /// Expansion items share one purchase key across all stores, while other items are keyed by
        /// the catalog's store id. Example: total stock 3 with 1 bought leaves 2, never below 0.
        /// </summary>
        private int GetRemainingStock(StoreItemData itemData)
        {
            if (itemData == null || itemData.item == null || !itemData.UsesPersistentStock)
            {
                return int.MaxValue;
            }

            int purchasedQuantity = StorePurchaseStateStore.GetPurchasedQuantity(
                itemData.item is InventoryExpansionItem
                    ? "InventoryExpansions"
                    : _currentStorageData != null ? _currentStorageData.PersistentStoreId : string.Empty,
                itemData.item.ItemID);

            if (purchasedQuantity <= 0
                && itemData.stockMode == StoreStockMode.OneTimePurchase
                && itemData.existingOwnershipCountsAsPurchase
                && PlayerOwnsItem(itemData))
            {
                // Existing ownership counts as the one-time purchase when the entry says so.
                purchasedQuantity = itemData.EffectiveTotalStock;
                // Reading stock can therefore write state: for an already-owned one-time entry the
                // full stock is recorded as bought, so later reads find it sold out without
                // checking ownership again.
                RecordPersistentPurchase(itemData, purchasedQuantity);
            }

            return Mathf.Max(0, itemData.EffectiveTotalStock - purchasedQuantity);
        }

        /// <summary>
        /// Ownership is checked in the item's own target inventory for the current player, which
        /// can differ from playerInventory.
        /// </summary>
        private bool PlayerOwnsItem(StoreItemData itemData)
        {
            Inventory targetInventory = itemData?.item != null
                ? itemData.item.TargetInventory(GetPlayerID())
                : null;

            return targetInventory != null
                && targetInventory.GetQuantity(itemData.item.ItemID) > 0;
        }

        /// <summary>
        /// During a budget session the limit is 1 until bought. Otherwise it is the smallest of the
        /// per-purchase cap, remaining stock and room in the target inventory. Example: cap 10,
        /// unlimited stock, room for 6 gives 6.
        /// </summary>
        private int GetPurchaseLimit(StoreItemData itemData)
        {
            if (itemData == null || itemData.item == null)
            {
                return 0;
            }

            if (_budget != null)
            {
                return BudgetPurchased(itemData) ? 0 : 1;
            }

            int perPurchaseLimit = itemData.EffectiveMaxQuantityPerPurchase;
            int remainingStock = GetRemainingStock(itemData);
            int spaceLimit = GetInventoryCapacityInPurchaseUnits(itemData);

            return Mathf.Min(perPurchaseLimit, remainingStock, spaceLimit);
        }

        /// <summary>
        /// Converts purchase units into picked-up items, never below 1.
        /// </summary>
        private int GetActualPurchaseQuantity(StoreItemData itemData, int selectedQuantity)
        {
            int quantityGrantedPerUnit = itemData != null ? itemData.EffectiveQuantityGrantedPerUnit : 1;
            return Mathf.Max(1, selectedQuantity * quantityGrantedPerUnit);
        }

        /// <summary>
        /// Room measured in purchase units. A forced slot allows a full stack when empty, the free
        /// room when it already holds the same stackable item, and 0 otherwise, including when the
        /// index is out of range. Other items use the inventory's stackable slot count. Integer
        /// division rounds down: room for 7 with 3 granted per unit gives 2.
        /// </summary>
        private int GetInventoryCapacityInPurchaseUnits(StoreItemData itemData)
        {
            // An expansion item fits only when its target inventory exists.
            if (itemData?.item is InventoryExpansionItem expansion)
            {
                return expansion.TargetInventory(GetPlayerID()) != null ? 1 : 0;
            }

            if (itemData == null || itemData.item == null)
            {
                return 0;
            }

            Inventory targetInventory = itemData.item.TargetInventory(GetPlayerID());
            if (targetInventory == null || targetInventory.Content == null)
            {
                return 0;
            }

            int potentialPickupQuantity;
            if (itemData.item.ForceSlotIndex)
            {
                int targetIndex = itemData.item.TargetIndex;
                if (targetIndex < 0 || targetIndex >= targetInventory.Content.Length)
                {
                    return 0;
                }

                InventoryItem clone = targetInventory.Content[targetIndex];
                if (InventoryItem.IsNull(clone))
                {
                    potentialPickupQuantity = itemData.item.MaximumStack;
                }
                else if (clone.ItemID == itemData.item.ItemID && clone.MaximumStack > 1)
                {
                    potentialPickupQuantity = Mathf.Max(0, clone.MaximumStack - clone.Quantity);
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                potentialPickupQuantity = targetInventory.NumberOfStackableSlots(itemData.item.ItemID, itemData.item.MaximumStack);
            }

            return potentialPickupQuantity / itemData.EffectiveQuantityGrantedPerUnit;
        }

        /// <summary>
        /// Only persistent-stock entries are recorded, and only while a catalog is set. Expansions
        /// use the shared key, matching GetRemainingStock.
        /// </summary>
        private void RecordPersistentPurchase(StoreItemData itemData, int purchasedQuantity)
        {
            if (itemData == null || itemData.item == null || !itemData.UsesPersistentStock || _currentStorageData == null)
            {
                return;
            }

            StorePurchaseStateStore.RecordPurchase(
                itemData.item is InventoryExpansionItem
                    ? "InventoryExpansions"
                    : _currentStorageData.PersistentStoreId,
                itemData.item.ItemID,
                purchasedQuantity);
        }

        /// <summary>
        /// A fixed catalog buy price is returned as is. Otherwise the item's base price goes
        /// through inflation.
        /// </summary>
        private int GetStorePrice(StoreItemData itemData)
        {
            if (itemData == null || itemData.item == null)
            {
                return 0;
            }

            if (_currentStorageData != null
                && _currentStorageData.TryGetFixedUnitPrice(itemData.item, true, out int fixedPrice))
            {
                return fixedPrice;
            }

            return GetStorePrice(itemData.item.PrizeInStore);
        }

        /// <summary>
        /// A negative base price is treated as 0. The inflation controller's price wins when it
        /// returns one, using the catalog's inflation profile and the last dawn day; otherwise the
        /// legacy formula is used.
        /// </summary>
        private int GetStorePrice(int basePrice)
        {
            int normalizedBasePrice = Mathf.Max(0, basePrice);
            if (Level3InflationController.TryGetPrice(
                    normalizedBasePrice,
                    _storeCurrency,
                    true,
                    _currentStorageData != null ? _currentStorageData.inflationProfile : null,
                    _currentDay,
                    out int projectedPrice))
            {
                return projectedPrice;
            }

            return GetLegacyStorePrice(normalizedBasePrice);
        }

        private RegionalMarketProfileSO GetRegionalMarketProfile()
        {
            return _currentStorageData != null ? _currentStorageData.regionalMarketProfile : null;
        }

        private int GetCommoditySellBasePrice(InventoryItem item)
        {
            RegionalMarketProfileSO profile = GetRegionalMarketProfile();
            return CommodityMarketStateStore.GetSpotUnitPrice(
                item,
                profile != null ? profile.TradeGoodsCatalog : null);
        }

        private bool TryGetRegionalSellOffer(InventoryItem item, out RegionalPremiumOffer offer)
        {
            return RegionalMarketPriceService.TryGetPremiumOffer(GetRegionalMarketProfile(), item, out offer);
        }

        /// <summary>
        /// The legacy price scales the base by the day and the catalog's money multiplier. With no
        /// catalog, or an orc multiplier of 0, the scaled value is returned unchanged. Otherwise it
        /// is divided by the orc multiplier and then multiplied by the item multiplier, in that
        /// order.
        /// </summary>
        private int GetLegacyStorePrice(int basePrice)
        {
            int day = Level3InflationController.GetCurrentDayOrFallback(_currentDay);
            int scaledPrice = Level3InflationPriceCalculator.GetLegacyPrice(
                basePrice,
                day,
                MoneyType.Common,
                true,
                _currentStorageData != null ? _currentStorageData.moneyScalizerMultiplier : 0f,
                1,
                1,
                InflationRoundingMode.Floor,
                InflationRoundingMode.Ceil);
            if (_currentStorageData == null || _currentStorageData.orcItemPrizeMultiplier == 0)
            {
                return scaledPrice;
            }

            return scaledPrice / _currentStorageData.orcItemPrizeMultiplier * _currentStorageData.itemScalizationMultiplier;
        }

        /// <summary>
        /// A negative unit price counts as 0 and the quantity as at least 1, so a cleared selection
        /// totals 0.
        /// </summary>
        private int GetTotalSelectedPrice()
        {
            return Mathf.Max(0, _selectedUnitPrice) * Mathf.Max(1, _selectedQuantity);
        }

        /// <summary>
        /// During a budget session the session balance is used, whatever the store currency.
        /// Without a money handler the balance is 0.
        /// </summary>
        private int GetCurrentWalletBalance()
        {
            if (_budget != null)
            {
                return _budget.Balance;
            }

            if (moneyHandler == null)
            {
                return 0;
            }

            if (_storeCurrency == MoneyType.Orc)
            {
                return moneyHandler.OrcCoinsQuantity;
            }

            return moneyHandler.CoinsQuantity;
        }

        /// <summary>
        /// Zero or negative amounts are ignored, and the debit goes to the currency that matches
        /// the store; AddMoney below follows the same rules for credits.
        /// </summary>
        private void TakeMoney(int amount)
        {
            if (moneyHandler == null || amount <= 0)
            {
                return;
            }

            if (_storeCurrency == MoneyType.Orc)
            {
                moneyHandler.LessOrcMoney(amount, ItemSourceType.Store);
                return;
            }

            moneyHandler.LessMoney(amount, ItemSourceType.Store);
        }

        private void AddMoney(int amount)
        {
            if (moneyHandler == null || amount <= 0)
            {
                return;
            }

            if (_storeCurrency == MoneyType.Orc)
            {
                moneyHandler.AddOrcMoney(amount, ItemSourceType.Store);
                return;
            }

            moneyHandler.AddMoney(amount, ItemSourceType.Store);
        }

        /// <summary>
        /// Reuses the scene's item picker to deliver the items, then puts back its own quantities
        /// in a finally block, even if picking throws. Success means the target inventory grew by
        /// at least the requested amount. Example: 2 before, 5 requested, 7 after returns true; 6
        /// after returns false. Expansion items apply themselves without the picker.
        /// </summary>
        private bool PickStoreItem(StoreItemData itemData, int quantity)
        {
            // Expansion items bypass the picker and apply themselves directly.
            if (itemData?.item is InventoryExpansionItem expansion)
            {
                return expansion.Apply(GetPlayerID());
            }

            if (itemPicker == null || itemData == null || itemData.item == null)
            {
                return false;
            }

            Inventory targetInventory = itemData.item.TargetInventory(GetPlayerID());
            if (targetInventory == null)
            {
                return false;
            }

            int quantityBeforeStorePurchase = targetInventory.GetQuantity(itemData.item.ItemID);

            // The picker's own quantities are restored after the purchase.
            int originalQuantity = itemPicker.Quantity;
            int originalRemainingQuantity = itemPicker.RemainingQuantity;
            try
            {
                itemPicker.Item = itemData.item;
                itemPicker.Quantity = quantity;
                itemPicker.Initialization();
                itemPicker.Pick();
            }
            finally
            {
                itemPicker.Quantity = originalQuantity;
                itemPicker.RemainingQuantity = originalRemainingQuantity;
            }

            int quantityAfterStorePurchase = targetInventory.GetQuantity(itemData.item.ItemID);
            return quantityAfterStorePurchase - quantityBeforeStorePurchase >= quantity;
        }

        /// <summary>
        /// Raises a content-changed event for playerInventory carrying the signed delta, with the
        /// store as source.
        /// </summary>
        private void TriggerInventoryDelta(InventoryItem item, int quantity)
        {
            if (item == null || playerInventory == null)
            {
                return;
            }

            MMInventoryEvent.Trigger(
                MMInventoryEventType.ContentChanged,
                null,
                playerInventory.name,
                item,
                quantity,
                0,
                playerInventory.PlayerID,
                ItemSourceType.Store);
        }

        /// <summary>
        /// Uses the first registered player of the level manager, falling back to "Player1" when
        /// none is available.
        /// </summary>
        private string GetPlayerID()
        {
            if (LevelManager.Instance != null && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0 && LevelManager.Instance.Players[0] != null)
            {
                return LevelManager.Instance.Players[0].PlayerID;
            }

            return "Player1";
        }

        /// <summary>
        /// The outfit state's saver is initialized for the current login before unlocking, so the
        /// unlock is stored under that user.
        /// </summary>
        private void UnlockOutfitIfNeeded(InventoryItem item)
        {
            OutfitInventoryItem outfitItem = item as OutfitInventoryItem;
            if (outfitItem == null || outfitState == null || string.IsNullOrEmpty(outfitItem.OutfitId))
            {
                return;
            }

            outfitState.InitializeSaver(ManagerLogin.UserEmail);
            outfitState.Unlock(outfitItem.OutfitId);
        }

        private void PlayPurchaseFeedback()
        {
            PlaySound(purchaseSuccessSfx != null ? purchaseSuccessSfx : purchaseSfx);

            if (purchaseFeedback != null)
            {
                purchaseFeedback.PlayFeedbacks();
            }
        }

        /// <summary>
        /// During a budget session the session balance, caption and checklist are written directly,
        /// not swapped. The next Show's refresh replaces the counter with the real balance. Without
        /// a money handler both counters read 0.
        /// </summary>
        private void RefreshWalletText()
        {
            if (_budget != null)
            {
                // A budget session shows its balance on the common counter.
                SetText(commonMoneyText, FormatNumber(_budget.Balance));
                if (_budgetCaptionText != null)
                {
                    _budgetCaptionText.text = _budget.BalanceCaption ?? string.Empty;
                }
                if (_budgetChecklistText != null)
                {
                    _budgetChecklistText.text = _budget.Checklist ?? string.Empty;
                }
                RefreshCurrencyPresentation();
                return;
            }

            if (moneyHandler == null)
            {
                SetText(commonMoneyText, FormatNumber(0));
                SetText(orcMoneyText, FormatNumber(0));
                RefreshCurrencyPresentation();
                return;
            }

            SetText(commonMoneyText, FormatNumber(moneyHandler.CoinsQuantity));
            SetText(orcMoneyText, FormatNumber(moneyHandler.OrcCoinsQuantity));
            RefreshCurrencyPresentation();
        }

        /// <summary>
        /// The panel layout's currency follows the store currency alone. Counters, logos and
        /// slogans follow the scene-gated orc flag. Named logos are toggled anywhere under the
        /// store root, inactive ones included.
        /// </summary>
        private void RefreshCurrencyPresentation()
        {
            bool showOrcPresentation = ShouldUseOrcStorePresentation();

            if (itemsPanel != null)
            {
                itemsPanel.GetComponent<StorePanelLayout>()?.SetCurrency(_storeCurrency == MoneyType.Orc);
            }

            SetActive(commonMoneyCounterRoot, !showOrcPresentation);
            SetActive(orcMoneyCounterRoot, showOrcPresentation);

            SetActive(commonStoreLogoRoot, !showOrcPresentation);
            SetActive(orcStoreLogoRoot, showOrcPresentation);

            SetActive(commonSloganText != null ? commonSloganText.gameObject : null, !showOrcPresentation);
            SetActive(orcSloganText != null ? orcSloganText.gameObject : null, showOrcPresentation);

            SetNamedChildrenActive(storeGameObject != null ? storeGameObject.transform : null, !showOrcPresentation, "DiomerStoreLogo", "DiomerLogo");
            SetNamedChildrenActive(storeGameObject != null ? storeGameObject.transform : null, showOrcPresentation, "OrcStoreLogo", "OrcLogo");
        }

        private bool ShouldUseOrcStorePresentation()
        {
            return _storeCurrency == MoneyType.Orc && IsLevel3Scene();
        }

        /// <summary>
        /// Uses this object's scene name, or the active scene when that scene is not valid. An
        /// empty token treats every scene as matching.
        /// </summary>
        private bool IsLevel3Scene()
        {
            if (!restrictOrcCounterToLevel3Scene)
            {
                return true;
            }

            string sceneName = gameObject.scene.IsValid()
                ? gameObject.scene.name
                : SceneManager.GetActiveScene().name;

            return string.IsNullOrEmpty(level3SceneNameToken) || sceneName.Contains(level3SceneNameToken);
        }

        /// <summary>
        /// Picks a random slogan different from the last one. Example: with 3 slogans and last
        /// index 1, the roll repeats until it lands on 0 or 2. A single slogan is always index 0.
        /// An empty or missing list leaves the text untouched.
        /// </summary>
        private void RotateSlogan()
        {
            TMP_Text activeSloganText = GetActiveSloganText();
            List<string> activeSlogans = GetActiveSlogans();
            if (activeSloganText == null || activeSlogans == null || activeSlogans.Count == 0)
            {
                return;
            }

            int count = activeSlogans.Count;
            int index = 0;

            if (count > 1)
            {
                do
                {
                    index = UnityEngine.Random.Range(0, count);
                } while (index == _lastSloganIndex);
            }

            activeSloganText.text = activeSlogans[index];
            _lastSloganIndex = index;
        }

        private TMP_Text GetActiveSloganText()
        {
            if (ShouldUseOrcStorePresentation() && orcSloganText != null)
            {
                return orcSloganText;
            }

            // Falls back to sloganText when no common slogan text is assigned.
            return commonSloganText != null ? commonSloganText : sloganText;
        }

        private List<string> GetActiveSlogans()
        {
            if (ShouldUseOrcStorePresentation() && orcSloganData != null && orcSloganData.slogans != null && orcSloganData.slogans.Count > 0)
            {
                return orcSloganData.slogans;
            }

            if (sloganData != null)
            {
                return sloganData.slogans;
            }

            return null;
        }

        /// <summary>
        /// Prefers the full description, then the short one, then the item name.
        /// </summary>
        private string GetItemDescription(InventoryItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                return item.Description;
            }

            if (string.IsNullOrWhiteSpace(item.ShortDescription))
            {
                return item.ItemName;
            }

            return item.ShortDescription;
        }

        /// <summary>
        /// Clones are deactivated before Destroy because Destroy takes effect only at the end of
        /// the frame. Inactive children are left out of the layout rebuild that PopulateItems runs
        /// in the same frame.
        /// </summary>
        private void ClearCards()
        {
            for (int i = 0; i < _spawnedCards.Count; i++)
            {
                StoreItemCardV2 card = _spawnedCards[i];
                if (card == null)
                {
                    continue;
                }

                card.Clicked -= HandleCardClicked;
                card.gameObject.SetActive(false);
                Destroy(card.gameObject);
            }

            _spawnedCards.Clear();
        }

        private void PlayButtonClickSound()
        {
            PlaySound(buttonClickSfx);
        }

        /// <summary>
        /// PlayOneShot lets clips overlap on the same source. A null clip or no source plays
        /// nothing.
        /// </summary>
        private void PlaySound(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            AudioSource source = soundEffectsAudioSource != null ? soundEffectsAudioSource : purchaseAudioSource;
            if (source != null)
            {
                source.PlayOneShot(clip);
            }
        }

        private void EnsureStorageDataInitialized()
        {
            if (_currentStorageData == null)
            {
                SetStorageData(storageSettings);
            }
        }

        /// <summary>
        /// Binds every Button, and binds each interactable only where its Button is missing. A
        /// second call does nothing until UnregisterListeners clears the flag.
        /// </summary>
        private void RegisterListeners()
        {
            if (_listenersRegistered)
            {
                return;
            }

            AddButtonListener(buyModeButton, HandleBuyModeClicked);
            AddButtonListener(sellModeButton, HandleSellModeClicked);
            AddButtonListener(closeButton, HandleCloseButtonClicked);
            AddButtonListener(closeItemsButton, HandleCloseItemsButtonClicked);
            AddButtonListener(closeAlertButton, CloseAlert);
            AddButtonListener(confirmButton, ConfirmSelectedItem);
            AddButtonListener(plusButton, HandlePlusClicked);
            AddButtonListener(minusButton, HandleMinusClicked);

            AddInteractableListener(buyModeInteractable, buyModeButton, HandleBuyModeClicked);
            AddInteractableListener(sellModeInteractable, sellModeButton, HandleSellModeClicked);
            AddInteractableListener(closeInteractable, closeButton, HandleCloseClicked);
            AddInteractableListener(closeItemsInteractable, closeItemsButton, HandleCloseItemsClicked);
            AddInteractableListener(closeAlertInteractable, closeAlertButton, HandleCloseAlertClicked);
            AddInteractableListener(confirmInteractable, confirmButton, HandleConfirmClicked);
            AddInteractableListener(plusInteractable, plusButton, HandlePlusClicked);
            AddInteractableListener(minusInteractable, minusButton, HandleMinusClicked);

            _listenersRegistered = true;
        }

        private void UnregisterListeners()
        {
            if (!_listenersRegistered)
            {
                return;
            }

            RemoveButtonListener(buyModeButton, HandleBuyModeClicked);
            RemoveButtonListener(sellModeButton, HandleSellModeClicked);
            RemoveButtonListener(closeButton, HandleCloseButtonClicked);
            RemoveButtonListener(closeItemsButton, HandleCloseItemsButtonClicked);
            RemoveButtonListener(closeAlertButton, CloseAlert);
            RemoveButtonListener(confirmButton, ConfirmSelectedItem);
            RemoveButtonListener(plusButton, HandlePlusClicked);
            RemoveButtonListener(minusButton, HandleMinusClicked);

            RemoveInteractableListener(buyModeInteractable, HandleBuyModeClicked);
            RemoveInteractableListener(sellModeInteractable, HandleSellModeClicked);
            RemoveInteractableListener(closeInteractable, HandleCloseClicked);
            RemoveInteractableListener(closeItemsInteractable, HandleCloseItemsClicked);
            RemoveInteractableListener(closeAlertInteractable, HandleCloseAlertClicked);
            RemoveInteractableListener(confirmInteractable, HandleConfirmClicked);
            RemoveInteractableListener(plusInteractable, HandlePlusClicked);
            RemoveInteractableListener(minusInteractable, HandleMinusClicked);

            _listenersRegistered = false;
        }

        /// <summary>
        /// Rebinds against the current references, so buttons resolved during this Show get their
        /// handlers.
        /// </summary>
        private void RefreshListeners()
        {
            UnregisterListeners();
            RegisterListeners();
        }

        private void HandleBuyModeClicked()
        {
            PlayButtonClickSound();
            SetMode(StoreType.Buy);
        }

        /// <summary>
        /// Each interactable overload adapts the sender-based signature to the parameterless
        /// handler it wraps.
        /// </summary>
        private void HandleBuyModeClicked(BaseElementInteractable sender)
        {
            HandleBuyModeClicked();
        }

        /// <summary>
        /// During a budget session this button requests a refund instead of entering sell mode; the
        /// session's message is shown whatever the outcome.
        /// </summary>
        private void HandleSellModeClicked()
        {
            PlayButtonClickSound();
            if (_budget != null)
            {
                // During a budget session this button asks the session for a refund.
                if (!_budget.TryRefund(out string message))
                {
                    PlaySound(notEnoughMoneySfx);
                }
                ShowAlert(message, null, 0);
                RefreshWalletText();
                return;
            }
            SetMode(StoreType.Sell);
        }

        private void HandleSellModeClicked(BaseElementInteractable sender)
        {
            HandleSellModeClicked();
        }

        private void HandleCloseButtonClicked()
        {
            Hide();
        }

        private void HandleCloseItemsButtonClicked()
        {
            ReturnToDecisionFrame();
        }

        private void HandleCloseClicked(BaseElementInteractable sender)
        {
            Hide();
        }

        private void HandleCloseItemsClicked(BaseElementInteractable sender)
        {
            ReturnToDecisionFrame();
        }

        private void HandleCloseAlertClicked(BaseElementInteractable sender)
        {
            CloseAlert();
        }

        private void HandleConfirmClicked(BaseElementInteractable sender)
        {
            ConfirmSelectedItem();
        }

        private void HandlePlusClicked()
        {
            PlayButtonClickSound();
            AdjustQuantity(1);
        }

        private void HandlePlusClicked(BaseElementInteractable sender)
        {
            HandlePlusClicked();
        }

        private void HandleMinusClicked()
        {
            PlayButtonClickSound();
            AdjustQuantity(-1);
        }

        private void HandleMinusClicked(BaseElementInteractable sender)
        {
            HandleMinusClicked();
        }

        /// <summary>
        /// Fills only the fields that are still null, looking under the store root, which is found
        /// by name among loaded scene objects when unassigned. Without a root it stops and leaves
        /// everything as it was. Later lookups reuse fields resolved earlier in the method, so the
        /// order matters.
        /// </summary>
        private void ResolveMissingReferences()
        {
            Transform root = storeGameObject != null
                ? storeGameObject.transform
                : FindLoadedTransform("Store Panel_V2");

            if (root == null)
            {
                root = FindLoadedTransform("StoreCanvas");
            }
            if (root == null)
            {
                return;
            }

            storeGameObject = storeGameObject != null ? storeGameObject : root.gameObject;
            decisionFrame = decisionFrame != null ? decisionFrame : FindChild(root, "StoreDecisionFrame")?.gameObject;
            itemsPanel = itemsPanel != null ? itemsPanel : FindChild(root, "Buy/Sell_ItemsPanel")?.gameObject;
            alertPanel = alertPanel != null ? alertPanel : FindChild(root, "StoreAlertPanel")?.gameObject;
            commonMoneyCounterRoot = commonMoneyCounterRoot != null ? commonMoneyCounterRoot : FindChild(root, "CommonMoneyCounter")?.gameObject;
            orcMoneyCounterRoot = orcMoneyCounterRoot != null ? orcMoneyCounterRoot : FindChild(root, "OrcMoneyCounter")?.gameObject;
            commonStoreLogoRoot = commonStoreLogoRoot != null ? commonStoreLogoRoot : FindChild(root, "DiomerStoreLogo")?.gameObject;
            orcStoreLogoRoot = orcStoreLogoRoot != null ? orcStoreLogoRoot : FindChild(root, "OrcStoreLogo")?.gameObject;
            // A second name is tried for the orc logo when the first one is not found.
            orcStoreLogoRoot = orcStoreLogoRoot != null ? orcStoreLogoRoot : FindChild(root, "OrcLogo")?.gameObject;
            itemsContainer = itemsContainer != null ? itemsContainer : FindChild(root, "StoreItemInventory_Grid");
            if (itemsContainer != null)
            {
                // Cards are parented to the scroll view's content, which replaces a container
                // found deeper in the hierarchy, so the new cards scroll.
                _itemsScrollRect = itemsContainer.GetComponentInParent<ScrollRect>(true);
                if (_itemsScrollRect != null && _itemsScrollRect.content != null)
                {
                    itemsContainer = _itemsScrollRect.content;
                }
            }
            itemCardTemplate = itemCardTemplate != null ? itemCardTemplate : ResolveItemCardTemplate(root);

            buyModeButton = buyModeButton != null ? buyModeButton : FindButton(decisionFrame, "Open\"Buy\"Store_Button", "OpenBuyStore_Button", "Buy Button");
            sellModeButton = sellModeButton != null ? sellModeButton : FindButton(decisionFrame, "Open\"Sell\"Store_Button", "OpenSellStore_Button", "Sell Button");
            closeButton = closeButton != null ? closeButton : FindButton(decisionFrame, "CloseButton", "Exit Button");
            // The close button is looked up in the decision frame first, then anywhere under the
            // root.
            closeButton = closeButton != null ? closeButton : FindButton(root.gameObject, "CloseButton", "Exit Button");
            closeItemsButton = closeItemsButton != null ? closeItemsButton : FindButton(itemsPanel, "CloseButton", "Exit Button");
            closeAlertButton = closeAlertButton != null ? closeAlertButton : FindButton(alertPanel, "CloseButton", "Exit Button");
            confirmButton = confirmButton != null ? confirmButton : FindButton(itemsPanel, "Buy/Sell_Button");
            plusButton = plusButton != null ? plusButton : FindButton(itemsPanel, "PlusButton");
            minusButton = minusButton != null ? minusButton : FindButton(itemsPanel, "MinusButton");

            buyModeInteractable = buyModeInteractable != null ? buyModeInteractable : FindInteractable(decisionFrame, "Open\"Buy\"Store_Button", "OpenBuyStore_Button", "Buy Button");
            sellModeInteractable = sellModeInteractable != null ? sellModeInteractable : FindInteractable(decisionFrame, "Open\"Sell\"Store_Button", "OpenSellStore_Button", "Sell Button");
            closeInteractable = closeInteractable != null ? closeInteractable : FindInteractable(decisionFrame, "CloseButton", "Exit Button");
            closeInteractable = closeInteractable != null ? closeInteractable : FindInteractable(root.gameObject, "CloseButton", "Exit Button");
            closeItemsInteractable = closeItemsInteractable != null ? closeItemsInteractable : FindInteractable(itemsPanel, "CloseButton", "Exit Button");
            closeAlertInteractable = closeAlertInteractable != null ? closeAlertInteractable : FindInteractable(alertPanel, "CloseButton", "Exit Button");
            confirmInteractable = confirmInteractable != null ? confirmInteractable : FindInteractable(itemsPanel, "Buy/Sell_Button");
            plusInteractable = plusInteractable != null ? plusInteractable : FindInteractable(itemsPanel, "PlusButton");
            minusInteractable = minusInteractable != null ? minusInteractable : FindInteractable(itemsPanel, "MinusButton");
            forgeButton = forgeButton != null ? forgeButton : FindInteractable(root.gameObject, "ForgeButton");

            Transform infoPanel = FindChild(itemsPanel != null ? itemsPanel.transform : null, "ItemInfoPanel");
            Transform promptContainer = FindChild(itemsPanel != null ? itemsPanel.transform : null, "StorePromptContainer");
            decisionQuestionText = decisionQuestionText != null ? decisionQuestionText : FindTMPText(decisionFrame, "TMP_Question", "TMP_StorePrompt");
            storePromptText = storePromptText != null ? storePromptText : FindTMPText(promptContainer != null ? promptContainer.gameObject : null, "TMP_StorePrompt");
            commonSloganText = commonSloganText != null ? commonSloganText : FindTMPText(FindChild(root, "DiomerLogo")?.gameObject, "sloganText");
            // The orc slogan text is taken only from a logo object that actually contains a
            // "sloganText" child, trying both logo names.
            orcSloganText = orcSloganText != null ? orcSloganText : FindTMPText(FindChildWithDescendant(root, "OrcStoreLogo", "sloganText")?.gameObject, "sloganText");
            orcSloganText = orcSloganText != null ? orcSloganText : FindTMPText(FindChildWithDescendant(root, "OrcLogo", "sloganText")?.gameObject, "sloganText");
            sloganText = sloganText != null ? sloganText : commonSloganText;
            selectedItemNameText = selectedItemNameText != null ? selectedItemNameText : FindTMPText(infoPanel != null ? infoPanel.gameObject : null, "ItemName_Text (TMP)");
            selectedItemDescriptionText = selectedItemDescriptionText != null ? selectedItemDescriptionText : FindTMPText(infoPanel != null ? infoPanel.gameObject : null, "ItemDescription_Text");
            selectedItemPriceText = selectedItemPriceText != null ? selectedItemPriceText : FindTMPText(infoPanel != null ? infoPanel.gameObject : null, "ItemPrice_Value");
            selectedItemQuantityText = selectedItemQuantityText != null ? selectedItemQuantityText : FindTMPText(infoPanel != null ? infoPanel.gameObject : null, "ItemQuantity_Value");
            commonMoneyText = commonMoneyText != null ? commonMoneyText : FindTMPText(commonMoneyCounterRoot, "CommonMoneyCounter");
            orcMoneyText = orcMoneyText != null ? orcMoneyText : FindTMPText(orcMoneyCounterRoot, "OrcMoneyCounter");
            confirmButtonText = confirmButtonText != null ? confirmButtonText : FindTMPText(confirmButton != null ? confirmButton.gameObject : null, "Text (TMP)");
            alertMessageText = alertMessageText != null ? alertMessageText : FindTMPText(alertPanel, "AlertMessage", "StoreAlertInfo");
            alertItemNameText = alertItemNameText != null ? alertItemNameText : FindTMPText(alertPanel, "ItemName", "Text (TMP)");
            alertItemQuantityText = alertItemQuantityText != null ? alertItemQuantityText : FindTMPText(alertPanel, "ItemQuantity_Value");
            alertItemQuantityBackground = alertItemQuantityBackground != null
                ? alertItemQuantityBackground
                : FindChild(alertPanel != null ? alertPanel.transform : null, "ItemQuantity_BG")?.gameObject;

            selectedItemIcon = selectedItemIcon != null ? selectedItemIcon : FindImage(infoPanel != null ? infoPanel.gameObject : null, "ItemIcon");
            alertItemIcon = alertItemIcon != null ? alertItemIcon : FindImage(alertPanel, "ItemIcon");

            // Scene-wide handlers are the first matching component in any loaded scene, inactive
            // ones included.
            moneyHandler = moneyHandler != null ? moneyHandler : FindLoadedComponent<MoneyHandler>();
            inputManager = inputManager != null ? inputManager : FindLoadedComponent<MoreMountains.TopDownEngine.InputManager>();
            questAlert = questAlert != null ? questAlert : FindLoadedComponent<UI_Quests>();

            // The effects source falls back to this object's AudioSource, then to the purchase
            // source.
            soundEffectsAudioSource = soundEffectsAudioSource != null ? soundEffectsAudioSource : GetComponent<AudioSource>();
            soundEffectsAudioSource = soundEffectsAudioSource != null ? soundEffectsAudioSource : purchaseAudioSource;

            StorePanelLayout.Ensure(itemsPanel);
        }

        /// <summary>
        /// Adds the card component to the template when it lacks one, and initializes it before
        /// first use as a template.
        /// </summary>
        private StoreItemCardV2 ResolveItemCardTemplate(Transform root)
        {
            Transform template = FindChild(root, "ItemCardTemplate");
            if (template == null)
            {
                return null;
            }

            StoreItemCardV2 card = template.GetComponent<StoreItemCardV2>();
            if (card == null)
            {
                card = template.gameObject.AddComponent<StoreItemCardV2>();
            }

            card.Initialize();
            return card;
        }

        private void RegisterLuaFunction()
        {
            if (string.IsNullOrWhiteSpace(luaFunctionName))
            {
                return;
            }

            Lua.RegisterFunction(luaFunctionName, this, SymbolExtensions.GetMethodInfo(() => ShowStore()));
        }

        private void UnregisterLuaFunction()
        {
            if (string.IsNullOrWhiteSpace(luaFunctionName))
            {
                return;
            }

            Lua.UnregisterFunction(luaFunctionName);
        }

        /// <summary>
        /// Only Dawn events update the day, so prices change once per in-game day.
        /// </summary>
        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            if (eventType.EventType == TimeOfDay.Dawn)
            {
                _currentDay = eventType.CurrentDay;
            }
        }

        private void ShowQuestMessage(string message, float duration)
        {
            if (questAlert != null)
            {
                questAlert.ShowQuestMessage(message, duration);
            }
        }

        /// <summary>
        /// Removing before adding keeps at most one copy of the handler on the button, even if
        /// registration runs again.
        /// </summary>
        private static void AddButtonListener(Button button, UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private static void RemoveButtonListener(Button button, UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveListener(action);
        }

        /// <summary>
        /// Skipped when a Button exists, so the interactable does not double-fire. Activates the
        /// interactable before subscribing.
        /// </summary>
        private static void AddInteractableListener(
            BaseElementInteractable interactable,
            Button preferredButton,
            BaseElementInteractable.ButtonClickedHandler action)
        {
            if (interactable == null || preferredButton != null)
            {
                return;
            }

            interactable.SetActive(true);
            interactable.OnButtonClicked += action;
        }

        /// <summary>
        /// Unsubscribes unconditionally, so it also covers interactables that were never subscribed
        /// because a Button existed.
        /// </summary>
        private static void RemoveInteractableListener(
            BaseElementInteractable interactable,
            BaseElementInteractable.ButtonClickedHandler action)
        {
            if (interactable == null)
            {
                return;
            }

            interactable.OnButtonClicked -= action;
        }

        private static void SetButtonInteractable(
            Button button,
            BaseElementInteractable interactable,
            bool active)
        {
            if (button != null)
            {
                button.interactable = active;
            }

            if (interactable != null)
            {
                interactable.SetActive(active);
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Every match under root is toggled, inactive objects included; the inner break only stops
        /// checking other names for the same transform.
        /// </summary>
        private static void SetNamedChildrenActive(Transform root, bool active, params string[] names)
        {
            if (root == null || names == null || names.Length == 0)
            {
                return;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                for (int j = 0; j < names.Length; j++)
                {
                    if (transforms[i].name == names[j])
                    {
                        SetActive(transforms[i].gameObject, active);
                        break;
                    }
                }
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value;
            }
        }

        /// <summary>
        /// For example, 1234 becomes "$1,234".
        /// </summary>
        private static string FormatPrice(int amount)
        {
            return "$" + FormatNumber(amount);
        }

        /// <summary>
        /// Invariant culture with "#,0" gives comma grouping and no decimals on every locale: 12345
        /// becomes "12,345" and 0 becomes "0".
        /// </summary>
        private static string FormatNumber(int amount)
        {
            return amount.ToString("#,0", CultureInfo.InvariantCulture);
        }

        private static Button FindButton(GameObject root, params string[] names)
        {
            return FindComponent<Button>(root, names);
        }

        private static BaseElementInteractable FindInteractable(GameObject root, params string[] names)
        {
            return FindComponent<BaseElementInteractable>(root, names);
        }

        private static Image FindImage(GameObject root, params string[] names)
        {
            return FindComponent<Image>(root, names);
        }

        private static TMP_Text FindTMPText(GameObject root, params string[] names)
        {
            return FindComponent<TMP_Text>(root, names);
        }

        /// <summary>
        /// Tries each name in order, returning the component on that child or on any of its
        /// descendants. If no name matches, the first T anywhere under root is returned, so a
        /// renamed child can resolve to a different component.
        /// </summary>
        private static T FindComponent<T>(GameObject root, params string[] names) where T : Component
        {
            if (root == null)
            {
                return null;
            }

            Transform rootTransform = root.transform;
            for (int i = 0; i < names.Length; i++)
            {
                Transform child = FindChild(rootTransform, names[i]);
                if (child == null)
                {
                    continue;
                }

                if (child.TryGetComponent(out T component))
                {
                    return component;
                }

                component = child.GetComponentInChildren<T>(true);
                if (component != null)
                {
                    return component;
                }
            }

            return root.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// Depth-first search that includes root itself and inactive descendants, returning the
        /// first exact name match.
        /// </summary>
        private static Transform FindChild(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == childName)
                {
                    return transforms[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Like FindChild, but skips matches that lack a descendant with the second name, which
        /// tells apart objects that share a name.
        /// </summary>
        private static Transform FindChildWithDescendant(Transform root, string childName, string descendantName)
        {
            if (root == null)
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == childName && FindChild(transforms[i], descendantName) != null)
                {
                    return transforms[i];
                }
            }

            return null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns assets and inactive objects; the scene checks keep
        /// only objects in loaded scenes.
        /// </summary>
        private static Transform FindLoadedTransform(string objectName)
        {
            return Resources.FindObjectsOfTypeAll<Transform>()
                .FirstOrDefault(transform => transform != null && transform.name == objectName && transform.gameObject.scene.IsValid() && transform.gameObject.scene.isLoaded);
        }

        private static T FindLoadedComponent<T>() where T : Component
        {
            return Resources.FindObjectsOfTypeAll<T>()
                .FirstOrDefault(component => component != null && component.gameObject.scene.IsValid() && component.gameObject.scene.isLoaded);
        }

        /// <summary>
        /// Immutable listing data for one card. The defaults describe a non-premium line, so only
        /// regional premium sell lines pass the remaining arguments.
        /// </summary>
        private readonly struct StoreLine
        {
            public StoreLine(
                StoreItemData itemData,
                int unitPrice,
                int availableQuantity,
                float premiumMultiplier = 1f,
                int premiumQuantity = 0,
                RegionalDemandBand demandBand = RegionalDemandBand.None,
                int demandBandCapacity = 0,
                int recoveryDays = 0)
            {
                ItemData = itemData;
                UnitPrice = unitPrice;
                AvailableQuantity = availableQuantity;
                PremiumMultiplier = premiumMultiplier;
                PremiumQuantity = premiumQuantity;
                DemandBand = demandBand;
                DemandBandCapacity = demandBandCapacity;
                RecoveryDays = recoveryDays;
            }

            public StoreItemData ItemData { get; }
            public int UnitPrice { get; }
            public int AvailableQuantity { get; }
            public float PremiumMultiplier { get; }
            public int PremiumQuantity { get; }
            public RegionalDemandBand DemandBand { get; }
            public int DemandBandCapacity { get; }
            public int RecoveryDays { get; }
        }
    }
}
