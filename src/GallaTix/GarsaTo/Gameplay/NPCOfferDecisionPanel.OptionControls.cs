/*
 * Drives the per-mode controls of the offer decision panel: cycling between binary options,
 * stepping a quantity or a currency-conversion amount, switching between alert layouts, hover
 * wiring for its buttons, and showing or hiding the panel. The shared selection state is
 * _binarySelectedOptionIndex, which is clamped by GetSelectedBinaryOption, and _quantityValue,
 * which is bounded by _quantityMin, _quantityMax and _quantityStep. Each handler changes that
 * state and then calls the matching Update…Display method to rewrite the texts and button states.
 * ConfigureFailureAlert saves the alert layout before changing it, and RestoreFailureAlertLayout
 * puts it back when SetSuccessAlertVisible(false) hides the alert. SetVisible calls EnsureCanvas
 * so the panel has a usable Canvas before it fades in or out.
 */
namespace GallaTix.GarsaTo.Gameplay
{
    using System.Globalization;
    using GallaTix.GarsaTo.Handlers;
    using PixelCrushers.DialogueSystem;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public partial class NPCOfferDecisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Rewrites every binary-mode widget from the selected option, and returns with nothing
        /// changed when there are no options. GetSelectedBinaryOption runs first and clamps the
        /// stored index, so every later read of _binarySelectedOptionIndex here sees a valid value.
        /// </summary>
        private void UpdateBinaryOptionDisplay()
        {
            var selectedOption = GetSelectedBinaryOption();
            if (selectedOption == null)
            {
                return;
            }

            // With index 0 the first container is shown and the primary text holds the selected
            // label, which is label 0, while the secondary text holds label 1. With any other
            // index the second container is shown. For options ["Pay","Refuse"] at index 1, the
            // primary text reads "Pay" and the secondary text reads "Refuse".
            bool showPrimary = _binarySelectedOptionIndex == 0;
            if (binaryOption1NameContainer != null)
            {
                binaryOption1NameContainer.SetActive(showPrimary);
            }

            if (binaryOption2NameContainer != null)
            {
                binaryOption2NameContainer.SetActive(!showPrimary);
            }

            if (binaryOptionNameText != null)
            {
                binaryOptionNameText.text = showPrimary ? selectedOption.Label : GetBinaryOptionLabel(0);
            }

            if (binaryOptionSecondaryNameText != null)
            {
                binaryOptionSecondaryNameText.text = !showPrimary ? selectedOption.Label : GetBinaryOptionLabel(1);
            }

            SetBinaryDescriptionText(selectedOption.Description);

            if (binaryOptionIcon != null)
            {
                binaryOptionIcon.sprite = selectedOption.Icon;
                // The Image is turned off when the option has no sprite, so no empty graphic is
                // drawn.
                binaryOptionIcon.enabled = selectedOption.Icon != null;
            }

            // A cost counts as present only when it is non-null and non-empty. Otherwise its
            // container is hidden and the text is cleared.
            bool hasCost = !string.IsNullOrEmpty(selectedOption.Cost);
            if (binaryCostContainer != null)
            {
                binaryCostContainer.SetActive(hasCost);
            }

            if (binaryCostText != null)
            {
                binaryCostText.text = hasCost ? selectedOption.Cost : string.Empty;
            }

            // Passing null falls back to _defaultBinaryCostIcon. The cycle button appears only
            // when there are at least two options to switch between.
            SetBinaryCostIcon(null);
            SetBinaryCycleButtonVisible(_binaryOptions != null && _binaryOptions.Length > 1);
            UpdateBinaryCycleArrowRotation();
        }

        /// <summary>
        /// Returns null for a null or empty option list. Otherwise it writes the clamped index
        /// back, so a stale index left after the list shrank is corrected: with length 2, an index
        /// of 5 becomes 1. The returned entry itself can still be null.
        /// </summary>
        private BinaryOptionViewData GetSelectedBinaryOption()
        {
            if (_binaryOptions == null || _binaryOptions.Length == 0)
            {
                return null;
            }

            _binarySelectedOptionIndex = Mathf.Clamp(_binarySelectedOptionIndex, 0, _binaryOptions.Length - 1);
            return _binaryOptions[_binarySelectedOptionIndex];
        }

