/*
 * On first enable, this component moves the canvas's top-level "Step" children under a generated
 * 1840x1040 container. It then gives named elements in each step fixed centre-anchored rectangles
 * and text settings. After that, a handler on Canvas.preWillRenderCanvases runs FitViewport before
 * canvas updates. FitViewport re-centres the container and scales it uniformly into the screen's
 * safe area, but only when screen size, safe area or canvas size has changed. All layout helpers
 * are static and route through Rect, Text, Icon and Stepper, which do nothing when given a null
 * target. Find returns null when no name matches, so a name absent from the prefab is skipped in
 * any call that goes through those helpers. StyleCard is the public entry for styling grid cards.
 */
using System;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rebuilds the bank prefab contents into a 16:9 layout that is scaled to fit the screen's safe area.
/// Pieces of the prefab are looked up by name.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Canvas))]
public sealed class BankPanelLayout : MonoBehaviour
{
    /// <summary>
    /// Generated container that every step is reparented under; it is the one object FitViewport
    /// moves and scales.
    /// </summary>
    private RectTransform _viewport;
    private Canvas _canvas;
    /// <summary>
    /// These three values cache the last inputs so FitViewport can return early when nothing has
    /// changed.
    /// </summary>
    private Rect _lastSafeArea;
    private Vector2 _lastScreen;
    private Vector2 _lastCanvasSize;
    /// <summary>
    /// Guards Build so that disabling and re-enabling does not create a second container or repeat
    /// the reparenting.
    /// </summary>
    private bool _built;

    /// <summary>
    /// Adds the component only if it is absent. RequireComponent makes AddComponent also add a
    /// Canvas when the object has none.
    /// </summary>
    public static void Ensure(GameObject bank)
    {
        if (bank.GetComponent<BankPanelLayout>() == null) bank.AddComponent<BankPanelLayout>();
    }

    /// <summary>
    /// Build must run before subscribing, since FitViewport returns early while _viewport is null.
    /// The direct call fits the first frame without waiting for the event.
    /// </summary>
    void OnEnable()
    {
        if (!_built) Build();
        Canvas.preWillRenderCanvases += FitViewport;
        FitViewport();
    }

    /// <summary>
    /// The event is static, so without this removal a disabled component would keep being called on
    /// every canvas update.
    /// </summary>
    void OnDisable() { Canvas.preWillRenderCanvases -= FitViewport; }

    private void Build()
    {
        _canvas = GetComponent<Canvas>();
        // Overlay mode with sorting overridden to order 100 in the "UI" layer, so this canvas
        // sorts by its own settings rather than inheriting them.
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.overrideSorting = true;
        _canvas.sortingLayerName = "UI";
        _canvas.sortingOrder = 100;

        CanvasScaler scaler = GetComponent<CanvasScaler>();
        // Matching height fully fixes the canvas at 1080 units tall. A 2560x1440 screen gives a
        // scale factor of 1.333 and a 1920-unit-wide canvas, while a 1600x1200 screen gives 1440
        // units wide.
        if (scaler != null) { scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = 1; }

        _viewport = new GameObject("BankSafeArea", typeof(RectTransform)).GetComponent<RectTransform>();
        _viewport.SetParent(transform, false);
        // The container is 80 units smaller than the reference resolution on each axis;
        // FitViewport later scales it against these 1840x1040 dimensions.
        Rect(_viewport, 0, 0, 1840, 1040);
        // GetComponentsInChildren returns an array snapshot, so reparenting inside the loop is
        // fine. Only direct children whose names begin with "Step" (case-sensitive) move, and the
        // new "BankSafeArea" object does not match.
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
            if (child.parent == transform && child.name.StartsWith("Step", StringComparison.Ordinal)) child.SetParent(_viewport, false);

        // Sets a floor on all text before any per-element layout. For example, a size-18
        // auto-sized text with max 20 becomes size 24, min 22, max 24. Text() later overrides
        // these values for the elements it touches.
        foreach (TMP_Text text in _viewport.GetComponentsInChildren<TMP_Text>(true))
            if (text.fontSize < 24) { text.fontSize = 24; if (text.enableAutoSizing) { text.fontSizeMin = 22; text.fontSizeMax = Mathf.Max(24, text.fontSizeMax); } }
        // Each step is looked up anywhere below the container. Every Layout method returns at once
        // when its step is missing.
        LayoutWelcome(Find(_viewport, "Step1-WelcomeScreen"));
        LayoutAssetStep(Find(_viewport, "Step2-ChooseInvestment"), false);
        LayoutAcceptance(Find(_viewport, "Step3-AcceptPrompt"));
        LayoutSuccess(Find(_viewport, "Step4-Confirmation"));
        LayoutAssetStep(Find(_viewport, "Step5-PayCredit-PerInvestment"), true);
        LayoutGlobalPayment(Find(_viewport, "Step6-PayCredit-PerAmount"));
        // Runs after the step layouts, so it also covers close buttons they did not reach. It
        // resets their scale and size to 76x76, except buttons whose names also contain
        // "VariableInteresRate".
        foreach (Button button in _viewport.GetComponentsInChildren<Button>(true))
            if (button.name.Contains("CloseButton") && !button.name.Contains("VariableInteresRate"))
            { RectTransform rt = (RectTransform)button.transform; rt.localScale = Vector3.one; rt.sizeDelta = new Vector2(76, 76); }
        // Overlays get a 6000x4000 rectangle, far beyond the 1840x1040 container, so they extend
        // well past its edges.
        foreach (Transform child in _viewport.GetComponentsInChildren<Transform>(true))
            if (child.name == "BlackOverlay" || child.name == "Overlay") Rect(child, 0, 0, 6000, 4000);
        // Set only after the whole build completes.
        _built = true;
    }

