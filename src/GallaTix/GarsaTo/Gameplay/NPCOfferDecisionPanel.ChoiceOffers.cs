/*
 * Opens one shared NPC offer panel in one of several modes: a chess challenge, a two-option
 * choice, a multi-choice carousel, a Buen Ojo answer list, a quantity picker or a currency
 * conversion. Each Show method first reassigns the shared callback, success-message and mode-flag
 * fields. It then makes one content root visible and hides the others, stops any success sequence
 * and hides its alert. Finally it shows the panel, freezes the character, focuses the first
 * control, arms the submit-release wait, marks the panel open and plays the open sound. The
 * carousel's expanded layout records every change it makes as an undo action before making it.
 * RestoreExpandedChoicePresentation replays those actions in reverse, and the binary and carousel
 * entry points call it before building their options.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Decision panel shown for NPC offers.
    /// </summary>
    public partial class NPCOfferDecisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Chess mode keeps only onConfirm, onDecline, the success-complete pair and the optional
        /// failure message provider; it uses no option list, quantity callback or failure-complete
        /// action.
        /// </summary>
        public void ShowChess(string prompt, string cost, string winReward, Sprite opponentPortrait,
            string opponentName,
            Func<bool> onConfirm, Action onDecline,
            float successCompleteDelay, Action onSuccessComplete,
            Func<string> failureMessageProvider = null)
        {
            // Each slot that belongs to another mode is nulled here, so callbacks and messages
            // left by an earlier binary, quantity or loan-shark prompt do not stay attached to
            // this chess prompt.
            _onConfirm = onConfirm;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = null;
            _onDecline = onDecline;
            _successMessage = null;
            _successItemName = null;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = null;
            // Negative delays are clamped to zero: -1.5 becomes 0, while 2 stays 2.
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _onFailureComplete = null;
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = true;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            // Chess hard-codes immediate completion on success. ShowBinary and
            // ShowBuenOjoChallenge hard-code false, while the carousel and quantity prompts take
            // the value from a parameter.
            _completeImmediatelyOnSuccess = true;
            _binarySelectedOptionIndex = 0;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            // These undo text and quantity-control changes that an earlier prompt could have left,
            // such as the controls ShowQuantity turns on.
            RestoreDefaultButtonText();
            HideFixedQuantityControls();
            SetElFixerDecisionPortraitVisible(false);

            // A null prompt or name becomes empty text, so the previous challenge's wording is
            // replaced rather than left on screen.
            if (chessPromptText != null)
                chessPromptText.text = prompt ?? string.Empty;

            if (chessOpponentNameText != null)
                chessOpponentNameText.text = opponentName ?? string.Empty;

            if (chessOpponentPortraitImage != null)
            {
                chessOpponentPortraitImage.sprite = opponentPortrait;
                // The Image is disabled when no sprite is passed, so a missing portrait shows
                // nothing instead of an empty image.
                chessOpponentPortraitImage.enabled = opponentPortrait != null;
            }

            // Whitespace-only costs count as absent: a cost of "  " hides both the container and
            // the text, while "50" shows both. The text is also cleared so hidden text holds
            // nothing stale.
            var hasCost = !string.IsNullOrWhiteSpace(cost);
            if (chessCostContainer != null)
                chessCostContainer.SetActive(hasCost);

            if (chessCostText != null)
            {
                chessCostText.text = hasCost ? cost : string.Empty;
                chessCostText.gameObject.SetActive(hasCost);
            }

            // The win reward follows the same rule as the cost, with its own container and text
            // toggled independently.
            var hasWinReward = !string.IsNullOrWhiteSpace(winReward);
            if (chessWinRewardContainer != null)
                chessWinRewardContainer.SetActive(hasWinReward);

            if (chessWinRewardText != null)
            {
                chessWinRewardText.text = hasWinReward ? winReward : string.Empty;
                chessWinRewardText.gameObject.SetActive(hasWinReward);
            }

            // Exactly one content root, the chess one, is left visible; the Buen Ojo root is not
            // toggled here.
            SetDecisionContentVisible(false);
            SetBinaryContentVisible(false);
            SetChessContentVisible(true);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            // The success coroutine is stopped and the alert flag and alert cleared before the
            // panel is shown, so the new prompt starts without a pending success display.
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            SetVisible(true, false);
            FreezeCharacter();
            FocusButtonByIndex(0);
            // These run after the panel is visible and focused. The navigation direction resets to
            // zero and _isOpen is set last, just before the open sound.
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// Wraps the A and B arguments into a two-entry _binaryOptions array. It also copies A and
        /// B into the single-slot fields _onConfirm, _onBinaryOptionB and the two success-message
        /// pairs.
        /// </summary>
        public void ShowBinary(string title,
            string optionALabel, string optionADescription, Sprite optionAIcon, string optionACost,
            string optionBLabel, string optionBDescription, Sprite optionBIcon, string optionBCost,
            Func<bool> onOptionA, Func<bool> onOptionB, Action onDecline,
            string optionASuccessMessage, string optionASuccessItemName,
            string optionBSuccessMessage, string optionBSuccessItemName,
            float successCompleteDelay, Action onSuccessComplete,
            Func<string> failureMessageProvider = null)
        {
            // Binary mode shares binaryContentRoot with the carousel, so a widened layout left by
            // an expanded carousel is undone first and binary options appear in the normal layout.
            RestoreExpandedChoicePresentation();
            _onConfirm = onOptionA;
            _onBinaryOptionB = onOptionB;
            _binaryOptions = new[]
            {
                new BinaryOptionViewData
                {
                    Label = optionALabel,
                    Description = optionADescription,
                    Icon = optionAIcon,
                    Cost = optionACost,
                    Callback = onOptionA,
                    SuccessMessage = optionASuccessMessage,
                    SuccessItemName = optionASuccessItemName
                },
                new BinaryOptionViewData
                {
                    Label = optionBLabel,
                    Description = optionBDescription,
                    Icon = optionBIcon,
                    Cost = optionBCost,
                    Callback = onOptionB,
                    SuccessMessage = optionBSuccessMessage,
                    SuccessItemName = optionBSuccessItemName
                }
            };
            _onQuantityConfirm = null;
            _onDecline = onDecline;
            // Option A's message and item go into the generic success fields and option B's into
            // the option-B fields. The selected index starts at 0, so option A is selected first.
            _successMessage = optionASuccessMessage;
            _successItemName = optionASuccessItemName;
            _binaryOptionBSuccessMessage = optionBSuccessMessage;
            _binaryOptionBSuccessItemName = optionBSuccessItemName;
            _successLoanSharkAlertData = null;
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _onFailureComplete = null;
            _quantityMode = false;
            _binaryMode = true;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            // Binary mode turns immediate completion on success off, unlike chess.
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;

            // The title is written to both the generic and the binary title text. The shared cost
            // and item rows are hidden and the cost icon cleared, because each option carries its
            // own Cost string in _binaryOptions.
            if (titleText != null)
                titleText.text = title;

            if (binaryTitleText != null)
                binaryTitleText.text = title;

            if (costContainer != null)
                costContainer.SetActive(false);
            SetCostIcon(null);

            if (itemContainer != null)
                itemContainer.SetActive(false);
            HideFixedQuantityControls();

            SetDecisionContentVisible(false);
            SetBinaryContentVisible(true);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            // The option display is refreshed only after _binaryOptions and
            // _binarySelectedOptionIndex have been set for this prompt.
            UpdateBinaryOptionDisplay();
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            SetVisible(true, false);
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// Presents any number of choices (two or more) through the binary content root. Every
        /// choice shares the prompt as its description and shares one success message and item.
        /// expandedChoicePresentation switches to the widened layout.
        /// </summary>
        public void ShowChoiceCarousel(string title, string prompt, string[] choices,
            Func<int, bool> onChoice, Action onDecline,
            string successMessage, string successItemName,
            float resultDisplayDelay, Action onSuccessComplete,
            Func<string> failureMessageProvider,
            Action onFailureComplete, bool completeImmediatelyOnSuccess = false,
            bool expandedChoicePresentation = false)
        {
            // With a null array or fewer than two choices, a warning is logged and the method
            // returns before any field or view is touched, so whatever the panel showed before is
            // left as it was.
            if (choices == null || choices.Length < 2)
            {
                Debug.LogWarning("NPCOfferDecisionPanel needs at least two choices.", this);
                return;
            }

            RestoreExpandedChoicePresentation();
            _binaryOptions = new BinaryOptionViewData[choices.Length];
            for (var i = 0; i < choices.Length; i++)
            {
                // A C# for-loop variable is shared by all iterations, so it is copied into
                // choiceIndex to give each lambda its own index. With choices {"A","B","C"}, the
                // third callback calls onChoice(2), and a null onChoice makes every callback
                // return false.
                var choiceIndex = i;
                _binaryOptions[i] = new BinaryOptionViewData
                {
                    Label = choices[i],
                    Description = prompt,
                    Icon = null,
                    Cost = string.Empty,
                    Callback = () => onChoice?.Invoke(choiceIndex) ?? false,
                    SuccessMessage = successMessage,
                    SuccessItemName = successItemName
                };
            }

            // The first two callbacks are mirrored into the binary slots. The length check cannot
            // fail here because the guard above requires at least two choices.
            _onConfirm = _binaryOptions[0].Callback;
            _onBinaryOptionB = _binaryOptions.Length > 1 ? _binaryOptions[1].Callback : null;
            _onQuantityConfirm = null;
            _onDecline = onDecline;
            _onFailureComplete = onFailureComplete;
            _successMessage = successMessage;
            _successItemName = successItemName;
            // Both success-message slots get the same message and item, since every choice shares
            // them.
            _binaryOptionBSuccessMessage = successMessage;
            _binaryOptionBSuccessItemName = successItemName;
            _successLoanSharkAlertData = null;
            _successCompleteDelay = Mathf.Max(0f, resultDisplayDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _quantityMode = false;
            _binaryMode = true;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            // The caller decides whether a successful choice completes immediately; the default is
            // false.
            _completeImmediatelyOnSuccess = completeImmediatelyOnSuccess;
            _binarySelectedOptionIndex = 0;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            SetElFixerDecisionPortraitVisible(false);

            // A null title becomes empty text in both title fields.
            if (titleText != null)
                titleText.text = title ?? string.Empty;

            if (binaryTitleText != null)
                binaryTitleText.text = title ?? string.Empty;

            if (costContainer != null)
                costContainer.SetActive(false);

            if (itemContainer != null)
                itemContainer.SetActive(false);
            // Cost and item rows and the fixed quantity controls are hidden, because carousel
            // choices have empty costs and no quantity.
            HideFixedQuantityControls();

            SetDecisionContentVisible(false);
            SetBinaryContentVisible(true);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            UpdateBinaryOptionDisplay();
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            // The order is deliberate: the widened layout is applied before the panel is shown,
            // and the viewport fit runs afterwards. The fit therefore measures the already widened
            // root against the screen safe area.
            if (expandedChoicePresentation)
                ApplyExpandedChoicePresentation();
            SetVisible(true, false);
            if (expandedChoicePresentation)
                RefreshExpandedChoiceViewport();
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// Widens the binary content root to 900 and grows the description's ancestors by the same
        /// amount. It also fixes the name widths, shifts the action buttons, hides the option icon
        /// frame, recenters the description, auto-sizes the texts and enlarges the close button.
        /// Every change is first recorded as an undo action in restores.
        /// </summary>
        private void ApplyExpandedChoicePresentation()
        {
            // Restoring first makes repeated calls start from the original layout. Otherwise a
            // second call would measure an already 900-wide root and get an increase of 0, and the
            // button shift and close-button scale would stack.
            RestoreExpandedChoicePresentation();
            // Without a root nothing changes and _expandedChoicePresentation stays false, so
            // RefreshExpandedChoiceViewport later returns without fitting.
            if (binaryContentRoot == null)
                return;

            _expandedChoicePresentation = true;
            var restores = new List<Action>();
            // If the root has no RectTransform, the cast gives null and RememberRectTransform
            // skips it. The increase is then 0, so descendants are not widened and the buttons are
            // not shifted.
            var rootTransform = binaryContentRoot.transform as RectTransform;
            RememberRectTransform(rootTransform, restores);
            // This holds how much the root grows to reach its expanded 900
            // width. For example, a 700-wide root gives 200. Descendants grow by this amount, and
            // the action buttons shift right by half of it so they stay at the widened edge.
            var rootWidthIncrease = rootTransform != null ? 900f - rootTransform.rect.width : 0f;
            if (rootTransform != null)
                rootTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 900f);

            if (binaryOptionDescriptionText != null)
            {
                // Walks up from the description's parent until it reaches the root, excluding the
                // root, and widens each RectTransform on the way by the root's increase. With a
                // 200 increase, a 600-wide container becomes 800.
                for (var current = binaryOptionDescriptionText.transform.parent;
                     current != null && current != binaryContentRoot.transform;
                     current = current.parent)
                {
                    if (current is RectTransform transform)
                    {
                        RememberRectTransform(transform, restores);
                        transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                            transform.rect.width + rootWidthIncrease);
                    }
                }
            }

            // Both option name containers get a fixed 600 width, independent of the root increase.
            foreach (var container in new[] { binaryOption1NameContainer, binaryOption2NameContainer })
            {
                if (container != null && container.transform is RectTransform rect)
                {
                    RememberRectTransform(rect, restores);
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 600f);
                }
            }

            foreach (var option in new[] { binaryOptionNameText, binaryOptionSecondaryNameText })
            {
                if (option != null)
                {
                    var rect = option.rectTransform;
                    RememberRectTransform(rect, restores);
                    // Anchors and pivot are centered and the position zeroed, so each name text
                    // sits in the middle of its container at 560 by 65. In a 600-wide container
                    // that leaves 20 on each side.
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.anchoredPosition = Vector2.zero;
                    rect.sizeDelta = new Vector2(560f, 65f);
                }
            }

            // The next slot uses binaryNextButton when assigned and falls back to
            // binaryNextInteractable. The cast to Component gives the conditional a common type.
            Component[] actionClusterItems =
            {
                binaryCloseButton,
                binaryNextButton != null ? (Component)binaryNextButton : binaryNextInteractable
            };
            foreach (var item in actionClusterItems)
            {
                if (item != null && item.transform is RectTransform rect)
                {
                    RememberRectTransform(rect, restores);
                    rect.anchoredPosition += new Vector2(rootWidthIncrease / 2f, 0f);
                }
            }

            // The icon frame is found by name under the root. Its activeSelf is captured before
            // hiding, so restoring returns it to its earlier state rather than forcing it active.
            var iconFrame = FindChild(binaryContentRoot.transform,
                "OptionIcon_Container");
            if (iconFrame != null)
            {
                var wasActive = iconFrame.activeSelf;
                restores.Add(() => iconFrame.SetActive(wasActive));
                iconFrame.SetActive(false);
            }

            if (binaryOptionDescriptionText != null)
            {
                var rect = binaryOptionDescriptionText.rectTransform;
                RememberRectTransform(rect, restores);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.localScale = Vector3.one;
                rect.anchoredPosition = Vector2.zero;
                // The description is centered at scale 1 in a 680 by 248 box.
                rect.sizeDelta = new Vector2(680f, 248f);
                // The text settings are stored before alignment is set to Center, so the recorded
                // undo action holds the original alignment and restoring puts it back.
                StoreAndScaleText(binaryOptionDescriptionText, 26f, 28f, restores);
                binaryOptionDescriptionText.alignment = TextAlignmentOptions.Center;
            }

            StoreAndScaleText(binaryOptionNameText, 24f, 28f, restores);
            StoreAndScaleText(binaryOptionSecondaryNameText, 24f, 28f, restores);
            // Every TMP_Text under the confirm, cancel and close buttons, including inactive
            // children, gets auto-sizing between 24 and 28.
            foreach (var button in new BaseElementInteractable[]
                         { binaryConfirmButton, binaryCancelButton, binaryCloseButton })
            {
                if (button == null) continue;
                foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
                    StoreAndScaleText(label, 24f, 28f, restores);
            }

            // The close button is recorded a second time here, after its shift, and its scale is
            // multiplied by 1.4: a scale of 1 becomes 1.4.
            if (binaryCloseButton != null &&
                binaryCloseButton.transform is RectTransform closeRect)
            {
                RememberRectTransform(closeRect, restores);
                if (closeRect != null)
                    closeRect.localScale *= 1.4f;
            }

            // Undo actions replay newest first. When a RectTransform was recorded twice, like the
            // close button, its first snapshot, taken before any change, is applied last and wins.
            _restoreExpandedChoiceLayout = () =>
            {
                for (var i = restores.Count - 1; i >= 0; i--)
                    restores[i]();
            };
        }

        /// <summary>
        /// Snapshots anchors, pivot, anchored position, size delta and scale into locals captured
        /// by the undo closure; Vector2 and Vector3 are structs, so these are copies. A null rect
        /// adds no action.
        /// </summary>
        private static void RememberRectTransform(RectTransform rect, List<Action> restores)
        {
            if (rect == null)
            {
                return;
            }

            Vector2 min = rect.anchorMin, max = rect.anchorMax, pivot = rect.pivot, position = rect.anchoredPosition, size = rect.sizeDelta;
            Vector3 scale = rect.localScale;
            restores.Add(() =>
            {
                // Unity's overloaded == treats a destroyed object as null, so the undo skips a
                // transform that has since been destroyed.
                if (rect == null)
                {
                    return;
                }

                rect.anchorMin = min;
                rect.anchorMax = max;
                rect.pivot = pivot;
                rect.anchoredPosition = position;
                rect.sizeDelta = size;
                rect.localScale = scale;
            });
        }

        /// <summary>
        /// Records the text's size settings and alignment, then lets it fit between minSize and maxSize.
        /// </summary>
        private static void StoreAndScaleText(TMP_Text text, float minSize, float maxSize, List<Action> restores)
        {
            if (text == null)
            {
                return;
            }

            // The original sizes, auto-sizing flag and alignment are read before any change.
            // Restoring sets auto-sizing, min and max, then the font size.
            float fontSize = text.fontSize, fontSizeMin = text.fontSizeMin, fontSizeMax = text.fontSizeMax;
            bool autoSizing = text.enableAutoSizing;
            TextAlignmentOptions alignment = text.alignment;
            restores.Add(() =>
            {
                if (text == null)
                {
                    return;
                }

                text.enableAutoSizing = autoSizing;
                text.fontSizeMin = fontSizeMin;
                text.fontSizeMax = fontSizeMax;
                text.fontSize = fontSize;
                text.alignment = alignment;
            });
            // Auto-sizing is turned on and the font size starts at the maximum; TextMeshPro then
            // shrinks it as needed, down to the minimum, for example from 28 to 24.
            text.enableAutoSizing = true;
            text.fontSizeMin = minSize;
            text.fontSizeMax = maxSize;
            text.fontSize = maxSize;
        }

        /// <summary>
        /// Fits the expanded root into the screen safe area. It returns without changes when the
        /// expanded layout is off, the root or its parent is not a RectTransform, or no parent
        /// Canvas exists.
        /// </summary>
        private void RefreshExpandedChoiceViewport()
        {
            if (!_expandedChoicePresentation || binaryContentRoot == null)
            {
                return;
            }

            if (binaryContentRoot.transform is not RectTransform contentRect ||
                contentRect.parent is not RectTransform parentRect)
            {
                return;
            }

            var canvas = contentRect != null
                ? contentRect.GetComponentInParent<Canvas>()
                : null;
            if (canvas == null)
            {
                return;
            }

            // Screen-to-local conversion needs a null camera for Screen Space Overlay canvases and
            // the canvas's world camera otherwise.
            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : canvas.worldCamera;
            var safeArea = Screen.safeArea;
            // The safe area's min and max corners are converted into the parent's local space, and
            // the fit runs only if both conversions succeed.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, safeArea.min, camera, out var localMin) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, safeArea.max, camera, out var localMax))
            {
                FitExpandedChoicePresentation(Rect.MinMaxRect(
                    localMin.x, localMin.y, localMax.x, localMax.y));
            }
        }

        /// <summary>
        /// Scales the root to fit 90% of the available width and 85% of the height, whichever is
        /// smaller, then centers it. For 1600 by 900 available and a 900 by 600 root:
        /// min(1440/900=1.6, 765/600=1.275), so the scale is 1.275. rect.rect ignores localScale,
        /// so repeated fits do not compound.
        /// </summary>
        private void FitExpandedChoicePresentation(Rect available)
        {
            if (!_expandedChoicePresentation || binaryContentRoot == null ||
                available.width <= 0f || available.height <= 0f)
            {
                return;
            }

            var rect = (RectTransform)binaryContentRoot.transform;
            var scale = Mathf.Min(
                available.width * 0.90f / rect.rect.width,
                available.height * 0.85f / rect.rect.height);
            rect.localScale = Vector3.one * scale;
            rect.localPosition = new Vector3(
                available.center.x,
                available.center.y,
                rect.localPosition.z);
        }

        private void RestoreExpandedChoicePresentation()
        {
            // The flag is cleared first and the stored undo closure dropped after it runs, so a
            // second call does nothing.
            _expandedChoicePresentation = false;
            _restoreExpandedChoiceLayout?.Invoke();
            _restoreExpandedChoiceLayout = null;
        }

        /// <summary>
        /// Shows the answers as buttons built from a template. Focus starts on answer 0 but nothing
        /// is selected (-1), and the confirm button stays hidden, so confirming requires a selected
        /// answer.
        /// </summary>
        public void ShowBuenOjoChallenge(string title, string prompt, string[] choices,
            Sprite challengerPortrait, Func<int, bool> onChoice, Action onDecline,
            string successMessage, string successItemName, float resultDisplayDelay,
            Action onSuccessComplete, Func<string> failureMessageProvider,
            Action onFailureComplete)
        {
            // A null array or fewer than two answers logs a warning and returns without changing
            // the panel.
            if (choices == null || choices.Length < 2)
            {
                Debug.LogWarning("NPCOfferDecisionPanel needs at least two Buen Ojo answers.", this);
                return;
            }

            // If any required Buen Ojo piece is unassigned, the same data goes to
            // ShowChoiceCarousel with its defaults: no immediate completion, normal layout and no
            // portrait.
            if (buenOjoContentRoot == null || buenOjoAnswerContainer == null ||
                buenOjoAnswerTemplate == null || buenOjoConfirmButton == null)
            {
                Debug.LogWarning("BuenOjoPanel is incomplete; falling back to the choice carousel.", this);
                ShowChoiceCarousel(title, prompt, choices, onChoice, onDecline,
                    successMessage, successItemName, resultDisplayDelay, onSuccessComplete,
                    failureMessageProvider, onFailureComplete);
                return;
            }

            _onBuenOjoChoice = onChoice;
            // The selected index is read when confirm runs, not now. With no selection (-1) this
            // returns false without calling onChoice; with index 2 it calls onChoice(2).
            _onConfirm = () => _buenOjoSelectedAnswerIndex >= 0 && (_onBuenOjoChoice?.Invoke(_buenOjoSelectedAnswerIndex) ?? false);
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = null;
            _onDecline = onDecline;
            _onFailureComplete = onFailureComplete;
            _successMessage = successMessage;
            _successItemName = successItemName;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = null;
            _successCompleteDelay = Mathf.Max(0f, resultDisplayDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            _buenOjoMode = true;
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            // Focus and selection are tracked apart: focus starts on the first answer, while the
            // selection is -1 until an answer is picked.
            _buenOjoFocusedAnswerIndex = 0;
            _buenOjoSelectedAnswerIndex = -1;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            SetElFixerDecisionPortraitVisible(false);
            RestoreDefaultButtonText();
            HideFixedQuantityControls();

            if (buenOjoChallengeNameText != null)
                buenOjoChallengeNameText.text = title ?? string.Empty;

            if (buenOjoChallengeText != null)
                buenOjoChallengeText.text = prompt ?? string.Empty;

            if (buenOjoCharacterPortrait != null)
            {
                buenOjoCharacterPortrait.sprite = challengerPortrait;
                buenOjoCharacterPortrait.enabled = challengerPortrait != null;
                // preserveAspect keeps the challenger's sprite proportions inside the portrait
                // frame.
                buenOjoCharacterPortrait.preserveAspect = true;
            }

            // Answer buttons are built before the Buen Ojo root is shown and before answer 0 is
            // focused.
            BuildBuenOjoAnswerButtons(choices);
            SetDecisionContentVisible(false);
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            SetBuenOjoContentVisible(true);
            SetBuenOjoConfirmVisible(false);
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            SetVisible(true, false);
            FreezeCharacter();
            FocusBuenOjoAnswer(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <param name="showElFixerPortrait">When true, shows the ElFixer
        /// decision portrait for this quantity prompt.</param>
        public void ShowQuantity(string title, string costFormat,
            int minQuantity, int maxQuantity, int step, int initialQuantity,
            Func<int, bool> onConfirm, Action onDecline,
            LoanSharkAlertData successAlertData,
            float successCompleteDelay, Action onSuccessComplete,
            Func<int, string> costTextProvider = null,
            Func<int, string> itemNameTextProvider = null,
            bool showElFixerPortrait = false,
            bool closesOnSuccessfulConfirm = false)
        {
            // Sets up a stepped quantity picker whose confirm callback receives the chosen count.
            // The loan-shark alert data, when given, supplies the success message;
            // closesOnSuccessfulConfirm becomes the immediate-completion flag.
            RestoreExpandedItemLayout();
            _onConfirm = null;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = onConfirm;
            _onDecline = onDecline;
            // With null alert data the success message is empty rather than null.
            _successMessage = successAlertData != null ? successAlertData.Message : string.Empty;
            _successItemName = string.Empty;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = successAlertData;
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = null;
            _onFailureComplete = null;
            _quantityMode = true;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            _completeImmediatelyOnSuccess = closesOnSuccessfulConfirm;
            _binarySelectedOptionIndex = 0;
            RestoreDefaultButtonText();
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            // Bounds are normalized so min is at least 1, max is at least min and the step at
            // least 1, and the start value is clamped. min 0, max -5, step 0, initial 10 gives 1,
            // 1, 1, 1; min 2, max 10, initial 15 starts at 10.
            _quantityMin = Mathf.Max(1, minQuantity);
            _quantityMax = Mathf.Max(_quantityMin, maxQuantity);
            _quantityStep = Mathf.Max(1, step);
            _quantityValue = Mathf.Clamp(initialQuantity, _quantityMin, _quantityMax);
            _quantityCostFormat = costFormat;
            _quantityCostTextProvider = costTextProvider;
            _quantityItemNameTextProvider = itemNameTextProvider;
            _showElFixerDecisionPortrait = showElFixerPortrait;

            if (titleText != null)
                titleText.text = title;

            // An empty or null cost format hides the cost row; the format is still passed to the
            // display update.
            if (costContainer != null)
                costContainer.SetActive(!string.IsNullOrEmpty(costFormat));
            SetCostIcon(null);

            if (itemContainer != null)
                itemContainer.SetActive(true);

            if (itemIcon != null)
                itemIcon.enabled = false;

            ShowFixedQuantityControls();

            // The ElFixer portrait is shown, and its spacing applied, only when the flag is true.
            SetElFixerDecisionPortraitVisible(showElFixerPortrait);
            if (showElFixerPortrait) ApplyElFixerSpacing();

            UpdateQuantityDisplay(costFormat);
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            ActivateButtons();
            SetVisible(true, false);
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// Calls ShowCurrencyConversion with the direction fixed to CommonToOrc.
        /// </summary>
        public void ShowOrcMoneyConversion(string offerText, int maxCommonAmount,
            float orcPerCommonRate, int step, int initialCommonAmount,
            Func<int, bool> onConfirm, Action onDecline,
            string successMessage, string successItemName,
            float successCompleteDelay, Action onSuccessComplete,
            Func<string> failureMessageProvider = null)
        {
            ShowCurrencyConversion(offerText, maxCommonAmount, orcPerCommonRate,
                CurrencyConversionDirection.CommonToOrc, step, initialCommonAmount,
                onConfirm, onDecline, successMessage, successItemName,
                successCompleteDelay, onSuccessComplete, failureMessageProvider);
        }

        /// <summary>
        /// Runs a currency exchange on a stepped amount from 0 up to the maximum. A negative
        /// maximum becomes 0 and a negative rate 0. The rate and direction are kept for the
        /// conversion display.
        /// </summary>
        public void ShowCurrencyConversion(string offerText, int maxCommonAmount,
            float orcPerCommonRate,
            CurrencyConversionDirection direction, int step,
            int initialCommonAmount,
            Func<int, bool> onConfirm, Action onDecline,
            string successMessage, string successItemName,
            float successCompleteDelay, Action onSuccessComplete,
            Func<string> failureMessageProvider = null)
        {
            var maximumSourceAmount = Mathf.Max(0, maxCommonAmount);
            var rate = Mathf.Max(0f, orcPerCommonRate);
            // Without a conversion root it falls back to a plain Show prompt that offers the whole
            // maximum: the cost line shows both amounts, and confirming calls onConfirm with that
            // maximum.
            if (orcMoneyConversionContentRoot == null)
            {
                var amount = maximumSourceAmount;
                var convertedAmount = GetConvertedOrcAmount(amount, rate, direction);
                Show(offerText, string.Empty, null,
                    FormatConversionAmount(amount) + " oro comun = " + FormatConversionAmount(convertedAmount) + " Orc",
                    () => onConfirm?.Invoke(amount) ?? false, onDecline, successMessage,
                    successItemName, successCompleteDelay, onSuccessComplete,
                    failureMessageProvider);
                return;
            }

            _onConfirm = null;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = onConfirm;
            _onDecline = onDecline;
            _successMessage = successMessage;
            _successItemName = successItemName;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = null;
            _successCompleteDelay = Mathf.Max(0f, successCompleteDelay);
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = failureMessageProvider;
            _onFailureComplete = null;
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = true;
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            // Unlike ShowQuantity, the lower bound is 0, so an amount of zero can be chosen. A
            // maximum of 0 leaves the range at 0..0.
            _quantityMin = 0;
            _quantityMax = maximumSourceAmount;
            _quantityStep = Mathf.Max(1, step);
            _quantityValue = Mathf.Clamp(
                initialCommonAmount, _quantityMin, _quantityMax);
            _orcMoneyConversionRate = rate;
            _currencyConversionDirection = direction;
            // Quantity cost text and providers are cleared; the conversion display works from the
            // stored rate and direction instead.
            _quantityCostFormat = null;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            SetElFixerDecisionPortraitVisible(false);

            HideFixedQuantityControls();

            SetDecisionContentVisible(false);
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(true);
            if (currencyConversionOfferText != null)
                currencyConversionOfferText.text = offerText ?? string.Empty;

            if (currencyConversionConvertAllText != null)
                currencyConversionConvertAllText.text = "máximo posible";

            // The conversion display is updated only after the value, rate and direction have been
            // set.
            UpdateOrcMoneyConversionDisplay();
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            SetVisible(true, false);
            FreezeCharacter();
            FocusButtonByIndex(0);
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            _isOpen = true;
            PlaySfx(sfxOpen);
        }
    }
}