        /// <summary>
        /// Does nothing outside binary mode or with no options. If the clamped request equals the
        /// current index there is also no refresh, no focus change and no sound, so a repeated
        /// selection stays silent.
        /// </summary>
        private void SelectBinaryOption(int index)
        {
            if (!_binaryMode || _binaryOptions == null || _binaryOptions.Length == 0)
            {
                return;
            }

            int nextIndex = Mathf.Clamp(index, 0, _binaryOptions.Length - 1);
            if (nextIndex == _binarySelectedOptionIndex)
            {
                return;
            }

            _binarySelectedOptionIndex = nextIndex;
            UpdateBinaryOptionDisplay();
            FocusButtonByIndex(0);
            PlaySfx(sfxSelect);
        }

        /// <summary>
        /// Moves to the next option and wraps past the end. With 3 options at index 2, (2+1)%3
        /// gives 0. It needs at least two options.
        /// </summary>
        private void HandleBinaryNextClicked()
        {
            if (_binaryOptions == null || _binaryOptions.Length < 2)
            {
                return;
            }

            SelectBinaryOption((_binarySelectedOptionIndex + 1) % _binaryOptions.Length);
        }

        /// <summary>
        /// This overload matches the interactable's click signature. The sender is ignored.
        /// </summary>
        private void HandleBinaryNextClicked(BaseElementInteractable sender)
        {
            HandleBinaryNextClicked();
        }

        /// <summary>
        /// Hides the button, disables it and turns off raycasting on its target graphic, so a
        /// hidden cycle button cannot take pointer input. The separate interactable object is
        /// toggled along with it.
        /// </summary>
        private void SetBinaryCycleButtonVisible(bool visible)
        {
            if (binaryNextButton != null)
            {
                binaryNextButton.gameObject.SetActive(visible);
                binaryNextButton.interactable = visible;
                if (binaryNextButton.targetGraphic != null)
                {
                    binaryNextButton.targetGraphic.raycastTarget = visible;
                }
            }

            if (binaryNextInteractable != null)
            {
                binaryNextInteractable.SetActive(visible);
            }
        }

        /// <summary>
        /// Index 0 keeps the arrow at its default rotation, and any other index flips it 180
        /// degrees around Y. The flip is multiplied onto the cached default rotation, so it is
        /// relative to how the arrow was first set up rather than absolute.
        /// </summary>
        private void UpdateBinaryCycleArrowRotation()
        {
            var arrowTransform = ResolveBinaryCycleArrowTransform();
            if (arrowTransform == null)
            {
                return;
            }

            float yRotation = _binarySelectedOptionIndex == 0 ? 0f : 180f;
            arrowTransform.localRotation = _defaultBinaryCycleArrowRotation * Quaternion.Euler(0f, yRotation, 0f);
        }

        /// <summary>
        /// Resolves the arrow lazily, in this order: the assigned field, then a child named "Arrow"
        /// under the next button, then the button's own RectTransform. The result is cached in
        /// binaryCycleArrowTransform. The default rotation is recorded only when the transform is
        /// resolved here; when the field was already assigned, the method returns without touching
        /// _defaultBinaryCycleArrowRotation.
        /// </summary>
        private RectTransform ResolveBinaryCycleArrowTransform()
        {
            if (binaryCycleArrowTransform != null)
            {
                return binaryCycleArrowTransform;
            }

            if (binaryNextButton == null)
            {
                return null;
            }

            binaryCycleArrowTransform = FindChildTransform(binaryNextButton.transform, "Arrow") as RectTransform;
            if (binaryCycleArrowTransform == null)
            {
                binaryCycleArrowTransform = binaryNextButton.transform as RectTransform;
            }

            if (binaryCycleArrowTransform != null)
            {
                _defaultBinaryCycleArrowRotation = binaryCycleArrowTransform.localRotation;
            }

            return binaryCycleArrowTransform;
        }

