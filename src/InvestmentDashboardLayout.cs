/*
 * Restyles an existing investment screen hierarchy at runtime. On first enable it looks up named
 * child objects, reparents and repositions them, and adds panels, labels and buttons built from
 * fonts, sprites and colors captured from that same hierarchy. The screen has two pages. The
 * overview has a financial strip, a scrolling grid and a summary card; the detail page has a
 * graph, a paged description and a funding panel. SetPage switches between them and moves shared
 * pieces such as the action buttons. RefreshSelection takes a newly selected investment and feeds
 * the summary and graph through RefreshReturnSummary and RefreshGraph, while Fit runs before each
 * canvas render to scale everything into the screen safe area.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class InvestmentDashboardLayout : MonoBehaviour
{
    /// <summary>
    /// Indexes _fonts and _fontMaterials: the three values map to slots 0 to 2, so both arrays have
    /// length 3 and an added role would need larger arrays.
    /// </summary>
    private enum TextRole
    {
        Normal,
        Bold,
        Shadow
    }

    /// <summary>
    /// Order matches the _metrics buttons and their captions in BuildDetail; RefreshGraph disables
    /// the button whose entry equals the current metric.
    /// </summary>
    private static readonly InvestmentGraphMetric[] DetailMetrics = { InvestmentGraphMetric.DailyPayout, InvestmentGraphMetric.SaleGain };

    private static readonly Color Green = new Color(0.65f, 0.94f, 0.34f);
    /// <summary>
    /// Filled by CaptureFont early in Build, before any Style call there reads them.
    /// </summary>
    private readonly TMP_FontAsset[] _fonts = new TMP_FontAsset[3];
    private readonly Material[] _fontMaterials = new Material[3];

    private readonly Button[] _metrics = new Button[2];
    private InvestmentGraphMetric _metric = InvestmentGraphMetric.DailyPayout;
    /// <summary>
    /// Four labels per axis, placed at thirds of the graph's span in BuildDetail and filled in
    /// RefreshGraph.
    /// </summary>
    private readonly TMP_Text[] _xTicks = new TMP_Text[4], _yTicks = new TMP_Text[4];
    private readonly Button[] _ranges = new Button[3];
    /// <summary>
    /// Days passed to the graph as its window; 7, 30 and 0 are the values of the three range
    /// buttons, and the button for 0 is captioned as showing everything.
    /// </summary>
    private int _window = 7;
    private RectTransform _root, _summary, _strip, _graphPanel, _descriptionPanel, _fundingPanel;
    private Transform _gridSection, _info, _stats, _actions, _progress, _description, _contribute, _sell;
    private Image _panelSkin;
    private Button _buttonSkin, _detailsButton, _back;
    private TMP_Text _capital, _capitalLabel, _currentROI, _currentROILabel, _mortgage, _roi, _graphEmpty, _pageLabel, _descriptionText;
    private Button _previous, _next;
    private TMP_Text _graphTitle, _graphDefinition, _zeroTick, _graphAxisLabel, _descriptionHeading;
    /// <summary>
    /// Whether the previous selection was a revealed scam, so RefreshSelection can detect a change
    /// of reveal state between calls.
    /// </summary>
    private bool _selectionWasRevealed;
    private RectTransform _outcomePanel;
    private TMP_Text _outcomeTitle, _outcomeAmount, _outcomePercent, _outcomeMath, _weeklyIncome;
    private InvestmentReturnGraph _graph;
    private InvestData _selection;
    private BankLoanManager _loans;
    private Canvas _canvas;
    /// <summary>
    /// _deep is true while the detail page shows; _compactContribution holds the last keyboard
    /// layout applied to the contribute prompt so it is rebuilt only on change.
    /// </summary>
    private bool _built, _deep, _compactContribution;
    /// <summary>
    /// Compared in Fit on every render to notice new description text and reset its paging.
    /// </summary>
    private string _lastDescription;

    public bool IsDetailOpen => _deep;

    /// <summary>
    /// Maps tutorial pages 0 to 5 to the element to highlight; before Build or for any other page
    /// it returns null. Pages 4 and 5 are searched by name each call, so they still resolve after
    /// SetPage reparents _actions.
    /// </summary>
    public RectTransform GetTutorialTarget(int page)
    {
        if (!_built) return null;
        switch (page)
        {
            case 0: return _panelSkin.rectTransform;
            case 1: return _summary;
            case 2: return _strip;
            case 3: return _detailsButton.transform as RectTransform;
            case 4: return Find(_actions, "ContributeButton") as RectTransform;
            case 5: return Find(_actions, "SellButton") as RectTransform;
            default: return null;
        }
    }

    /// <summary>
    /// Runs Fit first so the returned rect has the current scale and position. Page 0 uses the
    /// summary card and every other page the grid background; it reads _panelSkin, so Build must
    /// have run.
    /// </summary>
    public RectTransform GetTutorialCardArea(int page)
    {
        Fit();
        return page == 0 ? _summary : _panelSkin.rectTransform;
    }

    /// <summary>
    /// Adds the component only when the object lacks one.
    /// </summary>
    public static void Ensure(GameObject section)
    {
        if (section.GetComponent<InvestmentDashboardLayout>() == null)
            section.AddComponent<InvestmentDashboardLayout>();
    }

    /// <summary>
    /// Build runs once, on the first enable. Fit is hooked to Canvas.preWillRenderCanvases so the
    /// layout is refitted just before canvases update, and unhooked in OnDisable so a disabled
    /// component is not called.
    /// </summary>
    private void OnEnable()
    {
        if (!_built) Build();
        Canvas.preWillRenderCanvases += Fit;
    }

    private void OnDisable() { Canvas.preWillRenderCanvases -= Fit; }

    /// <summary>
    /// Order matters: fonts and the sprite and button skins are captured before any Style, Panel or
    /// Button call reads them, and both prompts are moved last so they draw above the panels added
    /// here. ShowOverview runs after _built is set, because SetPage returns early otherwise.
    /// </summary>
    private void Build()
    {
        _root = (RectTransform)transform;
        _canvas = GetComponentInParent<Canvas>();
        _loans = Object.FindFirstObjectByType<BankLoanManager>(FindObjectsInactive.Include);
        // The root takes the 1740 by 800 design size that Fit later scales; every position below
        // is an offset from its parent's center in this space.
        Place(_root, 0, -105, 1740, 800);
        _gridSection = Find(transform, "InvestmentGridSection");
        _info = Find(transform, "Investment_InfoSection");
        _stats = Find(_info, "Investment Stats");
        _actions = Find(_info, "Sell/Contribute/Buttons");
        _progress = Find(_info, "InvestmentProgress");
        _description = Find(_info, "Investment_Description_Container");
        // Its sprite and slicing settings are reused by Panel for every new panel.
        _panelSkin = Find(_gridSection, "Investment_GridBackground").GetComponent<Image>();
        // The sell button is the template for new buttons: Button copies its image, colors and
        // label.
        _buttonSkin = Find(_actions, "SellButton").GetComponent<Button>();
        // Each role takes font and material from an existing text: the button label for Normal,
        // the investment name for Bold and the market state for Shadow.
        CaptureFont(TextRole.Normal, _buttonSkin.GetComponentInChildren<TMP_Text>(true));
        CaptureFont(TextRole.Bold, Find(_info, "InvestmentNameText").GetComponent<TMP_Text>());
        CaptureFont(TextRole.Shadow, Find(_info, "MarketState_Text").GetComponent<TMP_Text>());
        _contribute = Find(transform, "ContributeToInvestment_Prompt");
        _sell = Find(transform, "SellInvestment_Prompt");
        BuildFinancialStrip();
        BuildGrid();
        BuildSummary();
        BuildDetail();
        LayoutPrompt(_contribute, true);
        LayoutPrompt(_sell, false);
        _contribute.SetAsLastSibling();
        _sell.SetAsLastSibling();
        _built = true;
        ShowOverview();
    }

    /// <summary>
    /// Moves the five existing summary blocks into a new strip and hides the original section.
    /// Block i is centered at -684 + 342i, so at -684, -342, 0, 342 and 684; the four dividers sit
    /// midway at -513 + 342i, e.g. -513 between blocks 0 and 1.
    /// </summary>
    private void BuildFinancialStrip()
    {
        var source = Find(transform, "Investment_FinancialOverviewSection");
        _strip = Panel(transform, "FinancialSummaryStrip", 0, 330, 1740, 140);
        // Parallel arrays: index i names the block, label and value of one figure.
        string[] items = { "TotalAssets_Container", "TotalIncome_Container", "NetWorth_Container", "DailyDebt_Container", "TotalDebt_Container" };
        string[] labels = { "TotalAssets_Text", "TotalIncome_Text", "NetWorth_Text", "DailyDebt_Label_Text", "TotalDebt_Label_Text" };
        string[] values = { "TotalAssets_Value", "TotalIncome_Value", "NetWorth_Value", "DailyDebt_Value", "TotalDebt_Value" };
        for (var i = 0; i < items.Length; i++)
        {
            var block = Find(source, items[i]);
            block.SetParent(_strip, false);
            Place(block, -684 + i * 342, 0, 320, 110);
            HideImages(block, false);
            Style(Find(block, labels[i]), 0, 28, 300, 38, 26, TextAlignmentOptions.Center);
            Style(Find(block, values[i]), -12, -23, 265, 50, 34, TextAlignmentOptions.Center, false, TextRole.Bold);
            CurrencyIcons(block, 140, -23);
            // Blocks 3 and 4, the daily and total debt figures, get a reddish value color after
            // Style has set white.
            if (i >= 3) Find(block, values[i]).GetComponent<TMP_Text>().color = new Color(1, 0.55f, 0.48f);
            if (i < 4) Rule(_strip, -513 + i * 342, 0, 1, 94);
        }
        source.gameObject.SetActive(false);
    }

    /// <summary>
    /// Fixes six 168-pixel columns: 6 × 168 + 5 × 12 spacing + 6 + 6 padding = 1080, exactly the
    /// viewport width passed to Scroll.
    /// </summary>
    private void BuildGrid()
    {
        Place(_gridSection, -305, -80, 1130, 640);
        var background = Find(_gridSection, "Investment_GridBackground");
        Place(background, 0, 0, 1130, 640);
        DarkInterior(background, 1094, 604);
        var content = (RectTransform)Find(background, "InvestmentGrid");
        Scroll(background, content, 1080, 584);
        var layout = content.GetComponent<GridLayoutGroup>();
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = 6;
        layout.cellSize = new Vector2(168, 168);
        layout.spacing = new Vector2(12, 16);
        layout.padding = new RectOffset(6, 6, 10, 10);
        layout.childAlignment = TextAnchor.UpperLeft;
        // An existing fitter is reused. == null uses Unity's null overload, which ?? would not, so a
        // missing or destroyed component is replaced.
        var fitter = content.GetComponent<ContentSizeFitter>();
        if (fitter == null) fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // Preferred height lets the content grow with the number of rows for the ScrollRect to
        // scroll; width comes from the stretch anchors set in Scroll.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var empty = Find(background, "InvestmentGridEmptyText");
        // Moved last so the empty-grid message draws above the viewport that Scroll added to the
        // same background.
        empty.SetAsLastSibling();
        Style(empty, 0, 0, 940, 200, 36, TextAlignmentOptions.Center, true);
    }

    /// <summary>
    /// Builds the summary card around the existing info section: reparents _info into a new panel,
    /// hides its own background, and positions name, icon, yield rows and risk rows. It adds labels
    /// for invested capital, total gain and mortgage state and a sale-outcome panel that SetPage
    /// shows only on the detail page.
    /// </summary>
    private void BuildSummary()
    {
        _summary = Panel(transform, "SelectedInvestmentSummary", 575, -80, 590, 640);
        _info.SetParent(_summary, false);
        Place(_info, 0, 0, 590, 640);
        Find(_info, "Investment_InfoBackground").gameObject.SetActive(false);
        Place(_stats, 0, 0, 590, 640);
        var identity = Find(_info, "InvestmentName_Container");
        HideImages(identity, true);
        Place(identity, 62, 243, 420, 112);
        Style(Find(identity, "InvestmentNameText"), 0, 0, 394, 108, 34, TextAlignmentOptions.MidlineLeft, true, TextRole.Bold);
        var icon = Find(_info, "InvestmentIcon_BG");
        Place(icon, -218, 243, 104, 104);
        Place(Find(icon, "InvestmentIcon_Icon"), 0, 0, 98, 98);
        Place(Find(icon, "InvestmentIcon_Border"), 0, 0, 118, 118);
        Rule(_info, 0, 172, 534, 1);
        Place(Find(_info, "YieldContainers"), 0, 0, 560, 400);
        SummaryRow("CurrentYield_Container", "CurrentYieldTitleText", "CurrentYield_Value", 124);
        SummaryRow("TotalReturn_Container", "TotalReturn_Title", "TotalReturn_Value", 65);
        SummaryRow("SellValue_Container", "SellValue_Title", "SellValue_Value", 6);
        SummaryRow("ROI%_Container", "ROI%_Tile", "CurrentReturn%_Value", -53);
        // The row titles take their captions from here, replacing whatever the scene held.
        Find(_info, "ROI%_Tile").GetComponent<TMP_Text>().text = "Pago diario / invertido";
        Find(_info, "SellValue_Title").GetComponent<TMP_Text>().text = "Valor de venta hoy";
        Find(_info, "TotalReturn_Title").GetComponent<TMP_Text>().text = "Dinero recibido";
        Find(_info, "CurrentYieldTitleText").GetComponent<TMP_Text>().text = "Pago diario (est.)";
        _currentROILabel = Label(_info, "AccumulatedROILabel", "Ingresos / capital", -140, -53, 250, 54, 26, TextAlignmentOptions.MidlineLeft);
        _currentROI = Label(_info, "CurrentAccumulatedROI", "—", 112, -53, 220, 54, 32, TextAlignmentOptions.MidlineRight, false, TextRole.Bold);
        _currentROI.color = Color.white;
        _capitalLabel = Label(_info, "CapitalLabel", "Dinero invertido", -140, 205, 250, 54, 26, TextAlignmentOptions.MidlineLeft);
        _capital = Label(_info, "InvestedCapital", "—", 112, 205, 255, 54, 30, TextAlignmentOptions.MidlineRight, false, TextRole.Bold);
        _mortgage = Label(_info, "MortgageStatus", "", 0, -348, 520, 80, 25, TextAlignmentOptions.Center, true, TextRole.Shadow);
        Rule(_info, 0, -90, 534, 1);
        string[] risks = { "VolatilityContainer", "ResaleRiskContainer", "MarketStateContainer" };
        // Risk rows stack downward 44 apart: y -122, -166 and -210.
        for (var i = 0; i < risks.Length; i++)
        {
            var row = Find(_info, risks[i]);
            Place(row, 0, -122 - i * 44, 540, 42);
            HideImages(row, true);
            var text = row.GetComponentsInChildren<TMP_Text>(true);
            foreach (var label in text)
            {
                // A text directly under the row is its title; a deeper text is the value, whose
                // parent moves to the right column and whose color becomes green.
                var isTitle = label.transform.parent == row;
                if (!isTitle) Place(label.transform.parent, 170, 0, 180, 40);
                Style(label.transform, isTitle ? -100 : 0f, 0, isTitle ? 320 : 175, 40, 26, isTitle ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight, false, isTitle ? TextRole.Normal : TextRole.Shadow);
                if (!isTitle) label.color = Green;
                else label.text = i == 1 ? "Riesgo al vender:" : i == 0 ? "Cambio en pagos:" : "Mercado:";
            }
        }

        // Detail-only panel that explains the gain or loss of selling today; RefreshReturnSummary
        // fills its four texts.
        _outcomePanel = Panel(_info, "SaleOutcome", 0, -28, 546, 232);
        _outcomeTitle = Label(_outcomePanel, "OutcomeTitle", "", 0, 83, 500, 38, 27, TextAlignmentOptions.Center);
        _outcomeAmount = Label(_outcomePanel, "OutcomeAmount", "", 0, 40, 500, 56, 48, TextAlignmentOptions.Center, false, TextRole.Bold);
        _outcomePercent = Label(_outcomePanel, "OutcomePercent", "", 0, -18, 500, 60, 21, TextAlignmentOptions.Center, true);
        _outcomeMath = Label(_outcomePanel, "OutcomeMath", "", 0, -80, 500, 56, 21, TextAlignmentOptions.Center, true);
        Label(_outcomePanel, "DebtExclusion", "Sin contar pagos de préstamos", 0, -132, 530, 30, 22, TextAlignmentOptions.Center);
        // ShowDetail does nothing with no selection, and RefreshSelection also disables this
        // button then.
        _detailsButton = Button(_summary, "OpenInvestmentDetail", "Ver detalle", 180, -275, 178, 80, ShowDetail);
        _actions.SetParent(_summary, false);
        Place(_actions, -90, -275, 360, 80);
        LayoutButton(Find(_actions, "SellButton"), -90, 0, 172, 80);
        LayoutButton(Find(_actions, "ContributeButton"), 90, 0, 172, 80);
    }

    /// <summary>
    /// Also called by SetPage to move rows between pages, so it only re-places and restyles
    /// existing objects and never adds any.
    /// </summary>
    private void SummaryRow(string name, string label, string value, float y)
    {
        var row = Find(_info, name);
        Place(row, 0, y, 540, 56);
        HideImages(row, false);
        Style(Find(row, label), -140, 0, 250, 54, 26, TextAlignmentOptions.MidlineLeft, true);
        Style(Find(row, value), 112, 0, 220, 54, 32, TextAlignmentOptions.MidlineRight, false, TextRole.Bold);
        CurrencyIcons(row, 260, 0);
    }

    /// <summary>
    /// Creates the detail page: metric and range tabs, the graph with its axis labels, the paged
    /// description panel, the funding panel and a back button. All are created active and hidden by
    /// the ShowOverview call at the end of Build.
    /// </summary>
    private void BuildDetail()
    {
        _graphPanel = Panel(transform, "InvestmentPerformancePanel", 300, 125, 1140, 550);
        string[] metricLabel = { "Lo que recibes cada día", "Tu ganancia si vendes" };
        for (var i = 0; i < _metrics.Length; i++)
        {
            // The metric is copied into a per-iteration local so each lambda captures its own
            // value instead of the shared loop counter.
            var metric = DetailMetrics[i];
            _metrics[i] = Button(_graphPanel, "GraphMetric" + metric, metricLabel[i], -270 + i * 540, 225, 525, 70, () =>
            {
                _metric = metric;
                RefreshGraph();
            });
        }
        _graphTitle = Label(_graphPanel, "GraphTitle", "", 0, 167, 1060, 42, 30, TextAlignmentOptions.MidlineLeft, false, TextRole.Bold);
        Label(_graphPanel, "ShowRangeLabel", "Mostrar:", -450, 113, 150, 40, 25);
        // Pairs with labels: 7, 30 and 0 days; RefreshGraph maps button index back to these same
        // values.
        int[] windows = { 7, 30, 0 };
        string[] labels = { "Últimos 7 días", "Últimos 30 días", "Todo" };
        for (var i = 0; i < 3; i++)
        {
            var range = windows[i];
            _ranges[i] = Button(_graphPanel, "HistoryRange" + range, labels[i], -215 + i * 290, 113, 275, 60, () =>
            {
                _window = range;
                RefreshGraph();
            });
        }

        _roi = Label(_graphPanel, "LatestRecordedPayment", "—", 0, 62, 1060, 38, 26, TextAlignmentOptions.MidlineLeft, false, TextRole.Bold);
        var graphNode = Node(_graphPanel, "ReturnGraph", 65, -55, 880, 170);
        _graph = graphNode.gameObject.AddComponent<InvestmentReturnGraph>();
        _graph.color = new Color(1, 0.83f, 0.3f);
        // The graph node spans x -375 to 505 and y -140 to 30. Y ticks start at -140 and step
        // 170/3, ending at 30; x ticks start at -375 and step 880/3, ending at 505.
        for (var i = 0; i < 4; i++)
        {
            _yTicks[i] = Label(_graphPanel, "ReturnAxis" + i, "", -450, -140 + i * 170f / 3, 140, 36, 23, TextAlignmentOptions.MidlineRight);
            _xTicks[i] = Label(_graphPanel, "DayAxis" + i, "", -375 + i * 880f / 3, -163, 110, 30, 23, TextAlignmentOptions.Center);
        }
        // Shown by RefreshGraph only when the value range crosses zero, at the height where zero
        // falls.
        _zeroTick = Label(_graphPanel, "ZeroReturnAxis", "0", -450, 0, 140, 30, 23, TextAlignmentOptions.MidlineRight);
        _graphAxisLabel = Label(_graphPanel, "HistoryAxisLabel", "Día de inversión", 0, -192, 1060, 30, 23, TextAlignmentOptions.Center);
        _weeklyIncome = Label(_graphPanel, "RecentIncomeComparison", "", 0, -222, 1060, 32, 23, TextAlignmentOptions.Center);
        _graphDefinition = Label(_graphPanel, "ReturnDefinition", "", 0, -245, 1060, 28, 22, TextAlignmentOptions.Center);
        // Overlays the graph area to show the message for no data or a single day.
        _graphEmpty = Label(_graphPanel, "HistoryEmptyState", "", 65, -55, 830, 120, 28, TextAlignmentOptions.Center, true);

        _descriptionPanel = Panel(transform, "InvestmentDescriptionPanel", 50, -283, 640, 234);
        _descriptionHeading = Label(_descriptionPanel, "DescriptionHeading", "Sobre esta inversión", -70, 75, 460, 40, 30, TextAlignmentOptions.MidlineLeft, false, TextRole.Bold);
        _description.SetParent(_descriptionPanel, false);
        Place(_description, 0, -20, 610, 140);
        HideImages(_description, true);
        _descriptionText = Find(_description, "DescriptionText").GetComponent<TMP_Text>();
        // Auto-size off with Page overflow keeps the font fixed and splits long text into pages,
        // stepped by the arrow buttons and reset in Fit when the text changes.
        Style(_descriptionText.transform, -70, 0, 440, 135, 26, TextAlignmentOptions.TopLeft, true);
        _descriptionText.enableAutoSizing = false;
        _descriptionText.overflowMode = TextOverflowModes.Page;
        _previous = Button(_descriptionPanel, "PreviousDescriptionPage", "‹", 230, 39, 72, 72, () => DescriptionPage(-1));
        _next = Button(_descriptionPanel, "NextDescriptionPage", "›", 230, -45, 72, 72, () => DescriptionPage(1));
        _pageLabel = Label(_descriptionPanel, "DescriptionPage", "", 230, 99, 110, 30, 22, TextAlignmentOptions.Center);

        _fundingPanel = Panel(transform, "InvestmentFundingPanel", 625, -243, 490, 180);
        Label(_fundingPanel, "FundingHeading", "Dinero para ampliar", 0, 55, 440, 40, 30, TextAlignmentOptions.Center, false, TextRole.Bold);
        _progress.SetParent(_fundingPanel, false);
        // Progress applies the shared layout, then the lines below override label, value and bar
        // positions to center them in this panel.
        Progress(_progress, -22, 450);
        Style(Find(_progress, "Progress_label"), 0, 40, 420, 30, 24, TextAlignmentOptions.Center);
        Style(Find(_progress, "Progress_text_value"), 0, 2, 420, 42, 28, TextAlignmentOptions.Center, false, TextRole.Bold);
        Place(Find(_progress, "Background"), 0, -40, 430, 22);
        Place(Find(_progress, "ProgressBar"), 0, -40, 418, 12);

        _back = Button(transform, "BackToInvestmentOverview", "Volver", -745, 448, 235, 80, ShowOverview);
    }

    /// <summary>
    /// Accepts null for no selection. scamRevealedNow is true when the item is a revealed scam that
    /// is new or was not revealed before; scamConcealedNow is true when switching away from a
    /// revealed scam to an unrevealed item. The previous state is stored before the _built check so
    /// the next comparison stays correct.
    /// </summary>
    public void RefreshSelection(InvestData item)
    {
        var scamRevealed = item != null && item.IsScamRevealed;
        var scamRevealedNow = scamRevealed && (item != _selection || !_selectionWasRevealed);
        var scamConcealedNow = item != _selection && _selectionWasRevealed && !scamRevealed;
        _selection = item;
        _selectionWasRevealed = scamRevealed;
        if (!_built) return;
        // Leaving a revealed scam restores the default metric and 7-day window.
        if (scamConcealedNow)
        {
            _metric = InvestmentGraphMetric.DailyPayout;
            _window = 7;
        }
        // On a fresh reveal the graph shows all history, using daily payouts if any recorded
        // sample had a positive payout and sale gain otherwise.
        if (scamRevealedNow)
        {
            _metric = InvestmentGraphMetric.SaleGain;
            foreach (var sample in item.PerformanceHistory)
                if (sample.hasDailyPayout && sample.dailyPayout > 0)
                {
                    _metric = InvestmentGraphMetric.DailyPayout;
                    break;
                }
            _window = 0;
        }
        _descriptionHeading.text = scamRevealed ? "Por qué falló" : "Sobre esta inversión";
        _descriptionHeading.color = scamRevealed ? new Color(1, 0.55f, 0.4f) : Color.white;
        _detailsButton.interactable = item != null;
        // Clearing the selection while the detail page is open returns to the overview.
        if (item == null && _deep) ShowOverview();
        // Orc amounts end in " Orc" and others start with "$ "; with the invariant N0 format 12345
        // becomes "$ 12,345" or "12,345 Orc".
        _capital.text = item == null
            ? "—"
            : (item.moneyInventory == MoneyType.Orc ? "" : "$ ")
            + item.InvestedCapital.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            + (item.moneyInventory == MoneyType.Orc ? " Orc" : "");
        RefreshReturnSummary();
        // Looks up an active loan with this investment as collateral, keyed by the NPC name; with
        // no loan manager, item or NPC the loan stays null.
        var mortgageLoan = _loans != null && item != null && item.npc != null
            ? _loans.FindActiveLoan(BankCollateralType.Investment, item.npc.npcName)
            : null;
        // The liquidation warning, for a loan with missed payments, wins over the mortgage tag,
        // which shows for any active loan or a Mortgaged state.
        var risk = mortgageLoan != null && mortgageLoan.missedPaymentStrikes > 0;
        _mortgage.text = risk ? "RIESGO DE LIQUIDACIÓN"
            : mortgageLoan != null || item != null && item.InvestState == InvestStates.Mortgaged ? "HIPOTECADO" : "";
        // A revealed scam adds its own line, after a line break when other text is already there.
        if (scamRevealed) _mortgage.text += (_mortgage.text.Length > 0 ? "\n" : "") + "ESTAFA REVELADA · Pagos detenidos";
        _mortgage.color = risk || scamRevealed ? new Color(1, 0.4f, 0.3f) : new Color(1, 0.83f, 0.3f);
        if (item != null)
        {
            Find(_info, "VolatilityLevel_Text").GetComponent<TMP_Text>().color = RiskColor(item.GetIncomeRiskPercent());
            Find(_info, "ResaleRisk_Text").GetComponent<TMP_Text>().color = RiskColor(item.GetResaleRiskPercent());
            Find(_info, "MarketState_Text").GetComponent<TMP_Text>().color = item.MarketState == InvestmentMarketState.Bull ? Green : item.MarketState == InvestmentMarketState.Bear ? new Color(1, 0.4f, 0.3f) : Color.white;
        }
        RefreshGraph();
    }

    /// <summary>
    /// Under 25 is green, 25 to 59 amber and 60 or more red; e.g. 40 gives amber.
    /// </summary>
    private static Color RiskColor(int percent)
    {
        return percent < 25 ? Green : percent < 60 ? new Color(1, 0.83f, 0.3f) : new Color(1, 0.4f, 0.3f);
    }

    /// <summary>
    /// Gain is lifetime earnings plus today's sale value minus invested capital, e.g. 300 + 800 −
    /// 1000 = +100. The loss flag comes from UnrecoveredCapital rather than the sign of gain, and
    /// it drives the labels and the red or green color.
    /// </summary>
    private void RefreshReturnSummary()
    {
        var loss = _selection != null && _selection.UnrecoveredCapital > 0;
        // Both terms are cast to long so the sum is done in 64 bits.
        var gain = _selection == null ? 0 : (long)_selection.LifetimeEarned + (long)_selection.GetSellValue() - _selection.InvestedCapital;
        _currentROILabel.text = _selection != null && _selection.IsScamRevealed
            ? (loss ? "Pérdida total" : "Ganancia total")
            : loss ? "Pérdida si vendes" : "Ganancia si vendes";
        _currentROI.text = _selection == null ? "—" : Money(gain, true);
        _currentROI.color = loss ? new Color(1, 0.4f, 0.3f) : Green;
        _outcomeTitle.text = _selection != null && _selection.IsScamRevealed
            ? (loss ? "Tu pérdida total" : "Tu ganancia total")
            : gain == 0 ? "Si vendes, recuperas lo invertido" : loss ? "Si vendes hoy, pierdes" : "Si vendes hoy, ganas";
        _outcomeAmount.text = _selection == null ? "—" : Money(gain, true);
        _outcomeAmount.color = _currentROI.color;
        // With no selection the percent and math lines are cleared and the amounts stay as dashes.
        if (_selection == null) { _outcomePercent.text = _outcomeMath.text = ""; return; }
        var percent = Mathf.Abs(_selection.TotalReturnPercent).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        // Three cases: no invested capital; a nonzero gain under 0.1 percent, which the "0.#"
        // format would print as 0; otherwise the absolute percent, e.g. 12.34 shown as "12.3" in
        // both sentences.
        _outcomePercent.text = _selection.InvestedCapital <= 0
            ? "Sin dinero invertido:\nporcentaje no disponible."
            : gain != 0 && Mathf.Abs(_selection.TotalReturnPercent) < .1f
                ? "Menos del 0.1%\nde lo invertido"
                : percent + "% de lo invertido\n" + (loss ? "Pierdes " : "Ganas ") + percent + " por cada 100";
        // Spells out the gain formula with unsigned amounts and the result.
        _outcomeMath.text = Money(_selection.LifetimeEarned) + " + " + Money(_selection.GetSellValue()) + " − " + Money(_selection.InvestedCapital) + " = " + Money(gain);
    }

    /// <summary>
    /// Negatives get a typographic minus and positives a plus only when signed; zero has no sign.
    /// E.g. −1500 gives "−$ 1,500" or "−1,500 Orc". The currency follows the current selection, not
    /// the amount.
    /// </summary>
    private string Money(long amount, bool signed = false)
    {
        var sign = amount < 0 ? "−" : signed && amount > 0 ? "+" : "";
        var value = System.Math.Abs(amount).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        return sign + (_selection != null && _selection.moneyInventory == MoneyType.Orc ? value + " Orc" : "$ " + value);
    }

    public void ShowOverview() { SetPage(false); }
    public void ShowDetail() { if (_selection != null) SetPage(true); }

    /// <summary>
    /// Rearranges shared objects for one page. The detail page moves the summary card left to x
    /// -575 and grows it to 800 tall, hides the strip and grid, and swaps the gain row for the
    /// capital, mortgage and outcome texts. It repeats each placement on every call, so either page
    /// can follow the other.
    /// </summary>
    private void SetPage(bool deep)
    {
        if (!_built) return;
        _deep = deep;
        _strip.gameObject.SetActive(!deep);
        _gridSection.gameObject.SetActive(!deep);
        _graphPanel.gameObject.SetActive(deep);
        _descriptionPanel.gameObject.SetActive(deep);
        _fundingPanel.gameObject.SetActive(deep);
        _back.gameObject.SetActive(deep);
        _detailsButton.gameObject.SetActive(!deep);
        Place(_summary, deep ? -575 : 575, deep ? 0 : -80, 590, deep ? 800 : 640);
        Place(Find(_summary, "DarkGreenInterior"), 0, 0, 554, deep ? 764 : 604);
        _capital.gameObject.SetActive(deep);
        _capitalLabel.gameObject.SetActive(deep);
        _mortgage.gameObject.SetActive(deep);
        // Hidden on both pages; its figure is shown by _currentROI and the outcome panel instead.
        Find(_info, "ROI%_Container").gameObject.SetActive(false);
        Find(_info, "CurrentYield_Container").gameObject.SetActive(!deep);
        _outcomePanel.gameObject.SetActive(deep);
        _currentROI.gameObject.SetActive(!deep);
        _currentROILabel.gameObject.SetActive(!deep);
        Place(_capitalLabel.transform, -125, 222, 280, 50);
        Place(_capital.transform, 145, 222, 235, 50);
        SummaryRow("TotalReturn_Container", "TotalReturn_Title", "TotalReturn_Value", deep ? 164 : 65);
        SummaryRow("SellValue_Container", "SellValue_Title", "SellValue_Value", deep ? 106 : 6);
        string[] risks = { "VolatilityContainer", "ResaleRiskContainer", "MarketStateContainer" };
        for (var i = 0; i < risks.Length; i++) Place(Find(_info, risks[i]), 0, (deep ? -204 : -122) - i * 44, 540, 42);
        // Lines named Divider by Rule inside _info are hidden on the detail page.
        foreach (Transform child in _info)
            if (child.name == "Divider") child.gameObject.SetActive(!deep);
        Place(_currentROI.transform, 112, deep ? -280 : -53, 220, 54);
        Place(_currentROILabel.transform, -140, deep ? -280 : -53, 250, 54);
        RefreshReturnSummary();
        Place(Find(_info, "InvestmentName_Container"), 62, deep ? 320 : 243, 420, 112);
        Place(Find(_info, "InvestmentIcon_BG"), -218, deep ? 320 : 243, 104, 104);
        Place(_info, 0, 0, 590, 640);
        // On the detail page the action buttons leave the card for the root, under the funding
        // panel at x 625.
        _actions.SetParent(deep ? transform : _summary, false);
        Place(_actions, deep ? 625 : -90, deep ? -355 : -275, deep ? 490 : 360, 80);
        LayoutButton(Find(_actions, "SellButton"), deep ? -125 : -90, 0, deep ? 230 : 172, 80);
        LayoutButton(Find(_actions, "ContributeButton"), deep ? 125 : 90, 0, deep ? 230 : 172, 80);
        Find(_actions, "ContributeButton").GetComponentInChildren<TMP_Text>(true).text = deep ? "Invertir más" : "Aportar";
        // Any open prompt closes on a page change, and both prompts are put back on top of the
        // sibling order.
        _contribute.gameObject.SetActive(false);
        _sell.gameObject.SetActive(false);
        _contribute.SetAsLastSibling();
        _sell.SetAsLastSibling();
        RefreshGraph();
    }

    /// <summary>
    /// Pushes the selection's history, window and metric into the graph, then reads back its
    /// Samples and value and day ranges to fill titles, the latest value, ticks and button states.
    /// It is called after every change to the metric, window, selection or page, and does nothing
    /// before Build.
    /// </summary>
    private void RefreshGraph()
    {
        if (_graph == null) return;
        var scamRevealed = _selection != null && _selection.IsScamRevealed;
        // -1 means no collapse day; the axis label mentions the stop day only for zero or more.
        var scamDay = scamRevealed ? _selection.RecordedScamCollapseDay : -1;
        _graph.SetHistory(_selection?.PerformanceHistory, _window, _metric, scamDay, scamRevealed);
        var payments = _metric == InvestmentGraphMetric.DailyPayout;
        var currency = _selection != null && _selection.moneyInventory == MoneyType.Orc ? "Orc" : "$";
        _graphTitle.text = (scamRevealed ? "ESTAFA REVELADA · " : "")
            + (payments ? "Dinero recibido (" + currency + ")" : "Ganancia o pérdida (" + currency + ")");
        _graphTitle.color = scamRevealed ? new Color(1f, 0.4f, 0.3f) : Color.white;
        _graphAxisLabel.text = "Día de inversión" + (scamRevealed && scamDay >= 0 ? " · Pagos detenidos desde el día " + scamDay : "");
        _graphDefinition.text = payments
            ? "Los pagos pueden cambiar. Sin contar pagos de préstamos."
            : "Desde la compra: recibido + venta − invertido. Sin contar préstamos.";
        // The last sample in the graph's current window, or null when the window holds none.
        var latest = _graph.Samples.Count > 0 ? _graph.Samples[_graph.Samples.Count - 1] : null;
        _roi.text = "Último día registrado: " + (latest == null ? "—" : Money(payments ? latest.dailyPayout : latest.SaleGain, !payments));
        _roi.color = latest != null && !payments && latest.SaleGain < 0 ? new Color(1f, 0.4f, 0.3f) : Green;
        // No samples and a single sample each get an explanatory message; two or more clear it.
        _graphEmpty.text = latest == null ? "Aún no hay datos para estos días.\nEl gráfico se actualiza al terminar cada día."
            : _graph.Samples.Count == 1 ? "Primer día registrado.\nLa línea aparecerá cuando haya más datos." : "";
        _weeklyIncome.text = payments ? RecentIncomeComparison() : "0 = sin ganar ni perder · La ganancia cuenta desde la compra";
        // zeroY maps zero into the -140 to 30 span: with min -50 and max 150 the fraction is
        // 50/200 = 0.25, so zeroY = -140 + 0.25 × 170 = -97.5.
        var zeroVisible = latest != null && _graph.MinReturn < 0 && _graph.MaxReturn > 0;
        var zeroY = Mathf.Lerp(-140f, 30f, -_graph.MinReturn / (_graph.MaxReturn - _graph.MinReturn));
        _zeroTick.gameObject.SetActive(zeroVisible);
        Place(_zeroTick.transform, -450, zeroY, 140, 30);
        for (var i = 0; i < 4; i++)
        {
            // Tick i shows the value at fraction i/3 of the range. Y ticks within 30 of a visible
            // zero tick are hidden to avoid overlap, and the middle x ticks hide when the day span
            // is under 3.
            var min = Mathf.Lerp(_graph.MinReturn, _graph.MaxReturn, i / 3f);
            _yTicks[i].text = CompactAmount(min);
            _xTicks[i].text = Mathf.RoundToInt(Mathf.Lerp(_graph.MinDay, _graph.MaxDay, i / 3f)).ToString();
            _xTicks[i].gameObject.SetActive(latest != null && (_graph.MaxDay - _graph.MinDay >= 3 || i == 0 || i == 3));
            _yTicks[i].gameObject.SetActive(latest != null && (!zeroVisible || Mathf.Abs(-140f + i * 170f / 3 - zeroY) >= 30));
        }
        // A range or metric button is disabled while it is the current choice, which marks it as
        // the selected tab.
        for (var i = 0; i < _ranges.Length; i++)
            _ranges[i].interactable = _window != (i == 1 ? 30 : i == 0 ? 7 : 0);
        for (var i = 0; i < _metrics.Length; i++) _metrics[i].interactable = _metric != DetailMetrics[i];
    }

    /// <summary>
    /// Compares the 7 days ending at the last recorded day with the 7 before: last day 20 gives
    /// days 14 to 20 and 7 to 13. A period with a gap or a missing payout reads as missing data.
    /// </summary>
    private string RecentIncomeComparison()
    {
        var history = _selection?.PerformanceHistory;
        if (history == null || history.Count == 0) return "Últimos 7 días: sin datos · 7 anteriores: sin datos";
        var latest = history[history.Count - 1].day;
        var recentComplete = TryPeriodIncome(history, latest - 6, latest, out var recent);
        var previousComplete = TryPeriodIncome(history, latest - 13, latest - 7, out var previous);
        return "Últimos 7 días: " + (recentComplete ? Money(recent) : "faltan datos") + " · 7 anteriores: " + (previousComplete ? Money(previous) : "faltan datos");
    }

    /// <summary>
    /// Sums daily payouts for days first to last inclusive and returns true only if each day
    /// appears once, in order, with a payout. It tracks the next expected day over the whole list,
    /// so a gap, repeat or out-of-order day fails; days 3, 4, 5 for first 3 and last 5 end with
    /// expected 6 = last + 1. A first day below 1 fails, so a period reaching before day 1 is
    /// incomplete.
    /// </summary>
    internal static bool TryPeriodIncome(IReadOnlyList<InvestmentPerformanceSample> history, int first, int last, out long total)
    {
        total = 0;
        if (first < 1 || last < first || history == null) return false;
        var expected = first;
        foreach (var sample in history)
            if (sample.day >= first && sample.day <= last)
            {
                if (sample.day != expected || !sample.hasDailyPayout) return false;
                total += sample.dailyPayout;
                ++expected;
            }
        return expected == last + 1;
    }

    /// <summary>
    /// Millions from 1,000,000 and thousands from 10,000, both with one optional decimal: 2,345,678
    /// gives "2.3M", 15,400 gives "15.4k" and 9,999 stays "9,999".
    /// </summary>
    private static string CompactAmount(float value)
    {
        if (Mathf.Abs(value) >= 1000000) return (value / 1000000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
        if (Mathf.Abs(value) >= 10000) return (value / 1000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k";
        return value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Static helper for grid cards: clears image materials, adds or reuses a gold Outline left
    /// disabled, and lets the mortgage text auto-size between 13 and 16 with wrapping.
    /// </summary>
    public static void StyleCard(GameObject card)
    {
        foreach (var image in card.GetComponentsInChildren<Image>(true)) image.material = null;
        var border = card.GetComponent<Outline>();
        if (border == null) border = card.AddComponent<Outline>();
        border.effectColor = new Color(1, 0.84f, 0.2f);
        border.effectDistance = new Vector2(5, -5);
        border.enabled = false;
        var mortgage = Find(card.transform, "MortgageText");
        if (mortgage != null)
        {
            var text = mortgage.GetComponent<TMP_Text>();
            text.enableAutoSizing = true;
            text.fontSizeMin = 13;
            text.fontSizeMax = 16;
            text.textWrappingMode = TextWrappingModes.Normal;
        }
    }

    /// <summary>
    /// Steps the shown page by delta, clamped to 1 through the page count; text with no pages
    /// counts as one page.
    /// </summary>
    private void DescriptionPage(int delta)
    {
        _descriptionText.pageToDisplay = Mathf.Clamp(_descriptionText.pageToDisplay + delta, 1, Mathf.Max(1, _descriptionText.textInfo.pageCount));
        UpdateDescriptionNavigation();
    }

    /// <summary>
    /// Arrows and counter show only with two or more pages, and each arrow is disabled at its end.
    /// </summary>
    private void UpdateDescriptionNavigation()
    {
        var pages = Mathf.Max(1, _descriptionText.textInfo.pageCount);
        _previous.interactable = _descriptionText.pageToDisplay > 1;
        _next.interactable = _descriptionText.pageToDisplay < pages;
        _pageLabel.text = _descriptionText.pageToDisplay + " / " + pages;
        _previous.gameObject.SetActive(pages > 1);
        _next.gameObject.SetActive(pages > 1);
        _pageLabel.gameObject.SetActive(pages > 1);
    }

    /// <summary>
    /// New description text resets to page 1 and forces a mesh update so pageCount is current
    /// before the navigation reads it. Then the safe area's corners are mapped into the parent's
    /// space and the 1740 by 800 design is scaled uniformly to fit between them; a 1200 by 700 box
    /// gives min(0.69, 0.875) = 0.69, centered in the box.
    /// </summary>
    private void Fit()
    {
        if (_descriptionText != null && _lastDescription != _descriptionText.text)
        {
            _lastDescription = _descriptionText.text;
            _descriptionText.pageToDisplay = 1;
            _descriptionText.ForceMeshUpdate(true);
            UpdateDescriptionNavigation();
        }
        if (_canvas == null || !(_root.parent is RectTransform parent)) return;
        // Overlay canvases convert screen points without a camera.
        var camera = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
        var bottomLeft = Vector2.zero;
        var topRight = Vector2.zero;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Screen.safeArea.min, camera, out bottomLeft);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Screen.safeArea.max, camera, out topRight);
        // Inset by 16 and limited to a box 1740 wide and 800 tall, matching the design size, so
        // the scale never exceeds 1.
        bottomLeft = Vector2.Max(bottomLeft + Vector2.one * 16, new Vector2(-870, -505));
        topRight = Vector2.Min(topRight - Vector2.one * 16, new Vector2(870, 295));
        var scale = Mathf.Min((topRight.x - bottomLeft.x) / 1740f, (topRight.y - bottomLeft.y) / 800f);
        // A collapsed or inverted area leaves the previous fit in place.
        if (scale <= 0) return;
        _root.anchoredPosition = (bottomLeft + topRight) * 0.5f;
        _root.localScale = Vector3.one * scale;
        FitPrompt(_contribute, parent, camera, scale);
        FitPrompt(_sell, parent, camera, scale);
    }

    /// <summary>
    /// Prompts are children of the scaled root, so position and scale are divided by the root
    /// scale, leaving an effective scale of area. area fits 840 by 580, or 840 by 300 in compact
    /// mode, into the region less a 40 margin, capped at 1.35; inactive prompts are skipped.
    /// </summary>
    private void FitPrompt(Transform prompt, RectTransform parent, Camera camera, float scale)
    {
        if (!prompt.gameObject.activeInHierarchy) return;
        var safeArea = Screen.safeArea;
        // Compact mode applies only to the contribute prompt while the touch keyboard is visible;
        // the layout switches before the region is measured.
        var compactContribute = prompt == _contribute && TouchScreenKeyboard.visible;
        if (prompt == _contribute) SetContributionKeyboardLayout(compactContribute);
        if (compactContribute)
            safeArea = ContributionScreenArea(safeArea, TouchScreenKeyboard.area, new Vector2(Screen.width, Screen.height));
        Vector2 bottomLeft, top;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, safeArea.min, camera, out bottomLeft);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, safeArea.max, camera, out top);
        var area = Mathf.Min(1.35f, Mathf.Min((top.x - bottomLeft.x - 40) / 840f, (top.y - bottomLeft.y - 40) / (compactContribute ? 300 : 580)));
        if (area <= 0) return;
        ((RectTransform)prompt).anchoredPosition = ((bottomLeft + top) * 0.5f - _root.anchoredPosition) / scale;
        prompt.localScale = Vector3.one * area / scale;
    }

    /// <summary>
    /// Raises the bottom of the safe area to the keyboard top. With no keyboard height, or a top
    /// reaching the top fifth of the safe area, it estimates 62 percent of screen height in
    /// landscape and 42 in portrait; a 1080 by 2400 portrait screen gives 1008. The clamp always
    /// keeps the top fifth of the safe area.
    /// </summary>
    internal static Rect ContributionScreenArea(Rect safeArea, Rect keyboardArea, Vector2 screenSize)
    {
        var keyboard = MobileKeyboardAvoidance.ConvertKeyboardRectToScreenSpace(keyboardArea, screenSize);
        var safeKeyboardTop = keyboard.yMax;
        if (keyboard.height <= 0 || safeKeyboardTop >= safeArea.yMax - safeArea.height * .2f)
            safeKeyboardTop = screenSize.y * (screenSize.x > screenSize.y ? .62f : .42f);
        safeArea.yMin = Mathf.Clamp(safeKeyboardTop, safeArea.yMin, safeArea.yMax - safeArea.height * .2f);
        return safeArea;
    }

    /// <summary>
    /// Switches the contribute prompt between the full layout from LayoutPrompt and a 300-tall
    /// compact one that hides the question and tightens name, input, progress and buttons.
    /// </summary>
    private void SetContributionKeyboardLayout(bool compact)
    {
        if (_compactContribution == compact) return;
        _compactContribution = compact;
        Find(_contribute, "PromtQuestionText").gameObject.SetActive(!compact);
        if (!compact) { LayoutPrompt(_contribute, true); return; }
        Place(_contribute, 0, 0, 840, 300);
        Place(Find(_contribute, "PanelBackground"), 0, 0, 840, 300);
        Place(Find(_contribute, "InvestmentName_Container"), 0, 110, 700, 50);
        Style(Find(_contribute, "InvestmentNameText"), 0, 0, 660, 46, 30, TextAlignmentOptions.Center, false, TextRole.Bold);
        Place(Find(_contribute, "InputBG"), 0, 43, 600, 80);
        Progress(Find(_contribute, "InvestmentProgress"), -42, 700);
        var buttons = Find(_contribute, "ContributeToInvest_Buttons");
        Place(buttons, 0, -112, 650, 64);
        var buttonIndex = 0;
        // The first child goes left at -165 and every later child right at 165.
        foreach (Transform child in buttons) LayoutButton(child, buttonIndex++ == 0 ? -165 : 165, 0, 300, 64);
    }

    /// <summary>
    /// Lays out a prompt at 840 by 580 with a 6000 by 4000 overlay behind it; the contribute prompt
    /// gets the input field and progress, the sell prompt the sale value and currency icons.
    /// </summary>
    private void LayoutPrompt(Transform prompt, bool contribute)
    {
        Place(prompt, 0, 0, 840, 580);
        Place(Find(prompt, "BlackOverlay"), 0, 0, 6000, 4000);
        Place(Find(prompt, "PanelBackground"), 0, 0, 840, 580);
        Style(Find(prompt, "PromtQuestionText"), 0, 205, 740, 90, 36, TextAlignmentOptions.Center, true, TextRole.Bold);
        Place(Find(prompt, "InvestmentName_Container"), 0, 100, 700, 88);
        Style(Find(prompt, "InvestmentNameText"), 0, 0, 660, 78, 34, TextAlignmentOptions.Center, true, TextRole.Bold);
        if (contribute)
        {
            var input = Find(prompt, "InputBG");
            Place(input, 0, 0, 600, 80);
            Place(Find(input, "InputField (TMP)"), 0, 0, 580, 76);
            Place(Find(input, "Text Area"), 0, 0, 550, 66);
            Style(Find(input, "Text"), 0, 0, 540, 60, 36, TextAlignmentOptions.Center, false, TextRole.Bold);
            Style(Find(input, "Placeholder"), 0, 0, 540, 60, 30, TextAlignmentOptions.Center);
            Progress(Find(prompt, "InvestmentProgress"), -95, 700);
        }
        else
        {
            Place(Find(prompt, "SellValue_BG"), 0, -30, 620, 90);
            Style(Find(prompt, "SellValue_Value"), -25, 0, 520, 76, 38, TextAlignmentOptions.Center, false, TextRole.Bold);
            CurrencyIcons(prompt, 275, -30);
        }
        var buttons = Find(prompt, contribute ? "ContributeToInvest_Buttons" : "SellInvestment_Buttons");
        Place(buttons, 0, -215, 650, 88);
        var index = 0;
        foreach (Transform child in buttons) LayoutButton(child, index++ == 0 ? -165 : 165, 0, 300, 88);
    }

    /// <summary>
    /// Puts the label at the left edge and the value to its right, with the bar 22 below center and
    /// 12 narrower than its background so it sits inside; width 450 puts the label at -155.
    /// </summary>
    private void Progress(Transform progress, float y, float width)
    {
        Place(progress, 0, y, width, 80);
        Place(Find(progress, "ProgressText_Container"), 0, 0, width, 80);
        Style(Find(progress, "Progress_label"), -width / 2 + 70, 17, 140, 38, 23, TextAlignmentOptions.MidlineLeft);
        Style(Find(progress, "Progress_text_value"), 70, 17, width - 150, 38, 25, TextAlignmentOptions.MidlineRight, false, TextRole.Bold);
        Place(Find(progress, "Background"), 0, -22, width - 20, 22);
        Place(Find(progress, "ProgressBar"), 0, -22, width - 32, 12);
    }

    /// <summary>
    /// Creates a sliced panel with the grid background's sprite and a dark interior inset 18 on
    /// each side; raycasts are off so it does not catch clicks.
    /// </summary>
    private RectTransform Panel(Transform parent, string name, float x, float y, float width, float height)
    {
        var rect = Node(parent, name, x, y, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = _panelSkin.sprite;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = _panelSkin.pixelsPerUnitMultiplier;
        image.raycastTarget = false;
        DarkInterior(rect, width - 36, height - 36);
        return rect;
    }

    /// <summary>
    /// Made first sibling so it draws behind the panel's other children, and so a name search on
    /// the panel, as in SetPage, finds it before any nested interior.
    /// </summary>
    private static void DarkInterior(Transform parent, float width, float height)
    {
        var rect = Node(parent, "DarkGreenInterior", 0, 0, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = new Color(.12f, .15f, .09f, .96f);
        image.raycastTarget = false;
        rect.SetAsFirstSibling();
    }

    /// <summary>
    /// Adds a new text and styles it; Style re-places the node with the same values.
    /// </summary>
    private TMP_Text Label(Transform parent, string name, string copy, float x, float y, float width, float height, float size, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool wrap = false, TextRole role = TextRole.Normal)
    {
        var rect = Node(parent, name, x, y, width, height);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.text = copy;
        Style(rect, x, y, width, height, size, align, wrap, role);
        return text;
    }

    /// <summary>
    /// Copies image, transition colors and a cloned label from the sell-button template. Automatic
    /// navigation is off, so directional input does not move focus between these buttons.
    /// </summary>
    private Button Button(Transform parent, string name, string caption, float x, float y, float width, float height, UnityEngine.Events.UnityAction action)
    {
        var rect = Node(parent, name, x, y, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        var source = _buttonSkin.GetComponent<Image>();
        image.sprite = source.sprite;
        image.type = source.type;
        image.color = source.color;
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.colors = _buttonSkin.colors;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(action);
        var text = Instantiate(_buttonSkin.GetComponentInChildren<TMP_Text>(true), rect);
        text.text = caption;
        Style(text.transform, 0, 0, width - 12, height - 10, 28, TextAlignmentOptions.Center, false, TextRole.Shadow);
        return button;
    }

    /// <summary>
    /// Labels are inset 18 on each side and 6 above and below, in the button label role.
    /// </summary>
    private void LayoutButton(Transform button, float x, float y, float width, float height)
    {
        Place(button, x, y, width, height);
        foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
            Style(label.transform, 0, 0, width - 36, height - 12, 25, TextAlignmentOptions.Center, false, TextRole.Shadow);
    }

    /// <summary>
    /// Stores the source's font and shared material in the slot for the role.
    /// </summary>
    private void CaptureFont(TextRole role, TMP_Text source)
    {
        _fonts[(int)role] = source.font;
        _fontMaterials[(int)role] = source.fontSharedMaterial;
    }

    /// <summary>
    /// Null targets and objects without text are only placed. Every styled text is reset to white
    /// and auto-sizes from size down to at most 23, so callers set other colors afterward; size 34
    /// sizes between 23 and 34, size 21 stays at 21.
    /// </summary>
    private void Style(Transform target, float x, float y, float width, float height, float size, TextAlignmentOptions align, bool wrap = false, TextRole role = TextRole.Normal)
    {
        if (target == null) return;
        Place(target, x, y, width, height);
        var text = target.GetComponent<TMP_Text>();
        if (text == null) return;
        text.font = _fonts[(int)role];
        text.fontSharedMaterial = _fontMaterials[(int)role];
        text.color = Color.white;
        text.fontStyle = FontStyles.Normal;
        text.enableVertexGradient = false;
        text.margin = Vector4.zero;
        text.enableAutoSizing = true;
        text.fontSize = text.fontSizeMax = size;
        text.fontSizeMin = Mathf.Min(size, 23);
        text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        text.alignment = align;
        text.raycastTarget = false;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>
    /// Disables images but leaves objects and their text active; recursive covers all descendants,
    /// inactive ones included.
    /// </summary>
    private static void HideImages(Transform root, bool recursive)
    {
        if (recursive)
            foreach (var image in root.GetComponentsInChildren<Image>(true)) image.enabled = false;
        else
        {
            var image = root.GetComponent<Image>();
            if (image != null) image.enabled = false;
        }
    }

    /// <summary>
    /// Places whichever currency icons the row has at the same 30 by 30 spot.
    /// </summary>
    private static void CurrencyIcons(Transform row, float x, float y)
    {
        foreach (var name in new[] { "CoinIcon", "OrcMoney_Icon" })
        {
            var icon = Find(row, name);
            if (icon == null) continue;
            Place(icon, x, y, 30, 30);
            var image = icon.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
        }
    }

    /// <summary>
    /// Named Divider so SetPage can toggle these lines by name.
    /// </summary>
    private static void Rule(Transform parent, float x, float y, float width, float height)
    {
        var image = Node(parent, "Divider", x, y, width, height).gameObject.AddComponent<Image>();
        image.color = new Color(.8f, .66f, .32f, .5f);
        image.raycastTarget = false;
    }

    /// <summary>
    /// Inserts a masked viewport between background and content, anchors the content to the top
    /// edge across the full width, and adds a vertical-only clamped ScrollRect. The clear image
    /// gives the viewport a raycast surface for drag input.
    /// </summary>
    private static void Scroll(Transform background, RectTransform content, float width, float height)
    {
        var viewport = Node(background, "InvestmentGridViewport", 0, 0, width, height);
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        content.SetParent(viewport, false);
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = new Vector2(1, 1);
        content.pivot = new Vector2(.5f, 1);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(0, height);
        content.localScale = Vector3.one;
        var scroll = background.gameObject.AddComponent<ScrollRect>();
        scroll.content = content;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40;
    }

    /// <summary>
    /// The node is parented with worldPositionStays false so the placement values are local.
    /// </summary>
    private static RectTransform Node(Transform parent, string name, float x, float y, float width, float height)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        Place(rect, x, y, width, height);
        return rect;
    }

    /// <summary>
    /// Centers anchors and pivot so x and y are offsets from the parent's center and width and
    /// height are the actual size; plain Transforms only get a local position. Scale resets to 1
    /// each call.
    /// </summary>
    private static void Place(Transform target, float x, float y, float width, float height)
    {
        if (target == null) return;
        target.localScale = Vector3.one;
        if (!(target is RectTransform rect)) { target.localPosition = new Vector3(x, y, 0); return; }
        rect.anchorMax = rect.anchorMin = rect.pivot = Vector2.one * .5f;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Depth-first search that includes inactive objects and the root itself; returns the first
    /// name match or null.
    /// </summary>
    private static Transform Find(Transform root, string name)
    {
        if (root == null)
            return null;
        foreach (var child in root.GetComponentsInChildren<Transform>(true))
            if (child.name == name)
                return child;
        return null;
    }
}