    private void FitViewport()
    {
        // Covers calls before Build and after the container or canvas has been destroyed.
        if (_viewport == null || _canvas == null) return;
        Vector2 screen = new Vector2(Screen.width, Screen.height);
        Rect safe = Screen.safeArea;
        RectTransform canvasRect = (RectTransform)_canvas.transform;
        Vector2 canvasSize = canvasRect.rect.size;
        // The event fires on every canvas update, so unchanged input skips the work. Canvas size
        // is included because the scaler can resize the canvas after the screen changes.
        if (screen == _lastScreen && safe == _lastSafeArea && canvasSize == _lastCanvasSize) return;
        _lastScreen = screen; _lastSafeArea = safe; _lastCanvasSize = canvasSize;
        // A null camera is what overlay canvases require. The safe-area corners, given in pixels,
        // become canvas-local points measured from the canvas centre.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, safe.min, null, out Vector2 min);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, safe.max, null, out Vector2 max);
        Vector2 safeSize = max - min;
        // A zero or negative safe area leaves the container where it last was.
        if (safeSize.x <= 0 || safeSize.y <= 0) return;
        // The container's anchors are centred by Rect, so the midpoint of the safe corners becomes
        // its anchoredPosition directly.
        _viewport.anchoredPosition = (min + max) * 0.5f;
        // The smaller ratio keeps all of 1840x1040 visible. A full 1920x1080 canvas gives
        // min(1.043, 1.038) = 1.038, height-limited. A 1440x1080 canvas gives min(0.783, 1.038) =
        // 0.783, width-limited.
        _viewport.localScale = Vector3.one * Mathf.Min(safeSize.x / 1840f, safeSize.y / 1040f);
    }

