/*
 * Drives an investment dashboard panel. It merges the investments passed in with those held by
 * active storage objects in the scene, spawns one card per investment in a grid, and fills a stats
 * panel for the selected entry plus a financial overview of assets, income, net worth and debt.
 * Selection runs through SelectInvestment, which closes both prompts, highlights the matching card
 * and refreshes stats, overview, button state and the dashboard layout. Contribute and sell
 * prompts raise bank events on confirm and then refresh the same views. Visibility is judged from
 * the CanvasGroup alpha, and missing references are found by child name in AutoResolveReferences.
 */
using GallaTix.GarsaTo.Handlers;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Derives from InventoryInvestmentUIController, whose _currentMoney field is the wallet balance
/// used when no MoneyHandler instance exists.
/// </summary>
public class InvestmentUIController : InventoryInvestmentUIController
{
    /// <summary>
    /// Passed both to TutorialPanelSeenState and to TutorialPanelEvent, so the persisted seen flag
    /// and the panel that is shown key off this one string.
    /// </summary>
    private const string Level1InvestmentPanelTutorialId = "LVL1_Investment_Panel";
    /// <summary>
    /// Compared ordinally, so case matters, with the active scene name; the tutorial fires only in
    /// a scene with exactly this name.
    /// </summary>
    private const string Level1SceneName = "GarsaTo_Dev_Level1";

    /// <summary>
    /// When true, grid population and the scene storage merge log their counts and the names of
    /// resolved references to the console.
    /// </summary>
    [SerializeField] private bool debugGridPopulation = true;

    [Header("Investment Grid")]
    [SerializeField] private Transform investmentGrid;
    /// <summary>
    /// Hidden in Awake and cloned once per investment; the template itself is never bound to data
    /// and only serves as the source for new cards.
    /// </summary>
    [SerializeField] private GameObject investmentCardTemplate;
    [SerializeField] private TextMeshProUGUI emptyGridText;

    [Header("Stats")]
    [SerializeField] private GameObject statsPanel;
    [SerializeField] private TextMeshProUGUI investmentNameText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private TextMeshProUGUI currentYieldValueText;
    [SerializeField] private TextMeshProUGUI currentReturnValueText;
    [SerializeField] private TextMeshProUGUI totalReturnValueText;
    [SerializeField] private TextMeshProUGUI sellValueText;
    [SerializeField] private TextMeshProUGUI volatilityText;
    [SerializeField] private TextMeshProUGUI marketStateText;
    [SerializeField] private TextMeshProUGUI resaleRiskText;
    [SerializeField] private Image resaleRiskBackgroundImage;
    [SerializeField] private Image volatilityBackgroundImage;
    [SerializeField] private Image marketStateBackgroundImage;
    [SerializeField] private TextMeshProUGUI investmentProgressText;
    [SerializeField] private Image investmentIconImage;
    [SerializeField] private Image investmentProgressBar;

    [Header("Financial Overview")]
    [SerializeField] private TextMeshProUGUI totalAssetsValueText;
    [SerializeField] private TextMeshProUGUI totalIncomeValueText;
    [SerializeField] private TextMeshProUGUI netWorthValueText;
    [SerializeField] private TextMeshProUGUI dailyDebtValueText;
    [SerializeField] private TextMeshProUGUI totalDebtValueText;

    /// <summary>
    /// moneyFormat takes one slot that receives a value already formatted with N0 in the invariant
    /// culture, so 12345 shows as "$ 12,345" with the default.
    /// </summary>
    [Header("Formatting")]
    [SerializeField] private string moneyFormat = "$ {0}";
    /// <summary>
    /// Used in place of moneyFormat for Orc-currency values, so with the default those amounts show
    /// with no prefix.
    /// </summary>
    [SerializeField] private string orcMoneyFormat = "{0}";
    /// <summary>
    /// Receives the raw float from GetCurrentIncomeYieldPercent; with the default format 7.456
    /// shows as "7.46%".
    /// </summary>
    [SerializeField] private string percentFormat = "{0:0.00}%";
    [SerializeField] private float propertyTaskValuationPremium = 1.25f;
    [SerializeField] private int itemOnlyTaskValuationPremium = 25;
    /// <summary>
    /// Shown in the name field when nothing is selected. The description field uses
    /// emptyDescriptionText and the grid's empty label uses emptyGridMessage.
    /// </summary>
    [SerializeField] private string emptyNameText = "Sin inversiones";
    [SerializeField] private string emptyDescriptionText = "haz tu primera inversión para activar este menú";
    [SerializeField] private string emptyGridMessage = "haz tu primera inversión para activar este menú";
    /// <summary>
    /// When the current selection is missing after a refresh, or after a sale, the first investment
    /// becomes selected if this is true; otherwise the selection is null and the stats show the
    /// empty state.
    /// </summary>
    [SerializeField] private bool selectFirstInvestmentOnRefresh = true;
    /// <summary>
    /// The volatility and resale backgrounds blend from the background image's captured starting
    /// color to this color at 50 percent, then to volatilityHighColor at 100 percent.
    /// </summary>
    [SerializeField] private Color volatilityMidColor = Color.yellow;
    [SerializeField] private Color volatilityHighColor = Color.red;

    [SerializeField] private PropertiesStorage propertiesStorage;
    [SerializeField] private MoneyInvestmentManager investmentManager;
    [SerializeField] private BankLoanManager bankLoanManager;

    [Header("Action Buttons")]
    [SerializeField] private Button contributeButton;
    [SerializeField] private Button sellButton;
    [SerializeField] private BaseElementInteractable contributeInteractable;
    [SerializeField] private BaseElementInteractable sellInteractable;

    [Header("Contribute Prompt")]
    [SerializeField] private GameObject contributePrompt;
    [SerializeField] private TMP_InputField contributeInputField;
    [SerializeField] private TextMeshProUGUI contributeProgressText;
    [SerializeField] private TextMeshProUGUI contributePromptInvestmentNameText;
    [SerializeField] private Image contributeProgressBar;
    [SerializeField] private Button confirmContributeButton;
    [SerializeField] private Button cancelContributeButton;
    [SerializeField] private BaseElementInteractable confirmContributeInteractable;
    [SerializeField] private BaseElementInteractable cancelContributeInteractable;

    [Header("Sell Prompt")]
    [SerializeField] private GameObject sellPrompt;
    [SerializeField] private TextMeshProUGUI sellPromptInvestmentNameText;
    [SerializeField] private TextMeshProUGUI sellPromptValueText;
    [SerializeField] private Button confirmSellButton;
    [SerializeField] private Button cancelSellButton;
    [SerializeField] private BaseElementInteractable confirmSellInteractable;
    [SerializeField] private BaseElementInteractable cancelSellInteractable;

    [Header("Shared Inventory UI")]
    [SerializeField] private GameObject informationObjectToHide;
    [SerializeField] private GameObject cashProfileObjectToHide;

    /// <summary>
    /// Holds only the cards from the latest PopulateInvestmentGrid call, because each call destroys
    /// the previous cards and clears the list first.
    /// </summary>
    private readonly List<InvestmentCardView> _spawnedCards = new List<InvestmentCardView>();
    /// <summary>
    /// The merged list: caller items come first, then scene investments whose npc name is not
    /// already present. Selection, the grid and the overview counts all read from it.
    /// </summary>
    private readonly List<InvestData> _investments = new List<InvestData>();
    private readonly DebtOverviewService _debtOverviewService = new DebtOverviewService();

    /// <summary>
    /// Resolved lazily. Its alpha decides visibility in IsVisible and is set by SetCanvasActive, so
    /// hiding the panel never deactivates the GameObject.
    /// </summary>
    private CanvasGroup _canvasGroup;
    private InvestData _selectedInvestment;
    /// <summary>
    /// Last visibility seen by Update. OnEnable resets it to false, so the first Update that finds
    /// the panel visible refreshes the selection again.
    /// </summary>
    private bool _isMenuSectionVisible;
    /// <summary>
    /// Each shared object has a pair of flags: whether its prior active state was captured and what
    /// that state was, so it can be restored once and only once.
    /// </summary>
    private bool _hasStoredInformationState;
    private bool _informationWasActive;
    private bool _hasStoredCashProfileState;
    private bool _cashProfileWasActive;
    /// <summary>
    /// Captured once from the volatility background before any tinting, so later blends start from
    /// the authored color and not from a previous tint.
    /// </summary>
    private Color _volatilityBaseColor;
    private bool _hasVolatilityBaseColor;
    /// <summary>
    /// Set once ConfigureRiskRows has stacked the rows, so later AutoResolveReferences calls
    /// neither clone nor re-lay out the rows again.
    /// </summary>
    private bool _riskRowsConfigured;
    /// <summary>
    /// Static, so it lasts for the process lifetime across instances and scene loads, next to the
    /// persisted seen flag.
    /// </summary>
    private static bool _level1InvestmentPanelTutorialTriggeredThisSession;
    /// <summary>
    /// Pairs of general Orc and coin icons, each Orc icon with its sibling coin icon. The list is
    /// built on the first UpdateCurrencyIcons call and is not rebuilt afterwards.
    /// </summary>
    private List<KeyValuePair<GameObject, GameObject>> _currencyIconPairs;
    /// <summary>
    /// Icon pairs for the two debt rows. EnsureDebtCurrencyIconPairs rebuilds it until it holds at
    /// least two entries.
    /// </summary>
    private List<KeyValuePair<GameObject, GameObject>> _debtCurrencyIconPairs;

    /// <summary>
    /// Hides both prompts and the card template before anything is shown. CacheVolatilityBaseColor
    /// runs here so the authored color is captured before PopulateStats tints the image.
    /// </summary>
    protected virtual void Awake()
    {
        AutoResolveReferences();
        CacheVolatilityBaseColor();
        SetPromptActive(contributePrompt, false);
        SetPromptActive(sellPrompt, false);

        if (investmentCardTemplate != null)
        {
            investmentCardTemplate.SetActive(false);
        }
    }