        /// <summary>
        /// A null list, an out-of-range index or a null entry all give an empty string instead of
        /// throwing.
        /// </summary>
        private string GetBinaryOptionLabel(int index)
        {
            if (_binaryOptions == null || index < 0 || index >= _binaryOptions.Length)
            {
                return string.Empty;
            }

            return _binaryOptions[index] == null ? string.Empty : _binaryOptions[index].Label;
        }

        /// <summary>
        /// A non-null override sprite wins over the default. When both are null the Image is
        /// disabled. preserveAspect is reapplied from preserveCostIconAspect on every call.
        /// </summary>
        private void SetBinaryCostIcon(Sprite overrideSprite)
        {
            if (binaryCostIcon == null)
            {
                return;
            }

            binaryCostIcon.sprite = overrideSprite != null ? overrideSprite : _defaultBinaryCostIcon;
            binaryCostIcon.enabled = binaryCostIcon.sprite != null;
            binaryCostIcon.preserveAspect = preserveCostIconAspect;
        }

        /// <summary>
        /// The steps run in a fixed order: halt any typing still running on the old text, show
        /// every character in case an earlier pass left the text partly revealed, and reset an
        /// auto-sized font to its maximum so the new text is sized from the largest size. Then the
        /// text is set and the mesh, the layout and the canvases are forced to update, so sizes are
        /// current before typing restarts.
        /// </summary>
        private void SetBinaryDescriptionText(string description)
        {
            if (binaryOptionDescriptionText == null)
            {
                return;
            }

            string resolvedDescription = description ?? string.Empty;
            var typewriterEffect = binaryOptionDescriptionText.GetComponent<AbstractTypewriterEffect>();
            if (typewriterEffect != null)
            {
                typewriterEffect.StopTyping();
            }

            // An empty description hides the text object, and that also stops the typewriter from
            // restarting below.
            binaryOptionDescriptionText.gameObject.SetActive(!string.IsNullOrEmpty(resolvedDescription));
            binaryOptionDescriptionText.maxVisibleCharacters = int.MaxValue;
            if (binaryOptionDescriptionText.enableAutoSizing)
            {
                binaryOptionDescriptionText.fontSize = binaryOptionDescriptionText.fontSizeMax;
            }

            binaryOptionDescriptionText.text = resolvedDescription;
            binaryOptionDescriptionText.ForceMeshUpdate(true, true);

            var descriptionRect = binaryOptionDescriptionText.rectTransform;
            if (descriptionRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(descriptionRect);
            }

            Canvas.ForceUpdateCanvases();

            // Typing restarts only when the text is non-empty and its object is active in the
            // hierarchy. An inactive parent therefore leaves the text fully shown but not typed.
            if (typewriterEffect != null && binaryOptionDescriptionText.gameObject.activeInHierarchy && !string.IsNullOrEmpty(resolvedDescription))
            {
                typewriterEffect.StartTyping(resolvedDescription, 0);
            }
        }

        private void SetElFixerDecisionPortraitVisible(bool visible)
        {
            if (elFixerDecisionPortrait != null)
            {
                elFixerDecisionPortrait.SetActive(visible);
            }
        }

        /// <summary>
        /// Hiding the alert resets it to its default layout. This undoes the failure layout if it
        /// was applied, turns off the elFixerAlert object that ConfigureLoanSharkAlert turns on,
        /// and shows the default message and the description container again.
        /// </summary>
        private void SetSuccessAlertVisible(bool visible)
        {
            if (successAlertPanel != null)
            {
                successAlertPanel.SetActive(visible);
            }

            if (successAlertCloseButton != null)
            {
                successAlertCloseButton.SetActive(visible);
            }

            if (!visible)
            {
                RestoreFailureAlertLayout();
                if (elFixerAlert != null)
                {
                    elFixerAlert.SetActive(false);
                }

                if (defaultAlertMessageObject != null)
                {
                    defaultAlertMessageObject.SetActive(true);
                }

                if (alertDescriptionContainer != null)
                {
                    alertDescriptionContainer.SetActive(true);
                }
            }
        }