    private static void LayoutWelcome(Transform step)
    {
        if (step == null) return;
        // Because Rect centres anchors and pivot, every x and y here is an offset from the
        // parent's centre, in container units.
        Rect(step, 0, 0, 900, 960);
        Transform backgroundPanel = Find(step, "WelcomeScreenBackgroundPanel");
        Rect(backgroundPanel, 0, -230, 780, 200);
        // A logo inside the background panel goes to y 510 relative to the panel. A logo that is a
        // direct child of the step goes to y 280 relative to the step.
        Rect(Find(backgroundPanel, "BankLogo_Icon"), 0, 510, 590, 196);
        foreach (Transform child in step)
            if (child.name == "BankLogo_Icon") Rect(child, 0, 280, 590, 196);
        Transform slogan = Find(backgroundPanel, "BankSloganContainer");
        Rect(slogan, 0, 280, 660, 270);
        foreach (TMP_Text text in slogan.GetComponentsInChildren<TMP_Text>(true)) Text(text.transform, 0, 0, 610, 236, 28, true);

        Transform buttons = Find(backgroundPanel, "Step1-Buttons");
        // The layout group and fitter are switched off first; left enabled, they would overwrite
        // these manual positions on the next layout pass.
        DisableLayout(buttons);
        Rect(buttons, 0, 0, 720, 130);
        int button = 0;
        // Buttons go left to right at x -245, 0 and 245 for indices 0, 1 and 2, in depth-first
        // order.
        foreach (Button item in buttons.GetComponentsInChildren<Button>(true))
        { Rect(item.transform, -245 + (245 * button++), 0, 230, 110); foreach (TMP_Text text in item.GetComponentsInChildren<TMP_Text>(true)) Text(text.transform, 0, 0, 210, 94, 28, true); }
        foreach (Transform child in step.GetComponentsInChildren<Transform>(true))
            if (child.name == "LabelDescription(BreadCrumb)")
            { Rect(child, 0, 670, 460, 64); foreach (TMP_Text text in child.GetComponentsInChildren<TMP_Text>(true)) Text(text.transform, 0, 0, 430, 54, 26); }

        Transform decision = Find(step, "PayOutstandingCredit-DecisionPanel");
        Rect(decision, 0, -80, 820, 420);
        Rect(Find(decision, "LabelDescription(BreadCrumb)"), 0, 520, 460, 64);
        Transform choices = Find(decision, "PayOutsttandingCredit-DecisionPanel-Buttons");
        DisableLayout(choices);
        Rect(choices, 0, 0, 740, 340);
        button = 0;
        // Choice buttons stack downward at y 110, 0 and -110.
        foreach (Button item in choices.GetComponentsInChildren<Button>(true))
        { Rect(item.transform, 0, 110 - (110 * button++), 680, 94); foreach (TMP_Text text in item.GetComponentsInChildren<TMP_Text>(true)) Text(text.transform, 0, 0, 640, 80, 28, true); }
        Transform back = Find(decision, "PayOutsttandingCredit-DecisionPanel_BackButton");
        Rect(back, 0, -130, 280, 88);
        Text(Find(back, "Text (TMP)"), 0, 0, 250, 70, 28);
        Rect(Find(step, "Step1-WelcomeScreen_CloseButton"), 380, 410, 76, 76);
    }