    /// <summary>
    /// References are resolved before callbacks are registered, since registration needs the
    /// buttons. OnDisable removes the same callbacks, so listeners do not pile up across enable
    /// cycles.
    /// </summary>
    protected virtual void OnEnable()
    {
        AutoResolveReferences();
        RegisterCallbacks();
        _isMenuSectionVisible = false;
        RefreshSelection();
    }

    /// <summary>
    /// Puts back the shared objects hidden by ApplyInformationVisibility before the base class runs
    /// its own disable logic.
    /// </summary>
    protected override void OnDisable()
    {
        UnregisterCallbacks();
        RestoreInformationVisibility();
        base.OnDisable();
    }

    /// <summary>
    /// Reacts only when visibility changes. The refresh runs on the frame the panel goes from
    /// hidden to visible; going hidden only records the new state.
    /// </summary>
    protected virtual void Update()
    {
        bool visibleNow = IsVisible();
        if (visibleNow == _isMenuSectionVisible)
        {
            return;
        }

        _isMenuSectionVisible = visibleNow;
        if (visibleNow)
        {
            RefreshSelection();
        }
    }

    /// <summary>
    /// Rebuilds the panel in order: merge the lists, show the canvas, rebuild the cards, keep or
    /// reset the selection, then fill the overview and stats. Cards must exist before
    /// SelectInvestment, because it highlights them. For example, with three merged items and a
    /// previous selection that is no longer present, index 0 becomes selected when
    /// selectFirstInvestmentOnRefresh is true.
    /// </summary>
    public override void ShowInvestmentInventory(List<InvestData> items)
    {
        AutoResolveReferences();

        // The list is readonly, so it is cleared and refilled. A null items argument leaves only
        // the scene investments.
        _investments.Clear();

        if (items != null)
        {
            _investments.AddRange(items);
        }

        // Scene entries whose npc name matches one already present are skipped, ignoring case, so
        // the caller's entries take precedence over scene copies.
        AddSceneInvestments(_investments);

        if (debugGridPopulation)
        {
            Debug.Log(
                $"[InvestmentUI] ShowInvestmentInventory items={(items != null ? items.Count : -1)} merged={_investments.Count} " +
                $"grid={(investmentGrid != null ? investmentGrid.name : "null")} template={(investmentCardTemplate != null ? investmentCardTemplate.name : "null")} " +
                $"emptyText={(emptyGridText != null ? emptyGridText.name : "null")}",
                this);
        }

        SetCanvasActive(true);
        PopulateInvestmentGrid();

        // A selection survives the refresh only if the same entry is still in the merged list;
        // otherwise it is reset.
        if (_selectedInvestment == null || !_investments.Contains(_selectedInvestment))
        {
            _selectedInvestment = selectFirstInvestmentOnRefresh && _investments.Count > 0
                ? _investments[0]
                : null;
        }

        PopulateFinancialOverview();
        SelectInvestment(_selectedInvestment);
        // Runs last because it requires at least one spawned card and reads the merged list.
        TryTriggerLevel1InvestmentPanelTutorial();
    }

    /// <summary>
    /// Stores the balance used when no MoneyHandler exists, then re-evaluates the buttons and
    /// shrinks any typed contribution that now exceeds what can be paid.
    /// </summary>
    public override void SetCurrentMoney(int currentMoney)
    {
        _currentMoney = currentMoney;
        RefreshActionState();
        ClampContributionInput();
    }

    /// <summary>
    /// Lets outside code push fresh data without showing a panel that is currently hidden.
    /// </summary>
    public void RefreshInventoryIfVisible(List<InvestData> items)
    {
        if (!IsVisible())
        {
            return;
        }

        ShowInvestmentInventory(items);
    }

    /// <summary>
    /// The layout returns to the overview first, so the next open starts there. The canvas is
    /// hidden by alpha, so Update sees the next show as a visibility change. Selecting null also
    /// closes the prompts and blanks the stats.
    /// </summary>
    public override void CloseInventory()
    {
        var layout = GetComponent<InvestmentDashboardLayout>();
        if (layout != null)
        {
            layout.ShowOverview();
        }

        SetCanvasActive(false);
        SetPromptActive(contributePrompt, false);
        SetPromptActive(sellPrompt, false);
        SelectInvestment(null);
    }

    /// <summary>
    /// Old cards are destroyed first, so even when the grid or template is missing the grid ends up
    /// empty and the empty message shows.
    /// </summary>
    private void PopulateInvestmentGrid()
    {
        ClearInvestmentCards();

        if (investmentGrid == null || investmentCardTemplate == null)
        {
            if (debugGridPopulation)
            {
                Debug.LogWarning(
                    $"[InvestmentUI] Cannot populate grid. grid={(investmentGrid != null ? investmentGrid.name : "null")} template={(investmentCardTemplate != null ? investmentCardTemplate.name : "null")} investments={_investments.Count}",
                    this);
            }

            SetGridEmptyState(true);
            return;
        }

        // Null entries are skipped, so _spawnedCards can be shorter than _investments. The empty
        // label depends on the cards spawned, not on the list size.
        for (int i = 0; i < _investments.Count; i++)
        {
            InvestData investment = _investments[i];
            if (investment == null)
            {
                continue;
            }

            // The template is inactive, so each clone starts inactive. It is styled first and then
            // activated.
            GameObject cardObject = Instantiate(investmentCardTemplate, investmentGrid);
            InvestmentDashboardLayout.StyleCard(cardObject);
            cardObject.SetActive(true);

            // The view is added when the template lacks one, so every card can be bound.
            InvestmentCardView card = cardObject.GetComponent<InvestmentCardView>();
            if (card == null)
            {
                card = cardObject.AddComponent<InvestmentCardView>();
            }

            // Clicks on the card call HandleInvestmentCardSelected with that card.
            card.Bind(investment, HandleInvestmentCardSelected);
            _spawnedCards.Add(card);
        }

        if (debugGridPopulation)
        {
            Debug.Log($"[InvestmentUI] PopulateInvestmentGrid spawned={_spawnedCards.Count} sourceInvestments={_investments.Count}", this);
        }

        SetGridEmptyState(_spawnedCards.Count == 0);
    }

    /// <summary>
    /// Fires only when it has not fired this session, has not been recorded as seen, the named
    /// scene is active, a card exists and some investment is Bought or Mortgaged. Both flags are
    /// set before Show, so a refresh triggered while the tutorial opens returns early and cannot
    /// show it twice.
    /// </summary>
    private void TryTriggerLevel1InvestmentPanelTutorial()
    {
        if (_level1InvestmentPanelTutorialTriggeredThisSession
            || TutorialPanelSeenState.HasSeen(Level1InvestmentPanelTutorialId)
            || !IsLevel1Scene()
            || _spawnedCards.Count == 0
            || !HasActiveInvestment())
        {
            return;
        }

        _level1InvestmentPanelTutorialTriggeredThisSession = true;
        TutorialPanelSeenState.MarkSeen(Level1InvestmentPanelTutorialId);
        TutorialPanelEvent.Show(Level1InvestmentPanelTutorialId);
    }

    private bool IsLevel1Scene()
    {
        return string.Equals(
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
            Level1SceneName,
            System.StringComparison.Ordinal);
    }