        /// <summary>
        /// The search root is chosen in this order: itemContainer, then panelRoot, then this
        /// component's own transform. A child is looked up by name only when the matching field is
        /// unassigned.
        /// </summary>
        private void HideFixedQuantityControls()
        {
            var searchRoot = itemContainer != null ? itemContainer.transform : (panelRoot != null ? panelRoot.transform : transform);

            if (quantityButtonsRoot != null)
            {
                quantityButtonsRoot.SetActive(false);
            }
            else
            {
                SetChildActive(searchRoot, false, "ItemQuantity_Buttons");
            }

            if (quantityBackground != null)
            {
                quantityBackground.SetActive(false);
            }
            else
            {
                SetChildActive(searchRoot, false, "ItemQuantity_BG");
            }
        }

        /// <summary>
        /// Unlike the hide method, this has no lookup by child name. Only objects assigned in the
        /// fields are shown again.
        /// </summary>
        private void ShowFixedQuantityControls()
        {
            if (quantityButtonsRoot != null)
            {
                quantityButtonsRoot.SetActive(true);
            }

            if (quantityBackground != null)
            {
                quantityBackground.SetActive(true);
            }
        }

        private void HandleQuantityPlusClicked(BaseElementInteractable sender)
        {
            HandleQuantityPlusClicked();
        }

        private void HandleQuantityMinusClicked(BaseElementInteractable sender)
        {
            HandleQuantityMinusClicked();
        }

        /// <summary>
        /// Steps up and caps at _quantityMax. With max 10, value 8 and step 5, the value becomes
        /// 10. The click is ignored outside quantity mode.
        /// </summary>
        private void HandleQuantityPlusClicked()
        {
            if (!_quantityMode)
            {
                return;
            }

            _quantityValue = Mathf.Min(_quantityMax, _quantityValue + _quantityStep);
            UpdateQuantityDisplay(_quantityCostFormat);
            PlaySfx(sfxSelect);
        }

        /// <summary>
        /// Steps down and floors at _quantityMin. With min 1, value 3 and step 5, the value becomes
        /// 1.
        /// </summary>
        private void HandleQuantityMinusClicked()
        {
            if (!_quantityMode)
            {
                return;
            }

            _quantityValue = Mathf.Max(_quantityMin, _quantityValue - _quantityStep);
            UpdateQuantityDisplay(_quantityCostFormat);
            PlaySfx(sfxSelect);
        }

        /// <summary>
        /// The value is shown with invariant group separators, so 12345 becomes "12,345". For the
        /// cost, a provider takes priority over the format string. With no format given, "+${0}"
        /// turns 3 into "+$3".
        /// </summary>
        private void UpdateQuantityDisplay(string costFormat = null)
        {
            if (quantityValueText != null)
            {
                quantityValueText.text = _quantityValue.ToString("N0", CultureInfo.InvariantCulture);
            }

            if (costText != null)
            {
                if (_quantityCostTextProvider != null)
                {
                    costText.text = _quantityCostTextProvider(_quantityValue);
                }
                else
                {
                    string formatToUse = string.IsNullOrEmpty(costFormat) ? "+${0}" : costFormat;
                    costText.text = string.Format(formatToUse, _quantityValue);
                }
            }

            if (itemNameText != null)
            {
                // The item name comes only from its provider. With no provider, or an empty
                // result, the name text is hidden.
                string itemName = _quantityItemNameTextProvider != null ? _quantityItemNameTextProvider(_quantityValue) : string.Empty;
                itemNameText.text = itemName;
                itemNameText.gameObject.SetActive(!string.IsNullOrEmpty(itemName));
            }
        }

        /// <summary>
        /// Unlike the quantity plus handler, this one rejects a step that would pass the maximum
        /// instead of capping it. With value 90, step 20 and max 100, the sum is 110, which is over
        /// the max, so nothing changes and no sound plays. The sum is computed as long so that
        /// adding to a large value cannot wrap before the comparison. This is the same rule the
        /// plus button's interactable state uses below.
        /// </summary>
        private void HandleOrcMoneyConversionPlusClicked()
        {
            if (!_orcMoneyConversionMode)
            {
                return;
            }

            long nextValue = (long)_quantityValue + _quantityStep;
            if (nextValue > _quantityMax)
            {
                return;
            }

            _quantityValue = (int)nextValue;
            UpdateOrcMoneyConversionDisplay();
            PlaySfx(sfxSelect);
        }

