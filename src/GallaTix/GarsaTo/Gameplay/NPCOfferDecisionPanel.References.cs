/*
 * Fills in the decision panel's UI references by looking up children by name, then caches layout
 * and button state built from those references. AutoResolveReferences fills only fields that are
 * still null. It works one section at a time: general, simple, investment, binary option, chess,
 * currency conversion, buenOjo, alert and quantity. Where a section's own container is found, that
 * section's search starts there. CachePanelReferences and CacheDefaultButtonText read the resolved
 * fields, so they must run after it; RestoreDefaultButtonText later writes the cached labels back
 * through SetButtonText. Each Find helper locates a child through FindChildTransform and returns
 * one component from that child, or null.
 */
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    public partial class NPCOfferDecisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Every lookup sits behind a null check, so references assigned in the inspector are kept
        /// and a repeat call only fills gaps; anything not found stays null. Order matters here:
        /// the shared confirm, cancel and close buttons are resolved before the investment and
        /// chess buttons that copy their actions, and each button is resolved before its label or
        /// arrow is read from it.
        /// </summary>
        private void AutoResolveReferences()
        {
            if (panelRoot == null)
            {
                // Transform.Find checks only direct children (or a '/' path).
                // "DecisionPanel-General" is tried first, and "DecisionPanel" only when the first
                // is absent.
                Transform panelTransform = transform.Find("DecisionPanel-General");
                if (panelTransform == null)
                {
                    panelTransform = transform.Find("DecisionPanel");
                }

                if (panelTransform != null)
                {
                    panelRoot = panelTransform.gameObject;
                }
            }

            // If no panel root was found, the general-section searches run from this component's
            // own transform instead.
            Transform panelTransform2 = panelRoot != null ? panelRoot.transform : transform;

            if (panelCanvasGroup == null)
            {
                // Passing true makes GetComponentInParent check this object and its ancestors,
                // inactive ones included, so a CanvasGroup on a higher canvas also qualifies.
                panelCanvasGroup = panelTransform2.GetComponentInParent<CanvasGroup>(true);
            }

            if (titleText == null)
            {
                // Several candidate names are passed, so different panel layouts can each supply a
                // title under their own naming.
                titleText = FindText(panelTransform2, "DeliverText", "StartTaskDisplay", "CancelTaskDisplay", "TaskDescription");
            }

            if (decisionContentRoot == null)
            {
                // The content root may resolve to the panel object itself when it matches one of
                // the candidate names.
                decisionContentRoot = FindChild(panelTransform2, "DecisionPanelBG", "DecisionPanel-General", "DecisionPanel");
            }

            if (costContainer == null)
            {
                costContainer = FindChild(panelTransform2, "Coinrequirement", "CoinRequirement");
            }

            if (costIcon == null)
            {
                costIcon = FindImage(panelTransform2, "CoinIcon");
            }

            if (costText == null)
            {
                costText = FindText(panelTransform2, "CoinQuantityText");
            }

            if (itemContainer == null)
            {
                itemContainer = FindChild(panelTransform2, "ItemRequirement", "ItemRequirementIcon");
            }

            if (itemIcon == null)
            {
                itemIcon = FindImage(panelTransform2, "ItemRequirementIcon");
            }

            if (itemNameText == null)
            {
                itemNameText = FindText(panelTransform2, "ItemName_Text", "ItemNameText");
            }

            if (elFixerDecisionPortrait == null)
            {
                elFixerDecisionPortrait = FindChild(panelTransform2, "ElFixerPortrait");
            }

            if (confirmButton == null)
            {
                confirmButton = FindButton(panelTransform2, "YESButton");
            }

            if (cancelButton == null)
            {
                cancelButton = FindButton(panelTransform2, "NOButton");
            }

            if (closeButton == null)
            {
                closeButton = FindButton(panelTransform2, "CloseButton");
            }

            // This can only succeed once confirmButton is resolved. GetComponentInChildren(true)
            // returns the first TextMeshProUGUI on the button or beneath it, even if inactive.
            if (confirmButtonText == null && confirmButton != null)
            {
                confirmButtonText = confirmButton.GetComponentInChildren<TextMeshProUGUI>(true);
            }

            if (cancelButtonText == null && cancelButton != null)
            {
                cancelButtonText = cancelButton.GetComponentInChildren<TextMeshProUGUI>(true);
            }

            if (simpleContentRoot == null)
            {
                // Searched from this component's transform rather than the panel root, so the
                // simple section can sit beside the general panel instead of inside it.
                simpleContentRoot = FindChild(transform, "DecisionPanelSimple");
            }

            // With no simple root, the whole simple block is skipped and its fields stay null. The
            // binary and chess sections instead fall back to a broader root.
            Transform simpleRoot = simpleContentRoot != null ? simpleContentRoot.transform : null;
            if (simpleRoot != null)
            {
                if (simpleTitleText == null)
                {
                    simpleTitleText = FindText(simpleRoot, "BUY/SELL_Offer_Text");
                }

                if (simpleCostContainer == null)
                {
                    simpleCostContainer = FindChild(simpleRoot, "PriceContainer", "Coinrequirement", "CoinRequirement");
                }

                // Cost text and icon are looked up inside the price container when one exists,
                // otherwise anywhere under the simple root.
                Transform simpleCostRoot = simpleCostContainer != null ? simpleCostContainer.transform : simpleRoot;
                if (simpleCostText == null)
                {
                    simpleCostText = FindText(simpleCostRoot, "CoinQuantityText");
                }

                if (simpleCostIcon == null)
                {
                    simpleCostIcon = FindImage(simpleCostRoot, "CoinIcon");
                }

                if (simpleConfirmButton == null)
                {
                    simpleConfirmButton = FindButton(simpleRoot, "YESButton_Simple");
                }

                if (simpleCancelButton == null)
                {
                    simpleCancelButton = FindButton(simpleRoot, "NOButton_Simple");
                }

                if (simpleCloseButton == null)
                {
                    simpleCloseButton = FindButton(simpleRoot, "CloseButton_Simple");
                }
            }

            if (investmentContentRoot == null)
            {
                // Like the simple section, the investment section is found from this component's
                // transform, and its block runs only if the container exists.
                investmentContentRoot = FindChild(transform, "InvestmentDecisionPanel");
            }

            Transform investmentRoot = investmentContentRoot != null ? investmentContentRoot.transform : null;
            if (investmentRoot != null)
            {
                if (investmentOfferText == null)
                {
                    investmentOfferText = FindText(investmentRoot, "InvestmentOfferInfo_TEXT");
                }

                if (investmentNameText == null)
                {
                    investmentNameText = FindText(investmentRoot, "InvestmentName_Text");
                }

                if (investmentItemIcon == null)
                {
                    investmentItemIcon = FindImage(investmentRoot, "ItemIcon_Image");
                }

                if (investmentPriceContainer == null)
                {
                    investmentPriceContainer = FindChild(investmentRoot, "Investment_PriceContainer");
                }

                if (investmentPriceText == null)
                {
                    investmentPriceText = FindText(investmentRoot, "InvestmentPrice_Value");
                }

                if (investmentYieldContainer == null)
                {
                    investmentYieldContainer = FindChild(investmentRoot, "Investment_ExpectedYieldContainer");
                }

                if (investmentYieldText == null)
                {
                    investmentYieldText = FindText(investmentRoot, "ExpectedYield_Value");
                }

                if (investmentConfirmButton == null)
                {
                    // FindOrAddButton copies the action of the matching general button resolved
                    // above. If that general button is null, the investment button is still
                    // returned, but with no action unless it already had one.
                    investmentConfirmButton = FindOrAddButton(investmentRoot, "InvestmentDecisionPane_YESButton", confirmButton);
                }

                if (investmentCancelButton == null)
                {
                    investmentCancelButton = FindOrAddButton(investmentRoot, "InvestmentDecisionPane_NOButton", cancelButton);
                }

                if (investmentCloseButton == null)
                {
                    investmentCloseButton = FindOrAddButton(investmentRoot, "InvestmentDecisionPane_CloseButton", closeButton);
                }
            }

            if (binaryContentRoot == null)
            {
                binaryContentRoot = FindChild(panelTransform2, "BinaryOptionPanel");
            }

            // Unlike the simple section, a missing BinaryOptionPanel makes the binary search fall
            // back to the general panel root. Its title, icon and cost may then come from
            // general-panel children.
            Transform binaryRoot = binaryContentRoot != null ? binaryContentRoot.transform : panelTransform2;
            if (binaryTitleText == null)
            {
                binaryTitleText = FindText(binaryRoot, "BUY/SELL_Offer_Text", "BinaryOfferTitle_Text", "TaskDescription");
            }

            if (binaryOption1NameContainer == null)
            {
                binaryOption1NameContainer = FindChild(binaryRoot, "Option1NameContainer");
            }

            if (binaryOption2NameContainer == null)
            {
                binaryOption2NameContainer = FindChild(binaryRoot, "Option2NameContainer");
            }

            if (binaryOptionNameText == null)
            {
                // When the option-1 container exists, only "Option1Name_Text" is searched inside
                // it. The wider set of names is tried only when that container is missing.
                binaryOptionNameText = binaryOption1NameContainer != null
                    ? FindText(binaryOption1NameContainer.transform, "Option1Name_Text")
                    : FindText(binaryRoot, "Option1Name_Text", "OptionName_Text", "ItemName_Text");
            }

            if (binaryOptionSecondaryNameText == null)
            {
                // Same rule for the second option: its container narrows the search to a single
                // name.
                binaryOptionSecondaryNameText = binaryOption2NameContainer != null
                    ? FindText(binaryOption2NameContainer.transform, "Option2Name_Text")
                    : FindText(binaryRoot, "Option2Name_Text");
            }

            if (binaryOptionDescriptionText == null)
            {
                binaryOptionDescriptionText = FindText(binaryRoot, "OptionDescription_TEXT", "InvestmentOfferInfo_TEXT");
            }

            if (binaryOptionIcon == null)
            {
                binaryOptionIcon = FindImage(binaryRoot, "ItemIcon_Image", "OptionIcon_Image", "ItemRequirementIcon");
            }

            if (binaryCostContainer == null)
            {
                binaryCostContainer = FindChild(binaryRoot, "PriceContainer", "Coinrequirement", "CoinRequirement");
            }

            // Cost text and icon come from the cost container if found, otherwise from the binary
            // root.
            Transform binaryCostRoot = binaryCostContainer != null ? binaryCostContainer.transform : binaryRoot;
            if (binaryCostText == null)
            {
                binaryCostText = FindText(binaryCostRoot, "CoinQuantityText");
            }

            if (binaryCostIcon == null)
            {
                binaryCostIcon = FindImage(binaryCostRoot, "CoinIcon");
            }

            if (binaryConfirmButton == null)
            {
                binaryConfirmButton = FindButton(binaryRoot, "BinaryOptionPanel_YESButton");
            }

            if (binaryCancelButton == null)
            {
                binaryCancelButton = FindButton(binaryRoot, "BinaryOptionPanel_NOButton");
            }

            if (binaryCloseButton == null)
            {
                binaryCloseButton = FindButton(binaryRoot, "BinaryOptionPanel_CloseButton");
            }

            if (binaryNextButton == null)
            {
                // The same child is read here as a UnityEngine.UI Button and again below as a
                // BaseElementInteractable. Each can be null on its own if the child lacks that
                // component.
                binaryNextButton = FindUnityButton(binaryRoot, "BinaryOptionPanel_NEXT_Button");
            }

            if (binaryNextInteractable == null)
            {
                binaryNextInteractable = FindButton(binaryRoot, "BinaryOptionPanel_NEXT_Button");
            }

            if (binaryCycleArrowTransform == null && binaryNextButton != null)
            {
                // This runs only after binaryNextButton is resolved. The cast gives null when the
                // "Arrow" child's transform is not a RectTransform.
                binaryCycleArrowTransform = FindChildTransform(binaryNextButton.transform, "Arrow") as RectTransform;
            }

            if (chessContentRoot == null)
            {
                chessContentRoot = FindChild(transform, "ChessDecisionPanel");
            }

            // A missing ChessDecisionPanel makes the chess search cover this component's whole
            // hierarchy rather than skipping the section.
            Transform chessRoot = chessContentRoot != null ? chessContentRoot.transform : transform;
            if (chessPromptText == null)
            {
                chessPromptText = FindText(chessRoot, "PlayChessPrompt");
            }

            if (chessOpponentPortraitImage == null)
            {
                chessOpponentPortraitImage = FindImage(chessRoot, "OpponentPortrait_Icon");
            }

            if (chessOpponentNameText == null)
            {
                chessOpponentNameText = FindText(chessRoot, "OpponentName_Text");
            }

            if (chessCostContainer == null)
            {
                chessCostContainer = FindChild(chessRoot, "MatchCostContainer", "MatchCostLabelContainer");
            }

            // The cost value is searched inside its container when found, otherwise across the
            // chess root; the win reward below follows the same rule.
            Transform chessCostRoot = chessCostContainer != null ? chessCostContainer.transform : chessRoot;
            if (chessCostText == null)
            {
                chessCostText = FindText(chessCostRoot, "MatchCost_Value");
            }

            if (chessWinRewardContainer == null)
            {
                chessWinRewardContainer = FindChild(chessRoot, "WinRewardContainer", "WinRewardLabelContainer");
            }

            Transform chessWinRewardRoot = chessWinRewardContainer != null ? chessWinRewardContainer.transform : chessRoot;
            if (chessWinRewardText == null)
            {
                chessWinRewardText = FindText(chessWinRewardRoot, "WinReward_Value");
            }

            if (chessConfirmButton == null)
            {
                // The chess buttons borrow their actions from the general buttons in the same way
                // as the investment buttons.
                chessConfirmButton = FindOrAddButton(chessRoot, "Chess_Confirm_Button", confirmButton);
            }

            if (chessCancelButton == null)
            {
                chessCancelButton = FindOrAddButton(chessRoot, "Chess_Cancel_Button", cancelButton);
            }

            if (chessCloseButton == null)
            {
                chessCloseButton = FindOrAddButton(chessRoot, "ChessDecissionPanel_CloseButton", closeButton);
            }

            // This second name is tried only when the first lookup returned null. FindOrAddButton
            // returns null only when the child is absent, so if the first child exists the second
            // name is never used.
            if (chessCloseButton == null)
            {
                chessCloseButton = FindOrAddButton(chessRoot, "ChessDecisionPanel_CloseButton", closeButton);
            }

            if (orcMoneyConversionContentRoot == null)
            {
                orcMoneyConversionContentRoot = FindChild(transform, "OrcMoneyConversion");
            }

            // The currency conversion block runs only when its container is found; otherwise all
            // its fields stay null.
            Transform orcMoneyConversionRoot = orcMoneyConversionContentRoot != null ? orcMoneyConversionContentRoot.transform : null;
            if (orcMoneyConversionRoot != null)
            {
                if (currencyConversionOfferText == null)
                {
                    currencyConversionOfferText = FindText(orcMoneyConversionRoot, "OrcMoneyConversion_OfferText");
                }

                if (commonMoneyQuantityText == null)
                {
                    commonMoneyQuantityText = FindText(orcMoneyConversionRoot, "CommonMoneyQuantity_Text");
                }

                if (orcMoneyQuantityText == null)
                {
                    orcMoneyQuantityText = FindText(orcMoneyConversionRoot, "OrcMoneyQuantity_Text");
                }

                if (orcMoneyConversionPlusButton == null)
                {
                    // Plus, minus and convert-all are read as UnityEngine.UI Buttons, while the
                    // yes, no and close buttons below are read as BaseElementInteractable.
                    orcMoneyConversionPlusButton = FindUnityButton(orcMoneyConversionRoot, "OrcMoneyConversion_PlusButton");
                }

                if (orcMoneyConversionMinusButton == null)
                {
                    orcMoneyConversionMinusButton = FindUnityButton(orcMoneyConversionRoot, "OrcMoneyConversion_MinusButton");
                }

                if (orcMoneyConversionConvertAllButton == null)
                {
                    orcMoneyConversionConvertAllButton = FindUnityButton(orcMoneyConversionRoot, "OrcMoneyConversion_ConvertAllButton");
                }

                if (currencyConversionConvertAllText == null && orcMoneyConversionConvertAllButton != null)
                {
                    // This can only succeed after the convert-all button is resolved. It takes the
                    // first TextMeshProUGUI under that button, inactive ones included.
                    currencyConversionConvertAllText = orcMoneyConversionConvertAllButton.GetComponentInChildren<TextMeshProUGUI>(true);
                }

                if (orcMoneyConversionConfirmButton == null)
                {
                    orcMoneyConversionConfirmButton = FindButton(orcMoneyConversionRoot, "OrcMoneyConversion_YESButton");
                }

                if (orcMoneyConversionCancelButton == null)
                {
                    orcMoneyConversionCancelButton = FindButton(orcMoneyConversionRoot, "OrcMoneyConversion_NOButton");
                }

                if (orcMoneyConversionCloseButton == null)
                {
                    orcMoneyConversionCloseButton = FindButton(orcMoneyConversionRoot, "OrcMoneyConversion_CloseButton");
                }
            }

            if (buenOjoContentRoot == null)
            {
                buenOjoContentRoot = FindChild(transform, "BuenOjoPanel");
            }

            // The buenOjo block is skipped entirely when its panel is missing.
            Transform buenOjoRoot = buenOjoContentRoot != null ? buenOjoContentRoot.transform : null;
            if (buenOjoRoot != null)
            {
                if (buenOjoChallengeNameText == null)
                {
                    buenOjoChallengeNameText = FindText(buenOjoRoot, "BuenOjoChallengeName_TEXT");
                }

                if (buenOjoChallengeText == null)
                {
                    buenOjoChallengeText = FindText(buenOjoRoot, "BuenOjoChallenge_TEXT");
                }

                if (buenOjoCharacterPortrait == null)
                {
                    buenOjoCharacterPortrait = FindImage(buenOjoRoot, "BuenOjo_CharacterPortrait");
                }

                if (buenOjoAnswerTemplate == null)
                {
                    buenOjoAnswerTemplate = FindChild(buenOjoRoot, "BuenOjo_AnswerTemplate_BUTTON");
                }

                if (buenOjoAnswerContainer == null && buenOjoAnswerTemplate != null)
                {
                    // The answer container is the template's parent, so the template must be
                    // resolved first. The cast gives null if the parent is a plain Transform.
                    buenOjoAnswerContainer = buenOjoAnswerTemplate.transform.parent as RectTransform;
                }

                if (buenOjoConfirmButton == null)
                {
                    buenOjoConfirmButton = FindUnityButton(buenOjoRoot, "BuenOjoConfirm_Button");
                }

                if (buenOjoCloseButton == null)
                {
                    buenOjoCloseButton = FindButton(buenOjoRoot, "BuenOjoPanel_CloseButton");
                }
            }

            // Alert root precedence: an already assigned successAlertPanel, then an "AlertPanel"
            // under the panel root, then one under this component's transform.
            Transform alertRoot = successAlertPanel != null ? successAlertPanel.transform : FindChildTransform(panelTransform2, "AlertPanel");
            if (alertRoot == null)
            {
                alertRoot = FindChildTransform(transform, "AlertPanel");
            }

            if (successAlertPanel == null && alertRoot != null)
            {
                // An alert found by name is stored back into successAlertPanel, so later calls
                // start from it.
                successAlertPanel = alertRoot.gameObject;
            }

            if (alertRoot != null)
            {
                if (successAlertMessageText == null)
                {
                    successAlertMessageText = FindText(alertRoot, "AlertMessage", "NotEnoughRessourcesText");
                }

                if (successAlertItemNameText == null)
                {
                    successAlertItemNameText = FindText(alertRoot, "TaskDescription");
                }

                if (successAlertCloseButton == null)
                {
                    // This lookup is scoped to the alert root, separate from the general
                    // closeButton search across the panel root.
                    successAlertCloseButton = FindButton(alertRoot, "CloseButton");
                }

                if (elFixerAlert == null)
                {
                    elFixerAlert = FindChild(alertRoot, "ElFixerAlert");
                }

                // Portrait, message and debt lookups go inside "ElFixerAlert" when it exists,
                // otherwise across the whole alert root.
                Transform elFixerRoot = elFixerAlert != null ? elFixerAlert.transform : alertRoot;
                if (elFixerPortraitImage == null)
                {
                    elFixerPortraitImage = FindImage(elFixerRoot,
                        "ElFixer_portrait_neutral",
                        "ElFixer_Portrait",
                        "ElFixerPortrait",
                        "Portrait");
                }

                if (elFixerMessageText == null)
                {
                    elFixerMessageText = FindText(elFixerRoot, "ElFixer_Message_Text", "ElFixerMessageText");
                }

                if (debtContainer == null)
                {
                    debtContainer = FindChild(elFixerRoot, "DebtContainer");
                }

                // The debt value is searched inside its container when found, trying several
                // spellings of the child name.
                Transform debtRoot = debtContainer != null ? debtContainer.transform : elFixerRoot;
                if (debtValueText == null)
                {
                    debtValueText = FindText(debtRoot, "Debt_Value", "debt value", "DebtValue", "Debt Value");
                }

                if (defaultAlertMessageObject == null && successAlertMessageText != null)
                {
                    // The default message object is the GameObject of the resolved alert message
                    // text. It is left alone when no message text was found.
                    defaultAlertMessageObject = successAlertMessageText.gameObject;
                }

                if (alertDescriptionContainer == null)
                {
                    alertDescriptionContainer = FindChild(alertRoot, "DescriptionContainer");
                }
            }

            if (quantityButtonsRoot == null)
            {
                // The quantity controls are searched under the general panel root, or under this
                // transform when no panel root exists.
                quantityButtonsRoot = FindChild(panelTransform2, "ItemQuantity_Buttons");
            }

            if (quantityBackground == null)
            {
                quantityBackground = FindChild(panelTransform2, "ItemQuantity_BG");
            }

            if (quantityValueText == null)
            {
                quantityValueText = FindText(panelTransform2, "ItemQuantity_Valueçç", "ItemQuantity_Value", "ItemQuantityValue");
            }

            if (quantityPlusButton == null)
            {
                // As with the binary next button, plus and minus are each read twice, once as a
                // Button and once as a BaseElementInteractable.
                quantityPlusButton = FindUnityButton(panelTransform2, "PlusButton");
            }

            if (quantityMinusButton == null)
            {
                quantityMinusButton = FindUnityButton(panelTransform2, "MinusButton");
            }

            if (quantityPlusInteractable == null)
            {
                quantityPlusInteractable = FindButton(panelTransform2, "PlusButton");
            }

            if (quantityMinusInteractable == null)
            {
                quantityMinusInteractable = FindButton(panelTransform2, "MinusButton");
            }

            if (audioSource == null)
            {
                // The no-argument GetComponentInParent checks this object first, then its
                // ancestors.
                audioSource = GetComponentInParent<AudioSource>();
            }
        }

        /// <summary>
        /// Reads only the fields that AutoResolveReferences has already filled, so calling it
        /// earlier caches nulls for anything not yet resolved.
        /// </summary>
        private void CachePanelReferences()
        {
            Transform panelTransform = panelRoot != null ? panelRoot.transform : transform;
            // The panel rect comes from panelRoot when set, otherwise from this component's own
            // RectTransform.
            _panelRect = panelRoot != null ? panelRoot.GetComponent<RectTransform>() : GetComponent<RectTransform>();
            // When decisionContentRoot is null, the default glove is searched under the panel
            // transform.
            _defaultGloveRect = FindSectionGlove(decisionContentRoot != null ? decisionContentRoot.transform : panelTransform);
            _binaryGloveRect = FindSectionGlove(binaryContentRoot != null ? binaryContentRoot.transform : null);
            _chessGloveRect = FindSectionGlove(chessContentRoot != null ? chessContentRoot.transform : null);
            // The active glove is the first one found in this chain: default, binary, chess, then
            // any "GloveSelector" under the panel. For example, if only BinaryOptionPanel has a
            // glove, _gloveRect takes it. The simple, investment and conversion gloves are cached
            // separately and are not part of this chain.
            _gloveRect = _defaultGloveRect ?? _binaryGloveRect ?? _chessGloveRect ?? FindChildTransform(panelTransform, "GloveSelector") as RectTransform;

            // A visual state is built for each section's confirm, cancel and close buttons:
            // general, binary, chess, simple, investment and conversion. A null button is still
            // passed to BuildVisualState.
            _confirmButtonVisuals = BuildVisualState(confirmButton);
            _cancelButtonVisuals = BuildVisualState(cancelButton);
            _closeButtonVisuals = BuildVisualState(closeButton);
            _binaryConfirmButtonVisuals = BuildVisualState(binaryConfirmButton);
            _binaryCancelButtonVisuals = BuildVisualState(binaryCancelButton);
            _binaryCloseButtonVisuals = BuildVisualState(binaryCloseButton);
            _chessConfirmButtonVisuals = BuildVisualState(chessConfirmButton);
            _chessCancelButtonVisuals = BuildVisualState(chessCancelButton);
            _chessCloseButtonVisuals = BuildVisualState(chessCloseButton);
            _simpleGloveRect = FindSectionGlove(simpleContentRoot != null ? simpleContentRoot.transform : null);
            _simpleConfirmButtonVisuals = BuildVisualState(simpleConfirmButton);
            _simpleCancelButtonVisuals = BuildVisualState(simpleCancelButton);
            _simpleCloseButtonVisuals = BuildVisualState(simpleCloseButton);
            _investmentGloveRect = FindSectionGlove(investmentContentRoot != null ? investmentContentRoot.transform : null);
            _investmentConfirmButtonVisuals = BuildVisualState(investmentConfirmButton);
            _investmentCancelButtonVisuals = BuildVisualState(investmentCancelButton);
            _investmentCloseButtonVisuals = BuildVisualState(investmentCloseButton);
            _orcMoneyConversionGloveRect = FindSectionGlove(orcMoneyConversionContentRoot != null ? orcMoneyConversionContentRoot.transform : null);
            _orcMoneyConversionConfirmButtonVisuals = BuildVisualState(orcMoneyConversionConfirmButton);
            _orcMoneyConversionCancelButtonVisuals = BuildVisualState(orcMoneyConversionCancelButton);
            _orcMoneyConversionCloseButtonVisuals = BuildVisualState(orcMoneyConversionCloseButton);

            // The arrow's resting rotation is captured only when an arrow resolves; otherwise the
            // field keeps its previous value.
            RectTransform binaryCycleArrow = ResolveBinaryCycleArrowTransform();
            if (binaryCycleArrow != null)
            {
                _defaultBinaryCycleArrowRotation = binaryCycleArrow.localRotation;
            }
        }

        /// <summary>
        /// Stores the labels as they are now, so it must run before anything rewrites them. A
        /// missing label component caches null.
        /// </summary>
        private void CacheDefaultButtonText()
        {
            _defaultConfirmButtonText = confirmButtonText != null ? confirmButtonText.text : null;
            _defaultCancelButtonText = cancelButtonText != null ? cancelButtonText.text : null;
        }

        /// <summary>
        /// The cached label is passed as both value and fallback. A cached null therefore writes an
        /// empty string, and any other cached text, blank or not, is written back unchanged.
        /// </summary>
        private void RestoreDefaultButtonText()
        {
            SetButtonText(confirmButtonText, _defaultConfirmButtonText, _defaultConfirmButtonText);
            SetButtonText(cancelButtonText, _defaultCancelButtonText, _defaultCancelButtonText);
        }

        /// <summary>
        /// Does nothing when the label is null. For example, value "" with fallback "Buy" writes
        /// "Buy", value "Sell" writes "Sell", and blank value with null fallback writes "".
        /// </summary>
        private void SetButtonText(TextMeshProUGUI text, string value, string fallback)
        {
            if (text == null)
            {
                return;
            }

            // The null-coalescing binds inside the false branch, so it applies only when value is
            // null, empty or whitespace.
            text.text = string.IsNullOrWhiteSpace(value) ? fallback ?? string.Empty : value;
        }

        /// <summary>
        /// Returns null when no child matches or the matched child has no TextMeshProUGUI. Only the
        /// matched child itself is checked, not its descendants.
        /// </summary>
        private TextMeshProUGUI FindText(Transform root, params string[] childNames)
        {
            Transform child = FindChildTransform(root, childNames);
            return child != null ? child.GetComponent<TextMeshProUGUI>() : null;
        }

        /// <summary>
        /// Works like FindText for a UI Image, checking only the matched child.
        /// </summary>
        private Image FindImage(Transform root, params string[] childNames)
        {
            Transform child = FindChildTransform(root, childNames);
            return child != null ? child.GetComponent<Image>() : null;
        }

        /// <summary>
        /// Returns the project's BaseElementInteractable rather than a UnityEngine.UI Button, so
        /// children carrying only a Button resolve to null here.
        /// </summary>
        private BaseElementInteractable FindButton(Transform root, params string[] childNames)
        {
            Transform child = FindChildTransform(root, childNames);
            return child != null ? child.GetComponent<BaseElementInteractable>() : null;
        }

        /// <summary>
        /// Unlike the other helpers, it takes one name and can modify the hierarchy: a matched
        /// child missing the component gets one added. It returns null only when the child is
        /// absent.
        /// </summary>
        private BaseElementInteractable FindOrAddButton(Transform root, string childName, BaseElementInteractable actionSource)
        {
            Transform child = FindChildTransform(root, childName);
            if (child == null)
            {
                return null;
            }

            BaseElementInteractable button = child.GetComponent<BaseElementInteractable>();
            if (button == null)
            {
                // A freshly added component starts without an action, so it depends on the copy
                // below to respond to clicks.
                button = child.gameObject.AddComponent<BaseElementInteractable>();
            }

            // An action already set on the button is never overwritten; only an empty one is
            // filled from the source button.
            if (button.ButtonAction == null && actionSource != null)
            {
                button.SetButtonAction(actionSource.ButtonAction);
            }

            return button;
        }

        /// <summary>
        /// Returns the UnityEngine.UI Button on the matched child, or null when the child or the
        /// component is missing.
        /// </summary>
        private Button FindUnityButton(Transform root, params string[] childNames)
        {
            Transform child = FindChildTransform(root, childNames);
            return child != null ? child.GetComponent<Button>() : null;
        }

        private GameObject FindChild(Transform root, params string[] childNames)
        {
            Transform child = FindChildTransform(root, childNames);
            return child != null ? child.gameObject : null;
        }

        /// <summary>
        /// The cast gives null when the "GloveSelector" transform is not a RectTransform.
        /// </summary>
        private RectTransform FindSectionGlove(Transform sectionRoot)
        {
            return FindChildTransform(sectionRoot, "GloveSelector") as RectTransform;
        }
    }
}
