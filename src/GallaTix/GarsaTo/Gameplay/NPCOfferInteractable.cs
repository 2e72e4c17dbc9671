/*
 * Runs a proximity NPC offer. While the player's collider is in the trigger, a bouncing bubble and
 * a subtitle prompt are shown. Releasing interact, or tapping the prompt, opens a confirm/decline
 * panel, and its confirm callback runs the transaction that offerType selects: buying or selling
 * an item, buying an investment or a property, upgrading shoes, or paying for a repair. Each
 * frame, Update works out the consumed flag again from inventory, investment storage, property
 * ownership or the repair target, so purchases made elsewhere show up. Prices may change currency
 * and inflate by the day received at dawn through TimeOfDayEvent.
 */
using System;
using System.Globalization;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Contacts with this Collider2D drive OnTriggerEnter2D and OnTriggerExit2D. Those handlers are
    /// what set _playerInside, which gates every prompt, bubble and interaction below.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class NPCOfferInteractable : MonoBehaviour, MMEventListener<TimeOfDayEvent>
    {
        /// <summary>
        /// GameObject.Find uses this name only when no NPCOfferDecisionPanel is referenced and the
        /// panel has no static Instance. It must match the scene object's name exactly.
        /// </summary>
        private const string DecisionPanelObjectName = "DecisionPanel-NPC";
        private const string FirstRunningShoesTutorialId = "COMMON_FirstRunningShoes";
        /// <summary>
        /// Only the prompt shown switches to the mobile variant. The seen state is always recorded
        /// under FirstRunningShoesTutorialId, so both platforms share one seen flag.
        /// </summary>
        private const string FirstRunningShoesMobileTutorialId = "COMMON_FirstRunningShoes_MOBILE";
        private const string Level1InvestmentTutorialId = "LVL1_Investment";
        /// <summary>
        /// Compared ordinally against the active scene's name. Any other name makes
        /// TryTriggerLevel1InvestmentTutorial return without showing anything.
        /// </summary>
        private const string Level1SceneName = "GarsaTo_Dev_Level1";

        /// <summary>
        /// Selects the transaction that ApplyTransaction runs. Across many branches it also picks
        /// the title, the price source, the icon, the display name and the consumed-state rule.
        /// BuyScamInvestment behaves like BuyInvestment except for the completed prompt text.
        /// </summary>
        [Header("Offer")]
        [SerializeField] private NPCOfferType offerType = NPCOfferType.BuyItem;
        /// <summary>
        /// Read only by BuyItem and SellItem. The price is charged or paid once for the whole
        /// quantity. Values above 1 add an "Nx" prefix to titles and display names.
        /// </summary>
        [SerializeField] private int quantity = 1;

        /// <summary>
        /// When this is off, non-investment offers use Common money and ApplyOfferPricing only
        /// clamps the base price at zero. The currency, inflation and multiplier fields below take
        /// effect only when it is on. Investments take their currency from their InvestData
        /// whenever one resolves.
        /// </summary>
        [Header("Offer Currency Override")]
        [SerializeField] private bool overrideOfferCurrency;
        [SerializeField] private MoneyType offerCurrency = MoneyType.Common;
        [SerializeField] private bool applyInflationToOfferPrice;
        [SerializeField] private InflationProfileSO inflationProfile;
        /// <summary>
        /// The three multipliers below reach only the legacy fallback in ApplyOfferPricing. That
        /// fallback is used when Level3InflationController.TryGetPrice reports no price.
        /// </summary>
        [SerializeField, Min(0f)] private float offerInflationMultiplier = 0.25f;
        [SerializeField, Min(1)] private int orcItemPrizeMultiplier = 2;
        [SerializeField, Min(1)] private int itemScalizationMultiplier = 100;
        /// <summary>
        /// Composite format strings whose {0} receives the N0-formatted amount. A blank format
        /// falls back to showing the bare number.
        /// </summary>
        [SerializeField] private string commonCurrencyFormat = "${0}";
        [SerializeField] private string orcCurrencyFormat = "{0} Orc";
        [SerializeField] private Sprite orcCurrencyIcon;

        [Header("Item Offer (Buy / Sell)")]
        [SerializeField] private InventoryItem item;
        /// <summary>
        /// Base price for BuyItem and SellItem. It is also the default in GetBaseEffectivePrice for
        /// any type that has no branch of its own.
        /// </summary>
        [SerializeField] private int price;
        [SerializeField, TextArea] private string buyItemNotEnoughMoneyMessage = "No tienes dinero suficiente para comprar {0}. Necesitas ${1}.";

        [Header("Shoe Upgrade Offer")]
        [SerializeField] private ShoeInventory requiredShoes;
        [SerializeField] private ShoeInventory upgradedShoes;
        /// <summary>
        /// When enabled, an UpgradeShoes offer to a player who owns neither shoe sells
        /// requiredShoes instead of refusing. ShouldSellMissingStarterShoes holds the full set of
        /// conditions.
        /// </summary>
        [SerializeField] private bool sellMissingStarterShoes = true;
        /// <summary>
        /// A value of zero or less makes GetMissingStarterShoesPrice fall back to
        /// requiredShoes.PrizeInStore, clamped at zero.
        /// </summary>
        [SerializeField] private int missingStarterShoesPrice = 100;
        [SerializeField, TextArea] private string missingStarterShoesDecisionTitle = "Comprar zapatos?";
        [SerializeField] private int shoeUpgradePrice;
        [SerializeField, TextArea] private string shoeUpgradeMissingItemMessage = "Necesitas {0} para mejorar tus zapatos.";
        [SerializeField, TextArea] private string shoeUpgradeNotEnoughMoneyMessage = "No tienes dinero suficiente para mejorar {0}. Necesitas ${1}.";
        [SerializeField, TextArea] private string shoeUpgradeAlreadyOwnedMessage = "Ya tienes {0}.";

        [Header("Investment Offer")]
        [SerializeField] private InvestmentItem investmentItem;
        [SerializeField] private NPCInvestSO investmentNPC;
        [Tooltip("Legacy fallback. Used only when the investment item/storage data cannot be resolved.")]
        [SerializeField] private int investmentPrice;
        /// <summary>
        /// ResolveInvestmentsStorage writes the found object back into this field, so the scene
        /// search runs again only while the field is empty or refers to a destroyed object.
        /// </summary>
        [Tooltip("Optional. If left empty the script finds an InvestmentsStorage in the scene.")]
        [SerializeField] private InvestmentsStorage investmentsStorage;
        [SerializeField, TextArea] private string investmentNotEnoughMoneyMessage = "No tienes dinero suficiente para invertir en {0}. Necesitas ${1}.";
        [SerializeField] private bool showInvestmentYieldOnOffer = true;
        [SerializeField] private string investmentYieldMessage = "Rendimiento esperado: ${0}/día";
        [SerializeField] private bool triggerLevel1InvestmentTutorialOnFirstEnter = true;
        /// <summary>
        /// Owned-state prompts for BuyScamInvestment. The collapsed text is used when the
        /// InvestData reports ScamCollapsed, otherwise the purchased text. A story phase
        /// ownedPrompt takes precedence over both.
        /// </summary>
        [SerializeField, TextArea] private string scamInvestmentPurchasedPromptMessage = "Todo va segun lo previsto. Vuelve luego y veras que empieza a moverse.";
        [SerializeField, TextArea] private string scamInvestmentCollapsedPromptMessage = "Hubo un pequeno problema externo. Los papeles siguen en orden, solo necesitamos mas tiempo.";

        [Header("Property Offer")]
        [SerializeField] private FarmUpgradeManager propertyManager;
        /// <summary>
        /// Passed as-is to the manager for the cost, CanPurchase and PurchaseProperty. Without a
        /// manager, GetPropertyCost clamps it at zero, so the default -1 gives a cost of 0 in
        /// Common.
        /// </summary>
        [Tooltip("Optional override. Use -1 to use the acquisition cost on the property settings.")]
        [SerializeField] private int propertyPriceOverride = -1;
        [SerializeField] private bool showPropertyBaseYieldOnOffer = true;
        [SerializeField] private string propertyBaseYieldMessage = "Rendimiento base: ${0}/día";
        [SerializeField, TextArea] private string propertyPurchaseNotEnoughMoneyMessage = "No tienes dinero suficiente para comprar {0}. Necesitas ${1}.";
        [SerializeField, TextArea] private string propertyAlreadyOwnedMessage = "Ya compraste {0}.";
        /// <summary>
        /// Deactivation also runs OnDisable, which clears the proximity flags and stops the
        /// TimeOfDayEvent listening.
        /// </summary>
        [Tooltip("If true, this offer GameObject is deactivated after a successful property purchase when One Shot is enabled.")]
        [SerializeField] private bool deactivateSelfOnPropertyPurchase = true;
        /// <summary>
        /// CompletePropertyPurchaseSuccessFlow performs these activations. It also runs from
        /// RefreshConsumedStateFromProperty whenever a one-shot offer finds the property already
        /// owned, so the same scene objects switch even when ownership did not come through this
        /// panel.
        /// </summary>
        [Tooltip("Optional scene object to enable after the property purchase success alert closes, usually the FarmInvestInteractable for this property.")]
        [SerializeField] private GameObject propertyObjectToActivateOnPurchase;
        [Tooltip("Optional extra scene objects to enable after the property purchase success alert closes.")]
        [SerializeField] private GameObject[] additionalPropertyObjectsToActivateOnPurchase = Array.Empty<GameObject>();
        [Tooltip("Optional scene objects to disable after the property purchase success alert closes.")]
        [SerializeField] private GameObject[] propertyObjectsToDeactivateOnPurchase = Array.Empty<GameObject>();
        [SerializeField] private AudioSource propertyPurchaseAudioSource;
        [SerializeField] private AudioClip propertyPurchaseSfx;
        [Header("Property Purchase Feedback")]
        [FormerlySerializedAs("propertyPurchaseConfirmationDuration")]
        [SerializeField] private float propertyPurchaseSuccessAlertDuration = 3f;
        [SerializeField, TextArea] private string propertyPurchaseSuccessMessage = "Acabas de comprar";
        [Header("Property Decision Panel")]
        [SerializeField] private PropertyPurchaseDecisionPanel propertyDecisionPanelPrefab;

        [Header("Repair Offer")]
        [SerializeField] private NPCRepairOfferTarget repairTarget;
        [SerializeField] private int repairPrice;
        /// <summary>
        /// GetOfferName uses this for repair offers. A blank value falls back to this GameObject's
        /// name.
        /// </summary>
        [SerializeField] private string repairDisplayName = "el muelle";
        /// <summary>
        /// If the text contains {0}, the repair name is formatted into it, and the panel receives
        /// an empty item name so that the name is not shown twice.
        /// </summary>
        [SerializeField, TextArea] private string repairSuccessMessage = "Acabas de reparar";
        [SerializeField, TextArea] private string repairNotEnoughMoneyMessage = "No tienes dinero suficiente para reparar {0}. Necesitas ${1}.";
        [SerializeField, TextArea] private string repairAlreadyCompletedMessage = "{0} ya está reparado.";

        [Header("Dialogue Prompt (Proximity)")]
        [SerializeField] private string speakerName;
        [SerializeField] private Sprite speakerPortrait;
        [SerializeField, TextArea] private string promptMessage = "Presiona X para ver la oferta";
        /// <summary>
        /// Only the first two entries are read, and blank entries are skipped. For example ["",
        /// "B", "C"] gives a two-step sequence: the main prompt, then "B".
        /// </summary>
        [Tooltip("BuyInvestment only. Optional follow-up prompts shown after the main prompt before the offer opens. Max 2, for 3 prompts total.")]
        [SerializeField, TextArea] private string[] investmentFollowUpPromptMessages = Array.Empty<string>();
        [SerializeField, TextArea] private string completedPromptMessage = "Ya completaste esta oferta.";

        [Header("Investment Story Upgrade Dialogue")]
        [SerializeField, TextArea] private string[] upgradedInvestmentFollowUpPromptMessages = Array.Empty<string>();
        [SerializeField, TextArea] private string upgradedInvestmentPromptMessage;
        [SerializeField, TextArea] private string upgradedInvestmentCompletedPromptMessage;

        [Header("Decision Panel")]
        [SerializeField] private NPCOfferDecisionPanel decisionPanel;
        [SerializeField, TextArea] private string decisionTitle;
        [SerializeField] private float decisionSuccessAlertDuration = 3f;

        [Header("Bubble (Optional)")]
        [SerializeField] private SpriteRenderer bubbleSprite;
        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Behavior")]
        [SerializeField] private bool oneShot = true;
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        /// <summary>
        /// Set by OnTriggerEnter2D and cleared by OnTriggerExit2D and OnDisable. Almost every
        /// display and input path checks it.
        /// </summary>
        private bool _playerInside;
        /// <summary>
        /// Set only when ConversationRuntimeGuard accepted a subtitle from this component.
        /// HidePrompt asks the guard to hide only while it is true.
        /// </summary>
        private bool _isShowingPrompt;
        /// <summary>
        /// Set once a release has been acted on. Update then ignores interact input until
        /// IsInteractHeld reports false, so one press cannot advance twice.
        /// </summary>
        private bool _waitingForInteractRelease;
        /// <summary>
        /// Set by a decline, or by the shoe tutorial popup, while the player is inside. It keeps
        /// the bubble and prompt hidden until the next trigger enter clears it.
        /// </summary>
        private bool _suppressPromptUntilTriggerReenter;
        /// <summary>
        /// When true, ShowPrompt uses the completed text and Update no longer opens the panel. For
        /// investments it is recomputed every frame; the other types only ever set it true, apart
        /// from the oneShot-false assignments.
        /// </summary>
        private bool _consumed;
        /// <summary>
        /// 0 shows the main prompt, and 1 and 2 show the first and second non-blank follow-ups. It
        /// is reset on exit, decline, disable, consumption and when the panel opens.
        /// </summary>
        private int _investmentPromptIndex;
        private Vector3 _bubbleInitialPos;
        private Collider2D _playerCollider;
        private PropertyPurchaseDecisionPanel _propertyDecisionPanel;
        /// <summary>
        /// Lets CompleteNPCOfferSuccessFlow tell a starter-shoe purchase apart from the upgrade
        /// itself, so buying the starter shoes leaves the upgrade offer open.
        /// </summary>
        private bool _lastShoeTransactionBoughtMissingStarterShoes;
        /// <summary>
        /// Set during a transaction and acted on only after the success alert ends, so the tutorial
        /// does not cover the alert.
        /// </summary>
        private bool _showFirstRunningShoesTutorialAfterSuccess;
        /// <summary>
        /// The panel reads this through GetLastFailureAlertMessage after OnConfirm returns false.
        /// OnConfirm clears it first, so text from an earlier attempt is not shown again.
        /// </summary>
        private string _lastFailureAlertMessage;
        /// <summary>
        /// Stays 0 until the first dawn TimeOfDayEvent arrives while the object is enabled. It
        /// feeds inflation pricing and the conversion of Orc property yields.
        /// </summary>
        private int _currentDay;
        /// <summary>
        /// Static, so every instance shares it: once one offer shows the level-1 investment
        /// tutorial, no other instance shows it while the static value lives.
        /// </summary>
        private static bool _level1InvestmentTutorialTriggeredThisSession;
        /// <summary>
        /// A static cache of every InvestmentItem loaded from the Resources "Items" folder. It is
        /// filled on first need and reused by all instances.
        /// </summary>
        private static InvestmentItem[] _investmentItemCandidatesCache;

        /// <summary>
        /// Records the bubble's resting local position before hiding it. ShowBubble and HideBubble
        /// both reset to this value, so tween offsets never build up.
        /// </summary>
        private void Awake()
        {
            if (bubbleSprite != null)
            {
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Paired with the unsubscribe in OnDisable, so _currentDay only changes while this object
        /// is active.
        /// </summary>
        private void OnEnable()
        {
            this.MMEventStartListening<TimeOfDayEvent>();
        }

        private void Update()
        {
            // Runs first so that every branch below sees consumption caused by purchases made
            // elsewhere, such as inventory changes, storage state, ownership or a repair.
            RefreshConsumedStateFromInventory();

            // After a decline or a tutorial popup, everything stays hidden until the player leaves
            // and re-enters the trigger.
            if (_playerInside && _suppressPromptUntilTriggerReenter)
            {
                HidePrompt();
                HideBubble();
                return;
            }

            // A consumed offer still shows the bubble with its completed prompt but never reaches
            // the interact handling below.
            if (_consumed)
            {
                if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
                {
                    ShowBubble();
                    ShowPrompt();
                }
                return;
            }

            // While a panel is open the proximity UI stays hidden. Because the bubble is inactive,
            // the next check re-shows the bubble and prompt once the panel closes.
            if (IsAnyDecisionOpen())
            {
                HidePrompt();
                HideBubble();
                return;
            }

            // Bubble and interaction only appear when the offer is still available.
            if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
            {
                ShowBubble();
                ShowPrompt();
            }

            // Until the key is seen as not held, later frames return here, which stops one
            // physical press from counting as several releases.
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld())
                {
                    _waitingForInteractRelease = false;
                }

                return;
            }

            // A release first steps through the investment prompt sequence, and the panel opens
            // only from the last prompt. With two non-blank follow-ups: release 1 shows follow-up
            // one, release 2 shows follow-up two, release 3 opens the panel.
            if (_playerInside && WasInteractReleased())
            {
                _waitingForInteractRelease = true;

                if (TryAdvanceInvestmentPrompt())
                {
                    ShowPrompt();
                    return;
                }

                ResetInvestmentPromptSequence();
                HidePrompt();
                HideBubble();
                OpenDecisionPanel();
            }
        }

        /// <summary>
        /// Entering is the only place that lifts the decline suppression. It stores the collider
        /// that ResolvePlayerObject later uses to apply shoes, and attempts the level-1 tutorial
        /// whether or not the offer is consumed.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerInside = true;
            _suppressPromptUntilTriggerReenter = false;
            _playerCollider = collision;
            RefreshConsumedStateFromInventory();
            TryTriggerLevel1InvestmentTutorial();

            if (_consumed)
            {
                ShowBubble();
                ShowPrompt();
                return;
            }

            // With a panel open nothing is shown here. Update re-shows the bubble and prompt after
            // the panel closes.
            if (IsAnyDecisionOpen())
            {
                return;
            }

            ShowBubble();
            ShowPrompt();
        }

        /// <summary>
        /// _playerCollider is cleared only when the leaving collider is the one stored on entry.
        /// </summary>
        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerInside = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            ResetInvestmentPromptSequence();
            if (_playerCollider == collision)
            {
                _playerCollider = null;
            }
            HideBubble();
            HidePrompt();
        }

        /// <summary>
        /// _consumed and the static tutorial flag are kept, so a re-enabled offer keeps its
        /// completed state.
        /// </summary>
        private void OnDisable()
        {
            this.MMEventStopListening<TimeOfDayEvent>();
            _playerInside = false;
            _isShowingPrompt = false;
            _waitingForInteractRelease = false;
            _suppressPromptUntilTriggerReenter = false;
            ResetInvestmentPromptSequence();
            _playerCollider = null;
        }

        /// <summary>
        /// Accepts a collider tagged Player, or any collider whose attached Rigidbody2D sits on a
        /// GameObject tagged Player. This covers child colliders of the player body.
        /// </summary>
        private bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null)
            {
                return false;
            }

            if (collision.CompareTag("Player"))
            {
                return true;
            }

            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }

        /// <summary>
        /// Shows the tutorial at most once. The static flag covers this session and
        /// TutorialPanelSeenState covers earlier ones, and both are set before the show event is
        /// raised. Only investment offers from the starter NPCs in the level-1 scene qualify.
        /// </summary>
        private void TryTriggerLevel1InvestmentTutorial()
        {
            if (!triggerLevel1InvestmentTutorialOnFirstEnter)
            {
                return;
            }

            if (_level1InvestmentTutorialTriggeredThisSession)
            {
                return;
            }

            if (TutorialPanelSeenState.HasSeen(Level1InvestmentTutorialId))
            {
                return;
            }

            if (!IsInvestmentOffer())
            {
                return;
            }

            if (!IsLevel1Scene() || !IsLevel1StarterInvestmentNpc())
            {
                return;
            }

            _level1InvestmentTutorialTriggeredThisSession = true;
            TutorialPanelSeenState.MarkSeen(Level1InvestmentTutorialId);
            TutorialPanelEvent.Show(Level1InvestmentTutorialId);
        }

        private bool IsLevel1Scene()
        {
            return string.Equals(SceneManager.GetActiveScene().name, Level1SceneName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes the NPC name from investmentNPC, or from the investment item's data when that is
        /// missing or empty. The name is compared case-insensitively against three fixed names.
        /// </summary>
        private bool IsLevel1StarterInvestmentNpc()
        {
            string npcName = investmentNPC != null ? investmentNPC.npcName : null;

            if (string.IsNullOrEmpty(npcName) && investmentItem != null && investmentItem.investData != null && investmentItem.investData.npc != null)
            {
                npcName = investmentItem.investData.npc.npcName;
            }

            return string.Equals(npcName, "Luma", StringComparison.OrdinalIgnoreCase)
                || string.Equals(npcName, "Sisa", StringComparison.OrdinalIgnoreCase)
                || string.Equals(npcName, "Tano", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Property offers use their own panel. Every other type uses the shared NPC panel, where
        /// investments get a dedicated layout. That layout receives bare N0 numbers plus an Orc
        /// flag, while other types get a currency-formatted price string.
        /// </summary>
        private void OpenDecisionPanel()
        {
            if (offerType == NPCOfferType.BuyProperty)
            {
                OpenPropertyDecisionPanel();
                return;
            }

            if (decisionPanel == null)
            {
                decisionPanel = ResolveNPCOfferDecisionPanel();

                if (decisionPanel == null)
                {
                    Debug.LogWarning($"{name}: No NPCOfferDecisionPanel referenced and no {DecisionPanelObjectName} found in the scene.");
                    return;
                }
            }

            string title = BuildDecisionTitle();
            string message = FormatCurrency(GetEffectivePrice());
            // The requirement icon and name are filled only for BuyItem, SellItem, investments and
            // UpgradeShoes. Repair offers show neither.
            bool shouldShowRequirementIcon = ShouldShowItemRequirement();
            Sprite itemIcon = shouldShowRequirementIcon ? GetOfferIcon() : null;
            string itemName = shouldShowRequirementIcon ? BuildOfferDisplayName() : string.Empty;
            string successAlertItemName = BuildSuccessAlertItemName();

            // The last two callbacks let the panel finish the success flow after its alert, and
            // fetch the failure text after a refused confirm.
            if (IsInvestmentOffer())
            {
                decisionPanel.ShowInvestment(
                    title,
                    GetOfferName(),
                    GetOfferIcon(),
                    FormatPanelAmount(GetEffectivePrice()),
                    BuildExpectedYieldValueText(),
                    IsOrcDenominatedOffer(),
                    OnConfirm,
                    OnDecline,
                    BuildSuccessAlertMessage(),
                    successAlertItemName,
                    decisionSuccessAlertDuration,
                    CompleteNPCOfferSuccessFlow,
                    GetLastFailureAlertMessage);
                return;
            }

            decisionPanel.Show(
                title,
                message,
                itemIcon,
                itemName,
                OnConfirm,
                OnDecline,
                BuildSuccessAlertMessage(),
                successAlertItemName,
                decisionSuccessAlertDuration,
                CompleteNPCOfferSuccessFlow,
                GetLastFailureAlertMessage,
                costIconOverride: GetCostIconOverride());
        }

        /// <summary>
        /// True when the offer's transaction currency is Orc, or when a resolved InvestData is held
        /// in Orc. The investment panel uses it to choose its currency display.
        /// </summary>
        private bool IsOrcDenominatedOffer()
        {
            if (GetTransactionCurrency() == MoneyType.Orc)
            {
                return true;
            }

            InvestData data = ResolveInvestmentData();
            return data != null && data.moneyInventory == MoneyType.Orc;
        }

        /// <summary>
        /// Returns an empty string when no InvestData resolves. Otherwise it returns
        /// GetOfferReturnEstimate as a bare N0 number, without the yield template.
        /// </summary>
        private string BuildExpectedYieldValueText()
        {
            var data = ResolveInvestmentData();
            if (data == null)
            {
                return string.Empty;
            }

            return FormatPanelAmount(data.GetOfferReturnEstimate());
        }

        /// <summary>
        /// Negative values show as zero, and the invariant culture gives comma grouping: 12345
        /// becomes "12,345" and -5 becomes "0".
        /// </summary>
        private static string FormatPanelAmount(int value)
        {
            return Mathf.Max(0, value).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lookup order is the serialized reference, then the panel's static Instance, then a scene
        /// object named DecisionPanelObjectName. Returns null if all of these fail.
        /// </summary>
        private NPCOfferDecisionPanel ResolveNPCOfferDecisionPanel()
        {
            if (decisionPanel != null)
            {
                return decisionPanel;
            }

            if (NPCOfferDecisionPanel.Instance != null)
            {
                return NPCOfferDecisionPanel.Instance;
            }

            GameObject panelObject = GameObject.Find(DecisionPanelObjectName);
            if (panelObject != null && panelObject.TryGetComponent(out NPCOfferDecisionPanel panel))
            {
                return panel;
            }

            return null;
        }

        /// <summary>
        /// Orc costs are shown as a bare N0 amount, and other currencies through
        /// PropertyCostCalculator.Format. The panel also receives the cost currency and the payout
        /// currency, which is Common when there is no manager or settings.
        /// </summary>
        private void OpenPropertyDecisionPanel()
        {
            var panel = ResolvePropertyDecisionPanel();
            if (panel == null)
            {
                Debug.LogWarning($"{name}: No PropertyPurchaseDecisionPanel referenced and no prefab assigned.");
                return;
            }

            string title = string.IsNullOrEmpty(decisionTitle)
                ? BuildDefaultTitle()
                : decisionTitle;

            var cost = GetPropertyCost();
            string message = cost.currency == MoneyType.Orc
                ? cost.amount.ToString("N0", CultureInfo.InvariantCulture)
                : PropertyCostCalculator.Format(cost, true);
            string yieldText = BuildYieldDisplayText();
            string offerName = GetOfferName();

            panel.Show(
                title,
                message,
                yieldText,
                propertyPurchaseSuccessMessage,
                offerName,
                OnPropertyConfirm,
                OnDecline,
                propertyPurchaseSuccessAlertDuration,
                CompletePropertyPurchaseSuccessFlow,
                cost.currency,
                propertyManager != null && propertyManager.Settings != null ? propertyManager.Settings.payoutCurrency : MoneyType.Common);
        }

        private bool OnConfirm()
        {
            // Clearing first means a later success, or a failure that sets no message, leaves no
            // stale text for the panel to show.
            _lastFailureAlertMessage = null;
            return ApplyTransaction();
        }

        /// <summary>
        /// The panel calls this after its success alert ends. A starter-shoe purchase re-shows the
        /// still-open upgrade offer. Otherwise a one-shot offer becomes consumed and shows its
        /// completed prompt. A pending shoe tutorial runs last, hiding that prompt again.
        /// </summary>
        private void CompleteNPCOfferSuccessFlow()
        {
            if (_lastShoeTransactionBoughtMissingStarterShoes)
            {
                _lastShoeTransactionBoughtMissingStarterShoes = false;

                if (_playerInside)
                {
                    ShowBubble();
                    ShowPrompt();
                }
            }
            else if (oneShot)
            {
                ResetInvestmentPromptSequence();
                _consumed = true;

                if (_playerInside)
                {
                    ShowBubble();
                    ShowPrompt();
                }
            }
            ShowFirstRunningShoesTutorialIfPending();
        }

        /// <summary>
        /// Property failures are reported through ShowOfferMessage rather than through the
        /// failure-message callback, so this confirm only runs the transaction.
        /// </summary>
        private bool OnPropertyConfirm()
        {
            return ApplyTransaction();
        }

        /// <summary>
        /// Runs after the property success alert, and also from RefreshConsumedStateFromProperty
        /// when a one-shot offer finds the property owned while still unconsumed. Null entries in
        /// the object arrays are skipped.
        /// </summary>
        private void CompletePropertyPurchaseSuccessFlow()
        {
            if (propertyObjectToActivateOnPurchase != null)
            {
                propertyObjectToActivateOnPurchase.SetActive(true);
            }

            if (additionalPropertyObjectsToActivateOnPurchase != null)
            {
                for (int i = 0; i < additionalPropertyObjectsToActivateOnPurchase.Length; i++)
                {
                    if (additionalPropertyObjectsToActivateOnPurchase[i] != null)
                    {
                        additionalPropertyObjectsToActivateOnPurchase[i].SetActive(true);
                    }
                }
            }

            if (propertyObjectsToDeactivateOnPurchase != null)
            {
                for (int i = 0; i < propertyObjectsToDeactivateOnPurchase.Length; i++)
                {
                    if (propertyObjectsToDeactivateOnPurchase[i] != null)
                    {
                        propertyObjectsToDeactivateOnPurchase[i].SetActive(false);
                    }
                }
            }

            if (oneShot)
            {
                _consumed = true;

                // Returning right after deactivation skips the bubble and prompt, since a disabled
                // object shows neither.
                if (deactivateSelfOnPropertyPurchase)
                {
                    gameObject.SetActive(false);
                    return;
                }
                else if (_playerInside)
                {
                    ShowBubble();
                    ShowPrompt();
                }
            }
        }

        /// <summary>
        /// Suppression is set only while the player is inside, because the next trigger enter
        /// clears it anyway. The HUD is restored here because confirming follows a separate path.
        /// </summary>
        private void OnDecline()
        {
            ResetInvestmentPromptSequence();
            _suppressPromptUntilTriggerReenter = _playerInside;
            HideBubble();
            HidePrompt();
            RestoreHUDAfterDecline();
        }

        /// <summary>
        /// Sees only panels this instance holds references to. The NPC panel reference exists only
        /// after a first open, or when it is assigned in the inspector.
        /// </summary>
        private bool IsAnyDecisionOpen()
        {
            return (decisionPanel != null && decisionPanel.IsOpen) ||
                   (_propertyDecisionPanel != null && _propertyDecisionPanel.IsOpen);
        }

        private void RestoreHUDAfterDecline()
        {
            // Skipped while a dialogue conversation is active.
            if (MMSingleton<GUIManagerExtended>.HasInstance && !DialogueManager.isConversationActive)
            {
                MMSingleton<GUIManagerExtended>.Instance.RestoreHUDVisibility();
            }
        }

        /// <summary>
        /// Investments and properties have their own rules, and the other types stop once consumed.
        /// A Carriel item counts as done when the global unlock is set or the inventory holds one.
        /// Shoe offers count as done when an equal or better shoe is owned, and repairs when the
        /// target is repaired. Plain items have no rule.
        /// </summary>
        private void RefreshConsumedStateFromInventory()
        {
            if (!oneShot)
            {
                return;
            }

            if (IsInvestmentOffer())
            {
                RefreshConsumedStateFromInvestment();
                return;
            }

            if (offerType == NPCOfferType.BuyProperty)
            {
                RefreshConsumedStateFromProperty();
                return;
            }

            if (_consumed)
            {
                return;
            }

            if (item is CarrielInventoryItem)
            {
                Inventory carrielInventory = FindItemInventory(item);
                if (CarrielStateStore.IsUnlocked ||
                    (carrielInventory != null && carrielInventory.GetQuantity(item.ItemID) > 0))
                {
                    _consumed = true;
                    ResetInvestmentPromptSequence();
                }

                return;
            }

            if (IsShoeOffer())
            {
                var offerItem = GetShoeOfferCompletionItem();
                if (offerItem == null)
                {
                    return;
                }

                Inventory itemInventory = FindItemInventory(offerItem);
                if (itemInventory == null)
                {
                    return;
                }

                if (IsShoeOfferAlreadySatisfied(itemInventory))
                {
                    _consumed = true;
                    ResetInvestmentPromptSequence();
                }

                return;
            }

            RefreshConsumedStateFromRepairTarget();
        }

        /// <summary>
        /// Waiting while a panel is open lets the panel's own completion callback run the success
        /// flow after its alert. Without the wait, the flow would run as soon as PurchaseProperty
        /// set IsOwned, during the alert.
        /// </summary>
        private void RefreshConsumedStateFromProperty()
        {
            if (_consumed)
            {
                return;
            }

            if (propertyManager == null)
            {
                return;
            }

            if (!propertyManager.IsOwned)
            {
                return;
            }

            if (IsAnyDecisionOpen())
            {
                return;
            }

            CompletePropertyPurchaseSuccessFlow();
        }

        /// <summary>
        /// The only path that can turn _consumed back to false. Bought or Mortgaged counts as
        /// owned, and any other state, such as Sold, reopens the offer. With no InvestData the flag
        /// is left unchanged.
        /// </summary>
        private void RefreshConsumedStateFromInvestment()
        {
            InvestData investData = ResolveInvestmentData();
            if (investData == null)
            {
                return;
            }

            if (investData.InvestState == InvestStates.Bought || investData.InvestState == InvestStates.Mortgaged)
            {
                _consumed = true;
                ResetInvestmentPromptSequence();
            }
            else
            {
                _consumed = false;
            }
        }

        /// <summary>
        /// The return value tells the panel whether to show the success alert. Unknown types fail.
        /// </summary>
        private bool ApplyTransaction()
        {
            switch (offerType)
            {
                case NPCOfferType.BuyItem:
                    return TryBuyItem();
                case NPCOfferType.SellItem:
                    return TrySellItem();
                case NPCOfferType.BuyInvestment:
                case NPCOfferType.BuyScamInvestment:
                    return TryBuyInvestment();
                case NPCOfferType.BuyProperty:
                    return TryBuyProperty();
                case NPCOfferType.UpgradeShoes:
                    return TryUpgradeShoes();
                case NPCOfferType.Repair:
                    return TryRepair();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Order of checks: item, money handler and inventory, then an already-satisfied shoe, then
        /// money, then adding the item. Money is taken only after AddItem succeeds, so a refused
        /// add charges nothing.
        /// </summary>
        private bool TryBuyItem()
        {
            if (item == null)
            {
                return false;
            }

            if (MoneyHandler.instance == null)
            {
                return false;
            }

            Inventory inventory = FindItemInventory(item);
            if (inventory == null)
            {
                return false;
            }

            // Only shoe items can already be satisfied here. Owning a shoe of the same or higher
            // level refuses the sale and consumes a one-shot offer.
            if (IsShoeOfferAlreadySatisfied(inventory))
            {
                _consumed = oneShot;
                ShowOfferMessage(FormatMessage(shoeUpgradeAlreadyOwnedMessage, item.ItemName));
                return false;
            }

            int total = GetEffectivePrice();
            if (!HasEnoughOfferMoney(total))
            {
                SetFailureAlertMessage(FormatMessage(buyItemNotEnoughMoneyMessage, BuildOfferDisplayName(), GetPriceMessageArgument(total)));
                return false;
            }

            if (!inventory.AddItem(item, quantity))
            {
                return false;
            }

            TakeOfferMoney(total);
            // Carriel purchases also set the global unlock and commit the gameplay inventories
            // immediately, on top of the normal inventory add.
            if (item is CarrielInventoryItem)
            {
                CarrielStateStore.Unlock();
                LevelTransitionPersistenceRoutine.CommitGameplayInventories();
            }
            ApplyShoesIfNeeded(item);
            QueueFirstRunningShoesTutorial(item);
            return true;
        }

        /// <summary>
        /// Requires at least quantity units in the inventory. The effective price is paid once for
        /// the whole batch, so quantity 3 at price 10 pays 10, not 30.
        /// </summary>
        private bool TrySellItem()
        {
            if (item == null)
            {
                return false;
            }

            Inventory inventory = FindItemInventory(item);
            if (inventory == null)
            {
                return false;
            }

            int available = inventory.GetQuantity(item.ItemID);
            if (available < quantity)
            {
                return false;
            }

            if (!inventory.RemoveItemByID(item.ItemID, quantity))
            {
                return false;
            }

            AddOfferMoney(GetEffectivePrice());
            return true;
        }

        /// <summary>
        /// The InvestData is taken from the storage map, keyed by the resolved NPC's name. Free
        /// starter acquisitions skip both the money check and the charge.
        /// </summary>
        private bool TryBuyInvestment()
        {
            InvestmentItem resolvedItem = ResolveInvestmentItem();
            NPCInvestSO resolvedNpcAsset = ResolveInvestmentNPC(resolvedItem);

            if (resolvedNpcAsset == null)
            {
                Debug.LogWarning($"[NPCOffer] Investment purchase failed: missing investmentNPC. offer={name}", this);
                return false;
            }

            if (MoneyHandler.instance == null)
            {
                Debug.LogWarning($"[NPCOffer] Investment purchase failed: missing MoneyHandler. npc={resolvedNpcAsset.npcName} offer={name}", this);
                return false;
            }

            InvestmentsStorage storage = ResolveInvestmentsStorage();
            if (storage == null)
            {
                Debug.LogWarning($"[NPCOffer] Investment purchase failed: no InvestmentsStorage. npc={resolvedNpcAsset.npcName} offer={name}", this);
                return false;
            }

            if (!storage.InvestDataMap.TryGetValue(resolvedNpcAsset.npcName, out InvestData investData))
            {
                Debug.LogWarning(
                    $"[NPCOffer] Investment purchase failed: npc not in storage map npc={resolvedNpcAsset.npcName} storage={storage.name} instance={storage.GetInstanceID()} offer={name}",
                    this);
                return false;
            }

            bool isFreeStarterAcquisition = investData.IsFreeStarterAcquisition;
            // Used only in the log line below. The buy-back title is chosen separately by
            // IsSoldInvestmentOffer.
            bool isBuyBackOffer = investData.InvestState == InvestStates.Sold;
            int basePrice = GetInvestmentPrice(investData, resolvedItem);
            int total = basePrice;
            if (!isFreeStarterAcquisition && !HasEnoughOfferMoney(total))
            {
                Debug.Log($"[NPCOffer] Investment purchase blocked by money npc={resolvedNpcAsset.npcName} price={total} current={MoneyHandler.instance.CoinsQuantity} offer={name}", this);
                SetFailureAlertMessage(FormatMessage(investmentNotEnoughMoneyMessage, GetOfferName(), GetPriceMessageArgument(total)));
                return false;
            }

            if (investData.InvestState == InvestStates.Bought || investData.InvestState == InvestStates.Mortgaged)
            {
                Debug.Log($"[NPCOffer] Investment already owned npc={resolvedNpcAsset.npcName} state={investData.InvestState} storage={storage.name} instance={storage.GetInstanceID()} offer={name}", this);
                return false;
            }

            if (!isFreeStarterAcquisition)
            {
                TakeOfferMoney(total);
            }
            // The full price is recorded even when a free starter acquisition charged nothing.
            // Storage then marks the NPC as Bought, which the per-frame consumed check picks up.
            investData.RecordAcquisition(total);
            storage.SetInvestmentState(resolvedNpcAsset, InvestStates.Bought, 0);

            // Force an immediate save so the investment state survives scene transitions.
            MMGameEvent.Trigger("Save");

            Debug.Log($"[NPCOffer] Bought investment npc={resolvedNpcAsset.npcName} price={total} basePrice={basePrice} buyback={isBuyBackOffer} freeStarter={isFreeStarterAcquisition} currentInvestments={storage.DisplayCurrentInvestments().Count} storage={storage.name} instance={storage.GetInstanceID()} offer={name}", this);
            return true;
        }

        /// <summary>
        /// Affordability and the purchase itself are left to the property manager, using
        /// propertyPriceOverride. The cost computed here only shapes the refusal message. The sound
        /// plays only when PurchaseProperty reports success.
        /// </summary>
        private bool TryBuyProperty()
        {
            if (propertyManager == null)
            {
                return false;
            }

            if (propertyManager.IsOwned)
            {
                ShowOfferMessage(FormatMessage(propertyAlreadyOwnedMessage, GetOfferName()));
                return false;
            }

            if (MoneyHandler.instance == null)
            {
                return false;
            }

            var cost = GetPropertyCost();
            if (!propertyManager.CanPurchase(propertyPriceOverride))
            {
                ShowOfferMessage(BuildPropertyPurchaseNotEnoughMoneyMessage(cost));
                return false;
            }

            bool purchased = propertyManager.PurchaseProperty(propertyPriceOverride);
            if (purchased)
            {
                PlayPropertyPurchaseFeedback();
            }

            return purchased;
        }

        /// <summary>
        /// Steps: refuse if the upgrade is already owned; when the required shoe is missing, sell
        /// it if that is allowed and refuse otherwise; check money; swap the shoes; charge. The
        /// flag is reset first so an earlier starter purchase cannot leak into this result.
        /// </summary>
        private bool TryUpgradeShoes()
        {
            _lastShoeTransactionBoughtMissingStarterShoes = false;

            if (requiredShoes == null || upgradedShoes == null)
            {
                Debug.LogWarning($"[NPCOffer] Shoe upgrade failed: missing required or upgraded shoe item. offer={name}", this);
                return false;
            }

            if (MoneyHandler.instance == null)
            {
                return false;
            }

            Inventory inventory = FindItemInventory(upgradedShoes);
            if (inventory == null)
            {
                return false;
            }

            int playerUpgradedQuantity = inventory.GetQuantity(upgradedShoes.ItemID);
            if (playerUpgradedQuantity > 0)
            {
                ShowOfferMessage(FormatMessage(shoeUpgradeAlreadyOwnedMessage, upgradedShoes.ItemName));
                return false;
            }

            if (inventory.GetQuantity(requiredShoes.ItemID) < 1)
            {
                if (ShouldSellMissingStarterShoes(inventory))
                {
                    return TryBuyMissingStarterShoes(inventory);
                }

                ShowOfferMessage(FormatMessage(shoeUpgradeMissingItemMessage, requiredShoes.ItemName));
                return false;
            }

            int total = GetEffectivePrice();
            if (!HasEnoughOfferMoney(total))
            {
                ShowOfferMessage(FormatMessage(shoeUpgradeNotEnoughMoneyMessage, upgradedShoes.ItemName, GetPriceMessageArgument(total)));
                return false;
            }

            // The required pair is removed before the upgrade is added. If adding fails, the pair
            // is put back and nothing is charged.
            if (!inventory.RemoveItemByID(requiredShoes.ItemID, 1))
            {
                return false;
            }

            if (!inventory.AddItem(upgradedShoes, 1))
            {
                inventory.AddItem(requiredShoes, 1);
                return false;
            }

            TakeOfferMoney(total);
            ApplyShoesIfNeeded(upgradedShoes);
            return true;
        }

        /// <summary>
        /// A target that is already repaired, or whose Repair() fails, consumes a one-shot offer
        /// without charging. Money is taken only after Repair() succeeds.
        /// </summary>
        private bool TryRepair()
        {
            if (repairTarget == null)
            {
                Debug.LogWarning($"[NPCOffer] Repair failed: missing repair target. offer={name}", this);
                return false;
            }

            if (repairTarget.IsRepaired)
            {
                _consumed = oneShot;
                ShowOfferMessage(FormatMessage(repairAlreadyCompletedMessage, GetOfferName()));
                return false;
            }

            int total = GetEffectivePrice();
            if (!HasEnoughOfferMoney(total))
            {
                SetFailureAlertMessage(FormatMessage(repairNotEnoughMoneyMessage, GetOfferName(), GetPriceMessageArgument(total)));
                return false;
            }

            if (!repairTarget.Repair())
            {
                _consumed = oneShot;
                return false;
            }

            TakeOfferMoney(total);
            return true;
        }

        /// <summary>
        /// The price goes through GetEffectiveMissingStarterShoesPrice, so the same currency and
        /// inflation rules as the other offers apply. Money is taken only after AddItem succeeds.
        /// </summary>
        private bool TryBuyMissingStarterShoes(Inventory inventory)
        {
            if (inventory == null)
            {
                return false;
            }

            if (requiredShoes == null || MoneyHandler.instance == null)
            {
                return false;
            }

            int total = GetEffectiveMissingStarterShoesPrice();
            if (!HasEnoughOfferMoney(total))
            {
                ShowOfferMessage(FormatMessage(shoeUpgradeNotEnoughMoneyMessage, requiredShoes.ItemName, GetPriceMessageArgument(total)));
                return false;
            }

            if (!inventory.AddItem(requiredShoes, 1))
            {
                return false;
            }

            TakeOfferMoney(total);
            ApplyShoesIfNeeded(requiredShoes);
            QueueFirstRunningShoesTutorial(requiredShoes);
            _lastShoeTransactionBoughtMissingStarterShoes = true;
            return true;
        }

        /// <summary>
        /// Queues only shoes of level 1 whose tutorial has not been seen. The actual display
        /// happens later, from CompleteNPCOfferSuccessFlow.
        /// </summary>
        private void QueueFirstRunningShoesTutorial(InventoryItem purchasedItem)
        {
            ShoeInventory shoes = purchasedItem as ShoeInventory;
            if (shoes == null || shoes.shoeLevel != 1 || TutorialPanelSeenState.HasSeen(FirstRunningShoesTutorialId))
            {
                return;
            }

            _showFirstRunningShoesTutorialAfterSuccess = true;
        }

        /// <summary>
        /// Checks the seen state again because it may have been set between the purchase and the
        /// end of the alert. The prompt is hidden and suppressed so that the tutorial panel is not
        /// overlaid by it.
        /// </summary>
        private void ShowFirstRunningShoesTutorialIfPending()
        {
            if (!_showFirstRunningShoesTutorialAfterSuccess)
            {
                return;
            }

            _showFirstRunningShoesTutorialAfterSuccess = false;
            if (TutorialPanelSeenState.HasSeen(FirstRunningShoesTutorialId))
            {
                return;
            }

            TutorialPanelSeenState.MarkSeen(FirstRunningShoesTutorialId);
            HidePrompt();
            HideBubble();
            _suppressPromptUntilTriggerReenter = _playerInside;
            TutorialPanelEvent.Show(
                Application.isMobilePlatform ? FirstRunningShoesMobileTutorialId : FirstRunningShoesTutorialId);
        }

        /// <summary>
        /// With required level 1, upgrade level 2 and neither pair owned, this returns true. Owning
        /// either pair, a required level of 0, or an upgrade level not above the required one each
        /// return false.
        /// </summary>
        private bool ShouldSellMissingStarterShoes(Inventory inventory)
        {
            return offerType == NPCOfferType.UpgradeShoes &&
                   sellMissingStarterShoes &&
                   requiredShoes != null &&
                   requiredShoes.shoeLevel > 0 &&
                   upgradedShoes != null &&
                   upgradedShoes.shoeLevel > requiredShoes.shoeLevel &&
                   inventory != null &&
                   inventory.GetQuantity(requiredShoes.ItemID) < 1 &&
                   inventory.GetQuantity(upgradedShoes.ItemID) < 1;
        }

        /// <summary>
        /// True for any ShoeInventory item, or for any UpgradeShoes offer whatever the item field
        /// holds.
        /// </summary>
        private bool IsShoeOffer()
        {
            return item is ShoeInventory || offerType == NPCOfferType.UpgradeShoes;
        }

        /// <summary>
        /// For upgrades the offer is done once the upgraded shoe is owned. requiredShoes is used
        /// only when no upgraded shoe is set.
        /// </summary>
        private InventoryItem GetShoeOfferCompletionItem()
        {
            if (offerType == NPCOfferType.UpgradeShoes)
            {
                return upgradedShoes != null ? upgradedShoes : requiredShoes;
            }

            return item;
        }

        /// <summary>
        /// Compares the best shoe level in the inventory with the offered level. Offering level 2
        /// while holding a level 3 pair returns true.
        /// </summary>
        private bool IsShoeOfferAlreadySatisfied(Inventory inventory)
        {
            if (inventory == null)
            {
                return false;
            }

            if (item is ShoeInventory offerShoes)
            {
                return GetBestOwnedShoeLevel(inventory) >= offerShoes.shoeLevel;
            }

            if (offerType == NPCOfferType.UpgradeShoes && upgradedShoes != null)
            {
                return GetBestOwnedShoeLevel(inventory) >= upgradedShoes.shoeLevel;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 for a missing or empty inventory. Null slots and items that are not shoes fail
        /// the type test and are skipped.
        /// </summary>
        private int GetBestOwnedShoeLevel(Inventory inventory)
        {
            if (inventory == null || inventory.Content == null)
            {
                return 0;
            }

            int bestLevel = 0;
            for (int i = 0; i < inventory.Content.Length; i++)
            {
                if (inventory.Content[i] is ShoeInventory shoes && shoes.shoeLevel > bestLevel)
                {
                    bestLevel = shoes.shoeLevel;
                }
            }

            return bestLevel;
        }

        private InvestmentsStorage ResolveInvestmentsStorage()
        {
            if (investmentsStorage != null)
            {
                return investmentsStorage;
            }

            investmentsStorage = FindObjectOfType<InvestmentsStorage>();
            return investmentsStorage;
        }

        /// <summary>
        /// Uses the first player's PlayerID and the item's TargetInventoryName. Returns null when
        /// there is no level manager, no player or an empty ID. The item passed in must be
        /// non-null.
        /// </summary>
        private Inventory FindItemInventory(InventoryItem inventoryItem)
        {
            var levelManager = LevelManager.Instance;
            if (levelManager == null || levelManager.Players == null || levelManager.Players.Count == 0)
            {
                return null;
            }

            string playerId = levelManager.Players[0].PlayerID;
            if (string.IsNullOrEmpty(playerId))
            {
                return null;
            }

            return Inventory.FindInventory(inventoryItem.TargetInventoryName, playerId);
        }

        /// <summary>
        /// Investment prices come from InvestData and skip ApplyOfferPricing. Every other type
        /// passes its base price through it.
        /// </summary>
        private int GetEffectivePrice()
        {
            if (IsInvestmentOffer())
            {
                return GetInvestmentPrice();
            }

            return ApplyOfferPricing(GetBaseEffectivePrice());
        }

        /// <summary>
        /// Picks the pre-currency base price by type. While starter shoes are being offered,
        /// UpgradeShoes uses their price instead of shoeUpgradePrice.
        /// </summary>
        private int GetBaseEffectivePrice()
        {
            if (IsInvestmentOffer())
            {
                return GetInvestmentPrice();
            }

            if (offerType == NPCOfferType.BuyProperty)
            {
                return GetPropertyPrice();
            }

            if (offerType == NPCOfferType.UpgradeShoes)
            {
                if (IsOfferingMissingStarterShoesPurchase())
                {
                    return GetMissingStarterShoesPrice();
                }

                return shoeUpgradePrice;
            }

            if (offerType == NPCOfferType.Repair)
            {
                return repairPrice;
            }

            return price;
        }

        private int GetEffectiveMissingStarterShoesPrice()
        {
            return ApplyOfferPricing(GetMissingStarterShoesPrice());
        }

        /// <summary>
        /// The base is clamped at zero first, so -50 becomes 0, and it is returned unchanged
        /// without a currency override. With an override, the controller's canonical price wins if
        /// it reports one. Otherwise the legacy calculator gets the controller's day (or
        /// _currentDay as fallback), the currency, the multipliers and Floor/Ceil rounding.
        /// </summary>
        private int ApplyOfferPricing(int basePrice)
        {
            int sanitizedBasePrice = Mathf.Max(0, basePrice);
            if (!overrideOfferCurrency)
            {
                return sanitizedBasePrice;
            }

            if (Level3InflationController.TryGetPrice(sanitizedBasePrice, offerCurrency, applyInflationToOfferPrice, inflationProfile, _currentDay, out int canonicalPrice))
            {
                return canonicalPrice;
            }

            int currentDay = Level3InflationController.GetCurrentDayOrFallback(_currentDay);

            return Level3InflationPriceCalculator.GetLegacyPrice(
                sanitizedBasePrice,
                currentDay,
                offerCurrency,
                applyInflationToOfferPrice,
                offerInflationMultiplier,
                orcItemPrizeMultiplier,
                itemScalizationMultiplier,
                InflationRoundingMode.Floor,
                InflationRoundingMode.Ceil);
        }

        /// <summary>
        /// An investment with resolved data uses that data's currency even when
        /// overrideOfferCurrency is set. Without data it falls back to the same override rule as
        /// the other types.
        /// </summary>
        private MoneyType GetTransactionCurrency()
        {
            if (IsInvestmentOffer())
            {
                InvestData data = ResolveInvestmentData();
                if (data != null)
                {
                    return data.moneyInventory;
                }
            }

            return overrideOfferCurrency
                ? offerCurrency
                : MoneyType.Common;
        }

        /// <summary>
        /// Compares against the Orc or the Common balance, whichever GetTransactionCurrency picks.
        /// Returns false when there is no money handler.
        /// </summary>
        private bool HasEnoughOfferMoney(int amount)
        {
            if (MoneyHandler.instance == null)
            {
                return false;
            }

            if (GetTransactionCurrency() == MoneyType.Orc)
            {
                return MoneyHandler.instance.OrcCoinsQuantity >= amount;
            }

            return MoneyHandler.instance.CoinsQuantity >= amount;
        }

        /// <summary>
        /// Charges the currency that GetTransactionCurrency returns at call time, the same choice
        /// HasEnoughOfferMoney made during the check.
        /// </summary>
        private void TakeOfferMoney(int amount)
        {
            if (GetTransactionCurrency() == MoneyType.Orc)
            {
                MoneyHandler.instance?.LessOrcMoney(amount, ItemSourceType.Other);
                return;
            }

            MoneyHandler.LessMoneyToPlayer(amount, ItemSourceType.Other);
        }

        private void AddOfferMoney(int amount)
        {
            if (GetTransactionCurrency() == MoneyType.Orc)
            {
                MoneyHandler.instance?.AddOrcMoney(amount, ItemSourceType.Other);
                return;
            }

            MoneyHandler.AddMoneyToPlayer(amount, ItemSourceType.Other);
        }

        /// <summary>
        /// With the default formats, 1500 gives "$1,500" in Common and "1,500 Orc" in Orc. A blank
        /// format gives "1,500".
        /// </summary>
        private string FormatCurrency(int amount)
        {
            string format = GetTransactionCurrency() == MoneyType.Orc
                ? orcCurrencyFormat
                : commonCurrencyFormat;

            if (string.IsNullOrWhiteSpace(format))
            {
                format = "{0}";
            }

            return FormatMessage(format, FormatPanelAmount(amount));
        }

        private Sprite GetCostIconOverride()
        {
            return GetTransactionCurrency() == MoneyType.Orc ? orcCurrencyIcon : null;
        }

        /// <summary>
        /// Without an override the raw int is passed, so templates like "Necesitas ${1}" print
        /// "$250". With an override the fully formatted currency string is passed instead.
        /// </summary>
        private object GetPriceMessageArgument(int amount)
        {
            return overrideOfferCurrency ? FormatCurrency(amount) : amount;
        }

        /// <summary>
        /// Investments use the resolved item's icon, and upgrades use the icon of whichever shoe is
        /// being sold. Property and repair offers have none.
        /// </summary>
        private Sprite GetOfferIcon()
        {
            if (IsInvestmentOffer())
            {
                InvestmentItem resolvedItem = ResolveInvestmentItem();
                return resolvedItem != null ? resolvedItem.Icon : null;
            }

            if (offerType == NPCOfferType.BuyProperty)
            {
                return null;
            }

            if (offerType == NPCOfferType.Repair)
            {
                return null;
            }
            else if (offerType == NPCOfferType.UpgradeShoes)
            {
                var displayShoe = IsOfferingMissingStarterShoesPurchase() ? requiredShoes : upgradedShoes;
                return displayShoe != null ? displayShoe.Icon : null;
            }

            return item != null ? item.Icon : null;
        }

        private bool ShouldShowItemRequirement()
        {
            return offerType == NPCOfferType.BuyItem ||
                   offerType == NPCOfferType.SellItem ||
                   IsInvestmentOffer() ||
                   offerType == NPCOfferType.UpgradeShoes;
        }

        /// <summary>
        /// Investment names prefer the resolved item's name, then the NPC's name. Repair names fall
        /// back to this GameObject's name. A missing reference gives an empty string.
        /// </summary>
        private string GetOfferName()
        {
            if (IsInvestmentOffer())
            {
                InvestmentItem resolvedItem = ResolveInvestmentItem();
                if (resolvedItem != null && !string.IsNullOrWhiteSpace(resolvedItem.ItemName))
                {
                    return resolvedItem.ItemName;
                }

                NPCInvestSO resolvedNpcAsset = ResolveInvestmentNPC(resolvedItem);
                return resolvedNpcAsset != null ? resolvedNpcAsset.npcName : string.Empty;
            }

            if (offerType == NPCOfferType.BuyProperty)
            {
                return propertyManager != null ? propertyManager.PropertyName : string.Empty;
            }

            if (offerType == NPCOfferType.UpgradeShoes)
            {
                var displayShoe = IsOfferingMissingStarterShoesPurchase() ? requiredShoes : upgradedShoes;
                return displayShoe != null ? displayShoe.ItemName : string.Empty;
            }

            if (offerType == NPCOfferType.Repair)
            {
                return string.IsNullOrWhiteSpace(repairDisplayName) ? name : repairDisplayName;
            }

            return item != null ? item.ItemName : string.Empty;
        }

        private int GetMissingStarterShoesPrice()
        {
            if (missingStarterShoesPrice > 0)
            {
                return missingStarterShoesPrice;
            }

            return requiredShoes != null ? Mathf.Max(0, requiredShoes.PrizeInStore) : 0;
        }

        private int GetPropertyPrice()
        {
            return GetPropertyCost().amount;
        }

        /// <summary>
        /// Without a manager, the override is clamped at zero and treated as Common.
        /// </summary>
        private PropertyMoneyAmount GetPropertyCost()
        {
            return propertyManager != null
                ? propertyManager.GetAcquisitionCost(propertyPriceOverride)
                : new PropertyMoneyAmount(Mathf.Max(0, propertyPriceOverride), MoneyType.Common);
        }

        /// <summary>
        /// Orc costs use a fixed sentence with the cost formatted by PropertyCostCalculator. Other
        /// currencies use the configurable template with the raw amount.
        /// </summary>
        private string BuildPropertyPurchaseNotEnoughMoneyMessage(PropertyMoneyAmount cost)
        {
            if (cost.currency == MoneyType.Orc)
            {
                return "No tienes dinero Orc suficiente para comprar " + GetOfferName() + ". Necesitas " + PropertyCostCalculator.Format(cost, true) + ".";
            }

            return FormatMessage(propertyPurchaseNotEnoughMoneyMessage, GetOfferName(), cost.amount);
        }

        private int GetInvestmentPrice()
        {
            InvestmentItem resolvedItem = ResolveInvestmentItem();
            InvestData data = ResolveInvestmentData();

            return GetInvestmentPrice(data, resolvedItem);
        }

        /// <summary>
        /// Priority order: storage-backed InvestData, then the item's own InvestData, then the
        /// investmentPrice field clamped at zero.
        /// </summary>
        private int GetInvestmentPrice(InvestData data, InvestmentItem resolvedItem)
        {
            if (data != null)
            {
                return data.GetPurchasePrice();
            }

            if (resolvedItem != null && resolvedItem.investData != null)
            {
                return resolvedItem.investData.GetPurchasePrice();
            }

            return Mathf.Max(0, investmentPrice);
        }

        /// <summary>
        /// BuyItem with quantity 3 of an item named Rope gives "¿Comprar 3x Rope?". An investment
        /// whose data is Sold gets the buy-back wording instead.
        /// </summary>
        private string BuildDefaultTitle()
        {
            switch (offerType)
            {
                case NPCOfferType.BuyItem:
                    return quantity > 1
                        ? $"¿Comprar {quantity}x {GetOfferName()}?"
                        : $"¿Comprar {GetOfferName()}?";
                case NPCOfferType.SellItem:
                    return quantity > 1
                        ? $"¿Vender {quantity}x {GetOfferName()}?"
                        : $"¿Vender {GetOfferName()}?";
                case NPCOfferType.BuyInvestment:
                case NPCOfferType.BuyScamInvestment:
                    if (IsSoldInvestmentOffer())
                    {
                        return $"¿Recomprar {GetOfferName()}?";
                    }

                    return $"¿Invertir en {GetOfferName()}?";
                case NPCOfferType.BuyProperty:
                    return $"¿Comprar {GetOfferName()}?";
                case NPCOfferType.UpgradeShoes:
                    return $"¿Mejorar a {GetOfferName()}?";
                case NPCOfferType.Repair:
                    return $"¿Reparar {GetOfferName()}?";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The starter-shoe title takes precedence over decisionTitle, so a configured upgrade
        /// title is not shown while the starter shoes are the thing being sold.
        /// </summary>
        private string BuildDecisionTitle()
        {
            if (offerType == NPCOfferType.UpgradeShoes && IsOfferingMissingStarterShoesPurchase())
            {
                if (!string.IsNullOrEmpty(missingStarterShoesDecisionTitle))
                {
                    return missingStarterShoesDecisionTitle;
                }

                return $"¿Comprar {GetOfferName()}?";
            }

            if (!string.IsNullOrEmpty(decisionTitle))
            {
                return decisionTitle;
            }

            return BuildDefaultTitle();
        }

        /// <summary>
        /// When investment yield display is on and produces text, that text replaces the name
        /// entirely rather than being appended to it.
        /// </summary>
        private string BuildOfferDisplayName()
        {
            string offerName = GetOfferName();
            if (string.IsNullOrEmpty(offerName))
            {
                return string.Empty;
            }

            if (IsInvestmentOffer() && showInvestmentYieldOnOffer)
            {
                string investmentYieldText = BuildInvestmentYieldDisplayText();
                if (!string.IsNullOrWhiteSpace(investmentYieldText))
                {
                    return investmentYieldText;
                }
            }

            if ((offerType == NPCOfferType.BuyItem || offerType == NPCOfferType.SellItem) && quantity > 1)
            {
                return $"{quantity}x {offerName}";
            }

            return offerName;
        }

        /// <summary>
        /// These fixed prefixes are shown by the panel alongside BuildSuccessAlertItemName.
        /// </summary>
        private string BuildSuccessAlertMessage()
        {
            switch (offerType)
            {
                case NPCOfferType.BuyItem:
                    return "Acabas de comprar";
                case NPCOfferType.SellItem:
                    return "Acabas de vender";
                case NPCOfferType.BuyInvestment:
                case NPCOfferType.BuyScamInvestment:
                    return "Acabas de invertir en";
                case NPCOfferType.UpgradeShoes:
                    if (IsOfferingMissingStarterShoesPurchase())
                    {
                        return "Acabas de comprar";
                    }

                    return "Acabas de mejorar a";
                case NPCOfferType.Repair:
                    return BuildRepairSuccessAlertMessage();
                default:
                    return "Transacción exitosa";
            }
        }

        /// <summary>
        /// Investments get the plain name rather than the yield text that BuildOfferDisplayName may
        /// return.
        /// </summary>
        private string BuildSuccessAlertItemName()
        {
            if (offerType == NPCOfferType.Repair && RepairSuccessMessageIncludesOfferName())
            {
                return string.Empty;
            }

            if (!IsInvestmentOffer())
            {
                return BuildOfferDisplayName();
            }

            return GetOfferName();
        }

        /// <summary>
        /// A blank configured message falls back to the fixed default text. A message containing
        /// {0} gets the repair name formatted in.
        /// </summary>
        private string BuildRepairSuccessAlertMessage()
        {
            if (string.IsNullOrWhiteSpace(repairSuccessMessage))
            {
                return "Acabas de reparar";
            }

            if (RepairSuccessMessageIncludesOfferName())
            {
                return FormatMessage(repairSuccessMessage, GetOfferName());
            }

            return repairSuccessMessage;
        }

        private bool RepairSuccessMessageIncludesOfferName()
        {
            return !string.IsNullOrEmpty(repairSuccessMessage) &&
                   repairSuccessMessage.Contains("{0}");
        }

        /// <summary>
        /// Only repair offers with a target qualify. This runs after the item and shoe checks in
        /// RefreshConsumedStateFromInventory.
        /// </summary>
        private void RefreshConsumedStateFromRepairTarget()
        {
            if (offerType != NPCOfferType.Repair || repairTarget == null)
            {
                return;
            }

            if (repairTarget.IsRepaired)
            {
                _consumed = true;
                ResetInvestmentPromptSequence();
            }
        }

        /// <summary>
        /// Applies the purchased pair to the player object, then, if a PlayerShoeProgressionApplier
        /// is present, asks it to apply the best owned shoes. Items that are not shoes and a
        /// missing player are ignored.
        /// </summary>
        private void ApplyShoesIfNeeded(InventoryItem inventoryItem)
        {
            if (!(inventoryItem is ShoeInventory shoes))
            {
                return;
            }

            var playerObject = ResolvePlayerObject();
            if (playerObject == null)
            {
                return;
            }

            shoes.ApplyTo(playerObject);
            PlayerShoeProgressionApplier progressionApplier = playerObject.GetComponent<PlayerShoeProgressionApplier>();
            if (progressionApplier != null)
            {
                progressionApplier.ApplyBestOwnedShoes();
            }
        }

        /// <summary>
        /// Reads the inventory again on every call, so the title, icon, price and success text
        /// switch to the upgrade as soon as the starter shoes are owned.
        /// </summary>
        private bool IsOfferingMissingStarterShoesPurchase()
        {
            if (offerType != NPCOfferType.UpgradeShoes || requiredShoes == null || upgradedShoes == null)
            {
                return false;
            }

            Inventory inventory = FindItemInventory(upgradedShoes);
            return ShouldSellMissingStarterShoes(inventory);
        }

        /// <summary>
        /// Prefers the stored trigger collider's rigidbody object, then the collider's own object,
        /// then the first LevelManager player.
        /// </summary>
        private GameObject ResolvePlayerObject()
        {
            if (_playerCollider != null)
            {
                return _playerCollider.attachedRigidbody != null
                    ? _playerCollider.attachedRigidbody.gameObject
                    : _playerCollider.gameObject;
            }

            var levelManager = LevelManager.Instance;
            if (levelManager == null || levelManager.Players == null || levelManager.Players.Count == 0)
            {
                return null;
            }

            return levelManager.Players[0] != null
                ? levelManager.Players[0].gameObject
                : null;
        }

        /// <summary>
        /// For Orc payouts, the magnitude is converted to its native amount for the current day and
        /// the sign is put back. A yield of -30 shows "-" followed by the converted value of 30.
        /// </summary>
        private string BuildYieldDisplayText()
        {
            if (offerType != NPCOfferType.BuyProperty || !showPropertyBaseYieldOnOffer || propertyManager == null)
            {
                return string.Empty;
            }

            var settings = propertyManager.Settings;
            if (settings != null && settings.payoutCurrency == MoneyType.Orc)
            {
                int orcYield = GetPropertyBaseYield();
                int nativeYield = PropertyCurrencySettlementCalculator.ResolveNativeAmount(settings, Mathf.Abs(orcYield), _currentDay);
                string sign = orcYield < 0 ? "-" : string.Empty;
                return "Rendimiento base: " + sign + nativeYield.ToString("N0", CultureInfo.InvariantCulture) + "/día";
            }

            return FormatMessage(propertyBaseYieldMessage, GetPropertyBaseYield());
        }

        /// <summary>
        /// Empty unless this is an investment with yield display on and resolvable data.
        /// </summary>
        private string BuildInvestmentYieldDisplayText()
        {
            if (!IsInvestmentOffer() || !showInvestmentYieldOnOffer)
            {
                return string.Empty;
            }

            InvestData data = ResolveInvestmentData();
            if (data == null)
            {
                return string.Empty;
            }

            return FormatMessage(investmentYieldMessage, data.GetOfferReturnEstimate());
        }

        private bool IsInvestmentOffer()
        {
            return offerType == NPCOfferType.BuyInvestment || offerType == NPCOfferType.BuyScamInvestment;
        }

        private bool IsSoldInvestmentOffer()
        {
            InvestData data = ResolveInvestmentData();
            return data != null && data.InvestState == InvestStates.Sold;
        }

        private bool IsScamInvestmentOffer()
        {
            return offerType == NPCOfferType.BuyScamInvestment;
        }

        /// <summary>
        /// Returns the configured base daily amount when settings exist, otherwise the manager's
        /// CurrentYield, and 0 without a manager.
        /// </summary>
        private int GetPropertyBaseYield()
        {
            if (propertyManager == null)
            {
                return 0;
            }

            var settings = propertyManager.Settings;
            return settings != null ? settings.baseDailyEarned : propertyManager.CurrentYield;
        }

        /// <summary>
        /// Storage entries win over the item's own InvestData because purchases write their state
        /// through the storage. Every miss (no storage, no NPC, NPC not in the map) falls back to
        /// the item's data.
        /// </summary>
        private InvestData ResolveInvestmentData()
        {
            var storage = ResolveInvestmentsStorage();
            if (storage == null)
            {
                return ResolveInvestmentItem()?.investData;
            }

            NPCInvestSO resolvedNpcAsset = ResolveInvestmentNPC(ResolveInvestmentItem());
            if (resolvedNpcAsset == null)
            {
                return ResolveInvestmentItem()?.investData;
            }

            if (storage.InvestDataMap.TryGetValue(resolvedNpcAsset.npcName, out InvestData investData))
            {
                return investData;
            }

            return ResolveInvestmentItem()?.investData;
        }

        /// <summary>
        /// The NPC on the item's data takes precedence over the serialized investmentNPC.
        /// </summary>
        private NPCInvestSO ResolveInvestmentNPC(InvestmentItem resolvedItem)
        {
            if (resolvedItem != null &&
                resolvedItem.investData != null &&
                resolvedItem.investData.npc != null)
            {
                return resolvedItem.investData.npc;
            }

            return investmentNPC;
        }

        /// <summary>
        /// A found match is written into investmentItem, so later calls return it directly.
        /// Matching is by asset reference or by case-insensitive NPC name, and the first match in
        /// load order wins.
        /// </summary>
        private InvestmentItem ResolveInvestmentItem()
        {
            if (investmentItem != null)
            {
                return investmentItem;
            }

            if (investmentNPC == null)
            {
                return null;
            }

            if (_investmentItemCandidatesCache == null)
            {
                _investmentItemCandidatesCache = Resources.LoadAll<InvestmentItem>("Items");
            }

            var candidates = _investmentItemCandidatesCache;
            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate.investData == null || candidate.investData.npc == null)
                {
                    continue;
                }

                if (candidate.investData.npc == investmentNPC ||
                    string.Equals(candidate.investData.npc.npcName, investmentNPC.npcName, StringComparison.OrdinalIgnoreCase))
                {
                    investmentItem = candidate;
                    return investmentItem;
                }
            }

            return null;
        }

        /// <summary>
        /// A blank template gives an empty string. A template referencing an argument that is not
        /// supplied, such as "{2}" with two arguments, throws FormatException and is returned
        /// unformatted.
        /// </summary>
        private string FormatMessage(string template, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return string.Empty;
            }

            try
            {
                return string.Format(template, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        /// <summary>
        /// Parses emphasis markup using the master database's emphasis settings. The text is
        /// returned untouched when there is no dialogue manager or database.
        /// </summary>
        private string FormatDialogueText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            if (DialogueManager.instance == null || DialogueManager.masterDatabase == null)
            {
                return text;
            }

            return FormattedText.Parse(text, DialogueManager.masterDatabase.emphasisSettings).text;
        }

        /// <summary>
        /// Raises InvestmentMessageEvent with the speaker portrait. Blank messages are dropped.
        /// </summary>
        private void ShowOfferMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            InvestmentMessageEvent.Trigger(message, speakerPortrait);
        }

        private void SetFailureAlertMessage(string message)
        {
            _lastFailureAlertMessage = message;
        }

        private string GetLastFailureAlertMessage()
        {
            return _lastFailureAlertMessage;
        }

        /// <summary>
        /// Tries the cached panel, then the panel's static Instance, then a new instance of the
        /// prefab. Whichever is found is cached, so the prefab is instantiated at most once per
        /// offer.
        /// </summary>
        private PropertyPurchaseDecisionPanel ResolvePropertyDecisionPanel()
        {
            if (_propertyDecisionPanel != null)
            {
                return _propertyDecisionPanel;
            }

            _propertyDecisionPanel = PropertyPurchaseDecisionPanel.Instance;
            if (_propertyDecisionPanel != null)
            {
                return _propertyDecisionPanel;
            }

            if (propertyDecisionPanelPrefab == null)
            {
                return null;
            }

            _propertyDecisionPanel = Instantiate(propertyDecisionPanelPrefab);
            return _propertyDecisionPanel;
        }

        /// <summary>
        /// Uses the assigned source, then an AudioSource on this object, then a temporary clip at
        /// this position. Does nothing without a clip.
        /// </summary>
        private void PlayPropertyPurchaseFeedback()
        {
            if (propertyPurchaseSfx == null)
            {
                return;
            }

            AudioSource source = propertyPurchaseAudioSource != null
                ? propertyPurchaseAudioSource
                : GetComponent<AudioSource>();

            if (source != null)
            {
                source.PlayOneShot(propertyPurchaseSfx);
                return;
            }

            AudioSource.PlayClipAtPoint(propertyPurchaseSfx, transform.position);
        }

        /// <summary>
        /// Only dawn events update the day; other times of day are ignored.
        /// </summary>
        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            if (eventType.EventType == TimeOfDay.Dawn)
            {
                _currentDay = eventType.CurrentDay;
            }
        }

        /// <summary>
        /// Interaction fires on release, not on press, through FuryInput's Interact action with
        /// interactKey passed alongside.
        /// </summary>
        private bool WasInteractReleased()
        {
            return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
        }

        /// <summary>
        /// The bounce starts from the resting position, and earlier tweens are cancelled. The
        /// half-cycle is 0.3 divided by bounceSpeed, with bounceSpeed floored at 0.1: speed 1 gives
        /// 0.3 s each way, and speed 0.05 gives 3 s.
        /// </summary>
        private void ShowBubble()
        {
            if (bubbleSprite == null) return;

            bubbleSprite.gameObject.SetActive(true);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;

            LeanTween.cancel(bubbleSprite.gameObject);

            float duration = 1f / Mathf.Max(bounceSpeed, 0.1f);
            LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, duration * 0.3f)
                .setEaseOutQuad()
                .setLoopPingPong();
        }

        private void HideBubble()
        {
            if (bubbleSprite == null) return;

            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            bubbleSprite.gameObject.SetActive(false);
        }

        /// <summary>
        /// Consumed offers use the completed text, and other offers use the current step of the
        /// prompt sequence. _isShowingPrompt is set only when the guard accepts the subtitle.
        /// </summary>
        private void ShowPrompt()
        {
            if (_suppressPromptUntilTriggerReenter)
            {
                return;
            }

            string message = _consumed ? GetCompletedPromptMessage() : GetCurrentPromptMessage();

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            string formattedMessage = FormatDialogueText(message);
            // Tapping advances only while an investment sequence has further steps. With a count
            // of 3, indices 0 and 1 advance on tap and index 2 does not.
            bool triggerNextPromptOnTap = IsInvestmentOffer()
                && !_consumed
                && _investmentPromptIndex < GetInvestmentPromptCount() - 1;

            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                nameof(NPCOfferInteractable),
                speakerName,
                speakerPortrait,
                formattedMessage,
                triggerNextPromptOnTap,
                OnPromptPanelTapped))
            {
                _isShowingPrompt = true;
            }
        }

        /// <summary>
        /// Mirrors Update's release handling for tapping: a tap on a consumed offer just hides its
        /// prompt, and on an available one it advances the sequence or opens the panel.
        /// </summary>
        private void OnPromptPanelTapped()
        {
            if (!_playerInside || _suppressPromptUntilTriggerReenter)
            {
                return;
            }

            if (_consumed)
            {
                HidePrompt();
                return;
            }

            if (TryAdvanceInvestmentPrompt())
            {
                ShowPrompt();
                return;
            }

            ResetInvestmentPromptSequence();
            HidePrompt();
            HideBubble();
            OpenDecisionPanel();
        }

        private bool UseUpgradedInvestmentDialogue
        {
            get
            {
                return IsInvestmentOffer() && (ResolveInvestmentData()?.HasStoryYieldUpgrade ?? false);
            }
        }

        /// <summary>
        /// Null for non-investment offers, or when no data or active phase resolves. The prompt
        /// properties below check its offerPrompt before anything else.
        /// </summary>
        private InvestmentStoryPhase CurrentStoryPhase => IsInvestmentOffer() ? ResolveInvestmentData()?.ActiveStoryPhase : null;

        /// <summary>
        /// Also serves non-investment offers, where the phase is null and the upgrade test is
        /// false, so they get promptMessage.
        /// </summary>
        private string CurrentInvestmentPrompt
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CurrentStoryPhase?.offerPrompt))
                {
                    return UseUpgradedInvestmentDialogue && !string.IsNullOrWhiteSpace(upgradedInvestmentPromptMessage)
                        ? upgradedInvestmentPromptMessage
                        : promptMessage;
                }
                return CurrentStoryPhase.offerPrompt;
            }
        }

        /// <summary>
        /// A phase with an offerPrompt supplies its own follow-ups. Otherwise the upgraded array is
        /// used only when the upgraded main prompt is not blank.
        /// </summary>
        private string[] CurrentInvestmentFollowUps
        {
            get
            {
                if (string.IsNullOrWhiteSpace(CurrentStoryPhase?.offerPrompt))
                {
                    return UseUpgradedInvestmentDialogue && !string.IsNullOrWhiteSpace(upgradedInvestmentPromptMessage)
                        ? upgradedInvestmentFollowUpPromptMessages
                        : investmentFollowUpPromptMessages;
                }
                return CurrentStoryPhase.followUpPrompts;
            }
        }

        /// <summary>
        /// Follow-up index is _investmentPromptIndex minus 1, so index 1 reads the first non-blank
        /// follow-up. A blank result falls back to the main prompt.
        /// </summary>
        private string GetCurrentPromptMessage()
        {
            if (!IsInvestmentOffer() || _investmentPromptIndex <= 0)
            {
                return CurrentInvestmentPrompt;
            }

            string followUp = GetInvestmentFollowUpPrompt(_investmentPromptIndex - 1);
            return string.IsNullOrWhiteSpace(followUp) ? CurrentInvestmentPrompt : followUp;
        }

        /// <summary>
        /// Priority: the story phase ownedPrompt, then upgraded or plain completed text for normal
        /// offers. Scam offers get the collapsed text, then the purchased text, then
        /// completedPromptMessage.
        /// </summary>
        private string GetCompletedPromptMessage()
        {
            if (!string.IsNullOrWhiteSpace(CurrentStoryPhase?.ownedPrompt))
            {
                return CurrentStoryPhase.ownedPrompt;
            }

            if (!IsScamInvestmentOffer())
            {
                return UseUpgradedInvestmentDialogue && !string.IsNullOrWhiteSpace(upgradedInvestmentCompletedPromptMessage)
                    ? upgradedInvestmentCompletedPromptMessage
                    : completedPromptMessage;
            }

            InvestData data = ResolveInvestmentData();
            if (data != null && data.ScamCollapsed && !string.IsNullOrWhiteSpace(scamInvestmentCollapsedPromptMessage))
            {
                return scamInvestmentCollapsedPromptMessage;
            }

            if (!string.IsNullOrWhiteSpace(scamInvestmentPurchasedPromptMessage))
            {
                return scamInvestmentPurchasedPromptMessage;
            }

            return completedPromptMessage;
        }

        /// <summary>
        /// Advances only while more steps remain, so _investmentPromptIndex never goes past the
        /// prompt count minus 1.
        /// </summary>
        private bool TryAdvanceInvestmentPrompt()
        {
            if (!IsInvestmentOffer())
            {
                return false;
            }

            int total = GetInvestmentPromptCount();
            if (_investmentPromptIndex >= total - 1)
            {
                return false;
            }

            _investmentPromptIndex++;
            return true;
        }

        /// <summary>
        /// Counts the main prompt plus the non-blank entries among the first two follow-ups. ["A",
        /// "", "C"] counts as 2 because "C" lies beyond the first two entries.
        /// </summary>
        private int GetInvestmentPromptCount()
        {
            int count = 1;
            int followUpCount = Mathf.Min(2, CurrentInvestmentFollowUps != null ? CurrentInvestmentFollowUps.Length : 0);

            for (int i = 0; i < followUpCount; i++)
            {
                if (!string.IsNullOrWhiteSpace(CurrentInvestmentFollowUps[i]))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The index counts only non-blank entries among the first two, matching
        /// GetInvestmentPromptCount. With ["", "B"], index 0 returns "B".
        /// </summary>
        private string GetInvestmentFollowUpPrompt(int nonEmptyFollowUpIndex)
        {
            if (CurrentInvestmentFollowUps == null)
            {
                return string.Empty;
            }

            int keptCount = 0;
            int followUpCount = Mathf.Min(2, CurrentInvestmentFollowUps.Length);

            for (int i = 0; i < followUpCount; i++)
            {
                string candidate = CurrentInvestmentFollowUps[i];
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                if (keptCount == nonEmptyFollowUpIndex)
                {
                    return candidate;
                }

                keptCount++;
            }

            return string.Empty;
        }

        private void ResetInvestmentPromptSequence()
        {
            _investmentPromptIndex = 0;
        }

        /// <summary>
        /// Only hides a subtitle that this component put up, as recorded by _isShowingPrompt.
        /// </summary>
        private void HidePrompt()
        {
            if (!_isShowingPrompt)
            {
                return;
            }

            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);

            _isShowingPrompt = false;
        }
    }
}
