/*
 * Rebuilds an authored farm investment canvas at runtime into a fixed-coordinate dashboard.
 * Initialize finds named children, then reparents, resizes and restyles them, and creates new
 * labels, stat boxes, scroll areas and money rows; BuildDecision does the same for the
 * confirmation and financing modal. After that, callers fill content through LayoutRow for each
 * task row, SetTask or ClearTask for the detail pane, SetSummary for the header figures, and
 * ShowConfirmation or ShowFinance for the modal. Created texts go into two lists that LateUpdate
 * uses each frame to fit text heights, and LateUpdate also scales the panel to the canvas safe
 * area and refreshes each registered row. Most public methods use fields that Initialize sets, so
 * Initialize must finish first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MoreMountains.InventoryEngine;

/// <summary>
/// Keeps a reference to every node it builds, so later calls can fill those nodes without searching
/// again. _built stops the build from running twice.
/// </summary>
public sealed class FarmDashboardLayout : MonoBehaviour
{
    /// <summary>
    /// _panel is the outer dashboard that LateUpdate scales. _detail is the right-hand task pane
    /// and also holds the action bar. _decision is the modal root. _previewViewport bounds the
    /// property picture.
    /// </summary>
    private RectTransform _panel, _detail, _decision, _previewViewport;
    /// <summary>
    /// These are authored nodes found by name. _finance and _normalDecision may stay null when
    /// absent, and BuildDecision checks for that.
    /// </summary>
    private Transform _root, _actions, _finance, _normalDecision;
    private Canvas _canvas;
    private Image _frame, _previewFallback;
    private RawImage _preview;
    /// <summary>
    /// Fonts and shared materials copied from three authored labels; Style chooses among them by
    /// role number.
    /// </summary>
    private TMP_FontAsset _normal, _bold, _shadow;
    private Material _normalMaterial, _boldMaterial, _shadowMaterial;
    private TMP_Text _taskTitle, _body, _valuation, _completion, _financeWarning, _financeTitle;
    private Image _taskIcon;
    private TMP_Text _taskRequirements;
    /// <summary>
    /// Three money rows inside the body scroll, created once in Initialize and shown or hidden
    /// together with _taskRequirements.
    /// </summary>
    private TaskMoneyRow _taskCost, _taskYield, _taskValuation;
    private ScrollRect _bodyScroll, _financeScroll, _decisionScroll, _benefitScroll;
    /// <summary>
    /// Maps each laid-out task row to its frame image, so Highlight can recolor it and LateUpdate
    /// can refresh it. Entries stay until ClearRows.
    /// </summary>
    private readonly Dictionary<FarmTaskDisplayTemplate, Image> _rows = new();
    /// <summary>
    /// The parent of each _boxedTexts entry carries a LayoutElement that LateUpdate resizes along
    /// with the text, while _flowTexts only get their own height fitted. ClearValues, and callers
    /// that destroy a flow's default text, remove entries so the lists do not hold dead objects.
    /// </summary>
    private readonly List<TMP_Text> _boxedTexts = new(), _flowTexts = new();
    /// <summary>
    /// One caption-and-value line: the caption on the left, and a skinned box holding the value
    /// text and a currency icon.
    /// </summary>
    private sealed class TaskMoneyRow
    {
        public RectTransform Root;
        public TMP_Text Caption, Value;
        public Image Currency;
    }
    private TMP_Text _confirmationTitle, _confirmationTask, _confirmationCostText, _materialQuantityLegend;
    private Transform _confirmationCostSummary;
    private Image _confirmationCurrencyIcon;
    /// <summary>
    /// The currency icons are loaded in BuildDecision and can be replaced by SetCurrencyIcons. The
    /// compact logo is set only through SetFinancingButtonLogo.
    /// </summary>
    private Sprite _commonCurrencyIcon, _orcCurrencyIcon, _bankLogo, _compactBankLogo;
    private Image _fallbackFinanceLogo;
    public Sprite BankLogo => _bankLogo;
    private Transform _confirmationRequirements;
    /// <summary>
    /// Skins borrowed from authored containers: _valueSkin from the income box, _quantitySkin from
    /// the level box, _priceSkin from the decision total-cost box. ValueContainer copies their
    /// sprite and color, so hiding the originals does not hide the copies.
    /// </summary>
    private Image _valueSkin, _priceSkin, _quantitySkin;
    /// <summary>
    /// Gold marks the selected row, non-completed states, the materials heading and the scroll
    /// handles.
    /// </summary>
    private static readonly Color Gold=new Color(.9f,.73f,.31f), Red=new Color(1,.43f,.35f);
    /// <summary>
    /// The invariant culture makes N0 group digits with commas on every device; for example 1234567
    /// becomes 1,234,567.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Numbers=System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Task and manager last passed to SetTask or to the quote overload of ShowFinance;
    /// FinanceBenefits reads them.
    /// </summary>
    private FarmTaskSO _task;
    private FarmUpgradeManager _manager;
    /// <summary>
    /// The row currently highlighted. LayoutRow reapplies it, so rows built after a selection still
    /// get the right colors.
    /// </summary>
    private FarmTaskDisplayTemplate _selectedRow;

    public bool IsReady => _built;
    private bool _built;

    /// <summary>
    /// Order matters here. Fonts and _frame must be captured before any Label or Panel call, the
    /// detail pane must exist before LayoutActions moves the buttons into it, and the body flow
    /// must exist before money rows are added to its content. Without a FarmInvestPanel the method
    /// returns early and IsReady stays false.
    /// </summary>
    public void Initialize()
    {
        if (_built) return;
        _root = transform;
        _canvas = GetComponentInParent<Canvas>();
        _panel = Find(_root, "FarmInvestPanel") as RectTransform;
        if (!_panel) return;
        // The three named labels must exist. Each one lends its font and shared material to role
        // 0, 1 or 2.
        var fontSource=Find(_panel,"FarmDescription_Text").GetComponent<TMP_Text>();_normal=fontSource.font;_normalMaterial=fontSource.fontSharedMaterial;
        fontSource=Find(_panel,"FarmNameText").GetComponent<TMP_Text>();_bold=fontSource.font;_boldMaterial=fontSource.fontSharedMaterial;
        fontSource=Find(_panel,"ActivateLabel").GetComponent<TMP_Text>();_shadow=fontSource.font;_shadowMaterial=fontSource.fontSharedMaterial;
        // From here on, role 0 text uses the same font and material as role 2.
        _normal=_shadow;_normalMaterial=_shadowMaterial;
        var shell = _panel.GetComponent<Image>();
        _frame = shell;
        // The bank logo is optional; when it is null, the financing brand images stay disabled.
        _bankLogo = Find(_root, "BankLogo")?.GetComponent<Image>()?.sprite;
        _actions = Find(_panel, "TaskDecisionButtons");
        // Place centers anchors and pivot, so these numbers are offsets from the parent's center
        // plus absolute sizes. The panel is 1800 by 900 units before LateUpdate scales it.
        Place(_panel, 0, 0, 1800, 900);
        var info = Find(_panel, "FarmInfoContainer"); HideImages(info);
        Place(info, 0, 0, 1800, 900);
        // The title block sits top-left. The name autosizes between 26 and 34 so that long farm
        // names fit in 420 units.
        var title = Find(info,"FarmTitleContainer");Move(title,_panel,-650,366,460,90);RestoreContainer(title);Text(Find(title,"FarmNameText"),0,0,420,74,34,true,1);var titleText=Find(title,"FarmNameText").GetComponent<TMP_Text>();titleText.alignment=TextAlignmentOptions.Center;titleText.enableAutoSizing=true;titleText.fontSizeMin=26f;titleText.fontSizeMax=34f;
        var level = Find(info,"LevelContainer");Move(level,_panel,-650,300,200,46);RestoreContainer(level);Text(Find(level,"Farm Level_Value"),0,0,168,38,27,false,1);Find(level,"Farm Level_Value").GetComponent<TMP_Text>().alignment=TextAlignmentOptions.Center;
        // The daily income box is relabeled and its coin icon hidden. Its image becomes the skin
        // copied by the valuation and completion boxes, and by ValueContainer when no skin is
        // given.
        var income = Find(info,"YieldContainer");Move(income,_panel,-205,350,330,140);RestoreContainer(income);
        SetText(Find(income,"CurrentYieldLabel"),"Ingreso diario");
        Text(Find(income,"CurrentYieldLabel"),0,32,294,42,27);
        Text(Find(income,"CurrentYield_Value"),0,-22,294,50,35,false,1);
        Find(income,"CurrentYieldLabel").GetComponent<TMP_Text>().alignment=TextAlignmentOptions.Center;Find(income,"CurrentYield_Value").GetComponent<TMP_Text>().alignment=TextAlignmentOptions.Center;Find(income,"Coinicon")?.gameObject.SetActive(false);_valueSkin=income.GetComponent<Image>();_quantitySkin=level.GetComponent<Image>();
        // The valuation and completion boxes are new nodes that copy the income skin. They show a
        // dash until SetSummary fills them.
        var valuation=StatContainer("PropertyValuationContainer",income.GetComponent<Image>(),150,350,350,140);Label(valuation,"ValuationHeading","Avalúo actual",0,32,314,42,27).alignment=TextAlignmentOptions.Center;_valuation=Label(valuation,"PropertyValuation","—",0,-22,314,50,35,1);_valuation.alignment=TextAlignmentOptions.Center;
        var completionPanel=StatContainer("TaskCompletionContainer",income.GetComponent<Image>(),535,350,380,140);Label(completionPanel,"CompletionHeading","Tareas completadas",0,32,344,42,27).alignment=TextAlignmentOptions.Center;_completion=Label(completionPanel,"TaskCompletion","—",0,-22,344,50,35,1);_completion.alignment=TextAlignmentOptions.Center;
        Button(Find(_panel, "FarmInvestCanvas_CloseButton"), 810, 365, 76, 76);
        // Left column: a framed panel with the picture viewport at the top and the description
        // below it.
        var preview = Panel(_panel, "PropertyPreviewPanel", -650, -70, 460, 670);
        _previewViewport = Node(preview,"PropertyPreviewViewport",0,145,416,328);
        // The authored RawImage moves into the viewport; RefreshPreviewAspect fits its size to
        // that viewport.
        Move(Find(_panel,"RawImage"),_previewViewport,0,0,416,328);
        var rawPreview=Find(preview,"RawImage").GetComponent<RawImage>();rawPreview.raycastTarget=false;_preview=rawPreview;
        // The fallback image shares the viewport and shows only when the RawImage has no texture.
        _previewFallback=Node(_previewViewport,"PropertyImageFallback",0,0,410,320).gameObject.AddComponent<Image>();_previewFallback.preserveAspect=true;_previewFallback.raycastTarget=false;
        var previewBorder=Find(rawPreview.transform,"Border");if(previewBorder)Move(previewBorder,_previewViewport,0,0,430,340);
        var desc = Find(info,"FarmDescription_Text");
        var descBox=Find(info,"FarmDescriptionContainer");Move(descBox,preview,0,-178,420,286);RestoreContainer(descBox);
        // The authored description label replaces the flow's default text. It is reparented into
        // the flow content, restyled dark and centered, and registered for height fitting, while
        // the created placeholder is destroyed and unregistered. The content's minimum height of
        // 214 with middle alignment keeps short text vertically centered.
        var propertyFlow=Flow(descBox,"PropertyDescription",0,0,360,214,out var propertyText);propertyFlow.content.gameObject.AddComponent<LayoutElement>().minHeight=214;propertyFlow.content.GetComponent<VerticalLayoutGroup>().childAlignment=TextAnchor.MiddleCenter;propertyFlow.viewport.anchoredPosition=Vector2.zero;propertyText.text=desc.GetComponent<TMP_Text>().text;Destroy(propertyText.gameObject);_flowTexts.Remove(propertyText);desc.SetParent(propertyFlow.content,false);Style(desc.GetComponent<TMP_Text>(),27,true,0);desc.GetComponent<TMP_Text>().alignment=TextAlignmentOptions.Center;desc.GetComponent<TMP_Text>().color=new Color(.12f,.10f,.06f);FlowText(desc as RectTransform);_flowTexts.Add(desc.GetComponent<TMP_Text>());
        var taskPanel = Find(_panel, "TasksPanel");
        Place(taskPanel, -110, -70, 600, 670);
        // The task list reuses the outer frame sprite. A multiplier of 100 divided by the sprite's
        // pixels per unit draws sliced borders as if the sprite had 100 pixels per unit; for
        // example, a 200 ppu sprite gets 0.5.
        taskPanel.GetComponent<Image>().sprite=_frame.sprite;
        taskPanel.GetComponent<Image>().pixelsPerUnitMultiplier=100f/_frame.sprite.pixelsPerUnit;
        taskPanel.GetComponent<Image>().enabled=true;
        Interior(taskPanel,564,634);
        // The authored category labels give way to a single heading above the list.
        Find(taskPanel,"CategoryLabels").gameObject.SetActive(false);Label(taskPanel,"TasksHeading","Lista de tareas",0,287,544,52,32,1);
        var cont = Find(taskPanel, "TaskListContainer"); HideImages(cont);
        Place(cont, 0, -24, 560, 540);
        var scroll = Find(cont, "TaskListScrollRect").GetComponent<ScrollRect>();
        Place(scroll.transform, 0, 0, 560, 540);
        // The right inset of 36 leaves room for the scrollbar, which ConfigureScrollbar places at
        // x 264 with width 26 inside the 560-wide list.
        Stretch(scroll.viewport, 0, 0, 36, 0);
        ConfigureScrollbar(scroll);
        // A clear image that is still a raycast target lets drags on empty list space scroll the
        // list.
        var taskViewport=scroll.GetComponent<Image>();if(!taskViewport)taskViewport=scroll.gameObject.AddComponent<Image>();taskViewport.enabled=true;taskViewport.color=Color.clear;taskViewport.raycastTarget=true;
        // The authored row template is hidden, so only rows passed to LayoutRow show.
        var template = Find(scroll.content,"TaskTemplate"); if (template) template.gameObject.SetActive(false);

        // Right column: the task detail pane, wide enough for a 600-unit scroll area and the
        // action bar at its bottom.
        _detail = Panel(_panel, "TaskDetailPanel", 540, -70, 660, 670);
        _taskIcon=Node(_detail,"TaskIcon",-255,270,90,90).gameObject.AddComponent<Image>();_taskIcon.preserveAspect=true;_taskIcon.raycastTarget=false;
        // The title box is 94 units tall and truncates with an ellipsis; SetTask repeats the full
        // name in the body when the name needs more height than that.
        _taskTitle = Label(_detail, "SelectedTaskTitle", "Selecciona una tarea", 58, 270, 480, 94, 32, 1);
        _taskTitle.enableAutoSizing=true;_taskTitle.fontSizeMin=25;_taskTitle.fontSizeMax=32;_taskTitle.overflowMode=TextOverflowModes.Ellipsis;
        _bodyScroll=Flow(_detail,"SelectedTaskInformation",0,-5,600,430,out _body);
        _body.text="Consulta los requisitos, la duración y las mejoras de cada tarea.";
        // The action bar moves to the bottom of the detail pane. LayoutActions repeats the move,
        // so it can also be called on its own later.
        Move(_actions,_detail,0,-277,600,82);LayoutActions();
        // Every graphic under TaskRevardPanel is disabled, including graphics on inactive
        // children.
        foreach(var g in Find(_panel, "TaskRevardPanel").GetComponentsInChildren<Graphic>(true))g.enabled=false;
        // BuildDecision runs before the money rows because it sets _priceSkin; without it,
        // CreateTaskMoneyRow would fall back to the value skin.
        BuildDecision();
        _bodyScroll.content.GetComponent<VerticalLayoutGroup>().spacing=8;
        // Rows are added to the body content after its text, so the vertical layout reads
        // description, cost, yield, valuation, then requirements.
        _taskCost=CreateTaskMoneyRow("TaskCost","Costo");
        _taskYield=CreateTaskMoneyRow("TaskYield","Aumento de ingreso diario");
        _taskValuation=CreateTaskMoneyRow("TaskValuation","Avalúo tras la mejora");
        _taskRequirements=Label(_bodyScroll.content,"SelectedTaskRequirements","",0,0,568,100,27);FlowText(_taskRequirements.rectTransform);_flowTexts.Add(_taskRequirements);
        // Kept hidden until SetTask picks a task.
        SetTaskMoneyVisible(false);
        _built = true;
    }
    /// <summary>
    /// Re-enables an authored container image as a sliced frame that ignores clicks, with borders
    /// scaled to 100 pixels per unit. It does nothing when there is no Image; an Image that is
    /// present must have a sprite, because its pixels per unit is read.
    /// </summary>
    private static void RestoreContainer(Transform container)
    {
        var skin=container.GetComponent<Image>();
        if(!skin)return;
        skin.enabled=true;
        skin.type=Image.Type.Sliced;
        skin.raycastTarget=false;
        skin.pixelsPerUnitMultiplier=100f/skin.sprite.pixelsPerUnit;
    }
    /// <summary>
    /// Copies the authored explicit-container outline and fill without the
    /// filled-frame ornaments of TasksPanel.
    /// </summary>
    private RectTransform StatContainer(string name,Image skin,float x,float y,float width,float height)
    {
        var rt=Node(_panel,name,x,y,width,height);
        var image=rt.gameObject.AddComponent<Image>();image.sprite=skin.sprite;image.color=skin.color;
        RestoreContainer(rt);return rt;
    }
    /// <summary>
    /// Turns DecisionPanel into a 1400 by 780 modal with a dim backdrop and a frame, then lays out
    /// the normal confirmation section and, when present, the financing section. If DecisionPanel
    /// is absent it does nothing, and the confirmation fields stay null.
    /// </summary>
    private void BuildDecision()
    {
        _decision=Find(_root,"DecisionPanel") as RectTransform;
        if(!_decision)return;
        // _priceSkin is read before HideImages disables the authored images; copies made from it
        // later stay visible.
        _priceSkin=Find(_decision,"FinanceTaskTotalCostContainer").GetComponent<Image>();
        Place(_decision,0,0,1400,780);
        HideImages(_decision);
        // A 6000-unit square at 65 percent black, moved to the back, dims everything behind the
        // modal. Images are raycast targets by default, so it also catches clicks meant for what
        // lies behind.
        var backdrop=Node(_decision,"ModalBackdrop",0,0,6000,6000).gameObject.AddComponent<Image>();backdrop.color=new Color(0,0,0,.65f);backdrop.transform.SetAsFirstSibling();
        // Sibling index 1 puts the frame just above the backdrop and below the authored sections.
        Panel(_decision,"ModalFrame",0,0,1400,780).SetSiblingIndex(1);
        // Uses the first of the three names that exists.
        _normalDecision=Find(_decision,"DefautlDecision")??Find(_decision,"DefaultDecision")??Find(_decision,"DefaulDecision");
        _finance=Find(_decision,"FinanceTaskDecision");
        Place(_normalDecision,0,0,1400,780);
        Place(_finance,0,0,1400,780);
        if(_normalDecision)
        {
            Find(_normalDecision,"TaskSection").gameObject.SetActive(false);
            // The title sits at x -35 with width 1130; SetFallbackFinanceBrand narrows it to 860
            // at x 100 when the logo shows.
            _confirmationTitle=Label(_normalDecision,"ConfirmationTitle","",-35,315,1130,70,32,1);FitHeading(_confirmationTitle,27,32);
            _confirmationTask=Label(_normalDecision,"ConfirmationTask","",0,215,1200,115,44,1);
            FitHeading(_confirmationTask,32,44);
            // Cost summary: a caption on the left and a price box holding the amount and a
            // currency icon. It is shown only when ShowConfirmation is asked for requirements.
            _confirmationCostSummary=Node(_normalDecision,"ConfirmationCostSummary",0,95,850,82);
            Label(_confirmationCostSummary,"CostLabel","Costo",-270,0,200,65,34,1).alignment=TextAlignmentOptions.Center;
            var priceContainer=ValueContainer(_confirmationCostSummary,"ConfirmationPriceContainer",100,0,500,82,_priceSkin);
            _confirmationCostText=Label(priceContainer,"ConfirmationCostValue","",-35,0,370,65,42,1);
            FitHeading(_confirmationCostText,26,42);
            _confirmationCurrencyIcon=Node(priceContainer,"ConfirmationCurrencyIcon",210,0,48,48).gameObject.AddComponent<Image>();
            _confirmationCurrencyIcon.preserveAspect=true;
            _confirmationCurrencyIcon.raycastTarget=false;
            // Default icons come from inventory items in Resources. A missing item leaves the icon
            // null, and null icons later hide the currency images.
            _commonCurrencyIcon=Resources.Load<InventoryItem>("Items/Coin")?.Icon;_orcCurrencyIcon=Resources.Load<InventoryItem>("Items/Orc_Coin")?.Icon;
            // Materials card: a heading, a legend and a scroll area. The scroll area's default
            // text is destroyed, so RequirementRow entries are its only content.
            _confirmationRequirements=Panel(_normalDecision,"ConfirmationRequirements",0,-95,1260,300);_confirmationRequirements.GetComponent<Image>().color=new Color(.75f,.74f,.56f);Label(_confirmationRequirements,"MaterialsHeading","Materiales",-335,105,500,55,34,1).color=Gold;_materialQuantityLegend=Label(_confirmationRequirements,"QuantityLegend","Disponibles / requeridos",315,105,530,50,25,0);_materialQuantityLegend.alignment=TextAlignmentOptions.MidlineRight;_materialQuantityLegend.color=new Color(.8f,.8f,.66f);_decisionScroll=Flow(_confirmationRequirements,"ConfirmationInformation",0,-30,1180,196,out var legacyInformation);_flowTexts.Remove(legacyInformation);UnityEngine.Object.Destroy(legacyInformation.gameObject);_decisionScroll.content.GetComponent<VerticalLayoutGroup>().spacing=8;
            Button(Find(_normalDecision, "YESButton"), 320, -310, 500, 90, "Confirmar");
            Button(Find(_normalDecision, "NOButton"), -320, -310, 500, 90, "Volver");
            Button(Find(_normalDecision, "CloseButton"), 625, 320, 76, 76);
            // A bank logo for the normal confirmation, hidden until SetFallbackFinanceBrand shows
            // it.
            _fallbackFinanceLogo=AuthorityLogo(_normalDecision,"FinancingAuthority",-470,320,270,80);
            _fallbackFinanceLogo.gameObject.SetActive(false);
        }
        if (_finance == null) return;
        // The financing section's own bank logo is enlarged and forced visible at the top left.
        var logo = Find(_finance, "BankLogo");
        if (logo)
        {
            Place(logo, -475, 315, 290, 96);
            logo.gameObject.SetActive(true);
            var image = logo.GetComponent<Image>();
            image.enabled = true;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }
        // The authored terms are hidden; the two cards built below show benefits and terms
        // instead.
        Find(_finance, "FinanceTaskTermsContainer")?.gameObject.SetActive(false);
        _financeTitle = Label(_finance, "FinancingTitle", "Financiar tarea", 100, 310, 860, 100, 34, 1);
        _financeTitle.enableAutoSizing=true;_financeTitle.fontSizeMin=27;_financeTitle.fontSizeMax=34;
        _benefitScroll = ConfirmationCard(_finance, "FinancingBenefits", "Lo que recibes", -320, 60, 430);
        _financeScroll = ConfirmationCard(_finance, "FinancingTerms", "Lo que pagarás", 320, 60, 430);
        // A red-tinted warning strip spans the width of both cards; ShowFinance fills its text.
        var penalty = ValueContainer(_finance, "FinancingWarning", 0, -216, 1240, 104);
        penalty.GetComponent<Image>().color=new Color(1,.55f,.45f);
        _financeWarning = Label(penalty, "PenaltyText", "", 0, 0, 1180, 84, 27, 1);
        _financeWarning.alignment = TextAlignmentOptions.Center;
        var buttons = Find(_finance, "FinanceTaskButtons");
        Place(buttons, 0, 0, 1400, 780);
        // Button must run before BrandFinanceButton. In the other order, Button would re-enable
        // the logo image and reset the label size that branding sets.
        Button(Find(buttons, "FinanceTask_YESButton"), 320, -310, 540, 90, "Confirmar financiación");
        BrandFinanceButton(Find(buttons, "FinanceTask_YESButton"), true);
        Button(Find(buttons, "FinanceTask_NOButton"), -320, -310, 540, 90, "Volver");
        Button(Find(buttons, "FinanceTask_CloseButton"), 625, 320, 76, 76);
    }
    /// <summary>
    /// A null argument keeps the current icon. Rows already built keep their icons; only later
    /// SetTask, LayoutRow and ShowConfirmation calls pick up the new ones.
    /// </summary>
    public void SetCurrencyIcons(Sprite common,Sprite orc){if(common)_commonCurrencyIcon=common;if(orc)_orcCurrencyIcon=orc;}
    public void SetPreviewSprite(Sprite sprite) { if(_previewFallback)_previewFallback.sprite=sprite; }
    /// <summary>
    /// Only forgets the rows; their GameObjects are left in place.
    /// </summary>
    public void ClearRows() { _rows.Clear(); _selectedRow = null; }
    /// <summary>
    /// For example, SetSummary(150000, 3, 8) shows $ 150,000 and 3 / 8.
    /// </summary>
    public void SetSummary(int valuation, int completed, int total) { _valuation.text = Money(valuation); _completion.text = $"{completed} / {total}"; }
    /// <summary>
    /// The body flow gets the description and state. The money rows get cost, yield and valuation.
    /// The requirements label gets materials, duration, prerequisites and any financing block
    /// reason. A null manager treats the task as Available, uses raw task figures and shows zero
    /// owned materials.
    /// </summary>
    public void SetTask(FarmTaskSO task, int propertyValue, FarmUpgradeManager manager)
    {
        _task = task; _manager = manager; _taskTitle.text = task.taskName;
        _taskIcon.sprite=task.taskIcon;_taskIcon.enabled=task.taskIcon!=null;
        var state = manager != null ? manager.GetTaskState(task) : FarmTaskState.Available;
        var details = new System.Text.StringBuilder();
        // Measures the name at the title's width of 480. If it needs more than the 94-unit box,
        // the full name is repeated in bold in the body, because the title truncates.
        var oneLineHeight=_taskTitle.GetPreferredValues(task.taskName,480,0).y;if(oneLineHeight>94)details.AppendLine($"<b>{task.taskName}</b>");
        details.AppendLine(task.description).AppendLine();
        details.AppendLine($"<b>{StateName(state)}</b>");
        _body.text=details.ToString().TrimEnd();
        details.Clear();
        SetTaskMoneyVisible(true);
        SetTaskMoney(_taskCost,Cost(task,manager),manager!=null?manager.GetTaskCost(task).currency:MoneyType.Common);
        SetTaskMoney(_taskYield,Yield(task,manager),manager!=null?manager.PropertyCurrency:MoneyType.Common);
        _taskValuation.Caption.text=state==FarmTaskState.Completed?"Avalúo actual":"Avalúo tras la mejora";
        // Unless the task is completed, the task's valuation is added to the property value,
        // summed as long. For example, 200000 plus 50000 shows $ 250,000 for an open task and $
        // 200,000 once it is completed.
        SetTaskMoney(_taskValuation,Money((long)propertyValue+(state==FarmTaskState.Completed?0:BankPropertyValuation.GetTaskValuation(task))),MoneyType.Common);
        // Once the task is in progress or completed, materials count as delivered, so held equals
        // required.
        AppendMaterials(details,task,manager,state==FarmTaskState.InProgress||state==FarmTaskState.Completed);
        // An in-progress task shows the nights left, taken from the manager or, without one, the
        // task's full length. Otherwise it shows the duration, or Inmediata when daysToComplete is
        // zero or less.
        details.AppendLine(state==FarmTaskState.InProgress?$"Tiempo restante: {(manager!=null?manager.GetDaysRemaining(task):task.daysToComplete)} noche(s)":$"Duración: {(task.daysToComplete>0?task.daysToComplete+" noche(s)":"Inmediata")}");
        if(task.prerequisiteTasks!=null&&task.prerequisiteTasks.Count>0)
        {
            details.AppendLine().AppendLine("<b>Tareas previas</b>");
            // Null prerequisite entries are skipped; without a manager, every prerequisite reads
            // as pending.
            foreach(var prerequisite in task.prerequisiteTasks)if(prerequisite!=null)details.AppendLine($"• {prerequisite.taskName}{(manager!=null&&manager.GetTaskState(prerequisite)==FarmTaskState.Completed?" · Completada":" · Pendiente")}");
        }
        if(!string.IsNullOrEmpty(task.prerequisiteQuestName))details.AppendLine($"Misión requerida: {task.prerequisiteQuestName}");
        // The block reason appears only for Available tasks that the manager will not finance.
        if(manager!=null&&state==FarmTaskState.Available&&!manager.CanFinanceTask(task))details.AppendLine().AppendLine($"Financiación: {manager.GetTaskFinancingBlockedReason(task)}");
        // Content has changed, so the body scrolls back to the top.
        _taskRequirements.text=details.ToString().TrimEnd();ResetScroll(_bodyScroll);
    }
    /// <summary>
    /// Returns the detail pane to its placeholder state and clears every row highlight.
    /// </summary>
    public void ClearTask()
    {
        _task = null; _selectedRow = null;
        _taskTitle.text = "Selecciona una tarea";
        _taskIcon.enabled=false;
        SetTaskMoneyVisible(false);
        _taskRequirements.text="";
        _body.text = "Consulta los requisitos, la duración y las mejoras de cada tarea.";ResetScroll(_bodyScroll); Highlight(null);
    }
    /// <summary>
    /// The row's LayoutElement gives it a fixed height of 76 so the body layout spaces it. The
    /// value autosizes from 30 down to 20 without wrapping.
    /// </summary>
    private TaskMoneyRow CreateTaskMoneyRow(string name,string caption)
    {
        var row=new TaskMoneyRow
        {
            Root=Node(_bodyScroll.content,name,0,0,568,76)
        };
        row.Root.gameObject.AddComponent<LayoutElement>().preferredHeight=76;
        row.Caption=Label(row.Root,"Label",caption,-160,0,236,70,26);
        var valueContainer=ValueContainer(row.Root,"ValueContainer",122,0,312,66,_priceSkin);
        row.Value=Label(valueContainer,"Value","",-25,0,232,54,30,1);FitHeading(row.Value,20,30);row.Value.textWrappingMode=TextWrappingModes.NoWrap;
        row.Currency=Node(valueContainer,"CurrencyIcon",124,0,38,38).gameObject.AddComponent<Image>();
        row.Currency.preserveAspect=true;row.Currency.raycastTarget=false;
        return row;
    }
    private void SetTaskMoney(TaskMoneyRow row,string value,MoneyType currency)
    {
        row.Value.text=value;
        // Orc money gets the orc icon and anything else gets the common icon; a null sprite hides
        // the icon.
        row.Currency.sprite=currency==MoneyType.Orc?_orcCurrencyIcon:_commonCurrencyIcon;
        row.Currency.enabled=row.Currency.sprite!=null;
    }
    private void SetTaskMoneyVisible(bool visible)
    {
        _taskCost.Root.gameObject.SetActive(visible);
        _taskYield.Root.gameObject.SetActive(visible);
        _taskValuation.Root.gameObject.SetActive(visible);
        _taskRequirements.gameObject.SetActive(visible);
    }
    /// <summary>
    /// The selected row turns Gold and every other row olive. Destroyed rows still in the
    /// dictionary are skipped. Passing null clears every highlight.
    /// </summary>
    public void Highlight(FarmTaskDisplayTemplate row)
    {
        _selectedRow = row;
        foreach (var pair in _rows) if (pair.Key && pair.Value) pair.Value.color = pair.Key == row ? Gold : new Color(.35f, .39f, .25f);
    }
    /// <summary>
    /// Rebuilds an authored task row as a card. Authored layout components are disabled and old
    /// children hidden, so the new nodes keep their manual positions. Elements go top-down with yy
    /// tracking the next free y below the top, and the final yy sets the card height. The row is
    /// registered in _rows and becomes a button that calls its own SelectFromDashboard.
    /// </summary>
    public void LayoutRow(FarmTaskDisplayTemplate row, FarmUpgradeManager manager)
    {
        row.UseDashboardPresentation();
        var rt=(RectTransform)row.transform;
        foreach(var group in row.GetComponentsInChildren<LayoutGroup>(true))group.enabled=false;foreach(var fit in row.GetComponentsInChildren<ContentSizeFitter>(true))fit.enabled=false;
        foreach(Transform old in rt)old.gameObject.SetActive(false);
        // The frame is the button's target graphic and the image that Highlight recolors.
        var frame=rt.GetComponent<Image>();if(!frame)frame=rt.gameObject.AddComponent<Image>();frame.sprite=_frame.sprite;frame.type=Image.Type.Sliced;frame.pixelsPerUnitMultiplier=100f/_frame.sprite.pixelsPerUnit;frame.raycastTarget=true;frame.enabled=true;_rows[row]=frame;
        var rowLayout=rt.GetComponent<LayoutElement>();if(!rowLayout)rowLayout=rt.gameObject.AddComponent<LayoutElement>();rowLayout.minHeight=rowLayout.preferredHeight=164;
        var icon=Node(rt,"DashboardTaskIcon",-200,12,80,80).gameObject.AddComponent<Image>();icon.sprite=row.Task.taskIcon;icon.preserveAspect=true;icon.raycastTarget=false;
        var name=Label(rt,"DashboardTaskName",row.Task.taskName,45,37,365,85,28,1);
        // The name height is the wrapped height at width 365 plus 8, and never less than 80.
        var nameHeight=Mathf.Max(80,name.GetPreferredValues(row.Task.taskName,365,0).y+8);
        var state=Label(rt,"DashboardTaskState",StateName(row.State),-122,0,220,45,25,1);state.color=row.State==FarmTaskState.Completed?new Color(.65f,.94f,.34f):Gold;state.enableAutoSizing=true;state.fontSizeMin=22;state.fontSizeMax=25;state.textWrappingMode=TextWrappingModes.NoWrap;
        var priceContainer=ValueContainer(rt,"DashboardTaskPriceContainer",116,0,240,58,_priceSkin);
        var cost=Label(priceContainer,"DashboardTaskCost",Cost(row.Task,manager),-16,0,178,46,22,1);
        // A cost string wider than 178 units at size 22 moves the price box onto its own line at
        // width 460. Otherwise the box is 240 wide and sits beside the state label.
        var multipleCosts=cost.GetPreferredValues(cost.text).x>178;
        float priceContainerWidth=multipleCosts?460:240;
        Place(cost.transform,-16,0,priceContainerWidth-62,46);FitHeading(cost,22,26);cost.textWrappingMode=TextWrappingModes.NoWrap;
        // The icon sits 25 units inside the box's right edge; for example, at x 95 in a 240-wide
        // box.
        var currency=Node(priceContainer,"DashboardTaskCurrencyIcon",priceContainerWidth/2-25,0,32,32).gameObject.AddComponent<Image>();
        var taskCurrency=manager!=null?manager.GetTaskCost(row.Task).currency:MoneyType.Common;
        currency.sprite=taskCurrency==MoneyType.Orc?_orcCurrencyIcon:_commonCurrencyIcon;
        currency.enabled=currency.sprite!=null;currency.preserveAspect=true;currency.raycastTarget=false;
        // yy starts below the price box. With the minimum name height of 80 it is 168 for a short
        // cost and 226 for a wide one.
        float yy=nameHeight+(multipleCosts?146:88);
        Top(icon.rectTransform,-200,25,80,80);
        Top(name.rectTransform,45,16,365,nameHeight);
        Top(state.rectTransform,-122,nameHeight+25,220,45);
        // A wide box is centered below the state at nameHeight + 76; a narrow box sits beside the
        // state at nameHeight + 18.
        Top(priceContainer,multipleCosts?0:116,nameHeight+(multipleCosts?76:18),priceContainerWidth,58);
        // The authored countdown is lifted onto the row only when the task is in progress at
        // layout time. LateUpdate later updates only a countdown that is parented to the row.
        var visibleCountdown=Find(rt,"Countdown_VALUE");if(row.State==FarmTaskState.InProgress&&visibleCountdown){visibleCountdown.SetParent(rt,false);visibleCountdown.gameObject.SetActive(true);Text(visibleCountdown,0,0,450,42,24,true,0);Top((RectTransform)visibleCountdown,0,yy,450,42);yy+=50;}
        if(row.Task.HasMaterialRequirement())foreach(var material in row.Task.materials)
        {
            if(material==null||material.item==null||material.quantity<=0)continue;
            // Once the task is in progress or completed, held shows the full requirement; without
            // a manager it is 0.
            int held=row.State==FarmTaskState.Completed||row.State==FarmTaskState.InProgress?material.quantity:manager!=null?manager.GetOwnedMaterialQuantity(material):0;
            string text=$"{material.item.ItemName}  {held.ToString("N0",Numbers)} / {material.quantity.ToString("N0",Numbers)}";
            // Each material line is at least 50 tall and grows with wrapped text; yy advances by
            // its height plus 8.
            var requirement=Label(rt,"MaterialRequirement",text,0,0,410,50,24);float lineHeight=Mathf.Max(50,requirement.GetPreferredValues(text,410,0).y+8);
            Top(requirement.rectTransform,25,yy,410,lineHeight);
            var materialIcon=Node(rt,"MaterialIcon",0,0,36,36).gameObject.AddComponent<Image>();
            materialIcon.sprite=material.item.Icon;materialIcon.enabled=material.item.Icon!=null;materialIcon.preserveAspect=true;materialIcon.raycastTarget=false;
            Top(materialIcon.rectTransform,-205,yy+5,36,36);yy+=lineHeight+8;
        }
        // The final height adds 12 below the last element. For example, name height 80, a short
        // cost, no countdown and one 50-unit material line give yy 226 and a height of 238. The
        // interior is 488 by yy - 20.
        rowLayout.minHeight=rowLayout.preferredHeight=yy+12;
        Interior(rt,488,yy-20);
        // Transition None makes Highlight's color the only selection cue.
        var button=row.GetComponent<Button>();if(!button)button=row.gameObject.AddComponent<Button>();button.targetGraphic=frame;button.transition=Selectable.Transition.None;button.onClick.AddListener(row.SelectFromDashboard);
        Highlight(_selectedRow);
    }
    /// <summary>
    /// Moves the action bar into the bottom of the detail pane and turns off its layout so manual
    /// placement holds. It then restyles the buttons left to right as Volver, Financiar and
    /// Activar.
    /// </summary>
    public void LayoutActions()
    {
        _actions.SetParent(_detail,false);
        Place(_actions,0,-277,600,82);foreach(var group in _actions.GetComponents<LayoutGroup>())group.enabled=false;var rowLayout=_actions.GetComponent<LayoutElement>();if(rowLayout)rowLayout.ignoreLayout=true;
        Button(Find(_actions,"TaskActivate_Button"),200,0,190,82,"Activar");
        Button(Find(_actions,"TaskFinance_Button"),0,0,190,82,"Financiar");
        Button(Find(_actions,"TaskCancel_Button"),-200,0,190,82,"Volver");
        BrandFinanceButton(Find(_actions,"TaskFinance_Button"),false);
        Find(_actions,"Coin")?.gameObject.SetActive(false);
    }
    /// <summary>
    /// Reuses a child with the given name when one exists, so repeated calls add no duplicates;
    /// otherwise it creates one. Either way it places the image and shows the bank logo, hidden
    /// when there is none.
    /// </summary>
    private Image AuthorityLogo(Transform parent,string name,float x,float y,float width,float height)
    {
        var existing=Find(parent,name);
        var image=existing?existing.GetComponent<Image>():Node(parent,name,x,y,width,height).gameObject.AddComponent<Image>();
        Place(image.transform,x,y,width,height);image.sprite=_bankLogo;image.enabled=_bankLogo!=null;image.preserveAspect=true;image.raycastTarget=false;
        return image;
    }
    /// <summary>
    /// The confirmation variant uses the full logo at 130 by 52, with labels 360 wide at x 70. The
    /// compact variant uses the compact logo at 36 by 48, with labels 122 wide at x 21; with no
    /// compact logo set, labels are centered and 166 wide.
    /// </summary>
    private void BrandFinanceButton(Transform button,bool confirmation)
    {
        if(!button)return;
        var brand=AuthorityLogo(button,"FinancingAuthorityMark",confirmation?-185:-65,0,confirmation?130:36,confirmation?52:48);
        if(!confirmation){brand.sprite=_compactBankLogo;brand.enabled=_compactBankLogo!=null;}
        foreach(var label in button.GetComponentsInChildren<TMP_Text>(true))
        {
            Place(label.transform,confirmation?70:_compactBankLogo!=null?21:0,0,confirmation?360:(_compactBankLogo!=null?122:166),confirmation?74:50);
            label.fontSize=confirmation?27:22;label.textWrappingMode=TextWrappingModes.NoWrap;label.alignment=TextAlignmentOptions.Center;
        }
    }
    /// <summary>
    /// AuthorityLogo finds the existing mark, so rebranding replaces its sprite instead of adding a
    /// second mark.
    /// </summary>
    public void SetFinancingButtonLogo(Sprite logo){_compactBankLogo=logo;BrandFinanceButton(Find(_actions,"TaskFinance_Button"),false);}
    public void SetFallbackFinanceBrand(bool visible)
    {
        if(_fallbackFinanceLogo==null)return;
        _fallbackFinanceLogo.gameObject.SetActive(visible);
        // When the logo shows, the title narrows and moves right so the two do not overlap.
        Place(_confirmationTitle.transform,visible?100f:-35f,315,visible?860:1130,70);
    }
    /// <summary>
    /// Must run after Label, because the Style call inside Label turns autosizing off.
    /// </summary>
    private static void FitHeading(TMP_Text text,float min,float max)
    {
        text.alignment=TextAlignmentOptions.Center;
        text.enableAutoSizing=true;text.fontSizeMin=min;text.fontSizeMax=max;
    }
    /// <summary>
    /// With no skin given, the box copies the income container's skin.
    /// </summary>
    private RectTransform ValueContainer(Transform parent,string name,float x,float y,float width,float height,Image skin=null)
    {
        var rt=Node(parent,name,x,y,width,height);var image=rt.gameObject.AddComponent<Image>();skin=skin!=null?skin:_valueSkin;image.sprite=skin.sprite;image.color=skin.color;RestoreContainer(rt);return rt;
    }
    /// <summary>
    /// A 620-wide framed card with a heading near its top and a scroll area height - 100 tall below
    /// it. The flow's default text is removed so that ValueRow and InformationBlock fill the card.
    /// </summary>
    private ScrollRect ConfirmationCard(Transform parent,string name,string heading,float x,float y,float height)
    {
        var card=Panel(parent,name+"Card",x,y,620,height);
        Label(card,name+"Heading",heading,0,height/2-48,560,52,32,1).alignment=TextAlignmentOptions.Center;
        var scroll=Flow(card,name,0,-30,570,height-100,out var legacy);_flowTexts.Remove(legacy);UnityEngine.Object.Destroy(legacy.gameObject);scroll.content.GetComponent<VerticalLayoutGroup>().spacing=8;
        return scroll;
    }
    /// <summary>
    /// Each child is deactivated first because Destroy takes effect only at the end of the frame.
    /// Inactive children are left out of the layout that ResetScroll forces in the same frame.
    /// Their texts are also removed from both lists.
    /// </summary>
    private void ClearValues(ScrollRect scroll)
    {
        foreach(Transform child in scroll.content){child.gameObject.SetActive(false);foreach(var text in child.GetComponentsInChildren<TMP_Text>(true)){_flowTexts.Remove(text);_boxedTexts.Remove(text);}UnityEngine.Object.Destroy(child.gameObject);}
    }
    /// <summary>
    /// A 58-tall row with an autosized caption on the left and a value box on the right. The box
    /// uses the price skin for money and the quantity skin otherwise; totals are tinted.
    /// </summary>
    private void ValueRow(ScrollRect scroll,string caption,string value,bool total=false,bool monetary=true)
    {
        var row=Node(scroll.content,caption,0,0,542,58);row.gameObject.AddComponent<LayoutElement>().preferredHeight=58;
        var label=Label(row,"Label",caption,-144,0,244,56,26);label.enableAutoSizing=true;label.fontSizeMin=22;label.fontSizeMax=26;
        var container=ValueContainer(row,"ValueContainer",128,0,278,58,monetary?_priceSkin:_quantitySkin);
        var val=Label(container,"Value",value,0,0,250,48,28,1);
        FitHeading(val,22,28);
        if(total)val.color=new Color(1,.57f,.43f);
    }
    /// <summary>
    /// The box height starts as the text's wrapped height at width 490 plus 32, with a minimum of
    /// 82, and the text is 24 shorter. LateUpdate then uses plus 16 for the text and 24 more for
    /// the box, so 60 units of text end as a 76-unit text in a 100-unit box.
    /// </summary>
    private void InformationBlock(ScrollRect scroll,string value)
    {
        var container=ValueContainer(scroll.content,"InformationContainer",0,0,542,100);
        var text=Label(container,"Information",value.TrimEnd(),0,0,490,100,27);
        float h=Mathf.Max(82,text.GetPreferredValues(text.text,490,0).y+32);
        container.gameObject.AddComponent<LayoutElement>().preferredHeight=h;Place(text.transform,0,0,490,h-24);_boxedTexts.Add(text);
    }
    /// <summary>
    /// The name is left-aligned 20 units inside the 1148-wide row, centered at -554 + 422 = -132.
    /// The count box sits at the right, and a faint divider is anchored to the row's bottom.
    /// </summary>
    private void RequirementRow(string caption,string value)
    {
        var row=Node(_decisionScroll.content,"ConfirmationMaterialRow",0,0,1148,82);row.gameObject.AddComponent<LayoutElement>().preferredHeight=82;
        float nameWidth=844;var nameLabel=Label(row,"RequirementName",caption,-554+nameWidth/2,0,nameWidth,58,32);_boxedTexts.Add(nameLabel);
        var valueContainer=ValueContainer(row,"RequirementValueContainer",442,0,240,66,_quantitySkin);
        FitHeading(Label(valueContainer,"RequirementValue",value,0,0,210,54,32,1),24,32);
        var divider=Node(row,"MaterialDivider",0,0,1148,2);divider.anchorMin=divider.anchorMax=new Vector2(.5f,0);var line=divider.gameObject.AddComponent<Image>();line.color=new Color(.45f,.47f,.3f,.5f);line.raycastTarget=false;
    }
    /// <summary>
    /// With requirements false, only the title and task name show, and the materials list is left
    /// empty. Otherwise it fills the cost, the currency icon and one row per valid material, or a
    /// single No requiere row.
    /// </summary>
    public void ShowConfirmation(FarmTaskSO task,string title,FarmUpgradeManager manager,bool requirements)
    {
        // The bank logo is hidden on every call; to show it, call SetFallbackFinanceBrand after
        // this method.
        SetFallbackFinanceBrand(false);
        _confirmationTitle.text=title;_confirmationTask.text=task.taskName;
        _confirmationRequirements.gameObject.SetActive(requirements);_confirmationCostSummary.gameObject.SetActive(requirements);ClearValues(_decisionScroll);
        if(!requirements)return;
        // Without a manager, the cost is the task's coin cost in common money.
        var cost=manager!=null?manager.GetTaskCost(task):new PropertyMoneyAmount(task.coinsCost,MoneyType.Common);
        _confirmationCostText.text=PropertyCostCalculator.Format(cost,true);
        _confirmationCurrencyIcon.sprite=cost.currency==MoneyType.Orc?_orcCurrencyIcon:_commonCurrencyIcon;
        _confirmationCurrencyIcon.enabled=_confirmationCurrencyIcon.sprite!=null;
        _materialQuantityLegend.text=task.HasMaterialRequirement()?"Disponibles / requeridos":"";
        if(task.HasMaterialRequirement()){foreach(var m in task.materials)if(m!=null&&m.item!=null&&m.quantity>0)RequirementRow(m.item.ItemName,(manager!=null?manager.GetOwnedMaterialQuantity(m):0).ToString("N0",Numbers)+" / "+m.quantity.ToString("N0",Numbers));}else RequirementRow("No requiere","—");
        ResetScroll(_decisionScroll);
    }
    /// <summary>
    /// Fills the benefits card from _task and _manager; with no task set, only the title and an
    /// empty card show.
    /// </summary>
    private void FinanceBenefits()
    {
        _financeTitle.text="Financiar tarea"+(_task!=null?" · "+_task.taskName:"");
        ClearValues(_benefitScroll);
        if(_task!=null)
        {
            ValueRow(_benefitScroll,"Costo",Cost(_task,_manager),false,true);
            ValueRow(_benefitScroll,"Ingreso diario adicional",Yield(_task,_manager),false,true);
            var information=new System.Text.StringBuilder();AppendMaterials(information,_task,_manager,false);InformationBlock(_benefitScroll,information.ToString());
        }
        ResetScroll(_benefitScroll);
    }
    /// <summary>
    /// A total that parses as a whole number is shown as money, so 12500 becomes $ 12,500; anything
    /// else is shown as given. The benefits card uses whatever task was stored last.
    /// </summary>
    public void ShowFinance(string terms, string total)
    {
        FinanceBenefits(); ClearValues(_financeScroll);
        if (!string.IsNullOrEmpty(terms)) InformationBlock(_financeScroll, terms);
        ValueRow(_financeScroll, "Total a devolver", long.TryParse(total, out var t)?Money(t):total,true,true); _financeWarning.text="La financiación solo cubre dinero, no materiales."; ResetScroll(_financeScroll);
    }
    public void ShowFinance(FarmTaskSO task, FarmUpgradeManager manager, TaskFinancingQuote quote)
    {
        // Stores the task and manager first, because FinanceBenefits reads the fields.
        _task=task;_manager=manager;FinanceBenefits();ClearValues(_financeScroll);
        ValueRow(_financeScroll,"Capital financiado",Money(quote.Principal),false,true);
        // The interest amount is TotalDebt - Principal as long; for example, 1000 and 1200 show $
        // 200 next to the quote's percent.
        ValueRow(_financeScroll,"Interés total",$"{quote.InterestPercent}% · {Money((long)quote.TotalDebt-(long)quote.Principal)}",false,true);
        ValueRow(_financeScroll,"Cuota por noche",Money(quote.DailyPayment),false,true);
        ValueRow(_financeScroll,"Plazo",$"{quote.Installments} noches",false,false);
        ValueRow(_financeScroll,"Total a devolver",Money(quote.TotalDebt),true,true);
        _financeWarning.text=$"Con {quote.MissedPaymentLimit} pagos fallidos pierdes la tarea y lo pagado.\nLa financiación solo cubre dinero, no materiales.";ResetScroll(_financeScroll);
    }
    private static string Cost(FarmTaskSO task, FarmUpgradeManager manager) { return manager != null ? manager.FormatTaskCost(task) : Money(task.coinsCost); }
    /// <summary>
    /// Only productive tasks with a nonzero increase show a change. The sign comes from
    /// dailyEarnedIncrease, and without a manager the amount is its absolute value, so -300 shows
    /// −$ 300.
    /// </summary>
    private static string Yield(FarmTaskSO task, FarmUpgradeManager manager)
    {
        return task.taskType==FarmTaskType.Productive && task.dailyEarnedIncrease!=0
            ?(task.dailyEarnedIncrease>0?"+":"−")+(manager!=null?manager.FormatTaskYieldIncrease(task):Money(Math.Abs((long)task.dailyEarnedIncrease)))
            :"Sin cambio";
    }
    private static string Money(long value)
    {
        return "$ " + value.ToString("N0", Numbers);
    }
    /// <summary>
    /// Any state other than the three named ones reads as Bloqueada.
    /// </summary>
    private static string StateName(FarmTaskState state)
    {
        return state == FarmTaskState.InProgress ? "En progreso" : state == FarmTaskState.Completed ? "Completada" : state == FarmTaskState.Available ? "Disponible" : "Bloqueada";
    }
    /// <summary>
    /// One bullet per valid material, as held / required. Delivered shows the required quantity as
    /// held, and a null manager shows 0 held.
    /// </summary>
    private static void AppendMaterials(System.Text.StringBuilder builder,FarmTaskSO task,FarmUpgradeManager manager,bool delivered)
    {
        if(!task.HasMaterialRequirement()){builder.AppendLine("Materiales: No requiere");return;}
        builder.AppendLine(delivered?"Materiales entregados:":"Materiales (disponibles / requeridos):");
        foreach(var material in task.materials)
            if(material!=null&&material.item!=null&&material.quantity>0)
                builder.AppendLine($"• {material.item.ItemName}  {(delivered?material.quantity:manager!=null?manager.GetOwnedMaterialQuantity(material):0).ToString("N0",Numbers)} / {material.quantity.ToString("N0",Numbers)}");
    }

    /// <summary>
    /// After Initialize, runs every frame. It fits the panel, and the modal while active, to the
    /// canvas safe area and recenters them on it. Then it refreshes the preview and each row's
    /// state, and refits registered text heights.
    /// </summary>
    private void LateUpdate()
    {
        if (!_built) return;
        var parent = _canvas ? (RectTransform)_canvas.transform : null;
        if (parent == null) return;
        // The scale is the smaller of the two safe canvas sizes divided by 1840 and 940. For
        // example, a 1920 by 1080 canvas with the whole screen safe gives min(1.043, 1.149) =
        // 1.043.
        float fit=Mathf.Min(parent.rect.width*Screen.safeArea.width/Screen.width/1840f,parent.rect.height*Screen.safeArea.height/Screen.height/940f);
        _panel.localScale=Vector3.one*fit;
        // The modal uses 1480 by 860 and is rescaled only while it is active.
        if (_decision!=null && _decision.gameObject.activeSelf) _decision.localScale=Vector3.one*Mathf.Min(parent.rect.width*Screen.safeArea.width/Screen.width/1480f,parent.rect.height*Screen.safeArea.height/Screen.height/860f);
        // The safe area's center minus the screen center, converted from pixels to canvas units.
        // For example, a 2400-pixel screen with a 100-pixel left inset has its safe center at
        // 1250, 50 pixels right, which is 25 units at scale factor 2.
        var offset=(Screen.safeArea.center-new Vector2(Screen.width,Screen.height)*.5f)/_canvas.scaleFactor;
        _panel.anchoredPosition=offset;if(_decision!=null)_decision.anchoredPosition=offset;
        RefreshPreviewAspect();
        foreach(var pair in _rows){
            // States and countdowns follow progress here without another LayoutRow call. Each row
            // in _rows has the DashboardTaskState label that LayoutRow created.
            if(pair.Key==null)continue;pair.Key.RefreshDashboardState();
            var state=Find(pair.Key.transform,"DashboardTaskState").GetComponent<TMP_Text>();
            state.text=StateName(pair.Key.State);state.color=pair.Key.State==FarmTaskState.Completed?new Color(.65f,.94f,.34f):Gold;
            var countdown=Find(pair.Key.transform,"Countdown_VALUE");
            if(countdown&&countdown.parent==pair.Key.transform){countdown.gameObject.SetActive(pair.Key.State==FarmTaskState.InProgress);if(pair.Key.State==FarmTaskState.InProgress)countdown.GetComponent<TMP_Text>().text=pair.Key.DashboardCountdown;}
        }
        // Each boxed text gets its wrapped height plus 16, and its parent's LayoutElement gets
        // that plus 24, with a minimum of 82; the parent must have a LayoutElement.
        foreach(var text in _boxedTexts)if(text!=null&&text.gameObject.activeInHierarchy){float h=text.GetPreferredValues(text.text,text.rectTransform.rect.width,0).y+16;text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,h);text.transform.parent.GetComponent<LayoutElement>().preferredHeight=Mathf.Max(82,h+24);}
        // Each flow text gets its wrapped height plus 12, so the content fitter and the scroll
        // range follow the text.
        foreach(var text in _flowTexts)if(text!=null&&text.gameObject.activeInHierarchy)text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,text.GetPreferredValues(text.text,text.rectTransform.rect.width,0).y+12);
    }
    /// <summary>
    /// Shows the live RawImage when it has a texture and otherwise the fallback sprite, if any. It
    /// scales the visible texture region to fit the viewport while keeping its aspect; for example,
    /// a 512 by 256 texture in a 416 by 328 viewport uses min(0.8125, 1.28) and becomes 416 by 208.
    /// </summary>
    private void RefreshPreviewAspect()
    {
        if(_preview==null||_previewViewport==null)return;
        var image=_preview.texture;
        bool live=image!=null;
        _preview.enabled=live;
        _previewFallback.enabled=!live && _previewFallback.sprite!=null;
        if(!live)return;
        // Abs makes flipped uvRects measure the same as unflipped ones.
        float w=image.width*Mathf.Abs(_preview.uvRect.width),h=image.height*Mathf.Abs(_preview.uvRect.height);
        if(w<=0||h<=0)return;
        var viewport=_previewViewport.rect.size;
        float fit=Mathf.Min(viewport.x/w,viewport.y/h);
        _preview.rectTransform.sizeDelta=new Vector2(w*fit,h*fit);
    }
    /// <summary>
    /// Builds a vertical scroll area: a transparent outer node that takes drags, and a masked
    /// viewport. Inside is a content node at the viewport's width whose height the fitter sets from
    /// its vertical layout. A default text is created, registered and returned; callers that do not
    /// want it remove it.
    /// </summary>
    private ScrollRect Flow(Transform parent,string name,float x,float y,float w,float h,out TMP_Text text)
    {
        var outer=Node(parent,name,x,y,w,h);outer.gameObject.AddComponent<Image>().color=Color.clear;
        // The viewport is 28 narrower and shifted 12 to the left; the 18-wide bar is centered 7
        // units inside the right edge.
        var viewport=Node(outer,"Viewport",-12,0,w-28,h);viewport.gameObject.AddComponent<RectMask2D>();
        var content=Node(viewport,"Content",0,0,w-32,h);FlowText(content);text=Label(content,name+"Text","",0,0,w-32,h,27);FlowText(text.rectTransform);_flowTexts.Add(text);
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
        var layout=content.gameObject.AddComponent<VerticalLayoutGroup>();layout.childControlWidth=true;layout.childControlHeight=true;layout.childForceExpandHeight=false;
        var scroll=outer.gameObject.AddComponent<ScrollRect>();scroll.viewport=viewport;scroll.content=content;scroll.horizontal=false;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=45;
        var bar=Node(outer,"Scrollbar",w/2-7,0,18,h).gameObject.AddComponent<Scrollbar>();bar.gameObject.AddComponent<Image>().color=new Color(.30f,.28f,.16f);
        var fill=Node(bar.transform,"Handle",0,0,18,h).gameObject.AddComponent<Image>();fill.color=Gold;Stretch(fill.rectTransform,0,0,0,0);bar.handleRect=fill.rectTransform;bar.targetGraphic=fill;bar.direction=Scrollbar.Direction.BottomToTop;scroll.verticalScrollbar=bar;scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;
        return scroll;
    }
    /// <summary>
    /// Anchors to the parent's top center, so y counts downward from the top edge.
    /// </summary>
    private static void Top(RectTransform rt,float x,float y,float w,float h)
    {
        rt.anchorMin=rt.anchorMax=new Vector2(.5f,1);rt.pivot=new Vector2(.5f,1);rt.anchoredPosition=new Vector2(x,-y);rt.sizeDelta=new Vector2(w,h);
    }
    /// <summary>
    /// Stretches across the parent's width, anchored at the top, and keeps the current height.
    /// </summary>
    private static void FlowText(RectTransform rt)
    {
        rt.anchorMin=new Vector2(0,1);rt.anchorMax=new Vector2(1,1);rt.pivot=new Vector2(.5f,1);rt.anchoredPosition=Vector2.zero;rt.sizeDelta=new Vector2(0,rt.sizeDelta.y);
    }
    /// <summary>
    /// Forces a canvas update so new content sizes are known before jumping to the top, normalized
    /// position 1.
    /// </summary>
    private static void ResetScroll(ScrollRect scroll){Canvas.ForceUpdateCanvases();scroll.StopMovement();scroll.verticalNormalizedPosition=1;}
    private static void ConfigureScrollbar(ScrollRect scroll)
    {
        scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.Permanent;
        if(scroll.verticalScrollbar)
        {
            foreach(var image in scroll.verticalScrollbar.GetComponentsInChildren<Image>(true))image.enabled=true;
            Place(scroll.verticalScrollbar.transform,264,0,26,530);
            if(Find(scroll.verticalScrollbar.transform,"Sliding Area") is RectTransform slideArea)Stretch(slideArea,0,0,0,0);
        }
    }

    /// <summary>
    /// A framed panel whose frame ignores clicks, with an olive interior inset 16 on each side.
    /// </summary>
    private RectTransform Panel(Transform parent, string name, float x, float y, float w, float h)
    {
        var rt = Node(parent, name, x, y, w, h);var image=rt.gameObject.AddComponent<Image>();image.sprite=_frame.sprite;image.type=Image.Type.Sliced;image.pixelsPerUnitMultiplier=100f/_frame.sprite.pixelsPerUnit;image.raycastTarget=false;Interior(rt,w-32,h-32);return rt;
    }
    /// <summary>
    /// Made the first sibling so it draws behind the parent's other children.
    /// </summary>
    private static void Interior(Transform parent,float w,float h)
    {
        var fill=Node(parent,"OliveInterior",0,0,w,h).gameObject.AddComponent<Image>();fill.color=new Color(.12f,.15f,.09f,.98f);fill.raycastTarget=false;fill.transform.SetAsFirstSibling();
    }
    private TMP_Text Label(Transform parent, string name, string value, float x, float y, float w, float h, float size, int role=0)
    {
        var t = Node(parent,name,x,y,w,h).gameObject.AddComponent<TextMeshProUGUI>();t.text=value;
        Style(t,size,true,role);return t;
    }
    /// <summary>
    /// Role 2 selects the shadow font, role 1 the bold font, and any other value the normal font.
    /// It resets size, autosize, margins, color, style and alignment.
    /// </summary>
    private void Style(TMP_Text text,float size,bool wrap,int role)
    {
        text.font=role==2?_shadow:role==1?_bold:_normal;
        text.fontSharedMaterial=role==2?_shadowMaterial:role==1?_boldMaterial:_normalMaterial;
        text.fontSize=size;text.enableAutoSizing=false;text.margin=Vector4.zero;text.color=Color.white;text.fontStyle=FontStyles.Normal;text.alignment=TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode=wrap?TextWrappingModes.Normal:TextWrappingModes.NoWrap;text.overflowMode=TextOverflowModes.Overflow;text.raycastTarget=false;
    }
    /// <summary>
    /// Restyles an existing node; a node without text is only placed.
    /// </summary>
    private void Text(Transform t,float x,float y,float w,float h,float size,bool wrap=true,int role=0)
    {
        if(t==null)return;Place(t,x,y,w,h);var text=t.GetComponent<TMP_Text>();if(text!=null)Style(text,size,wrap,role);
    }
    /// <summary>
    /// Places a button and re-enables its images, sizing the named state and border children to
    /// fill it. Every label is centered in role 2 at size 27 with 10 units of padding on each side.
    /// A null caption keeps the labels' text.
    /// </summary>
    private void Button(Transform t,float x,float y,float w,float h,string caption=null)
    {
        if(t==null)return;Place(t,x,y,w,h);
        foreach(var image in t.GetComponentsInChildren<Image>(true))image.enabled=true;
        var background=t.GetComponent<Image>();if(background)background.enabled=true;
        foreach(Transform child in t)
            if(child.name=="ButtonActive"||child.name=="ButtonInactive"||child.name=="Border")
            {
                Place(child,0,0,w,h);
                var image=child.GetComponent<Image>();if(image)image.enabled=true;
            }
        foreach(var label in t.GetComponentsInChildren<TMP_Text>(true))
        {
            if(caption!=null)label.text=caption;Text(label.transform,0,0,w-20,h-12,27,role:2);label.alignment=TextAlignmentOptions.Center;if(t.name=="TaskFinance_Button")label.color=new Color(.16f,.12f,.06f);label.enabled=true;
        }
    }
    private static void SetText(Transform t, string value)
    {
        // A non-null node must carry a TMP_Text.
        if (t!=null) t.GetComponent<TMP_Text>().text=value;
    }
    private static void HideImages(Transform t)
    {
        if (t!=null) foreach(var image in t.GetComponentsInChildren<Image>(true)) image.enabled=false;
    }
    private static void Move(Transform t,Transform parent,float x,float y,float w,float h)
    {
        if (t==null) return;t.SetParent(parent,false);Place(t,x,y,w,h);
    }
    /// <summary>
    /// Parented without keeping world position, so Place's values are local to the parent.
    /// </summary>
    private static RectTransform Node(Transform p,string name,float x,float y,float w,float h)
    {
        var rt = new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();rt.SetParent(p,false);Place(rt,x,y,w,h);return rt;
    }
    /// <summary>
    /// Anchors and pivot are centered, so x and y are offsets from the parent's center; scale is
    /// reset to one. A plain Transform only has its scale reset.
    /// </summary>
    private static void Place(Transform t,float x,float y,float w,float h)
    {
        if (t==null) return;
        t.localScale=Vector3.one;
        if (t is RectTransform rt)
        {
            rt.anchorMin=rt.anchorMax=rt.pivot=Vector2.one*.5f;
            rt.anchoredPosition=new Vector2(x,y);rt.sizeDelta=new Vector2(w,h);
        }
    }
    private static void Stretch(RectTransform rt,float l,float b,float r,float t)
    {
        // The four values are insets from the left, bottom, right and top edges.
        rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;rt.offsetMin=new Vector2(l,b);rt.offsetMax=new Vector2(-r,-t);
    }
    /// <summary>
    /// Searches the root and all of its descendants, including inactive ones, and returns the first
    /// name match or null. Callers that chain GetComponent need the named object to exist.
    /// </summary>
    private static Transform Find(Transform root,string name)
    {
        if (root!=null) foreach(var t in root.GetComponentsInChildren<Transform>(true)) if (t.name==name) return t;
        return null;
    }
}