    private static void LayoutAssetStep(Transform step, bool payment)
    {
        if (step == null) return;
        // The step is centred at x -440 and spans -850 to -30 in the container. The grid at +860
        // relative to it is centred at 420 and spans 10 to 830, so together they fill most of the
        // 1840-unit width.
        Rect(step, -440, 0, 820, 960);
        Rect(Find(step, payment ? "Step5-PayCredit-PerInvestment_CloseButton" : "Step2-ChooseInvestment_CloseButton"), 358, 410, 76, 76);
        Transform info = Find(step, "InvestmentInfoContainer");
        Rect(info, 0, 310, 740, 184);
        Rect(Find(info, "InvestmentIcon_BG"), -270, 0, 128, 128);
        Transform name = Find(info, "AssetName_Container");
        // Find accepts either of the two listed names; the payment flag chooses between the debt
        // and sell-value element names below.
        Rect(name, 78, 45, 480, 70); Text(Find(name, "AssetName_Text", "AssettName_Text"), 0, 0, 450, 62, 30, true);
        Transform money = Find(info, payment ? "CurrentDebt_Container" : "CurrentSellValue_Container");
        Rect(money, 78, -43, 480, 70);
        Text(Find(money, payment ? "CurrentDebtLabelText" : "CurrentSellValueTitleText"), -158, 0, 140, 60, 24, true);
        Text(Find(money, payment ? "CurretDebtValue_Value" : "CurrentSellValue_Value"), 48, 0, 250, 58, 30);
        Icon(Find(money, "CoinIcon"), 214, 0);
        Text(Find(info, "MissingAssetsText"), 0, -210, 640, 180, 32, true);

        Transform grid = Find(step, "InvestmentGridSection");
        Rect(grid, 860, 0, 820, 960);
        Rect(Find(grid, "Investment_GridBackground"), 0, -20, 820, 860);
        Transform assetGrid = Find(grid, "InvestmentGrid");
        Rect(assetGrid, 0, 0, 750, 790);
        if (assetGrid != null)
        {
            GridLayoutGroup layout = assetGrid.GetComponent<GridLayoutGroup>();
            // Three 220-wide cells with 22 spacing take 3*220 + 2*22 = 704 units, inside the
            // 750-unit grid width.
            if (layout != null) { layout.cellSize = new Vector2(220, 230); layout.spacing = new Vector2(22, 24); layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount; layout.constraintCount = 3; }
        }
        // Must follow the Rect call above, because MakeAssetScroll reparents the grid and replaces
        // its anchors and size.
        MakeAssetScroll(grid, assetGrid);
        Rect(Find(grid, "Properties/Investments-Buttons"), 0, 450, 800, 76);
        foreach (string buttonName in new[] { "Properties_Button", "Investments_Button" }) Rect(Find(grid, buttonName), 0, 0, 395, 76);
        Text(Find(grid, "InvestmentGridEmptyText"), 0, 0, 650, 260, 32, true);
        // Payment steps stop here and never lay out the credit-info block. The result offset of
        // 440 cancels the step's -440, centring the result in the container.
        if (payment) { LayoutPayment(Find(step, "PayCreditSection-PerInvestment"), -90); LayoutPaymentResult(Find(step, "Step5.1-ConfirmCreditPayment-PerInvestment"), 440); return; }
        Transform creditInfo = Find(step, "CreditInfoContainer");
        Rect(creditInfo, 0, -80, 740, 610);
        Transform yourCredit = Find(creditInfo, "YourCreditLabelContainer"); Rect(yourCredit, -205, 230, 280, 68); Text(Find(yourCredit, "YourCreditLabelText"), 0, 0, 250, 56, 28);
        Transform rate = Find(creditInfo, "InterestRate_Container"); Rect(rate, 165, 230, 340, 68); Text(Find(rate, "InterestRateTitle"), -85, 0, 145, 60, 24, true); Text(Find(rate, "CurrentInteresRate_Value"), 80, 0, 150, 60, 28); Rect(Find(rate, "VariableInteresRate-WarningIcon"), 210, 0, 68, 68);
        // The message container's offsets are relative to the interest-rate container it sits in,
        // not to the credit info block.
        Transform message = Find(rate, "VariableInteresRate-MessageContainer"); Rect(message, 255, -150, 820, 680); Rect(Find(message, "MessageLabelContainer"), 0, 245, 700, 90); Text(Find(message, "MessageLabel"), 0, 0, 650, 76, 32, true); Text(Find(message, "MessageText"), 0, -25, 700, 370, 28, true); Rect(Find(message, "VariableInteresrate-WarningIcon_01"), 0, 350, 110, 110);
        Transform close = Find(message, "VariableInteresRateMessage-CloseButton"); Rect(close, 0, -260, 280, 88); if (close != null) foreach (TMP_Text text in close.GetComponentsInChildren<TMP_Text>(true)) Text(text.transform, 0, 0, 250, 70, 28);
        Transform calc = Find(creditInfo, "CreditInfotElements");
        Rect(calc, 0, 0, 700, 440);
        // Rows in the credit calculator run downward: risk at 110, term at -25, daily charge at
        // -115, amount at -205, and the buttons at -330 in creditInfo.
        LayoutRisk(Find(calc, "ElementsBG"), 110);
        Rect(Find(calc, "BGContainer"), 0, -120, 720, 300);
        LayoutTerm(Find(calc, "LoanTermContainer"), -25, true);
        LayoutMoneyRow(Find(calc, "DialyCharge-Container"), -115, "DailyChargeTitleText", "DailyChargeTitle_Value");
        LayoutAmount(Find(calc, "LoanValueContainer"), -205, true);
        Buttons(Find(creditInfo, "Step2-Accept/Cancel-Buttons"), -330);
    }

