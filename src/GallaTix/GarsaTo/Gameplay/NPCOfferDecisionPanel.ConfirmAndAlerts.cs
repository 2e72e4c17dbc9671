/*
 * Drives the offer panel's closing half: confirming, declining, and the timed alert that follows a
 * choice. It also builds and tears down the Buen Ojo answer cards and lays out the investment
 * money fields. A confirm runs the active mode's callback. If that callback returns true, the
 * panel either hides at once and fires the completion later, or shows the success alert. If it
 * returns false, the panel shows a failure message through the same alert machinery, or hides when
 * there is no message. Every close path goes through Hide(bool). Hide(bool) clears the open flag
 * first and wipes all mode flags, callbacks and content in ClearClosedPanel, so the next Show call
 * starts from a blank state. A single coroutine field holds the pending alert timer, and it is
 * stopped before any new one starts or the panel closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MoreMountains.TopDownEngine;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace GallaTix.GarsaTo.Gameplay
{
    public partial class NPCOfferDecisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Opens the panel straight into the alert with no decision step. It resets every mode flag
        /// and interaction callback so none left over from a previous offer can fire. The delay is
        /// clamped at zero: -1 becomes 0, and the alert then finishes and runs onComplete in the
        /// same call.
        /// </summary>
        public void ShowLoanSharkAlert(
            LoanSharkAlertData alertData,
            float delay = 2f,
            Action onComplete = null)
        {
            _onConfirm = null;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = null;
            _onDecline = null;
            _onFailureComplete = null;
            _onSuccessComplete = onComplete;
            _failureMessageProvider = null;
            // A null alertData yields an empty message; the alert layout is then chosen by the
            // default path in ShowSuccessAlert.
            _successMessage = alertData != null ? alertData.Message : string.Empty;
            _successItemName = string.Empty;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = alertData;
            _successCompleteDelay = Mathf.Max(0f, delay);
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            RestoreDefaultButtonText();
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            _quantityCostFormat = null;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            SetElFixerDecisionPortraitVisible(false);
            HideFixedQuantityControls();
            DeactivateButtons();
            SetVisible(true, false);
            // The open flag must be set before ShowSuccessAlert, because FinishSuccessAlert and
            // Hide return early on a closed panel and would skip the close.
            _isOpen = true;
            ShowSuccessAlert(_successCompleteDelay, onComplete);
            PlaySfx(sfxOpen);
        }

        /// <summary>
        /// Swaps the alert data used by the next success alert. Passing null clears the data but
        /// keeps the current message, so the default alert shows the old text.
        /// </summary>
        public void SetLoanSharkSuccessAlertData(LoanSharkAlertData alertData)
        {
            _successLoanSharkAlertData = alertData;
            _successMessage = alertData != null ? alertData.Message : _successMessage;
        }

        /// <summary>
        /// Public close; unlike internal closes it plays the close sound.
        /// </summary>
        public void Hide()
        {
            Hide(true);
        }

        /// <summary>
        /// A null override falls back to the default cost sprite, and the image is disabled when
        /// neither exists, so no blank icon shows.
        /// </summary>
        private void SetCostIcon(Sprite overrideSprite)
        {
            if (costIcon == null)
                return;

            costIcon.sprite = overrideSprite != null ? overrideSprite : _defaultCostIcon;
            costIcon.enabled = costIcon.sprite != null;
            costIcon.preserveAspect = preserveCostIconAspect;
        }

        /// <summary>
        /// Safe to call repeatedly: only the first call on an open panel does work.
        /// </summary>
        private void Hide(bool playCloseSfx)
        {
            if (!_isOpen)
                return;

            // The flag is cleared before cleanup so that a callback run during cleanup, such as
            // the quest-invitation restore, can call Hide again without recursing.
            _isOpen = false;

            // The finally block still resets input state and unfreezes the character if any
            // cleanup step throws, so a failed close never leaves the player stuck.
            try
            {
                ClearClosedPanel(playCloseSfx);
            }
            finally
            {
                _waitingForSubmitRelease = false;
                _lastNavigationDirection = Vector2Int.zero;
                UnFreezeCharacter();
            }
        }

        /// <summary>
        /// Returns the panel to its blank state: restores altered presentations, drops every
        /// callback and mode flag, and hides all content and the alert.
        /// </summary>
        private void ClearClosedPanel(bool playCloseSfx)
        {
            RestorePointOfNoReturnPresentation();
            RestoreExpandedChoicePresentation();
            // The restore action runs at most once per close because it is nulled right after.
            _restoreQuestInvitation?.Invoke();
            _restoreQuestInvitation = null;
            _onConfirm = null;
            _onBinaryOptionB = null;
            _binaryOptions = null;
            _onQuantityConfirm = null;
            _onDecline = null;
            _onFailureComplete = null;
            _onSuccessComplete = null;
            _failureMessageProvider = null;
            _successMessage = null;
            _successItemName = null;
            _binaryOptionBSuccessMessage = null;
            _binaryOptionBSuccessItemName = null;
            _successLoanSharkAlertData = null;
            _successCompleteDelay = 0f;
            _onBuenOjoChoice = null;
            _quantityMode = false;
            _binaryMode = false;
            _chessMode = false;
            _simpleMode = false;
            _investmentMode = false;
            _orcMoneyConversionMode = false;
            _buenOjoMode = false;
            _buenOjoFocusedAnswerIndex = 0;
            // -1 means no Buen Ojo answer is selected; HandleBuenOjoConfirmClicked relies on this.
            _buenOjoSelectedAnswerIndex = -1;
            _completeImmediatelyOnSuccess = false;
            _binarySelectedOptionIndex = 0;
            _quantityCostFormat = null;
            _quantityCostTextProvider = null;
            _quantityItemNameTextProvider = null;
            _showElFixerDecisionPortrait = false;
            SetElFixerDecisionPortraitVisible(false);
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            SetBuenOjoContentVisible(false);
            ClearBuenOjoAnswerButtons();
            RestoreDefaultButtonText();
            SetCostIcon(null);
            SetSimpleCostIcon(null);
            // The pending timer is stopped here so it cannot later run FinishSuccessAlert on a
            // panel that is already closed or reopened.
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetGloveVisible(false);
            SetSuccessAlertVisible(false);
            SetVisible(false, false);
            RestoreExpandedItemLayout();

            if (playCloseSfx)
                PlaySfx(sfxClose);
        }

        /// <summary>
        /// Callbacks and delay are copied to locals first, because Hide and ShowSuccessAlert
        /// overwrite the fields while this method still needs them.
        /// </summary>
        private void HandleConfirm(BaseElementInteractable sender)
        {
            var confirmCallback = _onConfirm;
            var quantityConfirmCallback = _onQuantityConfirm;
            var successCallback = _onSuccessComplete;
            var successDelay = _successCompleteDelay;

            // In binary mode the selected option supplies the callback and the success texts. With
            // no selection the callback is null, so the confirm counts as failed.
            if (_binaryMode)
            {
                var selectedOption = GetSelectedBinaryOption();
                confirmCallback = selectedOption != null
                    ? selectedOption.Callback
                    : null;
                _successMessage = selectedOption != null
                    ? selectedOption.SuccessMessage
                    : _successMessage;
                _successItemName = selectedOption != null
                    ? selectedOption.SuccessItemName
                    : _successItemName;
            }

            // Quantity and orc money conversion modes pass the current quantity to a predicate;
            // the other modes call a parameterless one. A missing callback counts as a failed
            // confirm.
            var confirmed = _quantityMode || _orcMoneyConversionMode
                ? quantityConfirmCallback != null && quantityConfirmCallback(_quantityValue)
                : confirmCallback != null && confirmCallback();

            if (confirmed)
            {
                PlaySfx(sfxConfirm);

                // Immediate completion hides the panel silently first. The timer starts only after
                // Hide, because Hide's cleanup stops any running coroutine. With a delay of 1.5
                // the callback fires 1.5 seconds after the panel is gone.
                if (_completeImmediatelyOnSuccess)
                {
                    Hide(false);

                    if (successDelay > 0f)
                        _successCoroutine = StartCoroutine(CompleteCallbackAfterDelay(
                            successDelay,
                            successCallback));
                    else
                        successCallback?.Invoke();
                }
                else
                    ShowSuccessAlert(successDelay, successCallback);
            }
            else
            {
                // A declined condition shows the failure alert or closes the panel, depending on
                // whether a failure message exists.
                PlaySfx(sfxCancel);
                ShowFailureAlert();
            }
        }

        /// <summary>
        /// Ignored while closed, so a second click after the panel has hidden does nothing.
        /// </summary>
        private void HandleDecline(BaseElementInteractable sender)
        {
            if (!_isOpen)
                return;

            // Captured before Hide, which nulls _onDecline; the finally block runs the callback
            // even if hiding throws.
            var declineCallback = _onDecline;

            try
            {
                Hide(false);
            }
            finally
            {
                declineCallback?.Invoke();
            }

            PlaySfx(sfxCancel);
        }

        /// <summary>
        /// Swaps the decision content for the alert and arms its completion. Confirm, quantity,
        /// decline and failure callbacks are cleared, so stray input during the alert cannot fire
        /// them again. With delay 0 the alert is finished and the completion runs within this call.
        /// </summary>
        private void ShowSuccessAlert(float delay, Action onSuccessComplete, bool isFailure = false)
        {
            _onFailureComplete = null;
            _onConfirm = null;
            _onQuantityConfirm = null;
            _onDecline = null;
            _onSuccessComplete = onSuccessComplete;
            _failureMessageProvider = null;
            _successCompleteDelay = delay;
            _isShowingSuccessAlert = true;
            _waitingForSubmitRelease = true;
            _lastNavigationDirection = Vector2Int.zero;
            SetGloveVisible(false);
            SetDecisionContentVisible(false);
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetOrcMoneyConversionContentVisible(false);
            SetBuenOjoContentVisible(false);
            SetElFixerDecisionPortraitVisible(false);

            // Loan shark data picks its own alert layout; without it the default layout is used.
            if (_successLoanSharkAlertData != null)
                ConfigureLoanSharkAlert(_successLoanSharkAlertData);
            else
                ConfigureDefaultAlert();

            // The failure styling is applied after the base layout so it overrides it.
            if (isFailure)
                ConfigureFailureAlert();

            SetSuccessAlertVisible(true);
            // Any earlier timer is stopped before a new one starts, so only one completion is ever
            // pending.
            StopSuccessCoroutine();
            if (delay > 0f)
                _successCoroutine = StartCoroutine(CompleteSuccessAfterDelay(delay, onSuccessComplete));
            else
                FinishSuccessAlert(onSuccessComplete);
        }

        /// <summary>
        /// An empty or whitespace message, or no message provider, closes the panel silently and
        /// runs the failure callback directly. Otherwise the message is shown through the alert,
        /// which runs the failure callback when it finishes.
        /// </summary>
        private void ShowFailureAlert()
        {
            var failureMessage = _failureMessageProvider?.Invoke();
            // Read and cleared before ShowSuccessAlert, so the callback is held only as that
            // alert's completion action.
            var failureCallback = _onFailureComplete;
            _onFailureComplete = null;

            if (string.IsNullOrWhiteSpace(failureMessage))
            {
                Hide(false);
                failureCallback?.Invoke();
                return;
            }

            _successMessage = failureMessage;
            _successItemName = string.Empty;
            // Loan shark data is dropped so the failure message uses the default layout with
            // failure styling.
            _successLoanSharkAlertData = null;
            // The delay used is whatever _successCompleteDelay holds from the current offer setup.
            ShowSuccessAlert(_successCompleteDelay, failureCallback, true);
        }

        /// <summary>
        /// WaitForSeconds uses scaled time, so this timer pauses while Time.timeScale is zero.
        /// </summary>
        private IEnumerator CompleteSuccessAfterDelay(float delay, Action onSuccessComplete)
        {
            if (delay > 0f)
                yield return new WaitForSeconds(delay);

            FinishSuccessAlert(onSuccessComplete);
        }

        /// <summary>
        /// Used after an immediate-completion hide, when no alert is on screen.
        /// </summary>
        private IEnumerator CompleteCallbackAfterDelay(float delay, Action onComplete)
        {
            if (delay > 0f)
                yield return new WaitForSeconds(delay);

            // The field is cleared before invoking, so a callback that reopens the panel and
            // starts a new timer is not affected by a stale reference.
            _successCoroutine = null;
            onComplete?.Invoke();
        }

        /// <summary>
        /// A manual close ends the alert on the same path as the timer and runs the stored
        /// completion.
        /// </summary>
        private void HandleSuccessAlertCloseClicked(BaseElementInteractable sender)
        {
            FinishSuccessAlert(_onSuccessComplete);
        }

        /// <summary>
        /// Finishing twice is harmless: after the first run the alert flag is false and Hide has
        /// closed the panel, so a later click or timer returns at once.
        /// </summary>
        private void FinishSuccessAlert(Action onSuccessComplete)
        {
            if (!_isShowingSuccessAlert && !_isOpen)
                return;

            // The timer is stopped first so that a click-close cannot be followed by a second
            // completion from the coroutine.
            StopSuccessCoroutine();
            _isShowingSuccessAlert = false;
            SetSuccessAlertVisible(false);
            Hide(false);
            // The decision content is re-enabled while the panel is hidden, so the next open does
            // not start with it switched off.
            SetDecisionContentVisible(true);
            // The completion runs last, after cleanup, so it can reopen the panel with fresh
            // state.
            onSuccessComplete?.Invoke();
        }

        private void StopSuccessCoroutine()
        {
            if (_successCoroutine == null)
                return;

            StopCoroutine(_successCoroutine);
            _successCoroutine = null;
        }

        /// <summary>
        /// A null or empty value hides both the container and the text object, while whitespace
        /// counts as a value. A null text still toggles the container.
        /// </summary>
        private void SetText(GameObject container, TextMeshProUGUI text, string value)
        {
            var hasValue = !string.IsNullOrEmpty(value);

            if (container != null)
                container.SetActive(hasValue);

            if (text == null)
                return;

            text.text = hasValue ? value : string.Empty;
            text.gameObject.SetActive(hasValue);
        }

        /// <summary>
        /// Returns to the standard decision layout, hiding the binary, chess, simple and investment
        /// variants first.
        /// </summary>
        private void ActivateButtons()
        {
            SetBinaryContentVisible(false);
            SetChessContentVisible(false);
            SetSimpleContentVisible(false);
            SetInvestmentContentVisible(false);
            SetDecisionContentVisible(true);

            if (confirmButton != null)
                confirmButton.SetActive(true);

            if (cancelButton != null)
                cancelButton.SetActive(true);

            if (closeButton != null)
                closeButton.SetActive(true);
        }

        /// <summary>
        /// Showing this content ends Buen Ojo mode. With a root object assigned, one toggle covers
        /// everything; otherwise each part is toggled on its own.
        /// </summary>
        private void SetDecisionContentVisible(bool visible)
        {
            DeactivateBuenOjoForOtherMode(visible);

            if (decisionContentRoot != null)
            {
                decisionContentRoot.SetActive(visible);
                return;
            }

            if (titleText != null)
                titleText.gameObject.SetActive(visible);

            if (costContainer != null)
                costContainer.SetActive(visible);

            if (itemContainer != null)
                itemContainer.SetActive(visible);

            // Quantity controls and their background appear only when the panel is in quantity
            // mode, even if the decision content is shown.
            if (quantityButtonsRoot != null)
                quantityButtonsRoot.SetActive(visible && _quantityMode);

            if (quantityBackground != null)
                quantityBackground.SetActive(visible && _quantityMode);

            // The portrait likewise needs both visibility and the per-offer portrait flag.
            SetElFixerDecisionPortraitVisible(visible && _showElFixerDecisionPortrait);

            if (confirmButton != null)
                confirmButton.gameObject.SetActive(visible);

            if (cancelButton != null)
                cancelButton.gameObject.SetActive(visible);

            if (closeButton != null)
                closeButton.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Hiding the binary content also restores the expanded choice presentation and hides the
        /// cycle button, so the next mode starts unmodified.
        /// </summary>
        private void SetBinaryContentVisible(bool visible)
        {
            if (!visible)
                RestoreExpandedChoicePresentation();

            DeactivateBuenOjoForOtherMode(visible);

            if (binaryContentRoot != null)
                binaryContentRoot.SetActive(visible);

            if (binaryConfirmButton != null)
                binaryConfirmButton.SetActive(visible);

            if (binaryCancelButton != null)
                binaryCancelButton.SetActive(visible);

            if (binaryCloseButton != null)
                binaryCloseButton.SetActive(visible);

            if (!visible)
                SetBinaryCycleButtonVisible(false);
        }

        private void SetChessContentVisible(bool visible)
        {
            DeactivateBuenOjoForOtherMode(visible);

            if (chessContentRoot != null)
                chessContentRoot.SetActive(visible);

            if (chessConfirmButton != null)
                chessConfirmButton.SetActive(visible);

            if (chessCancelButton != null)
                chessCancelButton.SetActive(visible);

            if (chessCloseButton != null)
                chessCloseButton.SetActive(visible);
        }

        /// <summary>
        /// Like the other content setters, showing this layout ends Buen Ojo mode; hiding leaves it
        /// untouched.
        /// </summary>
        private void SetSimpleContentVisible(bool visible)
        {
            DeactivateBuenOjoForOtherMode(visible);

            if (simpleContentRoot != null)
                simpleContentRoot.SetActive(visible);

            if (simpleConfirmButton != null)
                simpleConfirmButton.SetActive(visible);

            if (simpleCancelButton != null)
                simpleCancelButton.SetActive(visible);

            if (simpleCloseButton != null)
                simpleCloseButton.SetActive(visible);
        }

    /// <summary>
    /// Toggles the investment layout root and its confirm, cancel and close buttons together.
    /// </summary>
    private void SetInvestmentContentVisible(bool visible)
    {
        DeactivateBuenOjoForOtherMode(visible);

        if (investmentContentRoot != null)
            investmentContentRoot.SetActive(visible);

        if (investmentConfirmButton != null)
            investmentConfirmButton.SetActive(visible);

        if (investmentCancelButton != null)
            investmentCancelButton.SetActive(visible);

        if (investmentCloseButton != null)
            investmentCloseButton.SetActive(visible);
    }

    /// <summary>
    /// Toggles the orc money conversion layout and its three buttons together.
    /// </summary>
    private void SetOrcMoneyConversionContentVisible(bool visible)
    {
        DeactivateBuenOjoForOtherMode(visible);

        if (orcMoneyConversionContentRoot != null)
            orcMoneyConversionContentRoot.SetActive(visible);

        if (orcMoneyConversionConfirmButton != null)
            orcMoneyConversionConfirmButton.SetActive(visible);

        if (orcMoneyConversionCancelButton != null)
            orcMoneyConversionCancelButton.SetActive(visible);

        if (orcMoneyConversionCloseButton != null)
            orcMoneyConversionCloseButton.SetActive(visible);
    }

    /// <summary>
    /// The answer template is kept inactive whatever the visibility, since only its clones are
    /// meant to show. Hiding the content also hides and disables the Buen Ojo confirm button.
    /// </summary>
    private void SetBuenOjoContentVisible(bool visible)
    {
        if (buenOjoContentRoot != null)
            buenOjoContentRoot.SetActive(visible);

        if (buenOjoCloseButton != null)
            buenOjoCloseButton.SetActive(visible);

        if (buenOjoAnswerTemplate != null)
            buenOjoAnswerTemplate.SetActive(false);

        if (!visible)
            SetBuenOjoConfirmVisible(false);
    }

    /// <summary>
    /// Runs only when another mode's content is being shown while Buen Ojo is active. It then drops
    /// the choice callback and selection and destroys the answer buttons.
    /// </summary>
    private void DeactivateBuenOjoForOtherMode(bool otherContentVisible)
    {
        if (!otherContentVisible || !_buenOjoMode)
            return;

        _buenOjoMode = false;
        _onBuenOjoChoice = null;
        _buenOjoSelectedAnswerIndex = -1;
        SetBuenOjoContentVisible(false);
        ClearBuenOjoAnswerButtons();
    }

    /// <summary>
    /// Rebuilds the answer cards from the template, one per choice, in choice order. Earlier cards
    /// are destroyed first, so repeated calls never stack buttons.
    /// </summary>
    private void BuildBuenOjoAnswerButtons(string[] choices)
    {
        ClearBuenOjoAnswerButtons();

        if (buenOjoAnswerTemplate == null || buenOjoAnswerContainer == null)
            return;

        // The template is set inactive before cloning, so each clone starts hidden until it is
        // filled in and enabled.
        buenOjoAnswerTemplate.SetActive(false);

        for (var index = 0; index < choices.Length; index++)
        {
            // Copied per iteration so each lambda captures its own index; the shared loop variable
            // would give every handler the final value.
            var answerIndex = index;
            var answerObject = Instantiate(buenOjoAnswerTemplate,
                    buenOjoAnswerContainer,
                    false);
            // Card names and visible numbers are 1-based: the first choice becomes
            // BuenOjo_Answer_1_BUTTON and shows "1".
            answerObject.name = $"BuenOjo_Answer_{index + 1}_BUTTON";
            answerObject.SetActive(true);

            var answerButton = answerObject.GetComponent<Button>();
            // All clones come from the same template, so if it lacks a Button every clone is
            // destroyed and no answers are added.
            if (answerButton == null)
            {
                Debug.LogWarning(
                    "BuenOjo_AnswerTemplate_BUTTON needs a Unity UI Button component.",
                    answerObject);
                answerObject.SetActive(false);
                Destroy(answerObject);
                continue;
            }

            var answerText = FindText(answerObject.transform, "Answer_TEXT");
            if (answerText != null)
                answerText.text = choices[index] ?? string.Empty;

            var numberText = FindText(answerObject.transform,
                "AnswerNumber_VALUE");
            if (numberText != null)
                numberText.text = (index + 1).ToString();

            // The card image is added even when null, so _buenOjoAnswerCards stays index-aligned
            // with _buenOjoAnswerButtons for SelectBuenOjoAnswer.
            var card = answerObject.GetComponent<Image>();
            if (card != null)
                card.color = Color.white;

            // An EventTrigger is added when missing, so hover scaling works on templates without
            // one.
            var eventTrigger = answerObject.GetComponent<EventTrigger>();
            if (eventTrigger == null)
                eventTrigger = answerObject.AddComponent<EventTrigger>();

            AddBuenOjoPointerEvent(eventTrigger,
                EventTriggerType.PointerEnter,
                () => HandleBuenOjoAnswerPointerEnter(answerIndex));
            AddBuenOjoPointerEvent(eventTrigger,
                EventTriggerType.PointerExit,
                () => AnimateBuenOjoAnswerScale(answerIndex, false));
            answerButton.onClick.AddListener(() =>
                SelectBuenOjoAnswer(answerIndex));

            _buenOjoAnswerButtons.Add(answerButton);
            _buenOjoAnswerCards.Add(card);
        }

        // The layout helper is created once and reused; the forced rebuild positions the new cards
        // within the same frame.
        _buenOjoAnswerLayout ??= new BuenOjoAnswerLayout(
            buenOjoAnswerContainer);
        _buenOjoAnswerLayout.Apply(_buenOjoAnswerButtons);
        LayoutRebuilder.ForceRebuildLayoutImmediate(
            buenOjoAnswerContainer);
    }

    /// <summary>
    /// Tweens are cancelled and scale reset before destroying, so a running hover tween does not
    /// act on a dying object. SetActive(false) hides each card at once, because Destroy takes
    /// effect later in the frame.
    /// </summary>
    private void ClearBuenOjoAnswerButtons()
    {
        for (var index = 0; index < _buenOjoAnswerButtons.Count; index++)
        {
            var button = _buenOjoAnswerButtons[index];
            if (button == null)
                continue;

            LeanTween.cancel(button.gameObject);
            button.transform.localScale = Vector3.one;
            button.onClick.RemoveAllListeners();
            button.gameObject.SetActive(false);
            Destroy(button.gameObject);
        }

        _buenOjoAnswerButtons.Clear();
        _buenOjoAnswerCards.Clear();
    }

    /// <summary>
    /// Wraps a parameterless action as an EventTrigger entry; the event data is ignored. A null
    /// triggers list is created first.
    /// </summary>
    private static void AddBuenOjoPointerEvent(
        EventTrigger eventTrigger,
        EventTriggerType eventType,
        Action callback)
    {
        if (eventTrigger == null || callback == null)
            return;

        eventTrigger.triggers ??= new List<EventTrigger.Entry>();
        var entry = new EventTrigger.Entry { eventID = eventType };
        entry.callback.AddListener(_ => callback());
        eventTrigger.triggers.Add(entry);
    }

    /// <summary>
    /// Hovering moves keyboard focus to the card, scales it up and plays the select sound, but only
    /// while Buen Ojo mode is active and the index is valid.
    /// </summary>
    private void HandleBuenOjoAnswerPointerEnter(int answerIndex)
    {
        if (!_buenOjoMode || answerIndex < 0 ||
            answerIndex >= _buenOjoAnswerButtons.Count)
            return;

        FocusBuenOjoAnswer(answerIndex);
        AnimateBuenOjoAnswerScale(answerIndex, true);
        PlaySfx(sfxSelect);
    }

    /// <summary>
    /// The hover scale is clamped to at least 1: a setting of 0.9 gives 1, so cards never shrink. A
    /// duration of zero or less snaps the scale instantly.
    /// </summary>
    private void AnimateBuenOjoAnswerScale(int answerIndex, bool hovered)
    {
        if (answerIndex < 0 || answerIndex >= _buenOjoAnswerButtons.Count)
            return;

        var button = _buenOjoAnswerButtons[answerIndex];
        if (button == null)
            return;

        var target = Vector3.one * (hovered
            ? Mathf.Max(1f, buenOjoAnswerHoverScale)
            : 1f);
        LeanTween.cancel(button.gameObject);

        if (buenOjoAnswerHoverDuration <= 0f)
        {
            button.transform.localScale = target;
            return;
        }

        // The tween ignores time scale, so hover feedback still plays while the game is paused.
        LeanTween.scale(button.gameObject, target, buenOjoAnswerHoverDuration)
            .setIgnoreTimeScale(true)
            .setEaseOutQuad();
    }

    /// <summary>
    /// The index is passed through WrapIndex with the button count before use. The button is
    /// selected only while active in the hierarchy.
    /// </summary>
    private void FocusBuenOjoAnswer(int answerIndex)
    {
        if (_buenOjoAnswerButtons.Count == 0)
            return;

        _buenOjoFocusedAnswerIndex = WrapIndex(answerIndex,
            _buenOjoAnswerButtons.Count);

        var button = _buenOjoAnswerButtons[_buenOjoFocusedAnswerIndex];
        if (button != null && button.gameObject.activeInHierarchy)
            button.Select();
    }

    /// <summary>
    /// Marks one answer as chosen. It tints that card with the selected color, resets the others to
    /// white and reveals the confirm button.
    /// </summary>
    private void SelectBuenOjoAnswer(int answerIndex)
    {
        if (answerIndex < 0 || answerIndex >= _buenOjoAnswerButtons.Count)
            return;

        _buenOjoFocusedAnswerIndex = answerIndex;
        _buenOjoSelectedAnswerIndex = answerIndex;

        for (var index = 0; index < _buenOjoAnswerCards.Count; index++)
        {
            var card = _buenOjoAnswerCards[index];
            if (card != null)
                card.color = index == answerIndex
                    ? buenOjoSelectedAnswerColor
                    : Color.white;
        }

        SetBuenOjoConfirmVisible(true);
        FocusBuenOjoAnswer(answerIndex);
        // The submit-release flag mirrors whether submit is still held at the moment of selection.
        _waitingForSubmitRelease = IsSubmitHeld();
        PlaySfx(sfxSelect);
    }

    private void SetBuenOjoConfirmVisible(bool visible)
    {
        if (buenOjoConfirmButton == null)
            return;

        buenOjoConfirmButton.interactable = visible;
        buenOjoConfirmButton.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Confirms only in Buen Ojo mode and only after an answer has been picked (index not -1). It
    /// then goes through the shared confirm path with no sender.
    /// </summary>
    private void HandleBuenOjoConfirmClicked()
    {
        if (!_buenOjoMode || _buenOjoSelectedAnswerIndex < 0)
            return;

        HandleConfirm(null);
    }

    /// <summary>
    /// Lays out the price and yield fields of the investment screen. The price field's label is the
    /// object named "ExpectedYieldTextLabel (1)", and the yield field's label is the one without
    /// the suffix.
    /// </summary>
    private void PolishInvestmentMoneyFields()
    {
        if (investmentContentRoot == null)
            return;

        var yieldLabelText = FindText(investmentContentRoot.transform,
            "ExpectedYieldTextLabel");
        var priceLabelText = FindText(investmentContentRoot.transform,
            "ExpectedYieldTextLabel (1)");
        PolishInvestmentMoneyField(investmentPriceContainer,
            investmentPriceText,
            priceLabelText,
            236f,
            144.4f);
        PolishInvestmentMoneyField(investmentYieldContainer,
            investmentYieldText,
            yieldLabelText,
            280f,
            -121.9f);
    }

    /// <summary>
    /// Resizes a money field in place: the container becomes width by 96 and keeps its y. The label
    /// is moved into the container, the amount is centered below it, and coin or orc-money icons
    /// sit at the right edge. With width 236 the label is 208 wide and the amount 142.
    /// </summary>
    private static void PolishInvestmentMoneyField(
        GameObject container,
        TMP_Text amount,
        TMP_Text label,
        float width,
        float centerX)
    {
        if (container == null || amount == null)
            return;

        var containerRect = container.GetComponent<RectTransform>();
        containerRect.sizeDelta = new Vector2(width, 96f);
        containerRect.anchoredPosition = new Vector2(centerX,
            containerRect.anchoredPosition.y);

        if (label != null)
        {
            // Reparenting with worldPositionStays false makes the label's position relative to the
            // container, so the anchored values below apply inside it.
            label.transform.SetParent(container.transform, false);
            var labelRect = label.rectTransform;
            labelRect.pivot = new Vector2(0.5f, 0.5f);
            labelRect.anchorMax = labelRect.anchorMin = new Vector2(
                0.5f,
                0.5f);
            labelRect.localScale = Vector3.one;
            labelRect.anchoredPosition = new Vector2(0f, 28f);
            labelRect.sizeDelta = new Vector2(width - 28f, 25f);
            label.margin = Vector4.zero;
            label.alignment = TextAlignmentOptions.Left;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.enableAutoSizing = true;
            label.fontSizeMin = 17f;
            label.fontSizeMax = 19f;
        }

        var amountRect = amount.rectTransform;
        amountRect.pivot = new Vector2(0.5f, 0.5f);
        amountRect.anchorMax = amountRect.anchorMin = new Vector2(
            0.5f,
            0.5f);
        amountRect.localScale = Vector3.one;
        amountRect.anchoredPosition = new Vector2(-34f, -14f);
        amountRect.sizeDelta = new Vector2(width - 94f, 44f);
        amount.margin = Vector4.zero;
        amount.alignment = TextAlignmentOptions.Center;
        amount.textWrappingMode = TextWrappingModes.NoWrap;
        amount.enableAutoSizing = true;
        amount.fontSizeMin = 21f;
        amount.fontSizeMax = 34f;
        amount.fontSize = 34f;

        // Inactive children are included so both icon variants are sized, whichever one is
        // currently shown.
        foreach (var icon in container.GetComponentsInChildren<Image>(true))
        {
            if (icon.name != "CoinIcon" && icon.name != "OrcMoneyIcon")
                continue;

            var iconRect = icon.rectTransform;
            iconRect.pivot = new Vector2(1f, 0.5f);
            iconRect.anchorMax = iconRect.anchorMin = new Vector2(1f, 0.5f);
            // This later pivot assignment replaces the earlier one, so the icon is placed by its
            // center at (-43, -14) from the container's right-middle anchor.
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.localScale = Vector3.one;
            iconRect.anchoredPosition = new Vector2(-43f, -14f);
            iconRect.sizeDelta = icon.name == "OrcMoneyIcon"
                ? new Vector2(62f, 30f)
                : new Vector2(34f, 34f);
            icon.preserveAspect = true;
        }
    }

    /// <summary>
    /// Each OrcMoneyIcon under the investment root is shown when isOrc is true. Every sibling named
    /// CoinIcon gets the opposite state, so each field shows one currency icon.
    /// </summary>
    private void SetInvestmentCurrencyIcons(bool isOrc)
    {
        if (investmentContentRoot == null)
            return;

        foreach (var transform in investmentContentRoot
            .GetComponentsInChildren<Transform>(true))
        {
            if (transform == null || transform.name != "OrcMoneyIcon" ||
                transform.parent == null)
                continue;

            transform.gameObject.SetActive(isOrc);
            var parent = transform.parent;
            for (var index = 0; index < parent.childCount; index++)
            {
                if (parent.GetChild(index).name == "CoinIcon")
                    parent.GetChild(index).gameObject.SetActive(!isOrc);
            }
        }
    }

    /// <summary>
    /// Same fallback rules as SetCostIcon, applied to the simple layout's icon and its own default
    /// sprite.
    /// </summary>
    private void SetSimpleCostIcon(Sprite overrideSprite)
    {
        if (simpleCostIcon == null)
            return;

        simpleCostIcon.sprite = overrideSprite != null
            ? overrideSprite
            : _defaultSimpleCostIcon;
        simpleCostIcon.enabled = simpleCostIcon.sprite != null;
        simpleCostIcon.preserveAspect = preserveCostIconAspect;
    }
    }
}