        /// <summary>
        /// Floors at _quantityMin, in the same way as the quantity minus handler.
        /// </summary>
        private void HandleOrcMoneyConversionMinusClicked()
        {
            if (!_orcMoneyConversionMode)
            {
                return;
            }

            _quantityValue = Mathf.Max(_quantityMin, _quantityValue - _quantityStep);
            UpdateOrcMoneyConversionDisplay();
            PlaySfx(sfxSelect);
        }

        /// <summary>
        /// Jumps straight to the maximum, even when the maximum is not reachable by whole steps.
        /// </summary>
        private void HandleOrcMoneyConversionConvertAllClicked()
        {
            if (!_orcMoneyConversionMode)
            {
                return;
            }

            _quantityValue = _quantityMax;
            UpdateOrcMoneyConversionDisplay();
            PlaySfx(sfxSelect);
        }

        /// <summary>
        /// The display uses a clamped copy of the value and does not write it back to
        /// _quantityValue. Plus stays enabled only while another full step fits, minus while the
        /// value is above the minimum, and convert-all while it is below the maximum. The confirm
        /// button appears only for a positive amount. With min 0, max 100, step 20 and value 100,
        /// only minus and confirm stay usable.
        /// </summary>
        private void UpdateOrcMoneyConversionDisplay()
        {
            int clampedValue = Mathf.Clamp(_quantityValue, _quantityMin, _quantityMax);
            int convertedOrcAmount = GetConvertedOrcAmount(
                clampedValue,
                _orcMoneyConversionRate,
                _currencyConversionDirection);

            if (commonMoneyQuantityText != null)
            {
                commonMoneyQuantityText.text = FormatConversionAmount(clampedValue);
            }

            if (orcMoneyQuantityText != null)
            {
                orcMoneyQuantityText.text = FormatConversionAmount(convertedOrcAmount);
            }

            if (orcMoneyConversionPlusButton != null)
            {
                orcMoneyConversionPlusButton.interactable = (long)clampedValue + _quantityStep <= _quantityMax;
            }

            if (orcMoneyConversionMinusButton != null)
            {
                orcMoneyConversionMinusButton.interactable = clampedValue > _quantityMin;
            }

            if (orcMoneyConversionConvertAllButton != null)
            {
                orcMoneyConversionConvertAllButton.interactable = clampedValue < _quantityMax;
            }

            if (orcMoneyConversionConfirmButton != null)
            {
                orcMoneyConversionConfirmButton.SetActive(clampedValue > 0);
            }
        }

        /// <summary>
        /// Passes a flag that is true only for OrcToCommon. A failed conversion is shown as 0
        /// instead of raising an error.
        /// </summary>
        private static int GetConvertedOrcAmount(
            int commonAmount,
            float orcPerCommonRate,
            CurrencyConversionDirection direction)
        {
            return MoneyAmountUtility.TryConvert(
                commonAmount,
                orcPerCommonRate,
                direction == CurrencyConversionDirection.OrcToCommon,
                out int convertedAmount)
                ? convertedAmount
                : 0;
        }