    private static void LayoutRisk(Transform risk, float y)
    {
        Rect(risk, 0, y, 720, 164);
        // The title container sits at x 145 inside the LTV container and the value at -145 inside
        // the title, so the value ends up at the LTV container's centre.
        Transform ltv = Find(risk, "LTV%Container"); Rect(ltv, -268, 28, 110, 64); Transform ltvTitle = Find(ltv, "LTVTitleContainer"); Rect(ltvTitle, 145, 0, 170, 64); Text(Find(ltvTitle, "LTV-Title"), 0, 0, 154, 56, 22, true); Text(Find(ltvTitle, "LTV%_Value"), -145, 0, 102, 56, 26);
        Transform level = Find(risk, "RiskLevelContainer"); Rect(level, 140, 28, 300, 64); Transform title = Find(level, "RiskTitleContainer"); Rect(title, -65, 0, 140, 64); Text(Find(title, "Risk-Title"), 0, 0, 130, 56, 22, true);
        // The border is 12x10 units larger than its badge, so it shows as a 6x5 frame on each
        // side.
        Transform badge = Find(level, "RiskLevel_ColorValue"); Rect(badge, 90, 0, 142, 64); Rect(Find(badge, "Border"), 0, 0, 154, 74); Text(Find(badge, "RiskLevel_Text"), 0, 0, 132, 54, 26);
        Transform bar = Find(risk, "CreditAmountBar_BG"); Rect(bar, 0, -44, 650, 40); Rect(Find(bar, "CreditAmountBar_Fill"), 0, 0, 622, 22);
    }
    private static void LayoutTerm(Transform term, float y, bool controls)
    {
        // The term box stays 150 wide while its label goes 255 units to the left of it.
        Rect(term, 15, y, 150, 68);
        Transform label = Find(term, "LoanTermLabel"); Rect(label, -255, 0, 200, 78); Text(Find(label, "LoanValueTex(label)"), 0, 0, 190, 74, 22, true);
        Text(Find(term, "LoanTerm_Value"), 0, 0, 138, 58, 28);
        // The controls flag adds minus and plus steppers at x -115 and 130; acceptance passes
        // false to show the term read-only.
        if (controls) { Rect(Find(term, "LoanTerm_Buttons"), 0, 0, 150, 68); Stepper(Find(term, "LoanTerm_MinusButton"), -115, 0); Stepper(Find(term, "LoanTerm_PlusButton"), 130, 0); }
    }
    private static void LayoutAmount(Transform amount, float y, bool controls)
    {
        Rect(amount, 0, y, 310, 72);
        Transform label = Find(amount, "LoanValueLabel"); Rect(label, -255, 0, 200, 78); Text(Find(label, "LoanValueTex(label)"), 0, 0, 190, 74, 22, true);
        // The value is looked up under either of the two names; the coin icon sits just right of
        // it at x 130.
        Text(Find(amount, "LoanValue_Value", "InputField_Value"), -15, 0, 240, 60, 28);
        Icon(Find(amount, "CoinIcon"), 130, 0);
        // The amount steppers sit side by side at x 230 and 310, right of the coin icon.
        if (controls) { Rect(Find(amount, "LoanAmount_Buttons"), 0, 0, 100, 72); Stepper(Find(amount, "LoanAmount_MinusButton"), 230, 0); Stepper(Find(amount, "LoanAmount_PlusButton"), 310, 0); }
    }
    private static void LayoutMoneyRow(Transform row, float y, string label, string value)
    {
        // The label and value names come from the caller, so the same row layout serves both the
        // credit and acceptance screens.
        Rect(row, 0, y, 660, 72); Text(Find(row, label), -225, 0, 180, 60, 24, true); Text(Find(row, value), 62, 0, 350, 60, 30); Icon(Find(row, "CoinIcon"), 295, 0);
    }
    private static void LayoutAcceptance(Transform step)
    {
        if (step == null) return;
        Rect(step, 0, 0, 920, 980);
        Transform info = Find(step, "AcceptInfoContainer");
        Rect(info, 0, 0, 920, 980);
        Transform summary = Find(info, "CreditSummary");
        Rect(summary, 0, 80, 740, 700);
        Rect(Find(summary, "AcceptTitleLabelContainer"), 0, 300, 660, 120);
        // Shares LayoutRisk with the choose step, only shifted to y 140.
        LayoutRisk(Find(summary, "ElementsBG"), 140);
        Transform background = Find(summary, "Background");
        Rect(background, 0, -100, 740, 280);
        // Read-only rows: amount at 80, term at 0 and daily charge at -80 inside the background.
        LayoutAmount(Find(background, "LoanValueContainer"), 80, false);
        LayoutTerm(Find(background, "LoanTermContainer"), 0, false);
        LayoutMoneyRow(Find(background, "DialyCharge-Container"), -80, "DailyChargeTitleText", "DailyChargeTitle_Value");
        Buttons(Find(summary, "Accept/Cancel-Buttons"), -350);
        Text(Find(info, "TermsAndConditions-LinkText"), 0, -385, 650, 72, 28);
        Rect(Find(info, "AcceptInfoContainer_CloseButton"), 390, 420, 76, 76);

        Transform terms = Find(step, "TermsAndConditions-Section");
        Rect(terms, 0, 0, 1060, 980);
        Rect(Find(terms, "TermsAndConditions_Content"), 0, 20, 900, 800);
        Text(Find(terms, "TermsAndConditions-Title"), 0, 350, 820, 90, 30, true);
        Transform scroll = Find(terms, "Scroll View");
        Rect(scroll, 0, -15, 860, 590);
        TMP_Text termsText = Find(terms, "TermsText")?.GetComponent<TMP_Text>();
        ScrollRect scrollRect = scroll != null ? scroll.GetComponent<ScrollRect>() : null;
        if (termsText != null && scrollRect != null && scrollRect.content != null)
        {
            // Auto-sizing is turned off and wrapping turned on before measuring, since the
            // preferred height depends on both the fixed size and wrapping.
            termsText.enableAutoSizing = false;
            termsText.fontSize = 28;
            termsText.textWrappingMode = TextWrappingModes.Normal;
            // Anchor the text at the top and let its preferred height drive the scroll content.
            float height = termsText.GetPreferredValues(termsText.text, 790, float.PositiveInfinity).y + 32;
            RectTransform textRect = termsText.rectTransform;
            // A top pivot and top anchors make the text grow downward from 12 units below the top
            // of the content.
            textRect.pivot = textRect.anchorMin = textRect.anchorMax = new Vector2(.5f, 1);
            textRect.anchoredPosition = new Vector2(0, -12);
            textRect.sizeDelta = new Vector2(790, height);
            scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height + 24);
            scrollRect.vertical = true;
        }
        Rect(Find(terms, "BackButton"), 0, -395, 280, 88);
        Rect(Find(terms, "TermsAndConditions-Section_CloseButton"), 455, 420, 76, 76);
    }

    private static void LayoutPayment(Transform panel, float y)
    {
        if (panel == null) return;
        Rect(panel, 0, y, 740, 550);
        Text(Find(panel, "InstructionDescriptionText"), 0, 165, 650, 100, 30, true);
        Transform input = Find(panel, "PayCreditInputFieldContaainer");
        Rect(input, -35, 30, 430, 88);
        // The input value sits left of centre so the coin icon fits at x 180.
        Text(Find(input, "InputField_Value"), -30, 0, 320, 70, 32);
        Icon(Find(input, "CoinIcon"), 180, 0);
        Rect(Find(input, "PayCreditAmount_Buttons", "PayCreditAmount-Global-_Buttons"), 0, 0, 100, 100);
        // Both steppers sit at x 280, with minus below (y -40) and plus above (y 40); either name
        // variant is accepted.
        Stepper(Find(input, "PayCreditAmount_MinusButton", "PayCreditAmount-PerAmount_MinusButton"), 280, -40);
        Stepper(Find(input, "PayCreditAmount_PlusButton", "PayCreditAmount-PerAmount_PlusButton"), 280, 40);
        Transform maximum = Find(input, "AddTotalCredit_Button-PerInvestment", "AddTotalCredit-Global-_Button");
        Rect(maximum, 35, -120, 340, 78);
        // An empty array stands in for a missing button so the loop simply does nothing.
        foreach (TMP_Text text in maximum != null ? maximum.GetComponentsInChildren<TMP_Text>(true) : Array.Empty<TMP_Text>()) Text(text.transform, 0, 0, 310, 64, 26);
        // Matching by name suffix covers every cancel and pay button variant anywhere in the
        // panel: cancel goes right, pay goes left.
        foreach (Transform child in panel.GetComponentsInChildren<Transform>(true))
        {
            if (child.name.EndsWith("CancelButton", StringComparison.Ordinal)) Rect(child, 155, -230, 260, 88);
            if (child.name.EndsWith("PayButton", StringComparison.Ordinal)) Rect(child, -155, -230, 260, 88);
        }
        Text(Find(panel, "Warning(text)"), 0, -145, 650, 100, 24, true);
    }

    private static void LayoutPaymentResult(Transform result, float offsetX)
    {
        if (result == null) return;
        // The result root is only a 100x100 anchor point at offsetX; its 1000x800 container
        // carries the real layout.
        Rect(result, offsetX, 0, 100, 100);
        Transform container = Find(result, "ConfirmCreditPaymentContainer", "ConfirmCreditPaymentContainer-PerAmount");
        Rect(container, 0, 0, 1000, 800);
        Transform thanks = Find(container, "ThanksForYourPaymentContainer");
        Rect(thanks, 0, 120, 780, 320);
        Text(Find(thanks, "Thanks(text)"), 0, 110, 680, 70, 36);
        Text(Find(thanks, "YourPaymentWasSuccessful(text)"), 0, 30, 680, 70, 30);
        // Each lookup lists the per-investment name first and the per-amount name second, so one
        // method serves both result screens.
        Transform paid = Find(thanks, "PaidAmountForThisParticularLoan-Container", "PaidAmount-PerAmount-Container");
        Rect(paid, 0, -70, 600, 86); Text(Find(paid, "PaidAmountForThisParticularLoan_Value", "PaidAmountTowardsGlobalDebt_Value"), -30, 0, 480, 72, 34); Icon(Find(paid, "CoinIcon"), 265, 0);
        Transform debt = Find(container, "OutstandingDebtForThisParticularLoan-Container", "OutstandingGlobalDebt-Container");
        Rect(debt, 100, -150, 450, 86); Transform label = Find(debt, "OutstandingDebtForThisParticularLoan-LabelContainer", "OutstandingGlobalDebt-LabelContainer"); Rect(label, -350, 0, 240, 78); Text(Find(label, "OutstandingDebtForThisParticularLoan-Label(text)", "OutstandingGlobalDebt-Label(text)"), 0, 0, 220, 70, 26, true);
        Text(Find(debt, "OutstandingDebtForThisParticularLoan_Value", "OutstandingGlobalDebt_Value"), -20, 0, 350, 72, 32); Icon(Find(debt, "CoinIcon"), 190, 0);
        Rect(Find(container, "ConfirmCreditPaymentContainer_CloseButton", "ConfirmCreditPaymentContainer_CloseButton-PerAmount"), 440, 330, 76, 76);
        Rect(Find(result, "ConfirmCreditPayment_BackButton"), 0, -320, 280, 88);
    }
    /// <summary>
    /// Lays out the amount-based payment step: its panel at y 0 and its result centred with no
    /// offset.
    /// </summary>
    private static void LayoutGlobalPayment(Transform step) { if (step == null) return; Rect(step, 0, 0, 840, 760); LayoutPayment(Find(step, "PayCreditSection-PerAmount"), 0); LayoutPaymentResult(Find(step, "Step6.1-ConfirmCreditPayment-PerAmount"), 0); }
    /// <summary>
    /// Lays out the confirmation step: a title above, two text lines at y 110 and -110, the loan
    /// value row between them, and a close button at the top right.
    /// </summary>
    private static void LayoutSuccess(Transform step) { if (step == null) return; Rect(step, 0, 0, 900, 700); Transform container = Find(step, "ConfirmationContainer"); Rect(container, 0, 0, 900, 700); Rect(Find(container, "ConfirmationTitleContainer"), 0, 230, 660, 110); Text(Find(container, "ConfirmationTitleLabel"), 0, 0, 600, 90, 34); Rect(Find(container, "BackgroundContainer"), 0, -50, 740, 380); Text(Find(container, "ConfirmationText1"), 0, 110, 650, 70, 30); Text(Find(container, "ConfirmationText2"), 0, -110, 650, 70, 30); Transform loan = Find(container, "LoanValueContainer"); Rect(loan, 0, 0, 600, 86); Text(Find(loan, "LoanValue_Value"), -30, 0, 480, 72, 34); Icon(Find(loan, "CoinIcon"), 265, 0); Rect(Find(container, "CloseButton"), 390, 285, 76, 76); }

    private static void MakeAssetScroll(Transform grid, Transform content)
    {
        if (grid == null || content == null) return;
        Transform backgroundTransform = Find(grid, "Investment_GridBackground");
        if (backgroundTransform == null) return;
        // RectMask2D clips cards that scroll outside the 760x790 viewport.
        RectTransform viewport = new GameObject("BankAssetViewport", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
        viewport.SetParent(backgroundTransform, false);
        Rect(viewport, 0, 0, 760, 790);
        content.SetParent(viewport, false);
        RectTransform contentRect = (RectTransform)content;
        // Top-stretch anchors with a top pivot and zero width delta make the content span the
        // viewport's width and grow downward from its top edge.
        contentRect.anchorMin = new Vector2(0, 1); contentRect.anchorMax = new Vector2(1, 1);
        contentRect.pivot = new Vector2(.5f, 1); contentRect.anchoredPosition = Vector2.zero;
        // 790 is only a starting height; the fitter below replaces it with the grid's preferred
        // height.
        contentRect.sizeDelta = new Vector2(0, 790);
        // Unity objects override ==, so these checks use == null rather than ??. A component that is
        // missing or was destroyed but not yet cleared is therefore replaced here.
        ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>(); if (fitter == null) fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // The ScrollRect sits on the background, so drags anywhere on it scroll the grid.
        ScrollRect scroll = backgroundTransform.GetComponent<ScrollRect>(); if (scroll == null) scroll = backgroundTransform.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport; scroll.content = contentRect;
        scroll.horizontal = false; scroll.vertical = true;
        // Clamped stops the content at its edges with no elastic overshoot.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        Image image = backgroundTransform.GetComponent<Image>();
        // The background image must receive raycasts for drags that start between cards to reach
        // the ScrollRect.
        if (image != null) image.raycastTarget = true;
    }

    /// <summary>
    /// Makes a card maskable and fits its name, icon and mortgage text inside it.
    /// </summary>
    public static void StyleCard(GameObject card)
    {
        // Marks every graphic as maskable so the viewport's RectMask2D clips it; images get a null
        // material, which makes Unity use the default UI material.
        foreach (MaskableGraphic graphic in card.GetComponentsInChildren<MaskableGraphic>(true))
        { graphic.maskable = true; if (graphic is Image) graphic.material = null; }
        // Either the investment or the property name variant is accepted, so one method styles
        // both card types.
        Transform title = Find(card.transform, "InvestmentNameContainer", "PropertyNameContainer"); Rect(title, 0, 76, 210, 76);
        Text(Find(title, "InvestmentNameText (TMP)", "PropertyNameText (TMP)"), 0, 0, 198, 66, 26, true);
        // Icon and mortgage text sit below the title at y -15 and -70.
        Rect(Find(card.transform, "InvestmentIcon", "PropertyIcon"), 0, -15, 120, 120);
        Transform mortgage = Find(card.transform, "MortgageTextContainer"); Rect(mortgage, 0, -70, 210, 62);
        Text(Find(mortgage, "MortgageText"), 0, 0, 198, 56, 22, true);
    }

    private static void DisableLayout(Transform root)
    {
        if (root == null) return;
        // Only components on the root itself are disabled; children keep theirs.
        LayoutGroup group = root.GetComponent<LayoutGroup>(); if (group != null) group.enabled = false;
        ContentSizeFitter fitter = root.GetComponent<ContentSizeFitter>(); if (fitter != null) fitter.enabled = false;
    }
    private static void Buttons(Transform group, float y)
    {
        // Rect runs before the null check because it already ignores a null group.
        Rect(group, 0, y, 600, 88);
        if (group == null) return;
        int i = 0;
        // Only direct children with a Button count. The first goes to x -155 and every later one
        // to x 155.
        foreach (Transform child in group)
            if (child.GetComponent<Button>() != null) { Rect(child, i++ == 0 ? -155 : 155, 0, 280, 88); foreach (TMP_Text text in child.GetComponentsInChildren<TMP_Text>(true)) Text(text.transform, 0, 0, 245, 70, 28); }
    }
    private static void Stepper(Transform button, float x, float y)
    {
        Rect(button, x, y, 68, 68); if (button == null) return;
        // Each child icon becomes 28x28, or 28x12 when its name contains "Minus", raised 2 units.
        foreach (Transform child in button) Rect(child, 0, 2, 28, child.name.Contains("Minus") ? 12 : 28);
    }
    /// <summary>
    /// The icon is 40x40 with aspect preserved. It ignores raycasts so clicks pass through to
    /// whatever lies beneath it.
    /// </summary>
    private static void Icon(Transform icon, float x, float y) { Rect(icon, x, y, 40, 40); Image image = icon != null ? icon.GetComponent<Image>() : null; if (image != null) { image.preserveAspect = true; image.raycastTarget = false; } }
    private static void Text(Transform target, float x, float y, float width, float height, float size, bool wrap = false)
    {
        // Rect runs first, so a target without TMP_Text still gets its rectangle.
        Rect(target, x, y, width, height); TMP_Text text = target != null ? target.GetComponent<TMP_Text>() : null; if (text == null) return;
        // Force both size and bounds.
        text.margin = Vector4.zero; text.enableAutoSizing = true;
        // Auto-size runs from min(size, 24) up to size. For example, size 30 gives 24 to 30, while
        // size 22 gives a fixed 22.
        text.fontSize = text.fontSizeMax = size; text.fontSizeMin = Mathf.Min(size, 24);
        text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        text.alignment = TextAlignmentOptions.Center;
    }
    private static void Rect(Transform target, float x, float y, float width, float height)
    { if (target is not RectTransform rt) return; rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f); rt.anchoredPosition = new Vector2(x, y); rt.sizeDelta = new Vector2(width, height); rt.localScale = Vector3.one; }
    private static Transform Find(Transform parent, params string[] names)
    { if (parent == null) return null; foreach (Transform child in parent.GetComponentsInChildren<Transform>(true)) foreach (string name in names) if (child.name == name) return child; return null; }
}