    private bool HasActiveInvestment()
    {
        for (int i = 0; i < _investments.Count; i++)
        {
            InvestData investment = _investments[i];
            // Both Bought and Mortgaged count as active; Sold and any other state do not.
            if (investment != null && (investment.InvestState == InvestStates.Bought ||
                                       investment.InvestState == InvestStates.Mortgaged))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first click on a card selects it. A second click on the already selected card also opens
    /// the detail view. The comparison is taken before SelectInvestment, because that call
    /// overwrites _selectedInvestment.
    /// </summary>
    private void HandleInvestmentCardSelected(InvestmentCardView card)
    {
        bool selectingCurrentInvestment = card != null && card.Item != null && card.Item == _selectedInvestment;
        SelectInvestment(card != null ? card.Item : null);
        if (selectingCurrentInvestment)
        {
            var layout = GetComponent<InvestmentDashboardLayout>();
            if (layout != null)
            {
                layout.ShowDetail();
            }
        }
    }

    /// <summary>
    /// The central refresh for a selection change. Both prompts are closed, so a prompt never shows
    /// figures from the previous investment. A null argument blanks the stats and disables the
    /// actions.
    /// </summary>
    private void SelectInvestment(InvestData investment)
    {
        _selectedInvestment = investment;
        SetPromptActive(contributePrompt, false);
        SetPromptActive(sellPrompt, false);

        for (int i = 0; i < _spawnedCards.Count; i++)
        {
            // Cards are compared by reference with the selection, so a null selection highlights
            // no bound card.
            _spawnedCards[i].SetSelected(_spawnedCards[i].Item == _selectedInvestment);
        }

        PopulateStats();
        PopulateFinancialOverview();
        RefreshActionState();
        var layout = GetComponent<InvestmentDashboardLayout>();
        if (layout != null)
        {
            layout.RefreshSelection(_selectedInvestment);
        }
    }

    /// <summary>
    /// The stats panel stays active in both branches. With no selection, every field is blanked,
    /// the colors are reset to base and white, and the icon is hidden.
    /// </summary>
    private void PopulateStats()
    {
        bool hasInvestment = _selectedInvestment != null;
        if (statsPanel != null)
        {
            statsPanel.SetActive(true);
        }

        if (!hasInvestment)
        {
            SetText(investmentNameText, emptyNameText);
            SetText(descriptionText, emptyDescriptionText);
            SetText(currentYieldValueText, string.Empty);
            SetText(currentReturnValueText, string.Empty);
            SetText(totalReturnValueText, string.Empty);
            SetText(sellValueText, string.Empty);
            SetText(volatilityText, string.Empty);
            SetText(resaleRiskText, string.Empty);
            SetText(marketStateText, string.Empty);
            SetVolatilityBackground(0f);
            SetMarketStateBackground(InvestmentMarketState.Base);
            SetText(investmentProgressText, string.Empty);
            SetText(contributeProgressText, string.Empty);
            SetText(contributePromptInvestmentNameText, string.Empty);
            SetText(sellPromptInvestmentNameText, string.Empty);
            SetText(sellPromptValueText, string.Empty);
            SetIcon(null);
            SetProgress(0f);
            SetPromptProgress(0f);
            UpdateCurrencyIcons(null);
            return;
        }

        // Computed once and shown in both the panel and the contribute prompt.
        string progressText = FormatContributionProgress(_selectedInvestment);

        SetText(investmentNameText, _selectedInvestment.ItemName);
        SetText(descriptionText, _selectedInvestment.PortfolioDescription);
        SetText(currentYieldValueText, FormatMoneyFor(_selectedInvestment, _selectedInvestment.GetProjectedReturnEstimate()));
        // With zero invested capital a dash is shown instead of a percentage.
        SetText(currentReturnValueText, _selectedInvestment.InvestedCapital > 0
            ? FormatPercent(_selectedInvestment.GetCurrentIncomeYieldPercent())
            : "—");
        SetText(totalReturnValueText, FormatMoneyFor(_selectedInvestment, _selectedInvestment.LifetimeEarned));
        SetText(sellValueText, FormatMoneyFor(_selectedInvestment, _selectedInvestment.GetSellValue()));
        // Income risk drives the volatility label and background; resale risk drives its own label
        // and background. Both use the same thresholds in FormatVolatilityLabel.
        int incomeRiskPercent = _selectedInvestment.GetIncomeRiskPercent();
        SetText(volatilityText, FormatVolatilityLabel(incomeRiskPercent));
        int resaleRiskPercent = _selectedInvestment.GetResaleRiskPercent();
        SetText(resaleRiskText, FormatVolatilityLabel(resaleRiskPercent));
        // The resale tint blends from the color captured from the volatility background, so that
        // color must be cached first.
        CacheVolatilityBaseColor();
        if (resaleRiskBackgroundImage != null)
        {
            // Example: 30 percent gives a ratio of 0.3, which blends base toward mid at 0.6; 80
            // percent gives 0.8, which blends mid toward high at 0.6. Color.Lerp clamps its
            // factor, so values outside 0 to 100 stop at the end colors.
            float resaleRatio = resaleRiskPercent / 100f;
            resaleRiskBackgroundImage.color = resaleRatio <= 0.5f
                ? Color.Lerp(_volatilityBaseColor, volatilityMidColor, resaleRatio * 2f)
                : Color.Lerp(volatilityMidColor, volatilityHighColor, (resaleRatio - 0.5f) * 2f);
        }
        SetText(marketStateText, _selectedInvestment.GetCurrentStateLabel());
        SetVolatilityBackground(incomeRiskPercent / 100f);
        SetMarketStateBackground(_selectedInvestment.MarketState);
        SetText(investmentProgressText, progressText);
        SetText(contributeProgressText, progressText);
        SetText(contributePromptInvestmentNameText, _selectedInvestment.ItemName);
        SetText(sellPromptInvestmentNameText, _selectedInvestment.ItemName);
        SetText(sellPromptValueText, FormatMoneyFor(_selectedInvestment, _selectedInvestment.GetSellValue()));
        SetIcon(_selectedInvestment.ItemSprite);
        SetProgress(GetContributionProgress(_selectedInvestment));
        SetPromptProgress(GetContributionProgress(_selectedInvestment));
        UpdateCurrencyIcons(_selectedInvestment);
    }

    /// <summary>
    /// On the first call it scans every descendant, inactive ones included, for objects named
    /// OrcMoney_Icon outside the debt containers, and pairs each with a sibling named CoinIcon. The
    /// cached pairs are then toggled for the selected investment's currency. Icons added after the
    /// first call are not picked up.
    /// </summary>
    private void UpdateCurrencyIcons(InvestData investment)
    {
        bool showOrc = investment != null && investment.moneyInventory == MoneyType.Orc;
        if (_currencyIconPairs == null)
        {
            _currencyIconPairs = new List<KeyValuePair<GameObject, GameObject>>();
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform orcIcon = transforms[i];
                if (orcIcon == null || orcIcon.name != "OrcMoney_Icon" || orcIcon.parent == null)
                {
                    continue;
                }
                if (IsDebtCurrencyContainer(orcIcon.parent))
                {
                    continue;
                }
                GameObject coinIcon = null;
                Transform parent = orcIcon.parent;
                for (int childIndex = 0; childIndex < parent.childCount; childIndex++)
                {
                    if (parent.GetChild(childIndex).name == "CoinIcon")
                    {
                        coinIcon = parent.GetChild(childIndex).gameObject;
                        break;
                    }
                }
                _currencyIconPairs.Add(new KeyValuePair<GameObject, GameObject>(orcIcon.gameObject, coinIcon));
            }
        }

        for (int pairIndex = 0; pairIndex < _currencyIconPairs.Count; pairIndex++)
        {
            GameObject orcIcon = _currencyIconPairs[pairIndex].Key;
            GameObject coinIcon = _currencyIconPairs[pairIndex].Value;
            if (orcIcon != null)
            {
                orcIcon.SetActive(showOrc);
            }
            if (coinIcon != null)
            {
                // The coin is shown when the currency is not Orc, or when a pair has no Orc icon,
                // so a row never ends up with neither icon.
                coinIcon.SetActive(!showOrc || orcIcon == null);
            }
        }
    }

    /// <summary>
    /// Toggles the debt rows in the same way, but by the displayed debt currency rather than the
    /// selected investment's currency.
    /// </summary>
    private void UpdateDebtCurrencyIcons(MoneyType currency)
    {
        EnsureDebtCurrencyIconPairs();
        bool showOrc = currency == MoneyType.Orc;

        for (int pairIndex = 0; pairIndex < _debtCurrencyIconPairs.Count; pairIndex++)
        {
            GameObject orcIcon = _debtCurrencyIconPairs[pairIndex].Key;
            GameObject coinIcon = _debtCurrencyIconPairs[pairIndex].Value;

            if (orcIcon != null)
            {
                orcIcon.SetActive(showOrc);
            }

            if (coinIcon != null)
            {
                coinIcon.SetActive(!showOrc || orcIcon == null);
            }
        }
    }

    /// <summary>
    /// Fewer than two entries means a debt text or the template was missing last time. The list is
    /// then cleared and the lookup retried on each overview refresh.
    /// </summary>
    private void EnsureDebtCurrencyIconPairs()
    {
        if (_debtCurrencyIconPairs != null && _debtCurrencyIconPairs.Count >= 2)
        {
            return;
        }

        if (_debtCurrencyIconPairs == null)
        {
            _debtCurrencyIconPairs = new List<KeyValuePair<GameObject, GameObject>>();
        }
        else
        {
            _debtCurrencyIconPairs.Clear();
        }

        // The template is an Orc icon from outside the debt containers, cloned into any debt row
        // that lacks one.
        GameObject orcTemplate = FindOrcCurrencyIconTemplate();
        AddDebtCurrencyIconPair(dailyDebtValueText, orcTemplate);
        AddDebtCurrencyIconPair(totalDebtValueText, orcTemplate);
    }

    /// <summary>
    /// Looks only at direct children of the value text's parent. A missing Orc icon is cloned from
    /// the template and named OrcMoney_Icon, so a later rebuild finds it instead of cloning again;
    /// it is aligned to the coin and starts hidden. A pair is added when at least one of the two
    /// icons exists.
    /// </summary>
    private void AddDebtCurrencyIconPair(TextMeshProUGUI valueText, GameObject template)
    {
        if (valueText == null || valueText.transform.parent == null)
        {
            return;
        }

        Transform parent = valueText.transform.parent;
        GameObject coinIcon = FindImmediateChild(parent, "CoinIcon");
        GameObject orcIcon = FindImmediateChild(parent, "OrcMoney_Icon");

        if (orcIcon == null && template != null)
        {
            orcIcon = Instantiate(template, parent, false);
            orcIcon.name = "OrcMoney_Icon";
            AlignOrcIconWithCoin(orcIcon, coinIcon);
            orcIcon.SetActive(false);
        }

        if (orcIcon != null || coinIcon != null)
        {
            _debtCurrencyIconPairs.Add(new KeyValuePair<GameObject, GameObject>(orcIcon, coinIcon));
        }
    }

    private GameObject FindOrcCurrencyIconTemplate()
    {
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform candidate = transforms[i];
            if (candidate == null
                || candidate.name != "OrcMoney_Icon"
                || candidate.parent == null
                || IsDebtCurrencyContainer(candidate.parent))
            {
                continue;
            }

            return candidate.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Copies the coin's anchors and pivot, then places the Orc icon at the coin position, shifted
    /// left by half of any extra width. Example: Orc width 40 and coin width 30 shift it 5 units
    /// left; a narrower Orc icon is not shifted.
    /// </summary>
    private static void AlignOrcIconWithCoin(GameObject orcIcon, GameObject coinIcon)
    {
        RectTransform orcRect = orcIcon != null ? orcIcon.transform as RectTransform : null;
        RectTransform coinRect = coinIcon != null ? coinIcon.transform as RectTransform : null;
        if (orcRect == null || coinRect == null)
        {
            return;
        }

        orcRect.anchorMin = coinRect.anchorMin;
        orcRect.anchorMax = coinRect.anchorMax;
        orcRect.pivot = coinRect.pivot;

        Vector2 position = coinRect.anchoredPosition;
        float widthDifference = Mathf.Max(0f, orcRect.sizeDelta.x - coinRect.sizeDelta.x);
        position.x -= widthDifference * 0.5f;
        orcRect.anchoredPosition = position;
    }

    /// <summary>
    /// Searches direct children only, unlike FindChildRecursive, so icons nested deeper in a row
    /// are not matched.
    /// </summary>
    private static GameObject FindImmediateChild(Transform parent, string childName)
    {
        if (parent == null)
        {
            return null;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child != null && child.name == childName)
            {
                return child.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// Debt rows are recognised by container name. This keeps debt icons out of the general pair
    /// list and out of the template search.
    /// </summary>
    private static bool IsDebtCurrencyContainer(Transform container)
    {
        return container != null
            && (container.name == "DailyDebt_Container" || container.name == "TotalDebt_Container");
    }

    /// <summary>
    /// Does nothing when contributing is not allowed. The sell prompt closes first, so only one
    /// prompt is open at a time. The field is cleared and focused, with a number pad on touch
    /// keyboards.
    /// </summary>
    private void OpenContributePrompt()
    {
        if (!CanContribute())
        {
            return;
        }

        SetPromptActive(sellPrompt, false);
        SetPromptActive(contributePrompt, true);

        if (contributeInputField != null)
        {
            contributeInputField.shouldHideMobileInput = true;
            contributeInputField.keyboardType = TouchScreenKeyboardType.NumberPad;
            contributeInputField.text = string.Empty;
            contributeInputField.ActivateInputField();
        }
    }

    /// <summary>
    /// The amount is already clamped to the wallet and to the remaining daily room, so zero or
    /// unparsable input returns without effect. The contribution is recorded on the investment
    /// before the bank event carrying it is raised. The views are then refreshed without calling
    /// SelectInvestment.
    /// </summary>
    private void ConfirmContribution()
    {
        if (_selectedInvestment == null)
        {
            return;
        }

        int contributionAmount = GetContributionInputValue();
        if (contributionAmount <= 0)
        {
            return;
        }

        _selectedInvestment.SetSingleDayContribute(contributionAmount);
        BankEvent.Trigger(BankTransactionsTypes.Contribute, _selectedInvestment);
        SetPromptActive(contributePrompt, false);
        PopulateStats();
        PopulateFinancialOverview();
        RefreshActionState();
        var layout = GetComponent<InvestmentDashboardLayout>();
        if (layout != null)
        {
            layout.RefreshSelection(_selectedInvestment);
        }
    }

    /// <summary>
    /// Does nothing unless selling is allowed; closes the contribute prompt so only one prompt is
    /// open.
    /// </summary>
    private void OpenSellPrompt()
    {
        if (!CanSell())
        {
            return;
        }

        SetPromptActive(contributePrompt, false);
        SetPromptActive(sellPrompt, true);
    }

    /// <summary>
    /// CanSell is checked again, because state may have changed since the prompt opened. Completion
    /// is detected by the state becoming Sold after the bank event. If it did not, the method
    /// returns and the prompt stays open. On success the entry is removed, the grid rebuilt and the
    /// next selection chosen.
    /// </summary>
    private void ConfirmSell()
    {
        if (!CanSell())
        {
            return;
        }

        InvestData soldInvestment = _selectedInvestment;
        BankEvent.Trigger(BankTransactionsTypes.SellInvestment, soldInvestment);

        if (soldInvestment.InvestState != InvestStates.Sold)
        {
            return;
        }

        var layout = GetComponent<InvestmentDashboardLayout>();
        if (layout != null)
        {
            layout.ShowOverview();
        }

        _investments.Remove(soldInvestment);
        PopulateInvestmentGrid();
        PopulateFinancialOverview();
        SelectInvestment(selectFirstInvestmentOnRefresh && _investments.Count > 0 ? _investments[0] : null);
    }

    /// <summary>
    /// Reapplies the current selection, or refreshes the empty views when nothing is selected.
    /// </summary>
    private void RefreshSelection()
    {
        if (_selectedInvestment != null)
        {
            SelectInvestment(_selectedInvestment);
        }
        else
        {
            PopulateStats();
            PopulateFinancialOverview();
            RefreshActionState();
        }
    }

    /// <summary>
    /// The sell button is hidden entirely while the investment is collateral for a loan; otherwise
    /// it is shown and is interactable only when a sale is allowed. The cancel buttons are always
    /// enabled.
    /// </summary>
    private void RefreshActionState()
    {
        bool canContribute = CanContribute();
        bool isBankMortgaged = IsSelectedInvestmentBankMortgaged();
        bool canSell = CanSell();

        if (!canSell)
        {
            SetPromptActive(sellPrompt, false);
        }

        SetButtonActive(contributeButton, contributeInteractable, canContribute);
        SetSellButtonVisible(!isBankMortgaged);
        SetButtonActive(sellButton, sellInteractable, canSell);
        SetButtonActive(confirmContributeButton, confirmContributeInteractable, canContribute);
        SetButtonActive(confirmSellButton, confirmSellInteractable, canSell);
        SetButtonActive(cancelContributeButton, cancelContributeInteractable, true);
        SetButtonActive(cancelSellButton, cancelSellInteractable, true);
    }

    /// <summary>
    /// Requires the Bought state, no revealed scam, a positive wallet in the investment's currency
    /// and positive remaining daily room. Example: with a maximum of 500 and 500 already
    /// contributed, the remaining room is 0 and contributing is off.
    /// </summary>
    private bool CanContribute()
    {
        if (_selectedInvestment == null ||
            _selectedInvestment.InvestState != InvestStates.Bought ||
            _selectedInvestment.IsScamRevealed)
        {
            return false;
        }

        return GetContributionWalletBalance() > 0 && GetRemainingContribution(_selectedInvestment) > 0;
    }

    /// <summary>
    /// Orc investments read OrcCoinsQuantity; any other currency, and no selection, read
    /// CoinsQuantity. Without a MoneyHandler instance the stored _currentMoney is used.
    /// </summary>
    private int GetContributionWalletBalance()
    {
        if (MoneyHandler.instance == null)
        {
            return _currentMoney;
        }

        if (_selectedInvestment == null || _selectedInvestment.moneyInventory != MoneyType.Orc)
        {
            return MoneyHandler.instance.CoinsQuantity;
        }

        return MoneyHandler.instance.OrcCoinsQuantity;
    }

    /// <summary>
    /// Only Bought investments with no active bank loan on them can be sold, so Mortgaged ones
    /// never qualify.
    /// </summary>
    private bool CanSell()
    {
        return _selectedInvestment != null
            && _selectedInvestment.InvestState == InvestStates.Bought
            && !IsSelectedInvestmentBankMortgaged();
    }

    /// <summary>
    /// The loan lookup uses the npc name, so an investment without an npc never counts as
    /// mortgaged.
    /// </summary>
    private bool IsSelectedInvestmentBankMortgaged()
    {
        return FindBankLoanForInvestment(_selectedInvestment) != null;
    }

    /// <summary>
    /// Prefers the Button. The interactable is toggled only when no Button is assigned.
    /// </summary>
    private void SetSellButtonVisible(bool visible)
    {
        if (sellButton != null)
        {
            sellButton.gameObject.SetActive(visible);
            return;
        }

        if (sellInteractable != null)
        {
            sellInteractable.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The loan manager is found lazily, including inactive objects. Investments without an npc
    /// return null before any lookup.
    /// </summary>
    private BankLoanSave FindBankLoanForInvestment(InvestData investment)
    {
        if (investment == null || investment.npc == null)
        {
            return null;
        }

        if (bankLoanManager == null)
        {
            bankLoanManager = FindFirstObjectByType<BankLoanManager>(FindObjectsInactive.Include);
        }

        return bankLoanManager != null
            ? bankLoanManager.FindActiveLoan(BankCollateralType.Investment, investment.npc.npcName)
            : null;
    }

    /// <summary>
    /// Unparsable text parses to 0. The result is clamped between 0 and the smaller of wallet and
    /// remaining room. Example: text "900" with a wallet of 600 and 400 remaining gives 400; "-50"
    /// gives 0.
    /// </summary>
    private int GetContributionInputValue()
    {
        if (_selectedInvestment == null || contributeInputField == null)
        {
            return 0;
        }

        int requestedAmount = 0;
        int.TryParse(contributeInputField.text, out requestedAmount);
        int maxAffordable = Mathf.Min(GetContributionWalletBalance(), GetRemainingContribution(_selectedInvestment));
        return Mathf.Clamp(requestedAmount, 0, maxAffordable);
    }

    /// <summary>
    /// Empty text is left alone so the player can clear the field. The write-back skips
    /// notification so onValueChanged does not re-enter HandleContributionInputChanged. A clamped
    /// value of 0 is shown as an empty field.
    /// </summary>
    private void ClampContributionInput()
    {
        if (contributeInputField == null || _selectedInvestment == null || string.IsNullOrEmpty(contributeInputField.text))
        {
            return;
        }

        int clampedAmount = GetContributionInputValue();
        contributeInputField.SetTextWithoutNotify(clampedAmount > 0 ? clampedAmount.ToString() : string.Empty);
    }

    /// <summary>
    /// Never negative. Example: a maximum of 500 with 620 contributed gives 0, not -120.
    /// </summary>
    private int GetRemainingContribution(InvestData investment)
    {
        if (investment == null)
        {
            return 0;
        }

        return Mathf.Max(0, investment.maxDailyContribute - investment.DailyContribute);
    }

    /// <summary>
    /// A zero or negative maximum yields 0, which avoids dividing by zero. Example: 150 of 600
    /// gives 0.25; overshooting is clamped to 1.
    /// </summary>
    private float GetContributionProgress(InvestData investment)
    {
        if (investment == null || investment.maxDailyContribute <= 0)
        {
            return 0f;
        }

        return Mathf.Clamp01((float)investment.DailyContribute / investment.maxDailyContribute);
    }

    /// <summary>
    /// Invariant grouping gives, for example, "1,500 / 3,000" whatever the device culture.
    /// </summary>
    private string FormatContributionProgress(InvestData investment)
    {
        if (investment == null)
        {
            return string.Empty;
        }

        return investment.DailyContribute.ToString("N0", CultureInfo.InvariantCulture) + " / " +
            investment.maxDailyContribute.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Total assets is a plain count. Income uses moneyFormat, and net worth, a long, always uses
    /// moneyFormat. Both debt values follow the displayed debt currency, and their icons are
    /// toggled to match.
    /// </summary>
    private void PopulateFinancialOverview()
    {
        FinancialOverviewData overview = CalculateFinancialOverview();

        SetText(totalAssetsValueText, overview.totalAssets.ToString("N0", CultureInfo.InvariantCulture));
        SetText(totalIncomeValueText, FormatMoney(overview.totalIncome));
        SetText(netWorthValueText, string.Format(moneyFormat, overview.netWorth.ToString("N0", CultureInfo.InvariantCulture)));
        SetText(dailyDebtValueText, FormatMoneyForCurrency(overview.dailyDebt, overview.debtCurrency));
        SetText(totalDebtValueText, FormatMoneyForCurrency(overview.totalDebt, overview.debtCurrency));
        UpdateDebtCurrencyIcons(overview.debtCurrency);
    }

    /// <summary>
    /// Counts each non-null investment and each owned property that has state. Gross income sums
    /// projected investment returns plus only the non-negative property yields; a property with a
    /// negative yield still counts as an asset. Net income subtracts the daily debt in the Common
    /// currency, whichever currency is displayed. Example: returns 200 and 100, a property yield of
    /// 50 and a Common daily debt of 80 give 270.
    /// </summary>
    private FinancialOverviewData CalculateFinancialOverview()
    {
        FinancialOverviewData overview = default;

        for (int i = 0; i < _investments.Count; i++)
        {
            InvestData investment = _investments[i];
            if (investment == null)
            {
                continue;
            }

            overview.totalAssets++;
            overview.grossIncome += investment.GetProjectedReturnEstimate();
        }

        List<PropertyDataSave> properties = GetOwnedProperties();
        for (int i = 0; i < properties.Count; i++)
        {
            PropertyDataSave property = properties[i];
            if (property == null || property.state == null)
            {
                continue;
            }

            overview.totalAssets++;
            if (property.state.currentDailyYield >= 0)
            {
                overview.grossIncome += property.state.currentDailyYield;
            }
        }

        // Net worth comes from a snapshot of PlayerWealthService, not from the sums above.
        overview.netWorth = PlayerWealthService.Capture().NetWorth;
        overview.debtCurrency = GetDisplayedDebtCurrency();
        _debtOverviewService.GetDebtTotals(overview.debtCurrency, out overview.totalDebt, out overview.dailyDebt);
        // Reuses the daily figure already fetched when the displayed currency is Common; otherwise
        // it queries the Common debt separately.
        int commonDailyDebt = overview.debtCurrency == MoneyType.Common
            ? overview.dailyDebt
            : _debtOverviewService.GetDailyDebt(MoneyType.Common);
        overview.totalIncome = overview.grossIncome - commonDailyDebt;
        return overview;
    }

    /// <summary>
    /// Outside an active level context the debt is always shown in Common.
    /// </summary>
    private MoneyType GetDisplayedDebtCurrency()
    {
        if (!EarningCurrencyState.HasActiveLevelContext)
        {
            return MoneyType.Common;
        }

        return EarningCurrencyState.Current;
    }

    /// <summary>
    /// Falls back to GetOrCreate. An empty list is returned when storage is still null, so callers
    /// can loop without a null check.
    /// </summary>
    private List<PropertyDataSave> GetOwnedProperties()
    {
        propertiesStorage = propertiesStorage != null ? propertiesStorage : PropertiesStorage.GetOrCreate();
        return propertiesStorage != null ? propertiesStorage.GetOwnedProperties() : new List<PropertyDataSave>();
    }

    /// <summary>
    /// Only active storages are searched, in no guaranteed order. A null list from a storage is
    /// skipped after logging.
    /// </summary>
    private void AddSceneInvestments(List<InvestData> target)
    {
        InvestmentsStorage[] storages = FindObjectsByType<InvestmentsStorage>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int storageIndex = 0; storageIndex < storages.Length; storageIndex++)
        {
            InvestmentsStorage storage = storages[storageIndex];
            if (storage == null)
            {
                continue;
            }

            List<InvestData> sceneInvestments = storage.DisplayCurrentInvestments();
            if (debugGridPopulation)
            {
                Debug.Log($"[InvestmentUI] Storage '{storage.name}' instance={storage.GetInstanceID()} currentInvestments={(sceneInvestments != null ? sceneInvestments.Count : -1)}", storage);
            }
            if (sceneInvestments == null)
            {
                continue;
            }

            for (int investmentIndex = 0; investmentIndex < sceneInvestments.Count; investmentIndex++)
            {
                InvestData investment = sceneInvestments[investmentIndex];
                if (investment == null || ContainsInvestment(target, investment))
                {
                    continue;
                }

                target.Add(investment);
            }
        }
    }

    /// <summary>
    /// Identity is the npc name compared without case. Entries without an npc are never reported as
    /// contained, so they are always appended.
    /// </summary>
    private bool ContainsInvestment(List<InvestData> investments, InvestData investment)
    {
        if (investments == null || investment == null || investment.npc == null)
        {
            return false;
        }

        for (int i = 0; i < investments.Count; i++)
        {
            InvestData candidate = investments[i];
            if (candidate == null || candidate.npc == null)
            {
                continue;
            }

            if (string.Equals(candidate.npc.npcName, investment.npc.npcName, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private string FormatMoney(int value)
    {
        return string.Format(moneyFormat, value.ToString("N0", CultureInfo.InvariantCulture));
    }

    private string FormatMoneyForCurrency(int value, MoneyType currency)
    {
        // Orc amounts use orcMoneyFormat; every other currency goes through moneyFormat.
        return currency == MoneyType.Orc
            ? string.Format(orcMoneyFormat, value.ToString("N0", CultureInfo.InvariantCulture))
            : FormatMoney(value);
    }

    private string FormatMoneyFor(InvestData investment, int value)
    {
        // Same split as FormatMoneyForCurrency, but keyed by the investment's own currency; a null
        // investment uses moneyFormat.
        return investment != null && investment.moneyInventory == MoneyType.Orc
            ? string.Format(orcMoneyFormat, value.ToString("N0", CultureInfo.InvariantCulture))
            : FormatMoney(value);
    }

    private string FormatPercent(float value)
    {
        return string.Format(percentFormat, value);
    }

    /// <summary>
    /// The static events keep a reference to this instance until UnregisterCallbacks removes it in
    /// OnDisable.
    /// </summary>
    private void RegisterCallbacks()
    {
        DebtOverviewService.DebtChanged += HandleDebtChanged;
        EarningCurrencyState.OnChanged += HandleEarningCurrencyChanged;

        if (contributeButton != null)
        {
            contributeButton.onClick.AddListener(OpenContributePrompt);
        }

        if (sellButton != null)
        {
            sellButton.onClick.AddListener(OpenSellPrompt);
        }

        if (confirmContributeButton != null)
        {
            confirmContributeButton.onClick.AddListener(ConfirmContribution);
        }

        if (cancelContributeButton != null)
        {
            cancelContributeButton.onClick.AddListener(CloseContributePrompt);
        }

        if (confirmSellButton != null)
        {
            confirmSellButton.onClick.AddListener(ConfirmSell);
        }

        if (cancelSellButton != null)
        {
            cancelSellButton.onClick.AddListener(CloseSellPrompt);
        }

        // Interactables are wired only where the matching Button is absent, so a single press
        // never fires both paths.
        RegisterInteractableFallback(contributeButton, contributeInteractable, HandleContributeInteractableClicked);
        RegisterInteractableFallback(sellButton, sellInteractable, HandleSellInteractableClicked);
        RegisterInteractableFallback(confirmContributeButton, confirmContributeInteractable, HandleConfirmContributeInteractableClicked);
        RegisterInteractableFallback(cancelContributeButton, cancelContributeInteractable, HandleCancelContributeInteractableClicked);
        RegisterInteractableFallback(confirmSellButton, confirmSellInteractable, HandleConfirmSellInteractableClicked);
        RegisterInteractableFallback(cancelSellButton, cancelSellInteractable, HandleCancelSellInteractableClicked);

        if (contributeInputField != null)
        {
            contributeInputField.onValueChanged.AddListener(HandleContributionInputChanged);
        }
    }

    private void UnregisterCallbacks()
    {
        DebtOverviewService.DebtChanged -= HandleDebtChanged;
        EarningCurrencyState.OnChanged -= HandleEarningCurrencyChanged;

        if (contributeButton != null)
        {
            contributeButton.onClick.RemoveListener(OpenContributePrompt);
        }

        if (sellButton != null)
        {
            sellButton.onClick.RemoveListener(OpenSellPrompt);
        }

        if (confirmContributeButton != null)
        {
            confirmContributeButton.onClick.RemoveListener(ConfirmContribution);
        }

        if (cancelContributeButton != null)
        {
            cancelContributeButton.onClick.RemoveListener(CloseContributePrompt);
        }

        if (confirmSellButton != null)
        {
            confirmSellButton.onClick.RemoveListener(ConfirmSell);
        }

        if (cancelSellButton != null)
        {
            cancelSellButton.onClick.RemoveListener(CloseSellPrompt);
        }

        UnregisterInteractableFallback(contributeButton, contributeInteractable, HandleContributeInteractableClicked);
        UnregisterInteractableFallback(sellButton, sellInteractable, HandleSellInteractableClicked);
        UnregisterInteractableFallback(confirmContributeButton, confirmContributeInteractable, HandleConfirmContributeInteractableClicked);
        UnregisterInteractableFallback(cancelContributeButton, cancelContributeInteractable, HandleCancelContributeInteractableClicked);
        UnregisterInteractableFallback(confirmSellButton, confirmSellInteractable, HandleConfirmSellInteractableClicked);
        UnregisterInteractableFallback(cancelSellButton, cancelSellInteractable, HandleCancelSellInteractableClicked);

        if (contributeInputField != null)
        {
            contributeInputField.onValueChanged.RemoveListener(HandleContributionInputChanged);
        }
    }

    /// <summary>
    /// Uses the same condition as UnregisterInteractableFallback, so the handler added here is the
    /// one removed there.
    /// </summary>
    private void RegisterInteractableFallback(Button button, BaseElementInteractable interactable, BaseElementInteractable.ButtonClickedHandler handler)
    {
        if (button == null && interactable != null)
        {
            interactable.OnButtonClicked += handler;
        }
    }

    private void UnregisterInteractableFallback(Button button, BaseElementInteractable interactable, BaseElementInteractable.ButtonClickedHandler handler)
    {
        if (button == null && interactable != null)
        {
            interactable.OnButtonClicked -= handler;
        }
    }

    private void HandleContributeInteractableClicked(BaseElementInteractable sender)
    {
        OpenContributePrompt();
    }

    private void HandleSellInteractableClicked(BaseElementInteractable sender)
    {
        OpenSellPrompt();
    }

    private void HandleConfirmContributeInteractableClicked(BaseElementInteractable sender)
    {
        ConfirmContribution();
    }

    private void HandleCancelContributeInteractableClicked(BaseElementInteractable sender)
    {
        CloseContributePrompt();
    }

    private void HandleConfirmSellInteractableClicked(BaseElementInteractable sender)
    {
        ConfirmSell();
    }

    private void HandleCancelSellInteractableClicked(BaseElementInteractable sender)
    {
        CloseSellPrompt();
    }

    /// <summary>
    /// Clamps first, so the preview uses the same amount that confirming would contribute.
    /// </summary>
    private void HandleContributionInputChanged(string value)
    {
        ClampContributionInput();
        RefreshContributionPreview(GetContributionInputValue());
    }

    /// <summary>
    /// Shows the projected daily gain from the typed amount. Example: an estimate of 120 now and
    /// 150 after contributing shows "+30/día". An amount of 0 restores the progress text in the
    /// same shared label.
    /// </summary>
    private void RefreshContributionPreview(int amount)
    {
        if (_selectedInvestment == null)
        {
            return;
        }

        int projectedDelta = _selectedInvestment.GetProjectedReturnAfterContribution(amount) -
            _selectedInvestment.GetProjectedReturnEstimate();
        SetText(contributeProgressText, amount > 0
            ? $"+{projectedDelta:N0}/día"
            : FormatContributionProgress(_selectedInvestment));
    }

    /// <summary>
    /// A hidden panel skips the refresh; the next show rebuilds the overview anyway.
    /// </summary>
    private void HandleDebtChanged()
    {
        if (IsVisible())
        {
            PopulateFinancialOverview();
        }
    }

    private void HandleEarningCurrencyChanged(MoneyType currency)
    {
        if (IsVisible())
        {
            PopulateFinancialOverview();
        }
    }

    private void CloseContributePrompt()
    {
        SetPromptActive(contributePrompt, false);
    }

    private void CloseSellPrompt()
    {
        SetPromptActive(sellPrompt, false);
    }

    /// <summary>
    /// Changes alpha, interactability and raycast blocking together. Without a CanvasGroup nothing
    /// changes.
    /// </summary>
    private void SetCanvasActive(bool active)
    {
        AutoResolveReferences();

        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = active ? 1f : 0f;
            _canvasGroup.interactable = active;
            _canvasGroup.blocksRaycasts = active;
        }
    }

    private void SetPromptActive(GameObject prompt, bool active)
    {
        if (prompt != null)
        {
            prompt.SetActive(active);
        }
    }

    /// <summary>
    /// With a Button assigned, its interactable flag is set and the interactable is always
    /// deactivated. Without one, the interactable alone carries the state.
    /// </summary>
    private void SetButtonActive(Button button, BaseElementInteractable interactable, bool active)
    {
        if (button != null)
        {
            button.interactable = active;
        }

        if (interactable != null)
        {
            interactable.SetActive(button == null && active);
        }
    }

    /// <summary>
    /// The image is disabled for a null sprite, so no plain rectangle is drawn.
    /// </summary>
    private void SetIcon(Sprite icon)
    {
        if (investmentIconImage == null)
        {
            return;
        }

        investmentIconImage.sprite = icon;
        investmentIconImage.enabled = icon != null;
        investmentIconImage.preserveAspect = true;
    }

    private void SetProgress(float progress)
    {
        if (investmentProgressBar != null)
        {
            investmentProgressBar.fillAmount = progress;
        }
    }

    private void SetPromptProgress(float progress)
    {
        if (contributeProgressBar != null)
        {
            contributeProgressBar.fillAmount = progress;
        }
    }

    /// <summary>
    /// The input is clamped to 0 to 1. At 0 the color is the base, at 0.5 the mid color and at 1
    /// the high color. Example: 0.75 blends halfway from mid to high.
    /// </summary>
    private void SetVolatilityBackground(float normalizedVolatility)
    {
        if (volatilityBackgroundImage == null)
        {
            return;
        }

        CacheVolatilityBaseColor();

        float volatility = Mathf.Clamp01(normalizedVolatility);
        if (volatility <= 0.5f)
        {
            volatilityBackgroundImage.color = Color.Lerp(_volatilityBaseColor, volatilityMidColor, volatility * 2f);
            return;
        }

        volatilityBackgroundImage.color = Color.Lerp(volatilityMidColor, volatilityHighColor, (volatility - 0.5f) * 2f);
    }

    /// <summary>
    /// Bear is red and Bull is green; Base and any other state are white.
    /// </summary>
    private void SetMarketStateBackground(InvestmentMarketState marketState)
    {
        if (marketStateBackgroundImage == null)
        {
            return;
        }

        switch (marketState)
        {
            case InvestmentMarketState.Bear:
                marketStateBackgroundImage.color = Color.red;
                break;
            case InvestmentMarketState.Bull:
                marketStateBackgroundImage.color = Color.green;
                break;
            default:
                marketStateBackgroundImage.color = Color.white;
                break;
        }
    }

    /// <summary>
    /// After clamping to 0 to 100, values 0 to 24 give "BAJO", 25 to 59 give "MEDIO", and 60 and
    /// above give "ALTO".
    /// </summary>
    private string FormatVolatilityLabel(int volatilityPercent)
    {
        int clamped = Mathf.Clamp(volatilityPercent, 0, 100);
        if (clamped < 25)
        {
            return "BAJO";
        }

        if (clamped < 60)
        {
            return "MEDIO";
        }

        return "ALTO";
    }

    /// <summary>
    /// Caches only once and only when the image exists, so a later call cannot capture an already
    /// tinted color.
    /// </summary>
    private void CacheVolatilityBaseColor()
    {
        if (_hasVolatilityBaseColor || volatilityBackgroundImage == null)
        {
            return;
        }

        _volatilityBaseColor = volatilityBackgroundImage.color;
        _hasVolatilityBaseColor = true;
    }

    private void SetText(TextMeshProUGUI text, string value)
    {
        if (text != null)
        {
            text.text = value;
        }
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, but the list is cleared at once, so new cards
    /// never mix with the old ones.
    /// </summary>
    private void ClearInvestmentCards()
    {
        for (int i = 0; i < _spawnedCards.Count; i++)
        {
            if (_spawnedCards[i] != null)
            {
                Destroy(_spawnedCards[i].gameObject);
            }
        }

        _spawnedCards.Clear();
    }

    /// <summary>
    /// Hides the shared information and cash objects while the panel shows and restores them
    /// otherwise.
    /// </summary>
    private void ApplyInformationVisibility(bool visible)
    {
        if (visible)
        {
            HideSharedObject(informationObjectToHide, ref _hasStoredInformationState, ref _informationWasActive);
            HideSharedObject(cashProfileObjectToHide, ref _hasStoredCashProfileState, ref _cashProfileWasActive);
        }
        else
        {
            RestoreInformationVisibility();
        }
    }

    private void RestoreInformationVisibility()
    {
        RestoreSharedObject(informationObjectToHide, ref _hasStoredInformationState, _informationWasActive);
        RestoreSharedObject(cashProfileObjectToHide, ref _hasStoredCashProfileState, _cashProfileWasActive);
    }

    /// <summary>
    /// The prior state is captured only on the first hide, so repeated hides do not record the
    /// hidden state as the original.
    /// </summary>
    private void HideSharedObject(GameObject target, ref bool hasStoredState, ref bool wasActive)
    {
        if (target == null)
        {
            return;
        }

        if (!hasStoredState)
        {
            wasActive = target.activeSelf;
            hasStoredState = true;
        }

        target.SetActive(false);
    }

    /// <summary>
    /// Clears the flag after restoring, so the next hide captures a fresh state.
    /// </summary>
    private void RestoreSharedObject(GameObject target, ref bool hasStoredState, bool wasActive)
    {
        if (!hasStoredState || target == null)
        {
            return;
        }

        target.SetActive(wasActive);
        hasStoredState = false;
    }

    /// <summary>
    /// Requires the object to be active in the hierarchy, and either no CanvasGroup or an alpha
    /// above 0.5.
    /// </summary>
    private bool IsVisible()
    {
        if (!gameObject.activeInHierarchy)
        {
            return false;
        }

        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        return _canvasGroup == null || _canvasGroup.alpha > 0.5f;
    }

    /// <summary>
    /// Fills only references that are still null, searching this panel's descendants by object
    /// name. Some steps repeat on every call: the volatility title text is rewritten, the progress
    /// bars are re-resolved when they are not named ProgressBar, and the dashboard layout Ensure
    /// runs.
    /// </summary>
    private void AutoResolveReferences()
    {
        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        if (propertiesStorage == null)
        {
            propertiesStorage = PropertiesStorage.GetOrCreate();
        }

        if (investmentManager == null)
        {
            investmentManager = FindFirstObjectByType<MoneyInvestmentManager>();
        }

        if (bankLoanManager == null)
        {
            bankLoanManager = FindFirstObjectByType<BankLoanManager>(FindObjectsInactive.Include);
        }

        if (investmentGrid == null)
        {
            investmentGrid = FindChildTransform(transform, "InvestmentGrid");
        }

        if (emptyGridText == null)
        {
            emptyGridText = FindText(transform, "InvestmentGridEmptyText");
        }

        if (investmentCardTemplate == null)
        {
            Transform templateTransform = FindChildTransform(transform, "InvestmentCardTemplate");
            if (templateTransform != null)
            {
                investmentCardTemplate = templateTransform.gameObject;
            }
        }

        // Found again on each call to scope later searches. Each string is matched against a
        // single object's name, so a name containing slashes is not treated as a path.
        Transform infoSection = FindChildTransform(transform, "Investment_InfoSection");
        Transform actionButtons = FindChildTransform(transform, "Sell/Contribute/Buttons");
        Transform contributeRoot = FindChildTransform(transform, "ContributeToInvestment_Prompt");
        Transform sellRoot = FindChildTransform(transform, "SellInvestment_Prompt");

        if (statsPanel == null)
        {
            Transform statsTransform = FindChildTransform(transform, "Investment Stats");
            if (statsTransform != null)
            {
                statsPanel = statsTransform.gameObject;
            }
        }

        if (investmentNameText == null)
        {
            investmentNameText = FindText(infoSection, "InvestmentNameText");
        }

        if (descriptionText == null)
        {
            descriptionText = FindText(infoSection, "DescriptionText");
        }

        if (currentYieldValueText == null)
        {
            currentYieldValueText = FindText(infoSection, "CurrentYield_Value");
        }

        if (currentReturnValueText == null)
        {
            currentReturnValueText = FindText(infoSection, "CurrentReturn%_Value");
        }

        if (totalReturnValueText == null)
        {
            // Names are tried in order and the first found wins.
            totalReturnValueText = FindText(infoSection, "TotalReturn_Value", "TotalReturnt_Value");
        }

        if (sellValueText == null)
        {
            // Falls back to a SellValue_Container anywhere under the panel when the info section
            // has no match.
            sellValueText = FindText(infoSection, "SellValue_Value")
                ?? FindTextInContainer("SellValue_Container", "SellValue_Value");
        }

        if (volatilityText == null)
        {
            volatilityText = FindText(infoSection, "VolatilityLevel_Text");
        }

        // Rewritten on every call, so any text set in the editor is replaced.
        SetText(FindText(infoSection, "VolatilityTitle_Text"), "var. ingreso:");

        if (marketStateText == null)
        {
            marketStateText = FindText(infoSection, "MarketState_Text", "MarketCondition_Text");
        }

        // Created only when no market label was found. CreateMarketStateText clones the volatility
        // row or builds a bare text object.
        if (marketStateText == null)
        {
            marketStateText = CreateMarketStateText(infoSection);
        }

        if (volatilityBackgroundImage == null)
        {
            volatilityBackgroundImage = FindImage(infoSection, "VolatilityLevel_Background");
        }

        // Resolved after CreateMarketStateText, so a background it renamed to
        // MarketState_Background is found here.
        if (marketStateBackgroundImage == null)
        {
            marketStateBackgroundImage = FindImage(infoSection, "MarketState_Background");
        }

        // Runs after the volatility and market texts are resolved, because it compares each text
        // against them to tell value labels from titles.
        ConfigureRiskRows(infoSection);

        if (investmentProgressText == null)
        {
            investmentProgressText = FindText(infoSection, "Progress_text_value");
        }

        if (investmentIconImage == null)
        {
            investmentIconImage = FindImage(infoSection, "InvestmentIcon_Icon", "InvestmentIcon", "Icon");
        }

        // Re-resolved whenever the assigned image is not named ProgressBar, preferring the one
        // inside InvestmentProgress.
        if (investmentProgressBar == null || investmentProgressBar.name != "ProgressBar")
        {
            investmentProgressBar = FindImageInContainer(infoSection, "InvestmentProgress", "ProgressBar");
        }

        if (contributePrompt == null && contributeRoot != null)
        {
            contributePrompt = contributeRoot.gameObject;
        }

        if (sellPrompt == null && sellRoot != null)
        {
            sellPrompt = sellRoot.gameObject;
        }

        if (contributeInputField == null)
        {
            contributeInputField = FindComponent<TMP_InputField>(contributeRoot, "InputField (TMP)");
        }

        if (contributePromptInvestmentNameText == null)
        {
            contributePromptInvestmentNameText = FindText(contributeRoot, "InvestmentNameText");
        }

        if (contributeProgressText == null)
        {
            contributeProgressText = FindText(contributeRoot, "Progress_text_value");
        }

        if (contributeProgressBar == null || contributeProgressBar.name != "ProgressBar")
        {
            contributeProgressBar = FindImageInContainer(contributeRoot, "InvestmentProgress", "ProgressBar");
        }

        if (totalAssetsValueText == null)
        {
            totalAssetsValueText = FindTextInContainer("TotalAssets_Container", "TotalAssets_Value");
        }

        if (totalIncomeValueText == null)
        {
            // The second name is a fallback when no TotalIncome_Value exists in that container.
            totalIncomeValueText = FindTextInContainer("TotalIncome_Container", "TotalIncome_Value", "TotalAssets_Value");
        }

        if (netWorthValueText == null)
        {
            netWorthValueText = FindTextInContainer("NetWorth_Container", "NetWorth_Value");
        }

        if (dailyDebtValueText == null)
        {
            dailyDebtValueText = FindTextInContainer("DailyDebt_Container", "DailyDebt_Value");
        }

        if (totalDebtValueText == null)
        {
            totalDebtValueText = FindTextInContainer("TotalDebt_Container", "TotalDebt_Value", "TotalDevt_Value");
        }

        // The action row and the prompts reuse the same button names and are told apart only by
        // the root searched.
        ResolveButton(actionButtons, "ContributeButton", ref contributeButton, ref contributeInteractable);
        ResolveButton(actionButtons, "SellButton", ref sellButton, ref sellInteractable);

        ResolveButton(contributeRoot, "ContributeButton", ref confirmContributeButton, ref confirmContributeInteractable);
        ResolveButton(contributeRoot, "CancelButton", ref cancelContributeButton, ref cancelContributeInteractable);

        if (sellPromptInvestmentNameText == null)
        {
            sellPromptInvestmentNameText = FindText(sellRoot, "InvestmentNameText");
        }

        if (sellPromptValueText == null)
        {
            sellPromptValueText = FindText(sellRoot, "SellValue_Value");
        }

        ResolveButton(sellRoot, "SellButton", ref confirmSellButton, ref confirmSellInteractable);
        ResolveButton(sellRoot, "CancelButton", ref cancelSellButton, ref cancelSellInteractable);

        if (informationObjectToHide == null)
        {
            // Searched among the ancestors' descendants, excluding this panel's own subtree.
            Transform informationTransform = FindSiblingOrAncestorChild("Information");
            if (informationTransform != null)
            {
                informationObjectToHide = informationTransform.gameObject;
            }
        }

        if (cashProfileObjectToHide == null)
        {
            Transform cashProfileTransform = FindSiblingOrAncestorChild("Cash_Portrait", "Cash Portrait", "CashProfile", "Cash Profile");
            if (cashProfileTransform != null)
            {
                cashProfileObjectToHide = cashProfileTransform.gameObject;
            }
        }

        InvestmentDashboardLayout.Ensure(gameObject);
    }

    private void ResolveButton(Transform root, string name, ref Button button, ref BaseElementInteractable interactable)
    {
        ResolveButton(root, new[] { name }, ref button, ref interactable);
    }

    /// <summary>
    /// Finds the first object matching any of the names, then fills only the Button and
    /// interactable that are still missing from that object.
    /// </summary>
    private void ResolveButton(
        Transform root,
        string[] names,
        ref Button button,
        ref BaseElementInteractable interactable)
    {
        Transform target = FindChildTransform(root, names);
        if (target == null)
        {
            return;
        }

        if (button == null)
        {
            button = target.GetComponent<Button>();
        }

        if (interactable == null)
        {
            interactable = target.GetComponent<BaseElementInteractable>();
        }
    }

    /// <summary>
    /// Rewrites the message on every call and toggles the label's visibility to match the empty
    /// state.
    /// </summary>
    private void SetGridEmptyState(bool isEmpty)
    {
        if (emptyGridText == null)
        {
            emptyGridText = FindText(transform, "InvestmentGridEmptyText");
        }

        if (emptyGridText == null)
        {
            return;
        }

        emptyGridText.text = emptyGridMessage;
        emptyGridText.gameObject.SetActive(isEmpty);
    }

    private TextMeshProUGUI FindText(Transform root, params string[] names)
    {
        Transform target = FindChildTransform(root, names);
        return target != null ? target.GetComponent<TextMeshProUGUI>() : null;
    }

    /// <summary>
    /// The container is searched from the panel root, then the names within it.
    /// </summary>
    private TextMeshProUGUI FindTextInContainer(string containerName, params string[] names)
    {
        Transform container = FindChildTransform(transform, containerName);
        return FindText(container, names);
    }

    /// <summary>
    /// Needs both the volatility and the market rows, and retries on later calls while either is
    /// missing. A missing resale row is cloned from the volatility row and its children renamed, so
    /// later calls find it under the resale names. The three rows are then stacked under one
    /// layout.
    /// </summary>
    private void ConfigureRiskRows(Transform infoSection)
    {
        if (_riskRowsConfigured || infoSection == null)
        {
            return;
        }

        RectTransform volatilityRow = FindChildTransform(infoSection, "VolatilityContainer") as RectTransform;
        RectTransform marketRow = FindChildTransform(infoSection, "MarketStateContainer") as RectTransform;
        if (volatilityRow == null || marketRow == null)
        {
            return;
        }

        RectTransform resaleRow = FindChildTransform(infoSection, "ResaleRiskContainer") as RectTransform;
        bool resaleRowWasMissing = resaleRow == null;
        if (resaleRow == null)
        {
            resaleRow = Instantiate(volatilityRow.gameObject, volatilityRow.parent).GetComponent<RectTransform>();
            resaleRow.name = "ResaleRiskContainer";
            TextMeshProUGUI resaleTitle = FindText(resaleRow, "VolatilityTitle_Text");
            if (resaleTitle != null)
            {
                resaleTitle.name = "ResaleRiskTitle_Text";
                resaleTitle.text = "riesgo venta:";
            }
            resaleRiskText = FindText(resaleRow, "VolatilityLevel_Text");
            if (resaleRiskText != null)
            {
                resaleRiskText.name = "ResaleRisk_Text";
            }
            resaleRiskBackgroundImage = FindImage(resaleRow, "VolatilityLevel_Background");
            if (resaleRiskBackgroundImage != null)
            {
                resaleRiskBackgroundImage.name = "ResaleRisk_Background";
            }
        }
        else
        {
            resaleRiskText = FindText(resaleRow, "ResaleRisk_Text");
            resaleRiskBackgroundImage = FindImage(resaleRow, "ResaleRisk_Background");
        }

        // The 40, 7 offset applies only on the call that cloned the resale row.
        Vector2 firstAnchoredPosition = volatilityRow.anchoredPosition
            + (resaleRowWasMissing ? new Vector2(40f, 7f) : Vector2.zero);
        RectTransform[] rows = { volatilityRow, resaleRow, marketRow };
        for (int index = 0; index < rows.Length; index++)
        {
            rows[index].anchorMin = volatilityRow.anchorMin;
            rows[index].anchorMax = volatilityRow.anchorMax;
            rows[index].pivot = volatilityRow.pivot;
            rows[index].localScale = Vector3.one;
            // Rows sit 28 units apart. Example: the volatility row at 0, 0 with a cloned resale
            // row gives 40, 7 then 40, -21 then 40, -49.
            rows[index].anchoredPosition = firstAnchoredPosition - new Vector2(0, 28 * index);
            rows[index].sizeDelta = new Vector2(240f, 24f);

            TextMeshProUGUI[] texts = rows[index].GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int textIndex = 0; textIndex < texts.Length; textIndex++)
            {
                TextMeshProUGUI text = texts[textIndex];
                text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                text.rectTransform.localScale = Vector3.one;
                text.margin = Vector4.zero;
                text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 24f);
                text.enableAutoSizing = true;
                text.fontSizeMin = 14f;
                text.fontSizeMax = 18f;
                text.fontSize = 18f;
                text.textWrappingMode = TextWrappingModes.NoWrap;

                // Value labels are centred at width 85, and their parent background moves to x 75
                // at 90 by 24. Other texts are treated as titles: right-aligned, width 126, x -53,
                // font 16. The third row's title is forced to "mercado:".
                if (text == volatilityText || text == resaleRiskText || text == marketStateText)
                {
                    text.rectTransform.anchoredPosition = Vector2.zero;
                    text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 85f);
                    text.alignment = TextAlignmentOptions.Center;
                    RectTransform label = text.transform.parent.GetComponent<RectTransform>();
                    label.anchorMin = label.anchorMax = new Vector2(0.5f, 0.5f);
                    label.pivot = new Vector2(0.5f, 0.5f);
                    label.localScale = Vector3.one;
                    label.anchoredPosition = new Vector2(75f, 0f);
                    label.sizeDelta = new Vector2(90f, 24f);
                }
                else
                {
                    text.fontSizeMax = 16f;
                    text.fontSize = 16f;
                    text.rectTransform.anchoredPosition = new Vector2(-53f, 0f);
                    text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 126f);
                    text.alignment = TextAlignmentOptions.Right;
                    if (index == 2)
                    {
                        text.text = "mercado:";
                    }
                }
            }

            UnityEngine.UI.Image[] images = rows[index].GetComponentsInChildren<UnityEngine.UI.Image>(true);
            for (int imageIndex = 0; imageIndex < images.Length; imageIndex++)
            {
                images[imageIndex].rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 24f);
            }
        }

        _riskRowsConfigured = true;
    }

    /// <summary>
    /// Prefers cloning the volatility row 42 units lower, renaming its title, background and value
    /// to market names; ConfigureRiskRows later restacks that row. Without a volatility row it
    /// builds a bare text object and copies the font, size, color and alignment from volatilityText
    /// when that exists.
    /// </summary>
    private TextMeshProUGUI CreateMarketStateText(Transform infoSection)
    {
        if (infoSection == null)
        {
            return null;
        }

        Transform volatilityContainer = FindChildTransform(infoSection, "VolatilityContainer");
        if (volatilityContainer != null)
        {
            GameObject marketContainer = Instantiate(volatilityContainer.gameObject, volatilityContainer.parent);
            marketContainer.name = "MarketStateContainer";

            RectTransform containerRect = marketContainer.GetComponent<RectTransform>();
            if (containerRect != null)
            {
                containerRect.anchoredPosition += new Vector2(0f, -42f);
            }

            TextMeshProUGUI titleText = FindText(marketContainer.transform, "VolatilityTitle_Text");
            if (titleText != null)
            {
                titleText.name = "MarketStateTitle_Text";
                titleText.text = "mercado:";
            }

            UnityEngine.UI.Image titleBackground = FindImage(marketContainer.transform, "VolatilityLevel_Background");
            if (titleBackground != null)
            {
                titleBackground.name = "MarketState_Background";
            }

            TextMeshProUGUI valueText = FindText(marketContainer.transform, "VolatilityLevel_Text");
            if (valueText != null)
            {
                valueText.name = "MarketState_Text";
                valueText.text = string.Empty;
                return valueText;
            }
        }

        // Built with a CanvasRenderer so the text can render under the info section.
        GameObject marketObject = new GameObject(
            "MarketState_Text",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI));
        marketObject.transform.SetParent(infoSection, false);

        RectTransform rectTransform = marketObject.GetComponent<RectTransform>();
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = new Vector2(72f, -18f);
        rectTransform.sizeDelta = new Vector2(160f, 32f);

        TextMeshProUGUI text = marketObject.GetComponent<TextMeshProUGUI>();
        if (volatilityText != null)
        {
            text.font = volatilityText.font;
            text.fontSize = volatilityText.fontSize;
            text.color = volatilityText.color;
            text.alignment = volatilityText.alignment;
        }

        text.text = string.Empty;
        return text;
    }

    private UnityEngine.UI.Image FindImage(Transform root, params string[] names)
    {
        Transform target = FindChildTransform(root, names);
        return target != null ? target.GetComponent<UnityEngine.UI.Image>() : null;
    }

    /// <summary>
    /// Prefers the image inside the container, then any image with that name under root.
    /// </summary>
    private UnityEngine.UI.Image FindImageInContainer(Transform root, string containerName, string imageName)
    {
        Transform container = FindChildTransform(root, containerName);
        UnityEngine.UI.Image image = FindImage(container, imageName);
        return image != null ? image : FindImage(root, imageName);
    }

    private T FindComponent<T>(Transform root, params string[] names) where T : Component
    {
        Transform target = FindChildTransform(root, names);
        return target != null ? target.GetComponent<T>() : null;
    }

    /// <summary>
    /// Walks up from the parent, searching each ancestor's whole subtree depth-first for each name
    /// in order. Matches inside this panel are skipped, and the nearest ancestor with a match wins.
    /// </summary>
    private Transform FindSiblingOrAncestorChild(params string[] childNames)
    {
        Transform ancestor = transform.parent;
        while (ancestor != null)
        {
            for (int i = 0; i < childNames.Length; i++)
            {
                Transform candidate = FindChildRecursive(ancestor, childNames[i]);
                if (candidate != null && !candidate.IsChildOf(transform))
                {
                    return candidate;
                }
            }

            ancestor = ancestor.parent;
        }

        return null;
    }

    /// <summary>
    /// Names are tried in order; the first name with any match wins, even when a later name would
    /// match a shallower object.
    /// </summary>
    private Transform FindChildTransform(Transform root, params string[] names)
    {
        if (root == null || names == null)
        {
            return null;
        }

        for (int i = 0; i < names.Length; i++)
        {
            Transform found = FindChildRecursive(root, names[i]);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first in preorder, including root itself; the first match in child order is returned.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        if (root.name == childName)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildRecursive(root.GetChild(i), childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Totals for one overview refresh. netWorth is a long; the counts and amounts are ints, and
    /// debtCurrency selects how both debt values are shown.
    /// </summary>
    private struct FinancialOverviewData
    {
        public int totalAssets;
        public int grossIncome;
        public int totalIncome;
        public long netWorth;
        public int dailyDebt;
        public int totalDebt;
        public MoneyType debtCurrency;
    }
}