        /// <summary>
        /// Uses invariant grouping, so 1500 becomes "1,500" whatever the player's locale.
        /// </summary>
        private static string FormatConversionAmount(int amount)
        {
            return amount.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies only when the item-name text is a direct child of the description container. It
        /// records the original positions, sizes and scale and sets _failureAlertLayoutApplied, so
        /// RestoreFailureAlertLayout can undo the change. Calling it again before a restore would
        /// record the already-changed layout as the original.
        /// </summary>
        private void ConfigureFailureAlert()
        {
            if (alertDescriptionContainer == null || successAlertItemNameText == null)
            {
                return;
            }

            var descriptionRect = alertDescriptionContainer.transform as RectTransform;
            var itemTextRect = successAlertItemNameText.rectTransform;
            if (descriptionRect == null || itemTextRect.parent != descriptionRect)
            {
                return;
            }

            _alertDescriptionPosition = descriptionRect.anchoredPosition;
            _alertDescriptionSize = descriptionRect.sizeDelta;
            _alertTextPosition = itemTextRect.anchoredPosition;
            _alertTextSize = itemTextRect.sizeDelta;
            _alertTextScale = itemTextRect.localScale;
            _failureAlertLayoutApplied = true;

            // Centres the container vertically and makes it 100 units taller. The item text then
            // fills the container minus margins: a 600 by 300 container rect gives text 560 by
            // 264. The message line is cleared and _successMessage moves into the item-name text.
            descriptionRect.anchoredPosition = new Vector2(_alertDescriptionPosition.x, 0f);
            descriptionRect.sizeDelta = new Vector2(_alertDescriptionSize.x, _alertDescriptionSize.y + 100f);
            itemTextRect.localScale = Vector3.one;
            itemTextRect.anchoredPosition = Vector2.zero;
            itemTextRect.sizeDelta = new Vector2(descriptionRect.rect.width - 40f, descriptionRect.rect.height - 36f);
            SetText(null, successAlertMessageText, string.Empty);
            SetText(null, successAlertItemNameText, _successMessage);
        }

        /// <summary>
        /// Does nothing unless the failure layout was applied. It restores each saved value whose
        /// target still exists, then clears the flag so a second call does nothing.
        /// </summary>
        private void RestoreFailureAlertLayout()
        {
            if (!_failureAlertLayoutApplied)
            {
                return;
            }

            var descriptionRect = alertDescriptionContainer != null ? alertDescriptionContainer.transform as RectTransform : null;
            if (descriptionRect != null)
            {
                descriptionRect.anchoredPosition = _alertDescriptionPosition;
                descriptionRect.sizeDelta = _alertDescriptionSize;
            }

            if (successAlertItemNameText != null)
            {
                var itemTextRect = successAlertItemNameText.rectTransform;
                itemTextRect.anchoredPosition = _alertTextPosition;
                itemTextRect.sizeDelta = _alertTextSize;
                itemTextRect.localScale = _alertTextScale;
            }

            _failureAlertLayoutApplied = false;
        }

        /// <summary>
        /// Switches back to the standard alert: elFixerAlert is hidden, the default message is
        /// shown, and the message and item name are filled from _successMessage and
        /// _successItemName.
        /// </summary>
        private void ConfigureDefaultAlert()
        {
            if (elFixerAlert != null)
            {
                elFixerAlert.SetActive(false);
            }

            if (defaultAlertMessageObject != null)
            {
                defaultAlertMessageObject.SetActive(true);
            }

            SetText(null, successAlertMessageText, _successMessage);
            SetText(null, successAlertItemNameText, _successItemName);
        }

        private void ConfigureLoanSharkAlert(LoanSharkAlertData alertData)
        {
            // When no default message object is assigned, the message text's own GameObject is
            // adopted and kept in the field, so it can be hidden now and shown again later by
            // SetSuccessAlertVisible or ConfigureDefaultAlert.
            if (defaultAlertMessageObject == null && successAlertMessageText != null)
            {
                defaultAlertMessageObject = successAlertMessageText.gameObject;
            }

            if (defaultAlertMessageObject != null)
            {
                defaultAlertMessageObject.SetActive(false);
            }

            if (alertDescriptionContainer != null)
            {
                alertDescriptionContainer.SetActive(false);
            }

            if (successAlertItemNameText != null)
            {
                successAlertItemNameText.gameObject.SetActive(false);
            }

            if (elFixerAlert != null)
            {
                elFixerAlert.SetActive(true);
            }

            // A null portrait disables the Image, and a null or empty message hides the message
            // text.
            if (elFixerPortraitImage != null)
            {
                elFixerPortraitImage.sprite = alertData.Portrait;
                elFixerPortraitImage.enabled = alertData.Portrait != null;
            }

            if (elFixerMessageText != null)
            {
                elFixerMessageText.text = alertData.Message ?? string.Empty;
                elFixerMessageText.gameObject.SetActive(!string.IsNullOrEmpty(alertData.Message));
            }

            if (debtContainer != null)
            {
                debtContainer.SetActive(alertData.ShowDebt);
            }

            if (debtValueText != null)
            {
                // A non-blank DebtLabel is used as it is. Otherwise the text is "$" plus the debt
                // floored at zero, so -50 shows "$0" and 250 shows "$250". Both the debt container
                // and the debt text follow ShowDebt.
                debtValueText.text = !string.IsNullOrWhiteSpace(alertData.DebtLabel)
                    ? alertData.DebtLabel
                    : string.Format("${0}", Mathf.Max(0, alertData.Debt));
                debtValueText.gameObject.SetActive(alertData.ShowDebt);
            }
        }

        /// <summary>
        /// Hides only the standard and chess confirm, cancel and close buttons. The binary, simple
        /// and conversion button sets are not touched here.
        /// </summary>
        private void DeactivateButtons()
        {
            if (confirmButton != null)
            {
                confirmButton.SetActive(false);
            }

            if (cancelButton != null)
            {
                cancelButton.SetActive(false);
            }

            if (closeButton != null)
            {
                closeButton.SetActive(false);
            }

            if (chessConfirmButton != null)
            {
                chessConfirmButton.SetActive(false);
            }

            if (chessCancelButton != null)
            {
                chessCancelButton.SetActive(false);
            }

            if (chessCloseButton != null)
            {
                chessCloseButton.SetActive(false);
            }
        }

        private void SetChildActive(Transform root, bool active, params string[] childNames)
        {
            var child = FindChildTransform(root, childNames);
            if (child != null)
            {
                child.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Subscribes one shared handler to the hover event of fifteen buttons and skips any that
        /// are unassigned. UnregisterHoverCallbacks lists the same buttons in the same order. C#
        /// events keep duplicates, so registering twice without unregistering would run the handler
        /// twice per hover.
        /// </summary>
        private void RegisterHoverCallbacks()
        {
            RegisterHoverCallback(confirmButton);
            RegisterHoverCallback(cancelButton);
            RegisterHoverCallback(closeButton);
            RegisterHoverCallback(binaryConfirmButton);
            RegisterHoverCallback(binaryCancelButton);
            RegisterHoverCallback(binaryCloseButton);
            RegisterHoverCallback(chessConfirmButton);
            RegisterHoverCallback(chessCancelButton);
            RegisterHoverCallback(chessCloseButton);
            RegisterHoverCallback(simpleConfirmButton);
            RegisterHoverCallback(simpleCancelButton);
            RegisterHoverCallback(simpleCloseButton);
            RegisterHoverCallback(orcMoneyConversionConfirmButton);
            RegisterHoverCallback(orcMoneyConversionCancelButton);
            RegisterHoverCallback(orcMoneyConversionCloseButton);
        }

        private void UnregisterHoverCallbacks()
        {
            UnregisterHoverCallback(confirmButton);
            UnregisterHoverCallback(cancelButton);
            UnregisterHoverCallback(closeButton);
            UnregisterHoverCallback(binaryConfirmButton);
            UnregisterHoverCallback(binaryCancelButton);
            UnregisterHoverCallback(binaryCloseButton);
            UnregisterHoverCallback(chessConfirmButton);
            UnregisterHoverCallback(chessCancelButton);
            UnregisterHoverCallback(chessCloseButton);
            UnregisterHoverCallback(simpleConfirmButton);
            UnregisterHoverCallback(simpleCancelButton);
            UnregisterHoverCallback(simpleCloseButton);
            UnregisterHoverCallback(orcMoneyConversionConfirmButton);
            UnregisterHoverCallback(orcMoneyConversionCancelButton);
            UnregisterHoverCallback(orcMoneyConversionCloseButton);
        }

        private void RegisterHoverCallback(BaseElementInteractable button)
        {
            if (button == null)
            {
                return;
            }

            button.OnButtonHoverEntered += HandleButtonHoverEntered;
        }

        private void UnregisterHoverCallback(BaseElementInteractable button)
        {
            if (button == null)
            {
                return;
            }

            button.OnButtonHoverEntered -= HandleButtonHoverEntered;
        }

        /// <summary>
        /// Ignores hovers when panelRoot is missing or itself inactive, so the glove does not move
        /// while the panel is hidden. Otherwise it moves the glove, refreshes the button visuals
        /// and records the hovered button as the focused index.
        /// </summary>
        private void HandleButtonHoverEntered(BaseElementInteractable hoveredButton)
        {
            if (hoveredButton == null || panelRoot == null || !panelRoot.activeSelf)
            {
                return;
            }

            MoveGloveTo(hoveredButton);
            RefreshButtonVisuals(hoveredButton);
            _focusedButtonIndex = GetButtonIndex(hoveredButton);
        }

        private void SetVisible(bool isVisible, bool immediate = false)
        {
            // The enemy pause is set before any other check, so a missing panelRoot always
            // releases the pause.
            SetEnemyPause(isVisible && panelRoot != null);

            if (panelRoot == null)
            {
                return;
            }

            EnsureCanvas();

            if (panelCanvasGroup == null)
            {
                panelCanvasGroup = panelRoot.GetComponent<CanvasGroup>();
            }

            // Without a CanvasGroup the panel is simply switched on or off, with no fade.
            if (panelCanvasGroup == null)
            {
                panelRoot.SetActive(isVisible);
                return;
            }

            // Stops any fade still running on the group, so a pending fade-out cannot finish and
            // deactivate a panel that is being shown again.
            LeanTween.cancel(panelCanvasGroup.gameObject);

            if (isVisible)
            {
                panelRoot.SetActive(true);
                panelCanvasGroup.interactable = true;
                panelCanvasGroup.blocksRaycasts = true;
                AnimatePanelIn(immediate);
            }

            float targetAlpha = isVisible ? 1f : 0f;
            float duration = immediate ? 0f : fadeDuration;

            // The fade ignores time scale, so it still plays while the game is paused. When
            // hiding, the panel stays interactable until the fade ends and is only then disabled
            // and deactivated. A zero duration, from immediate or a non-positive fadeDuration,
            // applies the end state at once below.
            if (duration > 0f)
            {
                LeanTween.alphaCanvas(panelCanvasGroup, targetAlpha, duration)
                    .setEaseOutQuad()
                    .setIgnoreTimeScale(true)
                    .setOnComplete(() =>
                    {
                        if (!isVisible)
                        {
                            panelCanvasGroup.interactable = false;
                            panelCanvasGroup.blocksRaycasts = false;
                            panelRoot.SetActive(false);
                        }
                    });
                return;
            }

            panelCanvasGroup.alpha = targetAlpha;
            panelCanvasGroup.interactable = isVisible;
            panelCanvasGroup.blocksRaycasts = isVisible;

            if (!isVisible)
            {
                panelRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Searches panelRoot and its ancestors for a Canvas, including inactive ones. If none is
        /// found and createOwnCanvasWhenNeeded is false, it logs a warning and stops; otherwise a
        /// Canvas is added to panelRoot. The canvas it found, even a shared ancestor, is then
        /// switched to screen-space overlay with no camera, and its sorting is overridden only when
        /// enforceSortingOrder is set.
        /// </summary>
        private void EnsureCanvas()
        {
            if (panelRoot == null)
            {
                return;
            }

            var canvas = panelRoot.GetComponentInParent<Canvas>(true);
            if (canvas == null)
            {
                if (!createOwnCanvasWhenNeeded)
                {
                    Debug.LogWarning(name + ": NPCOfferDecisionPanel panelRoot is not under a Canvas, so it will not render. Move the panel object under a UI Canvas.");
                    return;
                }

                canvas = panelRoot.GetComponent<Canvas>();
                if (canvas == null)
                {
                    canvas = panelRoot.AddComponent<Canvas>();
                }
            }

            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.worldCamera = null;
            if (enforceSortingOrder)
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = ownCanvasSortingOrder;
            }

            // A scaler is added only if none exists. It scales from a 1920 by 1080 reference, and
            // a match of 0.5 weighs width and height equally.
            if (canvas.GetComponent<CanvasScaler>() == null)
            {
                var scaler = canvas.gameObject.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;
            }

            // A GraphicRaycaster is made to exist and be enabled, so the panel's buttons receive
            // pointer events.
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster == null)
            {
                raycaster = canvas.gameObject.AddComponent<GraphicRaycaster>();
            }

            raycaster.enabled = true;
        }
    }
}
